/*
 * Exception for WebDAV failures, passing a message, a negative error code and optional server
 * response lines on to HttpError.
 */
using System;

namespace Expand.Net
{
  [Serializable]
  public class WebDavError : HttpError
  {
    /// <summary>
    /// NoNameSpaceError takes one argument, the missing namespace, and MultiResponseError takes
    /// three; the other messages are plain text.
    /// </summary>
    public const string  NoNameSpaceError = "Can not find {0} namespace";
    public const string  ResponseError    = "Bad server response";
    public const string  MultiResponseError    = "{0} - error occured while processing {1} {2}";

    public const string  PropertySetError = "The property set is invalid";

    public const Int32   NoNameSpaceErrorCode = -200;
    public const Int32   ResponseErrorCode    = -201;
    public const Int32   PropertySetErrorCode = -202;

    /// <summary>
    /// Passes null as the response text.
    /// </summary>
    public WebDavError(string message, int errorCode) : base(message, errorCode, null)
    {
    }

    public WebDavError(string message, int errorCode, string[] responseText) : base(message, errorCode, responseText)
    {
    }

    public WebDavError(string message, int errorCode, string[] responseText, Exception innerException) : base(message, errorCode, responseText, innerException)
    {
    }
  }  
}
