/*
 * Three importance levels numbered 0 to 2; EmailMessage starts at Normal.
 */
namespace SelraNia.EmailGateway.Logic.Email
{
  public enum EmailImportance
  {
    Low = 0,
    Normal = 1,
    High = 2
  }
}
