/*
 * Serves a versioned HTTP JSON API that forwards requests to registered command objects. Start
 * builds GET, POST and OPTIONS routes that all call OnRequest, then runs the listener on a
 * thread-pool thread. OnRequest checks the version segment and the API key segment, then joins the
 * remaining segments into a path. ExecuteCommandOnPath uses that path to look up the command in
 * Commands, and the command's ResponseMessage is serialized with CORS headers. Commands must be
 * added with AddCommand before requests can reach them, and Stop and Dispose both empty the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using EntityTypes.CommandApiTypes;
using Entities.Persistence.Serializer;
using SimpleHttpServer;
using SimpleHttpServer.Models;
using Serilog;
using StudioRuntimes.CommandAPI.Commands;

namespace StudioRuntimes.CommandAPI
{
	/// <summary>
	/// Represents an HTTP json API that support remote control of various Studio modes - mainly used for integration testing
	/// </summary>
	public class CommandAPIServer : IDisposable
	{
		public const string VERSION = "v2";

		public const int COMMAND_API_DEFAULT_PORT = 14053;

		public const string API_KEY = "1234";

		private static readonly ILogger s_logger = Entities.Abstractions.Helper.Logger.GetLogger<CommandAPIServer>();

		/// <summary>
		/// Keys are the URL path after the key segment, such as "info" or "a/b", and they are
		/// matched with the default case-sensitive string comparison.
		/// </summary>
		public Dictionary<string, CommandAPIGenericCommand> Commands { get; private set; } = new Dictionary<string, CommandAPIGenericCommand>();

		private HttpServer _server;

		private string _apiKey;

		private readonly JsonDataSerializer _messageSerializer = new JsonDataSerializer();

		private CancellationToken _token = CancellationToken.None;

		public CommandAPIServer(CancellationToken token)
		{
			_token = token;
		}

		public CommandAPIServer(JsonDataSerializer serializer, CancellationToken token) : this(token)
		{
			_messageSerializer = serializer;
		}

		public CommandAPIServer(JsonDataSerializer serializer)
		{
			_messageSerializer = serializer;
		}

		public CommandAPIServer()
		{
		}

		/// <summary>
		/// Stop runs first so the listener halts before the server object is disposed and dropped.
		/// </summary>
		public void Dispose()
		{
			Stop();
			_server?.Dispose();
			_apiKey = API_KEY;
			Commands.Clear();
			_server = null;
		}

		public void Start(string apiKey, CancellationToken token)
		{
			_token = token;
			Start(apiKey);
		}

		/// <summary>
		/// Listen runs on a thread-pool thread, so Start returns without waiting for the server
		/// loop.
		/// </summary>
		public void Start(string apiKey, int port = COMMAND_API_DEFAULT_PORT, string assetPath = "")
		{
			_apiKey = apiKey;

			// A port outside 0..65535 is logged and replaced by the default rather than rejected.
			if (port < 0 || port > 65535) {
				s_logger.Error($"Port provided {port} is outside the range!!!");

				port = COMMAND_API_DEFAULT_PORT;
			}

			var _routes = CreateRoutes((HttpRequest request) => OnRequest(request));
			_server = new HttpServer(port, _routes);
			ThreadPool.QueueUserWorkItem((o) => {
				_server.Listen();
			});
		}

		public void Stop()
		{
			Commands.Clear();
			_server?.Stop();
		}

		/// <summary>
		/// A duplicate path keeps the command already registered and returns false.
		/// </summary>
		public bool AddCommand(string path, CommandAPIGenericCommand command)
		{
			if (!Commands.ContainsKey(path)) {
				Commands.Add(path, command);

				return true;
			} else {
				s_logger.Warning("Command path: " + path + " already exists in commands dictionary");

				return false;
			}
		}

		public void RemoveCommand(string path)
		{
			// The command is disposed before it is removed, so it must not be registered under
			// another path too.
			if (this.Commands.TryGetValue(path, out var command)) {
				command.Dispose();
				this.Commands.Remove(path);
			}
		}

		private HttpResponse OnRequest(HttpRequest request)
		{
			var uri = request.Url;
			if (uri.Contains("file://")) {
				uri = uri.Replace("file://", "");
			}
			// Because of the leading slash, "/v2/KEY/info/" becomes ["", "v2", "KEY", "info"], so
			// index 1 holds the version and index 2 holds the key.
			uri = uri.TrimEnd('/');

			var urlComponents = uri.Split('/');

			if (urlComponents.Length < 3 || !IsSupportedVersion(urlComponents[1]) || urlComponents[2] != _apiKey) {
				return SendBadRequest(uri);
			}

			// "/v2/KEY/a/b" joins to "a/b". With exactly three components ("/v2/KEY") a plain
			// version reply is sent instead.
			if (urlComponents.Length > 3) {
				StringBuilder concat = new StringBuilder("");

				for (int i = 3; i < urlComponents.Length; i++) {
					concat.Append(urlComponents[i] + "/");
				}

				return ExecuteCommandOnPath(
					concat.ToString().Substring(0, concat.Length - 1), // removes the last / character
					request.Content);
			}

			return SendOk();
		}

		private HttpResponse ExecuteCommandOnPath(string concatenated, string content)
		{
			ResponseMessage responseMessage = null;
			if (Commands.ContainsKey(concatenated)) {
				responseMessage = Commands[concatenated].ExecuteCommand(content).Result;
			}

			// An unknown path leaves responseMessage null and gives 406. Any code other than
			// Success or InProgress also gives 406.
			HttpStatusCode responseCode = HttpStatusCode.NotAcceptable;
			if (responseMessage != null) {
				switch (responseMessage.response_code) {
					case CommandApiResponseCodes.Success: responseCode = HttpStatusCode.OK; break;
					case CommandApiResponseCodes.InProgress: responseCode = HttpStatusCode.OK; break;
				}
			}

			return GenerateJsonResponse((int)responseCode, Enum.GetName(typeof(HttpStatusCode), responseCode), responseMessage);
		}

		private HttpResponse SendOk()
		{
			var responseMessage = ResponseMessage.Create(CommandApiResponseCodes.Success, VERSION);
			return GenerateJsonResponse(200, "OK", responseMessage);
		}

		private HttpResponse SendBadRequest(string requestEndpoint)
		{
			s_logger.Warning(" Bad Request arrived: " + requestEndpoint);

			var responseMessage = ResponseMessage.Create(CommandApiResponseCodes.ApiCommandNotFound, VERSION);
			return GenerateJsonResponse(406, "NotAcceptable", responseMessage);
		}

		private HttpResponse GenerateJsonResponse(int code, string reasonPhrase, ResponseMessage message)
		{
			var headers = new System.Collections.Generic.Dictionary<string, string>()
			{
				{ "Content-Type", "application/json" },
				{ "Access-Control-Allow-Headers", "*" },
				{ "Access-Control-Allow-Origin", "*" },
				{ "Access-Control-Allow-Methods", "POST, GET" }
			};
			return new HttpResponse
			{
				Content = _messageSerializer.Serialize(message),
				StatusCode = code.ToString(),
				ReasonPhrase = reasonPhrase,
				Headers = headers
			};
		}

		/// <summary>
		/// The URL segment is not lowercased, so it matches only the lowercase spelling of a
		/// SupportedVersions member name.
		/// </summary>
		private static bool IsSupportedVersion(string version)
		{
			version = version.Trim('/');

			var values = Enum.GetNames(typeof(SupportedVersions));

			foreach (var value in values) {
				if (version == value.ToLowerInvariant()) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// OPTIONS requests go through the same handler, so preflight replies carry the same CORS
		/// headers.
		/// </summary>
		private static List<Route> CreateRoutes(Func<HttpRequest, HttpResponse> handleRequest)
		{
			return new List<Route>()
				{
					new Route()
					{
						Name="GetHandler",
						UrlRegex="/*$",
						Method="GET",
						Callable=(HttpRequest request) => {
							return handleRequest(request);
						}
					},
					new Route()
					{
						Name="PostHandler",
						UrlRegex="/*$",
						Method="POST",
						Callable=(HttpRequest request) => {
							return handleRequest(request);
						}
					},
					new Route()
					{
						Name="PostHandler",
						UrlRegex="/*$",
						Method="OPTIONS",
						Callable=(HttpRequest request) => {
							return handleRequest(request);
						}
					}
				};
		}
	}
}
