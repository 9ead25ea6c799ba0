using System.Diagnostics;

namespace SelraNia.Common.Logging
{
  public static class Log
  {
    /// <summary>
    /// The caller's stack trace, for the log.
    /// </summary>
    public static string GetStackTrace()
    {
      return new StackTrace(1, true).ToString();
    }
  }
}
