/*
 * Runs an HttpListener whose prefixes come from the configured host and port, and optionally from
 * every local IPv4 address, then hands the rest to the listening thread from DataTransportThread.
 * Each accepted request gets JSON and CORS response headers. The request context is then
 * serialized and raised through onDataReceived along with the caller's endpoint. Send always
 * throws NotImplementedException. SetAllIntraNetworkPrefixes must be called before StartListening,
 * because the flag is only read while the listener is being built.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Entities.Persistence.Serializer;

namespace Entities.Connection.DataTransport
{
    public class HttpTransport : DataTransportThread
    {
        private HttpListener _listener;
        private string _uriPrefix;
        private readonly string _url;
        private readonly IDataSerializer _assetSerializer;

        public override event EventHandler<DataTransportResult> onDataReceived;


        public HttpTransport(string url)
        {
            _url = url;
        }
        protected override void Close()
        {
            // Close only stops the listener, while Abort also closes it and releases its
            // resources.
            _listener?.Stop();
        }

        protected override void Abort()
        {
            _listener?.Stop();
            _listener?.Close();
        }
        private bool _setAllLocalPrefixes = false;
        public void SetAllIntraNetworkPrefixes(bool state = true)
        {
            _setAllLocalPrefixes = state;
        }

        public override bool StartListening(int port, CancellationToken token, IPAddress ipAddress = null)
        {
            // A new listener is built on every call, so prefixes from an earlier start are not
            // carried over.
            _listener = new HttpListener();
            
            _uriPrefix = $"http://{_url}:{port}/";
            if(_setAllLocalPrefixes)
            {
                var ips = NetworkHelper.GetAllLocalIPv4().Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                foreach (var ip in ips)
                {
                    var prefix = $"http://{ip}:{port}/" ;
                    _listener.Prefixes.Add(prefix);
                }
            }
            // Avoids adding the same prefix twice when the configured host is one of the local
            // IPv4 addresses already added.
            if (!_listener.Prefixes.Contains(_uriPrefix))
            {
                _listener.Prefixes.Add(_uriPrefix);
            }
            try
            {
                _listener.Start();
                Logger.Information($"HttpTrasport started on {port} and {_url}.");
                if(_setAllLocalPrefixes)
                {
                    Logger.Information($"Local prefixes included");
                    foreach (var prefix in _listener.Prefixes)
                    {
                       Logger.Information("\t" + prefix);
                    }
                }
            }
            catch (Exception e)
            {
                // Any start failure is logged and rethrown wrapped, so StartListeningThread is
                // never reached.
                var ex = new DataTransportException($"Failed to start listener in HTTP transport on port {port}", e);
                Logger.Verbose(ex, ex.Message);
                throw ex;
            }


            // Only reached after a successful start, so this method never returns false; failures
            // surface as exceptions instead.
            StartListeningThread(token);
            return true;
        }

        public override System.Threading.Tasks.Task<bool> Send(byte[] payload, IPEndPoint endPoint)
        {
            throw new System.NotImplementedException("[HttpTrasport]: Use onDataReceived result.context to answer to the client making the request!");
        }

        protected override void ListenTransportInThread(CancellationToken token)
        {
            // Returns early once the token is cancelled or the listener is no longer listening,
            // for example after Close or Abort stopped it.
            if (token.IsCancellationRequested || !_listener.IsListening) return;
            try
            {
                // GetContext blocks until a request arrives. The headers are set before any
                // handler sees the context, so they apply to whatever response the handler writes.
                var context = _listener.GetContext();
                context.Response.ContentType = "application/json";
                context.Response.SendChunked = false;
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Accept, Origin, Content-type");

                onDataReceived?.Invoke(this,
                    new DataTransportResult(
                        _assetSerializer.Serialize(context), context.Request
                            .RemoteEndPoint));
            }
            catch (Exception e)
            {
                var ex = new DataTransportException($"Failed to listen to HTTP transport in http transport with port: {_listener.Prefixes}", e);
                Logger.Verbose(ex, ex.Message);
                throw ex;
            }
        }
    }
}
