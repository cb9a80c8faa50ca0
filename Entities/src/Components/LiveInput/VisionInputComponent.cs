/*
 * Holds the latest vision-tracking frame for one device as animatable values: a fixed 79-slot
 * landmarks array, named Vector3 properties that read and write single slots of it, reception
 * flags, foot contacts, a head rotation and a separate list of face points. MapStructToComponent
 * fills these from a VisionInputFrame, turning pose and hand positions by Rotate180 as it copies
 * them into their slot ranges and tagging each raw face position with its index. MessagePack
 * persists the keyed members, chiefly landmarks, faceLandmarks, headRotation and the solve
 * switches, while the named properties and flags are skipped because they are views of the array
 * or per-frame state. After loading, OnAfterDeserialize restores the fixed ProductID if it came
 * back as zero, and OnDeserialize re-tags each face entry with its position.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using EntityMathematics;
using EntityTypes.Animation.Attributes;
using Entities.Connection;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;


namespace Entities.Components.LiveInput;

/// <summary>
/// With string [Key] names the stored data is a map keyed by those strings, so renaming a key means
/// data saved under the old name no longer fills that member on load.
/// </summary>
[MessagePackObject]
public class VisionInputComponent : SkeletalLiveInputComponent, IMessagePackSerializationCallbackReceiver
{
    /// <summary>
    /// Count of face points expected per frame. MapStructToComponent uses the same 468 as a
    /// literal, both to allocate faceLandmarks and to cap its copy loop, so the two must be kept
    /// equal by hand.
    /// </summary>
    public static int FACE_LANDMARK_COUNT { get; private set;} = 468;
    /// <summary>
    /// Names in slot order: entry i labels landmarks[i] and matches the property that reads that
    /// slot. The list covers slots 0 to 77 (33 pose, 21 left hand, 21 right hand, 3 face anchors);
    /// slot 78, read by global_hip, has no name here. Inserting or reordering a name shifts every
    /// later label away from its slot.
    /// </summary>
    public static string[] LANDMARK_NAMES { get; private set; } = new string[]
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
        "face_left_ear",
    };
    /// <summary>
    /// Returned by animatableKey; as a const it can be referred to without an instance.
    /// </summary>
    public const string ANIMATABLE_KEY = "VisionInputKey";
    [IgnoreMember]
    public override string animatableKey => ANIMATABLE_KEY;
    /// <summary>
    /// Rebuilt on every read by prefixing DeviceID, e.g. a DeviceID of cam1 gives "Live Vision
    /// Input:cam1", with no space after the colon.
    /// </summary>
    [IgnoreMember]
    public override string FriendlyName
    {
        get {
            return "Live Vision Input:" + DeviceID;
        }
    }
    /// <summary>
    /// Per-frame reception flags, not serialized. Each MapStructToComponent call overwrites all
    /// four from the frame, and a false flag leaves the matching landmark slots holding their last
    /// received values rather than clearing them.
    /// </summary>
    [IgnoreMember] [ExposedProperty("Received Body")] [AnimationTarget("receivedBody", true, false, false)] public bool receivedBody {get; private set;}
    [IgnoreMember] [ExposedProperty("Received Left Hand")] [AnimationTarget("receivedLeftHand", true, false, false)] public bool receivedLeftHand {get; private set;}
    [IgnoreMember] [ExposedProperty("Received Right Hand")] [AnimationTarget("receivedRightHand", true, false, false)] public bool receivedRightHand {get; private set;}
    [IgnoreMember] [ExposedProperty("Received Face")] [AnimationTarget("receivedFace", true, false, false)] public bool receivedFace {get; private set;}
    /// <summary>
    /// Solve switches default to true and are stored under their Key names, so a loaded component
    /// keeps whatever was chosen.
    /// </summary>
    [Key("solveBody")] [ExposedProperty("Solve Body")] public bool doSolveBody = true;
    [Key("solveLegs")] [ExposedProperty("Solve Legs")] public bool doSolveLegs = true;
    [Key("solveHands")] [ExposedProperty("Solve Hands")] public bool doSolveHands = true;
    [Key("solveLeftFingers")] [ExposedProperty("Solve Left Fingers")] public bool doSolveLeftFingers = true;
    [Key("solveRightFingers")] [ExposedProperty("Solve Right Fingers")] public bool doSolveRightFingers = true;
    [Key("solveFace")] [ExposedProperty("Solve Face")] public bool doSolveFace = true;
    /// <summary>
    /// Each named property is a read-write view of one landmarks slot with no storage of its own.
    /// Writing it, e.g. from animation, changes the serialized array, and [IgnoreMember] keeps the
    /// value from being stored twice. The constant index must match the name's position in
    /// LANDMARK_NAMES: nose is slot 0, left_hand_wrist slot 33, right_hand_wrist slot 54.
    /// </summary>
    [IgnoreMember] [ExposedProperty("nose")] [AnimationTarget("nose", true, false, false)] public System.Numerics.Vector3 nose { get { return landmarks[ 0]; } set { landmarks[ 0] = value; } }
    [IgnoreMember] [ExposedProperty("left_eye_inner")] [AnimationTarget("left_eye_inner", true, false, false)] public System.Numerics.Vector3 left_eye_inner { get { return landmarks[ 1]; } set { landmarks[ 1] = value; } }
    [IgnoreMember] [ExposedProperty("left_eye")] [AnimationTarget("left_eye", true, false, false)] public System.Numerics.Vector3 left_eye { get { return landmarks[ 2]; } set { landmarks[ 2] = value; } }
    [IgnoreMember] [ExposedProperty("left_eye_outer")] [AnimationTarget("left_eye_outer", true, false, false)] public System.Numerics.Vector3 left_eye_outer { get { return landmarks[ 3]; } set { landmarks[ 3] = value; } }
    [IgnoreMember] [ExposedProperty("right_eye_inner")] [AnimationTarget("right_eye_inner", true, false, false)] public System.Numerics.Vector3 right_eye_inner { get { return landmarks[ 4]; } set { landmarks[ 4] = value; } }
    [IgnoreMember] [ExposedProperty("right_eye")] [AnimationTarget("right_eye", true, false, false)] public System.Numerics.Vector3 right_eye { get { return landmarks[ 5]; } set { landmarks[ 5] = value; } }
    [IgnoreMember] [ExposedProperty("right_eye_outer")] [AnimationTarget("right_eye_outer", true, false, false)] public System.Numerics.Vector3 right_eye_outer { get { return landmarks[ 6]; } set { landmarks[ 6] = value; } }
    [IgnoreMember] [ExposedProperty("left_ear")] [AnimationTarget("left_ear", true, false, false)] public System.Numerics.Vector3 left_ear { get { return landmarks[ 7]; } set { landmarks[ 7] = value; } }
    [IgnoreMember] [ExposedProperty("right_ear")] [AnimationTarget("right_ear", true, false, false)] public System.Numerics.Vector3 right_ear { get { return landmarks[ 8]; } set { landmarks[ 8] = value; } }
    [IgnoreMember] [ExposedProperty("mouth_left")] [AnimationTarget("mouth_left", true, false, false)] public System.Numerics.Vector3 mouth_left { get { return landmarks[ 9]; } set { landmarks[ 9] = value; } }
    [IgnoreMember] [ExposedProperty("mouth_right")] [AnimationTarget("mouth_right", true, false, false)] public System.Numerics.Vector3 mouth_right { get { return landmarks[ 10]; } set { landmarks[ 10] = value; } }
    [IgnoreMember] [ExposedProperty("left_shoulder")] [AnimationTarget("left_shoulder", true, false, false)] public System.Numerics.Vector3 left_shoulder { get { return landmarks[ 11]; } set { landmarks[ 11] = value; } }
    [IgnoreMember] [ExposedProperty("right_shoulder")] [AnimationTarget("right_shoulder", true, false, false)] public System.Numerics.Vector3 right_shoulder { get { return landmarks[ 12]; } set { landmarks[ 12] = value; } }
    [IgnoreMember] [ExposedProperty("left_elbow")] [AnimationTarget("left_elbow", true, false, false)] public System.Numerics.Vector3 left_elbow { get { return landmarks[ 13]; } set { landmarks[ 13] = value; } }
    [IgnoreMember] [ExposedProperty("right_elbow")] [AnimationTarget("right_elbow", true, false, false)] public System.Numerics.Vector3 right_elbow { get { return landmarks[ 14]; } set { landmarks[ 14] = value; } }
    [IgnoreMember] [ExposedProperty("left_wrist")] [AnimationTarget("left_wrist", true, false, false)] public System.Numerics.Vector3 left_wrist { get { return landmarks[ 15]; } set { landmarks[ 15] = value; } }
    [IgnoreMember] [ExposedProperty("right_wrist")] [AnimationTarget("right_wrist", true, false, false)] public System.Numerics.Vector3 right_wrist { get { return landmarks[ 16]; } set { landmarks[ 16] = value; } }
    [IgnoreMember] [ExposedProperty("left_pinky")] [AnimationTarget("left_pinky", true, false, false)] public System.Numerics.Vector3 left_pinky { get { return landmarks[ 17]; } set { landmarks[ 17] = value; } }
    [IgnoreMember] [ExposedProperty("right_pinky")] [AnimationTarget("right_pinky", true, false, false)] public System.Numerics.Vector3 right_pinky { get { return landmarks[ 18]; } set { landmarks[ 18] = value; } }
    [IgnoreMember] [ExposedProperty("left_index")] [AnimationTarget("left_index", true, false, false)] public System.Numerics.Vector3 left_index { get { return landmarks[ 19]; } set { landmarks[ 19] = value; } }
    [IgnoreMember] [ExposedProperty("right_index")] [AnimationTarget("right_index", true, false, false)] public System.Numerics.Vector3 right_index { get { return landmarks[ 20]; } set { landmarks[ 20] = value; } }
    [IgnoreMember] [ExposedProperty("left_thumb")] [AnimationTarget("left_thumb", true, false, false)] public System.Numerics.Vector3 left_thumb { get { return landmarks[ 21]; } set { landmarks[ 21] = value; } }
    [IgnoreMember] [ExposedProperty("right_thumb")] [AnimationTarget("right_thumb", true, false, false)] public System.Numerics.Vector3 right_thumb { get { return landmarks[ 22]; } set { landmarks[ 22] = value; } }
    [IgnoreMember] [ExposedProperty("left_hip")] [AnimationTarget("left_hip", true, false, false)] public System.Numerics.Vector3 left_hip { get { return landmarks[ 23]; } set { landmarks[ 23] = value; } }
    [IgnoreMember] [ExposedProperty("right_hip")] [AnimationTarget("right_hip", true, false, false)] public System.Numerics.Vector3 right_hip { get { return landmarks[ 24]; } set { landmarks[ 24] = value; } }
    [IgnoreMember] [ExposedProperty("left_knee")] [AnimationTarget("left_knee", true, false, false)] public System.Numerics.Vector3 left_knee { get { return landmarks[ 25]; } set { landmarks[ 25] = value; } }
    [IgnoreMember] [ExposedProperty("right_knee")] [AnimationTarget("right_knee", true, false, false)] public System.Numerics.Vector3 right_knee { get { return landmarks[ 26]; } set { landmarks[ 26] = value; } }
    [IgnoreMember] [ExposedProperty("left_ankle")] [AnimationTarget("left_ankle", true, false, false)] public System.Numerics.Vector3 left_ankle { get { return landmarks[ 27]; } set { landmarks[ 27] = value; } }
    [IgnoreMember] [ExposedProperty("right_ankle")] [AnimationTarget("right_ankle", true, false, false)] public System.Numerics.Vector3 right_ankle { get { return landmarks[ 28]; } set { landmarks[ 28] = value; } }
    [IgnoreMember] [ExposedProperty("left_heel")] [AnimationTarget("left_heel", true, false, false)] public System.Numerics.Vector3 left_heel { get { return landmarks[ 29]; } set { landmarks[ 29] = value; } }
    [IgnoreMember] [ExposedProperty("right_heel")] [AnimationTarget("right_heel", true, false, false)] public System.Numerics.Vector3 right_heel { get { return landmarks[ 30]; } set { landmarks[ 30] = value; } }
    [IgnoreMember] [ExposedProperty("left_foot_index")] [AnimationTarget("left_foot_index", true, false, false)] public System.Numerics.Vector3 left_foot_index { get { return landmarks[ 31]; } set { landmarks[ 31] = value; } }
    [IgnoreMember] [ExposedProperty("right_foot_index")] [AnimationTarget("right_foot_index", true, false, false)] public System.Numerics.Vector3 right_foot_index { get { return landmarks[ 32]; } set { landmarks[ 32] = value; } }
    /// <summary>
    /// Left-hand block, slots 33 to 53: the wrist comes first, then four points per finger from CMC
    /// to TIP. Finger f (thumb 0 to pinky 4) at joint j therefore lands at 34 + 4f + j;
    /// left_hand_index_TIP is 34 + 4·1 + 3 = 41.
    /// </summary>
    [IgnoreMember] [ExposedProperty("left_hand_wrist")] [AnimationTarget("left_hand_wrist", true, false, false)] public System.Numerics.Vector3 left_hand_wrist { get { return landmarks[ 33]; } set { landmarks[ 33] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_thumb_CMC")] [AnimationTarget("left_hand_thumb_CMC", true, false, false)] public System.Numerics.Vector3 left_hand_thumb_CMC { get { return landmarks[ 34]; } set { landmarks[ 34] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_thumb_MCP")] [AnimationTarget("left_hand_thumb_MCP", true, false, false)] public System.Numerics.Vector3 left_hand_thumb_MCP { get { return landmarks[ 35]; } set { landmarks[ 35] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_thumb_IP")] [AnimationTarget("left_hand_thumb_IP", true, false, false)] public System.Numerics.Vector3 left_hand_thumb_IP { get { return landmarks[ 36]; } set { landmarks[ 36] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_thumb_TIP")] [AnimationTarget("left_hand_thumb_TIP", true, false, false)] public System.Numerics.Vector3 left_hand_thumb_TIP { get { return landmarks[ 37]; } set { landmarks[ 37] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_index_CMC")] [AnimationTarget("left_hand_index_CMC", true, false, false)] public System.Numerics.Vector3 left_hand_index_CMC { get { return landmarks[ 38]; } set { landmarks[ 38] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_index_MCP")] [AnimationTarget("left_hand_index_MCP", true, false, false)] public System.Numerics.Vector3 left_hand_index_MCP { get { return landmarks[ 39]; } set { landmarks[ 39] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_index_IP")] [AnimationTarget("left_hand_index_IP", true, false, false)] public System.Numerics.Vector3 left_hand_index_IP { get { return landmarks[ 40]; } set { landmarks[ 40] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_index_TIP")] [AnimationTarget("left_hand_index_TIP", true, false, false)] public System.Numerics.Vector3 left_hand_index_TIP { get { return landmarks[ 41]; } set { landmarks[ 41] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_middle_CMC")] [AnimationTarget("left_hand_middle_CMC", true, false, false)] public System.Numerics.Vector3 left_hand_middle_CMC { get { return landmarks[ 42]; } set { landmarks[ 42] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_middle_MCP")] [AnimationTarget("left_hand_middle_MCP", true, false, false)] public System.Numerics.Vector3 left_hand_middle_MCP { get { return landmarks[ 43]; } set { landmarks[ 43] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_middle_IP")] [AnimationTarget("left_hand_middle_IP", true, false, false)] public System.Numerics.Vector3 left_hand_middle_IP { get { return landmarks[ 44]; } set { landmarks[ 44] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_middle_TIP")] [AnimationTarget("left_hand_middle_TIP", true, false, false)] public System.Numerics.Vector3 left_hand_middle_TIP { get { return landmarks[ 45]; } set { landmarks[ 45] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_ring_CMC")] [AnimationTarget("left_hand_ring_CMC", true, false, false)] public System.Numerics.Vector3 left_hand_ring_CMC { get { return landmarks[ 46]; } set { landmarks[ 46] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_ring_MCP")] [AnimationTarget("left_hand_ring_MCP", true, false, false)] public System.Numerics.Vector3 left_hand_ring_MCP { get { return landmarks[ 47]; } set { landmarks[ 47] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_ring_IP")] [AnimationTarget("left_hand_ring_IP", true, false, false)] public System.Numerics.Vector3 left_hand_ring_IP { get { return landmarks[ 48]; } set { landmarks[ 48] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_ring_TIP")] [AnimationTarget("left_hand_ring_TIP", true, false, false)] public System.Numerics.Vector3 left_hand_ring_TIP { get { return landmarks[ 49]; } set { landmarks[ 49] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_pinky_CMC")] [AnimationTarget("left_hand_pinky_CMC", true, false, false)] public System.Numerics.Vector3 left_hand_pinky_CMC { get { return landmarks[ 50]; } set { landmarks[ 50] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_pinky_MCP")] [AnimationTarget("left_hand_pinky_MCP", true, false, false)] public System.Numerics.Vector3 left_hand_pinky_MCP { get { return landmarks[ 51]; } set { landmarks[ 51] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_pinky_IP")] [AnimationTarget("left_hand_pinky_IP", true, false, false)] public System.Numerics.Vector3 left_hand_pinky_IP { get { return landmarks[ 52]; } set { landmarks[ 52] = value; } }
    [IgnoreMember] [ExposedProperty("left_hand_pinky_TIP")] [AnimationTarget("left_hand_pinky_TIP", true, false, false)] public System.Numerics.Vector3 left_hand_pinky_TIP { get { return landmarks[ 53]; } set { landmarks[ 53] = value; } }
    /// <summary>
    /// The right-hand block repeats the left layout shifted by 21, in slots 54 to 74;
    /// right_hand_index_TIP is 41 + 21 = 62.
    /// </summary>
    [IgnoreMember] [ExposedProperty("right_hand_wrist")] [AnimationTarget("right_hand_wrist", true, false, false)] public System.Numerics.Vector3 right_hand_wrist { get { return landmarks[ 54]; } set { landmarks[ 54] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_thumb_CMC")] [AnimationTarget("right_hand_thumb_CMC", true, false, false)] public System.Numerics.Vector3 right_hand_thumb_CMC { get { return landmarks[ 55]; } set { landmarks[ 55] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_thumb_MCP")] [AnimationTarget("right_hand_thumb_MCP", true, false, false)] public System.Numerics.Vector3 right_hand_thumb_MCP { get { return landmarks[ 56]; } set { landmarks[ 56] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_thumb_IP")] [AnimationTarget("right_hand_thumb_IP", true, false, false)] public System.Numerics.Vector3 right_hand_thumb_IP { get { return landmarks[ 57]; } set { landmarks[ 57] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_thumb_TIP")] [AnimationTarget("right_hand_thumb_TIP", true, false, false)] public System.Numerics.Vector3 right_hand_thumb_TIP { get { return landmarks[ 58]; } set { landmarks[ 58] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_index_CMC")] [AnimationTarget("right_hand_index_CMC", true, false, false)] public System.Numerics.Vector3 right_hand_index_CMC { get { return landmarks[ 59]; } set { landmarks[ 59] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_index_MCP")] [AnimationTarget("right_hand_index_MCP", true, false, false)] public System.Numerics.Vector3 right_hand_index_MCP { get { return landmarks[ 60]; } set { landmarks[ 60] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_index_IP")] [AnimationTarget("right_hand_index_IP", true, false, false)] public System.Numerics.Vector3 right_hand_index_IP { get { return landmarks[ 61]; } set { landmarks[ 61] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_index_TIP")] [AnimationTarget("right_hand_index_TIP", true, false, false)] public System.Numerics.Vector3 right_hand_index_TIP { get { return landmarks[ 62]; } set { landmarks[ 62] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_middle_CMC")] [AnimationTarget("right_hand_middle_CMC", true, false, false)] public System.Numerics.Vector3 right_hand_middle_CMC { get { return landmarks[ 63]; } set { landmarks[ 63] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_middle_MCP")] [AnimationTarget("right_hand_middle_MCP", true, false, false)] public System.Numerics.Vector3 right_hand_middle_MCP { get { return landmarks[ 64]; } set { landmarks[ 64] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_middle_IP")] [AnimationTarget("right_hand_middle_IP", true, false, false)] public System.Numerics.Vector3 right_hand_middle_IP { get { return landmarks[ 65]; } set { landmarks[ 65] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_middle_TIP")] [AnimationTarget("right_hand_middle_TIP", true, false, false)] public System.Numerics.Vector3 right_hand_middle_TIP { get { return landmarks[ 66]; } set { landmarks[ 66] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_ring_CMC")] [AnimationTarget("right_hand_ring_CMC", true, false, false)] public System.Numerics.Vector3 right_hand_ring_CMC { get { return landmarks[ 67]; } set { landmarks[ 67] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_ring_MCP")] [AnimationTarget("right_hand_ring_MCP", true, false, false)] public System.Numerics.Vector3 right_hand_ring_MCP { get { return landmarks[ 68]; } set { landmarks[ 68] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_ring_IP")] [AnimationTarget("right_hand_ring_IP", true, false, false)] public System.Numerics.Vector3 right_hand_ring_IP { get { return landmarks[ 69]; } set { landmarks[ 69] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_ring_TIP")] [AnimationTarget("right_hand_ring_TIP", true, false, false)] public System.Numerics.Vector3 right_hand_ring_TIP { get { return landmarks[ 70]; } set { landmarks[ 70] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_pinky_CMC")] [AnimationTarget("right_hand_pinky_CMC", true, false, false)] public System.Numerics.Vector3 right_hand_pinky_CMC { get { return landmarks[ 71]; } set { landmarks[ 71] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_pinky_MCP")] [AnimationTarget("right_hand_pinky_MCP", true, false, false)] public System.Numerics.Vector3 right_hand_pinky_MCP { get { return landmarks[ 72]; } set { landmarks[ 72] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_pinky_IP")] [AnimationTarget("right_hand_pinky_IP", true, false, false)] public System.Numerics.Vector3 right_hand_pinky_IP { get { return landmarks[ 73]; } set { landmarks[ 73] = value; } }
    [IgnoreMember] [ExposedProperty("right_hand_pinky_TIP")] [AnimationTarget("right_hand_pinky_TIP", true, false, false)] public System.Numerics.Vector3 right_hand_pinky_TIP { get { return landmarks[ 74]; } set { landmarks[ 74] = value; } }
    /// <summary>
    /// Face anchor slots 75 to 77 are written only when a frame's face array passes the length
    /// check in MapStructToComponent.
    /// </summary>
    [IgnoreMember] [ExposedProperty("face_nose")] [AnimationTarget("face_nose", true, false, false)] public System.Numerics.Vector3 face_nose { get { return landmarks[ 75]; } set { landmarks[ 75] = value; } }
    [IgnoreMember] [ExposedProperty("face_right_ear")] [AnimationTarget("face_right_ear", true, false, false)] public System.Numerics.Vector3 face_right_ear { get { return landmarks[ 76]; } set { landmarks[ 76] = value; } }
    [IgnoreMember] [ExposedProperty("face_left_ear")] [AnimationTarget("face_left_ear", true, false, false)] public System.Numerics.Vector3 face_left_ear { get { return landmarks[ 77]; } set { landmarks[ 77] = value; } }
    /// <summary>
    /// Slot 78, the last one, is set from the frame's hip position without Rotate180, unlike the
    /// pose slots, and has no LANDMARK_NAMES entry.
    /// </summary>
    [IgnoreMember] [ExposedProperty("global_hip")] [AnimationTarget("global_hip", true, false, false)] public System.Numerics.Vector3 global_hip { get { return landmarks[ 78]; } set { landmarks[ 78] = value; } }
    /// <summary>
    /// Foot contacts are copied from each frame and, like the reception flags, are left out of the
    /// serialized data.
    /// </summary>
    [IgnoreMember] [ExposedProperty("left_foot_contact")] [AnimationTarget("left_foot_contact", true, false, true)] public bool left_foot_contact { get; private set; }
    [IgnoreMember] [ExposedProperty("right_foot_contact")] [AnimationTarget("right_foot_contact", true, false, true)] public bool right_foot_contact { get; private set; }
    /// <summary>
    /// Overwritten with the frame's HeadRotation on every MapStructToComponent call regardless of
    /// the reception flags, and persisted under headRotation.
    /// </summary>
    [Key("headRotation")] [ExposedProperty("Head Rotation")] [AnimationTarget("headRotation", true, false, false)] public System.Numerics.Quaternion headRotation {get; private set;}
    /// <summary>
    /// Backing store for all named positions. The length of 79 follows from the layout (33 + 21 +
    /// 21 + 3 + 1). The properties index it directly up to slot 78, so an array loaded from data
    /// must keep at least 79 entries.
    /// </summary>
    [Key("landmarks")] public System.Numerics.Vector3[] landmarks = new System.Numerics.Vector3[79];
    [Key("foot_contacts")] public bool[] footContacts = new bool[2];
    /// <summary>
    /// Full face point list, null until the first face frame arrives or data is loaded. Each entry
    /// carries its own index, which the DynamicListAnimationTarget attribute names as the field
    /// identifying an entry.
    /// </summary>
    [Key("faceLandmarks")]
    [ExposedPropertyList("FaceLandmarks", false, false)]
    [DynamicListAnimationTargetAttribute("faceLandmarks", "index", false, false)]
    public MsgVector3[] faceLandmarks;

    /// <summary>
    /// Used by MessagePack when loading. It sets the fixed ProductID first; loaded members may then
    /// replace it, which is why OnAfterDeserialize checks for zero.
    /// </summary>
    [SerializationConstructor]
    public VisionInputComponent()
    {
        ProductID = -118999881;
    }

    /// <summary>
    /// Constructor for a new live source: it sets the same fixed ProductID and stores the given
    /// device id as UserProductID.
    /// </summary>
    public VisionInputComponent(string deviceID)
    {
        ProductID = -118999881;
        UserProductID = deviceID;
    }

    /// <summary>
    /// Nothing needs preparing before writing; the empty body satisfies
    /// IMessagePackSerializationCallbackReceiver.
    /// </summary>
    public void OnBeforeSerialize() { }
    /// <summary>
    /// MessagePack calls this after loading. A zero ProductID is reset to the fixed value, while
    /// any nonzero loaded value is kept.
    /// </summary>
    public void OnAfterDeserialize()
    {
        if (ProductID == 0)
            ProductID = -118999881;
    }

    /// <summary>
    /// Copies one VisionInputFrame into the component. Flags, foot contacts and head rotation are
    /// overwritten every time, but each landmark group is copied only when its flag is set, so
    /// groups missing from a frame keep their previous positions. Pose and hand points go through
    /// Rotate180 into their slot ranges, face data fills the three anchor slots and the
    /// faceLandmarks list, and the hip is handled last under its own flag.
    /// </summary>
    public void MapStructToComponent(VisionInputFrame frame)
    {
        receivedBody = frame.HasPose;
        receivedLeftHand = frame.HasLeftHand;
        receivedRightHand = frame.HasRightHand;
        receivedFace = frame.HasFace;
        left_foot_contact = frame.LeftFootContact;
        right_foot_contact = frame.RightFootContact;

        headRotation = frame.HeadRotation;

        if (receivedBody)
        {
            var posePos = frame.PosePositions;
            // Pose points fill slots 0 to 32. The loop reads exactly 33 entries with no length
            // check, so the frame must supply at least that many whenever HasPose is true.
            for (int i = 0; i < 33; i++)
                landmarks[i] = Rotate180(posePos[i]);
        }

        if (receivedLeftHand)
        {
            var lhPos = frame.LeftHandPositions;
            // Left-hand input index i goes to slot 33 + i, e.g. input 20 goes to slot 53; at least
            // 21 positions are needed.
            for (int i = 0; i < 21; i++)
                landmarks[33 + i] = Rotate180(lhPos[i]);
        }

        if (receivedRightHand)
        {
            var rhPos = frame.RightHandPositions;
            // The right hand starts at 54, right after the left hand's last slot 53: input 0 goes
            // to slot 54 and input 20 to slot 74.
            for (int i = 0; i < 21; i++)
                landmarks[54 + i] = Rotate180(rhPos[i]);
        }

        if (receivedFace)
        {
            var faceRaw = frame.FacePositions;
            // 356 is the highest raw index read below, so the array needs more than 356 entries. A
            // shorter face array skips the anchors and leaves slots 75 to 77 at their old values,
            // while the full-list loop still runs.
            if (faceRaw.Length > 356)
            {
                face_nose = Rotate180(faceRaw[4]);
                face_right_ear = Rotate180(faceRaw[127]);
                face_left_ear = Rotate180(faceRaw[356]);
            }

            // Apply to ALL face landmarks using dynamic list indices
            if (faceLandmarks == null)
                faceLandmarks = new MsgVector3[468];

            // Copies min(468, faceRaw.Length) points without Rotate180. For example, 478 raw
            // points fill all 468 entries, while 100 points refresh entries 0 to 99 and leave the
            // rest as they were, or null if never set. Each entry gets a new MsgVector3 tagged
            // with its index i.
            for (int i = 0; i < 468 && i < faceRaw.Length; i++)
            {
                faceLandmarks[i] = new MsgVector3 { index = i, value = faceRaw[i] };
            }
        }

        // The hip is gated by its own flag, independent of receivedBody, and copied as given.
        if (frame.HasHipPosition)
            global_hip = frame.HipPosition;
    }


    /// <summary>
    /// Turns a point half a turn about the Y axis by negating X and Z while keeping Y, e.g. (1, 2,
    /// 3) becomes (-1, 2, -3). Inlining is requested because it runs for up to 78 points per frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static System.Numerics.Vector3 Rotate180(System.Numerics.Vector3 v)
    {
        return new System.Numerics.Vector3(-v.X, v.Y, -v.Z);
    }
    
    /// <summary>
    /// Walks the whole loaded list and replaces each entry with a freshly tagged one. A null entry
    /// becomes one holding the default vector, e.g. a null at position 5 becomes index 5 with value
    /// (0, 0, 0). When no list was loaded, faceLandmarks stays null.
    /// </summary>
    public override void OnDeserialize()
    {
        if (faceLandmarks != null)
        {
            // index is not stored, so it is set again from the position; the loaded values are
            // kept.
            for (int i = 0; i < faceLandmarks.Length; i++)
            {
                faceLandmarks[i] = new MsgVector3 { index = i, value = faceLandmarks[i]?.value ?? default };
            }
        }
    }
}
