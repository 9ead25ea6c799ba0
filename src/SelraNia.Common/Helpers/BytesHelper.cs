/*
 * Copies a stream, from its current position to the end, into a new byte array.
 */
using System.IO;

namespace SelraNia.Common.Helpers
{
  public static class BytesHelper
  {
    public static byte[] StreamToBytes(Stream stream)
    {
      using (MemoryStream memory = new MemoryStream())
      {
        stream.CopyTo(memory);
        return memory.ToArray();
      }
    }
  }
}
