namespace EntityTypes.RemoteAPI
{
    /// <summary>
    /// Enum used to distinguish various intents sent between the streaming client and the Engine<br/>
    /// This enum corresponds to the Intent enum in the C# Engine (except "Unknown" entry which we keep at the very end instead of between UnpairAck and KeepAlive)
    /// </summary>
    public enum Intent
    {
        // Pair that the streaming client sends to the Engine to initiate the connection
        PairStart,

        // Pair that the Engine sends to the streaming client as a form of handshake response
        PairAck,

        // Final ack the Engine sends to inform that the pairing is successful
        PairComplete,

        // Engine informs the streaming client that pair attempt is denied
        PairDenied,

        // Ping that the streaming client sends to keep the connection alive
        KeepAlive,

        // Intent by either party to terminate the "unpaired" connection
        Unpair,

        // Streaming client asks the Engine to start broadcast the BVH data
        Broadcast,

        // Streaming client asks the Engine to stop broadcasting the BVH data
        BroadcastStopped,

        /// <summary>
        /// Intent sent with face capture payloads.
        /// </summary>
        FaceData,

        // should be kept at the bottom to avoid breaking the backward compatibility
        Unknown,
    }
}
