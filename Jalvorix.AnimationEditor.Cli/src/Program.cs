/*
 * Entry point that sets up daily rolling file logging and then runs a single "serve" command
 * through Spectre.Console.Cli, returning that command's exit code.
 */
using Jalvorix.AnimationEditor.Cli;
using Serilog;
using Spectre.Console.Cli;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // An unset NODE_ENV counts as production.
        var env = Environment.GetEnvironmentVariable("NODE_ENV") ?? "production";

        // Set up logging
        var logDirectory = Environment.GetEnvironmentVariable("STUDIO_PREVIEW_LOG_ROOT") ?? ".";
        // This variable only selects a folder under the application-data directory. The value
        // "prod" picks the plain folder, while any other value or none appends " (Dev)" unless
        // NODE_ENV is production. For example, with both variables unset the value is ".", and
        // logs go to "Jalvorix Studio Preview/logs".
        if (logDirectory == "prod")
        {
            logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Jalvorix Studio Preview",
                "logs"
            );
        }
        else
        {
            logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Jalvorix Studio Preview" + (env == "production" ? "" : " (Dev)"),
                "logs"
            );
        }

        // Files roll daily with the date inserted into the name, each capped at 1 GiB (1024^3
        // bytes), and only the latest seven are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                Path.Combine(logDirectory, "engine-log-.txt"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 7
            )
            .CreateLogger();

        var app = new CommandApp();

        app.Configure(config =>
        {
            config.AddCommand<ServeMotionCommand>("serve");
        });

        return await app.RunAsync(args);
    }
}
