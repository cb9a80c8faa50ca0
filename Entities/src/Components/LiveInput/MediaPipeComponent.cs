/*
 * Holds one live vision-tracking input for an entity: body, hand and face landmark positions,
 * per-device calibration references, and the toggles and limits exposed in the property UI.
 * MapStructToComponent is the live path; it copies a VisionInputFrame into the fixed 79-slot
 * landmarks array, mirroring most points about the Y axis on the way in. AssignFrameData is the
 * recorded path; it turns labelled CSV-style rows into animation curves on a TimeAction, one curve
 * per face landmark, eye-contour point and iris point. The named properties are windows onto fixed
 * slots of landmarks, so both the UI and animation targets read and write that one array. The
 * remaining methods measure limbs, draw debug gizmos, export recorded face frames and repair state
 * after MessagePack deserialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Extensions;
using Entities.Persistence;
using Entities.Physics;
using MessagePack;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// A component with MediaPipe information.
    /// </summary>
    [MessagePackObject(false)]
    public class MediaPipeComponent : SkeletalLiveInputComponent, IMessagePackSerializationCallbackReceiver
    {
        #region CUSTOMIZATION VARS
        /// <summary>
        /// Runtime-only UI flag; IgnoreMember keeps it out of serialized data, so it falls back to
        /// false after a reload.
        /// </summary>
        [IgnoreMember] [ExposedProperty("Debug Draw Locked")]
        public bool debugDrawLocked;

        /// <summary>
        /// Key returned by the animatableKey override, so every instance of this component shares
        /// one animation key.
        /// </summary>
        public const string ANIMATABLE_KEY = "MediaPipeKey";
        /// <summary>
        /// Offset and scale for a face preview mesh, serialized under short keys; this class only
        /// stores them, and the defaults apply to any freshly constructed instance.
        /// </summary>
        [Key("previewOffset"), ExposedProperty("Preview Mesh Offset")] public Vector3 facePreviewOffset = new Vector3(0.2f,0.05f,0.1f);
        [Key("previewScale"), ExposedProperty("Preview Mesh Scale")] public float facePreviewScale = 0.7f;
        /// <summary>
        /// Per-region solve toggles, all on by default and serialized; this class only stores them
        /// and never reads them itself.
        /// </summary>
        [Key("solveBody"), ExposedProperty("Solve Body")] public bool doSolveBody = true;
        [Key("solveLegs"), ExposedProperty("Solve Legs")] public bool doSolveLegs = true;
        [Key("solveHands"), ExposedProperty("Solve Hands")] public bool doSolveHands = true;
        [Key("solveLeftFingers"), ExposedProperty("Solve Left Fingers")] public bool doSolveLeftFingers = true;
        [Key("solveRightFingers"), ExposedProperty("Solve Right Fingers")] public bool doSolveRightFingers = true;
        [Key("solveFace"), ExposedProperty("Solve Face")] public bool doSolveFace = true;
        /// <summary>
        /// Face blendshape limits, serialized under "faceBlendshapeLimits"; a new default instance
        /// is created for each component.
        /// </summary>
        [Key("faceBlendshapeLimits"), ExposedProperty("Canonical Limits")] public CanonicalLimits canonicalLimits = new CanonicalLimits();
        #endregion
        /// <summary>
        /// Static, so the setting is shared by every MediaPipeComponent in the process rather than
        /// being set per device.
        /// </summary>
        public static bool RECORD_FACE_LANDMARKS { get; set; } = false;
        /// <summary>
        /// Face landmark count used by InitFaceLandmarks, AssignFrameData and
        /// DebugDrawFaceLandmarks. MapStructToComponent and OnDeserialize use the literal 468
        /// instead, so the two only stay in agreement while this keeps its default.
        /// </summary>
        public static int MEDIAPIPE_FACE_LANDMARK_COUNT { get; private set; } = 468;
        
        /// <summary>
        /// Excluded from serialization because it is derived from the constant above.
        /// </summary>
        [IgnoreMember]
        public override string animatableKey => ANIMATABLE_KEY;

        /// <summary>
        /// Display name built from DeviceID, so two devices can be told apart in the UI.
        /// </summary>
        [IgnoreMember] public override string FriendlyName => "Live MediaPipe Input:" +  DeviceID;

        /// <summary>
        /// Parameterless constructor used by MessagePack; it stamps the fixed ProductID so
        /// deserialized and new instances identify as the same product.
        /// </summary>
        [SerializationConstructor]
        public MediaPipeComponent()
        {
            ProductID = -118999881;
        }

        /// <summary>
        /// Sets the same fixed ProductID as the other constructor and stores the caller's device id
        /// as UserProductID.
        /// </summary>
        public MediaPipeComponent(string deviceID)
        {
            ProductID = -118999881;
            UserProductID = deviceID;
        }
    
        #region Device reference locations and properties
        /// <summary>
        /// Calibration reference points captured per device. Null means no reference is held; the
        /// Reset methods return them to null.
        /// </summary>
        [Key("refHeadPoints")] internal Vector3[] _refHeadPoints = null;
        [Key("refRightHandPoints")] internal Vector3[] _refRightHandPoints = null;
        [Key("refLeftHandPoints")] internal Vector3[] _refLeftHandPoints = null;

        /// <summary>
        /// Reference finger lengths per finger and side, nullable so "not yet measured" can be told
        /// apart from a length of zero.
        /// </summary>
        [Key("refLeftIndexLength")]
        internal float? _refLeftIndexLength = null;

        [Key("refLeftMiddleLength")]
        internal float? _refLeftMiddleLength = null;

        [Key("refLeftRingLength")]
        internal float? _refLeftRingLength = null;

        [Key("refLeftPinkyLength")]
        internal float? _refLeftPinkyLength = null;

        [Key("refRightIndexLength")]
        internal float? _refRightIndexLength = null;

        [Key("refRightMiddleLength")]
        internal float? _refRightMiddleLength = null;

        [Key("refRightRingLength")]
        internal float? _refRightRingLength = null;

        [Key("refRightPinkyLength")]
        internal float? _refRightPinkyLength = null;

        /// <summary>
        /// Reference spread values for the index and pinky fingers on each side, serialized like
        /// the lengths and null until set.
        /// </summary>
        [Key("refLeftIndexFingerSpread")]
        internal float? _refLeftIndexFingerSpread = null;

        [Key("refLeftPinkyFingerSpread")]
        internal float? _refLeftPinkyFingerSpread = null;

        [Key("refRightIndexFingerSpread")]
        internal float? _refRightIndexFingerSpread = null;

        [Key("refRightPinkyFingerSpread")]
        internal float? _refRightPinkyFingerSpread = null;

        /// <summary>
        /// Hand transforms kept only at runtime; IgnoreMember means they are not restored from
        /// saved data.
        /// </summary>
        [IgnoreMember] internal Matrix4x4 _leftHandTM;
        [IgnoreMember] internal Matrix4x4 _rightHandTM;
        #endregion

        #region Face preview BVH mesh
        /// <summary>
        /// Index and bounds data for a face preview mesh, runtime-only. DebugDrawFaceLandmarks
        /// takes its bounds as a parameter of the same name, so inside that method this field is
        /// hidden.
        /// </summary>
        [IgnoreMember] public int[] newtonFaceIndices = null;
        [IgnoreMember] public Bounds newtonFaceBounds;

        /// <summary>
        /// Dense face landmark array; each element carries its own index, and
        /// DynamicListAnimationTarget uses that index to address elements when AssignFrameData
        /// builds curve paths.
        /// </summary>
        [Key("faceLandmarks"), DynamicListAnimationTarget("faceLandmarks", "index"), ExposedPropertyList("FaceLandmarks", hasHeader: false, runtimeOnly: true)]
        public MsgVector3[] faceLandmarks = null;

        /// <summary>
        /// Eye contour arrays sized EYE_CONTOUR_COUNT by InitFaceLandmarks; AssignFrameData fills
        /// their curves from LEX_/LEY_ and REX_/REY_ columns.
        /// </summary>
        [Key("leftEyeContour"), DynamicListAnimationTarget("leftEyeContour", "index"), ExposedPropertyList("Left Eye Contour", hasHeader: false, runtimeOnly: true)]
        public MsgVector3[] leftEyeContour = null;

        [Key("rightEyeContour"), DynamicListAnimationTarget("rightEyeContour", "index"), ExposedPropertyList("Right Eye Contour", hasHeader: false, runtimeOnly: true)]
        public MsgVector3[] rightEyeContour = null;

        /// <summary>
        /// Iris points driven by curves from AssignFrameData; their Z is always keyed as 0.
        /// </summary>
        [Key("leftIrisMiddle"), ExposedProperty("Left Iris Middle"), AnimationTarget("leftIrisMiddle")]
        public Vector3 leftIrisMiddle;

        [Key("rightIrisMiddle"), ExposedProperty("Right Iris Middle"), AnimationTarget("rightIrisMiddle")]
        public Vector3 rightIrisMiddle;

        /// <summary>
        /// Number of points per eye contour; also the upper bound of the eye-contour loops in
        /// AssignFrameData.
        /// </summary>
        private const int EYE_CONTOUR_COUNT = 16;
        #endregion

        #region Public Control properties

        /// <summary>
        /// Per-frame presence flags, overwritten on every MapStructToComponent call and not
        /// serialized. They gate which landmark blocks are refreshed, so a block whose flag is
        /// false keeps its previous values.
        /// </summary>
        [IgnoreMember] [ExposedProperty(friendlyName: "Received Body"), AnimationTarget("receivedBody")]
        public bool receivedBody { get; private set; } = false;

        [IgnoreMember] [ExposedProperty(friendlyName: "Received Left Hand"), AnimationTarget("receivedLeftHand")]
        public bool receivedLeftHand { get; private set; } = false;

        [IgnoreMember] [ExposedProperty(friendlyName: "Received Right Hand"), AnimationTarget("receivedRightHand")]
        public bool receivedRightHand { get; private set; } = false;

        [IgnoreMember] [ExposedProperty(friendlyName: "Received Face"), AnimationTarget("receivedFace")]
        public bool receivedFace { get; private set; } = false;

        /// <summary>
        /// Each named property below reads or writes one fixed slot of landmarks. Slots 0–32 hold
        /// body pose points in the order of MEDIAPIPE_LANDMARK_NAMES, so changing either the
        /// indices here or the order of that list breaks their agreement.
        /// </summary>
        [IgnoreMember] [ExposedProperty("nose"), AnimationTarget("nose")]
        public Vector3 nose { get => landmarks[0]; set => landmarks[0] = value; }
        [IgnoreMember] [ExposedProperty("left_eye_inner"), AnimationTarget("left_eye_inner")]
        public Vector3 left_eye_inner { get => landmarks[1]; set => landmarks[1] = value; }
        [IgnoreMember] [ExposedProperty("left_eye"), AnimationTarget("left_eye")]
        public Vector3 left_eye { get => landmarks[2]; set => landmarks[2] = value; }
        [IgnoreMember] [ExposedProperty("left_eye_outer"), AnimationTarget("left_eye_outer")]
        public Vector3 left_eye_outer { get => landmarks[3]; set => landmarks[3] = value; }
        [IgnoreMember] [ExposedProperty("right_eye_inner"), AnimationTarget("right_eye_inner")]
        public Vector3 right_eye_inner { get => landmarks[4]; set => landmarks[4] = value; }
        [IgnoreMember] [ExposedProperty("right_eye"), AnimationTarget("right_eye")]
        public Vector3 right_eye { get => landmarks[5]; set => landmarks[5] = value; }
        [IgnoreMember] [ExposedProperty("right_eye_outer"), AnimationTarget("right_eye_outer")]
        public Vector3 right_eye_outer { get => landmarks[6]; set => landmarks[6] = value; }
        [IgnoreMember] [ExposedProperty("left_ear"), AnimationTarget("left_ear")]
        public Vector3 left_ear { get => landmarks[7]; set => landmarks[7] = value; }
        [IgnoreMember] [ExposedProperty("right_ear"), AnimationTarget("right_ear")]
        public Vector3 right_ear { get => landmarks[8]; set => landmarks[8] = value; }
        [IgnoreMember] [ExposedProperty("mouth_left"), AnimationTarget("mouth_left")]
        public Vector3 mouth_left { get => landmarks[9]; set => landmarks[9] = value; }
        [IgnoreMember] [ExposedProperty("mouth_right"), AnimationTarget("mouth_right")]
        public Vector3 mouth_right { get => landmarks[10]; set => landmarks[10] = value; }
        [IgnoreMember] [ExposedProperty("left_shoulder"), AnimationTarget("left_shoulder")]
        public Vector3 left_shoulder { get => landmarks[11]; set => landmarks[11] = value; }
        [IgnoreMember] [ExposedProperty("right_shoulder"), AnimationTarget("right_shoulder")]
        public Vector3 right_shoulder { get => landmarks[12]; set => landmarks[12] = value; }
        [IgnoreMember] [ExposedProperty("left_elbow"), AnimationTarget("left_elbow")]
        public Vector3 left_elbow { get => landmarks[13]; set => landmarks[13] = value; }
        [IgnoreMember] [ExposedProperty("right_elbow"), AnimationTarget("right_elbow")]
        public Vector3 right_elbow { get => landmarks[14]; set => landmarks[14] = value; }
        [IgnoreMember] [ExposedProperty("left_wrist"), AnimationTarget("left_wrist")]
        public Vector3 left_wrist { get => landmarks[15]; set => landmarks[15] = value; }
        [IgnoreMember] [ExposedProperty("right_wrist"), AnimationTarget("right_wrist")]
        public Vector3 right_wrist { get => landmarks[16]; set => landmarks[16] = value; }
        [IgnoreMember] [ExposedProperty("left_pinky"), AnimationTarget("left_pinky")]
        public Vector3 left_pinky { get => landmarks[17]; set => landmarks[17] = value; }
        [IgnoreMember] [ExposedProperty("right_pinky"), AnimationTarget("right_pinky")]
        public Vector3 right_pinky { get => landmarks[18]; set => landmarks[18] = value; }
        [IgnoreMember] [ExposedProperty("left_index"), AnimationTarget("left_index")]
        public Vector3 left_index { get => landmarks[19]; set => landmarks[19] = value; }
        [IgnoreMember] [ExposedProperty("right_index"), AnimationTarget("right_index")]
        public Vector3 right_index { get => landmarks[20]; set => landmarks[20] = value; }
        [IgnoreMember] [ExposedProperty("left_thumb"), AnimationTarget("left_thumb")]
        public Vector3 left_thumb { get => landmarks[21]; set => landmarks[21] = value; }
        [IgnoreMember] [ExposedProperty("right_thumb"), AnimationTarget("right_thumb")]
        public Vector3 right_thumb { get => landmarks[22]; set => landmarks[22] = value; }
        [IgnoreMember] [ExposedProperty("left_hip"), AnimationTarget("left_hip")]
        public Vector3 left_hip { get => landmarks[23]; set => landmarks[23] = value; }
        [IgnoreMember] [ExposedProperty("right_hip"), AnimationTarget("right_hip")]
        public Vector3 right_hip { get => landmarks[24]; set => landmarks[24] = value; }
        [IgnoreMember] [ExposedProperty("left_knee"), AnimationTarget("left_knee")]
        public Vector3 left_knee { get => landmarks[25]; set => landmarks[25] = value; }
        [IgnoreMember] [ExposedProperty("right_knee"), AnimationTarget("right_knee")]
        public Vector3 right_knee { get => landmarks[26]; set => landmarks[26] = value; }
        [IgnoreMember] [ExposedProperty("left_ankle"), AnimationTarget("left_ankle")]
        public Vector3 left_ankle { get => landmarks[27]; set => landmarks[27] = value; }
        [IgnoreMember] [ExposedProperty("right_ankle"), AnimationTarget("right_ankle")]
        public Vector3 right_ankle { get => landmarks[28]; set => landmarks[28] = value; }
        [IgnoreMember] [ExposedProperty("left_heel"), AnimationTarget("left_heel")]
        public Vector3 left_heel { get => landmarks[29]; set => landmarks[29] = value; }
        [IgnoreMember] [ExposedProperty("right_heel"), AnimationTarget("right_heel")]
        public Vector3 right_heel { get => landmarks[30]; set => landmarks[30] = value; }
        [IgnoreMember] [ExposedProperty("left_foot_index"), AnimationTarget("left_foot_index")]
        public Vector3 left_foot_index { get => landmarks[31]; set => landmarks[31] = value; }
        [IgnoreMember] [ExposedProperty("right_foot_index"), AnimationTarget("right_foot_index")]
        public Vector3 right_foot_index { get => landmarks[32]; set => landmarks[32] = value; }
        /// <summary>
        /// Left hand block starts at slot 33 and spans 21 slots (33–53), in the wrist, thumb,
        /// index, middle, ring, pinky order that MapStructToComponent writes.
        /// </summary>
        [IgnoreMember] [ExposedProperty("left_hand_wrist"), AnimationTarget("left_hand_wrist")]
        public Vector3 left_hand_wrist { get => landmarks[33]; set => landmarks[33] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_thumb_CMC"), AnimationTarget("left_hand_thumb_CMC")]
        public Vector3 left_hand_thumb_CMC { get => landmarks[34]; set => landmarks[34] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_thumb_MCP"), AnimationTarget("left_hand_thumb_MCP")]
        public Vector3 left_hand_thumb_MCP { get => landmarks[35]; set => landmarks[35] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_thumb_IP"), AnimationTarget("left_hand_thumb_IP")]
        public Vector3 left_hand_thumb_IP { get => landmarks[36]; set => landmarks[36] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_thumb_TIP"), AnimationTarget("left_hand_thumb_TIP")]
        public Vector3 left_hand_thumb_TIP { get => landmarks[37]; set => landmarks[37] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_index_CMC"), AnimationTarget("left_hand_index_CMC")]
        public Vector3 left_hand_index_CMC { get => landmarks[38]; set => landmarks[38] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_index_MCP"), AnimationTarget("left_hand_index_MCP")]
        public Vector3 left_hand_index_MCP { get => landmarks[39]; set => landmarks[39] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_index_IP"), AnimationTarget("left_hand_index_IP")]
        public Vector3 left_hand_index_IP { get => landmarks[40]; set => landmarks[40] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_index_TIP"), AnimationTarget("left_hand_index_TIP")]
        public Vector3 left_hand_index_TIP { get => landmarks[41]; set => landmarks[41] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_middle_CMC"), AnimationTarget("left_hand_middle_CMC")]
        public Vector3 left_hand_middle_CMC { get => landmarks[42]; set => landmarks[42] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_middle_MCP"), AnimationTarget("left_hand_middle_MCP")]
        public Vector3 left_hand_middle_MCP { get => landmarks[43]; set => landmarks[43] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_middle_IP"), AnimationTarget("left_hand_middle_IP")]
        public Vector3 left_hand_middle_IP { get => landmarks[44]; set => landmarks[44] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_middle_TIP"), AnimationTarget("left_hand_middle_TIP")]
        public Vector3 left_hand_middle_TIP { get => landmarks[45]; set => landmarks[45] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_ring_CMC"), AnimationTarget("left_hand_ring_CMC")]
        public Vector3 left_hand_ring_CMC { get => landmarks[46]; set => landmarks[46] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_ring_MCP"), AnimationTarget("left_hand_ring_MCP")]
        public Vector3 left_hand_ring_MCP { get => landmarks[47]; set => landmarks[47] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_ring_IP"), AnimationTarget("left_hand_ring_IP")]
        public Vector3 left_hand_ring_IP { get => landmarks[48]; set => landmarks[48] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_ring_TIP"), AnimationTarget("left_hand_ring_TIP")]
        public Vector3 left_hand_ring_TIP { get => landmarks[49]; set => landmarks[49] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_pinky_CMC"), AnimationTarget("left_hand_pinky_CMC")]
        public Vector3 left_hand_pinky_CMC { get => landmarks[50]; set => landmarks[50] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_pinky_MCP"), AnimationTarget("left_hand_pinky_MCP")]
        public Vector3 left_hand_pinky_MCP { get => landmarks[51]; set => landmarks[51] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_pinky_IP"), AnimationTarget("left_hand_pinky_IP")]
        public Vector3 left_hand_pinky_IP { get => landmarks[52]; set => landmarks[52] = value; }
        [IgnoreMember] [ExposedProperty("left_hand_pinky_TIP"), AnimationTarget("left_hand_pinky_TIP")]
        public Vector3 left_hand_pinky_TIP { get => landmarks[53]; set => landmarks[53] = value; }
        /// <summary>
        /// Right hand block occupies slots 54–74, the same 21-point layout as the left hand.
        /// </summary>
        [IgnoreMember] [ExposedProperty("right_hand_wrist"), AnimationTarget("right_hand_wrist")]
        public Vector3 right_hand_wrist { get => landmarks[54]; set => landmarks[54] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_thumb_CMC"), AnimationTarget("right_hand_thumb_CMC")]
        public Vector3 right_hand_thumb_CMC { get => landmarks[55]; set => landmarks[55] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_thumb_MCP"), AnimationTarget("right_hand_thumb_MCP")]
        public Vector3 right_hand_thumb_MCP { get => landmarks[56]; set => landmarks[56] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_thumb_IP"), AnimationTarget("right_hand_thumb_IP")]
        public Vector3 right_hand_thumb_IP { get => landmarks[57]; set => landmarks[57] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_thumb_TIP"), AnimationTarget("right_hand_thumb_TIP")]
        public Vector3 right_hand_thumb_TIP { get => landmarks[58]; set => landmarks[58] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_index_CMC"), AnimationTarget("right_hand_index_CMC")]
        public Vector3 right_hand_index_CMC { get => landmarks[59]; set => landmarks[59] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_index_MCP"), AnimationTarget("right_hand_index_MCP")]
        public Vector3 right_hand_index_MCP { get => landmarks[60]; set => landmarks[60] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_index_IP"), AnimationTarget("right_hand_index_IP")]
        public Vector3 right_hand_index_IP { get => landmarks[61]; set => landmarks[61] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_index_TIP"), AnimationTarget("right_hand_index_TIP")]
        public Vector3 right_hand_index_TIP { get => landmarks[62]; set => landmarks[62] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_middle_CMC"), AnimationTarget("right_hand_middle_CMC")]
        public Vector3 right_hand_middle_CMC { get => landmarks[63]; set => landmarks[63] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_middle_MCP"), AnimationTarget("right_hand_middle_MCP")]
        public Vector3 right_hand_middle_MCP { get => landmarks[64]; set => landmarks[64] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_middle_IP"), AnimationTarget("right_hand_middle_IP")]
        public Vector3 right_hand_middle_IP { get => landmarks[65]; set => landmarks[65] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_middle_TIP"), AnimationTarget("right_hand_middle_TIP")]
        public Vector3 right_hand_middle_TIP { get => landmarks[66]; set => landmarks[66] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_ring_CMC"), AnimationTarget("right_hand_ring_CMC")]
        public Vector3 right_hand_ring_CMC { get => landmarks[67]; set => landmarks[67] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_ring_MCP"), AnimationTarget("right_hand_ring_MCP")]
        public Vector3 right_hand_ring_MCP { get => landmarks[68]; set => landmarks[68] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_ring_IP"), AnimationTarget("right_hand_ring_IP")]
        public Vector3 right_hand_ring_IP { get => landmarks[69]; set => landmarks[69] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_ring_TIP"), AnimationTarget("right_hand_ring_TIP")]
        public Vector3 right_hand_ring_TIP { get => landmarks[70]; set => landmarks[70] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_pinky_CMC"), AnimationTarget("right_hand_pinky_CMC")]
        public Vector3 right_hand_pinky_CMC { get => landmarks[71]; set => landmarks[71] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_pinky_MCP"), AnimationTarget("right_hand_pinky_MCP")]
        public Vector3 right_hand_pinky_MCP { get => landmarks[72]; set => landmarks[72] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_pinky_IP"), AnimationTarget("right_hand_pinky_IP")]
        public Vector3 right_hand_pinky_IP { get => landmarks[73]; set => landmarks[73] = value; }
        [IgnoreMember] [ExposedProperty("right_hand_pinky_TIP"), AnimationTarget("right_hand_pinky_TIP")]
        public Vector3 right_hand_pinky_TIP { get => landmarks[74]; set => landmarks[74] = value; }
        /// <summary>
        /// Slots 75–77 hold three named face points that MapStructToComponent copies from the face
        /// mesh, and only when the frame carries more than 356 face points.
        /// </summary>
        [IgnoreMember] [ExposedProperty("face_nose"), AnimationTarget("face_nose")]
        public Vector3 face_nose { get => landmarks[75]; set => landmarks[75] = value; }
        [IgnoreMember] [ExposedProperty("face_right_ear"), AnimationTarget("face_right_ear")]
        public Vector3 face_right_ear { get => landmarks[76]; set => landmarks[76] = value; }
        [IgnoreMember] [ExposedProperty("face_left_ear"), AnimationTarget("face_left_ear")]
        public Vector3 face_left_ear { get => landmarks[77]; set => landmarks[77] = value; }
        /// <summary>
        /// Slot 78 is the last entry of the 79-slot array and has no name in
        /// MEDIAPIPE_LANDMARK_NAMES, which ends at slot 77.
        /// </summary>
        [IgnoreMember] [ExposedProperty("global_hip"), AnimationTarget("global_hip")]
        public Vector3 global_hip { get => landmarks[78]; set => landmarks[78] = value; }

        /// <summary>
        /// Serialized two-element contact array, separate from the left_foot_contact and
        /// right_foot_contact properties that MapStructToComponent sets.
        /// </summary>
        [Key("foot_contacts")] public bool[] footContacts = new bool[2];
        /// <summary>
        /// Contact flags copied straight from each incoming frame; not serialized.
        /// </summary>
        [IgnoreMember] [ExposedProperty("left_foot_contact"), AnimationTarget("left_foot_contact", conformQuaternions: true)]
        public bool left_foot_contact { get; private set; } = false;
        [IgnoreMember] [ExposedProperty("right_foot_contact"), AnimationTarget("right_foot_contact", conformQuaternions: true)]
        public bool right_foot_contact { get; private set; } = false;
        
        /// <summary>
        /// Serialized under "headRotation", but the setter is private, so outside code can only
        /// change it through MapStructToComponent.
        /// </summary>
        [Key("headRotation"), ExposedProperty("Head Rotation"), AnimationTarget("headRotation")] public Quaternion headRotation { get; private set; }
    
        #endregion
        
        /// <summary>
        /// Required by IMessagePackSerializationCallbackReceiver; nothing needs to be prepared
        /// before serialization.
        /// </summary>
        public void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Data saved without a ProductID comes back as 0; this restores the same fixed value the
        /// constructors assign.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if (ProductID == 0)
            {
                ProductID = -118999881;
            }
        }

        /// <summary>
        /// Recorded face snapshots read by ExportFacialLandmarks; readonly, so the list object
        /// itself is never replaced.
        /// </summary>
        [IgnoreMember] private readonly List<FaceLandmarksSnapshot> _faceRecording = new List<FaceLandmarksSnapshot>();
        /// <summary>
        /// Lock object guarding _faceRecording while ExportFacialLandmarks walks it.
        /// </summary>
        [IgnoreMember] private readonly object _faceRecordingLock = new object();

        /// <summary>
        /// Drops the head reference so the next calibration has to capture it again.
        /// </summary>
        public void ResetHeadCalibration()
        {
            _refHeadPoints = null;
        }

        /// <summary>
        /// Clears both hand reference point arrays together.
        /// </summary>
        public void ResetHandsCalibration()
        {
            _refRightHandPoints = null;
            _refLeftHandPoints = null;
        }

        /// <summary>
        /// Clears the eight per-finger length references, four for each hand.
        /// </summary>
        public void ResetFingersCalibration()
        {
            _refLeftIndexLength = null;
            _refLeftMiddleLength = null;
            _refLeftRingLength = null;
            _refLeftPinkyLength = null;

            _refRightIndexLength = null;
            _refRightMiddleLength = null;
            _refRightRingLength = null;
            _refRightPinkyLength = null;
        }

        /// <summary>
        /// Runs the three reset methods in turn; the order does not matter, since each one touches
        /// different fields.
        /// </summary>
        public void ResetAllCalibration()
        {
            ResetHeadCalibration();
            ResetHandsCalibration();
            ResetFingersCalibration();
        }

        /// <summary>
        /// Map a VisionInputFrame into the component landmarks array with a 180° Y-rotation
        /// applied to the body and hand landmarks.
        /// The landmarks data is just copied into the component without running any solver.
        /// </summary>
        public void MapStructToComponent(VisionInputFrame frame)
        {
            // Flags are copied before any positions, because each block below is gated on its
            // flag; a missing part leaves its old slots untouched rather than zeroing them.
            receivedBody = frame.HasPose;
            receivedLeftHand = frame.HasLeftHand;
            receivedRightHand = frame.HasRightHand;
            receivedFace = frame.HasFace;
            left_foot_contact = frame.LeftFootContact;
            right_foot_contact = frame.RightFootContact;
            headRotation = frame.HeadRotation;

            // Copies pose points 0–32 into slots 0–32, mirrored by Rotate180; PosePositions needs
            // at least 33 entries.
            if (receivedBody)
            {
                var pos = frame.PosePositions;
                for (int i = 0; i < 33; i++)
                    landmarks[i] = Rotate180(pos[i]);
            }

            // Left hand points go to slots 33 + i, so hand point 0 lands in left_hand_wrist (slot
            // 33) and point 20 in slot 53.
            if (receivedLeftHand)
            {
                var lh = frame.LeftHandPositions;
                for (int i = 0; i < 21; i++)
                    landmarks[33 + i] = Rotate180(lh[i]);
            }

            // Right hand offset is 54; for example, point 4 goes to slot 58, right_hand_thumb_TIP.
            if (receivedRightHand)
            {
                var rh = frame.RightHandPositions;
                for (int i = 0; i < 21; i++)
                    landmarks[54 + i] = Rotate180(rh[i]);
            }

            if (receivedFace)
            {
                // The named face points are mirrored, but the dense faceLandmarks copy below
                // stores the raw values unchanged.
                var fp = frame.FacePositions;
                // Store some named face landmarks for convenience.
                if (fp.Length > 356)
                {
                    face_nose       = Rotate180(fp[4]);
                    face_right_ear  = Rotate180(fp[127]);
                    face_left_ear   = Rotate180(fp[356]);
                }
                // Allocated on first use only, so later frames overwrite the existing elements in
                // place.
                if (faceLandmarks == null) faceLandmarks = new MsgVector3[468];
                // Bounded by both 468 and fp.Length; with 400 incoming points, elements 400–467
                // keep whatever values they had before.
                for (int i = 0; i < 468 && i < fp.Length; i++)
                    faceLandmarks[i] = new MsgVector3 { index = i, value = fp[i] };
            }

            // The hip position is stored as given, without the Rotate180 mirroring applied to the
            // other blocks.
            if (frame.HasHipPosition)
                global_hip = frame.HipPosition;
        }

        /// <summary>
        /// Writes recorded face frames as plain text: a header line, then one line per snapshot.
        /// </summary>
        public void ExportFacialLandmarks(string filename)
        {
            // With no snapshots, nothing is written and no file is created.
            if (_faceRecording.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            
            // The header takes the frame count and frame rate from the first snapshot only.
            sb.AppendLine(string.Format("{0} {1}",
                _faceRecording[0].frameCount, _faceRecording[0].frameRate));

            // lock and write all frames.
            lock (_faceRecordingLock)
            {
                foreach (var snap in _faceRecording)
                {
                    // Each line is the frame index followed by space-separated X Y Z triples, for
                    // example "12 0.1 0.2 0.3 0.4 0.5 0.6 ".
                    sb.Append(string.Format("{0} ", snap.frameIndex));
                    foreach (var p in snap.points)
                    {
                        sb.Append(string.Format("{0} {1} {2} ", p.X, p.Y, p.Z));
                    }

                    sb.AppendLine();
                }
                
                // The file is written while the lock is still held, so the recording cannot change
                // between building the text and writing it.
                File.WriteAllText(filename, sb.ToString());
            }
        }

        /// <summary>
        /// Negating X and Z is a 180° turn about the Y axis; for example, (1, 2, 3) becomes (-1, 2,
        /// -3).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static Vector3 Rotate180(Vector3 v) => new Vector3(
            -v.X,
            v.Y,
            -v.Z
        );

        /// <summary>
        /// Bounds-checked access into landmarks; any index outside 0–78 throws ArgumentException.
        /// </summary>
        public Vector3 GetValueByIndex(int index)
        {
            if (index < 0 || index >= landmarks.Length)
                throw new ArgumentException($"Unknown value index '{index}'.");

            return landmarks[index];
        }

        /// <summary>
        /// Not range-checked here: faceLandmarks must be allocated and the index inside it, or the
        /// runtime throws.
        /// </summary>
        public Vector3 GetFaceValueByIndex(int index)
        {
            return faceLandmarks[index].value;
        }

        /// <summary>
        /// Leg length is the sum of the hip-knee and knee-heel segments, not a straight hip-to-heel
        /// distance; for hip (0,1,0), knee (0,0.5,0) and heel (0,0,0) it is 1.0.
        /// </summary>
        public float GetLeftLegLength()
        {
            return (left_knee - left_hip).Length() + (left_heel - left_knee).Length();
        }

        public float GetRightLegLength()
        {
            return (right_knee - right_hip).Length() + (right_heel - right_knee).Length();
        }

        /// <summary>
        /// Arm length is shoulder-to-elbow plus elbow-to-wrist, using the body pose wrist (slot 15
        /// or 16) rather than the hand wrist.
        /// </summary>
        public float GetLeftHandLength()
        {
            return (left_elbow - left_shoulder).Length() + (left_wrist - left_elbow).Length();
        }

        public float GetRightHandLength()
        {
            return (right_elbow - right_shoulder).Length() + (right_wrist - right_elbow).Length();
        }

        /// <summary>
        /// Replaces all three face arrays with fresh elements that carry only their index and
        /// default values, so animation curves have an element at every index to target.
        /// </summary>
        private void InitFaceLandmarks()
        {
            faceLandmarks = new MsgVector3[MEDIAPIPE_FACE_LANDMARK_COUNT];
            for (int i = 0; i < MEDIAPIPE_FACE_LANDMARK_COUNT; ++i)
            {
                faceLandmarks[i] = new MsgVector3()
                {
                    index = i
                };
            }

            leftEyeContour = new MsgVector3[EYE_CONTOUR_COUNT];
            for (int i = 0; i < EYE_CONTOUR_COUNT; ++i)
            {
                leftEyeContour[i] = new MsgVector3()
                {
                    index = i
                };
            }

            rightEyeContour = new MsgVector3[EYE_CONTOUR_COUNT];
            for (int i = 0; i < EYE_CONTOUR_COUNT; ++i)
            {
                rightEyeContour[i] = new MsgVector3()
                {
                    index = i
                };
            }
        }

        /// <summary>
        /// Names for landmarks slots 0–77 in slot order; its 78 entries stop before the global_hip
        /// slot.
        /// </summary>
        public static string[] MEDIAPIPE_LANDMARK_NAMES { get; private set; } = new[]
        {
            "nose",
            "left_eye_inner",
            "left_eye",
            "left_eye_outer",
            "right_eye_inner",
            "right_eye",
            "right_eye_outer",
            "left_ear",
            "right_ear",
            "mouth_left",
            "mouth_right",
            "left_shoulder",
            "right_shoulder",
            "left_elbow",
            "right_elbow",
            "left_wrist",
            "right_wrist",
            "left_pinky",
            "right_pinky",
            "left_index",
            "right_index",
            "left_thumb",
            "right_thumb",
            "left_hip",
            "right_hip",
            "left_knee",
            "right_knee",
            "left_ankle",
            "right_ankle",
            "left_heel",
            "right_heel",
            "left_foot_index",
            "right_foot_index",
            "left_hand_wrist",
            "left_hand_thumb_CMC",
            "left_hand_thumb_MCP",
            "left_hand_thumb_IP",
            "left_hand_thumb_TIP",
            "left_hand_index_CMC",
            "left_hand_index_MCP",
            "left_hand_index_IP",
            "left_hand_index_TIP",
            "left_hand_middle_CMC",
            "left_hand_middle_MCP",
            "left_hand_middle_IP",
            "left_hand_middle_TIP",
            "left_hand_ring_CMC",
            "left_hand_ring_MCP",
            "left_hand_ring_IP",
            "left_hand_ring_TIP",
            "left_hand_pinky_CMC",
            "left_hand_pinky_MCP",
            "left_hand_pinky_IP",
            "left_hand_pinky_TIP",
            "right_hand_wrist",
            "right_hand_thumb_CMC",
            "right_hand_thumb_MCP",
            "right_hand_thumb_IP",
            "right_hand_thumb_TIP",
            "right_hand_index_CMC",
            "right_hand_index_MCP",
            "right_hand_index_IP",
            "right_hand_index_TIP",
            "right_hand_middle_CMC",
            "right_hand_middle_MCP",
            "right_hand_middle_IP",
            "right_hand_middle_TIP",
            "right_hand_ring_CMC",
            "right_hand_ring_MCP",
            "right_hand_ring_IP",
            "right_hand_ring_TIP",
            "right_hand_pinky_CMC",
            "right_hand_pinky_MCP",
            "right_hand_pinky_IP",
            "right_hand_pinky_TIP",
            "face_nose",
            "face_right_ear",
            "face_left_ear"
        };

        /// <summary>
        /// Runtime-only transform, initialised to identity and not serialized.
        /// </summary>
        [IgnoreMember] public Matrix4x4 offsetTM = Matrix4x4.Identity;
        /// <summary>
        /// Fixed 79-slot store behind every named landmark property; its size must match the
        /// highest property index (78) plus one.
        /// </summary>
        [Key("landmarks")] public Vector3[] landmarks = new Vector3[79];
        /// <summary>
        /// Last knee directions, runtime-only and starting at +Z.
        /// </summary>
        [IgnoreMember] public Vector3 lastLeftKneeDir = Vector3.UnitZ;
        [IgnoreMember] public Vector3 lastRightKneeDir = Vector3.UnitZ;

        /// <summary>
        /// Builds animation curves from tabular data: labels name the columns, and each float[] in
        /// frameData is one row. Returns false, without adding any curve, if the "frame" or
        /// "timestamp" column is missing; otherwise it adds curves for whatever landmark, eye and
        /// iris columns are present and returns true.
        /// </summary>
        public bool AssignFrameData(TimeAction action, string referenceKey, string[] labels, List<float[]> frameData,
            TimeFrameRate frameRate)
        {
            entity.GetComponentInChildren<AnimatableComponent>();

            // Every key time is read from this column, so a missing "frame" column stops the
            // import before anything is created.
            int frameInd = Array.FindIndex(labels, e => e == "frame");
            if (frameInd < 0) return false;

            int timestampInd = Array.FindIndex(labels, e => e == "timestamp");
            if (timestampInd < 0) return false;

            // Arrays are reset first so each curve path created below points at an existing
            // element.
            InitFaceLandmarks();
            
            // Looks up X_i, Y_i and Z_i for each face landmark; columns are searched by name, so
            // their order in the file does not matter.
            for (int i = 0; i < MEDIAPIPE_FACE_LANDMARK_COUNT; i++)
            {
                string xName = $"X_{i}";
                string yName = $"Y_{i}";
                string zName = $"Z_{i}";

                int x_i = Array.FindIndex(labels, e => e == xName);
                int y_i = Array.FindIndex(labels, e => e == yName);
                int z_i = Array.FindIndex(labels, e => e == zName);

                // Stops at the first index lacking any of its three columns; if X_0..Z_9 exist but
                // Z_10 is missing, only ten curves are created.
                if (x_i < 0 || y_i < 0 || z_i < 0) break;

                StringBuilder fLandmarkRecipient =
                    AnimatableAnimationTargetPath.BuildPathForArrayTarget(null, GetType(), "faceLandmarks");
                // One Vector3 curve per landmark, registered under referenceKey before its keys
                // are added.
                IAnimationCurve fLandmarkCurve = action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                // The path is the array target prefix followed by "{i}.&.value", so curve i drives
                // faceLandmarks[i].value.
                action.AddFCurve(referenceKey, fLandmarkRecipient.ToString() + $"{i}.&.value", fLandmarkCurve);

                for (int n = 0; n < frameData.Count; n++)
                {
                    // Frame numbers are cast to int and interpreted at the given frame rate.
                    TimeLong key = new TimeLong((int)frameData[n][frameInd], frameRate);
                    // X is scaled by -0.01 and Y and Z by 0.01; a raw row of (150, 150, 150)
                    // becomes (-1.5, 1.5, 1.5).
                    float x = -0.01f * frameData[n][x_i];
                    float y = 0.01f * frameData[n][y_i];
                    float z = 0.01f * frameData[n][z_i];

                    fLandmarkCurve.AddKey(key, new Vector3(x, y, z));
                }
            }

            // Left Eye
            for (int i = 0; i < EYE_CONTOUR_COUNT; i++)
            {
                // Eye contour columns are 2D and unscaled; missing pairs end the loop the same way
                // as for face landmarks.
                string xName = $"LEX_{i}";
                string yName = $"LEY_{i}";

                int x_i = Array.FindIndex(labels, e => e == xName);
                int y_i = Array.FindIndex(labels, e => e == yName);

                if (x_i < 0 || y_i < 0) break;

                StringBuilder fLandmarkRecipient =
                    AnimatableAnimationTargetPath.BuildPathForArrayTarget(null, GetType(), "leftEyeContour");
                IAnimationCurve fLandmarkCurve = action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                action.AddFCurve(referenceKey, fLandmarkRecipient.ToString() + $"{i}.&.value", fLandmarkCurve);

                // Contours carry no depth column, so every key gets Z = 0.
                float z = 0.0f;
                for (int n = 0; n < frameData.Count; n++)
                {
                    TimeLong key = new TimeLong((int)frameData[n][frameInd], frameRate);
                    float x = frameData[n][x_i];
                    float y = frameData[n][y_i];

                    fLandmarkCurve.AddKey(key, new Vector3(x, y, z));
                }
            }

            // Right Eye
            for (int i = 0; i < EYE_CONTOUR_COUNT; i++)
            {
                // Same layout as the left eye, using REX_/REY_ columns and rightEyeContour.
                string xName = $"REX_{i}";
                string yName = $"REY_{i}";

                int x_i = Array.FindIndex(labels, e => e == xName);
                int y_i = Array.FindIndex(labels, e => e == yName);

                if (x_i < 0 || y_i < 0) break;

                StringBuilder fLandmarkRecipient =
                    AnimatableAnimationTargetPath.BuildPathForArrayTarget(null, GetType(),
                        "rightEyeContour");
                IAnimationCurve fLandmarkCurve = action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                action.AddFCurve(referenceKey, fLandmarkRecipient.ToString() + $"{i}.&.value", fLandmarkCurve);

                float z = 0.0f;
                for (int n = 0; n < frameData.Count; n++)
                {
                    TimeLong key = new TimeLong((int)frameData[n][frameInd], frameRate);
                    float x = frameData[n][x_i];
                    float y = frameData[n][y_i];

                    fLandmarkCurve.AddKey(key, new Vector3(x, y, z));
                }
            }

            //
            // Iris
            //
            {
                // Iris curves need all four columns, IX_468, IY_468, IX_473 and IY_473; if any one
                // is missing, neither iris curve is created.
                string xName = $"IX_468";
                string yName = $"IY_468";
                int x_i = Array.FindIndex(labels, e => e == xName);
                int y_i = Array.FindIndex(labels, e => e == yName);

                xName = $"IX_473";
                yName = $"IY_473";
                int x2_i = Array.FindIndex(labels, e => e == xName);
                int y2_i = Array.FindIndex(labels, e => e == yName);
                // Both curves are created and filled in the same pass, so they always share
                // identical key times.
                if (x_i >= 0 && y_i >= 0 && x2_i >= 0 && y2_i >= 0)
                {
                    // Left
                    {
                        string irisMiddleRecipient =
                            AnimatableAnimationTargetPath.BuildPathForAnimationTarget(GetType(),
                                "leftIrisMiddle");
                        IAnimationCurve irisMiddleCurve =
                            action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                        action.AddFCurve(referenceKey, irisMiddleRecipient.ToString(),
                            irisMiddleCurve);

                        // Right
                        irisMiddleRecipient =
                            AnimatableAnimationTargetPath.BuildPathForAnimationTarget(GetType(),
                                "rightIrisMiddle");
                        IAnimationCurve irisMiddleCurve2 =
                            action.CreateDefaultFCurveForType(typeof(Vector3), 0, true, 1);
                        action.AddFCurve(referenceKey, irisMiddleRecipient.ToString(),
                            irisMiddleCurve2);

                        // As with the contours, iris values are stored unscaled with Z fixed at 0.
                        float z = 0.0f;
                        for (int n = 0; n < frameData.Count; n++)
                        {
                            TimeLong key =
                                new TimeLong((int)frameData[n][frameInd], frameRate);
                            float x = frameData[n][x_i];
                            float y = frameData[n][y_i];
                            irisMiddleCurve.AddKey(key, new Vector3(x, y, z));

                            x = frameData[n][x2_i];
                            y = frameData[n][y2_i];
                            irisMiddleCurve2.AddKey(key, new Vector3(x, y, z));
                        }
                    }
                }
            }

            // Asks the action to recompute its time range once, after all curves have been added.
            action.curves.RequestTimeRangeUpdate();
            return true;
        }

        /// <summary>
        /// Fits the face landmarks into the given mesh bounds and draws each as a small sphere. It
        /// needs at least MEDIAPIPE_FACE_LANDMARK_COUNT elements in faceLandmarks.
        /// </summary>
        public void DebugDrawFaceLandmarks(Bounds newtonFaceBounds)
        {
            if (faceLandmarks == null) return;

            // Calculate an axis aligned bounding box to encapsulate the face landmarks.
            Vector3 s = faceLandmarks[0].value, e = faceLandmarks[0].value;
            // Grows the min corner s and max corner e over every landmark, starting from element
            // 0.
            for (int i = 1; i < MEDIAPIPE_FACE_LANDMARK_COUNT; ++i)
            {
                if (s.X > faceLandmarks[i].value.X) s.X = faceLandmarks[i].value.X;
                if (s.Y > faceLandmarks[i].value.Y) s.Y = faceLandmarks[i].value.Y;
                if (s.Z > faceLandmarks[i].value.Z) s.Z = faceLandmarks[i].value.Z;

                if (e.X < faceLandmarks[i].value.X) e.X = faceLandmarks[i].value.X;
                if (e.Y < faceLandmarks[i].value.Y) e.Y = faceLandmarks[i].value.Y;
                if (e.Z < faceLandmarks[i].value.Z) e.Z = faceLandmarks[i].value.Z;
            }

            // The center is the midpoint of the box; for s = (0,0,0) and e = (2,4,0) it is
            // (1,2,0).
            Vector3 center = s + 0.5f * (e - s);
            Bounds newtonLandmarkBounds = new Bounds(center, 0.5f * (e - s));
            // Uniform scale taken from the ratio of the two boxes' diagonal lengths, so the
            // landmark cloud keeps its proportions while matching the mesh size.
            float landmarkToBVHRatio = newtonFaceBounds.Size.Length() / newtonLandmarkBounds.Size.Length();
            // A fixed shift applied to every sphere on top of the mesh center.
            Vector3 bvhOffset = new Vector3(-0.2f,-0.025f,0.0f);

            for (int i = 0; i < MEDIAPIPE_FACE_LANDMARK_COUNT; ++i)
            {
                Vector3 pos = faceLandmarks[i].value - center;
                pos.X = landmarkToBVHRatio * pos.X;
                pos.Y = landmarkToBVHRatio * pos.Y;
                pos.Z = landmarkToBVHRatio * pos.Z;
                pos += newtonFaceBounds.Center + bvhOffset;
                // Each point is centered, scaled, then moved to the mesh center plus the fixed
                // offset before drawing.
                EntitiesGizmo.DrawSphere("landmark", pos, 0.0025f);
            }
        }

        /// <summary>
        /// Draws the body pose as line segments from the named landmarks, all shifted by offset;
        /// hand and face points are not drawn.
        /// </summary>
        public void DrawSourceSkeleton(Vector3 offset)
        {
            // Drawing skeleton shapes
            EntitiesGizmo.DrawLine("hips", offset + left_hip, offset + right_hip);
            EntitiesGizmo.DrawLine("shoulders", offset + left_shoulder, offset + right_shoulder);
            EntitiesGizmo.DrawLine("leftUpperArm", offset + left_shoulder, offset + left_elbow);
            EntitiesGizmo.DrawLine("leftLowerArm", offset + left_elbow, offset + left_wrist);
            EntitiesGizmo.DrawLine("rightUpperArm", offset + right_shoulder, offset + right_elbow);
            EntitiesGizmo.DrawLine("rightLowerArm", offset + right_elbow, offset + right_wrist);

            EntitiesGizmo.DrawLine("rightThumb", offset + right_wrist, offset + right_thumb);
            EntitiesGizmo.DrawLine("rightIndex", offset + right_wrist, offset + right_index);
            EntitiesGizmo.DrawLine("rightPinky", offset + right_wrist, offset + right_pinky);

            EntitiesGizmo.DrawLine("leftThumb", offset + left_wrist, offset + left_thumb);
            EntitiesGizmo.DrawLine("leftIndex", offset + left_wrist, offset + left_index);
            EntitiesGizmo.DrawLine("leftPinky", offset + left_wrist, offset + left_pinky);

            EntitiesGizmo.DrawLine("leftUpperLeg", offset + left_hip, offset + left_knee);
            EntitiesGizmo.DrawLine("leftLowerLeg", offset + left_knee, offset + left_ankle);
            EntitiesGizmo.DrawLine("rightUpperLeg", offset + right_hip, offset + right_knee);
            EntitiesGizmo.DrawLine("rightLowerLeg", offset + right_knee, offset + right_ankle);
            EntitiesGizmo.DrawLine("rightFoot", offset + right_ankle, offset + right_heel);
            EntitiesGizmo.DrawLine("leftFoot", offset + left_ankle, offset + left_heel);
            EntitiesGizmo.DrawLine("rightToe", offset + right_heel, offset + right_foot_index);
            EntitiesGizmo.DrawLine("leftToe", offset + left_heel, offset + left_foot_index);
            // The spine runs between the midpoints of the hips and the shoulders, since the pose
            // has no spine points of its own.
            Vector3 hipsMidPoint = Vector3.Lerp(left_hip, right_hip, 0.5f);
            Vector3 shoulderMidPoint = Vector3.Lerp(left_shoulder, right_shoulder, 0.5f);
            EntitiesGizmo.DrawLine("spine", offset + hipsMidPoint, offset + shoulderMidPoint);
            // Three head lines fan out from the shoulder midpoint to the nose and both eyes.
            EntitiesGizmo.DrawLine("head", offset + shoulderMidPoint, offset + nose);
            EntitiesGizmo.DrawLine("head2", offset + shoulderMidPoint, offset + left_eye);
            EntitiesGizmo.DrawLine("head3", offset + shoulderMidPoint, offset + right_eye);
        }

        /// <summary>
        /// Processes custom properties of this component after they are recovered from deserialization.
        /// </summary>
        public override void OnDeserialize()
        {
            // When faceLandmarks came back non-null, it is replaced by 468 fresh elements carrying
            // only their index; the restored positions are dropped and the per-element indices are
            // guaranteed.
            if (faceLandmarks != null)
            {
                faceLandmarks = new MsgVector3[468];
                for (int i = 0; i < 468; ++i)
                {
                    faceLandmarks[i] = new MsgVector3()
                    {
                        index = i
                    };
                }
            }
        }
    }
}
