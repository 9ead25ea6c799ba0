/*
 * Tests WebDavProtocol against a local HTTP server on port 10080 that serves Mailbox.Served/Inbox.
 * The constructor refills that folder before every test. Message IDs are full URLs, the Inbox
 * address plus "/" and the file name. Attachments are expected under both mse=2003 and mse=2007,
 * with and without forms-based login. DumpMessage must return the file's source unchanged. A wrong
 * password shows up as a 401 at the first read, and mse=2010 is rejected while connecting.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Protocols.WebDav;
using Xunit;

namespace SelraNia.EmailGateway.Protocols.Tests
{
  /// <summary>
  /// Against the Exchange WebDAV stand-in on 127.0.0.1:10080, started by tests/servers.
  /// </summary>
  public class WebDavProtocolTests
  {
    private const string Address = "http://127.0.0.1:10080/exchange/tester/Inbox";
    private readonly WebDavProtocol protocol = new WebDavProtocol();

    public WebDavProtocolTests()
    {
      Mailbox.Fill(Path.Combine(Mailbox.Served, "Inbox"));
    }

    private void Connect(string password, params string[] properties)
    {
      this.protocol.Connect(Address, "tester", password, Mailbox.Email, Mailbox.Properties(properties), false);
    }

    private IEmailInfo Find(string name)
    {
      // Single throws unless exactly one listed URL matches, so a removed message fails here.
      return this.protocol.ReadMessages().Single(info => info.ID == Address + "/" + name);
    }

    [Fact]
    public void ReadMessages_ListsUrlAndSubject()
    {
      this.Connect("secret");

      // No mse property is given, so the protocol's default handling applies.
      Assert.Equal(new[] { Address + "/1.eml Quarterly report", Address + "/2.eml Invoice attached", Address + "/3.eml Fwd: Meeting notes" },
        this.protocol.ReadMessages().Select(info => info.ID + " " + info.Subject));
    }

    [Fact]
    public void ReadMessage_ReadsEnvelopeBodyAndRecipients()
    {
      this.Connect("secret");

      EmailMessage message = this.protocol.ReadMessage(this.Find("1.eml"));

      Assert.Equal("plain-1@selrania.test", message.Uid);
      Assert.Equal("Doe, John <john.doe@selrania.test>", message.From.Name + " <" + message.From.Email + ">");
      // Names with commas stay whole, as in "Roe, Jane".
      Assert.Equal(new[] { "Roe, Jane <jane.roe@selrania.test>", "Bob <bob@selrania.test>" }, message.To.Select(r => r.Name + " <" + r.Email + ">"));
      Assert.Equal("carol@selrania.test", message.CC.Single().Email);
      Assert.Equal("Quarterly report", message.Subject);
      Assert.Contains("the report is due on Friday.", message.Body);
      Assert.Equal(EmailImportance.High, message.Importance);
      // Message 1 has no attachments.
      Assert.Empty(message.Attachments);
    }

    [Theory]
    [InlineData("mse=2003")]
    [InlineData("mse=2007")]
    public void ReadMessage_ReadsAttachmentsByGetIn2003AndByPropfindIn2007(string mse)
    {
      // Runs once for each version, so both ways of fetching attachments that the test name gives
      // must yield the same name and bytes.
      this.Connect("secret", mse);

      EmailAttachment file = this.protocol.ReadMessage(this.Find("2.eml")).Attachments.Single();
      EmailAttachment item = this.protocol.ReadMessage(this.Find("3.eml")).Attachments.Single();

      Assert.Equal("invoice.txt", file.Name);
      Assert.Equal("Invoice #42\nTotal: 100 EUR\n", Encoding.ASCII.GetString(file.Content));
      Assert.Equal("Meeting notes.eml", item.Name);
      Assert.Contains("Notes of the meeting.", Encoding.ASCII.GetString(item.Content));
    }

    [Theory]
    [InlineData("mse=2003")]
    [InlineData("mse=2007")]
    public void Connect_WithFormsBasedLogin_ReadsTheMailbox(string mse)
    {
      // The fbaData value contains '=' itself and reaches Connect whole, because Properties splits
      // only at the first '='.
      this.Connect("secret", "fba=true", mse, "fbaData=flags=0&trusted=0");

      Assert.Equal("Invoice attached", this.protocol.ReadMessage(this.Find("2.eml")).Subject);
    }

    [Fact]
    public void DumpMessage_GivesTheSource()
    {
      this.Connect("secret");

      // The dump must equal the served file's text exactly.
      Assert.Equal(File.ReadAllText(Path.Combine(Mailbox.Served, "Inbox", "2.eml")), this.protocol.DumpMessage(this.Find("2.eml")));
    }

    [Fact]
    public void CreateFolder_MakesTheFolderAndAcceptsAnExistingOne()
    {
      this.Connect("secret");

      Assert.True(this.protocol.CreateFolder("Archive"));
      // Creating an existing folder still returns true.
      Assert.True(this.protocol.CreateFolder("Archive"));
      Assert.True(Directory.Exists(Path.Combine(Mailbox.Served, "Inbox", "Archive")));
    }

    [Fact]
    public void MoveMessage_MovesIntoTheFolderAndGivesItsLocation()
    {
      this.Connect("secret");
      this.protocol.CreateFolder("Archive");
      string location;

      Assert.True(this.protocol.MoveMessage(this.Find("1.eml"), "Archive", out location));

      // The location contains a double slash between the Inbox address and the folder.
      Assert.Equal(Address + "//Archive/1.eml", location);
      Assert.True(File.Exists(Path.Combine(Mailbox.Served, "Inbox", "Archive", "1.eml")));
      // The moved message no longer appears under Inbox, so 3 becomes 2.
      Assert.Equal(2, this.protocol.ReadMessages().Count);
    }

    [Fact]
    public void DeleteMessage_RemovesIt()
    {
      this.Connect("secret");

      this.protocol.DeleteMessage(this.Find("2.eml"));

      Assert.Equal(new[] { "Quarterly report", "Fwd: Meeting notes" }, this.protocol.ReadMessages().Select(info => info.Subject));
    }

    [Fact]
    public void Disconnect_ThenTheNextReadConnectsAgain()
    {
      this.Connect("secret");

      this.protocol.Disconnect();
      Assert.False(this.protocol.Connected);

      // The read reconnects after Disconnect and lists all three messages.
      Assert.Equal(3, this.protocol.ReadMessages().Count);
    }

    [Fact]
    public void ReadMessages_WithAWrongPassword_CarriesTheServersAnswer()
    {
      // Connect with a wrong password does not throw. The server's 401 (Unauthorized) surfaces at
      // the first read, and ThrowsAny accepts any exception type.
      this.Connect("wrong");

      Assert.Contains("401", Assert.ThrowsAny<Exception>(() => this.protocol.ReadMessages()).Message);
    }

    [Fact]
    public void Connect_ToExchange2010_FailsWithProtocolException()
    {
      // The version is refused while connecting, with a NotSupportedException as the cause.
      ProtocolException ex = Assert.Throws<ProtocolException>(() => this.Connect("secret", "mse=2010"));

      Assert.IsType<NotSupportedException>(ex.InnerException);
    }
  }
}
