using System;

namespace SelraNia.EmailGateway.Logic.Errors
{
  /// <summary>
  /// A failure of an email protocol, with the cause as its inner exception.
  /// </summary>
  public class ProtocolException : Exception
  {
    public ProtocolException(string message, Exception inner)
      : base(message, inner)
    {
    }
  }
}
