// Stand-in for the paid Rebex mail library (Rebex.Mail, Rebex.Mime.Headers): only the members Pop3Protocol
// reads, over a message parsed by MimeKit. Not Rebex's code.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using Rebex.Mime.Headers;

namespace Rebex.Mime.Headers
{
	public class MailAddress
	{
		internal MailAddress(MailboxAddress mailbox)
		{
			this.Address = mailbox.Address;
			this.DisplayName = mailbox.Name;
		}

		public string Address { get; private set; }
		public string DisplayName { get; private set; }
	}

	public class MessageId
	{
		public string Id { get; internal set; }
	}
}

namespace Rebex.Mail
{
	public enum MailPriority
	{
		Low,
		Normal,
		High
	}

	public class Attachment
	{
		private readonly byte[] content;

		internal Attachment(MimeEntity entity)
		{
			MemoryStream stream = new MemoryStream();
			MessagePart message = entity as MessagePart;
			if (message != null)
			{
				message.Message.WriteTo(stream);
				this.DisplayName = (entity.ContentDisposition?.FileName ?? message.Message.Subject + ".eml");
			}
			else
			{
				((MimePart)entity).Content.DecodeTo(stream);
				this.DisplayName = ((MimePart)entity).FileName;
			}
			this.content = stream.ToArray();
		}

		public string DisplayName { get; private set; }

		public Stream GetContentStream()
		{
			return new MemoryStream(this.content, false);
		}
	}

	public class MailMessage
	{
		private readonly MimeMessage message;

		internal MailMessage(MimeMessage message)
		{
			this.message = message;
		}

		public List<MailAddress> From
		{
			get { return this.message.From.Mailboxes.Select(m => new MailAddress(m)).ToList(); }
		}

		public List<MailAddress> To
		{
			get { return this.message.To.Mailboxes.Select(m => new MailAddress(m)).ToList(); }
		}

		public List<MailAddress> CC
		{
			get { return this.message.Cc.Mailboxes.Select(m => new MailAddress(m)).ToList(); }
		}

		public string Subject
		{
			get { return this.message.Subject; }
		}

		public bool HasBodyHtml
		{
			get { return this.message.HtmlBody != null; }
		}

		public string BodyHtml
		{
			get { return this.message.HtmlBody; }
		}

		public string BodyText
		{
			get { return this.message.TextBody; }
		}

		public MessageId MessageId
		{
			get { return new MessageId { Id = this.message.MessageId }; }
		}

		/// <summary>
		/// From the message's Importance header.
		/// </summary>
		public MailPriority Priority
		{
			get { return (MailPriority)(int)this.message.Importance; }
		}

		public List<Attachment> Attachments
		{
			get { return this.message.Attachments.Select(a => new Attachment(a)).ToList(); }
		}
	}
}
