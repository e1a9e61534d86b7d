// Stand-in for the Brevo C# SDK: the transactional e-mail and its parts, serialized as the API's
// JSON.
namespace sib_api_v3_sdk.Model;

/// <summary>
/// All seven constructor arguments are required here; the SDK's SendSmtpEmail makes them optional
/// and adds more, such as replyTo and attachment.
/// </summary>
public class SendSmtpEmail(SendSmtpEmailSender sender,
                           List<SendSmtpEmailTo> to,
                           List<SendSmtpEmailBcc>? bcc,
                           List<SendSmtpEmailCc>? cc,
                           string? htmlContent,
                           string? textContent,
                           string? subject)
{
    public SendSmtpEmailSender Sender { get; } = sender;
    public List<SendSmtpEmailTo> To { get; } = to;
    public List<SendSmtpEmailBcc>? Bcc { get; } = bcc;
    public List<SendSmtpEmailCc>? Cc { get; } = cc;
    public string? HtmlContent { get; } = htmlContent;
    public string? TextContent { get; } = textContent;
    public string? Subject { get; } = subject;
}

public class SendSmtpEmailSender(string name, string email)
{
    public string Name { get; } = name;
    public string Email { get; } = email;
}

public class SendSmtpEmailTo(string email)
{
    public string Email { get; } = email;
}

public class SendSmtpEmailCc(string email)
{
    public string Email { get; } = email;
}

public class SendSmtpEmailBcc(string email)
{
    public string Email { get; } = email;
}

public class CreateSmtpEmail
{
    public string? MessageId { get; set; }
}
