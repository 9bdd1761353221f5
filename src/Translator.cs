/*
 * Converts between strings and bytes using a named character set, and falls back to ASCII when the
 * name is empty or cannot be resolved.
 */
namespace Expand.Net {
	using System;
  using System.Text;

  public sealed class Translator {
    private Translator() {
    }

    /// <summary>
    /// Only NotSupportedException and ArgumentException lead to the ASCII fallback. Any other
    /// exception propagates.
    /// </summary>
    public static byte[] GetBytes (string text, string charSet) {
      if (!StringUtils.IsEmpty (charSet)) {
        try {
          return Encoding.GetEncoding (charSet).GetBytes (text);
        } catch (NotSupportedException) {
        } catch (ArgumentException) {
        }
      }
      return Encoding.ASCII.GetBytes (text);
    }

    /// <summary>
    /// Turns a null array into a count of 0 and passes it on.
    /// </summary>
    public static string GetString (byte[] bytes, string charSet) {
      int count = (bytes != null ? bytes.Length : 0);
      return GetString (bytes, 0, count, charSet);
    }

    public static string GetString (byte[] bytes, int index, int count, string charSet) {
      return GetEncoding (charSet).GetString (bytes, index, count);
    }

    /// <summary>
    /// Catches any exception from the lookup, unlike GetBytes, and returns ASCII.
    /// </summary>
    public static Encoding GetEncoding (string charSet) {
      if (!StringUtils.IsEmpty (charSet)) {
        try {
          return Encoding.GetEncoding (charSet);
        } catch {
        }
      }
      return Encoding.ASCII;
    }
  }
}
