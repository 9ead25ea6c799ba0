/*
 * Raised by the WebDAV adapter when an answer is not what an operation needs. It keeps the mailbox
 * URL, the request body, the response or error text and the HTTP status for callers to inspect.
 */
using System;
using System.Net;

namespace SelraNia.EmailGateway.Protocols.WebDav
{
  class WebDavException : ApplicationException
  {
    private readonly string url;
    private readonly string request;
    private readonly string response;
    private readonly HttpStatusCode status;

    /// <summary>
    /// The response text doubles as the exception message. request may be null, as Drop passes
    /// none, and status is 0 when no HTTP response was received.
    /// </summary>
    public WebDavException(string url, string request, string response, HttpStatusCode status)
      : base(response)
    {
      this.url = url;
      this.request = request;
      this.response = response;
      this.status = status;
    }

    public string Url
    {
      get { return this.url; }
    }

    public string Request
    {
      get { return this.request; }
    }

    public string Response
    {
      get { return this.response; }
    }

    public HttpStatusCode Status
    {
      get { return this.status; }
    }
  }
}
