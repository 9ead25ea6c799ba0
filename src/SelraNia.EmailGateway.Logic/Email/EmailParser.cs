using System.Collections.Generic;
using System.Text;

namespace SelraNia.EmailGateway.Logic.Email
{
  public static class EmailParser
  {
    /// <summary>
    /// Splits a header such as <c>"Doe, John" &lt;john@x&gt;, Jane &lt;jane@x&gt;</c> into its addresses;
    /// a separator inside quotes does not split.
    /// </summary>
    public static List<string> Parse(string text, char separator)
    {
      List<string> result = new List<string>();
      StringBuilder current = new StringBuilder();
      bool quoted = false;

      foreach (char c in (text ?? string.Empty) + separator)
      {
        if (c == '"')
        {
          quoted = !quoted;
        }

        if (c == separator && !quoted)
        {
          string address = current.ToString().Trim();
          if (address.Length > 0)
          {
            result.Add(address);
          }
          current.Length = 0;
        }
        else
        {
          current.Append(c);
        }
      }

      return result;
    }
  }
}
