/*
 * Converts recording start/stop commands to and from UTF-8 XML. The root element is either
 * CaptureStart or CaptureStop, and each child carries its value in a VALUE attribute. Decoding
 * rejects packets that carry this instance's own process ID, so a process ignores its own
 * broadcasts. Missing name or timecode fall back to defaults. Encoding writes every field, filling
 * notes, description and database path with empty strings.
 */
using Entities.Persistence.Serializer;
using EntityTypes.CommandApiTypes;
using System;
using System.Xml;
using System.Security;
using System.Text;


namespace StudioRuntimes.TriggerMessages
{
    public class TriggerMessagesSerializer : IDataSerializer
    {
        private const string CAPTURE_START_COMMAND = "CaptureStart";
        private const string CAPTURE_STOP_COMMAND = "CaptureStop";

        private int processID;
        /// <summary>
        /// Every decoded message gets this frame rate; it is not read from the XML.
        /// </summary>
        private float timeFrameRate = 30;

        public TriggerMessagesSerializer(int processID)
        {
            this.processID = processID;
        }

        public T Deserialize<T>(byte[] data) where T : class
        {
            // The type argument is not used for parsing, so any T other than
            // CommandAPIRecordingInput fails at the cast.
            return (T)Deserialize(typeof(T), data);
        }

        public object Deserialize(Type type, byte[] data)
        {
            var xmlRawString = Encoding.UTF8.GetString(data);
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, no external DTDs or entities are fetched while parsing.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlRawString);

            bool isStart = true;
            // Looks only at the root element: CaptureStart is tried first, then CaptureStop, and
            // isStart records which one matched.
            XmlNode captureNode = xmlDoc.SelectSingleNode(CAPTURE_START_COMMAND);
            if (captureNode == null)
            {
                isStart = false;
                captureNode = xmlDoc.SelectSingleNode(CAPTURE_STOP_COMMAND);
            }

            if (captureNode == null)
            {
                throw new XmlException("xml start or stop command is not found");
            }

            var processIDNode = captureNode.SelectSingleNode("ProcessID");
            // Throws only when a ProcessID element exists and parses to this instance's own ID. A
            // missing or non-numeric ID lets the packet through.
            if (processIDNode != null && int.TryParse(processIDNode.Attributes["VALUE"].Value, out int dataProcessID) && dataProcessID == this.processID)
            {
                throw new XmlException("packet has the same processID, will be skipped");
            }

            // Missing elements fall back to "Clip001" and a zero timecode.
            var recordingName = captureNode.SelectSingleNode("Name")?.Attributes?["VALUE"].Value ?? "Clip001";
            var timecode = captureNode.SelectSingleNode("TimeCode")?.Attributes?["VALUE"].Value ?? "00:00:00:00";

            var setActiveClip = captureNode.SelectSingleNode("SetActiveClip");
            // Holds the parsed SetActiveClip flag. The struct stores its negation, so True gives
            // backToLive false, while a missing or unparsable element gives backToLive true.
            // Serialize writes the same negation back.
            var backToLive = false;
            if (setActiveClip != null)
            {
                bool.TryParse(setActiveClip.Attributes["VALUE"].Value, out backToLive);
            }

            var data_struct = new CommandAPIRecordingInput()
            {
                filename = recordingName,
                time = timecode,
                frameRate = this.timeFrameRate,
                backToLive = !backToLive,
                isStart = isStart
            };

            // A timecode that UpdateTimeSpan cannot turn into a time span rejects the whole
            // packet.
            if(!data_struct.UpdateTimeSpan())
            {
                throw new Exception("timecode has a non supported value");
            }

            return data_struct;
        }

        public byte[] Serialize(Type type, object obj)
        {
            var cmdApiInput = obj as CommandAPIRecordingInput;
            if (cmdApiInput != null)
            {
                // Sends the message's own process ID when it is positive and this instance's ID
                // otherwise, so receivers in the same process can filter it out.
                return Encoding.UTF8.GetBytes(GenerateXMLCommand(cmdApiInput.isStart ? CAPTURE_START_COMMAND : CAPTURE_STOP_COMMAND, cmdApiInput.filename, cmdApiInput.time, !cmdApiInput.backToLive, "", "", "", cmdApiInput.packetId, cmdApiInput.processId > 0 ? cmdApiInput.processId : this.processID));
            }

            // Objects of any other type produce null instead of bytes.
            return null;
        }

        public byte[] Serialize<T>(T obj) where T : class
        {
            return Serialize(typeof(T), obj);
        }

        private static string GenerateXMLCommand(string commandName, string recordingName, string timecode, bool setActiveClip, string notes, string description, string databasePath, int packetID, int processID)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Free-text values go through SecurityElement.Escape before being placed in
            // attributes; the bool and int fields are formatted directly, a bool appearing as True
            // or False.
            stringBuilder.Append("<" + commandName + ">")
                         .Append("<TimeCode VALUE=\"" + SecurityElement.Escape(timecode) + "\"/>")
                         .Append("<Name VALUE=\"" + SecurityElement.Escape(recordingName) + "\"/>")
                         .Append(string.Format("<SetActiveClip VALUE=\"{0}\"/>", setActiveClip))
                         .Append("<Notes VALUE=\"" + SecurityElement.Escape(notes) + "\"/>")
                         .Append("<Description VALUE=\"" + SecurityElement.Escape(description) + "\"/>")
                         .Append("<DatabasePath VALUE=\"" + SecurityElement.Escape(databasePath) + "\"/>")
                         .Append(string.Format("<PacketID VALUE=\"{0}\"/>", packetID))
                         .Append(string.Format("<ProcessID VALUE=\"{0}\"/>", processID))
                         .Append("</" + commandName + ">");

            return stringBuilder.ToString();
        }
    }
}
