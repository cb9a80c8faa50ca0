/*
 * Wraps an MQTTnet client as a publish/subscribe transport that connects to the broker lazily.
 * Subscribe and Send both await EnsureConnected, which starts one ConnectAsync and shares its task
 * until a disconnect clears it. Incoming messages are routed by exact topic through a lock-guarded
 * handler dictionary, and MQTT user properties are copied into a metadata dictionary. Only the
 * constructors that take a server create a client; with the parameterless one, HasStarted reports
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Receiving;
using MQTTnet.Client.Subscribing;
using MQTTnet.Client.Unsubscribing;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Serilog;


namespace Entities.Connection.SubscriptionTransport
{
    public class MqttTransport : ISubscriptionTransport, IDisposable
    {
        private IMqttClient client;
        /// <summary>
        /// Connection task that will block other operations until connection is established
        /// </summary>
        private Task<MqttClientAuthenticateResult> connectionTask;
        private string clientId;
        private string server;
        private int port;
        private readonly ILogger _logger;
        /// <summary>
        /// Invoked on each new connection attempt, so the returned credentials can differ between
        /// reconnects.
        /// </summary>
        public delegate (string username, string password) CredentialsHandler();
        public CredentialsHandler credentials { get; set; }

        /// <summary>
        /// Keys are exact topic strings. A message whose topic only matches a wildcard subscription
        /// finds no handler and is dropped.
        /// </summary>
        private Dictionary<string, Action<SubscriptionData>> subscriptionHandlers =
            new Dictionary<string, Action<SubscriptionData>>();
        public MqttTransport()
        {
            _logger = Logger.GetLogger<MqttTransport>();
        }

        public MqttTransport(string server, int port, CredentialsHandler credentials, string clientId = null)
            : this(server, port, clientId)
        {
            this.credentials = credentials;
        }
        public MqttTransport(string server, int port, string clientId = null)
            : this()
        {
            this.server = server;
            this.port = port;
            this.clientId = clientId;
            var factory = new MqttFactory();
            client = factory.CreateMqttClient();
            // The lock is held only for the lookup, so the handler itself runs outside it.
            client.ApplicationMessageReceivedHandler = new MqttApplicationMessageReceivedHandlerDelegate(e =>
            {
                Action<SubscriptionData> handler;
                lock (subscriptionHandlers)
                    subscriptionHandlers.TryGetValue(e.ApplicationMessage.Topic, out handler);
                if (handler != null)
                {
                    var metadata = new Dictionary<string, string>();
                    // Later properties with the same name overwrite earlier ones in the metadata.
                    e.ApplicationMessage.UserProperties?.ForEach(prop => { metadata[prop.Name] = prop.Value; });
                    handler.Invoke(
                        new SubscriptionData(e.ApplicationMessage.Payload, metadata)
                    );
                }
            });

            // Clearing the cached task lets the next EnsureConnected start a fresh connection
            // instead of returning the finished one.
            client.DisconnectedHandler = new MqttClientDisconnectedHandlerDelegate(e =>
            {
                connectionTask = null;
            });
        }

        public async Task<bool> Subscribe(SubscriptionOptions options, Action<SubscriptionData> handler)
        {
            try
            {
                // A connect result other than Success returns false before any handler is
                // registered; a thrown connect error ends in the catch below.
                if ((await EnsureConnected()).ResultCode != MqttClientConnectResultCode.Success)
                {
                    return false;
                }

                // Registered before SubscribeAsync, so messages arriving right after the grant
                // already find their handler. Subscribing to the same topic again replaces the
                // earlier handler.
                lock (subscriptionHandlers)
                    subscriptionHandlers[options.Topic] = handler;
                // A reliable subscription requests QoS 1 and succeeds only if the broker grants
                // exactly QoS 1. For example, a grant of QoS 0 on a reliable request returns
                // false.
                var res = await client.SubscribeAsync(options.Topic, QosLevel(options.Reliable));
                foreach (var item in res.Items)
                {
                    if (item.TopicFilter.Topic == options.Topic)
                        return options.Reliable
                            ? item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS1
                            : item.ResultCode == MqttClientSubscribeResultCode.GrantedQoS0;
                }

                return false;
            }
            catch (Exception e)
            {
                _logger.Error("There was an error subsribing to topic:" + options.Topic);
                _logger.Error(e, e.Message);
                return false;
            }
        }
        public async Task<bool> Unsubscribe(string topicFilter)
        {
            // While disconnected, no handler is removed and false is returned.
            if (client.IsConnected)
            {
                var t = topicFilter;
                lock (subscriptionHandlers)
                {
                // A null filter clears every handler and unsubscribes from "#".
                if (topicFilter == null)
                {
                    subscriptionHandlers.Clear();
                    t = "#";
                }
                else if (subscriptionHandlers.ContainsKey(topicFilter))
                {
                    subscriptionHandlers.Remove(topicFilter);
                }
                }

                try
                {
                    var res = await client.UnsubscribeAsync(t);
                    foreach (var item in res.Items)
                    {
                        // Returns the result for the matching filter. Cancellation and timeout
                        // exceptions fall through to false without logging.
                        if (item.TopicFilter == t)
                            return item.ReasonCode == MqttClientUnsubscribeResultCode.Success;
                    }
                }
                catch (TaskCanceledException) { }
                catch (MQTTnet.Exceptions.MqttCommunicationTimedOutException) { }
                catch (Exception e)
                {
                    _logger.Error("There was an error unsubsribing from topic:" + topicFilter);
                    _logger.Error(e, e.Message);
                    return false;
                }
            }

            return false;
        }
        public async Task<bool> Send(
                byte[] data,
                Dictionary<string, string> metadata,
                SubscriptionOptions options
        )
        {
            try
            {
                if ((await EnsureConnected()).ResultCode != MqttClientConnectResultCode.Success)
                {
                    return false;
                }

                // Reliable publishes use QoS 2 (exactly once), and unreliable ones use QoS 0.
                var msg = new MqttApplicationMessage
                {
                    Topic = options.Topic,
                    Payload = data,
                    QualityOfServiceLevel = options.Reliable ? MqttQualityOfServiceLevel.ExactlyOnce : MqttQualityOfServiceLevel.AtMostOnce
                };

                // User properties are attached only when metadata has entries; the receive handler
                // turns them back into a dictionary.
                if (metadata != null && metadata.Count > 0)
                {
                    msg.UserProperties = new List<MQTTnet.Packets.MqttUserProperty>();
                    foreach (var kv in metadata)
                    {
                        msg.UserProperties.Add(new MQTTnet.Packets.MqttUserProperty(kv.Key, kv.Value));
                    }
                }

                return (await client.PublishAsync(msg)).ReasonCode == MQTTnet.Client.Publishing.MqttClientPublishReasonCode.Success;
            }
            catch (Exception e)
            {
                _logger.Error("There was an error sending data to topic:" + options.Topic);
                _logger.Error(e, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only disconnects. The disconnect handler clears the cached connection task, and
        /// registered handlers stay in place.
        /// </summary>
        public async Task Abort()
        {
            if (client.IsConnected)
                await client.DisconnectAsync();
        }

        public void Dispose()
        {
            ((IDisposable)client).Dispose();
        }

        public bool HasStarted()
        {
            return client != null;
        }

        /// <summary>
        /// Ensure connection to broker is established
        /// </summary>
        private Task<MqttClientAuthenticateResult> EnsureConnected(){
      // A connect is started only when the client is not connected and no attempt is cached, so
      // concurrent callers await the same ConnectAsync task. After success, the same completed
      // task keeps being returned until a disconnect.
      if (!client.IsConnected && connectionTask == null)
      {
        var optionsBuilder = new MqttClientOptionsBuilder()
               .WithTcpServer(server, port)
               .WithProtocolVersion(MqttProtocolVersion.V500);

        // TLS 1.2 with the certificate check below is switched on only for port 8883; any other
        // port connects over plain TCP.
        if (port == 8883)
        {
            optionsBuilder = optionsBuilder.WithTls(new MqttClientOptionsBuilderTlsParameters
            {
                UseTls = true,
                SslProtocol = SslProtocols.Tls12,
                CertificateValidationHandler = ValidateServerCertificate
            });
        }

        //This will break for ESP32 Embedded stacks
        if (!string.IsNullOrEmpty(clientId))
        {
            optionsBuilder = optionsBuilder.WithClientId(clientId);
        }

        if (credentials != null)
        {
          var (username, password) = credentials();
          // Empty values or values shorter than 10 characters only produce a warning, and the
          // connect still goes ahead with them. The password itself is never logged, only its
          // length.
          if (string.IsNullOrEmpty(username) || username.Length < 10)
          {
            _logger.Warning("MqttTransport attempting to connect to broker with an invalid username: " + (username ?? "<null>"));
          }
          if (string.IsNullOrEmpty(password) || password.Length < 10)
          {
            _logger.Warning("MqttTransport attempting to connect to broker with an invalid password of length: " + (password?.Length ?? 0));

          }

          optionsBuilder = optionsBuilder.WithCredentials(username, password);
        }
        else
        {
          // Without a handler the connect proceeds with no credentials.
          _logger.Warning("MqttTransport attempting to connect to broker without any credentials handler attached!");
        }

        connectionTask = client.ConnectAsync(optionsBuilder.Build());
      }
      return connectionTask;
    }

    private bool ValidateServerCertificate(MqttClientCertificateValidationCallbackContext ctx)
    {
      // Accepts the broker certificate only when its hash string from GetCertHashString equals the
      // fixed value. A missing certificate gives null and fails the comparison.
      return ctx.Certificate?.GetCertHashString() == "91CA1527AE279E04585BA0BA05A29B8C098B5B84";
    }

    private MqttQualityOfServiceLevel QosLevel(bool reliable)
    {
      // Used only by Subscribe: reliable maps to QoS 1, otherwise QoS 0.
      return reliable ? MqttQualityOfServiceLevel.AtLeastOnce : MqttQualityOfServiceLevel.AtMostOnce;
    }
  }
}
