namespace SelraNia.EmailGateway.Logic.Email
{
  /// <summary>
  /// What a protocol lists of a message: its id in the mailbox and its subject.
  /// </summary>
  public interface IEmailInfo
  {
    string ID { get; }
    string Subject { get; }
  }
}
