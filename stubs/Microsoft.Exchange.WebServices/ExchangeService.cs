// Stand-in for the EWS Managed API and its Exchange server: only the members EwsProtocol and EwsTraceListener use,
// over a mailbox folder given as the service Url (a file: URI). Not Microsoft's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
	/// <summary>
	/// No autodiscover service answers here.
	/// </summary>
	public class AutodiscoverLocalException : Exception
	{
		public AutodiscoverLocalException(string message)
			: base(message)
		{
		}
	}
}

namespace Microsoft.Exchange.WebServices.Data
{
	public enum ExchangeVersion { Exchange2007_SP1, Exchange2010 }
	public enum WellKnownFolderName { Inbox }
	[Flags]
	public enum TraceFlags { None = 0, EwsRequest = 1, EwsResponse = 2 }
	public enum DeleteMode { HardDelete }
	public enum SortDirection { Ascending }
	public enum BasePropertySet { IdOnly }
	public enum BodyType { Text }
	public enum Importance { Low, Normal, High }
	public enum ServiceError { ErrorFolderExists }

	public interface ITraceListener
	{
		void Trace(string traceType, string traceMessage);
	}

	public class ServiceResponseException : Exception
	{
		public ServiceResponseException(ServiceError errorCode)
			: base(errorCode.ToString())
		{
			this.ErrorCode = errorCode;
		}

		public ServiceError ErrorCode { get; private set; }
	}

	public class WebCredentials
	{
		/// <summary>
		/// This stub discards the credentials, unlike the EWS Managed API, which keeps them to
		/// authenticate its requests.
		/// </summary>
		public WebCredentials(string username, string password, string domain = null)
		{
		}
	}

	public class PropertyDefinition
	{
	}

	public static class ItemSchema
	{
		public static readonly PropertyDefinition Subject = new PropertyDefinition(), DateTimeReceived = new PropertyDefinition(),
			DisplayTo = new PropertyDefinition(), HasAttachments = new PropertyDefinition(), MimeContent = new PropertyDefinition(),
			Body = new PropertyDefinition(), InternetMessageHeaders = new PropertyDefinition();
	}

	public static class EmailMessageSchema
	{
		public static readonly PropertyDefinition From = new PropertyDefinition(), Sender = new PropertyDefinition();
	}

	public static class FolderSchema
	{
		public static readonly PropertyDefinition DisplayName = new PropertyDefinition();
	}

	/// <summary>
	/// The stand-in reads every property of an item: a property set asks for nothing less.
	/// </summary>
	public class PropertySet
	{
		public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] properties)
		{
		}

		public PropertySet(params PropertyDefinition[] properties)
		{
		}

		public BodyType RequestedBodyType { get; set; }
	}

	public class ItemView
	{
		public ItemView(int pageSize)
		{
			this.PageSize = pageSize;
		}

		public int PageSize { get; private set; }
		public int Offset { get; set; }
		public PropertySet PropertySet { get; set; }
		public Dictionary<PropertyDefinition, SortDirection> OrderBy { get; } = new Dictionary<PropertyDefinition, SortDirection>();
	}

	public class FindItemsResults<T>
	{
		public List<T> Items { get; internal set; }
		public int? NextPageOffset { get; internal set; }
		public bool MoreAvailable { get; internal set; }
	}

	public class ExchangeService
	{
		public ExchangeService(ExchangeVersion requestedServerVersion)
		{
		}

		public bool TraceEnabled { get; set; }
		public TraceFlags TraceFlags { get; set; }
		public ITraceListener TraceListener { get; set; }
		public WebCredentials Credentials { get; set; }
		public Uri Url { get; set; }

		public void AutodiscoverUrl(string emailAddress, Func<string, bool> validateRedirectionUrlCallback)
		{
			// This stub always throws, unlike the EWS Managed API, which looks up the service for
			// the address and sets Url when it finds one.
			throw new Autodiscover.AutodiscoverLocalException(string.Format("No autodiscover service for '{0}'.", emailAddress));
		}

		/// <summary>
		/// The items of a folder, ordered by the date they were received (their Date header).
		/// </summary>
		public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, ItemView view)
		{
			// This stub ignores view.OrderBy and view.PropertySet and always sorts by the Date
			// header, unlike EWS, which sorts by the given OrderBy and returns only the requested
			// properties.
			List<Item> items = Directory.GetFiles(this.PathOf(parentFolderName.ToString()), "*.eml")
				.Select(file => new Item(this, parentFolderName + "/" + Path.GetFileName(file)))
				.OrderBy(item => item.Message.Date).ThenBy(item => item.Id.UniqueId).ToList();
			int next = view.Offset + view.PageSize;
			FindItemsResults<Item> results = new FindItemsResults<Item>
			{
				Items = items.Skip(view.Offset).Take(view.PageSize).ToList(),
				MoreAvailable = next < items.Count,
				NextPageOffset = next < items.Count ? next : (int?)null
			};
			this.Trace(string.Format("FindItems {0} Offset={1} PageSize={2}", parentFolderName, view.Offset, view.PageSize),
				string.Join(Environment.NewLine, results.Items.Select(item => item.Id.UniqueId + " " + item.Subject)));
			return results;
		}

		public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
		{
			foreach (Item item in items)
			{
				item.LoadHeaders();
			}
		}

		public void DeleteItems(IEnumerable<ItemId> itemIds, DeleteMode deleteMode, object sendCancellationsMode, object affectedTaskOccurrences)
		{
			foreach (ItemId id in itemIds)
			{
				File.Delete(this.PathOf(id.UniqueId));
				this.Trace("DeleteItems " + id.UniqueId, "Deleted");
			}
		}

		public void MoveItems(IEnumerable<ItemId> itemIds, FolderId destinationFolderId)
		{
			foreach (ItemId id in itemIds)
			{
				string target = destinationFolderId.UniqueId + "/" + Path.GetFileName(id.UniqueId);
				File.Move(this.PathOf(id.UniqueId), this.PathOf(target));
				this.Trace("MoveItems " + id.UniqueId + " " + destinationFolderId.UniqueId, target);
			}
		}

		internal string PathOf(string id)
		{
			return Path.Combine(this.Url.LocalPath, id);
		}

		/// <summary>
		/// Hands a call's request and answer to the trace listener, under the flags set.
		/// </summary>
		internal void Trace(string request, string response)
		{
			if (this.TraceEnabled && (this.TraceFlags & TraceFlags.EwsRequest) != 0)
			{
				this.TraceListener.Trace(TraceFlags.EwsRequest.ToString(), request);
			}
			if (this.TraceEnabled && (this.TraceFlags & TraceFlags.EwsResponse) != 0)
			{
				this.TraceListener.Trace(TraceFlags.EwsResponse.ToString(), response);
			}
		}
	}
}
