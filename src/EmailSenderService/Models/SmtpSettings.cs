namespace EmailSenderService.Models;

/// <summary>
/// SMTP relay configuration, read from EmailSenderService:SmtpSettings.
/// When a relay host is set, SMTP is used instead of the Brevo API.
/// </summary>
public class SmtpSettings
{
    public const int DefaultPort = 587;

    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SenderName { get; set; }
    public string? SenderEmail { get; set; }
    /// <summary>
    /// True demands STARTTLS. False uses MailKit's Auto mode, which picks the security based on the
    /// port.
    /// </summary>
    public bool UseStartTls { get; set; } = true;
    public bool EnableProtocolLog { get; set; }

    /// <summary>SMTP is usable once a relay host has been configured.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host);

    /// <summary>
    /// A null, zero or negative Port falls back to 587. For example, 0 gives 587 and 2525 gives
    /// 2525.
    /// </summary>
    public int ResolvedPort => Port is { } port and > 0 ? port : DefaultPort;
}
