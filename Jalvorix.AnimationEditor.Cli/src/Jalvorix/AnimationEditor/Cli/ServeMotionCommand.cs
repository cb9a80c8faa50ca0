/*
 * Runs a JSON-RPC server for motion data over one transport picked on the command line: standard
 * input/output, a named pipe, or a loopback TCP socket. ExecuteAsync first checks the optional
 * client process id, then dispatches on the transport to one of three serve methods. Each serve
 * method builds a stream and hands it to JsonRpcServer.ServeRpcAsync, whose integer result becomes
 * the exit code. Any exception along the way is logged and turned into exit code 1.
 */
using System.ComponentModel;
using Nerdbank.Streams;
using System.Diagnostics;
using Jalvorix.AnimationEditor.Server.RpcModels;
using Spectre.Console.Cli;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using Jalvorix.AnimationEditor.Server;
using ILogger = Serilog.ILogger;

namespace Jalvorix.AnimationEditor.Cli;

public sealed class ServeMotionCommand : AsyncCommand<ServeMotionCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        /// <summary>
        /// The default of -1 marks the port as unset, and ServeSocketAsync rejects any value of
        /// zero or below.
        /// </summary>
        [Description("Port to serve motion data on")]
        [CommandOption("--port")]
        [DefaultValue(-1)]
        public int Port { get; init; }

        [Description("Named pipe to serve motion data on")]
        [CommandOption("--pipe")]
        public string PipeName { get; init; }

        /// <summary>
        /// The default of -1 skips the client process check in ExecuteAsync, which runs only for
        /// positive ids.
        /// </summary>
        [Description("Process ID of the client")]
        [CommandOption("--clientProcessId")]
        [DefaultValue(-1)]
        public int ClientProcessId { get; init; }

        [Description("Transport channel to use")]
        [CommandArgument(0, "<transport>")]
        [TypeConverter(typeof(TransportChannelTypeConverter))]
        public TransportChannel TransportChannel { get; init; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        var logger = Serilog.Log.Logger.ForContext<ServeMotionCommand>();
        try
        {
            if (settings.ClientProcessId > 0)
            {
                // If the lookup fails by throwing instead, the catch below still logs it and
                // returns 1.
                if (Process.GetProcessById(settings.ClientProcessId) == null)
                {
                    logger.Error("Client process with ID `{ClientProcessId}` not found", settings.ClientProcessId);
                    throw new InvalidOperationException(
                        $"Client process with ID `{settings.ClientProcessId}` not found");
                }
            }

            // An unknown transport value throws here, and the catch converts that into exit code 1
            // as well.
            var result = settings.TransportChannel switch
            {
                TransportChannel.StdIo => await ServeStdIoAsync(logger),
                TransportChannel.NamedPipe => await ServeNamedPipeAsync(settings, logger),
                TransportChannel.Socket => await ServeSocketAsync(settings, logger),
                _ => throw new InvalidOperationException($"Unsupported transport channel `{settings.TransportChannel}`")
            };
            logger.Information("Exiting with code {Result}", result);
            return result;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error while serving motion data: {Message}", ex.Message);
            logger.Information("Exiting with code {Result}", 1);
            return 1;
        }
    }

    private static async Task<int> ServeSocketAsync(Settings settings, ILogger logger)
    {
        if (settings.Port <= 0)
        {
            throw new InvalidOperationException("Port must be specified when using socket transport");
        }
        logger.Information("Serving on port {Port}", settings.Port);

        // Listens on loopback only with a backlog of one, and accepts a single client whose
        // connection is served until ServeRpcAsync completes.
        const int backlog = 1;
        var listenSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        listenSocket.Bind(new IPEndPoint(IPAddress.Loopback, settings.Port));
        listenSocket.Listen(backlog);
        var stream = new NetworkStream(await listenSocket.AcceptAsync());

        return await JsonRpcServer.ServeRpcAsync(stream, logger);
    }

    private static async Task<int> ServeNamedPipeAsync(Settings settings, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(settings.PipeName))
        {
            throw new InvalidOperationException("Pipe must be specified when using named pipe transport");
        }

        // Only one server instance is allowed, so a second server with the same pipe name cannot
        // be created while this one exists.
        const int maxNumberOfServerInstances = 1;
        var pipe = new NamedPipeServerStream(
            settings.PipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);

        // RPC serving starts only after a client has connected.
        await pipe.WaitForConnectionAsync();
        return await JsonRpcServer.ServeRpcAsync(pipe, logger);
    }

    private static async Task<int> ServeStdIoAsync(ILogger logger)
    {
        var inputStream = Console.OpenStandardInput();
        var outputStream = Console.OpenStandardOutput();
        // Splice joins the read-only stdin and the write-only stdout into one duplex stream for
        // JSON-RPC. Logging goes only to a file (see Program), so stdout carries nothing but RPC
        // traffic.
        var combinedStream = FullDuplexStream.Splice(inputStream, outputStream);
        try
        {
            return await JsonRpcServer.ServeRpcAsync(combinedStream, logger);
        }
        finally
        {
            // The spliced stream is disposed once serving ends, whether it returned normally or
            // threw.
            if (combinedStream != null)
                await combinedStream.DisposeAsync();
        }
    }
}
