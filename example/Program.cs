/*
 * Picks a protocol from the first argument, connects with the address, username, password and
 * email plus any NAME=VALUE pairs as properties, runs one command and disconnects. Commands that
 * name a message list the mailbox again and look the id up, so they take the ID that list prints.
 * The exit code is 2 for too few arguments, 1 for any exception (its chain of messages is
 * printed), and 0 on success.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Protocols.Ews;
using SelraNia.EmailGateway.Protocols.Pop3;
using SelraNia.EmailGateway.Protocols.WebDav;

namespace SelraNia.EmailGateway.Protocols.Example
{
  /// <summary>
  /// Runs one job of a protocol against a mailbox and prints what came back.
  /// </summary>
  class Program
  {
    private const string Usage = "usage: Example.exe ews|pop3|webdav ADDRESS USERNAME PASSWORD EMAIL [NAME=VALUE ...] " +
      "list | read ID | dump ID | mkdir FOLDER | move ID FOLDER | delete ID";

    static int Main(string[] args)
    {
      // Six is the minimum: the protocol, the four connection arguments and the command;
      // properties are optional.
      if (args.Length < 6)
      {
        Console.Error.WriteLine(Usage);
        return 2;
      }

      try
      {
        // Any word other than ews or pop3 selects WebDAV.
        IEmailProtocol protocol = args[0] == "ews" ? new EwsProtocol() : args[0] == "pop3" ? (IEmailProtocol)new Pop3Protocol() : new WebDavProtocol();
        NameValueCollection properties = new NameValueCollection();
        // Property pairs start after the five fixed arguments, and the loop stops at the first
        // argument without '=', leaving i on the command; for example "ews A U P me@x Timeout=30
        // read 5" gives one property, the command read and the args [5].
        int i = 5;
        for (; i < args.Length && args[i].Contains("="); i++)
        {
          // Splitting into at most two parts keeps any further '=' in the value, so A=b=c gives
          // the name A and the value b=c.
          string[] pair = args[i].Split(new char[] { '=' }, 2);
          properties.Add(pair[0], pair[1]);
        }

        protocol.Connect(args[1], args[2], args[3], args[4], properties, false);
        // If every argument after the email holds '=', i equals args.Length here, and the indexing
        // throws; the handler reports that with exit code 1.
        Run(protocol, args[i], args.Skip(i + 1).ToArray());
        protocol.Disconnect();
        return 0;
      }
      catch (Exception ex)
      {
        // Walks the inner-exception chain so that a wrapped cause is printed under the outer
        // message.
        for (Exception e = ex; e != null; e = e.InnerException)
        {
          Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
        }
        return 1;
      }
    }

    private static void Run(IEmailProtocol protocol, string command, string[] args)
    {
      string location;
      // Message commands read the id from args[0], and move also reads the folder from args[1]; a
      // missing one throws IndexOutOfRangeException, which Main reports.
      switch (command)
      {
        case "list":
          foreach (EmailInfo info in protocol.ReadMessages())
          {
            Console.WriteLine("{0}\t{1}", info.ID, info.Subject);
          }
          break;
        case "read":
          EmailMessage message = protocol.ReadMessage(Find(protocol, args[0]));
          Console.WriteLine("Uid: {0}\nFrom: {1}\nTo: {2}\nCc: {3}\nSubject: {4}\nImportance: {5}\nBody: {6}",
            message.Uid, Format(message.From), string.Join("; ", message.To.Select(Format)), string.Join("; ", message.CC.Select(Format)),
            message.Subject, message.Importance, message.Body);
          foreach (EmailAttachment attachment in message.Attachments)
          {
            // An attachment with null content counts as 0 bytes.
            Console.WriteLine("Attachment: {0} ({1} bytes)", attachment.Name, attachment.Content == null ? 0 : attachment.Content.Length);
          }
          break;
        case "dump":
          Console.WriteLine(protocol.DumpMessage(Find(protocol, args[0])));
          break;
        case "mkdir":
          Console.WriteLine("Created: {0}", protocol.CreateFolder(args[0]));
          break;
        case "move":
          // MoveMessage fills location through its out parameter before the format call reads it,
          // because arguments are evaluated left to right.
          Console.WriteLine("Moved: {0}\nLocation: {1}", protocol.MoveMessage(Find(protocol, args[0]), args[1], out location), location);
          break;
        case "delete":
          protocol.DeleteMessage(Find(protocol, args[0]));
          Console.WriteLine("Deleted: {0}", args[0]);
          break;
        default:
          // Main prints the usage text carried by this exception and returns 1.
          throw new ArgumentException(Usage);
      }
    }

    /// <summary>
    /// The listed message with that id, as a caller reads it from the list.
    /// </summary>
    private static IEmailInfo Find(IEmailProtocol protocol, string id)
    {
      // The id must match exactly, since string == compares ordinally and is case-sensitive; an
      // unknown id throws before the protocol changes anything.
      IEmailInfo info = protocol.ReadMessages().FirstOrDefault(m => m.ID == id);
      if (info == null)
      {
        throw new ArgumentException(string.Format("No message '{0}' in the list.", id));
      }
      return info;
    }

    private static string Format(RecipientInfo recipient)
    {
      // A null recipient prints as an empty string instead of throwing.
      return recipient == null ? string.Empty : string.Format("{0} <{1}>", recipient.Name, recipient.Email);
    }
  }
}
