namespace Entities.Connection.SubscriptionTransport
{
  /// <summary>
  /// Options for subscribing and publishing in SubscriptionClients
  /// This is a simple class now because we keep things  minimal for
  /// the first Pilot. As MQTT is really the only thing we are using
  /// at the moment. We will revisit this class as we add other ways
  /// to implement the Subscription system.
  /// </summary>
  public class SubscriptionOptions 
  {
    /// <summary>
    /// Used as the exact dictionary key for handlers and as the MQTT topic.
    /// </summary>
    public string Topic { get; set; }
    /// <summary>
    /// Picks the QoS level: QoS 1 when subscribing and QoS 2 when publishing. False uses QoS 0 for
    /// both.
    /// </summary>
    public bool Reliable { get; set; }
  }
}
