/*
 * Imports kernel32 message functions and wraps FormatMessageA to turn numeric error codes into
 * readable text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Expand.Net
{
  internal sealed class Win32 
  {
    const string Kernel32Dll = "kernel32.dll";

    public const int FORMAT_MESSAGE_FROM_HMODULE    = 0x00000800;
    public const int FORMAT_MESSAGE_FROM_SYSTEM     = 0x00001000;
    public const int FORMAT_MESSAGE_IGNORE_INSERTS  = 0x00000200;

    [DllImport(Kernel32Dll, SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
    public static extern int FormatMessageA(
      int dwFlags,
      HandleRef lpSource,
      int    dwMessageId,
      int    dwLanguageId,
      StringBuilder lpBuffer,
      int    nSize,
      IntPtr va_list_arguments
      );

    [DllImport(Kernel32Dll, CharSet = CharSet.Ansi, ExactSpelling = true)]
    public static extern IntPtr GetModuleHandleA(string lpModuleName);

    /// <summary>
    /// The system's message text for an error code (Win32, SSPI or CryptoAPI), or the code in hex
    /// when the system has none.
    /// </summary>
    public static string GetErrorText(int errorCode)
    {
      StringBuilder buffer = new StringBuilder(1024);
      // Ignoring inserts keeps placeholders such as %1 literal, since no argument list is passed;
      // language 0 lets the system pick one.
      int length = FormatMessageA(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS,
        new HandleRef(null, IntPtr.Zero), errorCode, 0, buffer, buffer.Capacity, IntPtr.Zero);
      // The call returns the number of characters written, zero on failure; Trim removes any
      // trailing line break.
      if (length > 0)
        return buffer.ToString().Trim();
      // Eight hex digits in two's complement, so -1 gives "Error 0xFFFFFFFF".
      return "Error 0x" + errorCode.ToString("X8");
    }
  }
}
