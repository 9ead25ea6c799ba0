/*
 * Holds the keys under which protocol settings are looked up in the property collection passed to
 * Connect; the WebDAV protocol reads Fba, FbaData and Mse.
 */
namespace SelraNia.EmailGateway.Protocols
{
  sealed class PropertyNames
  {
    public const string Fba = "fba";
    public const string FbaData = "fbaData";
    public const string Mse = "mse";
    public const string Port = "port";
    public const string Ssl = "ssl";

    public const string EwsTraceEnabled = "ewstraceenabled";
    public const string EwsTraceFlags = "ewstraceflags";
    public const string EwsTracePath = "ewstracepath";
  }
}
