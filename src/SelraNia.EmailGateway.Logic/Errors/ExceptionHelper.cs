/*
 * Argument guards: null throws ArgumentNullException, and an empty string then throws
 * ArgumentException, both naming the parameter; whitespace-only strings pass.
 */
using System;

namespace SelraNia.EmailGateway.Logic.Errors
{
  public static class ExceptionHelper
  {
    public static void ThrowIfArgumentNull(object value, string name)
    {
      if (value == null)
      {
        throw new ArgumentNullException(name);
      }
    }

    public static void ThrowIfArgumentNullOrEmpty(string value, string name)
    {
      ThrowIfArgumentNull(value, name);

      if (value.Length == 0)
      {
        throw new ArgumentException("Argument can't be empty.", name);
      }
    }
  }
}
