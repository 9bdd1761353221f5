/*
 * Data holders for parsed WebDAV replies: namespace prefix mappings, properties, server
 * capabilities and locks, each kept in a typed CollectionBase list. WebDavPropertyList keeps a
 * reference to a namespace list given at construction and reads it on every lookup, so prefixes
 * must be registered there before properties are searched for by unqualified name. A missing
 * namespace raises WebDavError with NoNameSpaceErrorCode.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Expand.Net
{
  #region WebDavNameSpace
  public class WebDavNameSpace
  {
    public WebDavNameSpace()
    {

    }

    public WebDavNameSpace(string prefix, string nameSpace)
    {
      this.prefix     = prefix;
      this.nameSpace  = nameSpace;
    }

    private string prefix;
    public string Prefix
    {
      get { return prefix; }
      set { prefix = value; }
    }

    private string nameSpace;
    public string NameSpace
    {
      get { return nameSpace; }
      set { nameSpace = value; }
    }
  }
  #endregion

  #region WebDavNameSpaceList
  public class WebDavNameSpaceList : CollectionBase
  {
    public WebDavNameSpaceList() : base()
    {

    }

    public void Add(WebDavNameSpace item)
    {
      // Adding through List runs CollectionBase validation and insert hooks, unlike writing to
      // InnerList.
      base.List.Add(item);
    }

    /// <summary>
    /// Compares namespace URIs with ordinal, case-sensitive equality and returns the first match,
    /// so with duplicates the earliest added wins; null when none matches.
    /// </summary>
    public WebDavNameSpace ItemByNameSpace(string nameSpace)
    {
      foreach (WebDavNameSpace item in this)
      {
        if (item.NameSpace == nameSpace)
          return item;
      }
      return null;
    }

    /// <summary>
    /// Returns the prefix mapped to the "DAV:" namespace, such as "D" for ("D", "DAV:"), and throws
    /// rather than returning null when that namespace is not registered.
    /// </summary>
    public string GetDavPrefix()
    {
      WebDavNameSpace item = ItemByNameSpace("DAV:");
      if (item == null)
        throw new WebDavError(
          String.Format(WebDavError.NoNameSpaceError, "DAV:"),
          WebDavError.NoNameSpaceErrorCode);

      return item.Prefix;
    }

    public WebDavNameSpace this[int index]
    {
      // Reads InnerList directly, so an index outside the list throws ArgumentOutOfRangeException.
      get { return (WebDavNameSpace)this.InnerList[index]; }
    }
  }
  #endregion

  #region WebDavProperty
  public class WebDavProperty
  {
    public WebDavProperty(string uri, string name, string theValue, int statusCode, string description)
    {
      this.uri = uri;
      this.name = name;
      this.theValue = theValue;
      this.statusCode = statusCode;
      this.description = description;
    }

    private string uri;
    public string Uri
    {
      get { return uri; }
    }

    private string name;
    public string Name
    {
      get { return name; }
    }

    private string theValue;
    public string Value
    {
      get { return theValue; }
    }

    private int statusCode;
    public int StatusCode
    {
      get { return statusCode; }
    }

    private string description;
    public string Description
    {
      get { return description; }
    }

    /// <summary>
    /// The only writable member; the constructor leaves it null.
    /// </summary>
    private string tag;
    public string Tag
    {
      get { return tag; }
      set { tag = value; }
    }
  }
  #endregion

  #region WebDavPropertyList
  public class WebDavPropertyList : CollectionBase
  {
    private WebDavNameSpaceList nameSpaces;

    /// <summary>
    /// Turns a local name into prefix:name. A name containing a colon, or an empty one, is returned
    /// as given; an empty namespace selects the DAV: prefix. Example: with ("D", "DAV:")
    /// registered, "getetag" becomes "D:getetag".
    /// </summary>
    private String GetFullName(string name, string nameSpace)
    {
      if (StringUtils.IsEmpty(name) || (name.IndexOf(":") > -1))
        return name;

      if (StringUtils.IsEmpty(nameSpace))
        return nameSpaces.GetDavPrefix() + ":" + name;

      WebDavNameSpace item = nameSpaces.ItemByNameSpace(nameSpace);
      if (item == null)
        throw new WebDavError(
          String.Format(WebDavError.NoNameSpaceError, nameSpace),
          WebDavError.NoNameSpaceErrorCode);

      return item.Prefix + ":" + name;
    }

    public WebDavPropertyList(WebDavNameSpaceList nameSpaces) : base()
    {
      this.nameSpaces = nameSpaces;
    }

    public void Add(WebDavProperty item)
    {
      base.List.Add(item);
    } 

    public WebDavProperty FindItem(string uri, string name, string nameSpace)
    {
      string fullName = GetFullName(name, nameSpace);

      foreach(WebDavProperty item in this)
      {
        // The URI matches regardless of case in the invariant culture, the name only exactly; the
        // first match is returned.
        if ((String.Compare(item.Uri, uri, true, CultureInfo.InvariantCulture) == 0) && (item.Name == fullName))
          return item;
      }
      return null;
    }

    /// <summary>
    /// Looks the name up in the DAV: namespace unless it already carries a prefix.
    /// </summary>
    public WebDavProperty FindItem(string uri, string name)
    {
      return FindItem(uri, name, String.Empty);
    }

    public WebDavProperty this[int index]
    {
      get { return (WebDavProperty)this.InnerList[index]; }
    }
  }
  #endregion

  #region WebDavCapabilities
  public class WebDavCapabilities
  {
    private string webDavClass;
    private string[] publicMethods;
    private string[] allowedMethods;

    private string[] ParseMethods(string source)
    {
      // Entries are trimmed of surrounding whitespace; a null result from the split is returned
      // unchanged.
      string[] result = StringUtils.ExtractWords(source, new char[] { ',' });
      if (result != null)
      {
        for (int i = 0; i < result.Length; i++)
          result[i] = result[i].Trim();
      }

      return result;
    }

    /// <summary>
    /// Replaces all three capability values from a raw response header: the DAV class and the
    /// Public and Allow method lists.
    /// </summary>
    public void ParseHeader(string[] header)
    {
      HeaderFieldList fieldList = new HeaderFieldList();
      // Fields are indexed from the first header line before any value is read.
      HeaderFieldList.GetHeaderFieldList(0, header, fieldList);
      Clear();
      webDavClass = HeaderFieldList.GetHeaderFieldValue(header, fieldList, "DAV");
      publicMethods = ParseMethods(HeaderFieldList.GetHeaderFieldValue(header, fieldList, "Public"));
      allowedMethods = ParseMethods(HeaderFieldList.GetHeaderFieldValue(header, fieldList, "Allow"));
    }

    public void Clear()
    {
      // The class becomes an empty string while both method lists become null, so callers check
      // each differently.
      webDavClass     = String.Empty;
      publicMethods   = null;
      allowedMethods  = null;
    }

    public string WebDavClass
    {
      get { return webDavClass; }
    }

    public string[] PublicMethods
    {
      get { return publicMethods; }
    }

    public string[] AllowedMethods
    {
      get { return allowedMethods; }
    }
  }
  #endregion

  #region WebDavLock
  public class WebDavLock
  {
    /// <summary>
    /// Fields are internal so code in this assembly can fill a lock made by the parameterless
    /// constructor; the public properties are read-only.
    /// </summary>
    internal string uri;
    internal string owner;
    internal string timeOut;
    internal WebDavLockScope lockScope;
    internal string lockType;
    internal string lockToken;
    internal int statusCode;
    internal string description;

    public WebDavLock()
    {

    }

    public WebDavLock(
      string uri, 
      string owner,
      string timeOut,
      WebDavLockScope lockScope,
      string lockType, 
      string lockToken,
      int statusCode,
      string description)
    {
      this.uri          = uri;
      this.owner        = owner;
      this.timeOut      = timeOut;
      this.lockScope    = lockScope;
      this.lockType     = lockType;
      this.lockToken    = lockToken;
      this.statusCode   = statusCode;
      this.description  = description;
    }

    public string Uri
    {
      get { return uri; }
    }

    public string Owner
    {
      get { return owner; }
    }

    public string TimeOut
    {
      get { return timeOut; }
    }

    public WebDavLockScope LockScope
    {
      get { return lockScope; }
    }

    public string LockType
    {
      get { return lockType; }
    }

    public string LockToken
    {
      get { return lockToken; }
    }

    public int StatusCode
    {
      get { return statusCode; }
    }

    public string Description
    {
      get { return description; }
    }
  } 
  #endregion

  #region WebDavLockList
  public class WebDavLockList : CollectionBase
  {
    public WebDavLockList()
      : base()
    {

    }

    public void Add(WebDavLock item)
    {
      base.List.Add(item);
    }

    public WebDavLock ItemByUri(string uri)
    {
      foreach (WebDavLock item in this)
      {
        // The URI match ignores case in the invariant culture; the first matching lock is
        // returned, or null.
        if (String.Compare(item.Uri, uri, true, CultureInfo.InvariantCulture) == 0)
          return item;
      }
      return null;
    }

    public WebDavLock this[int index]
    {
      get { return (WebDavLock)this.InnerList[index]; }
    }
  } 
  #endregion
}
