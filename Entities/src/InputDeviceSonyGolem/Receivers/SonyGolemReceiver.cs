/*
 * Receives datagrams from the transport, parses each one into a SkeletalInputFrame and raises
 * onDataProcessed for it. A payload that the binary-format parser does not recognise is read as
 * ASCII text, split into command blocks for state, skeleton definition and skeleton data. A
 * recognised payload is parsed either as a skeleton definition or as motion data. Definition
 * frames are always forwarded. Motion frames are forwarded only when their frame number differs
 * from the previous frame's.
 */
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using EntityTypes.LiveInputFrames;
using Serilog;
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace InputDeviceSonyGolem.Receivers
{
    public class SonyGolemReceiver : DataReceiver, IDataTransportProcessor<SkeletalInputFrame>
    {
        public const int DEFAULT_PORT = 12351;
        public const string DEFAULT_DEVICE_NAME = "mocopi";
        /// <summary>
        /// Set from the constructor. The frames built here take their UserProductID from port, not
        /// from this value.
        /// </summary>
        public string userDeviceID { get; private set; } = DEFAULT_DEVICE_NAME;
        public int port { get; private set; } = DEFAULT_PORT;

        private readonly ILogger logger;

        /// <summary>
        /// Starts at -1 so the first frame is forwarded for any frame number of 0 or more.
        /// </summary>
        private int lastFrameNumber = -1;
        /// <summary>
        /// Counter used as the frame number of ASCII skeleton-data frames. It increases by one per
        /// parsed data message.
        /// </summary>
        private int oldAsciiFrameNumber;
        /// <summary>
        /// Serialises the ASCII handlers, which share oldAsciiFrameNumber.
        /// </summary>
        readonly object _lockObj = new object();

        public event EventHandler<DataTransportResult<SkeletalInputFrame>> onDataProcessed;

        public SonyGolemReceiver(IDataTransport transport, ILogger logger, int port, string userDeviceID = DEFAULT_DEVICE_NAME)
            : base(transport)
        {
            this.logger = logger.ForContext<SonyGolemReceiver>();
            this.userDeviceID = userDeviceID;
            this.port = port;
        }

        protected override void OnDataReceived(DataTransportResult data)
        {
            base.OnDataReceived(data);

            // Without subscribers no frame is parsed at all, and lastFrameNumber is not updated.
            if (onDataProcessed == null)
            {
                return;
            }

            var frame = new SkeletalInputFrame()
            {
                UserProductID = port.ToString(),
            };

            if (!Sony.SMF.SonyMotionFormat.IsSmfBytes(data.data.Length, data.data))
            {
                HandleOldAsciiFormat(data.data, frame);
            }
            else if (Sony.SMF.SonyMotionFormat.IsSkeletonDefinitionBytes(data.data.Length, data.data))
            {
                frame.SetDefinitionFlag(true);
                // Definition frames get a zero timestamp, and the receiver does not derive a frame
                // number for them.
                frame.TimeStamp = EntityTypes.TimeLong.zero;
                Sony.SMF.SonyMotionFormat.ConvertBytesToSkeletonDefinition(data.data.Length, data.data, ref frame);
            }
            else
            {
                frame.SetDefinitionFlag(false);
                Sony.SMF.SonyMotionFormat.ConvertBytesToFrameData(data.data.Length, data.data, ref frame);
            }

            // A definition always reaches subscribers, even when its frame number repeats. A
            // motion frame with the same number as the previous frame is dropped.
            if (frame.isDefinition || lastFrameNumber != frame.frameNumber)
            {
                onDataProcessed?.Invoke(this, new DataTransportResult<SkeletalInputFrame>(frame, data.endPoint));
            }
            // Updated for every parsed frame, definitions included. A motion frame that follows a
            // definition with the same number is therefore dropped.
            lastFrameNumber = frame.frameNumber;
        }

        private void HandleOldAsciiFormat(byte[] bytes, SkeletalInputFrame frame)
        {
            var trimmedString = Encoding.ASCII.GetString(bytes);
            // "<p>" has no regex metacharacters, so this is a plain split. Block 0 is the command
            // and the rest are its arguments.
            var block = Regex.Split(trimmedString, "<p>");
            string cmd = block[0];
            // An unrecognised command leaves the frame unfilled, and it is still considered for
            // forwarding.
            switch (cmd)
            {
                case "/Golem/state":
                    lock (_lockObj)
                    {
                        SetOldAsciiSdkState(block);
                    }
                    break;
                case "/Golem/SkeletonDefinition":
                    lock (_lockObj)
                    {
                        SetOldAsciiSkeletonDefinition(block, frame);
                    }
                    break;
                case "/Golem/SkeletonData":
                    lock (_lockObj)
                    {
                        SetOldAsciiSkeletonData(block, frame);
                    }
                    break;
            }
        }

        /// <summary>
        /// Needs the command block plus 27 joint blocks. Each joint block holds '|'-separated
        /// fields: id, parent id, then position and rotation from field 3 onward.
        /// </summary>
        private void SetOldAsciiSkeletonDefinition(string[] block, SkeletalInputFrame frame)
        {
            const int MAX_OLD_ASCII_BONE_COUNT = 27;
            if (block.Length < MAX_OLD_ASCII_BONE_COUNT + 1)
            {
                // Too few blocks leaves the frame unfilled.
                return;
            }

            var jointIds = new int[MAX_OLD_ASCII_BONE_COUNT];
            var parentJointIds = new int[MAX_OLD_ASCII_BONE_COUNT];

            var rotationsX = new float[MAX_OLD_ASCII_BONE_COUNT];
            var rotationsY = new float[MAX_OLD_ASCII_BONE_COUNT];
            var rotationsZ = new float[MAX_OLD_ASCII_BONE_COUNT];
            var rotationsW = new float[MAX_OLD_ASCII_BONE_COUNT];

            var positionsX = new float[MAX_OLD_ASCII_BONE_COUNT];
            var positionsY = new float[MAX_OLD_ASCII_BONE_COUNT];
            var positionsZ = new float[MAX_OLD_ASCII_BONE_COUNT];

            for (int i = 0; i < MAX_OLD_ASCII_BONE_COUNT; i++)
            {
                // Field 2 is never read. Field 0 is the id, field 1 the parent id, fields 3 to 5
                // the position and fields 6 to 9 the rotation.
                var jointData = block[i + 1].Split('|');
                if (jointData.Length < 10)
                {
                    // A short joint returns before the frame is touched, because the arrays are
                    // assigned only after every joint has parsed.
                    return;
                }

                // The ids parse with the current culture, while the floats below use the invariant
                // culture. Any text that fails to parse throws a FormatException.
                jointIds[i] = Convert.ToInt32(jointData[0]);   // ID
                parentJointIds[i] = Convert.ToInt32(jointData[1]);   // PID

                positionsX[i] = Convert.ToSingle(jointData[3], CultureInfo.InvariantCulture);
                positionsY[i] = Convert.ToSingle(jointData[4], CultureInfo.InvariantCulture);
                positionsZ[i] = Convert.ToSingle(jointData[5], CultureInfo.InvariantCulture);

                rotationsX[i] = Convert.ToSingle(jointData[6], CultureInfo.InvariantCulture);
                rotationsY[i] = Convert.ToSingle(jointData[7], CultureInfo.InvariantCulture);
                rotationsZ[i] = Convert.ToSingle(jointData[8], CultureInfo.InvariantCulture);
                rotationsW[i] = Convert.ToSingle(jointData[9], CultureInfo.InvariantCulture);
            }

            frame.SetDefinitionFlag(true);
            // Frame number 0 makes SkeletalFrameComponent updates reapply this definition every
            // time, because the duplicate check skips only numbers above 0.
            frame.frameNumber = 0;

            frame.jointIds = jointIds;
            frame.parentJointIds = parentJointIds;
            frame.positionsX = positionsX;
            frame.positionsY = positionsY;
            frame.positionsZ = positionsZ;
            frame.rotationsX = rotationsX;
            frame.rotationsY = rotationsY;
            frame.rotationsZ = rotationsZ;
            frame.rotationsW = rotationsW;
        }

        private void SetOldAsciiSkeletonData(string[] block, SkeletalInputFrame frame)
        {
            // Joints
            const int MAX_OLD_ASCII_BONE_COUNT = 27;
            const int MAX_OLD_ASCII_ELEMENT_COUNT = 232;

            var allElements = block[1].Split('|');

            // A message with fewer than 232 '|'-separated fields is ignored.
            if (allElements.Length < MAX_OLD_ASCII_ELEMENT_COUNT)
            {
                return;
            }

            // Joint data starts at field 37 and takes 7 fields per joint: position XYZ, then
            // rotation XYZW. Joint 26 therefore ends at field 37 + 27 × 7 − 1 = 225.
            int elementIndex = 37;

            var jointIds = new int[MAX_OLD_ASCII_BONE_COUNT];
            var rotationsX = new float[MAX_OLD_ASCII_BONE_COUNT];
            var rotationsY = new float[MAX_OLD_ASCII_BONE_COUNT];
            var rotationsZ = new float[MAX_OLD_ASCII_BONE_COUNT];
            var rotationsW = new float[MAX_OLD_ASCII_BONE_COUNT];

            var positionsX = new float[MAX_OLD_ASCII_BONE_COUNT];
            var positionsY = new float[MAX_OLD_ASCII_BONE_COUNT];
            var positionsZ = new float[MAX_OLD_ASCII_BONE_COUNT];

            for (int i = 0; i < MAX_OLD_ASCII_BONE_COUNT; i++)
            {
                // Joint ids are the array positions 0 to 26. Parent ids are not set here.
                jointIds[i] = i;

                positionsX[i] = Convert.ToSingle(allElements[elementIndex + 0], CultureInfo.InvariantCulture);
                positionsY[i] = Convert.ToSingle(allElements[elementIndex + 1], CultureInfo.InvariantCulture);
                positionsZ[i] = Convert.ToSingle(allElements[elementIndex + 2], CultureInfo.InvariantCulture);
                rotationsX[i] = Convert.ToSingle(allElements[elementIndex + 3], CultureInfo.InvariantCulture);
                rotationsY[i] = Convert.ToSingle(allElements[elementIndex + 4], CultureInfo.InvariantCulture);
                rotationsZ[i] = Convert.ToSingle(allElements[elementIndex + 5], CultureInfo.InvariantCulture);
                rotationsW[i] = Convert.ToSingle(allElements[elementIndex + 6], CultureInfo.InvariantCulture);
                elementIndex += 7;
            }

            frame.SetDefinitionFlag(false);
            // Numbers come from the receiver's own counter, so consecutive data messages always
            // differ and pass the duplicate check in OnDataReceived.
            frame.frameNumber = oldAsciiFrameNumber;
            oldAsciiFrameNumber++;
            frame.TimeStamp.SetFrame(frame.frameNumber);

            frame.jointIds = jointIds;
            frame.positionsX = positionsX;
            frame.positionsY = positionsY;
            frame.positionsZ = positionsZ;
            frame.rotationsX = rotationsX;
            frame.rotationsY = rotationsY;
            frame.rotationsZ = rotationsZ;
            frame.rotationsW = rotationsW;
        }

        private void SetOldAsciiSdkState(string[] block)
        {
            // State messages change nothing. The block length is read and discarded.
            _ = block.Length;
        }
    }
}
