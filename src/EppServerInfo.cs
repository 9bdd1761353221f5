namespace Expand.Net
{
    using System.Xml;

    /// <summary>
    /// Holds the services an EPP server announces in its greeting.
    /// </summary>
    public class EppServerInfo
    {
        #region Private fields declaration
        private string[] objects;
        private string[] extensions;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs a new instance of the <see cref="EppServerInfo"/> class. Until a greeting is parsed the
        /// services are unknown (null).
        /// </summary>
        public EppServerInfo()
        {
            objects = null;
            extensions = null;
        }
        #endregion

        #region Public methods declaration
        /// <summary>
        /// Reads the object and extension URIs from the &lt;svcMenu&gt; of a greeting.
        /// </summary>
        /// <param name="greeting">An <see cref="XmlNode"/> object that specifies the &lt;greeting&gt; element.</param>
        public void Parse(XmlNode greeting)
        {
            objects = new string[0];
            extensions = new string[0];

            XmlNode svcMenu = XmlUtils.GetNodeByName(greeting, "svcMenu");
            if (svcMenu == null)
                return;

            objects = XmlUtils.GetNodeValueListByName(svcMenu, "objURI");

            XmlNode svcExtension = XmlUtils.GetNodeByName(svcMenu, "svcExtension");
            if (svcExtension != null)
                extensions = XmlUtils.GetNodeValueListByName(svcExtension, "extURI");
        }
        #endregion

        #region Public properties declaration
        /// <summary>
        /// Gets the object URIs the server manages; null if no greeting has been read.
        /// </summary>
        public string[] Objects
        {
            get
            {
                return objects;
            }
        }

        /// <summary>
        /// Gets the extension URIs the server supports; null if no greeting has been read.
        /// </summary>
        public string[] Extensions
        {
            get
            {
                return extensions;
            }
        }
        #endregion
    }
}
