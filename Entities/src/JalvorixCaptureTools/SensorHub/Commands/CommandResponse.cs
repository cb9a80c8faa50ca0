/*
 * Result of a sensor hub command: a success flag, optional info text and an optional payload. Each
 * value can be set after construction through its own setter.
 */
namespace Entities.JalvorixCaptureTools.SensorHub.Commands
{
    /// <summary>
    /// Response for sensor hub commands
    /// </summary>
    public class CommandResponse
    {
        public bool succeed { get; private set; }
        public string info { get; private set; }

        public byte[] data { get; private set; }

        public CommandResponse()
        {
        }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor. Either way, succeed
        /// starts false and info and data start null.
        /// </summary>
        public CommandResponse(bool succeed = false, string info = null)
        {
            this.succeed = succeed;
            this.info = info;
        }

        public void SetSucceed(bool succeed)
        {
            this.succeed = succeed;
        }

        public void SetInfo(string info)
        {
            this.info = info;
        }

        public void SetData(byte[] data)
        {
            this.data = data;
        }
    }
}
