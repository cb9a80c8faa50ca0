namespace Entities.Persistence
{
    /// <summary>
    /// The means of time. A HW timestamp provides with incoming data from a subscribed service.
    /// SW timestamp means that the World Recorder will provide its own timestamp for each record.
    /// </summary>
    public enum WorldRecorderTimeStampSource
    {
        /// <summary>
        /// Hardware uses timestamps from incoming data; Software has the recorder stamp each record
        /// itself.
        /// </summary>
        Hardware,
        Software
    }
}
