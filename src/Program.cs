/*
 * Builds the generic host: layers configuration files, environment variables and command-line
 * arguments, sets Serilog to write to the console, a daily rolling file and Grafana Loki, then
 * registers the scoped stored-procedure service and the Worker, and runs until shutdown, as a
 * Windows service when started by the service manager.
 */
using EmailSenderService;
using MESF.Core.API.Services;
using Serilog;
using Serilog.Debugging;
using Serilog.Sinks.Grafana.Loki;

class Program
{
    static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
        // Added after the base file in the Development environment, so any key it sets overrides
        // the same key in appsettings.json.
        if (builder.Environment.IsDevelopment())
            builder.Configuration.AddJsonFile("appsettings.Development.json", optional: true);
        // Added again after the files, so environment variables and the command line still
        // override them.
        builder.Configuration.AddEnvironmentVariables().AddCommandLine(args);

        var lokiUrl = builder.Configuration["Serilog:LokiUrl"] ?? "http://localhost:3100";

        var lokiLabels = new List<LokiLabel> { new() { Key = "app", Value = "email-sender-service" }, new() { Key = "machine_name", Value = Environment.MachineName } };

        var lokiLabelsSection = builder.Configuration.GetSection("Serilog:LokiLabels");
        // Each child key of Serilog:LokiLabels becomes one more label, added after the fixed app
        // and machine_name labels.
        foreach (var label in lokiLabelsSection.GetChildren())
            lokiLabels.Add(new LokiLabel { Key = label.Key, Value = label.Value! });

        // Debug and above is kept except for Microsoft sources, which need Warning; files roll
        // daily or at 1 GiB, keeping at most 31.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning).Enrich.FromLogContext().Enrich.WithProperty("Application", "EmailSenderService").Enrich.WithEnvironmentName().WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}").WriteTo.File(builder.Configuration["Serilog:LogPath"] ?? "logs/email-sender.txt", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, fileSizeLimitBytes: 1073741824L, rollOnFileSizeLimit: true, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}").WriteTo.GrafanaLoki(lokiUrl,
                                          lokiLabels,
                                          credentials: new LokiCredentials
                                          { Login = builder.Configuration["Serilog:LokiCredentials:Login"] ?? string.Empty, Password = builder.Configuration["Serilog:LokiCredentials:Password"] ?? string.Empty }).CreateLogger();

        // Serilog's internal diagnostics, such as sink failures while pushing to Loki, are
        // discarded.
        SelfLog.Enable(_ => { });

        builder.Services
               .AddScoped<ExecutionProcedureService>()
               .AddSerilog()
               .AddHostedService<Worker>();

        // Takes effect only when the process runs as a Windows service; otherwise the host runs as
        // a console app.
        builder.Services.AddWindowsService(options => { options.ServiceName = "EmailSenderService"; });

        IHost host = builder.Build();
        host.Run();
    }
}
