namespace EntityTypes.RemoteAPI
{
    /// <summary> Enum used to distinguish various payloads sent between the streaming client and the Engine </summary>
    public enum PayloadType
    {
        // Periodic status update about the connection
        Ping,

        /// <summary>
        /// Payload carrying face capture data.
        /// </summary>
        Face,

        // Signals that something happened
        Intent,

        // Used in the pairing steps to exchange device's local GUID
        Guid,

        // Used in the pairing steps to exchange the frame payload endpoint
        Endpoint,

        // Used in the LiveInput frame payload
        ConnectionDetails,

        // should be kept at the bottom to avoid breaking the backward compatibility
        Unknown,
    }
}
