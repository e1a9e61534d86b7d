/*
 * Tests the queue helpers against the real table, which the constructor empties before each test,
 * seeding rows through Queue.Add.
 */
using EmailSenderService.Helpers;
using MESF.Core.API.Services;
using Microsoft.Extensions.Configuration;

namespace EmailSenderService.Tests;

public class QueueTests
{
    private readonly ListLogger _logger = new();

    public QueueTests() => Queue.Clear();

    [Fact]
    public async Task Fetch_ReturnsDueUnsentMailsUnderTheLimit_WithTheirFields()
    {
        var due  = Queue.Add("due");
        var past = Queue.Add("past", sendOffsetHours: -1, retries: 2);
        Queue.Add("future", sendOffsetHours: 1);
        Queue.Add("sent", sent: true);
        Queue.Add("spent", retries: 3);

        // With a limit of 3, only due (NULL SendTime) and past (an hour ago, 2 retries) qualify:
        // future is not yet due, sent has SentAt, and spent has reached 3 retries.
        var mails = await EmailSenderHelper.GetPendingMailsAsync(Queue.Service(), 3, _logger);

        Assert.Equal([due, past], mails.Select(m => m.EmailId));
        var mail = mails[0];
        Assert.Equal(("Line 3", "ops@plant.test", "audit@plant.test", "due", "<p>Batch done</p>"),
                     (mail.SenderName, mail.RecipientsTO, mail.RecipientsBCC, mail.Subject, mail.Body));
        // A NULL CC comes back empty, a NULL SendTime as DateTime.MinValue.
        Assert.Equal("", mail.RecipientsCC);
        Assert.Equal(DateTime.MinValue, mail.SendTime);
        Assert.Null(mail.SentAt);
        Assert.Equal(2, mails[1].Retries);
    }

    [Fact]
    public async Task Record_MarksSentMails_AndCountsFailuresUntilMaxRetries()
    {
        var sent   = Queue.Add("sent");
        var failed = Queue.Add("failed");
        var service = Queue.Service();

        await EmailSenderHelper.UpdateEmailStatusAsync(service, sent, true, _logger);
        await EmailSenderHelper.UpdateEmailStatusAsync(service, failed, false, _logger);
        // One failure leaves failed at 1 retry, under the limit of 2, so it is still fetched,
        // while sent is not.
        Assert.Equal([failed], (await EmailSenderHelper.GetPendingMailsAsync(service, 2, _logger)).Select(m => m.EmailId));

        await EmailSenderHelper.UpdateEmailStatusAsync(service, failed, false, _logger);

        // The second failure brings Retries to 2, equal to the limit, so nothing is pending.
        Assert.Empty(await EmailSenderHelper.GetPendingMailsAsync(service, 2, _logger));
        // Success sets SentAt and leaves Retries at 0.
        Assert.Equal((true, 0), Queue.Read(sent));
        Assert.Equal((false, 2), Queue.Read(failed));
        // Neither a success nor a failure writes a log line.
        Assert.Empty(_logger.Lines);
    }

    [Fact]
    public async Task Fetch_WithTheDatabaseUnreachable_ReturnsEmptyAndLogsTheError()
    {
        // Port 1 on loopback has no database behind it, so the connection fails.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> {
            ["ConnectionStrings:MES"] = "Host=127.0.0.1;Port=1;Database=mes;Username=mes;Password=mes"
        }).Build();

        var mails = await EmailSenderHelper.GetPendingMailsAsync(new ExecutionProcedureService(settings), 5, _logger);

        Assert.Empty(mails);
        Assert.True(_logger.Has("Error: Error fetching pending emails"));
    }
}
