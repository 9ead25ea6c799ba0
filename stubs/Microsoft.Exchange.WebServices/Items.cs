// Stand-in for the EWS Managed API's items and folders: an item is one .eml file under the mailbox folder, parsed
// with MimeKit; a folder is a sub-folder of Inbox. Only the members EwsProtocol uses. Not Microsoft's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace Microsoft.Exchange.WebServices.Data
{
	public class ItemId
	{
		public ItemId(string uniqueId)
		{
			this.UniqueId = uniqueId;
		}

		/// <summary>
		/// The item's path under the mailbox folder.
		/// </summary>
		public string UniqueId { get; private set; }
	}

	public class FolderId : ItemId
	{
		public FolderId(string uniqueId)
			: base(uniqueId)
		{
		}
	}

	public class EmailAddress
	{
		internal EmailAddress(MailboxAddress mailbox)
		{
			this.Address = mailbox.Address;
			this.Name = mailbox.Name;
		}

		public string Address { get; private set; }
		public string Name { get; private set; }
	}

	public class MessageBody
	{
		public string Text { get; internal set; }

		public static implicit operator string(MessageBody body)
		{
			return body == null ? null : body.Text;
		}
	}

	public class MimeContent
	{
		public byte[] Content { get; internal set; }
	}

	public class InternetMessageHeader
	{
		public string Name { get; internal set; }
		public string Value { get; internal set; }
	}

	public class InternetMessageHeaderCollection : List<InternetMessageHeader>
	{
		public InternetMessageHeader Find(string name)
		{
			return this.FirstOrDefault(header => string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase));
		}
	}

	public class Item
	{
		internal readonly MimeMessage Message;
		private readonly ExchangeService service;

		internal Item(ExchangeService service, string id)
		{
			this.service = service;
			this.Id = new ItemId(id);
			this.Message = MimeMessage.Load(service.PathOf(id));
		}

		internal Item(MimeMessage message)
		{
			this.Message = message;
		}

		public ItemId Id { get; private set; }
		public InternetMessageHeaderCollection InternetMessageHeaders { get; private set; }
		public MimeContent MimeContent { get; internal set; }

		public string Subject
		{
			get { return this.Message.Subject; }
		}

		/// <summary>
		/// This stub ignores the property set and reads the whole message file, unlike EWS, which
		/// loads only the requested properties.
		/// </summary>
		public static Item Bind(ExchangeService service, ItemId id, PropertySet propertySet)
		{
			Item item = new Item(service, id.UniqueId);
			item.LoadHeaders();
			return item;
		}

		/// <summary>
		/// The headers as they stand in the message, encoded words and all.
		/// </summary>
		internal void LoadHeaders()
		{
			this.InternetMessageHeaders = new InternetMessageHeaderCollection();
			this.InternetMessageHeaders.AddRange(this.Message.Headers.Concat(this.Message.Body.Headers).Select(header => new InternetMessageHeader
			{
				Name = header.Field,
				Value = Encoding.UTF8.GetString(header.RawValue).Trim()
			}));
			this.service.Trace("GetItem " + this.Id.UniqueId + " InternetMessageHeaders",
				string.Join(Environment.NewLine, this.InternetMessageHeaders.Select(header => header.Name + ": " + header.Value)));
		}
	}

	public class EmailMessage : Item
	{
		private EmailMessage(ExchangeService service, string id)
			: base(service, id)
		{
		}

		public static EmailMessage Bind(ExchangeService service, ItemId id)
		{
			EmailMessage message = new EmailMessage(service, id.UniqueId);
			service.Trace("GetItem " + id.UniqueId, message.Message.ToString());
			return message;
		}

		public EmailAddress Sender
		{
			get
			{
				MailboxAddress sender = this.Message.Sender ?? this.Message.From.Mailboxes.FirstOrDefault();
				return sender == null ? null : new EmailAddress(sender);
			}
		}

		public List<EmailAddress> ToRecipients
		{
			get { return this.Message.To.Mailboxes.Select(mailbox => new EmailAddress(mailbox)).ToList(); }
		}

		public List<EmailAddress> CcRecipients
		{
			get { return this.Message.Cc.Mailboxes.Select(mailbox => new EmailAddress(mailbox)).ToList(); }
		}

		/// <summary>
		/// The HTML part, else the text.
		/// </summary>
		public MessageBody Body
		{
			// This stub gives the HTML part whenever there is one, ignoring the property set's
			// RequestedBodyType, unlike EWS, which returns plain text when Text is requested.
			get { return new MessageBody { Text = this.Message.HtmlBody ?? this.Message.TextBody }; }
		}

		public Importance Importance
		{
			get { return (Importance)(int)this.Message.Importance; }
		}

		public List<Attachment> Attachments
		{
			get
			{
				return this.Message.Attachments.Select(entity => entity is MessagePart ?
					(Attachment)new ItemAttachment(((MessagePart)entity).Message) : new FileAttachment((MimePart)entity)).ToList();
			}
		}
	}

	public abstract class Attachment
	{
		public string Name { get; protected set; }
	}

	public class FileAttachment : Attachment
	{
		private readonly MimePart part;

		internal FileAttachment(MimePart part)
		{
			this.part = part;
			this.Name = part.FileName;
		}

		public byte[] Content { get; private set; }

		public void Load()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				this.part.Content.DecodeTo(stream);
				this.Content = stream.ToArray();
			}
		}
	}

	/// <summary>
	/// An attached message, named by its subject.
	/// </summary>
	public class ItemAttachment : Attachment
	{
		internal ItemAttachment(MimeMessage message)
		{
			this.Item = new Item(message);
			this.Name = message.Subject;
		}

		public Item Item { get; private set; }

		public void Load(PropertySet propertySet)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				this.Item.Message.WriteTo(stream);
				this.Item.MimeContent = new MimeContent { Content = stream.ToArray() };
			}
		}
	}

	public class FolderView
	{
		public FolderView(int pageSize)
		{
			this.PageSize = pageSize;
		}

		public int PageSize { get; private set; }
		public PropertySet PropertySet { get; set; }
	}

	public class FindFoldersResults
	{
		public int TotalCount { get; internal set; }
		public List<Folder> Folders { get; internal set; }
	}

	public abstract class SearchFilter
	{
		internal abstract bool Matches(Folder folder);

		/// <summary>
		/// Folders whose display name is the value; the one property searched here.
		/// </summary>
		public class IsEqualTo : SearchFilter
		{
			private readonly object value;

			public IsEqualTo(PropertyDefinition propertyDefinition, object value)
			{
				this.value = value;
			}

			internal override bool Matches(Folder folder)
			{
				return string.Equals(folder.DisplayName, this.value as string, StringComparison.OrdinalIgnoreCase);
			}
		}
	}

	public class Folder
	{
		private readonly ExchangeService service;

		public Folder(ExchangeService service)
		{
			this.service = service;
		}

		public string DisplayName { get; set; }
		public FolderId Id { get; private set; }

		public static Folder Bind(ExchangeService service, WellKnownFolderName name)
		{
			return new Folder(service) { DisplayName = name.ToString(), Id = new FolderId(name.ToString()) };
		}

		/// <summary>
		/// Makes the folder under the parent, or throws ErrorFolderExists.
		/// </summary>
		public void Save(WellKnownFolderName parentFolderName)
		{
			this.Id = new FolderId(parentFolderName + "/" + this.DisplayName);
			bool exists = Directory.Exists(this.service.PathOf(this.Id.UniqueId));
			this.service.Trace("CreateFolder " + this.Id.UniqueId, exists ? ServiceError.ErrorFolderExists.ToString() : "Created");
			if (exists)
			{
				throw new ServiceResponseException(ServiceError.ErrorFolderExists);
			}
			Directory.CreateDirectory(this.service.PathOf(this.Id.UniqueId));
		}

		public FindFoldersResults FindFolders(SearchFilter searchFilter, FolderView view)
		{
			List<Folder> folders = Directory.GetDirectories(this.service.PathOf(this.Id.UniqueId))
				.Select(path => new Folder(this.service) { DisplayName = Path.GetFileName(path), Id = new FolderId(this.Id.UniqueId + "/" + Path.GetFileName(path)) })
				.Where(searchFilter.Matches).ToList();
			this.service.Trace("FindFolders " + this.Id.UniqueId, string.Join(Environment.NewLine, folders.Select(folder => folder.Id.UniqueId)));
			return new FindFoldersResults { TotalCount = folders.Count, Folders = folders.Take(view.PageSize).ToList() };
		}
	}
}
