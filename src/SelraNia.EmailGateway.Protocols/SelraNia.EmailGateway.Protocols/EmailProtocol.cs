/*
 * Holds a mail connection's settings and state, and wraps the protocol-specific subclass
 * operations with argument checks, logging and lazy connecting. Connect stores the settings and
 * connects. ReadMessages, ReadMessage and DeleteMessage first call TryToConnect, which runs
 * InternalConnect only while the connected flag is false or a force is requested, and turns any
 * failure into a ProtocolException. CreateFolder, MoveMessage and DumpMessage call their subclass
 * method directly, so they depend on an earlier connect. ReadProperty and IsPropertyTrue let
 * subclasses read typed settings from the stored property collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Tools;
using SelraNia.EmailGateway.Protocols.Properties;

namespace SelraNia.EmailGateway.Protocols
{
  public abstract class EmailProtocol : IEmailProtocol
  {
    /// <summary>
    /// Set true only after a successful TryToConnect. Cleared by Connect when the settings change,
    /// by Disconnect, and by any failed connect attempt.
    /// </summary>
    protected bool connected = false;
    protected string address;
    protected string username;
    protected string password;
    protected string email;
    /// <summary>
    /// Protocol-specific settings keyed by the names in PropertyNames, read through IsPropertyTrue
    /// and ReadProperty.
    /// </summary>
    protected NameValueCollection properties;
        
    /// <summary>
    /// Just run some protocol specific connect code.
    /// </summary>
    protected abstract void InternalConnect();
    /// <summary>
    /// Just run some protocol specific get code.
    /// </summary>
    protected abstract List<EmailInfo> InternalReadMessages();
    /// <summary>
    /// Just run some protocol specific get code.
    /// </summary>
    protected abstract EmailMessage InternalReadMessage(IEmailInfo info);
    /// <summary>
    /// Just run some protocol specific delete code.
    /// </summary>
    protected abstract void InternalDeleteMessage(IEmailInfo info);
    /// <summary>
    /// Just run some protocol specific create folder code.
    /// </summary>
    protected abstract bool InternalCreateFolder(string path);
    /// <summary>
    /// Just run move code.
    /// </summary>
    protected abstract bool InternalMoveMessage(IEmailInfo info, string path, out string location);
    /// <summary>
    /// Just run dump code.
    /// </summary>
    protected abstract string InternalDumpMessage(IEmailInfo info);
    /// <summary>
    /// Just run some protocol specific disconnect code.
    /// </summary>
    protected abstract void InternalDisconnect();

    #region IEmailProtocol Members

    public bool Connected
    {
      [DebuggerNonUserCode]
      get { return this.connected; }
    }

    /// <summary>
    /// Validates every argument, then decides whether to reconnect. When address, username,
    /// password and the number of properties match the stored values, the instance is connected and
    /// force is false, it returns without doing anything. Otherwise it stores the new values,
    /// clears the flag and connects, so connection failures surface here as ProtocolException.
    /// </summary>
    public void Connect(string address, string username, string password, string email, NameValueCollection properties, bool force)
    {
      ExceptionHelper.ThrowIfArgumentNullOrEmpty(address, "address");
      ExceptionHelper.ThrowIfArgumentNullOrEmpty(username, "username");
      ExceptionHelper.ThrowIfArgumentNullOrEmpty(password, "password");
      ExceptionHelper.ThrowIfArgumentNullOrEmpty(email, "email");
      ExceptionHelper.ThrowIfArgumentNull(properties, "properties");
      
      // On the first call this.address is null, so the first test is already true and the later
      // tests, including this.properties.Count, are skipped by short-circuiting. Only the count of
      // properties is compared, not their values, and email takes no part in the decision.
      if (!address.Equals(this.address) || !username.Equals(this.username) || !password.Equals(this.password) || properties.Count != this.properties.Count || !this.connected || force)
      {
        this.address = address;
        this.username = username;
        this.password = password;
        this.email = email;
        this.properties = properties;
        // Clearing the flag makes TryToConnect run InternalConnect even when force is false.
        this.connected = false;
      }
      else
      {
        return;
      }

      this.TryToConnect(force);
    }

    public void Disconnect()
    {      
      LogTool.Instance.DebugFormat("Disconnecting '{0}'.", address);

      // Cleared before the subclass call, so even if InternalDisconnect throws, the next read or
      // delete reconnects.
      this.connected = false;
      
      try
      {
        this.InternalDisconnect();
      }
      catch (Exception ex)
      {
        // Wraps any subclass failure with the connection error resource text and keeps the cause
        // as the inner exception.
        throw new ProtocolException(Resources.ConnectionError, ex);
      }
    }

    public List<EmailInfo> ReadMessages()
    {
      // Connects lazily: after Disconnect or a failed attempt, this reconnects before reading.
      this.TryToConnect(false);

      LogTool.Instance.DebugFormat("Retrieving messages from '{0}'.", address);

      return this.InternalReadMessages();
    }

    public EmailMessage ReadMessage(IEmailInfo info)
    {
      ExceptionHelper.ThrowIfArgumentNull(info, "info");

      this.TryToConnect(false);

      LogTool.Instance.DebugFormat("Reading message '{0}' from '{1}'.", info.Subject, address);

      return this.InternalReadMessage(info);
    }

    public void DeleteMessage(IEmailInfo info)
    {
      ExceptionHelper.ThrowIfArgumentNull(info, "info");

      this.TryToConnect(false);

      LogTool.Instance.DebugFormat("Deleting message '{0}' from '{1}'.", info.Subject, address);

      this.InternalDeleteMessage(info);
    }

    /// <summary>
    /// Unlike the read and delete calls, this does not call TryToConnect, so the subclass must
    /// already be connected.
    /// </summary>
    public bool CreateFolder(string path)
    {
      ExceptionHelper.ThrowIfArgumentNullOrEmpty(path, "path");

      return this.InternalCreateFolder(path);
    }
    
    /// <summary>
    /// location is set by the subclass. No connect is attempted here either.
    /// </summary>
    public bool MoveMessage(IEmailInfo info, string path, out string location)
    {
      ExceptionHelper.ThrowIfArgumentNull(info, "info");
      ExceptionHelper.ThrowIfArgumentNullOrEmpty(path, "path");

      return this.InternalMoveMessage(info, path, out location);
    }

    public string DumpMessage(IEmailInfo info)
    {
      ExceptionHelper.ThrowIfArgumentNull(info, "info");

      return this.InternalDumpMessage(info);
    }

    #endregion

    /// <summary>
    /// Runs InternalConnect when not yet connected or when forced, then marks the instance
    /// connected; an instance that is already connected just keeps the flag. Any exception, from
    /// logging or from the subclass, clears the flag and is rethrown as ProtocolException, so the
    /// next call tries again.
    /// </summary>
    private void TryToConnect(bool force)
    {
      try
      {
        if (!this.connected || force)
        {
          LogTool.Instance.DebugFormat("Connecting '{0}'.", address);

          this.InternalConnect();
        }
        
        this.connected = true;
      }
      catch (Exception ex)
      {
        this.connected = false;
        throw new ProtocolException(Resources.ConnectionError, ex);
      }
    }

    /// <summary>
    /// Returns true only when the value parses as a Boolean, which bool.TryParse checks
    /// case-insensitively. A missing value or any other text gives false.
    /// </summary>
    protected bool IsPropertyTrue(string name)
    {
      bool result;
      bool.TryParse(properties[name], out result);
      return result;
    }
    
    /// <summary>
    /// A missing key yields defaultValue. A present value is converted with Convert.ChangeType, so
    /// "2007" read as int gives 2007, and text that cannot be converted throws, for example
    /// FormatException.
    /// </summary>
    protected T ReadProperty<T>(string name, T defaultValue)
    {
      T result;

      if (properties[name] == null)
      {
        result = defaultValue;
      }
      else
      {
        result = (T)Convert.ChangeType(properties[name], typeof(T));
      }

      return result;
    }
  }
}
