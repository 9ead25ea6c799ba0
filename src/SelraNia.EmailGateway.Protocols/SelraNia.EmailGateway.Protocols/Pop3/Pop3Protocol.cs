/*
 * Reads and deletes mail over POP3 with the Rebex client, converting Rebex messages into the
 * gateway's EmailMessage type. The connect override opens the shared pop3Client and logs in;
 * listing, reading, deleting and disconnecting then use that client. IDs handed out by List are
 * POP3 sequence numbers as strings, and Read and Drop parse them back to integers. Those numbers
 * are only meaningful within the same connected session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Rebex;
using Rebex.Net;
using Rebex.Mail;
using SelraNia.EmailGateway.Logic.Tools;
using SelraNia.EmailGateway.Logic.Email;

namespace SelraNia.EmailGateway.Protocols.Pop3
{
	#region Pop3Protocol

	public class Pop3Protocol : EmailProtocol
	{
		#region Private fields

		private Rebex.Net.Pop3 pop3Client;

		#endregion

		#region Private methods

		private List<RecipientInfo> GetToRecipients(MailMessage mailMessage)
		{
			List<RecipientInfo> toList = new List<RecipientInfo>();
			foreach (Rebex.Mime.Headers.MailAddress mailAddress in mailMessage.To)
			{
				toList.Add(new RecipientInfo(mailAddress.Address, mailAddress.DisplayName));
			}
			return toList;
		}

		private RecipientInfo[] GetCCRecipients(MailMessage mailMessage)
		{
			List<RecipientInfo> ccList = new List<RecipientInfo>();
			foreach (Rebex.Mime.Headers.MailAddress mailAddress in mailMessage.CC)
			{
				ccList.Add(new RecipientInfo(mailAddress.Address, mailAddress.DisplayName));
			}
			return ccList.ToArray();
		}

		/// <summary>
		/// Each attachment's stream is read into a buffer sized to its length and disposed before
		/// the next one. A failure logs the attachment name and rethrows, abandoning the whole
		/// list.
		/// </summary>
		private List<EmailAttachment> GetEmailAttachments(MailMessage mailMessage)
		{
			List<EmailAttachment> attachmentList = new List<EmailAttachment>();
			Stream stream = null;
			foreach (Attachment attachment in mailMessage.Attachments)
			{
				byte[] contentBytes = null;
				string displayName = string.Empty;
				try
				{
					displayName = attachment.DisplayName;
					stream = attachment.GetContentStream();
					contentBytes = new byte[stream.Length];
					stream.Read(contentBytes, 0, (int)stream.Length);
				}
				catch (Exception ex)
				{
					LogTool.Instance.Error(string.Format("Failed to get attachment: {0}", displayName), ex);
					throw;
				}
				finally
				{
					if (stream != null)
					{
						stream.Dispose();
					}
				}

				attachmentList.Add(new EmailAttachment(displayName, contentBytes));
			}
			return attachmentList;
		}

		/// <summary>
		/// Priorities other than Low, Normal and High fall back to Normal.
		/// </summary>
		private EmailImportance GetEmailImportance(MailMessage mailMessage)
		{
			EmailImportance importance = EmailImportance.Normal;

			switch (mailMessage.Priority)
			{
				case MailPriority.Low:
					importance = EmailImportance.Low; break;
				case MailPriority.Normal:
					importance = EmailImportance.Normal; break;
				case MailPriority.High:
					importance = EmailImportance.High; break;
				default:
					importance = EmailImportance.Normal;
					break;
			}

			return importance;
		}

		private TlsParameters GetSSLConnectionParameters()
		{
			// The configured address is the server name used for certificate checks, and all TLS
			// versions and cipher suites are offered.
			TlsParameters parameters = new TlsParameters();
			parameters.CommonName = address;
			parameters.CertificateVerifier = CertificateVerifier.Default;
			parameters.Version = TlsVersion.All;
			parameters.AllowedSuites = TlsCipherSuite.All;
			return parameters;
		}

		/// <summary>
		/// Encoding first keeps any markup in the text literal. CRLF is replaced before a lone CR
		/// or LF so it becomes one break, not two. Example: "a&lt;b", CRLF, "c" gives
		/// "&lt;body&gt;a&amp;lt;b&lt;br /&gt;c&lt;/body&gt;". Null or empty text is returned
		/// unchanged.
		/// </summary>
		private string PlainTextToHtml(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			var htmlText = new StringBuilder(System.Net.WebUtility.HtmlEncode(text));
			htmlText.Insert(0, "<body>");
			htmlText.Replace("\r\n", "<br />");
			htmlText.Replace("\r", "<br />");
			htmlText.Replace("\n", "<br />");
			htmlText.Append("</body>");
			return htmlText.ToString();
		}

		#endregion

		#region Public methods

		public void Pop3Connect()
		{
			// Defaults are port 110 and no TLS. With TLS the plain connection is upgraded
			// explicitly on the same port, and TLS failures log the exception data before
			// rethrowing.
			int port = ReadProperty<int>(PropertyNames.Port, 110);
			bool ssl = ReadProperty<bool>(PropertyNames.Ssl, false);

			pop3Client = new Rebex.Net.Pop3();
			if (ssl)
			{
				TlsParameters parameters = this.GetSSLConnectionParameters();
				try
				{
					pop3Client.Connect(address, port, parameters, Pop3Security.Explicit);
				}
				catch (TlsException ex)
				{
					LogTool.Instance.ErrorFormat("TLS exception occurred. Inner data: '{0}'.", ex.GetData(null));
					throw;
				}
			}
			else
			{
				pop3Client.Connect(address, port);
			}
			pop3Client.Login(username, password);
		}

		public List<EmailInfo> List()
		{
			var list = new List<EmailInfo>();
			// Full headers are requested so each entry carries its subject.
			var messages = pop3Client.GetMessageList(Pop3ListFields.FullHeaders);
			foreach (Pop3MessageInfo pop3Message in messages)
			{
				list.Add(new EmailInfo(pop3Message.SequenceNumber.ToString(), pop3Message.Subject));
			}

			return list;
		}

		public EmailMessage Read(IEmailInfo info)
		{
			MailMessage mailMessage = pop3Client.GetMailMessage(int.Parse(info.ID));

			// The first From address becomes the sender. The body is the HTML part when present,
			// otherwise the plain text converted by PlainTextToHtml. The MIME message ID becomes
			// the EmailMessage ID.
			var from = new RecipientInfo(mailMessage.From[0].Address, mailMessage.From[0].DisplayName);
			var to = GetToRecipients(mailMessage);
			var subject = mailMessage.Subject;
			var body = mailMessage.HasBodyHtml ? mailMessage.BodyHtml : this.PlainTextToHtml(mailMessage.BodyText);

			var message = new EmailMessage(mailMessage.MessageId.Id, from, to, subject, body);
			message.Importance = GetEmailImportance(mailMessage);
			message.AddRecipients(GetCCRecipients(mailMessage), true);
			message.AddAttachments(GetEmailAttachments(mailMessage));

			return message;
		}

		public void Drop(IEmailInfo info)
		{
			// Under POP3 a deleted message is only marked within the session; the server removes
			// it when the session ends normally.
			pop3Client.Delete(int.Parse(info.ID));
		}

		public void Pop3Disconnect()
		{
			pop3Client.Disconnect();
		}

		#endregion

		#region EmailProtocol overrides

		protected override void InternalConnect()
		{
			Pop3Connect();
		}

		protected override List<EmailInfo> InternalReadMessages()
		{
			return List();
		}

		protected override EmailMessage InternalReadMessage(IEmailInfo info)
		{
			return Read(info);
		}

		protected override void InternalDeleteMessage(IEmailInfo info)
		{
			Drop(info);
		}

		protected override bool InternalCreateFolder(string path)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		protected override bool InternalMoveMessage(IEmailInfo info, string path, out string location)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		protected override string InternalDumpMessage(IEmailInfo info)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		protected override void InternalDisconnect()
		{
			Pop3Disconnect();
		}
		
		#endregion
	}

	#endregion
}
