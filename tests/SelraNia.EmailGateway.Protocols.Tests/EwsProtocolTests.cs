/*
 * Tests EwsProtocol against a mailbox kept in a fresh temporary folder, passing that folder's file
 * URI as the server address and checking the effects on disk. The constructor fills root/Inbox
 * with the test messages and Dispose deletes the whole root, so every test starts with the same
 * three messages. Message IDs are paths relative to the root, such as "Inbox/1.eml", and Find
 * picks a message by such an ID. The tests cover listing, reading envelopes and attachments,
 * header dumps, folder creation and moves, deletion, reconnecting after Disconnect, trace files,
 * rejection of mse=2003, and the EwsTools subject and ID helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Protocols.Ews;
using Xunit;

namespace SelraNia.EmailGateway.Protocols.Tests
{
  public class EwsProtocolTests : IDisposable
  {
    /// <summary>
    /// A GUID in "N" format, 32 hex digits, gives every test instance its own root, so tests never
    /// share or clash over a folder.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "ews-" + Guid.NewGuid().ToString("N"));
    private readonly EwsProtocol protocol = new EwsProtocol();

    public EwsProtocolTests()
    {
      Mailbox.Fill(Path.Combine(this.root, "Inbox"));
    }

    public void Dispose()
    {
      // Recursive, so folders a test created under root, such as Inbox/Archive or trace, go too.
      Directory.Delete(this.root, true);
    }

    private void Connect(string username, params string[] properties)
    {
      // AbsoluteUri turns the local path into a file URI. The password is fixed and the connect is
      // not forced.
      this.protocol.Connect(new Uri(this.root).AbsoluteUri, username, "secret", Mailbox.Email, Mailbox.Properties(properties), false);
    }

    private IEmailInfo Find(string id)
    {
      // Single throws unless exactly one listed message has the ID, so a deleted or moved message
      // fails the test here.
      return this.protocol.ReadMessages().Single(info => info.ID == id);
    }

    [Fact]
    public void ReadMessages_ListsIdAndSubjectByDateReceived()
    {
      this.Connect("tester", "mse=2010");

      // Each entry is the ID, a space and the subject, and the order 1, 2, 3 is part of the
      // expectation.
      Assert.Equal(new[] { "Inbox/1.eml Quarterly report", "Inbox/2.eml Invoice attached", "Inbox/3.eml Fwd: Meeting notes" },
        this.protocol.ReadMessages().Select(info => info.ID + " " + info.Subject));
    }

    [Fact]
    public void ReadMessage_ReadsEnvelopeBodyAndBothKindsOfAttachment()
    {
      // A username with a backslash-separated prefix and mse=2007 must still read the same
      // mailbox.
      this.Connect(@"SELRANIA\tester", "mse=2007");

      EmailMessage message = this.protocol.ReadMessage(this.Find("Inbox/1.eml"));
      Assert.Equal("Inbox/1.eml", message.Uid);
      // The display name keeps its comma, so "Doe, John" stays one sender rather than two.
      Assert.Equal("Doe, John <john.doe@selrania.test>", message.From.Name + " <" + message.From.Email + ">");
      Assert.Equal(new[] { "jane.roe@selrania.test", "bob@selrania.test" }, message.To.Select(r => r.Email));
      Assert.Equal("Carol", message.CC.Single().Name);
      Assert.Equal("Quarterly report", message.Subject);
      Assert.Contains("the report is due on Friday.", message.Body);
      Assert.Equal(EmailImportance.High, message.Importance);

      // Message 2 carries a file attachment whose decoded bytes are compared exactly, LF line
      // endings included.
      EmailAttachment file = this.protocol.ReadMessage(this.Find("Inbox/2.eml")).Attachments.Single();
      Assert.Equal("invoice.txt", file.Name);
      Assert.Equal("Invoice #42\nTotal: 100 EUR\n", Encoding.ASCII.GetString(file.Content));

      message = this.protocol.ReadMessage(this.Find("Inbox/3.eml"));
      Assert.Equal(EmailImportance.Low, message.Importance);
      // Message 3 carries an attached message, named after its subject plus ".eml", whose content
      // is the message text.
      Assert.Equal("Meeting notes.eml", message.Attachments.Single().Name);
      Assert.Contains("Notes of the meeting.", Encoding.ASCII.GetString(message.Attachments.Single().Content));
    }

    [Fact]
    public void DumpMessage_GivesTheHeaders()
    {
      this.Connect("tester", "mse=2010");

      string dump = this.protocol.DumpMessage(this.Find("Inbox/2.eml"));

      // The dump puts each header name on one line and its value on the next, separated by
      // Environment.NewLine, so the expected text differs between Windows and other systems.
      Assert.Contains("Subject:" + Environment.NewLine + "Invoice attached" + Environment.NewLine, dump);
      Assert.Contains("Content-Type:", dump);
    }

    [Fact]
    public void CreateFolder_MakesTheFolderAndAcceptsAnExistingOne()
    {
      this.Connect("tester", "mse=2010");

      Assert.True(this.protocol.CreateFolder("Archive"));
      // Creating a folder that already exists still returns true.
      Assert.True(this.protocol.CreateFolder("Archive"));
      // The new folder is made under Inbox, the folder the connection reads, not under the root.
      Assert.True(Directory.Exists(Path.Combine(this.root, "Inbox", "Archive")));
    }

    [Fact]
    public void MoveMessage_MovesIntoTheFolderAndGivesItsLocation()
    {
      this.Connect("tester", "mse=2010");
      this.protocol.CreateFolder("Archive");
      string location;

      Assert.True(this.protocol.MoveMessage(this.Find("Inbox/1.eml"), "Archive", out location));

      // The location uses a backslash, unlike the forward slash in message IDs.
      Assert.Equal(@"Inbox\Archive", location);
      Assert.True(File.Exists(Path.Combine(this.root, "Inbox", "Archive", "1.eml")));
      // The moved message drops out of the listing, so 3 becomes 2.
      Assert.Equal(2, this.protocol.ReadMessages().Count);
      // An unknown folder gives a plain Exception with this message. Assert.Throws wants that
      // exact type, so a subclass would fail the test.
      Assert.Equal("Folder 'Nope' not found.", Assert.Throws<Exception>(() => this.protocol.MoveMessage(this.Find("Inbox/2.eml"), "Nope", out location)).Message);
    }

    [Fact]
    public void DeleteMessage_RemovesIt()
    {
      this.Connect("tester", "mse=2010");

      this.protocol.DeleteMessage(this.Find("Inbox/2.eml"));

      // The two remaining messages keep their order.
      Assert.Equal(new[] { "Inbox/1.eml", "Inbox/3.eml" }, this.protocol.ReadMessages().Select(info => info.ID));
    }

    [Fact]
    public void Disconnect_ThenTheNextReadConnectsAgain()
    {
      this.Connect("tester", "mse=2010");

      this.protocol.Disconnect();
      Assert.False(this.protocol.Connected);

      // Reading after Disconnect reconnects without a Connect call and lists all three messages.
      Assert.Equal(3, this.protocol.ReadMessages().Count);
      Assert.True(this.protocol.Connected);
    }

    [Fact]
    public void Trace_WritesNumberedRequestAndResponseFiles()
    {
      string path = Directory.CreateDirectory(Path.Combine(this.root, "trace")).FullName;
      // The trace folder sits inside root, so Dispose removes it. The flags value names both
      // request and response tracing.
      this.Connect("tester", "mse=2010", "ewstraceenabled=true", "ewstraceflags=EwsRequest, EwsResponse", "ewstracepath=" + path);

      this.protocol.ReadMessages();

      // Files are numbered by exchange: the first request goes to 1.EwsRequest.txt and its
      // response to 2.EwsResponse.txt, which lists the subjects.
      Assert.Contains("FindItems Inbox", File.ReadAllText(Path.Combine(path, "1.EwsRequest.txt")));
      Assert.Contains("Quarterly report", File.ReadAllText(Path.Combine(path, "2.EwsResponse.txt")));
    }

    [Fact]
    public void Connect_ToExchange2003_FailsWithProtocolException()
    {
      // The version is rejected while connecting, and the cause is a NotSupportedException.
      ProtocolException ex = Assert.Throws<ProtocolException>(() => this.Connect("tester", "mse=2003"));

      Assert.IsType<NotSupportedException>(ex.InnerException);
    }

    [Fact]
    public void EwsTools_DecodeAnEncodedSubjectAndTellATruncatedOne()
    {
      Encoding koi8 = Encoding.GetEncoding("koi8-r");
      // Builds an RFC 2047 encoded word, =?charset?B?base64?=, from koi8-r bytes.
      string encoded = "=?koi8-r?B?" + Convert.ToBase64String(koi8.GetBytes("Отчёт за квартал")) + "?=";

      Assert.Equal("Отчёт за квартал", EwsTools.DecodeSubject(encoded));
      Assert.Equal("Plain subject", EwsTools.DecodeSubject("Plain subject"));
      // An encoded word cut off before its closing "?=" counts as truncated, while plain text
      // ending in "..." does not.
      Assert.True(EwsTools.IsSubjectTruncated("=?koi8-r?B?8NLJ..."));
      Assert.False(EwsTools.IsSubjectTruncated("Wait..."));
      // The expected result is the bytes of the Base64 text written as uppercase hex pairs, three
      // bytes here.
      Assert.Equal("0102FF", EwsTools.DecodeID("AQL/"));
    }
  }
}
