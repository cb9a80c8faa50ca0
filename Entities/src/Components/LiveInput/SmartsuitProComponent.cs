using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.Animation;
using Entities.Components.Locomotion;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using EntityMathematics.Extensions;
using System.Linq;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// Suit hub component. Only IsSmartsuitPro2 is written under its own key here, so renaming that
    /// key string breaks reading stored data.
    /// </summary>
    [MessagePackObject]
    public class SmartsuitProComponent : SensorHubComponent, ISmartsuitProData, ISmartsuitProInputDevice, IMessagePackSerializationCallbackReceiver
    {
        #region Properties

        /// <summary>
        /// The key string is the stored name, so it must stay the same for older data to load.
        /// </summary>
        [Key("isSmartsuitPro2")]
        public bool IsSmartsuitPro2 { get; private set; }

        [IgnoreMember]
        public bool IsGloveReadySuit => false;

        /// <summary>
        /// Not serialized, so a correction survives only in memory until
        /// EstimateIMUForwardDirection sets it back to 0.
        /// </summary>
        [IgnoreMember]
        [AnimationTarget("ForwardDirectionCorrection")]
        [ExposedProperty("Forward Direction Correction", useDefaultPrecision: false)]
        public float ForwardDirectionCorrection { get; set; }

        [IgnoreMember]
        [ExposedProperty("Is In Boost Mode", useDefaultPrecision: false)]
        public bool isInBoostMode { get; private set; }

        public double GetHardwareRate()
        {
            // Sample rate in Hz: 200 while in boost mode, 100 otherwise.
            return isInBoostMode ? 200 : 100.0;
        }

        [IgnoreMember]
        public override string FriendlyName => $"Smartsuit Pro:{DeviceID}";

        [IgnoreMember] public override string animatableKey => ANIMATABLE_KEY;

        public const string ANIMATABLE_KEY = "SmartSuitPro";
        #endregion

        #region State Variables

        /// <summary>
        /// Order matters: ComputeIMUForwardDirection reads this list as left/right pairs at indices
        /// 2i and 2i+1. Entries must stay adjacent pairs, and the count must stay 18 to match its
        /// loop of 9.
        /// </summary>
        [IgnoreMember]
        private readonly SmartsuitMCUSensorType[] addr_list_for_imuforward = new SmartsuitMCUSensorType[]
        {
            SmartsuitMCUSensorType.LeftHip,
            SmartsuitMCUSensorType.RightHip,
            SmartsuitMCUSensorType.LeftUpperLeg,
            SmartsuitMCUSensorType.RightUpperLeg,
            SmartsuitMCUSensorType.LeftLowerLeg,
            SmartsuitMCUSensorType.RightLowerLeg,
            SmartsuitMCUSensorType.LeftFoot,
            SmartsuitMCUSensorType.RightFoot,
            SmartsuitMCUSensorType.LeftChest,
            SmartsuitMCUSensorType.RightChest,
            SmartsuitMCUSensorType.LeftShoulder,
            SmartsuitMCUSensorType.RightShoulder,
            SmartsuitMCUSensorType.LeftUpperArm,
            SmartsuitMCUSensorType.RightUpperArm,
            SmartsuitMCUSensorType.LeftLowerArm,
            SmartsuitMCUSensorType.RightLowerArm,
            SmartsuitMCUSensorType.LeftHand,
            SmartsuitMCUSensorType.RightHand

        };
        #endregion


        #region 

        [SerializationConstructor]
        public SmartsuitProComponent()
        {
            ProductID = JalvorixCaptureTools.InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID;
        }

        public event EventHandler<bool> onBoostModeUpdated;
        #endregion

        #region IMessagePackSerializationCallbackReceiver implementation
        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            // A deserialized ProductID of 0 is taken as unset and gets the constructor's value
            // back, so loaded and new suits agree.
            if (ProductID == 0)
                ProductID = JalvorixCaptureTools.InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID;
        }
        #endregion

        #region Public Methods

        public Vector3 GetWorldAcceleration(SmartsuitMCUSensorType type)
        {
            // A missing sensor yields UnitY instead of null, so callers always get a usable
            // vector.
            return GetMCUComponentForSensorType(type)?.entityWorldAcceleration ?? Vector3.UnitY;
        }

        public Vector3 GetAcceleration(SmartsuitMCUSensorType type)
        {
            // A missing sensor yields -UnitZ, a different fallback from GetWorldAcceleration.
            return GetMCUComponentForSensorType(type)?.acceleration ?? -Vector3.UnitZ;
        }

        public bool SensorAvailable(SmartsuitMCUSensorType type)
        {
            return GetMCUComponentForSensorType(type) != null;
        }

        public float Timestamp()
        {
            return timeStamp.GetSeconds();
        }

        public void UpdateSensorsForwardDirection(float correctionValue)
        {
            foreach (MCUSensorComponent component in GetAllMCUComponents())
            {
                component.SetForwardDirectionCorrection(correctionValue);
            }
        }

        public void SetIsInBoostMode(bool value)
        {
            isInBoostMode = value;
            // The field is set before the event fires, so handlers that read isInBoostMode see the
            // new value.
            onBoostModeUpdated?.Invoke(this, isInBoostMode);
        }
        public void SetIsSmartsuitPro2(bool value)
        {
            IsSmartsuitPro2 = value;
        }

        /// <summary>
        /// Recomputes the suit's forward direction and writes it to every sensor as the raw forward
        /// direction. The correction is reset to 0 both here and on each sensor, so an old offset
        /// is not applied on top of the new estimate.
        /// </summary>
        public void EstimateIMUForwardDirection()
        {
            //get the arrow's pointing direction. the quaternion transform decompose is already corrected.
            Vector3 imuForwardBest = ComputeIMUForwardDirection().ToEuler();

            //Sets all of the SMARTSUIT PRO's sensors forward directions to the correct postion.
            //Since it has just been calculated, always sets the Estimate correction value back to 0.
            ForwardDirectionCorrection = 0f;
            foreach (MCUSensorComponent component in GetAllMCUComponents())
            {
                component.SetRawForwardDirection(imuForwardBest);
                component.SetForwardDirectionCorrection(0f);
            }
        }

        internal void ApplyForwardDirectionCorrection()
        {
            // Read once into a local so every sensor gets the same value even if the property
            // changes during the loop.
            var forwardCorrection = ForwardDirectionCorrection;
            foreach (MCUSensorComponent component in GetAllMCUComponents())
            {
                component.SetForwardDirectionCorrection(forwardCorrection);
            }
        }

        /// <summary>
        /// Holds threadLock for the whole estimate so the sensor set and rotations are read
        /// together. With no sensors, or when the result cannot be normalized, it returns Identity.
        /// </summary>
        private Quaternion ComputeIMUForwardDirection()
        {
            lock (threadLock)
            {
                if (GetSensorCount() > 0)
                {
                    //Initiate a zero direction arrow.
                    Vector3 imuForwardSum = Vector3.Zero;

                    // 9 pairs from the 18-entry list. A pair is used only when both of its sensors
                    // are present, and missing pairs add nothing.
                    for (int i = 0; i < 9; i++)
                    {
                        SmartsuitMCUSensorType addrLo = addr_list_for_imuforward[i * 2];
                        SmartsuitMCUSensorType addrHi = addr_list_for_imuforward[i * 2 + 1];

                        byte addrLoAsByte = SmartsuitMCUSensorTypeHelper.ConvertToByte(addrLo);
                        byte addrHiAsByte = SmartsuitMCUSensorTypeHelper.ConvertToByte(addrHi);
                        //Get the component that is of the type passed in.
                        MCUSensorComponent smartsuitProIMUSensorLo = GetMCUComponentForSensorType(addrLoAsByte);
                        MCUSensorComponent smartsuitProIMUSensorHi = GetMCUComponentForSensorType(addrHiAsByte);

                        // For each pair, the left sensor's forward (Z) and up (Y) axes minus the
                        // right sensor's are summed. This gives a vector across the body, from
                        // right to left.
                        if ((smartsuitProIMUSensorLo != null) && (smartsuitProIMUSensorHi != null))
                        {
                            Quaternion dataLo = smartsuitProIMUSensorLo.entityRotation;
                            Quaternion dataHi = smartsuitProIMUSensorHi.entityRotation;

                            //Get the forward forward direction (the arrow that is coming out of the front of the head)
                            //and the up direction (the arrow coming out of the top of the head).
                            //Right Vector3(1,0,0), Up Vector3(0,1,0), Forward Vector3(0,0,1)
                            Vector3 iMUForwardLo = dataLo.MultiplyWithVector(Vector3.UnitZ) -
                                                   dataHi.MultiplyWithVector(Vector3.UnitZ) +
                                                   dataLo.MultiplyWithVector(Vector3.UnitY) -
                                                   dataHi.MultiplyWithVector(Vector3.UnitY);

                            imuForwardSum += iMUForwardLo;
                        }
                    }
                    // take cross of y axis to flatten the IMU forward arrow
                    Vector3 prognosis = Vector3.Cross(imuForwardSum.Length() > 0 ? Vector3.Normalize(imuForwardSum) : Vector3.Zero, Vector3.UnitY);
                    // A zero cross product is possible when no pair was present or the sum lies
                    // along UnitY. It falls back to Identity rather than building a look rotation
                    // from a zero vector.
                    return prognosis.Length() > 0 ? QuaternionExtensions.LookRotation(Vector3.Normalize(prognosis), Vector3.UnitY) : Quaternion.Identity; // lookrotation takes care of handedness here

                }

                return Quaternion.Identity;
            }
        }

        [IgnoreMember]
        internal double[] imuForwardPolynomial { get; set; }

        #region Sensor component access
        //These are extended versions of the generic GetMCUComponent functions in LiveSensorComponent
        //to reuse the smartsuit-type enum instead of the SensorTypes enum.

        /// <summary>
        /// MODIFIED to provide access to component with the enum defined in SmartsuitMCUSensorType
        /// </summary>
        /// <param name="sensorType"></param>
        /// <returns></returns>
        public MCUSensorComponent GetMCUComponentForSensorType(SmartsuitMCUSensorType sensorType)
        {
            // The enum value is cast straight to byte, so its numeric values must match the byte
            // keys the base class stores sensors under.
            return GetMCUComponentForSensorType((byte)sensorType);
        }

        public bool TryGetMCUComponentForSensorType(SmartsuitMCUSensorType sensorType, out MCUSensorComponent component)
        {
            return TryGetMCUComponentForSensorType((byte) sensorType, out component);
        }

        public bool HasSensorType(SmartsuitMCUSensorType sensorType)
        {
            return base.HasSensorType((byte)sensorType);
        }

        public IEnumerable<SmartsuitMCUSensorType> GetAvailableSensorTypes()
        {
            var allSensorTypes = new List<byte>(base.GetAvailableSensorTypes());
            // Converts back through the helper, so the result holds only types the helper can map
            // from the stored bytes.
            return allSensorTypes.ConvertAll(x => SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType(x));
        }
        #endregion

        #endregion

        #region Public Methods
        /// <summary>
        /// Creates a new live action that references this component
        /// </summary>
        /// <param name="sensorHubFrameBuffer"></param>
        /// <returns></returns>
        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer sensorHubFrameBuffer)
        {
            // Builds a live action that drives this entity's AnimatableComponent.
            var animatableComponent = entity.GetComponent<AnimatableComponent>();
            var action = new SmartsuitProLiveAction(entity.name, DeviceID, animatableComponent);
            action.AddReference(ANIMATABLE_KEY, animatableComponent);
            // The target key must equal the key of the reference added above, or the action cannot
            // find its animatable.
            action.liveTargetReferenceKey = ANIMATABLE_KEY;
            // Fed input only after the references are in place, so the first frame already has a
            // target.
            action.InputDataReceived(sensorHubFrameBuffer);
            return action;
        }

        /// <summary>
        /// Copies calibration values from input source to this component.
        /// </summary>
        /// <param name="source"></param>
        public void CopyCalibrationValuesFrom(SmartsuitProComponent source)
        {
            // Copies per sensor, matched by sensor type. Sensors absent from the source keep their
            // own calibration, and extra source sensors are ignored.
            foreach (var component in GetAllMCUComponents())
            {
                MCUSensorComponent sourceComponent = source.GetMCUComponentForSensorType(component.smartsuitSensorType);

                if (sourceComponent != null && component != null)
                {
                    component.calibrationOffset = sourceComponent.calibrationOffset;
                    component.positionOffset = sourceComponent.positionOffset;
                    // The raw forward direction is copied but not the forward correction, so this
                    // suit keeps its own correction.
                    component.SetRawForwardDirection(sourceComponent.GetRawForwardDirection());
                }
            }
        }

        /// <summary>
        /// Left and right hip both map to Hips, and both chest sensors map to Chest. Unknown and
        /// unlisted types give NotDefined.
        /// </summary>
        public static HumanBodyBone ConvertMCUSensorTypeToHumanBodyBone(SmartsuitMCUSensorType sensorType)
        {
            switch (sensorType)
            {
                case SmartsuitMCUSensorType.LeftHip:
                case SmartsuitMCUSensorType.RightHip:
                    return HumanBodyBone.Hips;
                case SmartsuitMCUSensorType.LeftUpperLeg:
                    return HumanBodyBone.LeftUpperLeg;
                case SmartsuitMCUSensorType.LeftLowerLeg:
                    return HumanBodyBone.LeftLowerLeg;
                case SmartsuitMCUSensorType.LeftFoot:
                    return HumanBodyBone.LeftFoot;
                case SmartsuitMCUSensorType.LeftChest:
                case SmartsuitMCUSensorType.RightChest:
                    return HumanBodyBone.Chest;
                case SmartsuitMCUSensorType.LeftShoulder:
                    return HumanBodyBone.LeftShoulder;
                case SmartsuitMCUSensorType.LeftUpperArm:
                    return HumanBodyBone.LeftUpperArm;
                case SmartsuitMCUSensorType.LeftLowerArm:
                    return HumanBodyBone.LeftLowerArm;
                case SmartsuitMCUSensorType.LeftHand:
                    return HumanBodyBone.LeftHand;
                case SmartsuitMCUSensorType.Head:
                    return HumanBodyBone.Head;
                case SmartsuitMCUSensorType.RightShoulder:
                    return HumanBodyBone.RightShoulder;
                case SmartsuitMCUSensorType.RightUpperArm:
                    return HumanBodyBone.RightUpperArm;
                case SmartsuitMCUSensorType.RightLowerArm:
                    return HumanBodyBone.RightLowerArm;
                case SmartsuitMCUSensorType.RightHand:
                    return HumanBodyBone.RightHand;
                case SmartsuitMCUSensorType.RightUpperLeg:
                    return HumanBodyBone.RightUpperLeg;
                case SmartsuitMCUSensorType.RightLowerLeg:
                    return HumanBodyBone.RightLowerLeg;
                case SmartsuitMCUSensorType.RightFoot:
                    return HumanBodyBone.RightFoot;
                case SmartsuitMCUSensorType.Unknown:
                default:
                    return HumanBodyBone.NotDefined;
            }
        }
        #endregion
    }

    /// <summary>
    /// Default facial limits. Each Vector2 holds a pair of bounds for one expression, e.g. jawOpen
    /// 8.5 to 10. Because keyAsPropertyName is set, field names are the stored keys, so renaming a
    /// field drops saved values for it.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: true)]
    public class CanonicalLimits
    {

        [ExposedProperty("Eye Blink Left", useDefaultPrecision: false)]
        public Vector2 eyeBlinkLeft = new Vector2(0.40f, 0.70f);

        [ExposedProperty("eyeSquintLeft", useDefaultPrecision: false)]
        public Vector2 eyeSquintLeft = new Vector2(0.37f, 0.44f);

        [ExposedProperty("eyeWideLeft", useDefaultPrecision: false)]
        public Vector2 eyeWideLeft = new Vector2(0.90f, 1.20f);

        [ExposedProperty("eyeBlinkRight", useDefaultPrecision: false)]
        public Vector2 eyeBlinkRight = new Vector2(0.40f, 0.70f);

        [ExposedProperty("eyeSquintRight", useDefaultPrecision: false)]
        public Vector2 eyeSquintRight = new Vector2(0.37f, 0.44f);

        [ExposedProperty("eyeWideRight", useDefaultPrecision: false)]
        public Vector2 eyeWideRight = new Vector2(0.90f, 1.20f);

        [ExposedProperty("jawLeft", useDefaultPrecision: false)]
        public Vector2 jawLeft = new Vector2(-0.90f, -0.40f);

        [ExposedProperty("jawRight", useDefaultPrecision: false)]
        public Vector2 jawRight = new Vector2(0.00f, 0.40f);

        [ExposedProperty("jawOpen", useDefaultPrecision: false)]
        public Vector2 jawOpen = new Vector2(8.50f, 10.00f);

        [ExposedProperty("mouthClose", useDefaultPrecision: false)]
        public Vector2 mouthClose = new Vector2(3.50f, 4.50f);

        [ExposedProperty("mouthFunnel", useDefaultPrecision: false)]
        public Vector2 mouthFunnel = new Vector2(4.00f, 4.80f);

        [ExposedProperty("mouthPucker", useDefaultPrecision: false)]
        public Vector2 mouthPucker = new Vector2(3.46f, 4.920f);

        [ExposedProperty("mouthLeft", useDefaultPrecision: false)]
        public Vector2 mouthLeft = new Vector2(-3.40f, -0.30f);

        [ExposedProperty("mouthRight", useDefaultPrecision: false)]
        public Vector2 mouthRight = new Vector2(1.50f, 3.00f);

        [ExposedProperty("mouthSmileLeft", useDefaultPrecision: false)]
        public Vector2 mouthSmileLeft = new Vector2(-0.25f, 0.00f);

        [ExposedProperty("mouthSmileRight", useDefaultPrecision: false)]
        public Vector2 mouthSmileRight = new Vector2(-0.25f, 0.00f);

        [ExposedProperty("mouthFrownLeft", useDefaultPrecision: false)]
        public Vector2 mouthFrownLeft = new Vector2(0.4f, 0.9f);

        [ExposedProperty("mouthFrownRight", useDefaultPrecision: false)]
        public Vector2 mouthFrownRight = new Vector2(0.4f, 0.9f);

        [ExposedProperty("mouthStretchLeft", useDefaultPrecision: false)]
        public Vector2 mouthStretchLeft = new Vector2(-0.4f, 0.00f);

        [ExposedProperty("mouthStretchRight", useDefaultPrecision: false)]
        public Vector2 mouthStretchRight = new Vector2(-0.4f, 0.00f);

        [ExposedProperty("mouthRollLower", useDefaultPrecision: false)]
        public Vector2 mouthRollLower = new Vector2(0.40f, 0.70f);

        [ExposedProperty("mouthRollUpper", useDefaultPrecision: false)]
        public Vector2 mouthRollUpper = new Vector2(0.31f, 0.34f);

        [ExposedProperty("mouthShrugLower", useDefaultPrecision: false)]
        public Vector2 mouthShrugLower = new Vector2(1.90f, 2.30f);

        [ExposedProperty("mouthShrugUpper", useDefaultPrecision: false)]
        public Vector2 mouthShrugUpper = new Vector2(1.40f, 2.00f);

        [ExposedProperty("mouthPressLeft", useDefaultPrecision: false)]
        public Vector2 mouthPressLeft = new Vector2(0.40f, 0.50f);

        [ExposedProperty("mouthPressRight", useDefaultPrecision: false)]
        public Vector2 mouthPressRight = new Vector2(0.40f, 0.50f);

        [ExposedProperty("mouthLowerDownLeft", useDefaultPrecision: false)]
        public Vector2 mouthLowerDownLeft = new Vector2(1.70f, 2.10f);

        [ExposedProperty("mouthLowerDownRight", useDefaultPrecision: false)]
        public Vector2 mouthLowerDownRight = new Vector2(1.70f, 2.10f);

        [ExposedProperty("browDownLeft", useDefaultPrecision: false)]
        public Vector2 browDownLeft = new Vector2(1.00f, 1.20f);

        [ExposedProperty("browDownRight", useDefaultPrecision: false)]
        public Vector2 browDownRight = new Vector2(1.00f, 1.20f);

        [ExposedProperty("browInnerUp", useDefaultPrecision: false)]
        public Vector2 browInnerUp = new Vector2(2.20f, 2.60f);

        [ExposedProperty("browOuterUpLeft", useDefaultPrecision: false)]
        public Vector2 browOuterUpLeft = new Vector2(1.25f, 1.50f);

        [ExposedProperty("browOuterUpRight", useDefaultPrecision: false)]
        public Vector2 browOuterUpRight = new Vector2(1.25f, 1.50f);

        [ExposedProperty("cheekSquintLeft", useDefaultPrecision: false)]
        public Vector2 cheekSquintLeft = new Vector2(0.55f, 0.63f);

        [ExposedProperty("cheekSquintRight", useDefaultPrecision: false)]
        public Vector2 cheekSquintRight = new Vector2(0.55f, 0.63f);
    }

    /// <summary>
    /// Only value is stored, under the key "value". index is in memory only and comes back as 0
    /// after deserialization.
    /// </summary>
    [MessagePackObject]
    public class MsgVector3
    {
        [IgnoreMember]
        public int index { get; set; }

        [Key("value")]
        [AnimationTarget("value")]
        public Vector3 value;
    }
}
