/*
 * Shared helpers for the protocol tests: the test mailbox address, the folder the local servers
 * read from, refilling folders with the test messages, and building connection properties. Fill
 * clears every given folder and copies the messages only into the first. Properties turns
 * "key=value" strings into the NameValueCollection that Connect takes.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace SelraNia.EmailGateway.Protocols.Tests
{
  /// <summary>
  /// Fresh copies of the test mailbox, and the folder that tests/servers serves.
  /// </summary>
  static class Mailbox
  {
    public const string Email = "tester@selrania.test";
    /// <summary>
    /// The MAILBOX environment variable overrides the default path.
    /// </summary>
    public static readonly string Served = Environment.GetEnvironmentVariable("MAILBOX") ?? "/tmp/selrania-mailbox";
    /// <summary>
    /// Resolved from the test binary's folder, four levels up, then mailbox/Inbox.
    /// </summary>
    private static readonly string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../mailbox/Inbox");

    /// <summary>
    /// Empties the folders, then copies the test messages into the first.
    /// </summary>
    public static void Fill(params string[] folders)
    {
      // Needs at least one folder, because the copy below reads folders[0] and throws on an empty
      // array.
      foreach (string folder in folders)
      {
        Directory.CreateDirectory(folder);
        foreach (string directory in Directory.GetDirectories(folder))
        {
          Directory.Delete(directory, true);
        }
        foreach (string file in Directory.GetFiles(folder))
        {
          File.Delete(file);
        }
      }
      foreach (string file in Directory.GetFiles(source))
      {
        // File.Copy does not overwrite, so the folder has to be emptied above or this would throw
        // for a file left by an earlier test.
        File.Copy(file, Path.Combine(folders[0], Path.GetFileName(file)));
      }
    }

    public static NameValueCollection Properties(params string[] pairs)
    {
      NameValueCollection properties = new NameValueCollection();
      foreach (string pair in pairs)
      {
        // The key is the text before the first '=', and the value is everything after it, so
        // "fbaData=flags=0&trusted=0" gives key fbaData and value "flags=0&trusted=0". A pair
        // without '=' gives the whole text as both key and value.
        properties.Add(pair.Split('=')[0], pair.Substring(pair.IndexOf('=') + 1));
      }
      return properties;
    }
  }
}
