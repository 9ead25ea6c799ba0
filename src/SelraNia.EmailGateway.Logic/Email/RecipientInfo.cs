/*
 * The email address and display name of one sender or recipient; the constructor takes the email
 * first, then the name.
 */
namespace SelraNia.EmailGateway.Logic.Email
{
  public class RecipientInfo
  {
    private readonly string email;
    private readonly string name;

    public RecipientInfo(string email, string name)
    {
      this.email = email;
      this.name = name;
    }

    public string Email
    {
      get { return this.email; }
    }

    public string Name
    {
      get { return this.name; }
    }
  }
}
