/*
 * Keeps one child entity per tracked body point, so that incoming landmark coordinates can be
 * written onto them by index, read back by name and drawn as a stick figure in the gizmo pass.
 * SetLandmarks, or OnDeserialize after loading, fills the array that ApplyLandMarksPositions, the
 * named accessors and DrawLines all index into, so it has to run before any of them. OnGizmoDraw
 * calls DrawLines on each gizmo pass. Hip position, head rotation and the two knee directions are
 * held here for other code, and nothing in this class reads them.
 */
using System.Numerics;
using EntityMathematics.Extensions;
using Entities.Components.Animation;
using Entities.Components.Reference;
using EntityTypes.Color;
using Entities.Persistence;
using MessagePack;
using Entities.Pipeline.Passes;

namespace Entities.Components
{
    /// <summary>
    /// Holds one child entity per body landmark and draws the lines between them. The named
    /// accessors assume exactly 33 children in landmark order, index 0 to 32; fewer children throw
    /// on access.
    /// </summary>
    [MessagePackObject]
    public class VisionLandmarksComponent : DependableEntityComponent, IDeserializerHandler, IGizmoPassHandler
    {
        [IgnoreMember] public const string ANIMATABLE_KEY = "VisionLandmarksKey";


        /// <summary>
        /// Reads through the serialized reference below each time. It is marked IgnoreMember, so
        /// only the reference itself is saved.
        /// </summary>
        [IgnoreMember] public AnimatableComponent animatableComponent => animatableComponentReference.component;

        [IgnoreMember] public override string FriendlyName => "VisionLandmarks";

        /// <summary>
        /// Filled from the entity's children by SetLandmarks; stays null until that runs, so every
        /// accessor and DrawLines needs SetLandmarks or OnDeserialize first.
        /// </summary>
        [IgnoreMember] public Entity[] landmarkEntities { get; private set; }

        /// <summary>
        /// Each accessor returns a local position, while DrawLines uses world positions; the two
        /// differ once the parent is moved, rotated or scaled.
        /// </summary>
        [IgnoreMember] public Vector3 nose => landmarkEntities[0].transform.localPosition;

        /// <summary>
        /// Indices 1 to 3 run from the inner to the outer left eye, and DrawLines chains them from
        /// the nose at 0 out to the left ear at 7.
        /// </summary>
        [IgnoreMember] public Vector3 left_eye_inner => landmarkEntities[1].transform.localPosition;

        [IgnoreMember] public Vector3 left_eye => landmarkEntities[2].transform.localPosition;

        [IgnoreMember] public Vector3 left_eye_outer => landmarkEntities[3].transform.localPosition;

        /// <summary>
        /// Indices 4 to 6 are the right-eye counterparts of 1 to 3, and DrawLines chains them from
        /// the nose to the right ear at 8.
        /// </summary>
        [IgnoreMember] public Vector3 right_eye_inner => landmarkEntities[4].transform.localPosition;

        [IgnoreMember] public Vector3 right_eye => landmarkEntities[5].transform.localPosition;

        [IgnoreMember] public Vector3 right_eye_outer => landmarkEntities[6].transform.localPosition;

        [IgnoreMember] public Vector3 left_ear => landmarkEntities[7].transform.localPosition;

        [IgnoreMember] public Vector3 right_ear => landmarkEntities[8].transform.localPosition;

        /// <summary>
        /// The mouth corners at 9 and 10 are joined only to each other, by the MouthToMouth line.
        /// </summary>
        [IgnoreMember] public Vector3 mouth_left => landmarkEntities[9].transform.localPosition;

        [IgnoreMember] public Vector3 mouth_right => landmarkEntities[10].transform.localPosition;

        /// <summary>
        /// From index 7 on, odd indices are left-side points and even ones are right-side points,
        /// e.g. 11 is the left shoulder and 12 the right shoulder, up to 31 and 32.
        /// </summary>
        [IgnoreMember] public Vector3 left_shoulder => landmarkEntities[11].transform.localPosition;

        [IgnoreMember] public Vector3 right_shoulder => landmarkEntities[12].transform.localPosition;

        [IgnoreMember] public Vector3 left_elbow => landmarkEntities[13].transform.localPosition;

        [IgnoreMember] public Vector3 right_elbow => landmarkEntities[14].transform.localPosition;

        [IgnoreMember] public Vector3 left_wrist => landmarkEntities[15].transform.localPosition;

        [IgnoreMember] public Vector3 right_wrist => landmarkEntities[16].transform.localPosition;

        /// <summary>
        /// Indices 17 to 22 are hand points. DrawLines links each one to its wrist, 15 on the left
        /// and 16 on the right, and also joins pinky to index finger.
        /// </summary>
        [IgnoreMember] public Vector3 left_pinky => landmarkEntities[17].transform.localPosition;

        [IgnoreMember] public Vector3 right_pinky => landmarkEntities[18].transform.localPosition;

        [IgnoreMember] public Vector3 left_index => landmarkEntities[19].transform.localPosition;

        [IgnoreMember] public Vector3 right_index => landmarkEntities[20].transform.localPosition;

        [IgnoreMember] public Vector3 left_thumb => landmarkEntities[21].transform.localPosition;

        [IgnoreMember] public Vector3 right_thumb => landmarkEntities[22].transform.localPosition;


        /// <summary>
        /// The hips at 23 and 24 start the leg chains and are also joined to the shoulder on the
        /// same side.
        /// </summary>
        [IgnoreMember] public Vector3 left_hip => landmarkEntities[23].transform.localPosition;

        [IgnoreMember] public Vector3 right_hip => landmarkEntities[24].transform.localPosition;

        [IgnoreMember] public Vector3 left_knee => landmarkEntities[25].transform.localPosition;

        [IgnoreMember] public Vector3 right_knee => landmarkEntities[26].transform.localPosition;

        [IgnoreMember] public Vector3 left_ankle => landmarkEntities[27].transform.localPosition;

        [IgnoreMember] public Vector3 right_ankle => landmarkEntities[28].transform.localPosition;

        /// <summary>
        /// Heel and foot index each connect to the ankle and to one another, which gives a closed
        /// triangle per foot.
        /// </summary>
        [IgnoreMember] public Vector3 left_heel => landmarkEntities[29].transform.localPosition;

        [IgnoreMember] public Vector3 right_heel => landmarkEntities[30].transform.localPosition;

        [IgnoreMember] public Vector3 left_foot_index => landmarkEntities[31].transform.localPosition;

        [IgnoreMember] public Vector3 right_foot_index => landmarkEntities[32].transform.localPosition;


        /// <summary>
        /// Every other member of this class is marked IgnoreMember, so this reference is the only
        /// state the class adds to the saved data. Landmark positions, hip and head values are not
        /// saved.
        /// </summary>
        [Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } =
            new ComponentReference<AnimatableComponent>();

        /// <summary>
        /// Starts along +Z so a direction is there before the first frame stores one.
        /// </summary>
        [IgnoreMember] public Vector3 lastLeftKneeDir { get; set; } = Vector3.UnitZ;

        /// <summary>
        /// Right-knee counterpart of lastLeftKneeDir, with the same +Z default. Nothing in this
        /// class writes either one.
        /// </summary>
        [IgnoreMember] public Vector3 lastRightKneeDir { get; set; } = Vector3.UnitZ;

        /// <summary>
        /// Holds the hip with Z negated by ApplyHipPosition, so it is not in the same frame as the
        /// raw input.
        /// </summary>
        [IgnoreMember] public Vector3 global_hip { get; set; } = Vector3.UnitZ;

        /// <summary>
        /// Starts with no rotation and changes within this class only through ApplyHeadRotation.
        /// </summary>
        [IgnoreMember] public Quaternion headRotation { get; set; } = Quaternion.Identity;


        /// <summary>
        /// Rebuilds from the current children on each call, so it must run again after children are
        /// added, removed or reordered.
        /// </summary>
        public void SetLandmarks()
        {
            // Child order sets the landmark order: reordering, adding or removing children moves
            // every named index.
            landmarkEntities = entity.children.ToArray();
        }


        public void OnDeserialize()
        {
            base.OnDeserialize();
            // The children array is not serialized, so it has to be rebuilt after loading.
            SetLandmarks();
        }

        /// <summary>
        /// Copies the source points by index onto the children. The loop runs over
        /// landmarkEntities, so srcLandmarks needs at least as many entries; extra entries are
        /// ignored and a shorter array throws.
        /// </summary>
        public void ApplyLandMarksPositions(Vector3[] srcLandmarks)
        {
            // Writes local positions, so the points are relative to this entity's transform. With
            // no children the loop does nothing and srcLandmarks is never indexed.
            for (var i = 0; i < landmarkEntities.Length; i++) landmarkEntities[i].transform.localPosition = srcLandmarks[i];
        }

        /// <summary>
        /// Draws the left and right body chains plus the hip, shoulder and mouth cross lines, each
        /// under its own name; the indices follow the same order as the named accessors.
        /// </summary>
        public void DrawLines()
        {
            // All 35 lines read world positions, so the figure follows any move, rotation or scale
            // of the parent. Each line has its own name string.
            EntitiesGizmo.DrawLine("HipToHip", landmarkEntities[24].transform.position, landmarkEntities[23].transform.position);
            EntitiesGizmo.DrawLine("ShoulderToShoulder", landmarkEntities[11].transform.position, landmarkEntities[12].transform.position);
            EntitiesGizmo.DrawLine("MouthToMouth", landmarkEntities[10].transform.position, landmarkEntities[9].transform.position);
            // Right leg runs from hip 24 to knee 26 to ankle 28, and then ankle, heel 30 and toe
            // 32 are joined as a triangle.
            EntitiesGizmo.DrawLine("RightHipToRightKnee", landmarkEntities[24].transform.position, landmarkEntities[26].transform.position);
            EntitiesGizmo.DrawLine("RightKneeToRightAnkle", landmarkEntities[26].transform.position, landmarkEntities[28].transform.position);
            EntitiesGizmo.DrawLine("RightAnkleToRightToe", landmarkEntities[28].transform.position, landmarkEntities[32].transform.position);
            EntitiesGizmo.DrawLine("RightAnkleToRightHeel", landmarkEntities[28].transform.position, landmarkEntities[30].transform.position);
            EntitiesGizmo.DrawLine("RightHeelToRightToe", landmarkEntities[30].transform.position, landmarkEntities[32].transform.position);
            // Right torso and arm run from hip 24 to shoulder 12, elbow 14 and wrist 16, and then
            // the wrist fans out to thumb 22, pinky 18 and index 20.
            EntitiesGizmo.DrawLine("RightHipToRightShoulder", landmarkEntities[24].transform.position, landmarkEntities[12].transform.position);
            EntitiesGizmo.DrawLine("RightShoulderToRightElbow", landmarkEntities[12].transform.position, landmarkEntities[14].transform.position);
            EntitiesGizmo.DrawLine("RightElbowToRightWrist", landmarkEntities[14].transform.position, landmarkEntities[16].transform.position);
            EntitiesGizmo.DrawLine("RightWristToRightThumb", landmarkEntities[16].transform.position, landmarkEntities[22].transform.position);
            EntitiesGizmo.DrawLine("RightWristToRightPinky", landmarkEntities[16].transform.position, landmarkEntities[18].transform.position);
            EntitiesGizmo.DrawLine("RightWristToRightIndex", landmarkEntities[16].transform.position, landmarkEntities[20].transform.position);
            EntitiesGizmo.DrawLine("RightPinkyToRightIndex", landmarkEntities[18].transform.position, landmarkEntities[20].transform.position);
            // Right face runs from nose 0 through eye points 4, 5 and 6 to ear 8.
            EntitiesGizmo.DrawLine("NoseToRightEyeInner", landmarkEntities[0].transform.position, landmarkEntities[4].transform.position);
            EntitiesGizmo.DrawLine("RightEyeInnerToRightEye", landmarkEntities[4].transform.position, landmarkEntities[5].transform.position);
            EntitiesGizmo.DrawLine("RightEyeToRightEyeOuter", landmarkEntities[5].transform.position, landmarkEntities[6].transform.position);
            EntitiesGizmo.DrawLine("RightEyeOuterToRightEar", landmarkEntities[6].transform.position, landmarkEntities[8].transform.position);
            // The left body lines repeat the right ones with each index one lower, e.g. knee 26
            // becomes 25 and wrist 16 becomes 15.
            EntitiesGizmo.DrawLine("LeftHipToLeftKnee", landmarkEntities[23].transform.position, landmarkEntities[25].transform.position);
            EntitiesGizmo.DrawLine("LeftKneeToLeftAnkle", landmarkEntities[25].transform.position, landmarkEntities[27].transform.position);
            EntitiesGizmo.DrawLine("LeftAnkleToLeftToe", landmarkEntities[27].transform.position, landmarkEntities[31].transform.position);
            EntitiesGizmo.DrawLine("LeftAnkleToLeftHeel", landmarkEntities[27].transform.position, landmarkEntities[29].transform.position);
            EntitiesGizmo.DrawLine("LeftHeelToLeftToe", landmarkEntities[29].transform.position, landmarkEntities[31].transform.position);
            EntitiesGizmo.DrawLine("LeftHipToLeftShoulder", landmarkEntities[23].transform.position, landmarkEntities[11].transform.position);
            EntitiesGizmo.DrawLine("LeftShoulderToLeftElbow", landmarkEntities[11].transform.position, landmarkEntities[13].transform.position);
            EntitiesGizmo.DrawLine("LeftElbowToLeftWrist", landmarkEntities[13].transform.position, landmarkEntities[15].transform.position);
            EntitiesGizmo.DrawLine("LeftWristToLeftThumb", landmarkEntities[15].transform.position, landmarkEntities[21].transform.position);
            EntitiesGizmo.DrawLine("LeftWristToLeftPinky", landmarkEntities[15].transform.position, landmarkEntities[17].transform.position);
            EntitiesGizmo.DrawLine("LeftWristToLeftIndex", landmarkEntities[15].transform.position, landmarkEntities[19].transform.position);
            EntitiesGizmo.DrawLine("LeftPinkyToLeftIndex", landmarkEntities[17].transform.position, landmarkEntities[19].transform.position);
            // The left face does not follow that offset: it uses 1, 2, 3 and ear 7 in place of 4,
            // 5, 6 and 8.
            EntitiesGizmo.DrawLine("NoseToLeftEyeInner", landmarkEntities[0].transform.position, landmarkEntities[1].transform.position);
            EntitiesGizmo.DrawLine("LeftEyeInnerToLeftEye", landmarkEntities[1].transform.position, landmarkEntities[2].transform.position);
            EntitiesGizmo.DrawLine("LeftEyeToLeftEyeOuter", landmarkEntities[2].transform.position, landmarkEntities[3].transform.position);
            EntitiesGizmo.DrawLine("LeftEyeOuterToLeftEar", landmarkEntities[3].transform.position, landmarkEntities[7].transform.position);
        }

        /// <summary>
        /// Only stores the value. No landmark entity moves, and neither DrawLines nor the accessors
        /// read global_hip.
        /// </summary>
        public void ApplyHipPosition(Vector3 newHipPosition)
        {
            // Flips only Z, e.g. (0.1, 0.9, 0.4) is stored as (0.1, 0.9, -0.4).
            global_hip = new Vector3(newHipPosition.X, newHipPosition.Y, -newHipPosition.Z);
        }

        /// <summary>
        /// Stores the rotation exactly as passed, and it is not applied to any landmark.
        /// </summary>
        public void ApplyHeadRotation(Quaternion headRotation)
        {
            this.headRotation = headRotation;
        }

        /// <summary>
        /// Ignores selected, so the lines are drawn the same way whether or not the entity is
        /// selected.
        /// </summary>
        public void OnGizmoDraw(bool selected)
        {
            DrawLines();
        }
    }
}
