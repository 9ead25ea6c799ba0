/*
 * Holds an attachment's name and content exactly as given; Content may be null, which the example
 * prints as zero bytes.
 */
namespace SelraNia.EmailGateway.Logic.Email
{
  public class EmailAttachment
  {
    private readonly string name;
    private readonly byte[] content;

    public EmailAttachment(string name, byte[] content)
    {
      this.name = name;
      this.content = content;
    }

    public string Name
    {
      get { return this.name; }
    }

    public byte[] Content
    {
      get { return this.content; }
    }
  }
}
