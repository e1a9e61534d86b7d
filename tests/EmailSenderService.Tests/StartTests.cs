/*
 * Starts the built service as a separate dotnet process in a temporary folder that holds its
 * settings files, reads its console until the channel line appears, then kills it and checks the
 * start-up lines and the log file.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace EmailSenderService.Tests;

public class StartTests
{
    /// <summary>
    /// The service's path comes from an AssemblyMetadata attribute keyed ServicePath; Single throws
    /// when it is missing or repeated.
    /// </summary>
    private static readonly string ServicePath = typeof(StartTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                                                   .Single(a => a.Key == "ServicePath").Value!;

    [Fact]
    public async Task Start_ReadsItsSettingsFilesThenTheEnvironment_AndLogsVersionIntervalAndChannel_ToConsoleAndFile()
    {
        // The service reads the shared queue table, so the table starts empty.
        Queue.Clear();
        var folder = Directory.CreateTempSubdirectory("service").FullName;
        // In the $$ raw string only double braces interpolate; the base file sets 30 seconds and
        // points LokiUrl at a port where nothing listens.
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), $$"""
            {
              "ConnectionStrings": { "MES": "{{Queue.Settings.GetConnectionString("MES")}}" },
              "EmailSenderService": {
                "WorkerSettings": { "CheckIntervalSeconds": 30 },
                "BrevoSettings": { "SenderEmail": "mes@plant.test", "RelayUrl": "{{StandIn.Url}}", "RelayApiKey": "{{StandIn.ApiKey}}" }
              },
              "Serilog": { "LogPath": "logs/service-.txt", "LokiUrl": "http://127.0.0.1:1" }
            }
            """);
        File.WriteAllText(Path.Combine(folder, "appsettings.Development.json"),
                          """{ "EmailSenderService": { "WorkerSettings": { "CheckIntervalSeconds": 7 } }, "Serilog": { "LogPath": "logs/development-.txt" } }""");

        var start = new ProcessStartInfo("dotnet", [ServicePath]) {
            WorkingDirectory = folder, RedirectStandardOutput = true
        };
        // The environment wins over the settings files, and the Development file applies only in Development.
        start.Environment["EmailSenderService__WorkerSettings__CheckIntervalSeconds"] = "99";

        var lines = new List<string>();
        using (var process = Process.Start(start)!)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

            // Stops at the channel line, at the end of the output, or after 60 seconds, when
            // ReadLineAsync throws.
            while (!lines.Any(line => line.Contains("Sending emails through"))
                   && await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                lines.Add(line);

            // Kill(true) ends the child's whole process tree.
            process.Kill(true);
        }

        Assert.Contains(lines, line => line.Contains("INF] EmailSenderService v1.0.0") && line.EndsWith(" starting..."));
        Assert.Contains(lines, line => line.EndsWith("INF] EmailSenderService started. Check interval: 99 seconds"));
        Assert.Contains(lines, line => line.EndsWith($"INF] Sending emails through mail-relay {StandIn.Url}"));
        // Exactly one service-* file proves the base LogPath was used and the Development one was
        // not.
        var logFile = Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs"), "service-*.txt"));
        Assert.Contains("Check interval: 99 seconds", File.ReadAllText(logFile));
    }
}
