/*
 * Fetches queued e-mails through a stored-procedure service, sends each one either through the
 * Brevo transactional API (optionally pointed at a relay base URL) or through an SMTP server with
 * MailKit, and writes back whether it worked. A caller first gets the pending list, passes each
 * item to one of the two send methods, then hands the resulting flag to the status update. Both
 * send methods resolve the sender name the same way and split recipient strings on commas through
 * a shared splitter; only the SMTP path also checks each address's shape. Each public method wraps
 * its remote calls in a catch-all and reports trouble through its return value or the log.
 */
using EmailSenderService.Models;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MESF.Core.API.Models;
using MESF.Core.API.Services;
using Microsoft.Extensions.Logging;
using MimeKit;
using sib_api_v3_sdk.Api;
using sib_api_v3_sdk.Client;
using sib_api_v3_sdk.Model;
using System.IO;
using Parameter = MESF.Core.API.Models.Parameter;

namespace EmailSenderService.Helpers;

public static class EmailSenderHelper
{
    /// <summary>
    /// Applied to the MailKit client below; MailKit measures Timeout in milliseconds, so this is 30
    /// seconds per network operation.
    /// </summary>
    private const int SmtpTimeoutMilliseconds = 30000;
    /// <summary>
    /// Relative path, so the file lands under the process's current working directory;
    /// CreateSmtpClient creates the folder part before the logger opens it.
    /// </summary>
    private const string SmtpProtocolLogPath = "logs/smtp-protocol.log";

    /// <summary>
    /// Runs SYSTEM.GetPendingMails with MaxRetries and maps every non-null row of the first result
    /// table to an EmailQueueItem. Which rows count as pending, and how MaxRetries limits them, is
    /// decided by the procedure. Any exception, including a failed conversion in a single row,
    /// discards the whole batch and yields an empty list, which the worker treats as nothing to
    /// send.
    /// </summary>
    public static async Task<List<EmailQueueItem>> GetPendingMailsAsync(ExecutionProcedureService executionService,
                                                                        int maxRetries,
                                                                        ILogger logger)
    {
        var emails = new List<EmailQueueItem>();

        try
        {
            var request = new ExecuteRequest() {
                                                   Method     = "SYSTEM.GetPendingMails",
                                                   Parameters =
                                                   [
                                                       new Parameter {
                                                                         Name  = "MaxRetries",
                                                                         Value = maxRetries
                                                                     }
                                                   ]
                                               };

            // ExecuteWithoutUser is synchronous; Task.Run moves it onto a thread-pool thread so
            // the awaiting caller is not blocked while the procedure runs.
            var response = await Task.Run(() => executionService.ExecuteWithoutUser(request));

            // No tables, or an empty first table, falls through and returns the empty list.
            if (response.Tables.Count > 0 && response.Tables[0].Rows.Count > 0)
            {
                foreach (var row in response.Tables[0].Rows)
                {
                    if (row == null)
                        continue;

                    // Columns are read by name, so a missing column throws and lands in the catch
                    // below. Text columns fall back to empty strings except CC, BCC and CreatedBy,
                    // which may stay null; a DBNull SendTime becomes DateTime.MinValue and a
                    // DBNull SentAt stays null, while EmailId, CreatedAt and Retries have no null
                    // fallback.
                    emails.Add(new EmailQueueItem {
                                                      EmailId      = Convert.ToInt32(row["EmailId"]),
                                                      SenderName   = row["SenderName"]?.ToString() ?? string.Empty,
                                                      RecipientsTO = row["RecipientsTO"]?.ToString() ?? string.Empty,
                                                      RecipientsCC = row["RecipientsCC"]?.ToString(),
                                                      RecipientsBCC = row["RecipientsBCC"]?.ToString(),
                                                      Subject = row["Subject"]?.ToString() ?? string.Empty,
                                                      Body    = row["Body"]?.ToString() ?? string.Empty,
                                                      SendTime = row["SendTime"] != DBNull.Value
                                                                     ? Convert.ToDateTime(row["SendTime"])
                                                                     : DateTime.MinValue,
                                                      CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                                                      CreatedBy = row["CreatedBy"]?.ToString(),
                                                      SentAt = row["SentAt"] != DBNull.Value
                                                                   ? Convert.ToDateTime(row["SentAt"])
                                                                   : null,
                                                      Retries = Convert.ToInt32(row["Retries"])
                                                  });
                }
            }

            return emails;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error fetching pending emails");

            return [];
        }
    }

    /// <summary>
    /// Sends one e-mail through the Brevo transactional API and returns true once the API call
    /// completes without an exception; any exception is logged and turns into false. When relayUrl
    /// is given the same SDK is pointed at that base URL, and the error log names the channel as
    /// mail-relay instead of Brevo.
    /// </summary>
    public static async Task<bool> SendViaBrevoAsync(EmailQueueItem email,
                                                     string apiKey,
                                                     string senderName,
                                                     string senderEmail,
                                                     ILogger logger,
                                                     string? relayUrl = null)
    {
        try
        {
            // The key is stored under "api-key", the name the Brevo SDK uses for its
            // authentication header.
            var config = new Configuration { ApiKey = new Dictionary<string, string> { { "api-key", apiKey } } };

            if (!string.IsNullOrWhiteSpace(relayUrl))
                config.BasePath = relayUrl.TrimEnd('/');

            var apiInstance = new TransactionalEmailsApi(config);

            // The queued item's sender name wins over the configured one; the sender address
            // always comes from configuration.
            var sender         = new SendSmtpEmailSender(ResolveSenderName(email, senderName), senderEmail);

            // Recipients are only split and trimmed here, with no format check, unlike the SMTP
            // path; a TO string of only commas or spaces gives an empty list and stops the send.
            var toList         = ParseRecipients(email.RecipientsTO, e => new SendSmtpEmailTo(e));

            if (toList.Count == 0) {
                logger.LogError("Email {EmailId} has no valid TO recipients", email.EmailId);

                return false;
            }

            var ccList = !string.IsNullOrEmpty(email.RecipientsCC)
                             ? ParseRecipients(email.RecipientsCC, e => new SendSmtpEmailCc(e))
                             : null;

            var bccList = !string.IsNullOrEmpty(email.RecipientsBCC)
                              ? ParseRecipients(email.RecipientsBCC, e => new SendSmtpEmailBcc(e))
                              : null;

            // The constructor takes BCC before CC; empty lists are passed as null so the request
            // carries no empty CC or BCC arrays. The body goes in as the HTML content and no
            // plain-text content is sent.
            var sendSmtpEmail = new SendSmtpEmail(sender, toList, bccList?.Count > 0 ? bccList : null,
                                                  ccList?.Count > 0 ? ccList : null, email.Body, null, email.Subject);

            // The returned MessageId is only written to the debug log.
            var result = await apiInstance.SendTransacEmailAsync(sendSmtpEmail);

            logger.LogDebug("Email {EmailId} sent. Message ID: {MessageId}", email.EmailId, result.MessageId);

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending email {EmailId} via {Channel}", email.EmailId,
                            string.IsNullOrWhiteSpace(relayUrl) ? "Brevo" : "mail-relay");

            return false;
        }
    }

    /// <summary>
    /// Builds a MIME message and delivers it over a fresh SMTP connection per e-mail: connect,
    /// authenticate when a username is set, send, then disconnect. Returns false without connecting
    /// when host or sender address is missing or when no TO address survives validation; any
    /// exception after that point is logged and returns false.
    /// </summary>
    public static async Task<bool> SendViaSmtpAsync(EmailQueueItem email, SmtpSettings settings, ILogger logger)
    {
        var host        = settings.Host;
        var senderEmail = settings.SenderEmail;

        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(senderEmail)) {
            logger.LogError("SMTP host or sender email is not configured");

            return false;
        }

        try
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(ResolveSenderName(email, settings.SenderName ?? string.Empty),
                                                senderEmail));

            // AddAddresses returns the header's count, so 0 here means every TO entry was missing
            // or rejected, e.g. "bob, @x.com" adds nothing.
            if (AddAddresses(message.To, email.RecipientsTO, email.EmailId, "TO", logger) == 0) {
                logger.LogError("Email {EmailId} has no valid TO recipients", email.EmailId);

                return false;
            }

            // Invalid CC or BCC entries are logged and skipped but never stop the send.
            AddAddresses(message.Cc, email.RecipientsCC, email.EmailId, "CC", logger);
            AddAddresses(message.Bcc, email.RecipientsBCC, email.EmailId, "BCC", logger);

            message.Subject = email.Subject;
            // Only an HTML part is built, so the stored body is sent as HTML even when it is plain
            // text.
            message.Body    = new BodyBuilder { HtmlBody = email.Body }.ToMessageBody();

            // A new client per call; using disposes it, and with it the connection, on both the
            // success and the exception path.
            using var client = CreateSmtpClient(settings);
            client.Timeout = SmtpTimeoutMilliseconds;

            // StartTls makes MailKit require STARTTLS and fail if the server does not offer it;
            // Auto lets MailKit choose from the port, e.g. implicit TLS on 465 and STARTTLS when
            // available elsewhere.
            var securityOptions = settings.UseStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.Auto;

            // ResolvedPort falls back to 587 when Port is unset or not positive.
            await client.ConnectAsync(host, settings.ResolvedPort, securityOptions);

            if (!string.IsNullOrWhiteSpace(settings.Username))
                await client.AuthenticateAsync(settings.Username, settings.Password ?? string.Empty);

            await client.SendAsync(message);
            // Passing true sends QUIT so the session ends cleanly before the client is disposed.
            await client.DisconnectAsync(true);

            logger.LogDebug("Email {EmailId} sent via SMTP {Host}:{Port}", email.EmailId, host, settings.ResolvedPort);

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending email {EmailId} via SMTP", email.EmailId);

            return false;
        }
    }

    /// <summary>
    /// Runs SYSTEM.UpdateEmailStatus with the e-mail id and outcome; what that does to retries,
    /// SentAt or state is up to the procedure. Exceptions are logged and swallowed, so the caller
    /// never learns that the status write failed and moves on.
    /// </summary>
    public static async Task UpdateEmailStatusAsync(ExecutionProcedureService executionService,
                                                    int emailId,
                                                    bool isSuccess,
                                                    ILogger logger)
    {
        try
        {
            var request = new ExecuteRequest() {
                                                   Method     = "SYSTEM.UpdateEmailStatus",
                                                   Parameters =
                                                   [
                                                       new Parameter {
                                                                         Name  = "EmailId",
                                                                         Value = emailId
                                                                     },
                                                       new Parameter {
                                                                         Name  = "IsSuccess",
                                                                         Value = isSuccess
                                                                     }
                                                   ]
                                               };

            await Task.Run(() => executionService.ExecuteWithoutUser(request));
        }
        catch (Exception ex) {
            logger.LogError(ex, "Error updating email status for EmailId {EmailId}", emailId);
        }
    }

    /// <summary>The sender name stored with the queued e-mail wins over the configured default.</summary>
    private static string ResolveSenderName(EmailQueueItem email, string senderName)
    {
        // E.g. a queued name of "   " counts as blank, so the configured default is used.
        return string.IsNullOrWhiteSpace(email.SenderName) ? senderName : email.SenderName;
    }

    /// <summary>Splits a comma-separated recipient list into trimmed, non-empty addresses.</summary>
    private static List<string> SplitAddresses(string? recipients)
    {
        var addresses = new List<string>();

        // Null, empty or whitespace-only input returns the empty list.
        if (string.IsNullOrWhiteSpace(recipients))
            return addresses;

        foreach (var part in recipients.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var address = part.Trim();

            if (!string.IsNullOrEmpty(address))
                addresses.Add(address);
        }

        return addresses;
    }

    /// <summary>Splits the comma-separated recipient string into the block type the Brevo SDK expects.</summary>
    private static List<T> ParseRecipients<T>(string? recipients, Func<string, T> createRecipient)
    {
        // Input order and duplicates are kept; createRecipient wraps each string in the SDK's
        // recipient type.
        return SplitAddresses(recipients).Select(createRecipient).ToList();
    }

    /// <summary>Adds the routable addresses from a comma-separated string to a MailKit header list.</summary>
    private static int AddAddresses(InternetAddressList header,
                                    string? recipients,
                                    int emailId,
                                    string headerName,
                                    ILogger logger)
    {
        foreach (var part in SplitAddresses(recipients))
        {
            if (MailboxAddress.TryParse(part, out var parsed) && IsRoutableAddress(parsed.Address))
                header.Add(parsed);
            else
                logger.LogWarning("Email {EmailId} has an invalid {Header} address, skipped: {Address}", emailId,
                                  headerName, part);
        }

        // Counts every entry in the list, which equals the number added here because each header
        // starts empty on a new message.
        return header.Count;
    }

    /// <summary>Requires a non-empty local part and a non-empty domain around the last '@'.</summary>
    private static bool IsRoutableAddress(string address)
    {
        // Uses the last '@': "@x.com" fails (at is 0), "a@" fails (at is the final index), "a@x"
        // passes; no dot is required in the domain.
        var at = address.LastIndexOf('@');

        return at > 0 && at < address.Length - 1;
    }

    /// <summary>Creates the client, optionally recording the whole SMTP conversation for diagnostics.</summary>
    private static SmtpClient CreateSmtpClient(SmtpSettings settings)
    {
        // With logging off a plain client is returned and no directory is touched.
        if (!settings.EnableProtocolLog)
            return new SmtpClient();

        // "logs/smtp-protocol.log" gives "logs"; CreateDirectory does nothing when the folder
        // already exists.
        var directory = Path.GetDirectoryName(SmtpProtocolLogPath);

        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // RedactSecrets masks authentication credentials in the recorded conversation; every
        // client created here writes to the same file.
        return new SmtpClient(new ProtocolLogger(SmtpProtocolLogPath) {
                                                                          RedactSecrets = true
                                                                      });
    }
}
