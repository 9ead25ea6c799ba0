using Xunit;
using SelraNia.EmailGateway.Protocols.Ews;

namespace SelraNia.EmailGateway.Protocols.Tests
{
  public class EwsProtocolTests
  {
    [Fact]
    public void Trivial()
    {
      Assert.False(EwsTools.IsSubjectTruncated("abc"));
    }
  }
}
