/*
 * Builds wireframe debug shapes out of straight line segments: boxes, spheres, crosses, pivots,
 * arcs, Bezier curves and the parent links of transform hierarchies. Each method computes its
 * points in a local frame and then places them in one of three ways: with a matrix, with a
 * translation and rotation, or with a plain offset. Each segment goes to EntitiesGizmo.DrawLine,
 * and the hierarchy views also send spheres and labels to DrawSphere and DrawText. Most line names
 * are the caller's prefix plus a per-shape suffix. No state is kept between calls, and every call
 * draws its whole shape again.
 */
using Entities.Components;
using Entities.Persistence;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Color;
using System.Numerics;

namespace Entities.Helper
{
    public static class EntityGizmoShapes
    {
        /// <summary>
        /// Draws the 12 edges of an axis-aligned box given in the matrix's local space, so the
        /// matrix can rotate, scale and move it. For example, center (0,0,0) and size (2,4,6) give
        /// min (-1,-2,-3) and max (1,2,3). The eight combinations of those values are transformed
        /// to world points before any line is drawn.
        /// </summary>
        public static void DrawWireBox(string prefix, Matrix4x4 matrix, Vector3 center, Vector3 size, Color color)
        {
            Vector3 min = center - (size / 2.0f);
            Vector3 max = center + (size / 2.0f);

            // Corner names start with b for min.Z and l for max.Z. The second letter picks min or
            // max Y (b or t), and the last letter picks min or max X (f or r).
            Vector3 bbf = matrix.MultiplyPoint3x4(new Vector3(min.X, min.Y, min.Z));
            Vector3 bbr = matrix.MultiplyPoint3x4(new Vector3(max.X, min.Y, min.Z));
            Vector3 btf = matrix.MultiplyPoint3x4(new Vector3(min.X, max.Y, min.Z));
            Vector3 btr = matrix.MultiplyPoint3x4(new Vector3(max.X, max.Y, min.Z));

            Vector3 lbf = matrix.MultiplyPoint3x4(new Vector3(min.X, min.Y, max.Z));
            Vector3 lbr = matrix.MultiplyPoint3x4(new Vector3(max.X, min.Y, max.Z));
            Vector3 ltf = matrix.MultiplyPoint3x4(new Vector3(min.X, max.Y, max.Z));
            Vector3 ltr = matrix.MultiplyPoint3x4(new Vector3(max.X, max.Y, max.Z));

            // Edges box001-box004 loop around the min.Z face, box011-box014 loop around the max.Z
            // face, and box021-box024 join matching corners of the two faces. Each edge gets its
            // own name suffix.
            EntitiesGizmo.DrawLine(prefix + "box001", bbf, bbr, color);
            EntitiesGizmo.DrawLine(prefix + "box002", bbr, btr, color);
            EntitiesGizmo.DrawLine(prefix + "box003", btr, btf, color);
            EntitiesGizmo.DrawLine(prefix + "box004", btf, bbf, color);

            EntitiesGizmo.DrawLine(prefix + "box011", lbf, lbr, color);
            EntitiesGizmo.DrawLine(prefix + "box012", lbr, ltr, color);
            EntitiesGizmo.DrawLine(prefix + "box013", ltr, ltf, color);
            EntitiesGizmo.DrawLine(prefix + "box014", ltf, lbf, color);

            EntitiesGizmo.DrawLine(prefix + "box021", lbf, bbf, color);
            EntitiesGizmo.DrawLine(prefix + "box022", lbr, bbr, color);
            EntitiesGizmo.DrawLine(prefix + "box023", ltr, btr, color);
            EntitiesGizmo.DrawLine(prefix + "box024", ltf, btf, color);
        }

        /// <summary>
        /// Approximates a sphere with three great circles, one in each local plane, each of radius
        /// 0.5 in local units. The matrix's scale sets the drawn size: a uniform scale of 2 gives
        /// radius 1 around the matrix's translated origin.
        /// </summary>
        public static void DrawWireSphere(string prefix, Matrix4x4 matrix, Color color, int steps = 12)
        {
            Vector3 axisX = Vector3.UnitX * 0.5f;
            Vector3 axisY = Vector3.UnitY * 0.5f;
            Vector3 axisZ = Vector3.UnitZ * 0.5f;

            // Each circle starts at the point on one axis and is swept around another axis: X
            // around Y, Y around Z, and Z around X.
            Vector3 xmagentaA = matrix.MultiplyPoint3x4(axisX);
            Vector3 ycyanA = matrix.MultiplyPoint3x4(axisY);
            Vector3 zumberA = matrix.MultiplyPoint3x4(axisZ);

            // Runs steps + 1 times so that on the last pass the angle reaches 360 and the circle
            // ends where it began. The angle uses integer arithmetic; with the default 12 steps it
            // goes 0, 30, 60 and so on up to 360.
            for (int i = 0; i < steps + 1; i++)
            {
                int angle = 360 / steps * i;

                Vector3 xmagentaB = matrix.MultiplyPoint3x4(NumericsExtension.AngleAxis(angle, axisY).MultiplyWithVector(axisX));
                Vector3 ycyanB = matrix.MultiplyPoint3x4(NumericsExtension.AngleAxis(angle, axisZ).MultiplyWithVector(axisY));
                Vector3 zumberB = matrix.MultiplyPoint3x4(NumericsExtension.AngleAxis(angle, axisX).MultiplyWithVector(axisZ));

                // Each segment joins the previous point (A) to the new one (B). All three circles
                // use the bare prefix as their line name.
                EntitiesGizmo.DrawLine(prefix, xmagentaA, xmagentaB, color);

                EntitiesGizmo.DrawLine(prefix, ycyanA, ycyanB, color);

                EntitiesGizmo.DrawLine(prefix, zumberA, zumberB, color);

                // Advancing A lets the next pass continue the same polyline instead of starting
                // again from the axis point.
                xmagentaA = xmagentaB;
                ycyanA = ycyanB;
                zumberA = zumberB;
            }
        }

        /// <summary>
        /// Uses the same 12 edges and corner layout as the matrix overload. Here the corners are
        /// rotated about the local origin and then offset by translation, so no scale or shear can
        /// be applied.
        /// </summary>
        public static void DrawWireBox(string prefix, Vector3 translation, Quaternion rotation, Vector3 center, Vector3 size, Color color)
        {
            Vector3 min = center - (size / 2.0f);
            Vector3 max = center + (size / 2.0f);

            Vector3 bbf = translation + rotation.MultiplyWithVector(new Vector3(min.X, min.Y, min.Z));
            Vector3 bbr = translation + rotation.MultiplyWithVector(new Vector3(max.X, min.Y, min.Z));
            Vector3 btf = translation + rotation.MultiplyWithVector(new Vector3(min.X, max.Y, min.Z));
            Vector3 btr = translation + rotation.MultiplyWithVector(new Vector3(max.X, max.Y, min.Z));

            Vector3 lbf = translation + rotation.MultiplyWithVector(new Vector3(min.X, min.Y, max.Z));
            Vector3 lbr = translation + rotation.MultiplyWithVector(new Vector3(max.X, min.Y, max.Z));
            Vector3 ltf = translation + rotation.MultiplyWithVector(new Vector3(min.X, max.Y, max.Z));
            Vector3 ltr = translation + rotation.MultiplyWithVector(new Vector3(max.X, max.Y, max.Z));

            EntitiesGizmo.DrawLine(prefix + "box001", bbf, bbr, color);
            EntitiesGizmo.DrawLine(prefix + "box002", bbr, btr, color);
            EntitiesGizmo.DrawLine(prefix + "box003", btr, btf, color);
            EntitiesGizmo.DrawLine(prefix + "box004", btf, bbf, color);

            EntitiesGizmo.DrawLine(prefix + "box011", lbf, lbr, color);
            EntitiesGizmo.DrawLine(prefix + "box012", lbr, ltr, color);
            EntitiesGizmo.DrawLine(prefix + "box013", ltr, ltf, color);
            EntitiesGizmo.DrawLine(prefix + "box014", ltf, lbf, color);

            EntitiesGizmo.DrawLine(prefix + "box021", lbf, bbf, color);
            EntitiesGizmo.DrawLine(prefix + "box022", lbr, bbr, color);
            EntitiesGizmo.DrawLine(prefix + "box023", ltr, btr, color);
            EntitiesGizmo.DrawLine(prefix + "box024", ltf, btf, color);
        }

        /// <summary>
        /// Uses the identity matrix, so the box stays aligned with the world axes, centred on
        /// bounds.Center with full extents bounds.Size. Every edge name starts with prefix +
        /// "bounds".
        /// </summary>
        public static void DrawBounds(string prefix, Entities.Physics.Bounds bounds, Color color)
        {
            DrawWireBox(prefix + "bounds", Matrix4x4.Identity, bounds.Center, bounds.Size, color);
        }

        /// <summary>
        /// Draws three lines through the matrix's transformed origin, one per local axis. Each line
        /// extends by the transformed offset on both sides of the centre, so it is twice as long as
        /// the matching line from Pivot.
        /// </summary>
        public static void Cross(string prefix, Matrix4x4 matrix, float size, Vector4 color)
        {
            Vector3 center = matrix.MultiplyPoint3x4(Vector3.Zero);
            Vector3 xsink = matrix.MultiplyPointVector(Vector3.UnitX * size);
            Vector3 yolk = matrix.MultiplyPointVector(Vector3.UnitY * size);
            Vector3 zoon = matrix.MultiplyPointVector(Vector3.UnitZ * size);

            EntitiesGizmo.DrawLine(prefix + "cross01x", center - xsink, center + xsink, color);
            EntitiesGizmo.DrawLine(prefix + "cross01y", center - yolk, center + yolk, color);
            EntitiesGizmo.DrawLine(prefix + "cross01z", center - zoon, center + zoon, color);
        }

        /// <summary>
        /// Works like Cross, but each line runs only from the centre outwards along the positive
        /// axis, which shows which way the frame faces.
        /// </summary>
        public static void Pivot(string prefix, Matrix4x4 matrix, float size, Vector4 color)
        {
            Vector3 center = matrix.MultiplyPoint3x4(Vector3.Zero);
            Vector3 xsink = matrix.MultiplyPointVector(Vector3.UnitX * size);
            Vector3 yolk = matrix.MultiplyPointVector(Vector3.UnitY * size);
            Vector3 zoon = matrix.MultiplyPointVector(Vector3.UnitZ * size);

            EntitiesGizmo.DrawLine(prefix + "pivot01x", center, center + xsink, color);
            EntitiesGizmo.DrawLine(prefix + "pivot01y", center, center + yolk, color);
            EntitiesGizmo.DrawLine(prefix + "pivot01z", center, center + zoon, color);
        }

        /// <summary>
        /// Builds a matrix from position and rotation and reuses the matrix overload, so both
        /// overloads draw the same lines for the same frame.
        /// </summary>
        public static void Pivot(string prefix, Vector3 position, Quaternion rotation, float size, Vector4 color)
        {
            Matrix4x4 matrix = position.ComposeMatrix(rotation);
            Pivot(prefix, matrix, size, color);
        }

        /// <summary>
        /// Builds an arc of radius around pos in three steps: the point (0, radius, 0) is turned by
        /// an Euler angle about Z, the plane is oriented by LookRotation(axis, secondaxis), and the
        /// result is offset by pos. With closedPie, two radii join pos to the first and last arc
        /// points, which makes a pie slice.
        /// </summary>
        public static void Arc(string prefix, Vector3 pos, Vector3 axis, Vector3 secondaxis, float radius, float arcMin, float arcMax, Vector4 color, int count = 12, bool closedPie = true)
        {
            Vector3 objBIndicator = pos + QuaternionExtensions.LookRotation(axis, secondaxis).MultiplyWithVector((NumericsExtension.Euler(0.0f, 0.0f, arcMin)).MultiplyWithVector(new Vector3(0.0f, radius, 0.0f)));

            float arcDifference = (arcMax - arcMin);

            if (closedPie)
            {
                EntitiesGizmo.DrawLine(prefix + "arcA", pos, objBIndicator, color);
            }

            // At least 3 points are used, which also keeps count - 1 at 2 or more for the step
            // division in the loop.
            if (count < 3)
            {
                count = 3;
            }

            for (int i = 0; i < count; i++)
            {
                // The angle steps from arcMin at i = 0 to arcMax at i = count - 1. For arcMin 0,
                // arcMax 90 and count 12, each step is 90 / 11, about 8.18. The first pass lands
                // on the start point computed above.
                Vector3 objAIndicator = pos + QuaternionExtensions.LookRotation(axis, secondaxis).MultiplyWithVector((NumericsExtension.Euler(0.0f, 0.0f, (arcDifference / (count - 1)) * (i) + arcMin)).MultiplyWithVector(new Vector3(0, radius, 0.0f)));
                EntitiesGizmo.DrawLine(prefix + "arc" + i, objBIndicator, objAIndicator, color);

                objBIndicator = objAIndicator;
            }

            if (closedPie)
            {
                // objBIndicator now holds the arcMax point, so this radius closes the slice.
                EntitiesGizmo.DrawLine(prefix + "arcB", pos, objBIndicator, color);
            }
        }

        /// <summary>
        /// Samples the cubic curve with control points a, b, c and d at evenly spaced t values and
        /// joins the samples, starting from a. Every segment is named "Bezier", so the method takes
        /// no prefix.
        /// </summary>
        public static void Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, int segments = 12)
        {
            Vector3 previousPoint = a;

            float segmentSize = 1f / segments;

            // t runs from 1 / segments up to 1, so the last point lands on d. A segments value
            // of 0 draws nothing.
            for (int i = 0; i < segments; i++)
            {
                float t = segmentSize * (i + 1);
                Vector3 newPoint = global::Entities.Helper.Bezier.GetPoint(a, b, c, d, t);

                EntitiesGizmo.DrawLine("Bezier", previousPoint, newPoint, color);

                previousPoint = newPoint;
            }
        }

        /// <summary>
        /// For each transform component whose entity has a non-root parent, can draw a yellow line
        /// to the parent, a small yellow sphere at its position and a white name label; each flag
        /// switches one part. Entries that are null, have no parent, or sit directly under a root
        /// are skipped.
        /// </summary>
        public static void RenderLinkedTransformComponents(TransformComponent[] transforms, float dtr, bool drawLines, bool drawCenters, bool drawNames)
        {
            foreach (TransformComponent dot in transforms)
            {
                if (dot?.entity?.parent == null || dot.entity.parent.IsRoot()) continue;

                Vector3 worldPosition = dot.position;
                Vector3 parentWorldPosition = dot.parent.position;

                if (drawLines)
                {
                    EntitiesGizmo.DrawLine(dot.entity.name, worldPosition, parentWorldPosition, EntityTypes.Color.Color.yellow);
                }

                if (drawCenters)
                {
                    Quaternion rotation = dot.rotation;
                    // The radius is half the squared local offset from the parent, clamped to
                    // 0.005..0.02. An offset of length 0.1 gives 0.005, and a length of 0.2 or
                    // more gives 0.02.
                    float radius = Mathf.Clamp(dot.localPosition.LengthSquared() * 0.5f, 0.005f, 0.02f);

                    EntitiesGizmo.DrawSphere(dot.entity.name, worldPosition, rotation, radius, EntityTypes.Color.Color.yellow);
                }

                if (drawNames)
                {
                    // Labels are skipped for any entity whose name contains "finger" in any letter
                    // case.
                    if (!dot.entity.name.ToLower().Contains("finger"))
                    {
                        EntitiesGizmo.DrawText(dot.entity.name, worldPosition, dot.entity.name, EntityTypes.Color.Color.white, 0.5f, 0.0f, 0.5f, 0.5f);
                    }
                }
            }
        }

        /// <summary>
        /// The plain-transform version draws green lines and spheres at positions from
        /// GetWorldPosition, with empty line names and no labels.
        /// </summary>
        public static void RenderLinkedTransforms(EntityTypes.Transform[] transforms, bool drawLines, bool drawCenters)
        {
            foreach (EntityTypes.Transform dot in transforms)
            {
                if (dot.parent == null) continue;

                Vector3 worldPosition = dot.GetWorldPosition();
                Vector3 parentWorldPosition = dot.parent.GetWorldPosition();

                if (drawLines)
                {
                    EntitiesGizmo.DrawLine("", worldPosition, parentWorldPosition, EntityTypes.Color.Color.green);
                }

                if (drawCenters)
                {
                    float radius = Mathf.Clamp(dot.localPosition.LengthSquared() * 0.5f, 0.005f, 0.02f);

                    EntitiesGizmo.DrawSphere("", worldPosition, dot.rotation, radius, EntityTypes.Color.Color.green);
                }
            }
        }

        /// <summary>
        /// Works like the overload above, but every world position first passes through matrix, so
        /// the hierarchy is drawn in another frame.
        /// </summary>
        public static void RenderLinkedTransforms(EntityTypes.Transform[] transforms, bool drawLines, bool drawCenters, Matrix4x4 matrix)
        {
            foreach (EntityTypes.Transform dot in transforms)
            {
                if (dot.parent == null) continue;

                Vector3 worldPosition = matrix.MultiplyPoint(dot.GetWorldPosition());
                Vector3 parentWorldPosition = matrix.MultiplyPoint(dot.parent.GetWorldPosition());

                if (drawLines)
                {
                    EntitiesGizmo.DrawLine("", worldPosition, parentWorldPosition, EntityTypes.Color.Color.green);
                }

                if (drawCenters)
                {
                    float radius = Mathf.Clamp(dot.localPosition.LengthSquared() * 0.5f, 0.005f, 0.02f);
                    // The sphere's orientation comes from matrix combined with the transform's
                    // local-to-world matrix rather than from dot.rotation, so it also follows the
                    // extra frame.
                    Matrix4x4 localToWorldMatrix = matrix * dot.localToWorldMatrix;

                    EntitiesGizmo.DrawSphere("", worldPosition, localToWorldMatrix.GetQuaternion(), radius, EntityTypes.Color.Color.green);
                }
            }
        }
    }
}
