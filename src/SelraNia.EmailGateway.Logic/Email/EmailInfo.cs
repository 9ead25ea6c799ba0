/*
 * An id and subject fixed at construction, as ReadMessages returns them and the example's list and
 * Find match by ID.
 */
namespace SelraNia.EmailGateway.Logic.Email
{
  public class EmailInfo : IEmailInfo
  {
    private readonly string id;
    private readonly string subject;

    public EmailInfo(string id, string subject)
    {
      this.id = id;
      this.subject = subject;
    }

    public string ID
    {
      get { return this.id; }
    }

    public string Subject
    {
      get { return this.subject; }
    }
  }
}
