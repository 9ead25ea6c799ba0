using log4net;

namespace SelraNia.EmailGateway.Logic.Tools
{
  public static class LogTool
  {
    /// <summary>
    /// The gateway's log; the host configures log4net.
    /// </summary>
    public static readonly ILog Instance = LogManager.GetLogger(typeof(LogTool));
  }
}
