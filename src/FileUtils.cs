/*
 * Static helpers for Windows-style path strings: adding and removing backslashes, joining a base
 * and a relative path into a full path, and replacing characters Windows forbids in names.
 */
using System;
using System.IO;

namespace Expand.Net
{
  public sealed class FileUtils
  {
    private static string NormalizePath(string path)
    {
      return FileUtils.RemoveTrailingBackSlash(Path.GetFullPath(path));
    }

    private FileUtils() { }

    public static string AddTrailingBackSlash(string path)
    {
      if (!StringUtils.IsEmpty(path) &&
          (path[path.Length - 1] != '\\'))
        path = path + "\\";
      return path;
    }

    public static string RemoveTrailingBackSlash(string path)
    {
      // A bare root such as "C:\" equals its root plus a backslash and is kept as is; any other
      // path loses every trailing slash of either kind, so "C:\dir\" becomes "C:\dir".
      if (Path.IsPathRooted(path) &&
          Object.Equals(Path.GetPathRoot(path), FileUtils.AddTrailingBackSlash(path)))
        return path;

      return path.TrimEnd(new Char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
    }

    public static string RemoveLeadingBackSlash(string path)
    {
      if ((!StringUtils.IsEmpty(path)) &&
          (path[0] == '\\'))
      {
        return path.Remove(0, 1);
      }
      else
        return path;
    }

    public static string CombinePath(string basePath, string relativePath)
    {
      if (StringUtils.IsEmpty(basePath))
        basePath = ".\\";

      // With no relative part the base is only trimmed, not made absolute.
      if (StringUtils.IsEmpty(relativePath))
        return FileUtils.RemoveTrailingBackSlash(basePath);
      else
      {
        basePath = Path.GetFullPath(basePath);
        // Example: base "C:\a" and relative "..\b" resolve to "C:\b".
        return NormalizePath(Path.Combine(basePath, relativePath));
      }
    }

    private static string invalidChars = @"""*/:<>?\|";
    public static string NormalizeWin32Path(string path, string replaceWith)
    {
      string result = String.Empty;

      for (int i = 0; i < path.Length; i++)
      {
        char ch = path[i];

        if (invalidChars.IndexOf(ch) > -1)
          result += replaceWith;
        else
          result += ch.ToString();
      }
      // Only one trailing space or dot is dropped, so "a.." becomes "a."; a name left empty
      // becomes "_".
      if (!StringUtils.IsEmpty(result) &&
          (invalidLastChars.IndexOf(result[result.Length - 1]) > -1))
      {
        result = result.Substring(0, result.Length - 1);

        if (StringUtils.IsEmpty(result))
          result = "_";
      }
      return result;
    }

    private static string invalidLastChars = " .";
  }
}
