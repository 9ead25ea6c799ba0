/*
 * Mutable message model: Uid, From, Body and Importance can be set, while the subject is fixed at
 * construction. The To, CC and attachment lists are created once and only grow, through the Add
 * methods or the returned lists themselves. The constructor files the given recipients under To
 * and sets importance to Normal.
 */
using System.Collections.Generic;

namespace SelraNia.EmailGateway.Logic.Email
{
  /// <summary>
  /// A message read from a mailbox.
  /// </summary>
  public class EmailMessage
  {
    private readonly List<RecipientInfo> to = new List<RecipientInfo>();
    private readonly List<RecipientInfo> cc = new List<RecipientInfo>();
    private readonly List<EmailAttachment> attachments = new List<EmailAttachment>();
    private readonly string subject;

    public EmailMessage(string uid, RecipientInfo from, List<RecipientInfo> to, string subject, string body)
    {
      this.Uid = uid;
      this.From = from;
      this.subject = subject;
      this.Body = body;
      this.Importance = EmailImportance.Normal;
      // A null list leaves To empty because AddRecipients skips null; otherwise the items are
      // copied in, so later changes to the caller's list do not show here.
      this.AddRecipients(to, false);
    }

    /// <summary>
    /// Creates an empty message with the subject of the listed one.
    /// </summary>
    public static EmailMessage FromInfo(IEmailInfo info)
    {
      // Uid, From and Body stay null and To stays empty until the caller sets them.
      return new EmailMessage(null, null, null, info.Subject, null);
    }

    public string Uid { get; set; }

    public RecipientInfo From { get; set; }

    public string Body { get; set; }

    public EmailImportance Importance { get; set; }

    public string Subject
    {
      get { return this.subject; }
    }

    public List<RecipientInfo> To
    {
      get { return this.to; }
    }

    public List<RecipientInfo> CC
    {
      get { return this.cc; }
    }

    public List<EmailAttachment> Attachments
    {
      get { return this.attachments; }
    }

    public void AddRecipient(RecipientInfo recipient, bool cc)
    {
      (cc ? this.cc : this.to).Add(recipient);
    }

    public void AddRecipients(IEnumerable<RecipientInfo> recipients, bool cc)
    {
      if (recipients != null)
      {
        (cc ? this.cc : this.to).AddRange(recipients);
      }
    }

    public void AddAttachment(EmailAttachment attachment)
    {
      this.attachments.Add(attachment);
    }

    public void AddAttachments(IEnumerable<EmailAttachment> attachments)
    {
      // Unlike AddRecipients, a null sequence here throws ArgumentNullException from AddRange.
      this.attachments.AddRange(attachments);
    }
  }
}
