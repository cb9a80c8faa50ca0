/*
 * Holds live-capture frames that MessagePack serializes, keyed by property name, and that copy
 * into an existing object so callers can reuse instances. The base class copies the shared
 * identity fields, the timestamp and the definition flag. FaceFrame adds a fixed block of 52 shape
 * values and head and eye rotations. SensorHubFrame adds an array of per-sensor records and hub
 * header fields. Its static copy can fill a caller-supplied output, and its Lerp blends one frame
 * toward another in place.
 */
using MessagePack;
using System.Numerics;

namespace EntityTypes.LiveInputFrames
{
    [MessagePackObject(true)]
    public abstract class BaseLiveInputFrame : ICopyable
    {
        public int productID { get; set; }
        public string UserProductID { get; set; }
        /// <summary>
        /// TimeStamp is a field, so calling SetTicks on it changes this frame's own value. On a
        /// property, the same call would change only a returned copy.
        /// </summary>
        public TimeLong TimeStamp;
        public bool isDefinition { get; protected set; }

        public virtual void CopyFrom(ICopyable copyable)
        {
            // The `as` cast yields null for a frame of another type or for null input, and the
            // next line then throws NullReferenceException.
            BaseLiveInputFrame frame = copyable as BaseLiveInputFrame;

            this.productID = frame.productID;
            this.UserProductID = frame.UserProductID;
            TimeStamp.SetTicks(frame.TimeStamp.GetTicks());
            this.isDefinition = frame.isDefinition;
        }
    }



    public class FaceFrame : BaseLiveInputFrame
    {
        public float[] shapeValues { get; set; } = new float[52];
        public FaceCaptureSourceDevice deviceType { get; set; }
        public Quaternion headRotation { get; set; }
        public Quaternion leftEyeRotation { get; set; }
        public Quaternion rightEyeRotation { get; set; }

        public override void CopyFrom(ICopyable copyable)
        {
            // The argument's static type is FaceFrame, so this calls the FaceFrame overload below
            // rather than itself. An argument that is not a FaceFrame passes null, and that
            // overload throws on its first read.
            CopyFrom(copyable as FaceFrame);
        }

        public float GetShapeValueByName(string name)
        {
            return shapeValues[hypFaceAPP.FaceShapesDefinitions.GetIndex(name)];
        }

        public void SetShapeValueByName(string name, float value)
        {
            shapeValues[hypFaceAPP.FaceShapesDefinitions.GetIndex(name)] = value;
        }

        /// <summary>
        /// Copies the face data and the timestamp but leaves productID and isDefinition as they
        /// were. The source needs at least 52 shape values or Array.Copy throws. The destination is
        /// reallocated to exactly 52 when its length differs, so the copy always fits.
        /// </summary>
        public void CopyFrom(FaceFrame faceFrame)
        {
            UserProductID = faceFrame.UserProductID;
            deviceType = faceFrame.deviceType;
            TimeStamp.SetTicks(faceFrame.TimeStamp.GetTicks());
            if (shapeValues == null || shapeValues.Length != 52)
            {
                shapeValues = new float[52];
            }
            System.Array.Copy(faceFrame.shapeValues, this.shapeValues, 52);
            headRotation = faceFrame.headRotation;
            leftEyeRotation = faceFrame.leftEyeRotation;
            rightEyeRotation = faceFrame.rightEyeRotation;
        }
    }

    [MessagePackObject(true)]
    public class SensorHubFrame : BaseLiveInputFrame
    {
        public SensorHubFrameMCU[] sensors { get; set; }

        public uint headerId { get; set; }
        public uint EntitySubname { get; set; }
        public uint WiFiApiVersion { get; set; }
        public uint HubStatus { get; set; }
        public uint UdpMessageId { get; set; }
        public uint MessageLength { get; set; }
        public int TargetRate { get; set; } = 100;

        /// <summary>
        /// Returns 0 when no sensor array is set, so loops bounded by sensorCount skip a null
        /// array.
        /// </summary>
        public int sensorCount
        {
            get
            {
                if (sensors == null)
                    return 0;
                else
                    return sensors.Length;
            }
        }

        public EntitySubName SubName { get => (EntitySubName)EntitySubname; }

        public bool isSmartsuit { get; set; }
        public bool isSmartsuitPro2 { get; set; }

        public bool isSmartgloveRight { get; set; }

        public bool isUnicast { get; set; }

        public bool profileToggle { get; set; }

        public bool isUsingFuseData { get; set; }

        public bool isBoostModeEnabled { get; set; }

        /// <summary>
        /// A null original returns null and leaves output untouched. The output's sensor array is
        /// reallocated only when its length differs, then the elements are copied, so the output
        /// never shares the original's array object. If the original has no array, the output keeps
        /// whatever array it had. productID and isDefinition are not copied here.
        /// </summary>
        public static SensorHubFrame CopyFrom(SensorHubFrame original, SensorHubFrame output = null)
        {
            if (original == null) return null;

            var frame = output != null ? output : new SensorHubFrame();

            if (original.sensors != null)
            {
                if (frame.sensors == null || frame.sensors.Length != original.sensors.Length)
                    frame.sensors = new SensorHubFrameMCU[original.sensors.Length];

                System.Array.Copy(original.sensors, frame.sensors, original.sensorCount);
            }

            frame.UserProductID = original.UserProductID;
            frame.TimeStamp = original.TimeStamp;
            frame.isUnicast = original.isUnicast;
            frame.profileToggle = original.profileToggle;
            frame.headerId = original.headerId;
            frame.EntitySubname = original.EntitySubname;
            frame.WiFiApiVersion = original.WiFiApiVersion;
            frame.HubStatus = original.HubStatus;
            frame.UdpMessageId = original.UdpMessageId;
            frame.MessageLength = original.MessageLength;
            frame.isSmartsuit = original.isSmartsuit;
            frame.isSmartsuitPro2 = original.isSmartsuitPro2;
            frame.isSmartgloveRight = original.isSmartgloveRight;
            frame.isBoostModeEnabled = original.isBoostModeEnabled;
            frame.isUsingFuseData = original.isUsingFuseData;
            frame.TargetRate = original.TargetRate;
            return frame;
        }

        /// <summary>
        /// Changes src in place and returns it. Each sensor record lerps toward dst's record at the
        /// same index, so dst needs at least src.sensorCount sensors. Other fields take dst's
        /// values outright, while TargetRate, productID and isDefinition keep src's.
        /// </summary>
        public static SensorHubFrame Lerp(SensorHubFrame src, SensorHubFrame dst, double t)
        {
            for (int i = 0; i < src.sensorCount; i++)
            {
                src.sensors[i].Lerp(ref dst.sensors[i], (float)t);
            }

            src.UserProductID = dst.UserProductID;
            // The double multiply runs through seconds and rounds back to a tick. For example, src
            // at 1.00 s, dst at 1.02 s and t = 0.5 give 1.01 s.
            src.TimeStamp = src.TimeStamp + (dst.TimeStamp - src.TimeStamp) * t;
            src.isUnicast = dst.isUnicast;
            src.profileToggle = dst.profileToggle;
            src.isUsingFuseData = dst.isUsingFuseData;
            src.headerId = dst.headerId;
            src.EntitySubname = dst.EntitySubname;
            src.WiFiApiVersion = dst.WiFiApiVersion;
            src.HubStatus = dst.HubStatus;
            src.UdpMessageId = dst.UdpMessageId;
            src.MessageLength = dst.MessageLength;
            src.isSmartsuit = dst.isSmartsuit;
            src.isSmartsuitPro2 = dst.isSmartsuitPro2;
            src.isSmartgloveRight = dst.isSmartgloveRight;
            src.isBoostModeEnabled = dst.isBoostModeEnabled;

            return src;
        }

        public override void CopyFrom(ICopyable copyable)
        {
            // The base copy sets productID and isDefinition, which the static copy skips, and the
            // static copy then fills in the rest of this frame.
            base.CopyFrom(copyable);
            CopyFrom(copyable as SensorHubFrame, this);
        }
    }
}
