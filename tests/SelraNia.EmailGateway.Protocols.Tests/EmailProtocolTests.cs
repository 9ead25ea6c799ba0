/*
 * Tests the argument checks, connection reuse and error wrapping of the EmailProtocol base class
 * through CountingProtocol, whose InternalConnect counts each call and can throw a set exception,
 * while its other overrides do next to nothing. xUnit builds a new test class instance for each
 * test, so each test starts with a fresh protocol whose Connects count is zero and whose Failure
 * is null. The expected counts show when a Connect or a ReadMessages call reaches InternalConnect.
 */
using System;
using System.Collections.Generic;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using Xunit;

namespace SelraNia.EmailGateway.Protocols.Tests
{
  public class EmailProtocolTests
  {
    /// <summary>
    /// Counts the connects that EmailProtocol asks for; its other jobs are not used here.
    /// </summary>
    private class CountingProtocol : EmailProtocol
    {
      /// <summary>
      /// Number of times InternalConnect ran on this instance.
      /// </summary>
      public int Connects;
      /// <summary>
      /// When set, InternalConnect counts the call and then throws this exact object, so a test can
      /// check that it comes back as the inner exception.
      /// </summary>
      public Exception Failure;

      protected override void InternalConnect()
      {
        this.Connects++;
        if (this.Failure != null)
        {
          throw this.Failure;
        }
      }

      /// <summary>
      /// An empty list lets ReadMessages succeed, so a test can use it just to trigger a reconnect.
      /// </summary>
      protected override List<EmailInfo> InternalReadMessages() { return new List<EmailInfo>(); }
      protected override EmailMessage InternalReadMessage(IEmailInfo info) { throw new NotSupportedException(); }
      protected override void InternalDeleteMessage(IEmailInfo info) { }
      protected override bool InternalCreateFolder(string path) { return true; }
      /// <summary>
      /// Reports the requested path as the location and claims success.
      /// </summary>
      protected override bool InternalMoveMessage(IEmailInfo info, string path, out string location) { location = path; return true; }
      protected override string InternalDumpMessage(IEmailInfo info) { return null; }
      protected override void InternalDisconnect() { }
    }

    private readonly CountingProtocol protocol = new CountingProtocol();

    [Fact]
    public void Connect_ChecksItsArguments()
    {
      Assert.Equal("address", Assert.Throws<ArgumentNullException>(() => this.protocol.Connect(null, "u", "p", "e", Mailbox.Properties(), false)).ParamName);
      Assert.Equal("password", Assert.Throws<ArgumentException>(() => this.protocol.Connect("a", "u", "", "e", Mailbox.Properties(), false)).ParamName);
      Assert.Equal("properties", Assert.Throws<ArgumentNullException>(() => this.protocol.Connect("a", "u", "p", "e", null, false)).ParamName);
      Assert.Equal("path", Assert.Throws<ArgumentException>(() => this.protocol.CreateFolder("")).ParamName);
      Assert.Equal("info", Assert.Throws<ArgumentNullException>(() => this.protocol.DeleteMessage(null)).ParamName);
      // Still zero, so every rejected call failed its argument check before any connect was
      // attempted.
      Assert.Equal(0, this.protocol.Connects);
    }

    [Fact]
    public void Connect_ReconnectsOnlyWhenSomethingChangedOrForced()
    {
      // The second identical Connect and the following ReadMessages must reuse the first
      // connection, so the count stays at 1.
      this.protocol.Connect("a", "u", "p", "e", Mailbox.Properties("port=1"), false);
      this.protocol.Connect("a", "u", "p", "e", Mailbox.Properties("port=1"), false);
      this.protocol.ReadMessages();
      Assert.Equal(1, this.protocol.Connects);

      // The forced call reconnects (2), the changed password reconnects (3) and the added ssl
      // property reconnects (4).
      this.protocol.Connect("a", "u", "p", "e", Mailbox.Properties("port=1"), true);
      this.protocol.Connect("a", "u", "p2", "e", Mailbox.Properties("port=1"), false);
      this.protocol.Connect("a", "u", "p2", "e", Mailbox.Properties("port=1", "ssl=true"), false);
      Assert.Equal(4, this.protocol.Connects);

      // After Disconnect, the next ReadMessages connects again on its own, giving 5.
      this.protocol.Disconnect();
      this.protocol.ReadMessages();
      Assert.Equal(5, this.protocol.Connects);
    }

    [Fact]
    public void Connect_WrapsAFailureInProtocolException()
    {
      this.protocol.Failure = new InvalidOperationException("down");

      ProtocolException ex = Assert.Throws<ProtocolException>(() => this.protocol.Connect("a", "u", "p", "e", Mailbox.Properties(), false));

      // The wrapper has its own fixed message, and the cause is the same object as Failure rather
      // than a copy.
      Assert.Equal("Failed to connect to the mail server.", ex.Message);
      Assert.Same(this.protocol.Failure, ex.InnerException);
      // A failed connect leaves the protocol disconnected.
      Assert.False(this.protocol.Connected);
    }
  }
}
