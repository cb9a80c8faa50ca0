/*
 * Draws gizmos that mark the owning entity's place in the scene. It can draw a point sphere, wire
 * cube, cross, axis pivot and circle, and only the cross is on by default. Each shape is toggled
 * by its own serialized flag and uses the shared Size and Color. OnGizmoDraw reads the entity
 * transform on every call, so the shapes follow the entity with no cached state. Each shape gets
 * an id built from the entity guid, and the sphere's id also carries a "point" suffix.
 */
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline.Passes;
using EntityMathematics.Extensions;
using MessagePack;
using System.Numerics;

namespace Entities.Components
{
    public class NullComponent : ViewObjectBaseComponent, IGizmoPassHandler
    {
        [Key("point")]
        [ExposedProperty("Point")]
        public bool Point = false;

        [Key("cube")]
        [ExposedProperty("Cube")]
        public bool Cube = false;

        [Key("axis")]
        [ExposedProperty("Axis")]
        public bool Axis = false;

        [Key("circle")]
        [ExposedProperty("Circle")]
        public bool Circle = false;

        [Key("size")]
        [ExposedProperty("Size")]
        public float Size = 0.05f;

        [Key("color")]
        [ExposedProperty("Color")]
        public Color Color = new Color(1, 1, 1, 1);

        [Key("cross")]
        [ExposedProperty("Cross")]
        public bool Cross = true;


        [IgnoreMember]
        public override string FriendlyName => "NullShape";

        public void OnGizmoDraw(bool selected)
        {
            // Hidden components draw nothing, whatever flags are set.
            if (!Visible)
            {
                return;
            }

            if (Point)
            {
                EntitiesGizmo.DrawSphere(entity.guid.ToString() + "point", entity.transform.position, Size, Color);
            }

            if (Cube)
            {
                // The box is centred on the local origin and placed through localToWorldMatrix, so
                // it turns and scales with the entity.
                EntityGizmoShapes.DrawWireBox(entity.guid.ToString(), entity.transform.localToWorldMatrix, Vector3.Zero, new Vector3(Size, Size, Size), Color);
            }

            if (Cross)
            {
                EntityGizmoShapes.Cross(entity.guid.ToString(), entity.transform.localToWorldMatrix, Size, Color);
            }

            if (Axis)
            {
                EntityGizmoShapes.Pivot(entity.guid.ToString(), entity.transform.localToWorldMatrix, Size, Color);
            }

            if (Circle)
            {
                // The circle's radius is Size / 2, so the default 0.05 gives 0.025. It sweeps 0 to
                // 360 around the entity's position, using its forward and up vectors.
                EntityGizmoShapes.Arc(entity.guid.ToString(), entity.transform.position, entity.transform.forward, entity.transform.up, Size / 2, 0, 360, Color, 18, false);
            }
        }
    }
}
