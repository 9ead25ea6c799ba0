/*
 * Contract for one mail protocol. The example calls Connect first, lists messages, passes a listed
 * IEmailInfo to the read, move, delete and dump calls, then calls Disconnect. MoveMessage reports
 * the message's new location through its out parameter.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace SelraNia.EmailGateway.Logic.Email
{
  /// <summary>
  /// A mailbox the gateway reads through one email protocol.
  /// </summary>
  public interface IEmailProtocol
  {
    bool Connected { get; }
    void Connect(string address, string username, string password, string email, NameValueCollection properties, bool force);
    void Disconnect();
    List<EmailInfo> ReadMessages();
    EmailMessage ReadMessage(IEmailInfo info);
    void DeleteMessage(IEmailInfo info);
    bool CreateFolder(string path);
    bool MoveMessage(IEmailInfo info, string path, out string location);
    string DumpMessage(IEmailInfo info);
  }
}
