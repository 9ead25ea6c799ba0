/*
 * Connects to Exchange through the EWS managed API and maps Inbox items onto the gateway's email
 * types. InternalConnect must run first. It builds _service with optional tracing, credentials and
 * an endpoint URL, and every other override then works through _service. Listing pages through the
 * Inbox by receive time and yields ID and subject pairs, which reading, deleting, moving and
 * header dumps then bind to. The discovered URL is cached per instance and survives disconnects,
 * so reconnecting with the same email skips autodiscovery.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using SelraNia.EmailGateway.Logic.Tools;
using SelraNia.EmailGateway.Logic.Email;
using EmailMessage = SelraNia.EmailGateway.Logic.Email.EmailMessage;

namespace SelraNia.EmailGateway.Protocols.Ews
{
	#region EwsProtocol

	public class EwsProtocol : EmailProtocol
	{
		/// <summary>
		/// Items fetched per FindItems call; InternalReadMessages keeps requesting pages of this
		/// size until the server reports no more.
		/// </summary>
		private const int PAGE_SIZE = 100;
		private const WellKnownFolderName WORKING_FOLDER = WellKnownFolderName.Inbox;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly object _locker = new object();
		private ExchangeService _service = null;
		private ITraceListener _listener = null;
		/// <summary>
		/// _discoverEmail and _discoverUrl cache the last autodiscovery result; InternalConnect
		/// reuses the URL while the email value stays the same.
		/// </summary>
		private string _discoverEmail = null;
		private Uri _discoverUrl = null;
		private const string autoDiscoverUrl = "https://autodiscover-s.outlook.com/autodiscover/autodiscover.xml";

		/// <summary>
		/// Runs once when the type is first used and replaces the process-wide ServicePointManager
		/// callback, so every connection that consults it accepts a certificate only when there are
		/// no policy errors.
		/// </summary>
		static EwsProtocol()
		{
			ServicePointManager.ServerCertificateValidationCallback = delegate (object sender,
				X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
			{
				// Return true if the server certificate is ok
				return errors == SslPolicyErrors.None;
			};
		}

		/// <summary>
		/// Autodiscover may redirect only to the one fixed URL, compared case-insensitively;
		/// returning false makes the library refuse any other redirect.
		/// </summary>
		private bool RedirectionUrlValidationCallback(string redirectionUrl)
		{
			LogTool.Instance.InfoFormat("Auto discover redirection URL: '{0}'.", redirectionUrl);
			return string.Compare(redirectionUrl, autoDiscoverUrl, true) == 0;
		}

		private int ReadExchangeVersion()
		{
			int version;
			// A missing or non-numeric value leaves version at 0, which InternalConnect rejects as
			// unsupported.
			int.TryParse(properties[PropertyNames.Mse], out version);
			return version;
		}

		private TraceFlags ReadTraceFlags()
		{
			// Example: "EwsRequest, EwsResponse" splits into two names, which are trimmed and
			// OR-ed together. An empty setting yields 0, and an unknown name makes Enum.Parse
			// throw.
			string[] flagNames = ReadProperty<string>(PropertyNames.EwsTraceFlags, string.Empty)
				.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			TraceFlags traceFlags = 0;
			foreach (string flagName in flagNames)
			{
				traceFlags |= (TraceFlags)Enum.Parse(typeof(TraceFlags), flagName.Trim());
			}
			return traceFlags;
		}

		private ITraceListener CreateTraceListener()
		{
			// Created once per instance and reused across reconnects. An empty path sends trace
			// files to the application base directory; otherwise environment variables in the path
			// are expanded.
			if (_listener == null)
			{
				lock (_locker)
				{
					if (_listener == null)
					{
						string path = ReadProperty<string>(PropertyNames.EwsTracePath, string.Empty);
						_listener = new EwsTraceListener(string.IsNullOrEmpty(path) ?
							AppDomain.CurrentDomain.BaseDirectory : Environment.ExpandEnvironmentVariables(path));
					}
				}
			}
			return _listener;
		}

		private WebCredentials CreateCredentials()
		{
			WebCredentials credentials;
			if (username.Contains("\\"))
			{
				string[] parameters = username.Split('\\');
				credentials = new WebCredentials(parameters[1], password, parameters[0]);
			}
			else
			{
				credentials = new WebCredentials(username, password);
			}
			return credentials;
		}

		/// <summary>
		/// Only 2007 and 2010 map to API versions; InternalConnect filters to the same two values
		/// before calling this.
		/// </summary>
		private ExchangeVersion ConvertExchangeVersion(int version)
		{
			switch (version)
			{
				case 2007: return ExchangeVersion.Exchange2007_SP1;
				case 2010: return ExchangeVersion.Exchange2010;
				default: throw new NotImplementedException(string.Format("Exchange version {0} isn't implemented.", version));
			}
		}

		/// <summary>
		/// Any importance beyond Low, Normal and High throws rather than defaulting.
		/// </summary>
		private EmailImportance ConvertImportance(Microsoft.Exchange.WebServices.Data.Importance importance)
		{
			switch (importance)
			{
				case Microsoft.Exchange.WebServices.Data.Importance.Low: return EmailImportance.Low;
				case Microsoft.Exchange.WebServices.Data.Importance.Normal: return EmailImportance.Normal;
				case Microsoft.Exchange.WebServices.Data.Importance.High: return EmailImportance.High;
				default: throw new NotImplementedException(string.Format("Email importance '{0}' isn't implemented.", importance));
			}
		}

		protected override void InternalConnect()
		{
			int version = ReadExchangeVersion();
			switch (version)
			{
				// The default case is listed first but runs only for values other than 2007 and
				// 2010.
				default: throw new NotSupportedException(string.Format("Microsoft Exchange {0} isn't supported.", version));
				case 2007:
				case 2010:
					{
						LogTool.Instance.DebugFormat("EWS internal connect to {0} \r\n", address);
						_service = new ExchangeService(ConvertExchangeVersion(version));

						bool traceEnabled = IsPropertyTrue(PropertyNames.EwsTraceEnabled);
						TraceFlags traceFlags = ReadTraceFlags();
						LogTool.Instance.DebugFormat("EWS traceEnabled {0}, traceFlags: {1}", (traceEnabled ? "true" : "false"), (traceFlags != 0 ? "true" : "false"));

						// Tracing turns on only when the enable flag is set and at least one flag
						// was parsed; either one alone leaves it off.
						if (traceEnabled && traceFlags != 0)
						{
							_service.TraceEnabled = true;
							_service.TraceFlags = traceFlags;
							_service.TraceListener = CreateTraceListener();
						}

						LogTool.Instance.DebugFormat("EWS creating Credentials");
						_service.Credentials = CreateCredentials();

						// Autodiscovery runs when nothing is cached or the email setting changed.
						// On failure the configured address is used. Whichever URL results is
						// cached, so a failed discovery is not retried until the email changes.
						if (_discoverUrl == null || !email.Equals(_discoverEmail))
						{
							_discoverEmail = email;
							try
							{
								LogTool.Instance.DebugFormat("EWS autoDiscover is true, email: {0}", email);
								_service.AutodiscoverUrl(email, RedirectionUrlValidationCallback);
							}
							catch (Exception ex)
							{
								LogTool.Instance.Warn(string.Format("Auto discover for '{0}' failed. Using '{1}'.", email, address), ex);
								_service.Url = new Uri(address);
							}
							_discoverUrl = _service.Url;
						}
						else
						{
							LogTool.Instance.DebugFormat("EWS autoDiscover is false, email: {0}", email);
							_service.Url = _discoverUrl;
						}
					}
					break;
			}
		}

		protected override List<EmailInfo> InternalReadMessages()
		{
			List<EmailInfo> list = new List<EmailInfo>();
			// Only the ID and subject are requested, oldest received first, so the list keeps
			// arrival order across pages.
			ItemView view = new ItemView(PAGE_SIZE);
			view.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject);
			view.OrderBy.Add(ItemSchema.DateTimeReceived, SortDirection.Ascending);
			try
			{
				FindItemsResults<Item> findResults;
				do
				{
					findResults = _service.FindItems(WORKING_FOLDER, view);
					foreach (Item item in findResults.Items)
					{
						string subject = item.Subject;
						// A truncated encoded subject is recovered from the raw Subject header, at
						// the cost of one extra request per such item. If the header is missing,
						// the truncated text is kept.
						if (EwsTools.IsSubjectTruncated(subject))
						{
							// As a workaround, EWS truncates a long subject if necessary in response.
							// Full subject if it is a MIME-encoded string can be got by this following method.
							_service.LoadPropertiesForItems(new Item[] { item }, new PropertySet(ItemSchema.InternetMessageHeaders));
							InternetMessageHeader subjectHeader = item.InternetMessageHeaders.Find("Subject");
							if (subjectHeader != null)
							{
								subject = EwsTools.DecodeSubject(subjectHeader.Value);
							}
						}

						// A null subject becomes empty, so EmailInfo always receives a string.
						EmailInfo info = new EmailInfo(item.Id.UniqueId, subject ?? string.Empty);

						list.Add(info);
					}

					// NextPageOffset moves the view to the next page; the loop ends once
					// MoreAvailable is false.
					if (findResults.NextPageOffset.HasValue)
					{
						view.Offset = findResults.NextPageOffset.Value;
					}
				}
				while (findResults.MoreAvailable);
			}
			catch (ServiceResponseException ex)
			{
				// Logs the EWS error code, then rethrows unchanged so callers see the original
				// exception.
				LogTool.Instance.DebugFormat("ServiceResponseException.ErrorCode = '{0}'.", ex.ErrorCode);
				throw;
			}
			return list;
		}

		protected override EmailMessage InternalReadMessage(IEmailInfo info)
		{
			EmailMessage message = EmailMessage.FromInfo(info);
			try
			{
				// Bind fetches the message with the library's default property set, and the Uid is
				// set to the EWS item ID.
				Microsoft.Exchange.WebServices.Data.EmailMessage mail = Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(_service, new ItemId(info.ID));
				message.Uid = info.ID;
				message.From = mail.Sender == null ? null : new RecipientInfo(mail.Sender.Address, mail.Sender.Name);

				// To recipients are added with false and Cc recipients with true, the flag that
				// marks CC.
				foreach (EmailAddress recipient in mail.ToRecipients)
				{
					message.AddRecipient(new RecipientInfo(recipient.Address, recipient.Name), false);
				}
				foreach (EmailAddress recipient in mail.CcRecipients)
				{
					message.AddRecipient(new RecipientInfo(recipient.Address, recipient.Name), true);
				}
				message.Body = mail.Body;
				message.Importance = ConvertImportance(mail.Importance);
				foreach (Attachment attachment in mail.Attachments)
				{
					// File attachments need Load to fetch their bytes. Item attachments, such as
					// attached messages, are loaded with their MIME content and stored as Name
					// plus ".eml". Any other attachment kind fails both casts and is skipped.
					if (attachment is FileAttachment)
					{
						FileAttachment fileAttachment = attachment as FileAttachment;
						if (fileAttachment != null)
						{
							fileAttachment.Load();
							message.AddAttachment(new EmailAttachment(fileAttachment.Name, fileAttachment.Content));
						}
					}
					else
					{
						ItemAttachment itemAttachment = attachment as ItemAttachment;
						if (itemAttachment != null)
						{
							itemAttachment.Load(new PropertySet(
								BasePropertySet.IdOnly,
								ItemSchema.Subject,
								ItemSchema.DateTimeReceived,
								ItemSchema.DisplayTo,
								EmailMessageSchema.From,
								EmailMessageSchema.Sender,
								ItemSchema.HasAttachments,
								ItemSchema.MimeContent,
								ItemSchema.Body,
								EmailMessageSchema.Sender,
								ItemSchema.Body)
							{
								RequestedBodyType = BodyType.Text //MessageBody requires that the body property be a body type of 'Text'.
							});
							message.AddAttachment(new EmailAttachment(itemAttachment.Name + ".eml", itemAttachment.Item.MimeContent.Content));
						}
					}
				}
			}
			catch (ServiceResponseException ex)
			{
				LogTool.Instance.DebugFormat("ServiceResponseException.ErrorCode = '{0}'.", ex.ErrorCode);
				throw;
			}
			return message;
		}

		protected override void InternalDeleteMessage(IEmailInfo info)
		{
			// HardDelete removes the item permanently instead of moving it to Deleted Items.
			_service.DeleteItems(new ItemId[] { new ItemId(info.ID) }, DeleteMode.HardDelete, null, null);
		}

		protected override bool InternalCreateFolder(string path)
		{
			// Creates a folder named path directly under Inbox. An existing folder of that name
			// counts as success, so repeated calls return true.
			Folder folder = new Folder(_service);
			folder.DisplayName = path;
			try
			{
				folder.Save(WellKnownFolderName.Inbox);
			}
			catch (ServiceResponseException ex)
			{
				if (ex.ErrorCode != ServiceError.ErrorFolderExists)
				{
					throw;
				}
			}
			return true;
		}

		protected override bool InternalMoveMessage(IEmailInfo info, string path, out string location)
		{
			// Searches Inbox's subfolders for an exact display-name match and takes the first one;
			// finding none throws. location joins the two display names, for example
			// "Inbox\Archive".
			Folder inbox = Folder.Bind(_service, WellKnownFolderName.Inbox);
			FolderView view = new FolderView(1);
			view.PropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName);
			SearchFilter filter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, path);
			FindFoldersResults results = inbox.FindFolders(filter, view);
			if (results.TotalCount == 0)
			{
				throw new Exception(string.Format("Folder '{0}' not found.", path));
			}
			Folder folder = results.Folders[0];
			_service.MoveItems(new ItemId[] { new ItemId(info.ID) }, folder.Id);
			location = string.Format(@"{0}\{1}", inbox.DisplayName, folder.DisplayName);
			return true;
		}

		protected override string InternalDumpMessage(IEmailInfo info)
		{
			// Only internet headers are fetched. Each header is written as its name and a colon on
			// one line and its value on the next; null means the item has no headers.
			Item item = Item.Bind(_service, new ItemId(info.ID), new PropertySet(ItemSchema.InternetMessageHeaders));
			if (item.InternetMessageHeaders == null ||
				item.InternetMessageHeaders.Count == 0)
			{
				return null;
			}
			StringBuilder sb = new StringBuilder();
			foreach (InternetMessageHeader header in item.InternetMessageHeaders)
			{
				sb.Append(header.Name).Append(":").AppendLine();
				sb.AppendLine(header.Value);
			}
			return sb.ToString();
		}

		protected override void InternalDisconnect()
		{
			// Only the service is dropped; the cached discovery URL and the trace listener remain
			// for the next connect.
			_service = null;
		}
	}

	#endregion
}
