/*
 * Holds one queued e-mail as mapped by EmailSenderHelper.GetPendingMailsAsync; recipient fields
 * are comma-separated strings, and Retries is the count read from the store, which the worker
 * shows plus one.
 */
namespace EmailSenderService.Models;

public class EmailQueueItem
{
    public int EmailId { get; set; }
    public string SenderName { get; set; } = string.Empty;
    public string RecipientsTO { get; set; } = string.Empty;
    public string? RecipientsCC { get; set; }
    public string? RecipientsBCC { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTime SendTime { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? SentAt { get; set; }
    public int Retries { get; set; }
}
