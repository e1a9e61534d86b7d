using System.Diagnostics;
using MESF.Core.API.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EmailSenderService.Tests;

public class WorkerTests : IAsyncLifetime
{
    private readonly ListLogger _logger = new();

    public WorkerTests() => Queue.Clear();

    public Task InitializeAsync() => StandIn.StartAsync();
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Sets a one-second interval; a blank SMTP Host makes the worker use the relay, as the first
    /// test's channel lines show.
    /// </summary>
    private static Dictionary<string, string?> Settings() => new() {
        ["EmailSenderService:WorkerSettings:CheckIntervalSeconds"] = "1",
        ["EmailSenderService:SmtpSettings:Host"]                   = "",
        ["EmailSenderService:SmtpSettings:Port"]                   = StandIn.SmtpPort.ToString(),
        ["EmailSenderService:SmtpSettings:Username"]               = "",
        ["EmailSenderService:SmtpSettings:SenderEmail"]            = "mes@plant.test",
        ["EmailSenderService:SmtpSettings:UseStartTls"]            = "false",
        ["EmailSenderService:BrevoSettings:RelayUrl"]              = StandIn.Url,
        ["EmailSenderService:BrevoSettings:RelayApiKey"]           = StandIn.ApiKey,
        ["EmailSenderService:BrevoSettings:SenderEmail"]           = "mes@plant.test"
    };

    /// <summary>Runs the Worker with the services that Program.cs registers.</summary>
    private IHost Start(Dictionary<string, string?> settings)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(settings);
        // Only ListLogger stays, so every line the worker logs lands in _logger.
        builder.Logging.ClearProviders().AddProvider(_logger);
        builder.Services.AddScoped<ExecutionProcedureService>().AddHostedService<Worker>();

        var host = builder.Build();
        host.Start();

        return host;
    }

    /// <summary>
    /// Polls every 100 ms for up to 20 seconds, then asserts once more, so a timeout fails the test
    /// instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();

        while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(20))
            await Task.Delay(100);

        Assert.True(condition());
    }

    [Fact]
    public async Task Cycle_SendsAndRecordsEachDueMail_AndFollowsAChannelChange()
    {
        var relaySubject = "Worker relay " + Guid.NewGuid();
        var smtpSubject  = "Worker SMTP " + Guid.NewGuid();
        var relayed      = Queue.Add(relaySubject);
        using var host   = Start(Settings());

        await Until(() => Queue.Read(relayed).Sent);
        Assert.NotNull(StandIn.Find("api", relaySubject));

        // Setting a key on the host's configuration at run time switches later cycles to SMTP
        // without a restart.
        host.Services.GetRequiredService<IConfiguration>()["EmailSenderService:SmtpSettings:Host"] = "127.0.0.1";
        // The new mail is queued only after the switch is logged, so it cannot go out through the
        // relay.
        await Until(() => _logger.Has("SMTP 127.0.0.1"));
        var mailed = Queue.Add(smtpSubject);

        await Until(() => Queue.Read(mailed).Sent);
        Assert.NotNull(StandIn.Find("smtp", smtpSubject));
        await host.StopAsync();

        // Exactly two channel lines, though a cycle runs every second: the channel is logged only
        // when it changes.
        Assert.Equal([$"Information: Sending emails through mail-relay {StandIn.Url}",
                      $"Information: Sending emails through SMTP 127.0.0.1:{StandIn.SmtpPort}"],
                     _logger.Lines.Where(line => line.Contains("Sending emails through")));
    }

    [Theory]
    [InlineData("SMTP sender email is not configured", "SmtpSettings:Host=127.0.0.1", "SmtpSettings:SenderEmail=")]
    [InlineData("Mail relay API key (BrevoSettings:RelayApiKey) is not configured", "BrevoSettings:RelayApiKey=")]
    [InlineData("Sender email is not configured", "BrevoSettings:SenderEmail=")]
    public async Task Cycle_WithAConfigurationError_LogsIt_AndLeavesTheQueueUntouched(string error, params string[] changes)
    {
        var settings = Settings();

        // Each change is a key=value pair under EmailSenderService, and an empty right side sets
        // the key to an empty string; the first case switches to SMTP and then blanks its sender.
        foreach (var change in changes)
            settings["EmailSenderService:" + change.Split('=')[0]] = change.Split('=')[1];

        var queued     = Queue.Add("untouched");
        using var host = Start(settings);

        await Until(() => _logger.Has("Error: " + error));
        // Half a second more lets further cycles run, so a late send or retry would show up.
        await Task.Delay(500);
        await host.StopAsync();

        // Neither sent nor counted as a failed attempt.
        Assert.Equal((false, 0), Queue.Read(queued));
    }
}
