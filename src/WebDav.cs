/*
 * Implements a WebDAV client on top of the Http base class. Public methods build either an XML
 * request body (PROPFIND, PROPPATCH, LOCK) or header lines (Destination, Overwrite, If, Depth,
 * Timeout, Lock-Token), send it through SendWebDavRequest, and then parse the reply.
 * SendWebDavRequest stores the reply body in Response and the reply headers in responseHeader.
 * GetResponseXml loads Response into a DOM, and the Parse methods walk that DOM into
 * ResourceProperties, AvailableProperties or ActiveLocks, raising GetPropertyValues for each
 * property value read. NameSpaces supplies the prefixes written into requests, while
 * ResourceNameSpaces collects the ones declared in replies. Tokens gathered by Lock and
 * RefreshLock are kept in LockTokens and sent in an If header by PUT, DELETE, PROPPATCH, COPY and
 * MOVE; any parsed entry whose status is at or above WebDavStatus.BadRequest becomes a
 * WebDavError.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Expand.Net
{
    //---------------------------------------------------------------------------
	[ToolboxBitmap(typeof(WebDav), "WebDav.bmp")]
    public class WebDav : Http
    {
        //-------------
        // Constructor
        //-------------
        /// <summary>
        /// Creates a WebDav
        /// </summary>
        public WebDav()
        {
            // Each collection is created once here and afterwards only cleared or refilled, never
            // reassigned, so the objects handed out by the read-only properties stay the same
            // across requests.
            capabilities         = new WebDavCapabilities();
            response             = new DataStringCollection();

            resourceNameSpaces   = new WebDavNameSpaceList();
            nameSpaces           = new WebDavNameSpaceList();

            // Both property lists are built over resourceNameSpaces, the list that ParseNameSpaces
            // fills from each reply, not over the request-side NameSpaces.
            availableProperties  = new WebDavPropertyList(resourceNameSpaces);
            resourceProperties   = new WebDavPropertyList(resourceNameSpaces);

            activeLocks          = new WebDavLockList();
            lockTokens           = new StringCollectionEx();

            // Default means GetDepthHeader returns an empty string, so no Depth line is added by
            // COPY, MOVE or LOCK.
            depth                = WebDavDepth.Default;
            // Stays null until SendWebDavRequest first runs; InternalDelete hands this field back
            // to its caller.
            responseHeader       = null;

            // The order matters: the DAV: entry goes into nameSpaces, which Reset does not clear.
            // Reset then empties the capability, property, reply-namespace, lock and token
            // collections.
            FillDefaultNameSpaces();
            FillDefaultLockTimeOut();
            Reset();
        }
        //-------------
        private void FillDefaultNameSpaces()
        {
            // according to the RFC 2518 the "DAV:" namespace is already defined
            NameSpaces.Add(new WebDavNameSpace("D", "DAV:"));
        }

        //-------------
        private void FillDefaultLockTimeOut()
        {
            // Lock and RefreshLock send this value as the Timeout header unless LockTimeOut is
            // later set to an empty value. The header carries two timeouts in a comma-separated
            // list.
            lockTimeOut = "Infinite, Second-86400";
        }
        //-------------
        private string GetNameSpaceString()
        {
            // Builds one xmlns declaration per NameSpaces entry, each with a leading space. With
            // only the default entry the result is a space followed by xmlns:D="DAV:", ready to
            // follow the root element name in every request body.
            string namespaces = "";
            foreach (WebDavNameSpace ns in NameSpaces)
                namespaces = namespaces + " xmlns:" + ns.Prefix + "=\"" + ns.NameSpace + "\"";
            return namespaces;
        }
        //-------------
	    private void ParseNameSpaces(WebDavNameSpaceList nameSpaces, System.Xml.XmlNode root)
        {
            // Non-element nodes such as text have a null Attributes collection, so the method
            // returns early for them.
            if (root.Attributes == null)
                return;
            // Any attribute whose lower-cased name contains xmlns: is recorded, with the text
            // after its first six characters used as the prefix; xmlns:Z="urn:x" gives prefix Z
            // and namespace urn:x. A default xmlns declaration has no colon and is not recorded.
            foreach (XmlAttribute attribute in root.Attributes)
                if (attribute.Name.ToLower(CultureInfo.InvariantCulture).IndexOf("xmlns:") > -1)
                    nameSpaces.Add(new WebDavNameSpace(
                        attribute.Name.Substring("xmlns:".Length),
                        attribute.Value));
        }
        //-------------
        private bool ParsePropResponse(WebDavNameSpaceList nameSpaces, WebDavPropertyList properties, System.Xml.XmlNode root)
        {
            // Walks the subtree depth first looking for DAV:prop elements. It returns true when at
            // least one was found anywhere below root, which InternalParseProperties uses to tell
            // a response that carried properties from one that did not.
            if (root.ChildNodes == null)
                return false;
            bool result = false;
			foreach (System.Xml.XmlNode node in root.ChildNodes)
			{	
				// Namespace declarations on every visited node are collected, so prefixes declared
				// deep inside a response are still recorded in the list.
				ParseNameSpaces(nameSpaces, node);
                if ((node.LocalName == "prop") && (node.NamespaceURI == "DAV:"))
                {
                    // A prop is expected inside a propstat inside a response. The href is read
                    // from the grandparent, and the status and description from the parent.
                    // Without both ancestors the reply is treated as malformed, and the whole body
                    // is attached to the error.
                    if((node.ParentNode == null) || (node.ParentNode.ParentNode == null))
                        throw new WebDavError(WebDavError.ResponseError, WebDavError.ResponseErrorCode, Response.ToArray());
                    string uri = XmlUtils.GetNodeValueByName(node.ParentNode.ParentNode, "href", "DAV:");
                    // The propstat status line applies to every property in this prop, so each
                    // value parsed from it carries the same code and description.
                    int statusCode = ExtractStatusCode(XmlUtils.GetNodeValueByName(node.ParentNode, "status", "DAV:"));
                    string description = ExtractStatusDescription(
                        XmlUtils.GetNodeValueByName(node.ParentNode, "responsedescription", "DAV:"), 
                        XmlUtils.GetNodeValueByName(node.ParentNode, "status", "DAV:"));
                    ParsePropertyValues(properties, node, uri, statusCode, description);
                    result = true;
                }
                else
                    result = ParsePropResponse(nameSpaces, properties, node) || result; 
            }
            return result;
        }
        //-------------
        private void InternalParseProperties(WebDavNameSpaceList nameSpaces, WebDavPropertyList properties, System.Xml.XmlNode root)
        {
            // Handles each direct child of root; these are normally the response elements of a
            // multistatus reply.
            if (root.ChildNodes == null)
                return;
			foreach (System.Xml.XmlNode node in root.ChildNodes)
			{	
				ParseNameSpaces(nameSpaces, node);
                // A response with no DAV:prop at any depth still yields one entry: its href with
                // empty name and value and status OK. GetPropertyValues fires for that entry with
                // the response XML. The response check compares only the local name, not the
                // namespace.
                if (!ParsePropResponse(nameSpaces, properties, node))
                    if (node.LocalName == "response") 
                    {
                        WebDavProperty prop =  new WebDavProperty(
                                                                    XmlUtils.GetNodeValueByName(node, "href", "DAV:"),
                                                                    String.Empty,
                                                                    String.Empty,
                                                                    (int)WebDavStatus.OK,
                                                                    String.Empty
                                                                    );
                        properties.Add( prop );
                        OnGetPropertyValues(new WebDavPropertyEventArgs( prop, node.OuterXml ));
                    }
            }
        }
        //-------------
        private void ParseProperties(WebDavNameSpaceList nameSpaces, WebDavPropertyList properties, System.Xml.XmlNode root)
        {
            // Both lists are emptied before parsing, so afterwards they hold only this reply's
            // results. If CheckMultiResponseError throws, every entry parsed from the reply is
            // still in the lists.
            properties.Clear();
            nameSpaces.Clear();        
            // Declarations on the root, usually multistatus, are read first because its children
            // use those prefixes.
            ParseNameSpaces(nameSpaces, root);
            InternalParseProperties(nameSpaces, properties, root);
            CheckMultiResponseError(properties);
        }
        //-------------
        private void ParseResources(WebDavNameSpaceList nameSpaces, WebDavPropertyList properties, System.Xml.XmlNode root)
        {
            // Used for COPY, MOVE and DELETE replies, where each direct child of root is one
            // response. It yields one entry per child, holding href, status and description but no
            // property name or value.
            properties.Clear();
            nameSpaces.Clear();
            ParseNameSpaces(nameSpaces, root);
            if (root.ChildNodes == null)
                return;
			foreach (System.Xml.XmlNode node in root.ChildNodes)
			{	
				ParseNameSpaces(nameSpaces, node);
                string uri = XmlUtils.GetNodeValueByName(node, "href", "DAV:");
                // An empty status line, or one that ExtractStatusCode cannot split into code and
                // reason, gives code 0.
                int statusCode = ExtractStatusCode(XmlUtils.GetNodeValueByName(node, "status", "DAV:"));
                string description = ExtractStatusDescription(
                    XmlUtils.GetNodeValueByName(node, "responsedescription", "DAV:"), 
                    XmlUtils.GetNodeValueByName(node, "status", "DAV:"));
                properties.Add(new WebDavProperty(uri, string.Empty, string.Empty, statusCode, description));
            }
            CheckMultiResponseError(properties);
        }
        //-------------
        private void ParsePropertyValues(WebDavPropertyList properties, System.Xml.XmlNode root, string uri, int statusCode, string description)
        {
            // Every child of the prop element is one property. Its qualified name, prefix
            // included, becomes the name, and its InnerText becomes the value, so nested elements
            // are flattened to their concatenated text. The event receives the full XML of the
            // child for handlers that need the structure.
            if (root.ChildNodes == null)
                return;
			foreach (System.Xml.XmlNode node in root.ChildNodes)
			{	
                WebDavProperty prop = new WebDavProperty(uri, node.Name, node.InnerText, statusCode, description);
                properties.Add( prop );
                OnGetPropertyValues(new WebDavPropertyEventArgs( prop, node.OuterXml ));
            }
        }
        //-------------
        private void InternalParseActiveLocks(WebDavNameSpaceList nameSpaces, WebDavLockList locks, System.Xml.XmlNode root)
        {
            // Uses the same depth-first search as ParsePropResponse, but each DAV:prop found
            // becomes one WebDavLock. That lock takes the href of the enclosing response and the
            // status of the enclosing propstat.
            if (root.ChildNodes == null)
                return;
			foreach (System.Xml.XmlNode node in root.ChildNodes)
			{	
				ParseNameSpaces(nameSpaces, node);
                if ((node.LocalName == "prop") && (node.NamespaceURI == "DAV:"))
                {
                    if((node.ParentNode == null) || (node.ParentNode.ParentNode == null))
                        throw new WebDavError(WebDavError.ResponseError, WebDavError.ResponseErrorCode, Response.ToArray());
                    WebDavLock theLock = new WebDavLock();
                    theLock.uri = XmlUtils.GetNodeValueByName(node.ParentNode.ParentNode, "href", "DAV:");
                    theLock.statusCode = ExtractStatusCode(XmlUtils.GetNodeValueByName(node.ParentNode, "status", "DAV:"));
                    theLock.description = ExtractStatusDescription(
                        XmlUtils.GetNodeValueByName(node.ParentNode, "responsedescription", "DAV:"), 
                        XmlUtils.GetNodeValueByName(node.ParentNode, "status", "DAV:"));
                    // The lock is kept only if an activelock element was found under this prop. A
                    // prop without one, such as an empty lockdiscovery, adds nothing to the list.
                    if (ParseActiveLockValues(theLock, node))
                        locks.Add(theLock);
                }
                else InternalParseActiveLocks(nameSpaces, locks, node);
            }
        }
        //-------------
        private void ParseActiveLocks(WebDavNameSpaceList nameSpaces, WebDavLockList locks, XmlNode root)
        {
            // ActiveLocks is emptied first, so it reflects only the latest reply. An error status
            // on any lock raises WebDavError after all the locks have been added.
            locks.Clear();
            nameSpaces.Clear();
            ParseNameSpaces(nameSpaces, root);
            InternalParseActiveLocks(nameSpaces, locks, root);
            CheckMultiResponseError(locks);
        }
        //-------------
        private bool ParseActiveLockValues(WebDavLock theLock, System.Xml.XmlNode root)
        {
            // Searches the subtree for DAV:activelock elements and copies their timeout, token,
            // type, owner and scope into theLock. When several activelock elements are present,
            // each one overwrites the fields, so theLock ends up describing the last one found.
            // Returns true if any activelock was found.
            if (root.ChildNodes == null)
                return false;
            bool result = false;
			foreach (System.Xml.XmlNode node in root.ChildNodes)
            {
                if ((node.LocalName == "activelock") && (node.NamespaceURI == "DAV:"))
                {
                    result = true;
                    theLock.timeOut = XmlUtils.GetNodeValueByName(node, "timeout", "DAV:");

                    // lock token
                    XmlNode lockNode = XmlUtils.GetNodeByName(node, "locktoken", "DAV:");
                    // An activelock without a locktoken element is treated as a malformed reply,
                    // and the response body is attached to the error.
                    if (lockNode == null)
                        throw new WebDavError(WebDavError.ResponseError, WebDavError.ResponseErrorCode, Response.ToArray());
                    theLock.lockToken = XmlUtils.GetNodeValueByName(lockNode, "href", "DAV:");

                    // lock type
                    lockNode = XmlUtils.GetNodeByName(node, "locktype", "DAV:");
                    // The type is the local name of the first child element, for example write for
                    // <D:write/>.
                    if ((lockNode != null) && (lockNode.FirstChild != null))
                        theLock.lockType = lockNode.FirstChild.LocalName;

                    // owner
                    lockNode = XmlUtils.GetNodeByName(node, "owner", "DAV:");
                    // Only the href inside the owner element is read into owner.
                    if (lockNode != null)
                        theLock.owner = XmlUtils.GetNodeValueByName(lockNode, "href", "DAV:");

                    // lock scope
                    lockNode = XmlUtils.GetNodeByName(node, "lockscope", "DAV:");
                    // A scope other than exclusive or shared leaves lockScope at the value the
                    // WebDavLock already had.
                    if ((lockNode != null) && (lockNode.FirstChild != null))
                        if (lockNode.FirstChild.LocalName == "exclusive")
                            theLock.lockScope = WebDavLockScope.Exclusive;
                        else
                            if (lockNode.FirstChild.LocalName == "shared")
                                theLock.lockScope = WebDavLockScope.Shared;
                }
                else result = ParseActiveLockValues(theLock, node) || result;
            }
            return result;
        }
        //-------------
        private string GetXmlHeader()
        {
            // With CharSet set to utf-8 this yields <?xml version="1.0" encoding="utf-8"?>. With
            // an empty CharSet no encoding attribute is written.
            string result = "<?xml version=\"1.0\"";
            if (!StringUtils.IsEmpty(CharSet))
                result = result + " encoding=\"" + CharSet + "\"";
            return result + "?>";
        }
        //-------------
        private int ExtractStatusCode(string statusLine)    
        {
            // Takes the second space-separated word of an HTTP status line as the code. For
            // HTTP/1.1 404 Not Found, the text after the first space is 404 Not Found, and the
            // next space ends 404, giving 404. A line without a reason phrase, such as HTTP/1.1
            // 200, has no second space and gives 0, as does an empty line.
            if (!StringUtils.IsEmpty(statusLine))
            {
                string status = statusLine.Trim();
                int p = status.IndexOf(' ');
                if (p > -1)
                {
                    status = status.Substring(p+1);
                    status = status.Trim();
                    p = status.IndexOf(' ');
                    if (p > -1)
                        return StringUtils.StrToIntDef(status.Substring(0, p), 0);
                }
            }
            return 0;
        }
        //-------------
        private string ExtractStatusDescription(string description, string statusLine)   
        {
            // Rather use the value of the "responsedescription" node (description)
            if (!StringUtils.IsEmpty(description))
                return description.Trim();
            else
                if (!StringUtils.IsEmpty(statusLine))
                {
                    // When there is no responsedescription, the reason phrase after the code is
                    // used, so HTTP/1.1 404 Not Found gives Not Found. Null is returned when
                    // neither source yields text, which includes a status line with no reason
                    // phrase.
                    string status = statusLine.Trim();
                    int p = status.IndexOf(' ');
                    if (p > -1)
                    {
                        status = status.Substring(p+1);
                        status = status.Trim();
                        p = status.IndexOf(' ');
                        if (p > -1)
                            return status.Substring(p+1).Trim();
                    }
                }
            return null;
        }
        //-------------
        private System.Xml.XmlNode GetResponseXml(XmlDocument dom)
        {
            // Resolving is turned off, so DTDs and external entities named in the reply are not
            // fetched while the document loads.
            dom.XmlResolver = null;
            try
            {
                // The whole Response text is parsed. Any parser exception becomes a WebDavError
                // that carries only the parser's message, not the body.
                dom.LoadXml(Response.ToString());
            }
            catch(Exception ex)
            {
                throw new WebDavError(WebDavError.ResponseError, WebDavError.ResponseErrorCode, new string[] {ex.Message});
            }
            // The root element is returned, whether or not an XML declaration or a comment
            // comes before it.
            if(dom.DocumentElement == null)
                throw new WebDavError(WebDavError.ResponseError, WebDavError.ResponseErrorCode);
            return dom.DocumentElement;
        }
        //-------------
        private string GetPropertyNamesQuery(string[] propertyNames)
        {
            // A name without a colon gets the DAV prefix, so with the default namespace
            // getlastmodified becomes <D:getlastmodified/>. A name such as Z:author is written as
            // given, so its prefix must be declared in NameSpaces for the request to be
            // well-formed XML.
            string davPrefix = NameSpaces.GetDavPrefix();
            string result = String.Empty;
            foreach (string name in propertyNames)
                result = result + "<" + GetFullPropertyName(name, davPrefix) + "/>";
            return result;
        }
        //-------------
        private string GetPropertyValuesQuery(string[] propertyNames, string[] propertyValues)
        {
            // Both arrays are required and must have the same length, because names and values are
            // paired by index.
            if ((propertyNames == null) || (propertyValues == null))
                throw new WebDavError(WebDavError.PropertySetError, WebDavError.PropertySetErrorCode);
            if (propertyNames.Length != propertyValues.Length)
                throw new WebDavError(WebDavError.PropertySetError, WebDavError.PropertySetErrorCode);
            string davPrefix = NameSpaces.GetDavPrefix();
            string result = String.Empty;
            for (int i = 0; i < propertyNames.Length; i++)
            {
                string name = GetFullPropertyName(propertyNames[i], davPrefix);
                // With names displayname and Z:color and values A and red, this yields
                // <D:displayname>A</D:displayname><Z:color>red</Z:color>.
                result = result + "<" + name + ">" + propertyValues[i] + "</" + name + ">";
            }
            return result;
        }
        //-------------
        private void CheckMultiResponseError(WebDavPropertyList properties)
        {
            // check for internal errors
            foreach (WebDavProperty prop in properties)
                if (prop.StatusCode >= (int)WebDavStatus.BadRequest)
                    throw new WebDavError(string.Format(WebDavError.MultiResponseError, prop.Description, prop.Uri, prop.Name), prop.StatusCode, Response.ToArray());
        }
        //-------------
        private void CheckMultiResponseError(WebDavLockList locks)
        {
            // check for internal errors
            foreach (WebDavLock theLock in locks)
                if (theLock.StatusCode >= (int)WebDavStatus.BadRequest)
                    throw new WebDavError(string.Format(WebDavError.MultiResponseError, theLock.Description, theLock.Uri, theLock.LockToken), theLock.StatusCode, Response.ToArray());
        }
        //-------------
        private string GetFullPropertyName(string name, string defaultNameSpace)
        {
            // check if ns:name
            if (name.IndexOf(':') < 0)
                return defaultNameSpace + ":" + name;
            return name;
        }
        //-------------
        private void InternalMove(string method, string sourceUrl, string destinationUrl, string[] lockTokenHeader, bool isOverwrite)
        {
            // Builds the header lines for COPY or MOVE. Destination is always sent, and Overwrite:
            // F only when overwriting is refused, since omitting the header lets the server
            // overwrite. The caller's If header and a Depth line, when set, follow.
            StringCollectionEx extraHeader = new StringCollectionEx();
            extraHeader.Add("Destination: " + destinationUrl);
            if (!isOverwrite)
                extraHeader.Add("Overwrite: F");
            if (lockTokenHeader != null)
                extraHeader.AddRange(lockTokenHeader);
            if (!StringUtils.IsEmpty(GetDepthHeader()))
                extraHeader.Add(GetDepthHeader());
            // No body is sent. A 207 Multi-Status reply is parsed into ResourceProperties by
            // ParseResources, while any other status clears both resource lists, so they never
            // describe an earlier request.
            SendWebDavRequest(method, sourceUrl, String.Empty, extraHeader.ToArray());
            if (StatusCode == (int)WebDavStatus.MultiStatus)
            {
                XmlDocument dom = new XmlDocument();
                ParseResources(ResourceNameSpaces, ResourceProperties, GetResponseXml(dom));
            }
            else
            {
                ResourceNameSpaces.Clear();
                ResourceProperties.Clear();
            }
        }
        //-------------
        private string[] GetLockTokenHeader()
        {
            return GetLockTokenHeader(String.Empty);
        }
        //-------------
        private string[] GetLockTokenHeader(string url)
        {
            // With a URL the If header is tagged with that resource. Tokens t1 and t2 with URL u
            // give If: <u>(<t1>)(<t2>); without a URL the result is If: (<t1>)(<t2>). With no held
            // tokens an empty array is returned, and no If header is sent.
            if (!StringUtils.IsEmpty(url))
                url = "<" + url + ">";
            StringCollectionEx lockTokenHeader = new StringCollectionEx();
            foreach (string token in lockTokens)
                lockTokenHeader.Add("(<" + token + ">)");
            // The If header may not be repeated, so one header carries the list of every token.
            if (lockTokenHeader.Count > 0)
                return new string[] {"If: " + url + String.Join("", lockTokenHeader.ToArray())};
            return lockTokenHeader.ToArray();
        }
        //-------------
        private void InternalGetAllProperties(string url, WebDavPropertyList properties)
        {
            // PROPFIND with allprop asks for every property value. The results go into the list
            // passed in, rather than always into ResourceProperties, so ListDir can post-process
            // them.
            string xmlQuery = GetXmlHeader();
            string prefix = NameSpaces.GetDavPrefix();
            xmlQuery = xmlQuery + "<" + prefix + ":propfind" + 
                        GetNameSpaceString() + 
                        "><" + prefix + ":allprop/></" + prefix + ":propfind>";
            InternalGetProperties(url, xmlQuery);
            XmlDocument dom = new XmlDocument();
            ParseProperties(ResourceNameSpaces, properties, GetResponseXml(dom));
        }
        //-------------
        private void InternalGetProperties(string url, string xml)
        {
            // Every PROPFIND passes the line from GetDepthHeader as its only extra header.
            SendWebDavRequest(Method.PropFind, url, xml, new string[] {GetDepthHeader()});
        }
        //-------------
        private string GetDepthHeader()
        {
            // The integer value of Depth indexes this array, so index 1 gives Depth: 0, index 2
            // gives Depth: 1 and index 3 gives Depth: infinity. The Default setting returns an
            // empty string.
            string[] depthVals = new string[] {String.Empty, "0", "1", "infinity"};
            if (Depth != WebDavDepth.Default)
                return "Depth: " + depthVals[(int)Depth];
            return String.Empty;
        }
        //-------------
        private string[] GetExtraFields(string[] extraFields, string[] values)
        {
            // Returns values as given, so the caller's header lines replace the extra fields
            // already on the request.
            return values;
        }
        //-------------
        protected virtual void OnGetPropertyValues(WebDavPropertyEventArgs e)
        {
            // Handlers are read from the Events list under the getPropertyValues key. With no
            // handler attached, nothing happens.
            WebDavPropertyEventHandler handler = ((WebDavPropertyEventHandler)(Events[getPropertyValues]));
            if (handler != null)
                handler(this, e);
        }
        //-------------
        protected override string GetRedirectMethod(int statusCode, string method)
        {
            // After a 303 See Other the redirect is followed with GET; for every other redirect
            // code the original method is repeated.
            if (statusCode == (int)WebStatus.SeeOthers)
                return Method.Get;
            return method;
        }
        //-------------
        protected override void InternalPut(string url, Stream source, out string[] responseHeader, Stream responseBody)
        {
            HttpRequest request = GetRequest();
            // Accept is cleared and the If header for held lock tokens is added, so a PUT to a
            // locked resource can succeed.
            request.Header.Accept = String.Empty;
            // The If header built from all held tokens replaces any extra fields previously set on
            // the shared request header.
            request.Header.ExtraFields = GetExtraFields(request.Header.ExtraFields, GetLockTokenHeader());
            SendRequest(Method.Put, url, request.HeaderSource, source, out responseHeader, responseBody);
        }
        //-------------
        protected override void InternalDelete(string url, out string[] responseHeader)
        {
            // DELETE carries the held tokens in an untagged If header. A 207 reply lists
            // per-member results, which ParseResources checks for error statuses.
            SendWebDavRequest(Method.Delete, url, String.Empty, GetLockTokenHeader());
            // The headers that SendWebDavRequest stored for this request are returned through the
            // out parameter.
            responseHeader = this.responseHeader;
            if (StatusCode == (int)WebDavStatus.MultiStatus)
            {
                XmlDocument dom = new XmlDocument();
                ParseResources(ResourceNameSpaces, ResourceProperties, GetResponseXml(dom));
            }
            else
            {
                ResourceNameSpaces.Clear();
                ResourceProperties.Clear();
            }
        }
        //-------------
        /// <summary>
        /// Sends a request for method to the web DAV server. For example take a look at the samples file
        /// </summary>
        public void SendWebDavRequest(string method, string url, string xml, string[] extraHeader)
        {
            // The shared request object is reused, and its items are cleared first so a body from
            // an earlier call is not sent again.
            HttpRequest request = GetRequest();
            request.Items.Clear();
            // An empty xml means no body is sent and no Content-Type or charset is set here.
            if (!StringUtils.IsEmpty(xml))
            {
                request.Items.AddTextData(xml);
                request.Header.ContentType = "text/xml";
                request.Header.CharSet = CharSet;
            }
            // extraHeader replaces the request's extra fields; the overload without it passes
            // null.
            request.Header.ExtraFields = GetExtraFields(request.Header.ExtraFields, extraHeader);
            using (System.IO.Stream body = new MemoryStream())
            {
                // The reply body is buffered in memory and copied into Response, replacing the
                // previous reply, while the reply headers are stored in the responseHeader field.
                SendRequest(method, url, request, out responseHeader, body);
                // Rewinds the stream that SendRequest has just written, so LoadFromStream reads it
                // from the start.
                body.Position = 0;
                Response.Clear();
                Response.LoadFromStream(body);
                // The body is decoded with the charset from the response header, and falls back to
                // ASCII when none is given.
                Response.CharSet = ResponseHeader.CharSet;
                if (StringUtils.IsEmpty(Response.CharSet))
                    Response.CharSet = "ASCII";
            }
        }
        //-------------
        /// <summary>
        /// Sends a request for method to the web DAV server. For example take a look at the samples file
        /// </summary>
        public void SendWebDavRequest(string method, string url, string xml)
        {
            SendWebDavRequest(method, url, xml, null);
        }

        //-------------
        /// <summary>
        /// Returns the server capabilities
        /// </summary>
        public void GetCapabilities(string url)
        {
            String[] headers;
            // The reply body is written to Stream.Null and discarded, so Response is not updated
            // and capabilities are read from the headers alone.
            SendRequest(Method.Options, url, GetRequest(), out headers, Stream.Null);
            capabilities.ParseHeader(headers);
        }

        //-------------
        /// <summary>
        /// Retrieves all the server recognized properties. For example take a look at the samples file
        /// </summary>
        public void GetAvailableProperties(string url)
        {
            // PROPFIND with propname asks only for the names of properties. They go into
            // AvailableProperties, and ResourceProperties is left unchanged.
            string xmlQuery = GetXmlHeader();
            string prefix = NameSpaces.GetDavPrefix();
            xmlQuery = xmlQuery + "<" + prefix + ":propfind" + 
                        GetNameSpaceString() + 
                        "><" + prefix + ":propname/></" + prefix + ":propfind>";
            InternalGetProperties(url, xmlQuery);
            XmlDocument dom = new XmlDocument();
            ParseProperties(ResourceNameSpaces, AvailableProperties, GetResponseXml(dom));
        }

        //-------------
        /// <summary>
        /// Retrieves the resource's property values. For example take a look at the samples file
        /// </summary>
        public void GetAllProperties(string url)
        {
            InternalGetAllProperties(url, ResourceProperties);
        }

        //-------------
        /// <summary>
        /// Retrieves the specified properties. For example take a look at the samples file
        /// </summary>
        public void GetProperties(string url, string[] propertyNames)
        {
            // Requests just the named properties inside a prop element; GetPropertyNamesQuery adds
            // the DAV prefix to unqualified names.
            string xmlQuery = GetXmlHeader();
            string prefix = NameSpaces.GetDavPrefix();
            xmlQuery = xmlQuery + "<" + prefix + ":propfind" + 
                        GetNameSpaceString() + 
                        "><" + prefix + ":prop>" + 
                        GetPropertyNamesQuery(propertyNames) +
                        "</" + prefix + ":prop></" + prefix + ":propfind>";
            InternalGetProperties(url, xmlQuery);
            XmlDocument dom = new XmlDocument();
            ParseProperties(ResourceNameSpaces, ResourceProperties, GetResponseXml(dom));
        }

        //-------------
        /// <summary>
        /// Retrieves the specified property
        /// </summary>
        public string GetProperty(string url, string propertyName)
        {
            // Exactly one entry is expected. Zero entries, or several, as when Depth makes the
            // server report more than one resource, give an empty string.
            GetProperties(url, new string[] {propertyName});
            if (ResourceProperties.Count == 1)
                return ResourceProperties[0].Value;
            else
                return String.Empty;
        }

        //-------------
        /// <summary>
        /// Updates the specified properties. For example take a look at the samples file
        /// </summary>
        public void SetProperties(string url, string[] propertyNames, string[] propertyValues)
        {
            // Sends PROPPATCH with a set block and the held lock tokens. A per-property failure in
            // the 207 reply is raised as WebDavError by ParseProperties.
            string xmlQuery = GetXmlHeader();
            string prefix = NameSpaces.GetDavPrefix();
            xmlQuery = xmlQuery + "<" + prefix + ":propertyupdate" + 
                        GetNameSpaceString() + 
                        "><" + prefix + ":set><" + prefix + ":prop>" + 
                        GetPropertyValuesQuery(propertyNames, propertyValues) +
                        "</" + prefix + ":prop></" + prefix + ":set></" + prefix + ":propertyupdate>";
            SendWebDavRequest(Method.PropPatch, url, xmlQuery, GetLockTokenHeader());
            XmlDocument dom = new XmlDocument();
            ParseProperties(ResourceNameSpaces, ResourceProperties, GetResponseXml(dom));
        }

        //-------------
        /// <summary>
        /// Updates the specified property
        /// </summary>
        public void SetProperty(string url, string propertyName, string propertyValue)
        {
            SetProperties(url, new string[] {propertyName}, new string[] {propertyValue});
        }

        //-------------
        /// <summary>
        /// Removes the specified properties
        /// </summary>
        public void RemoveProperties(string url, string[] propertyNames)
        {
            // Works like SetProperties but with a remove block, which lists property names without
            // values.
            string xmlQuery = GetXmlHeader();
            string prefix = NameSpaces.GetDavPrefix();
            xmlQuery = xmlQuery + "<" + prefix + ":propertyupdate" + 
                        GetNameSpaceString() + 
                        "><" + prefix + ":remove><" + prefix + ":prop>" + 
                        GetPropertyNamesQuery(propertyNames) +
                        "</" + prefix + ":prop></" + prefix + ":remove></" + prefix + ":propertyupdate>";
            SendWebDavRequest(Method.PropPatch, url, xmlQuery, GetLockTokenHeader());
            XmlDocument dom = new XmlDocument();
            ParseProperties(ResourceNameSpaces, ResourceProperties, GetResponseXml(dom));
        }

        //-------------
        /// <summary>
        /// Removes the specified property
        /// </summary>
        public void RemoveProperty(string url, string propertyName)
        {
            RemoveProperties(url, new string[] {propertyName});
        }

        //-------------
        /// <summary>
        /// Lists the resources in the directory. Subdirectories' URIs are prefixed with '/'. For example take a look at the samples file
        /// </summary>
        public void ListDir(string url)
        {
            // get all properties and exclude duplicated entries (names for the same URI)
            WebDavPropertyList properties = new WebDavPropertyList(ResourceNameSpaces);
            // Fetches every property of every reported resource into a local list, then keeps one
            // entry per resource in ResourceProperties.
            InternalGetAllProperties(url, properties);
            ResourceProperties.Clear();
            string previousUri = string.Empty;
            // Only consecutive entries with the same href, compared case-insensitively, are
            // merged, so the first property of each resource is the one kept. Entries for one href
            // that are not adjacent would be listed twice.
            foreach (WebDavProperty prop in properties)
                if (string.Compare(previousUri, prop.Uri, true, CultureInfo.InvariantCulture) != 0)
                {
                    // create absolute URL if necessary
                    string uri = prop.Uri;
                    // An href that does not begin with http is resolved against the requested URL;
                    // an href of /dir/a.txt keeps the URL's scheme and host with path /dir/a.txt.
                    // previousUri stores the raw href, so comparisons stay between raw values.
                    if (!StringUtils.IsEmpty(uri) && uri.ToLower(CultureInfo.InvariantCulture).IndexOf("http") != 0)
                        uri = (new Uri(new Uri(url), uri)).AbsoluteUri;
                    ResourceProperties.Add(new WebDavProperty(uri, prop.Name, prop.Value, prop.StatusCode, prop.Description));
                    previousUri = prop.Uri;
                }
        }

        //-------------
        /// <summary>
        /// Create a new empty dir
        /// </summary>
        public void MakeDir(string url)
        {
            // MKCOL sends no body, and no reply is parsed, so the resource lists are cleared and
            // left empty.
            SendWebDavRequest(Method.MkCol, url, String.Empty);
            ResourceNameSpaces.Clear();
            ResourceProperties.Clear();
        }

        //-------------
        /// <summary>
        /// Copies or move a resource or collection
        /// </summary>
        public void Copy(string sourceUrl, string destinationUrl, bool isOverwrite)
        {
            // Copy tags the If header with the destination URL, whereas Move sends the tokens
            // untagged.
            InternalMove(Method.Copy, sourceUrl, destinationUrl, GetLockTokenHeader(destinationUrl), isOverwrite);
        }

        //-------------
        /// <summary>
        /// Copies or move a resource or collection. For example take a look at the samples file. Overwrites existing destination.
        /// </summary>
        public void Copy(string sourceUrl, string destinationUrl)
        {
            Copy(sourceUrl, destinationUrl, true);
        }

        //-------------
        /// <summary>
        /// Copies or move a resource or collection
        /// </summary>
        public void Move(string sourceUrl, string destinationUrl, bool isOverwrite)
        {
            // Move sends every held token in an untagged If header.
            InternalMove(Method.Move, sourceUrl, destinationUrl, GetLockTokenHeader(), isOverwrite);
        }

        //-------------
        /// <summary>
        /// Copies or move a resource or collection. For example take a look at the samples file.
        /// </summary>
        public void Move(string sourceUrl, string destinationUrl)
        {
            Move(sourceUrl, destinationUrl, true);
        }

        //-------------
        /// <summary>
        /// Retrieves the most recent locks. For example take a look at the samples file
        /// </summary>
        public void GetActiveLocks(string url) 
        {
            // Asks only for the lockdiscovery property. ParseActiveLocks then builds one
            // WebDavLock per prop block that holds an activelock.
            string xmlQuery = GetXmlHeader();
            string prefix = NameSpaces.GetDavPrefix();
            xmlQuery = xmlQuery + "<" + prefix + ":propfind" + 
                        GetNameSpaceString() + 
                        "><" + prefix + ":prop><" + prefix + ":lockdiscovery/></" + prefix + ":prop></" + prefix + ":propfind>";
            InternalGetProperties(url, xmlQuery);
            XmlDocument dom = new XmlDocument();
            ParseActiveLocks(ResourceNameSpaces, ActiveLocks, GetResponseXml(dom));
        }

        //-------------
        /// <summary>
        /// Locks the resource and returns a secure token for it. You should manage the items in LockTokens 
        /// (call Remove method to remove lock tokens if necessary)
        /// </summary>
        public string Lock(string url)
        {
            // The integer value of LockScope indexes this array, so index 0 requests an exclusive
            // lock and index 1 a shared one.
            string[] lockScopes = new string[] {"exclusive", "shared"};
            string xmlQuery = GetXmlHeader();
            string prefix = NameSpaces.GetDavPrefix();
            // The lock type is always write. An owner element is added only when LockOwner is
            // non-empty, and then it holds the value as an href.
            xmlQuery = xmlQuery + "<" + prefix + ":lockinfo" + 
                                           GetNameSpaceString() + 
                                           "><" + prefix + ":lockscope><" + prefix + ":" + lockScopes[(int)LockScope] + "/></" + prefix + ":lockscope>" +
                                           "<" + prefix + ":locktype><" + prefix + ":write/></" + prefix + ":locktype>";
            if (!StringUtils.IsEmpty(LockOwner))
                xmlQuery = xmlQuery + "<" + prefix + ":owner><" + prefix + ":href>" + LockOwner + "</" + prefix + ":href></" + prefix + ":owner>";
            xmlQuery = xmlQuery + "</" + prefix + ":lockinfo>";
            StringCollectionEx extraHeader = new StringCollectionEx();
            // An empty LockTimeOut leaves out the Timeout header.
            if(!StringUtils.IsEmpty(LockTimeOut))
                extraHeader.Add("Timeout: " + LockTimeOut);
            if (!StringUtils.IsEmpty(GetDepthHeader()))
                extraHeader.Add(GetDepthHeader());
            SendWebDavRequest(Method.Lock, url, xmlQuery, extraHeader.ToArray());

            // The token is read only from a response whose content type is "text/xml" (its
            // charset parameter aside). Another type returns an empty string and stores no token.
            if (ResponseHeader.ContentType == "text/xml")
            {
                XmlDocument dom = new XmlDocument();
                WebDavLock theLock = new WebDavLock();
                // The return value of ParseActiveLockValues is not checked. The token it set is
                // both stored in LockTokens and returned to the caller.
                ParseActiveLockValues(theLock, GetResponseXml(dom));
                lockTokens.Add(theLock.LockToken);
                return theLock.LockToken;
            }
            return String.Empty;
        }

        //-------------
        /// <summary>
        /// Refreshes the lock for the specified resource/
        /// </summary>
        public void RefreshLock(string url, string lockToken)
        {
            StringCollectionEx extraHeader = new StringCollectionEx();
            if(!StringUtils.IsEmpty(LockTimeOut))
                extraHeader.Add("Timeout: " + LockTimeOut);
            // The If header names the lock being refreshed, and the request carries no body.
            if(!StringUtils.IsEmpty(lockToken))
                extraHeader.Add("If: (<" + lockToken + ">)");
            SendWebDavRequest(Method.Lock, url, String.Empty, extraHeader.ToArray());
            // The token is added after the refresh unless it is already held, so Unlock's removal
            // leaves no copy behind. Unlock removes the token only after a successful request.
            if(!StringUtils.IsEmpty(lockToken) && (lockTokens.IndexOf(lockToken) < 0))
                lockTokens.Add(lockToken);
        }

        //-------------
        /// <summary>
        /// Unlocks the resource
        /// </summary>
        public void Unlock(string url, string lockToken)
        {
            StringCollectionEx extraHeader = new StringCollectionEx();
            // Without a token no Lock-Token header is sent, and LockTokens is left as it is.
            if(!StringUtils.IsEmpty(lockToken))
                extraHeader.Add("Lock-Token: <" + lockToken + ">");
            SendWebDavRequest(Method.Unlock, url, String.Empty, extraHeader.ToArray());
            if (!StringUtils.IsEmpty(lockToken))
                lockTokens.Remove(lockToken);
        }

        //-------------
        /// <summary>
        /// Clears the available properties, resource's properties 
        /// </summary>
        public void Reset()
        {
            // Clears the per-reply and lock collections but not NameSpaces, Response, or settings
            // such as Depth, LockTimeOut, LockOwner and CharSet.
            capabilities.Clear();
            availableProperties.Clear();
            resourceProperties.Clear();
            resourceNameSpaces.Clear();
            activeLocks.Clear();
            lockTokens.Clear();
        }
        //-------------
        /// <summary>
        /// The list of available properties on the server. The object Properties is enumerable
        /// </summary>
        [Browsable(false)]
        public WebDavPropertyList AvailableProperties
        {
            // Filled only by GetAvailableProperties and emptied by Reset.
            get { return availableProperties; }
        }

        //-------------
        /// <summary>
        /// The list of available properties on the server. The object Properties is enumerable
        /// </summary>
        [Browsable(false)]
        public WebDavPropertyList ResourceProperties
        {
            // Rewritten by GetAllProperties, GetProperties, SetProperties, RemoveProperties,
            // ListDir, Copy, Move, DELETE and MakeDir, each of which clears it first.
            get { return resourceProperties; }
        }

        //-------------
        /// <summary>
        /// The list of resource's namespaces on the server. The object Properties is enumerable
        /// </summary>
        [Browsable(false)]
        public WebDavNameSpaceList ResourceNameSpaces
        {
            // Cleared by every reply parse, so it holds the namespaces declared in the latest
            // parsed reply.
            get { return resourceNameSpaces; }
        }

        //-------------
        /// <summary>
        /// The list of the most recent locks. The object Locks is enumerable
        /// </summary>
        [Browsable(false)]
        public WebDavLockList ActiveLocks
        {
            // Rebuilt only by GetActiveLocks and emptied by Reset.
            get { return activeLocks; }
        }
        
        //-------------
        /// <summary>
        /// The response of the web dav request (sent via SendWebDavRequest or the high leveled calls). Response is presented as DataStringCollection
        /// </summary>
        [Browsable(false)]
        public DataStringCollection Response
        {
            // Holds the body of the latest SendWebDavRequest. GetResponseXml parses it, and
            // several errors attach its lines.
            get { return response; }
        }
        
        //-------------
        /// <summary>
        /// The server capabilities (via calling GetCapabilities method)
        /// </summary>
        [Browsable(false)]
        public WebDavCapabilities Capabilities
        {
            // Filled by GetCapabilities from the OPTIONS reply headers and emptied by Reset.
            get { return capabilities; }
        }

        //-------------
        [Browsable(false)]
        public StringCollectionEx LockTokens
        {
            // Lock and RefreshLock add tokens here and Unlock removes them. Every entry goes into
            // the If headers of PUT, DELETE, PROPPATCH, COPY and MOVE.
            get { return lockTokens; }
        }

        //-------------
        /// <summary>
        /// Specifies how long the lock should be in effect
        /// </summary>
        [DefaultValue("")]
        public string LockTimeOut
        {
            get { return lockTimeOut; }
            set
            {
                // The setter raises OnChanged only when the value actually changes; the settings
                // below follow the same pattern.
                if (lockTimeOut != value)
                {
                    lockTimeOut = value;
                    OnChanged(new PropertyChangedEventArgs("LockTimeOut"));
                }
            }
        }

        //-------------
        /// <summary>
        /// Href to the owner. Used in locking
        /// </summary>
        [DefaultValue("")]
        public string LockOwner
        {
            get { return lockOwner; }
            set
            {
                if (lockOwner != value)
                {
                    lockOwner = value;
                    OnChanged(new PropertyChangedEventArgs("LockOwner"));
                }
            }
        }

        //-------------
        /// <summary>
        /// Defines the type of lock used in locking
        /// </summary>
        [DefaultValue(WebDavLockScope.Exclusive)]
        public WebDavLockScope LockScope
        {
            get { return lockScope; }
            set
            {
                if (lockScope != value)
                {
                    lockScope = value;
                    OnChanged(new PropertyChangedEventArgs("LockScope"));
                }
            }
        }

        //-------------
        /// <summary>
        /// Specifies the Depth http header
        /// </summary>
        [DefaultValue(WebDavDepth.Default)]
        public WebDavDepth Depth
        {
            get { return depth; }
            set
            {
                if (depth != value)
                {
                    depth = value;
                    OnChanged(new PropertyChangedEventArgs("Depth"));
                }
            }
        }

        //-------------
        /// <summary>
        /// The namespace determines the way the http request is built and how WebDAV extensions are treated
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public WebDavNameSpaceList NameSpaces
        {
            // Every entry is declared on the root of each request body, and GetDavPrefix supplies
            // the prefix used for DAV elements.
            get { return nameSpaces; }
        }

        //-------------
        /// <summary>
        /// Encoding of the WebDAV XML request
        /// </summary>
        [DefaultValue("")]
        public string CharSet
        {
            // Written as the encoding in the XML declaration and as the request charset whenever a
            // body is sent.
            get { return charSet; }
            set
            {
                if (charSet != value)
                {
                    charSet = value;
                    OnChanged(new PropertyChangedEventArgs("CharSet"));
                }
            }
        }
        //-------------
        private WebDavPropertyList availableProperties;
		private WebDavPropertyList resourceProperties;
        private WebDavNameSpaceList nameSpaces;
        private WebDavNameSpaceList resourceNameSpaces;
        private WebDavDepth depth;
        private DataStringCollection response;
        private string charSet;
        private WebDavCapabilities capabilities;
        private string lockTimeOut;
        private string lockOwner;
        private WebDavLockScope lockScope;
        private WebDavLockList activeLocks;
        /// <summary>
        /// Tokens currently held, shared by Lock, RefreshLock, Unlock and every GetLockTokenHeader
        /// call.
        /// </summary>
        private StringCollectionEx lockTokens;
		/// <summary>
		/// Headers of the latest SendWebDavRequest reply, returned by InternalDelete.
		/// </summary>
		private string[] responseHeader;

        // Events

        //-------------
        private static readonly object getPropertyValues = new object();
        /// <summary>
        /// Handlers are stored in the Events list under the static getPropertyValues key, where
        /// OnGetPropertyValues looks them up.
        /// </summary>
        public event WebDavPropertyEventHandler GetPropertyValues
        {
            add { Events.AddHandler(getPropertyValues, value); }
            remove { Events.RemoveHandler(getPropertyValues, value); }
        }

    }
}
