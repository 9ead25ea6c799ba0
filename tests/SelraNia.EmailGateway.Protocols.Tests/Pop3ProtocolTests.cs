/*
 * Tests Pop3Protocol against a local POP3 server that serves a Maildir under Mailbox.Served. The
 * constructor refills that Maildir before every test: the messages go into new, cur is emptied and
 * the server's index files are deleted. The tests expect IDs to be sequence numbers, Uid to be the
 * Message-ID, plain text bodies to come back as HTML, and a deletion to show only after
 * Disconnect. They also expect a wrong password and an untrusted TLS certificate to raise
 * ProtocolException.
 */
using System.IO;
using System.Linq;
using System.Text;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Protocols.Pop3;
using Xunit;

namespace SelraNia.EmailGateway.Protocols.Tests
{
  /// <summary>
  /// Against dovecot's POP3 on 127.0.0.1:10110, started by tests/servers.
  /// </summary>
  public class Pop3ProtocolTests
  {
    private readonly Pop3Protocol protocol = new Pop3Protocol();

    public Pop3ProtocolTests()
    {
      // Only new receives the copies, so every test starts with three new messages and an empty
      // cur.
      Mailbox.Fill(Path.Combine(Mailbox.Served, "Maildir", "new"), Path.Combine(Mailbox.Served, "Maildir", "cur"));
      foreach (string file in Directory.GetFiles(Path.Combine(Mailbox.Served, "Maildir"), "dovecot*"))
      {
        File.Delete(file);  // dovecot would keep the UIDs that it gave the same file names before
      }
    }

    private void Connect(string password, params string[] properties)
    {
      // The address is just the host, and the port comes from the "port=10110" property.
      this.protocol.Connect("127.0.0.1", "tester", password, Mailbox.Email, Mailbox.Properties(properties), false);
    }

    [Fact]
    public void ReadMessages_ListsSequenceNumberAndSubject()
    {
      this.Connect("secret", "port=10110");

      // IDs are the POP3 message numbers 1 to 3, in mailbox order.
      Assert.Equal(new[] { "1 Quarterly report", "2 Invoice attached", "3 Fwd: Meeting notes" },
        this.protocol.ReadMessages().Select(info => info.ID + " " + info.Subject));
    }

    [Fact]
    public void ReadMessage_ReadsEnvelopeBodyAndAttachments()
    {
      this.Connect("secret", "port=10110");
      var list = this.protocol.ReadMessages();

      EmailMessage message = this.protocol.ReadMessage(list[0]);
      // Uid is the message's Message-ID without angle brackets, not its sequence number.
      Assert.Equal("plain-1@selrania.test", message.Uid);
      Assert.Equal("Doe, John <john.doe@selrania.test>", message.From.Name + " <" + message.From.Email + ">");
      Assert.Equal(new[] { "Roe, Jane", "Bob" }, message.To.Select(r => r.Name));
      Assert.Equal("carol@selrania.test", message.CC.Single().Email);
      Assert.Equal("Quarterly report", message.Subject);
      // The plain text body comes back as HTML: each line ends in <br />, the characters <, > and
      // & become &lt;, &gt; and &amp;, and the whole is wrapped in <body>.
      Assert.Equal("<body>Hello team,<br />the report is due on Friday.<br />Questions to Jane &lt;jane.roe@selrania.test&gt; &amp; Bob.<br /></body>",
        message.Body);
      Assert.Equal(EmailImportance.High, message.Importance);

      message = this.protocol.ReadMessage(list[1]);
      // An HTML body is expected as it stands.
      Assert.StartsWith("<html>", message.Body);
      Assert.Equal("invoice.txt", message.Attachments.Single().Name);
      Assert.Equal("Invoice #42\nTotal: 100 EUR\n", Encoding.ASCII.GetString(message.Attachments.Single().Content));

      message = this.protocol.ReadMessage(list[2]);
      Assert.Equal("Meeting notes.eml", message.Attachments.Single().Name);
      Assert.Contains("Notes of the meeting.", Encoding.ASCII.GetString(message.Attachments.Single().Content));
    }

    [Fact]
    public void DeleteMessage_IsGoneOnceDisconnected()
    {
      this.Connect("secret", "port=10110");

      this.protocol.DeleteMessage(this.protocol.ReadMessages()[1]);
      // POP3 removes a message marked with DELE only when the session ends with QUIT, so the
      // deletion shows only after Disconnect.
      this.protocol.Disconnect();

      Assert.False(this.protocol.Connected);
      // ReadMessages reconnects on its own and lists two messages.
      Assert.Equal(new[] { "Quarterly report", "Fwd: Meeting notes" }, this.protocol.ReadMessages().Select(info => info.Subject));
    }

    [Fact]
    public void Connect_WithAWrongPassword_FailsWithProtocolException()
    {
      Assert.Throws<ProtocolException>(() => this.Connect("wrong", "port=10110"));
      // A failed login leaves the protocol disconnected.
      Assert.False(this.protocol.Connected);
    }

    [Fact]
    public void Connect_WithSsl_RefusesACertificateThisMachineDoesNotTrust()
    {
      ProtocolException ex = Assert.Throws<ProtocolException>(() => this.Connect("secret", "port=10110", "ssl=true"));

      // The TLS failure from the Rebex library is kept as the inner exception.
      Assert.IsType<Rebex.Net.TlsException>(ex.InnerException);
    }
  }
}
