// Stand-in for SimpleHttpServer.HttpServer (outside library, not served): a small HTTP/1.1 server
// bound to the loopback address. Listen blocks, accepting connections until Stop or Dispose; each
// connection carries one request, handled on the thread pool and answered by the first route whose
// method and URL regex match (404 when none does, 500 when the route throws).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SimpleHttpServer.Models;

namespace SimpleHttpServer
{
    public class HttpServer : IDisposable
    {
        private const int MaxHeaderLines = 200;

        private readonly int _port;
        private readonly List<Route> _routes;
        private readonly object _lock = new object();
        private TcpListener _listener;
        private bool _stopped;

        public HttpServer(int port, List<Route> routes)
        {
            _port = port;
            _routes = routes ?? new List<Route>();
        }

        /// <summary>Blocks while the server runs; returns once Stop or Dispose is called.</summary>
        public void Listen()
        {
            TcpListener listener;
            lock (_lock)
            {
                if (_stopped)
                    return;
                // This stub binds only the loopback address, so only this machine can connect;
                // SimpleHttpServer's own Listen binds IPAddress.Any.
                listener = _listener = new TcpListener(IPAddress.Loopback, _port);
                listener.Start();
            }

            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
                {
                    if (Volatile.Read(ref _stopped))
                        return;
                    throw;
                }

                ThreadPool.QueueUserWorkItem(_ => HandleClient(client));
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _stopped = true;
                _listener?.Stop();
                _listener = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void HandleClient(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                HttpResponse response;
                try
                {
                    var request = ReadRequest(stream);
                    if (request == null)
                        return;
                    response = Route(request);
                }
                catch (Exception e) when (e is IOException or FormatException)
                {
                    response = Plain(400, "Bad Request", e.Message);
                }

                try
                {
                    WriteResponse(stream, response);
                }
                catch (IOException)
                {
                    // The client went away before the answer was written.
                }
            }
        }

        private HttpResponse Route(HttpRequest request)
        {
            var route = _routes.FirstOrDefault(r =>
                string.Equals(r.Method, request.Method, StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(request.Url, r.UrlRegex ?? string.Empty));

            if (route?.Callable == null)
                return Plain(404, "Not Found", $"No route for {request.Method} {request.Url}");

            request.Route = route;
            try
            {
                return route.Callable(request) ?? Plain(500, "Internal Server Error", "The route gave no response");
            }
            catch (Exception e)
            {
                return Plain(500, "Internal Server Error", e.Message);
            }
        }

        private static HttpResponse Plain(int code, string reason, string text)
        {
            return new HttpResponse
            {
                StatusCode = code.ToString(),
                ReasonPhrase = reason,
                Content = Encoding.UTF8.GetBytes(text),
                Headers = new Dictionary<string, string> { { "Content-Type", "text/plain; charset=utf-8" } },
            };
        }

        private static HttpRequest ReadRequest(Stream stream)
        {
            var requestLine = ReadLine(stream);
            if (string.IsNullOrEmpty(requestLine))
                return null;

            var parts = requestLine.Split(' ');
            if (parts.Length < 3)
                throw new FormatException($"Malformed request line '{requestLine}'");

            var request = new HttpRequest
            {
                Method = parts[0].ToUpperInvariant(),
                Url = parts[1],
                Path = parts[1].Split('?')[0],
            };

            for (var i = 0; i < MaxHeaderLines; i++)
            {
                var line = ReadLine(stream);
                if (string.IsNullOrEmpty(line))
                    break;
                var colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new FormatException($"Malformed header '{line}'");
                request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            var length = 0;
            if (request.Headers.TryGetValue("Content-Length", out var lengthText) && !int.TryParse(lengthText, out length))
                throw new FormatException($"Bad Content-Length '{lengthText}'");

            var body = new byte[Math.Max(0, length)];
            var read = 0;
            while (read < body.Length)
            {
                var n = stream.Read(body, read, body.Length - read);
                if (n == 0)
                    throw new IOException("Connection closed inside the request body");
                read += n;
            }

            request.Content = Encoding.UTF8.GetString(body);
            return request;
        }

        /// <summary>Reads one CRLF- or LF-terminated line; null at the end of the stream.</summary>
        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            while (true)
            {
                var b = stream.ReadByte();
                if (b < 0)
                    return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
                if (b == '\n')
                    break;
                bytes.Add((byte)b);
            }

            if (bytes.Count > 0 && bytes[^1] == '\r')
                bytes.RemoveAt(bytes.Count - 1);
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        private static void WriteResponse(Stream stream, HttpResponse response)
        {
            var content = response.Content ?? Array.Empty<byte>();
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.StatusCode ?? "200").Append(' ').Append(response.ReasonPhrase ?? string.Empty).Append("\r\n");
            if (response.Headers != null)
            {
                foreach (var header in response.Headers)
                {
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                        || header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                        continue;
                    head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
                }
            }
            head.Append("Content-Length: ").Append(content.Length).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");

            var headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }
    }
}
