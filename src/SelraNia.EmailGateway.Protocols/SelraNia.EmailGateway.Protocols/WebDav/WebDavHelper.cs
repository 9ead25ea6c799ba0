/*
 * Sends single WebDAV HTTP requests and performs the Exchange form-based login. Send never throws
 * for transport or HTTP errors; instead it returns a WebDavStatus that callers check for
 * multistatus or a specific code. Login posts the credentials to the Outlook Web Access login path
 * for the given Exchange version and returns the session cookies that the adapter passes to later
 * Send calls. The static constructor installs a process-wide certificate check before any of these
 * run.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Specialized;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Tools;
using System.IO;

namespace SelraNia.EmailGateway.Protocols.WebDav
{
  class WebDavHelper
  {
    private const string owaAuthPath2003 = "/exchweb/bin/auth/owaauth.dll";
    private const string owaAuthPath2007 = "/owa/auth/owaauth.dll";
    private const string requestData = "destination={0}&username={1}\\{2}&password={3}";

    /// <summary>
    /// Builds the login URL from the scheme and host of the mailbox URI plus the version's path,
    /// posts a form with destination, user and password, and copies the response cookies into a new
    /// container. Returns true when at least two cookies came back. Any failure after the version
    /// check is wrapped in a plain Exception.
    /// </summary>
    public static bool Login(Uri uri, NetworkCredential credential, int mse, string fbaData, out CookieContainer cookies)
    {
      bool result = false;
      string src;

      if (mse == 2003)
      {
        src = owaAuthPath2003;
      }
      else if (mse == 2007)
      {
        src = owaAuthPath2007;
      }
      else
      {
        // Raised before the try block, so it reaches the caller unwrapped.
        throw new ArgumentOutOfRangeException("Argument is out of range [2003, 2007].", "mse");
      }
            
      try
      {
        HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(
          new Uri(uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) + src));

        request.ContentType = "application/x-www-form-urlencoded";
        request.CookieContainer = new CookieContainer();
        // With redirects off, GetResponse returns the login endpoint's own answer, whose cookies
        // are read below.
        request.AllowAutoRedirect = false;
        request.Method = "POST";

        string text = string.Format("destination={0}&username={1}&password={2}", uri, 
          Uri.EscapeDataString(string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName),
          Uri.EscapeDataString(credential.Password));

        if (!string.IsNullOrEmpty(fbaData))
        {
          // fbaData is appended as given, joined with a separating '&'.
          text = text + "&" + fbaData;
        }

        byte[] data = Encoding.UTF8.GetBytes(text);
      
        request.ContentLength = data.Length;
      
        Stream stream = request.GetRequestStream();
        stream.Write(data, 0, data.Length);
        stream.Close();

        HttpWebResponse response = (HttpWebResponse)request.GetResponse();

        result = (response.Cookies.Count >= 2);
        cookies = new CookieContainer();
        foreach (Cookie cookie in response.Cookies)
        {
          LogTool.Instance.DebugFormat("Login cookie: {0}.", cookie.Name);
          cookies.Add(cookie);
        }
        response.Close();
        stream.Dispose();
      }
      catch (Exception ex)
      {
        throw new Exception("Forms based authentication failed. See inner exception.", ex);
      }

      return result;
    }

    /// <summary>
    /// Runs once before the class is first used and replaces ServicePointManager's global callback,
    /// which affects every HTTPS request in the process.
    /// </summary>
    static WebDavHelper()
    {
      ServicePointManager.ServerCertificateValidationCallback = ValidateCertificate;
    }

    /// <summary>
    /// Sends to the URI's OriginalString, keeping the text exactly as it was given.
    /// </summary>
    public static WebDavStatus Send(Uri uri, ICredentials credentials, string contentType, string method, CookieContainer cookies, NameValueCollection headers,
      string input)
    {
      return Send(uri.OriginalString, credentials, contentType, method, cookies, headers, input);
    }

    /// <summary>
    /// Creates the request, attaches a UTF-8 body only when input is non-empty, disables redirects,
    /// and adds the cookie container and extra headers. Any exception, including WebException for
    /// an error status, is caught; the returned status then has code 0, Multi false, empty Data and
    /// the exception message as Text.
    /// </summary>
    public static WebDavStatus Send(string uri, ICredentials credentials, string contentType, string method, CookieContainer cookies, NameValueCollection headers, 
      string input)
    {
      WebDavStatus status = new WebDavStatus();

      HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
      
      request.Credentials = credentials;

      byte[] data = null;

      if (!string.IsNullOrEmpty(input))
      {
        data = Encoding.UTF8.GetBytes(input);
      
        request.ContentLength = data.Length;
        // contentType is set only when there is a body.
        request.ContentType = contentType;
      }

      request.Method = method;
      request.AllowAutoRedirect = false;
      // A null container means no cookies are sent or stored.
      request.CookieContainer = cookies;

      if (headers != null)
      {
        request.Headers.Add(headers);
      }

      try
      {
        if (data != null)
        {
          Stream stream = request.GetRequestStream();
          stream.Write(data, 0, data.Length);
          stream.Close();
        }

        using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
        {
          status = WebDavStatus.FromWebResponse(response);
          response.Close();
        }
      }
      catch (Exception ex)
      {
        status.Text = ex.Message;
      }

      return status;
    }

    /// <summary>
    /// Accepts a server certificate only when there are no SSL policy errors.
    /// </summary>
    public static bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
      System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }
  }
}
