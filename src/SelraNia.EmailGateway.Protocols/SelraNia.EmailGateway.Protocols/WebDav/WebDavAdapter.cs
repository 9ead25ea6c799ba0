/*
 * Talks to an Exchange mailbox over WebDAV: it lists, reads, deletes, moves and dumps messages and
 * creates folders, mostly through WebDavHelper.Send with the adapter's credentials and, after form
 * login, its session cookies. The constructor checks the Exchange version, builds the credentials
 * and optionally logs in once, storing the cookies for later requests. Answers that must be WebDAV
 * multistatus are parsed with XPath, using fixed prefixes bound in CreateXmlNamespaceManager, and
 * properties are read as text, with string.Empty when absent. Read assembles an EmailMessage from
 * a header request, an attachment listing, and per attachment either a GET or, for Exchange 2007,
 * a property read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Xml;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Tools;

namespace SelraNia.EmailGateway.Protocols.WebDav
{
  class WebDavAdapter
  {
    /// <summary>
    /// Scheme under which the owner credentials are registered in the credential cache, so they are
    /// offered only for Basic authentication to the mailbox URI.
    /// </summary>
    private const string authenticationType = "Basic";
    private const string contentType = "text/xml";

    private readonly Uri mailboxUri;
    private readonly ICredentials credential;
    private readonly MsExchange msExchange;

    /// <summary>
    /// Opening and closing characters that may surround an address in a recipient entry; used by
    /// ParseRecipients.
    /// </summary>
    private readonly Dictionary<char, char> emailTags = new Dictionary<char, char>() { { '<', '>' }, { '[', ']' } };

    /// <summary>
    /// Webdav client to send messages to exchange.
    /// </summary>
    public WebDavAdapter(Uri mailboxUri, NetworkCredential ownerCredential, bool fba, int mse, string fbaData)
    {
      // Only 0, 2003 and 2007 are accepted, and any other value fails before any network call.
      switch (mse)
      {
        case 0:
        case 2003:
        case 2007:
          break;
        default:
          throw new NotSupportedException(String.Format("Microsoft Exchange {0} isn't supported.", mse));
      }

      this.mailboxUri = mailboxUri;
      
      // Without owner credentials, the process's default credentials are used.
      if (ownerCredential == null)
      {
        this.credential = CredentialCache.DefaultCredentials;
      }
      else
      {
        var credentials = new CredentialCache();
        credentials.Add(mailboxUri, authenticationType, ownerCredential);
        this.credential = credentials;
      }
      
      // Form login needs the version to choose the login path. With mse 0, Login throws
      // ArgumentOutOfRangeException, so form login works only for 2003 and 2007. The returned
      // cookies go with every Send call this adapter makes.
      if (fba)
      {
        WebDavHelper.Login(mailboxUri, ownerCredential, mse, fbaData, out cookies);
      }
      else
      {
        cookies = null;
      }

      // The cast yields a named value because the switch above let through only values that the
      // enum defines.
      this.msExchange = (MsExchange)mse;
    }

    /// <summary>
    /// Exchange versions the adapter distinguishes. Only v2007 changes behaviour, in how Read
    /// fetches attachments.
    /// </summary>
    private enum MsExchange
    {
      Unknown = 0, // CDO 
      v2003 = 2003,
      v2007 = 2007
    }

   /// <summary>
   /// Assigned once in the constructor, through Login's out parameter or as null without form
   /// login, and passed to every Send.
   /// </summary>
   private readonly CookieContainer cookies;

    /// <summary>
    /// Get overview of messages skipping not important headers.
    /// </summary>
    public List<EmailInfo> List()
    {
      List<EmailInfo> messages = new List<EmailInfo>();
      
      // Requests.ReadMessages is a format template that is filled in with the mailbox URI.
      string request = string.Format(Requests.ReadMessages, this.mailboxUri);

      WebDavStatus source = WebDavHelper.Send(this.mailboxUri, this.credential, contentType, Methods.SEARCH, cookies, null, request);
      
      // A SEARCH answer other than 207 multistatus, including a transport failure reported by
      // Send, becomes a WebDavException carrying the request and the response text.
      if (source.Multi)
      {
        XmlDocument doc = CreateXmlDocument(source.Text);
        XmlNamespaceManager nsmgr = CreateXmlNamespaceManager(doc);

        XmlNodeList responses = ReadMultiResponse(doc.DocumentElement, nsmgr);
        
        foreach (XmlNode response in responses)
        {
          // The clone detaches the response from the document, so the //-based XPath in
          // ReadProperty searches only this response. On the attached node it would search the
          // whole document, and every message would get the first one's href and subject.
          var newResponse = response.Clone();
          var url = this.ReadProperty(newResponse, Prefixes.Dav, Properties.Href, nsmgr);
          var subject = this.ReadProperty(newResponse, Prefixes.Mail, Properties.Subject, nsmgr);
          EmailInfo info = new EmailInfo(url, subject);
          messages.Add(info);
        }
      }
      else
      {
        throw new WebDavException(this.mailboxUri.OriginalString, request, source.Text, source.Code);
      }
      
      return messages;
    }

    /// <summary>
    /// Read all message headers and body.
    /// </summary>
    public EmailMessage Read(IEmailInfo info)
    {
      EmailMessage message = EmailMessage.FromInfo(info);
      string request = Requests.ReadMessage;

      //~ 0 read message headers & envelope
      WebDavStatus source = WebDavHelper.Send(info.ID, this.credential, contentType, Methods.PROPFIND, cookies, null, request);
      // A PROPFIND on one message URL returns one response, so the //-based lookups below need no
      // clone.
      if (source.Multi)
      {
        XmlDocument doc = CreateXmlDocument(source.Text);
        XmlNamespaceManager nsmgr = CreateXmlNamespaceManager(doc);

        XmlNode response = this.ReadSingleResponse(doc.DocumentElement, nsmgr);
        string messageId = this.ReadProperty(response, Prefixes.Header, Properties.MessageId, nsmgr);
        string from = this.ReadProperty(response, Prefixes.Mail, Properties.From, nsmgr);
        string to = this.ReadProperty(response, Prefixes.Mail, Properties.To, nsmgr);
        string cc = this.ReadProperty(response, Prefixes.Mail, Properties.CC, nsmgr);
        string body = this.ReadProperty(response, Prefixes.Mail, Properties.HtmlDescription, nsmgr);
        string importance = this.ReadProperty(response, Prefixes.Mail, Properties.Importance, nsmgr);
        string hasAttachment = this.ReadProperty(response, Prefixes.Mail, Properties.HasAttachment, nsmgr);
        string fromName = this.ReadProperty(response, Prefixes.Mail, Properties.FromName, nsmgr);
        string fromEmail = this.ReadProperty(response, Prefixes.Mail, Properties.FromEmail, nsmgr);

        // Strips the angle brackets, so " <abc> " becomes "abc".
        message.Uid = ParseMessageId(messageId);
        message.From = new RecipientInfo(fromEmail, fromName);
        // To recipients are added with false and cc recipients with true. ParseRecipients throws
        // ArgumentException for an entry without a bracketed address, which aborts the whole read.
        message.AddRecipients(this.ParseRecipients(to), false);
        message.AddRecipients(this.ParseRecipients(cc), true);
        message.Body = body;
        message.Importance = ParseImportance(importance);

        // Only the exact text "1" triggers the attachment requests; an empty or other value skips
        // them.
        if (hasAttachment == "1")
        {
          //~ 2 read attachments header
          source = WebDavHelper.Send(info.ID, this.credential, contentType, Methods.X_MS_ENUMATTS, cookies, null, null);
          // If the enumeration is not multistatus, the message is returned without attachments and
          // without error.
          if (source.Multi)
          {
            doc = CreateXmlDocument(source.Text);
            nsmgr = CreateXmlNamespaceManager(doc);

            XmlNodeList responses = ReadMultiResponse(doc.DocumentElement, nsmgr);

            foreach (XmlNode res in responses)
            {
              // Cloned for the same reason as in List: to scope the XPath to this attachment.
              var newRes = res.Clone();
              var url = this.ReadProperty(newRes, Prefixes.Dav, Properties.Href, nsmgr);
              var fileName = this.ReadProperty(newRes, Prefixes.Mail, Properties.AttachmentFilename, nsmgr);

              EmailAttachment attachment = null;
              // Attachments without a file name are logged and skipped.
              if (string.IsNullOrEmpty(fileName))
              {
                LogTool.Instance.WarnFormat("Attachment '{0}' isn't supported.", url);
              }
              else
              {
                // For 2007 the content is read through PROPFIND as a base64 property; other
                // versions fetch it with a plain GET.
                if (this.msExchange == MsExchange.v2007)
                {
                  //~ 3. read the attachment id
                  source = WebDavHelper.Send(url, this.credential, contentType, Methods.PROPFIND, cookies, null, Requests.ReadAttachment);
                  if (source.Multi)
                  {
                    doc = CreateXmlDocument(source.Text);
                    nsmgr = CreateXmlNamespaceManager(doc);

                    response = ReadSingleResponse(doc.DocumentElement, nsmgr);

                    //~ 4. get the attachment by id
                    byte[] baAttachment = Convert.FromBase64String(this.ReadProperty(response.Clone(), Prefixes.Tag, Properties.x37010102, nsmgr));
                    // A missing property reads as string.Empty, which decodes to an empty array
                    // and leaves the attachment null.
                    if (baAttachment.Length != 0)
                    {
                      attachment = new EmailAttachment(fileName, baAttachment);
                    }
                  }
                }
                else
                {
                  source = WebDavHelper.Send(url, this.credential, contentType, Methods.GET, cookies, null, null);
                  // Requires 200 OK and a body; a failed Send has code 0 and never passes.
                  if ((source.Code == HttpStatusCode.OK) && (source.Data != null))
                  {
                    attachment = new EmailAttachment(fileName, source.Data);
                  }
                }

                // source.Text is the text of the last request made for this attachment, so the
                // warning shows that response or error message.
                if (attachment == null)
                {
                  LogTool.Instance.WarnFormat("Failed to read attachment '{0}' of '{1}'. {2}", fileName, info.Subject, source.Text);
                }
                else
                {
                  message.AddAttachment(attachment);
                }
              }
            }
          }
        }
      }
      else
      {
        // Reports the mailbox URI rather than the message URL, with the PROPFIND body as the
        // request.
        throw new WebDavException(this.mailboxUri.OriginalString, request, source.Text, source.Code);
      }

      return message;
    }

    /// <summary>
    /// Deletes a single message.
    /// </summary>
    public void Drop(IEmailInfo info)
    {
      // Only 200 OK counts as success. Any other code, including 0 from a failed Send, throws.
      WebDavStatus status = WebDavHelper.Send(info.ID, this.credential, contentType, Methods.DELETE, cookies, null, null);
      
      if (status.Code != HttpStatusCode.OK)
      {
        throw new WebDavException(this.mailboxUri.OriginalString, null, status.Text, status.Code);
      }
    }

    /// <summary>
    /// Returns true when the folder already exists, detected by a multistatus PROPFIND answer, or
    /// when MKCOL answers 201 Created. Any other result gives false rather than an exception.
    /// </summary>
    public bool Make(string path)
    {
      WebDavStatus status = WebDavHelper.Send(path, this.credential, contentType, Methods.PROPFIND, cookies, null, null);

      if (status.Multi)
      {
        return true;
      }

      status = WebDavHelper.Send(path, this.credential, contentType, Methods.MKCOL, cookies, null, null);

      return (status.Code == HttpStatusCode.Created);
    }

    /// <summary>
    /// Moves a single message.
    /// </summary>
    public bool Move(IEmailInfo info, string path)
    {
      // WebDAV MOVE takes its target from the Destination header.
      NameValueCollection collection = new NameValueCollection();
      collection.Add("Destination", path);

      WebDavStatus status = WebDavHelper.Send(info.ID, this.credential, contentType, Methods.MOVE, cookies, collection, null);

      // Only 201 Created gives true; other codes or a failed Send give false.
      return (status.Code == HttpStatusCode.Created);
    }

    public string Dump(IEmailInfo info)
    {
      string result;

      // Downloads the raw item text from its ID URL with the adapter's credentials. WebClient
      // errors are not caught here.
      using (WebClient client = new WebClient())
      {
        client.Credentials = credential;
        result = client.DownloadString(info.ID);
      }

      return result;
    }

    #region Helpers

    /// <summary>
    /// Creates xml document.
    /// </summary>
    private XmlDocument CreateXmlDocument(string xml)
    {
      // Malformed response text makes LoadXml throw XmlException, which propagates to the caller.
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(xml);

      return doc;
    }

    /// <summary>
    /// Creates xml namespace manager.
    /// </summary>
    private XmlNamespaceManager CreateXmlNamespaceManager(XmlDocument doc)
    {
      // The prefixes are local to these queries and match server elements by namespace URI,
      // whatever prefixes the server used.
      XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
      nsmgr.AddNamespace(Prefixes.Dav, "DAV:");
      nsmgr.AddNamespace(Prefixes.Header, "urn:schemas:mailheader:");
      nsmgr.AddNamespace(Prefixes.Mail, "urn:schemas:httpmail:");
      nsmgr.AddNamespace(Prefixes.Tag, "http://schemas.microsoft.com/mapi/proptag/");

      return nsmgr;
    }

    private XmlNode ReadSingleResponse(XmlNode node, XmlNamespaceManager nsmgr)
    {
      // Returns the first dav:response anywhere in the document, or null when there is none.
      return node.SelectSingleNode(CreateXPath(Prefixes.Dav, Properties.Response), nsmgr);
    }

    private XmlNodeList ReadMultiResponse(XmlNode node, XmlNamespaceManager nsmgr)
    {
      return node.SelectNodes(CreateXPath(Prefixes.Dav, Properties.Response), nsmgr);
    }

    /// <summary>
    /// Returns the inner text of the first matching element, or string.Empty when none matches.
    /// Because the XPath starts with //, it searches the whole tree that contains node, which is
    /// why callers pass cloned responses.
    /// </summary>
    private string ReadProperty(XmlNode node, string prefix, string name, XmlNamespaceManager nsmgr)
    {
      string xpath = this.CreateXPath(prefix, name);
      XmlNode subNode = node.SelectSingleNode(xpath, nsmgr);

      if (subNode != null)
      {
        return subNode.InnerText;
      }

      return string.Empty;
    }

    private string CreateXPath(string prefix, string name)
    {
      // For example, prefix dav and name href give //dav:href.
      return string.Format("//{0}:{1}", prefix, name);
    }

    private string ParseMessageId(string text)
    {
      // Trims whitespace, then any leading '<' and trailing '>' characters.
      return text.Trim().TrimStart('<').TrimEnd('>');
    }

    /// <summary>
    /// Splits the header text on commas with EmailParser and turns each entry into a RecipientInfo.
    /// The first opening character from emailTags found in the entry sets begin, and end is the
    /// first position of its matching closing character. Text before begin, trimmed of spaces and
    /// quotes, is the display name; text between the tags is the address. For example, "N"
    /// &lt;E&gt; gives display name N and address E. An entry without an opening or closing tag
    /// throws ArgumentException quoting the whole header.
    /// </summary>
    protected List<RecipientInfo> ParseRecipients(string text)
    {
      List<string> emails = EmailParser.Parse(text, ',');
      List<RecipientInfo> recipients = new List<RecipientInfo>(emails.Count);

      for (int i = 0; i < emails.Count; i++)
      {
        int begin = -1;
        int end = -1;

        foreach (char tag in this.emailTags.Keys)
        {
          begin = emails[i].IndexOf(tag);
          if (begin != -1)
          {
            end = emails[i].IndexOf(this.emailTags[tag]);
            break;
          }
        }

        if ((begin == -1) || (end == -1))
        {
          throw new ArgumentException(string.Format("Unexpected email adderss format: '{0}'.", text));
        }

        string displayName = emails[i].Substring(0, begin).Trim().Trim('"');
        string email = emails[i].Substring(begin + 1, end - begin - 1).Trim();
      
        recipients.Add(new RecipientInfo(email, displayName));
      }

      return recipients;
    }

    /// <summary>
    /// Uses the header text as an integer only when it names a defined EmailImportance value;
    /// empty, non-numeric or unknown values give Normal.
    /// </summary>
    private EmailImportance ParseImportance(string text)
    {
      int raw;

      if (int.TryParse(text, out raw) && Enum.IsDefined(typeof(EmailImportance), raw))
      {
        return (EmailImportance)raw;
      }

      // Normal importance is default.
      return EmailImportance.Normal;
    }

    #endregion

    #region Sub types

    /// <summary>
    /// HTTP and WebDAV verbs sent by the adapter, including X-MS-ENUMATTS, which Read uses to list
    /// a message's attachments.
    /// </summary>
    private sealed class Methods
    {
      public const string
        GET = "GET",
        DELETE = "DELETE",
        PROPFIND = "PROPFIND",
        SEARCH = "SEARCH",
        MKCOL = "MKCOL",
        MOVE = "MOVE",
        X_MS_ENUMATTS = "X-MS-ENUMATTS";
    }

    /// <summary>
    /// XPath prefixes, bound to namespace URIs in CreateXmlNamespaceManager.
    /// </summary>
    private sealed class Prefixes
    {
      public const string Dav = "dav";
      public const string Header = "header";
      public const string Mail = "mail";
      public const string Tag = "tag";
    }

    /// <summary>
    /// Local element names read from responses; each is combined with a prefix in CreateXPath.
    /// </summary>
    private sealed class Properties
    {
      public const string Response = "response";
      public const string Href = "href";
      public const string MessageId = "message-id";
      public const string Subject = "subject";
      public const string FromName = "fromname";
      public const string FromEmail = "fromemail";
      public const string From = "from";
      public const string To = "to";
      public const string CC = "cc";
      public const string HtmlDescription = "htmldescription";
      public const string Importance = "importance";
      public const string HasAttachment = "hasattachment";
      public const string AttachmentFilename = "attachmentfilename";
      /// <summary>
      /// Read under the tag prefix in Read and decoded from base64 as the attachment content.
      /// </summary>
      public const string x37010102 = "x37010102";
    }

    #endregion
  }
}
