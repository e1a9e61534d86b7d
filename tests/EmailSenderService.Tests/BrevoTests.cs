using System.Text.Json.Nodes;
using EmailSenderService.Helpers;
using EmailSenderService.Models;

namespace EmailSenderService.Tests;

public class BrevoTests : IAsyncLifetime
{
    private readonly ListLogger _logger = new();
    /// <summary>
    /// A new GUID per test instance, so Find matches only this test's mail in the outbox that every
    /// test shares.
    /// </summary>
    private readonly string _subject = "Relay " + Guid.NewGuid();

    public Task InitializeAsync() => StandIn.StartAsync();
    public Task DisposeAsync() => Task.CompletedTask;

    private EmailQueueItem Mail(string to) => new() {
        EmailId = 7, SenderName = "Line 3", RecipientsTO = to, RecipientsCC = "qa@plant.test",
        RecipientsBCC = "audit@plant.test", Subject = _subject, Body = "<p>Batch done</p>"
    };

    private Task<bool> Send(EmailQueueItem mail, string apiKey) =>
        EmailSenderHelper.SendViaBrevoAsync(mail, apiKey, "MES System", "mes@plant.test", _logger, StandIn.Url + "/");

    [Fact]
    public async Task Send_ThroughTheRelay_DeliversEachField()
    {
        Assert.True(await Send(Mail("ops@plant.test, lead@plant.test"), StandIn.ApiKey));

        var message = JsonNode.Parse(File.ReadAllText(StandIn.Find("api", _subject)!))!;
        // The sender name stored with the mail wins over the configured one.
        Assert.Equal("""{"name":"Line 3","email":"mes@plant.test"}""", message["sender"]!.ToJsonString());
        Assert.Equal("""[{"email":"ops@plant.test"},{"email":"lead@plant.test"}]""", message["to"]!.ToJsonString());
        Assert.Equal("""[{"email":"qa@plant.test"}]""", message["cc"]!.ToJsonString());
        Assert.Equal("""[{"email":"audit@plant.test"}]""", message["bcc"]!.ToJsonString());
        Assert.Equal("<p>Batch done</p>", (string?)message["htmlContent"]);
        Assert.Equal(_subject, (string?)message["subject"]);
    }

    [Fact]
    public async Task Send_Fails_WithoutValidTo_OrWithARefusedKey()
    {
        // The TO list holds only a comma and blanks, so no address survives and the helper returns
        // false before any request is made.
        Assert.False(await Send(Mail(" , "), StandIn.ApiKey));
        Assert.True(_logger.Has("Error: Email 7 has no valid TO recipients"));
        // Any request would have been refused and logged as a send error.
        Assert.False(_logger.Has("Error sending"));

        Assert.False(await Send(Mail("ops@plant.test"), "wrong-key"));
        Assert.True(_logger.Has("Error: Error sending email 7 via mail-relay"));
        Assert.Null(StandIn.Find("api", _subject));
    }
}
