/*
 * Implements EmailProtocol over WebDAV by delegating each operation to a WebDavAdapter created on
 * connect. InternalConnect normalises the address, reads the form-login, Exchange version and form
 * data settings and builds the adapter, which may log in at that point; InternalDisconnect drops
 * it. Folder and move targets are built as URLs under the mailbox address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Tools;

namespace SelraNia.EmailGateway.Protocols.WebDav
{
  public class WebDavProtocol : EmailProtocol
  {
    private WebDavAdapter adapter;

    #region EmailProtocol Members

    protected override void InternalConnect()
    {
      // Ensures a trailing slash. This also changes the stored address that later Connect calls
      // compare against.
      if (!address.EndsWith("/"))
      {
        address = address + "/";
      }

      LogTool.Instance.DebugFormat("WebDav internal connect to {0} \r\n {1}", address, Log.GetStackTrace());

      Uri uri = new Uri(address);

      NetworkCredential credential = new NetworkCredential(username, password);

      LogTool.Instance.DebugFormat("WebDav created credentials for user {0}", username);

      bool fba = IsPropertyTrue(PropertyNames.Fba);
      // Defaults are form login off, Exchange 2003 and no extra form data. ReadProperty throws for
      // a non-numeric mse.
      int mse = this.ReadProperty<int>(PropertyNames.Mse, 2003);
      string fbaData = this.ReadProperty(PropertyNames.FbaData, (string)null);

      LogTool.Instance.DebugFormat("WebDav is connectting...");
      // Builds a new adapter on every connect, so a forced reconnect repeats the form login.
      adapter = new WebDavAdapter(uri, credential, fba, mse, fbaData);
      LogTool.Instance.DebugFormat("WebDav has connectted");
    }

    protected override List<EmailInfo> InternalReadMessages()
    {
      return adapter.List();
    }

    protected override EmailMessage InternalReadMessage(IEmailInfo info)
    {
      return adapter.Read(info);
    }

    protected override void InternalDeleteMessage(IEmailInfo info)
    {
      adapter.Drop(info);
    }

    protected override bool InternalCreateFolder(string path)
    {
      string url = string.Format("{0}/{1}", address, path);

      return adapter.Make(url);
    }

    protected override bool InternalMoveMessage(IEmailInfo info, string path, out string location)
    {
      Uri source = new Uri(info.ID);

      // Destination is the folder path plus the last segment of the message URL; for a message
      // ending in /item.EML the result is {address}/{path}/item.EML, which is also returned as
      // location.
      string url = string.Format("{0}/{1}/{2}", address, path, source.Segments[source.Segments.GetUpperBound(0)]);

      location = url;

      return adapter.Move(info, url);
    }

    protected override string InternalDumpMessage(IEmailInfo info)
    {
      return adapter.Dump(info);
    }

    protected override void InternalDisconnect()
    {
      // Later read and delete calls build a new adapter through the base class's reconnect, since
      // Disconnect cleared its flag.
      this.adapter = null;
    }

    #endregion

  }
}
