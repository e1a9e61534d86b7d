using EmailSenderService.Helpers;
using EmailSenderService.Models;
using MimeKit;

namespace EmailSenderService.Tests;

public class SmtpTests : IAsyncLifetime
{
    private readonly ListLogger _logger = new();
    private readonly string _subject = "SMTP " + Guid.NewGuid();

    public Task InitializeAsync() => StandIn.StartAsync();
    public Task DisposeAsync() => Task.CompletedTask;

    private static SmtpSettings Settings() => new() {
        Host = "127.0.0.1", Port = StandIn.SmtpPort, SenderName = "MES System", SenderEmail = "mes@plant.test", UseStartTls = false
    };

    /// <summary>
    /// EmailId 1 and no SenderName, which the log checks and the From assertion rely on.
    /// </summary>
    private EmailQueueItem Mail(string to = "ops@plant.test") => new() { EmailId = 1, RecipientsTO = to, Subject = _subject, Body = "<p>Batch done</p>" };

    [Fact]
    public async Task Send_DeliversHtml_ToValidAddresses_WithBccOnlyInTheEnvelope()
    {
        // One invalid TO address is skipped with a warning, and the send still succeeds on the
        // valid one.
        var mail = Mail("ops@plant.test, not-an-address@");
        mail.RecipientsCC  = "qa@plant.test";
        mail.RecipientsBCC = "audit@plant.test";

        Assert.True(await EmailSenderHelper.SendViaSmtpAsync(mail, Settings(), _logger));

        var message = MimeMessage.Load(StandIn.Find("smtp", _subject)!);
        // The stored sender name is blank, so the configured one is used.
        Assert.Equal("\"MES System\" <mes@plant.test>", message.From.ToString());
        Assert.Equal("ops@plant.test", message.To.ToString());
        Assert.Equal("qa@plant.test", message.Cc.ToString());
        Assert.Empty(message.Bcc);
        Assert.Equal("ops@plant.test, qa@plant.test, audit@plant.test", message.Headers["X-Envelope-To"]);
        Assert.Equal("<p>Batch done</p>", message.HtmlBody);
        Assert.True(_logger.Has("Warning: Email 1 has an invalid TO address, skipped: not-an-address@"));
    }

    [Fact]
    public async Task Send_WithUsername_LogsIn_AndTheProtocolLogKeepsNoPassword()
    {
        var settings = Settings();
        settings.Username = StandIn.SmtpUsername;
        settings.Password = StandIn.SmtpPassword;
        settings.EnableProtocolLog = true;
        // The log path is relative to the working directory; deleting it keeps text from earlier
        // runs out of the search.
        if (File.Exists("logs/smtp-protocol.log"))
            File.Delete("logs/smtp-protocol.log");

        Assert.True(await EmailSenderHelper.SendViaSmtpAsync(Mail(), settings, _logger));

        settings.Password = "wrong";
        Assert.False(await EmailSenderHelper.SendViaSmtpAsync(Mail(), settings, _logger));

        var log = File.ReadAllText("logs/smtp-protocol.log");
        Assert.Contains("AUTH", log);
        Assert.Contains(_subject, log);
        Assert.DoesNotContain(StandIn.SmtpPassword, log);
        // Base64 of "\0user\0password" is the AUTH PLAIN payload, and Base64 of the password alone
        // is what AUTH LOGIN sends, so neither encoded form may appear either.
        Assert.DoesNotContain(Convert.ToBase64String("\0tester\0s3cret"u8.ToArray()), log);
        Assert.DoesNotContain(Convert.ToBase64String("s3cret"u8.ToArray()), log);
    }

    [Fact]
    public async Task Send_Fails_WithoutValidTo_WithStartTlsNotOffered_OrWithoutHostOrSender()
    {
        var startTls = Settings();
        startTls.UseStartTls = true;
        var noHost = Settings();
        noHost.Host = " ";
        var noSender = Settings();
        noSender.SenderEmail = "";

        Assert.False(await EmailSenderHelper.SendViaSmtpAsync(Mail("not-an-address@, @plant.test"), Settings(), _logger));
        Assert.True(_logger.Has("Error: Email 1 has no valid TO recipients"));
        Assert.False(await EmailSenderHelper.SendViaSmtpAsync(Mail(), startTls, _logger));
        Assert.False(await EmailSenderHelper.SendViaSmtpAsync(Mail(), noHost, _logger));
        Assert.False(await EmailSenderHelper.SendViaSmtpAsync(Mail(), noSender, _logger));
        // None of the four failing sends left a message.
        Assert.Null(StandIn.Find("smtp", _subject));
    }
}
