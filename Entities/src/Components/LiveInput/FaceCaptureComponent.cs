/*
 * Holds one face-capture sample for an entity: 52 blendshape weights in a fixed-order float array,
 * plus a head rotation and two eye rotations. Each weight is exposed as a named property that
 * reads or writes its own slot, so animation and property systems can address it by name. A
 * capture source pushes a frame through Update, which copies the weights and replaces the
 * rotations; readers then use the named properties, GetValueByName or GetValueByIndex.
 * CreateNewLiveAction builds a FaceCaptureLiveAction bound to the entity's AnimatableComponent
 * under ANIMATABLE_KEY. The device type given at construction picks the product ID and decides
 * whether auto corrections are reported as supported.
 */
using System;
using System.Numerics;
using Entities.Animation.Actions.LiveActions;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using MessagePack;
using Entities.Connection;
using Entities.Synchronization;
using EntityTypes.LiveInputFrames;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Newtonsoft.Json.Linq;
using Entities.Components.Animation;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// Serialized with MessagePack: members with a string Key form the persisted contract, while
    /// IgnoreMember ones are derived values or views onto the blendshape array.
    /// </summary>
    [MessagePackObject]
    public class FaceCaptureComponent : BaseLiveInputComponent, IDeserializerHandler, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// Key under which CreateNewLiveAction registers the entity's AnimatableComponent on the
        /// live action and initializes constraints; animatableKey returns this same value.
        /// </summary>
        public const string ANIMATABLE_KEY = "FaceCaptureKey";

        /// <summary>
        /// Holds the same string as the Syncable name on SetConfiguration below, and
        /// RESET_CONFIGURATION matches ResetConfiguration the same way.
        /// </summary>
        [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")]
        public const string SET_CONFIGURATION = "set-config";

        [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")]
        public const string RESET_CONFIGURATION = "reset-config";

        [IgnoreMember]
        public override string animatableKey => ANIMATABLE_KEY;

        [IgnoreMember]
        public override string FriendlyName => "Live Face Capture:" + DeviceID;

        /// <summary>
        /// Only START_RECORDING reports true; WEBCAM, USER_ADDED_FILE and any value not listed fall
        /// to false.
        /// </summary>
        [IgnoreMember]
        public bool SupportsAutoCorrections => deviceType switch
        {
            FaceCaptureSourceDevice.WEBCAM => false,
            FaceCaptureSourceDevice.USER_ADDED_FILE => false,
            FaceCaptureSourceDevice.START_RECORDING => true,
            _ => false,
        };

        /// <summary>
        /// Backing store for all 52 weights, indexed 0 to 51 in the order of the properties below;
        /// both constructors allocate it with length 52 before any accessor or deserialized setter
        /// can run.
        /// </summary>
        [Key("blendshapeValues")]
        private float[] _blendshapeValues { get; set; }

        /// <summary>
        /// Returns the array itself rather than a copy, so writes through it change this
        /// component's state directly.
        /// </summary>
        [IgnoreMember]
        internal float[] BlendshapeValues => _blendshapeValues;

        /// <summary>
        /// Slots 0 to 6 hold the left-eye weights and 7 to 13 the right-eye weights in the same
        /// order, so left and right counterparts differ by 7 (EyeBlinkLeft is 0, EyeBlinkRight is
        /// 7).
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("eyeBlinkLeft")]
        [AnimationTarget("eyeBlinkLeft")]
        public float EyeBlinkLeft
        {
            get { return _blendshapeValues[0]; }
            set { _blendshapeValues[0] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeLookDownLeft")]
        [AnimationTarget("eyeLookDownLeft")]
        public float EyeLookDownLeft
        {
            get { return _blendshapeValues[1]; }
            set { _blendshapeValues[1] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeLookInLeft")]
        [AnimationTarget("eyeLookInLeft")]
        public float EyeLookInLeft
        {
            get { return _blendshapeValues[2]; }
            set { _blendshapeValues[2] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeLookOutLeft")]
        [AnimationTarget("eyeLookOutLeft")]
        public float EyeLookOutLeft
        {
            get { return _blendshapeValues[3]; }
            set { _blendshapeValues[3] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeLookUpLeft")]
        [AnimationTarget("eyeLookUpLeft")]
        public float EyeLookUpLeft
        {
            get { return _blendshapeValues[4]; }
            set { _blendshapeValues[4] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeSquintLeft")]
        [AnimationTarget("eyeSquintLeft")]
        public float EyeSquintLeft
        {
            get { return _blendshapeValues[5]; }
            set { _blendshapeValues[5] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeWideLeft")]
        [AnimationTarget("eyeWideLeft")]
        public float EyeWideLeft
        {
            get { return _blendshapeValues[6]; }
            set { _blendshapeValues[6] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeBlinkRight")]
        [AnimationTarget("eyeBlinkRight")]
        public float EyeBlinkRight
        {
            get { return _blendshapeValues[7]; }
            set { _blendshapeValues[7] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeLookDownRight")]
        [AnimationTarget("eyeLookDownRight")]
        public float EyeLookDownRight
        {
            get { return _blendshapeValues[8]; }
            set { _blendshapeValues[8] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeLookInRight")]
        [AnimationTarget("eyeLookInRight")]
        public float EyeLookInRight
        {
            get { return _blendshapeValues[9]; }
            set { _blendshapeValues[9] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeLookOutRight")]
        [AnimationTarget("eyeLookOutRight")]
        public float EyeLookOutRight
        {
            get { return _blendshapeValues[10]; }
            set { _blendshapeValues[10] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeLookUpRight")]
        [AnimationTarget("eyeLookUpRight")]
        public float EyeLookUpRight
        {
            get { return _blendshapeValues[11]; }
            set { _blendshapeValues[11] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeSquintRight")]
        [AnimationTarget("eyeSquintRight")]
        public float EyeSquintRight
        {
            get { return _blendshapeValues[12]; }
            set { _blendshapeValues[12] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("eyeWideRight")]
        [AnimationTarget("eyeWideRight")]
        public float EyeWideRight
        {
            get { return _blendshapeValues[13]; }
            set { _blendshapeValues[13] = value; }
        }
        /// <summary>
        /// Jaw weights occupy slots 14 to 17.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("jawForward")]
        [AnimationTarget("jawForward")]
        public float JawForward
        {
            get { return _blendshapeValues[14]; }
            set { _blendshapeValues[14] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("jawLeft")]
        [AnimationTarget("jawLeft")]
        public float JawLeft
        {
            get { return _blendshapeValues[15]; }
            set { _blendshapeValues[15] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("jawRight")]
        [AnimationTarget("jawRight")]
        public float JawRight
        {
            get { return _blendshapeValues[16]; }
            set { _blendshapeValues[16] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("jawOpen")]
        [AnimationTarget("jawOpen")]
        public float JawOpen
        {
            get { return _blendshapeValues[17]; }
            set { _blendshapeValues[17] = value; }
        }
        /// <summary>
        /// Mouth weights run from slot 18 through slot 40.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("mouthClose")]
        [AnimationTarget("mouthClose")]
        public float MouthClose
        {
            get { return _blendshapeValues[18]; }
            set { _blendshapeValues[18] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthFunnel")]
        [AnimationTarget("mouthFunnel")]
        public float MouthFunnel
        {
            get { return _blendshapeValues[19]; }
            set { _blendshapeValues[19] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthPucker")]
        [AnimationTarget("mouthPucker")]
        public float MouthPucker
        {
            get { return _blendshapeValues[20]; }
            set { _blendshapeValues[20] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthLeft")]
        [AnimationTarget("mouthLeft")]
        public float MouthLeft
        {
            get { return _blendshapeValues[21]; }
            set { _blendshapeValues[21] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthRight")]
        [AnimationTarget("mouthRight")]
        public float MouthRight
        {
            get { return _blendshapeValues[22]; }
            set { _blendshapeValues[22] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthSmileLeft")]
        [AnimationTarget("mouthSmileLeft")]
        public float MouthSmileLeft
        {
            get { return _blendshapeValues[23]; }
            set { _blendshapeValues[23] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthSmileRight")]
        [AnimationTarget("mouthSmileRight")]
        public float MouthSmileRight
        {
            get { return _blendshapeValues[24]; }
            set { _blendshapeValues[24] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthFrownLeft")]
        [AnimationTarget("mouthFrownLeft")]
        public float MouthFrownLeft
        {
            get { return _blendshapeValues[25]; }
            set { _blendshapeValues[25] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthFrownRight")]
        [AnimationTarget("mouthFrownRight")]
        public float MouthFrownRight
        {
            get { return _blendshapeValues[26]; }
            set { _blendshapeValues[26] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthDimpleLeft")]
        [AnimationTarget("mouthDimpleLeft")]
        public float MouthDimpleLeft
        {
            get { return _blendshapeValues[27]; }
            set { _blendshapeValues[27] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthDimpleRight")]
        [AnimationTarget("mouthDimpleRight")]
        public float MouthDimpleRight
        {
            get { return _blendshapeValues[28]; }
            set { _blendshapeValues[28] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthStretchLeft")]
        [AnimationTarget("mouthStretchLeft")]
        public float MouthStretchLeft
        {
            get { return _blendshapeValues[29]; }
            set { _blendshapeValues[29] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthStretchRight")]
        [AnimationTarget("mouthStretchRight")]
        public float MouthStretchRight
        {
            get { return _blendshapeValues[30]; }
            set { _blendshapeValues[30] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthRollLower")]
        [AnimationTarget("mouthRollLower")]
        public float MouthRollLower
        {
            get { return _blendshapeValues[31]; }
            set { _blendshapeValues[31] = value; }
        }
        [IgnoreMember]
        [ExposedProperty("mouthRollUpper")]
        [AnimationTarget("mouthRollUpper")]
        public float MouthRollUpper
        {
            get { return _blendshapeValues[32]; }
            set { _blendshapeValues[32] = value; }
        }
        /// <summary>
        /// From here on the weight properties carry a MessagePack Key instead of IgnoreMember, so
        /// they are also named members of the serialized contract; their setters still write into
        /// the array, which the serialization constructor allocates first.
        /// </summary>
        [Key("mouthShrugLower")]
        [ExposedProperty("mouthShrugLower")]
        [AnimationTarget("mouthShrugLower")]
        public float MouthShrugLower
        {
            get { return _blendshapeValues[33]; }
            set { _blendshapeValues[33] = value; }
        }
        [Key("mouthShrugUpper")]
        [ExposedProperty("mouthShrugUpper")]
        [AnimationTarget("mouthShrugUpper")]
        public float MouthShrugUpper
        {
            get { return _blendshapeValues[34]; }
            set { _blendshapeValues[34] = value; }
        }
        [Key("mouthPressLeft")]
        [ExposedProperty("mouthPressLeft")]
        [AnimationTarget("mouthPressLeft")]
        public float MouthPressLeft
        {
            get { return _blendshapeValues[35]; }
            set { _blendshapeValues[35] = value; }
        }
        [Key("mouthPressRight")]
        [ExposedProperty("mouthPressRight")]
        [AnimationTarget("mouthPressRight")]
        public float MouthPressRight
        {
            get { return _blendshapeValues[36]; }
            set { _blendshapeValues[36] = value; }
        }
        [Key("mouthLowerDownLeft")]
        [ExposedProperty("mouthLowerDownLeft")]
        [AnimationTarget("mouthLowerDownLeft")]
        public float MouthLowerDownLeft
        {
            get { return _blendshapeValues[37]; }
            set { _blendshapeValues[37] = value; }
        }
        [Key("mouthLowerDownRight")]
        [ExposedProperty("mouthLowerDownRight")]
        [AnimationTarget("mouthLowerDownRight")]
        public float MouthLowerDownRight
        {
            get { return _blendshapeValues[38]; }
            set { _blendshapeValues[38] = value; }
        }
        [Key("mouthUpperUpLeft")]
        [ExposedProperty("mouthUpperUpLeft")]
        [AnimationTarget("mouthUpperUpLeft")]
        public float MouthUpperUpLeft
        {
            get { return _blendshapeValues[39]; }
            set { _blendshapeValues[39] = value; }
        }
        [Key("mouthUpperUpRight")]
        [ExposedProperty("mouthUpperUpRight")]
        [AnimationTarget("mouthUpperUpRight")]
        public float MouthUpperUpRight
        {
            get { return _blendshapeValues[40]; }
            set { _blendshapeValues[40] = value; }
        }
        /// <summary>
        /// Brow weights take slots 41 to 45, followed by the cheeks at 46 to 48 and the nose at 49
        /// and 50.
        /// </summary>
        [Key("browDownLeft")]
        [ExposedProperty("browDownLeft")]
        [AnimationTarget("browDownLeft")]
        public float BrowDownLeft
        {
            get { return _blendshapeValues[41]; }
            set { _blendshapeValues[41] = value; }
        }
        [Key("browDownRight")]
        [ExposedProperty("browDownRight")]
        [AnimationTarget("browDownRight")]
        public float BrowDownRight
        {
            get { return _blendshapeValues[42]; }
            set { _blendshapeValues[42] = value; }
        }
        [Key("browInnerUp")]
        [ExposedProperty("browInnerUp")]
        [AnimationTarget("browInnerUp")]
        public float BrowInnerUp
        {
            get { return _blendshapeValues[43]; }
            set { _blendshapeValues[43] = value; }
        }
        [Key("browOuterUpLeft")]
        [ExposedProperty("browOuterUpLeft")]
        [AnimationTarget("browOuterUpLeft")]
        public float BrowOuterUpLeft
        {
            get { return _blendshapeValues[44]; }
            set { _blendshapeValues[44] = value; }
        }
        [Key("browOuterUpRight")]
        [ExposedProperty("browOuterUpRight")]
        [AnimationTarget("browOuterUpRight")]
        public float BrowOuterUpRight
        {
            get { return _blendshapeValues[45]; }
            set { _blendshapeValues[45] = value; }
        }
        [Key("cheekPuff")]
        [ExposedProperty("cheekPuff")]
        [AnimationTarget("cheekPuff")]
        public float CheekPuff
        {
            get { return _blendshapeValues[46]; }
            set { _blendshapeValues[46] = value; }
        }
        [Key("cheekSquintLeft")]
        [ExposedProperty("cheekSquintLeft")]
        [AnimationTarget("cheekSquintLeft")]
        public float CheekSquintLeft
        {
            get { return _blendshapeValues[47]; }
            set { _blendshapeValues[47] = value; }
        }
        [Key("cheekSquintRight")]
        [ExposedProperty("cheekSquintRight")]
        [AnimationTarget("cheekSquintRight")]
        public float CheekSquintRight
        {
            get { return _blendshapeValues[48]; }
            set { _blendshapeValues[48] = value; }
        }
        [Key("noseSneerLeft")]
        [ExposedProperty("noseSneerLeft")]
        [AnimationTarget("noseSneerLeft")]
        public float NoseSneerLeft
        {
            get { return _blendshapeValues[49]; }
            set { _blendshapeValues[49] = value; }
        }
        [Key("noseSneerRight")]
        [ExposedProperty("noseSneerRight")]
        [AnimationTarget("noseSneerRight")]
        public float NoseSneerRight
        {
            get { return _blendshapeValues[50]; }
            set { _blendshapeValues[50] = value; }
        }
        /// <summary>
        /// Slot 51 is the last one, which is why the array length and the Update copy length are
        /// both 52.
        /// </summary>
        [Key("tongueOut")]
        [ExposedProperty("tongueOut")]
        [AnimationTarget("tongueOut")]
        public float TongueOut
        {
            get { return _blendshapeValues[51]; }
            set { _blendshapeValues[51] = value; }
        }
        /// <summary>
        /// The three rotations live outside the array and have private setters, so within this
        /// class only Update changes them.
        /// </summary>
        [Key("headRotation")]
        [ExposedProperty("headRotation")]
        [AnimationTarget("headRotation")]
        public Quaternion HeadRotation
        {
            get; private set;
        }
        /// <summary>
        /// Index 0 is the left eye: Update assigns its leftEyeRotation argument here and the
        /// animation target is named eyeRotationLeft, while EyeRotation1 takes the right eye.
        /// </summary>
        [Key("eyeRotation0")]
        [ExposedProperty("eyeRotation0")]
        [AnimationTarget("eyeRotationLeft")]
        public Quaternion EyeRotation0
        {
            get; private set;
        }

        [Key("eyeRotation1")]
        [ExposedProperty("eyeRotation1")]
        [AnimationTarget("eyeRotationRight")]
        public Quaternion EyeRotation1
        {
            get; private set;
        }

        /// <summary>
        /// The USER_ADDED_FILE default stays in place whenever a constructor does not overwrite it,
        /// as is the case for the parameterless one.
        /// </summary>
        [Key("deviceType")]
        private FaceCaptureSourceDevice deviceType { get; set; } = FaceCaptureSourceDevice.USER_ADDED_FILE;

        /// <summary>
        /// MessagePack calls this to create instances before filling members; it always sets the
        /// iOS product ID and leaves deviceType at its default, so the device type then comes from
        /// deserialized data or from SetDeviceType.
        /// </summary>
        [SerializationConstructor]
        public FaceCaptureComponent()
        {
            ProductID = JalvorixCaptureTools.InternalInputDeviceConst.FACE_CAPTURE_IOS_PLUGIN_ID;
            _blendshapeValues = new float[52];
        }

        public FaceCaptureComponent(FaceCaptureSourceDevice sourceDeviceType)
        {
            deviceType = sourceDeviceType;
            // START_RECORDING selects the Android plugin ID; WEBCAM, USER_ADDED_FILE and any other
            // value select the iOS one.
            ProductID = deviceType == FaceCaptureSourceDevice.START_RECORDING
                ? JalvorixCaptureTools.InternalInputDeviceConst.FACE_CAPTURE_ANDROID_PLUGIN_ID
                : JalvorixCaptureTools.InternalInputDeviceConst.FACE_CAPTURE_IOS_PLUGIN_ID;
            _blendshapeValues = new float[52];
        }

        /// <summary>
        /// Builds a live action named after the entity and carrying this component's DeviceID and
        /// ProductID, with the entity's AnimatableComponent as its live target.
        /// </summary>
        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            var entity = this.entity;
            var animatableComponent = entity.GetComponent<AnimatableComponent>();

            // The nested initializer sets component on the liveTargetReference the action already
            // holds, rather than assigning a new reference object.
            var liveAction = new FaceCaptureLiveAction(entity.name, DeviceID, ProductID)
            {
                liveTargetReference = { component = animatableComponent }
            };
            // Registers the same component under ANIMATABLE_KEY and makes that key the live target
            // key before constraints are initialized with this component passed in.
            liveAction.AddReference(ANIMATABLE_KEY, animatableComponent);
            liveAction.liveTargetReferenceKey = ANIMATABLE_KEY;
            liveAction.InitializeConstraints(ANIMATABLE_KEY, this, null);
            return liveAction;
        }

        /// <summary>
        /// Expects blendshapes to hold at least 52 entries in slot order: Array.Copy throws if it
        /// is shorter and ignores anything past index 51. The values are copied, so the caller may
        /// reuse its buffer, and each rotation is replaced whole.
        /// </summary>
        public void Update(float[] blendshapes, Quaternion headRotation, Quaternion leftEyeRotation, Quaternion rightEyeRotation)
        {
            Array.Copy(blendshapes, _blendshapeValues, 52);
            HeadRotation = headRotation;
            EyeRotation0 = leftEyeRotation;
            EyeRotation1 = rightEyeRotation;
        }

        /// <summary>
        /// Looks the name up in FaceShapesDefinitions to get a slot index; a negative index yields
        /// 0 instead of an exception.
        /// </summary>
        public float GetValueByName(string name)
        {
            int index = EntityTypes.hypFaceAPP.FaceShapesDefinitions.GetIndex(name);
            if (index < 0)
            {
                return 0;
            }

            return _blendshapeValues[index];
        }

        /// <summary>
        /// Bounds-checks against the fixed 52 slots: index 17 returns JawOpen, while -1 or 52
        /// return 0, which a caller cannot tell apart from a genuine zero weight.
        /// </summary>
        public float GetValueByIndex(int index)
        {
            if(index < 0 || index >= 52)
            {
                return 0;
            }

            return _blendshapeValues[index];
        }

        /// <summary>
        /// Changes only deviceType, which SupportsAutoCorrections reads; ProductID keeps the value
        /// set at construction.
        /// </summary>
        public void SetDeviceType(FaceCaptureSourceDevice deviceType)
        {
            this.deviceType = deviceType;
        }

        /// <summary>
        /// Identifies this component within a synchronization path by its guid in string form.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();

        /// <summary>
        /// Joins the owning entity's TotalPath with PathSegment, so entity must be set before this
        /// is read.
        /// </summary>
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);

        /// <summary>
        /// The body is empty, so an incoming set-config sync call is accepted but changes nothing
        /// on this component.
        /// </summary>
        [Syncable("set-config")]
        [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")]
        public void SetConfiguration(CorrectionConfiguration config)
        {
        }

        /// <summary>
        /// The body is empty, so a reset-config call leaves all weights and rotations as they are.
        /// </summary>
        [Syncable("reset-config")]
        [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")]
        public void ResetConfiguration()
        {
        }

        /// <summary>
        /// Has no members, so any configuration passed to SetConfiguration carries no data.
        /// </summary>
        [Obsolete("This method is kept for backwards compatibility. Please use equivalent methods in FaceCaptureConstraint")]
        [MessagePackObject(true)]
        public class CorrectionConfiguration
        {
        }
    }
}
