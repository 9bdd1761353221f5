/*
 * Carries one WebDAV property with an accompanying XML string to event handlers; both are set once
 * in the constructor and exposed read-only.
 */
using System;

namespace Expand.Net
{
  public class WebDavPropertyEventArgs : EventArgs
  {
    public WebDavPropertyEventArgs(
      WebDavProperty property,
      string xml)
    {
      this.property = property;
      this.xml      = xml;
    }

    private WebDavProperty property;
    public WebDavProperty Property
    {
      get { return property; }
    }

    private string xml;
    public string Xml
    {
      get { return xml; }
    }
  }
}
