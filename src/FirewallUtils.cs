/*
 * Holds firewall connection settings: type, credentials, server, port and whether to resolve the
 * IP. Clear supplies the defaults, and the DefaultValue attributes repeat them for the designer.
 */
using System.ComponentModel;
 
namespace Expand.Net
{
    /// <summary>
    /// The private constructor prevents instances; the class only carries the default port 1080,
    /// which is also FirewallSettings.Port's DefaultValue.
    /// </summary>
    public sealed class FirewallUtils
    {
        public const int DefaultFirewallPort = 1080;

        private FirewallUtils()
        {
        }
    }

    /// <summary>
    /// ExpandableObjectConverter lets a property grid show these settings as nested fields.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class FirewallSettings
    {
        private FirewallType firewallType;
        private string userName;
        private string password;
        private string server;
        private int port;
        private bool needResolveIP;

        public FirewallSettings()
        {
            this.Clear();
        }

        /// <summary>
        /// Resets every field to its DefaultValue attribute, so a new or cleared object shows as
        /// unchanged in the designer; the constructor relies on this.
        /// </summary>
        public void Clear()
        {
            this.firewallType = FirewallType.Socks4;
            this.port = FirewallUtils.DefaultFirewallPort;
            this.userName = string.Empty;
            this.password = string.Empty;
            this.server = string.Empty;
            this.needResolveIP = true;
        }

        [DefaultValue(FirewallType.Socks4)]
        public FirewallType FirewallType
        {
            get{ return this.firewallType; }
            set{ this.firewallType = value; }
        }

        [DefaultValue("")]
        public string UserName
        {
            get{ return this.userName; }
            set{ this.userName = value; }
        }

        [DefaultValue("")]
        public string Password
        {
            get{ return this.password; }
            set{ this.password = value; }
        }

        [DefaultValue("")]
        public string Server
        {
            get{ return this.server; }
            set{ this.server = value; }
        }

        [DefaultValue(FirewallUtils.DefaultFirewallPort)]
        public int Port
        {
            get{ return this.port; }
            set{ this.port = value; }
        }

        [DefaultValue(true)]
        public bool NeedResolveIP
        {
            get{ return this.needResolveIP; }
            set{ this.needResolveIP = value; }
        }
    }
}
