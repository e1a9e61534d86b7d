/*
 * Runs as a hosted background loop that, every CheckIntervalSeconds, rereads its settings, picks a
 * delivery channel, fetches pending e-mails and sends them one at a time. SMTP wins whenever
 * SmtpSettings has a host; otherwise Brevo is used, through RelayUrl with RelayApiKey when a relay
 * URL is set, or directly with ApiKey. Missing settings for the chosen channel skip the cycle and
 * wait. Each cycle creates its own DI scope for the stored-procedure service, and every send is
 * followed by a status update carrying the outcome.
 */
using System.Reflection;
using EmailSenderService.Helpers;
using EmailSenderService.Models;
using MESF.Core.API.Services;

namespace EmailSenderService;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Last channel description logged; it starts null, so the first cycle always logs.
    /// </summary>
    private string? _loggedChannel;

    public Worker(ILogger<Worker> logger, IServiceScopeFactory scopeFactory, IConfiguration configuration)
    {
        _logger       = logger;
        _scopeFactory = scopeFactory;
        _configuration = configuration;

        // Falls back to "Unknown" when the assembly has no informational version attribute.
        var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                              ?.InformationalVersion ?? "Unknown";

        logger.LogInformation("EmailSenderService v" + version + " starting...");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Read once before the loop, so a new interval needs a restart, while the settings below
        // are read again on every cycle.
        var checkIntervalSeconds = _configuration.GetValue<int>("EmailSenderService:WorkerSettings:CheckIntervalSeconds", 30);

        _logger.LogInformation("EmailSenderService started. Check interval: {Interval} seconds", checkIntervalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var maxRetries     = _configuration.GetValue<int>("EmailSenderService:WorkerSettings:MaxRetries", 5);
                // A missing section gives a default SmtpSettings whose IsConfigured is false, so
                // Brevo is selected.
                var smtpSettings = _configuration.GetSection("EmailSenderService:SmtpSettings").Get<SmtpSettings>() ?? new SmtpSettings();
                var relayUrl = _configuration["EmailSenderService:BrevoSettings:RelayUrl"];
                var useRelay = !string.IsNullOrWhiteSpace(relayUrl);

                // The relay has its own key; with RelayUrl set, ApiKey is ignored even if present.
                var brevoApiKey = useRelay
                                      ? _configuration["EmailSenderService:BrevoSettings:RelayApiKey"]
                                      : _configuration["EmailSenderService:BrevoSettings:ApiKey"];

                var senderName  = _configuration["EmailSenderService:BrevoSettings:SenderName"] ?? "MES System";
                var senderEmail = _configuration["EmailSenderService:BrevoSettings:SenderEmail"];

                var useSmtp = smtpSettings.IsConfigured;

                // Called every cycle, including ones that then skip for missing settings, but
                // writes only when the channel changes.
                LogActiveChannel(useSmtp, smtpSettings, useRelay ? relayUrl : null);

                if (useSmtp)
                {
                    // Repeats the check in SendViaSmtpAsync so the whole cycle is skipped instead
                    // of failing each e-mail.
                    if (string.IsNullOrWhiteSpace(smtpSettings.SenderEmail))
                    {
                        _logger.LogError("SMTP sender email is not configured");

                        await Task.Delay(TimeSpan.FromSeconds(checkIntervalSeconds), stoppingToken);

                        continue;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(brevoApiKey))
                    {
                        _logger.LogError(useRelay
                                             ? "Mail relay API key (BrevoSettings:RelayApiKey) is not configured"
                                             : "Brevo API key is not configured");

                        await Task.Delay(TimeSpan.FromSeconds(checkIntervalSeconds), stoppingToken);

                        continue;
                    }

                    if (string.IsNullOrEmpty(senderEmail))
                    {
                        _logger.LogError("Sender email is not configured");

                        await Task.Delay(TimeSpan.FromSeconds(checkIntervalSeconds), stoppingToken);

                        continue;
                    }
                }

                // Disposed at the end of each cycle, including on the continue below; a scope is
                // needed because ExecutionProcedureService is registered as scoped while the
                // worker lives as long as the host.
                using var scope         = _scopeFactory.CreateScope();
                var executionService    = scope.ServiceProvider.GetRequiredService<ExecutionProcedureService>();

                var pendingEmails = await EmailSenderHelper.GetPendingMailsAsync(executionService, maxRetries, _logger);

                if (pendingEmails.Count == 0) {
                    _logger.LogDebug("No pending emails to process");

                    await Task.Delay(TimeSpan.FromSeconds(checkIntervalSeconds), stoppingToken);

                    continue;
                }

                _logger.LogInformation("Processing {Count} pending emails", pendingEmails.Count);

                // E-mails go out one after another; a failure of one is recorded and the loop
                // moves on to the next.
                foreach (var email in pendingEmails)
                {
                    try
                    {
                        var isSuccess = useSmtp
                                            ? await EmailSenderHelper.SendViaSmtpAsync(email, smtpSettings, _logger)
                                            : await EmailSenderHelper.SendViaBrevoAsync(email, brevoApiKey ?? string.Empty,
                                                                                        senderName, senderEmail ?? string.Empty,
                                                                                        _logger,
                                                                                        useRelay ? relayUrl : null);
                        // Runs for failures too, so the store sees every attempt; the helper
                        // swallows its own errors.
                        await EmailSenderHelper.UpdateEmailStatusAsync(executionService, email.EmailId, isSuccess,
                                                                       _logger);

                        // The retry figure is the fetched Retries plus one, e.g. Retries 2 with
                        // MaxRetries 5 logs "3/5".
                        if (isSuccess)
                            _logger.LogInformation("Email {EmailId} sent successfully to {Recipients}", email.EmailId,
                                                   email.RecipientsTO);
                        else
                            _logger.LogWarning("Email {EmailId} failed to send (Retry {Retry}/{MaxRetries})",
                                               email.EmailId, email.Retries + 1, maxRetries);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing email {EmailId}", email.EmailId);
                        // The send and status helpers catch their own exceptions, so this is a
                        // last guard; it still marks the e-mail as failed.
                        await EmailSenderHelper.UpdateEmailStatusAsync(executionService, email.EmailId, false, _logger);
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(checkIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException) {
                // Task.Delay throws when stoppingToken fires during a wait inside the try, which
                // ends the loop.
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the cycle is tried again after the usual interval.
                _logger.LogError(ex, "Error in EmailSenderService worker loop");
                await Task.Delay(TimeSpan.FromSeconds(checkIntervalSeconds), stoppingToken);
            }
        }

        _logger.LogInformation("EmailSenderService stopped");
    }

    /// <summary>Logs the channel used once, and again only when it changes.</summary>
    private void LogActiveChannel(bool useSmtp, SmtpSettings smtpSettings, string? relayUrl)
    {
        // E.g. host "smtp.local" with no Port gives "SMTP smtp.local:587"; a relay gives
        // "mail-relay " followed by its URL.
        var channel = useSmtp
                          ? $"SMTP {smtpSettings.Host}:{smtpSettings.ResolvedPort}"
                          : relayUrl != null ? $"mail-relay {relayUrl}" : "Brevo API";

        if (channel == _loggedChannel)
            return;

        _loggedChannel = channel;
        _logger.LogInformation("Sending emails through {Channel}", channel);
    }
}
