/*
 * Carries the outcome of one WebDAV request: status code, raw body bytes, the body as UTF-8 text,
 * and whether the answer was 207 Multi-Status. Send starts with the empty form and replaces it
 * through FromWebResponse, or on failure only sets Text.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using SelraNia.Common.Helpers;
using SelraNia.EmailGateway.Logic.Errors;

namespace SelraNia.EmailGateway.Protocols.WebDav
{
  class WebDavStatus
  {
    private const int multiStatusCode = 207;

    private readonly HttpStatusCode code;
    private readonly byte[] data;
    private bool multi;
    private string text;

    /// <summary>
    /// Creates an empty status.
    /// </summary>
    public WebDavStatus()
    {
      // Empty status: code 0, empty data, Multi false, and Text null until Send writes an error
      // message into it.
      this.code = default(HttpStatusCode);
      this.data = new byte[] { };
    }

    /// <summary>
    /// Creates status.
    /// </summary>
    public WebDavStatus(HttpStatusCode status, byte[] data)
    {
      ExceptionHelper.ThrowIfArgumentNull(data, "data");

      this.code = status;
      this.data = data;

      // Only 207 sets Multi, which adapter callers check before parsing the body as XML.
      this.multi = (status == (HttpStatusCode)multiStatusCode);

      // Text is the whole body decoded as UTF-8, also used in log warnings and exception messages.
      this.text = Encoding.UTF8.GetString(data);
    }

    public HttpStatusCode Code
    {
      [DebuggerNonUserCode]
      get { return this.code; }
    }

    public bool Multi
    {
      [DebuggerNonUserCode]
      get { return this.multi; }
    }

    public byte[] Data
    {
      [DebuggerNonUserCode]
      get { return this.data; }
    }

    public string Text
    {
      [DebuggerNonUserCode]
      get { return this.text; }
      [DebuggerNonUserCode]
      set { this.text = value; }
    }

    public static WebDavStatus FromWebResponse(HttpWebResponse response)
    {
      // Reads the whole response stream into memory before building the status.
      byte[] data = BytesHelper.StreamToBytes(response.GetResponseStream());

      return new WebDavStatus(response.StatusCode, data);
    }

  }
}
