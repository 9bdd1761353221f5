/*
 * Holds the settings for connecting through an FTP proxy: proxy type, server, port, user name and
 * password. ExpandableObjectConverter lets a property grid show the object expanded inline. The
 * DefaultValue attributes match the field initializers, so designers can tell which values were
 * changed. ProxyType has no initializer and starts at its enum's zero value.
 */
using System;
using System.ComponentModel;

namespace Expand.Net
{
	/// <include file='Docs/CommonTypes.xml' path='docs/class[@name="FtpProxySettings"]/*' />
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class FtpProxySettings
	{
		#region Fields

		private string userName = String.Empty;
		private string password = String.Empty;
		private string server   = String.Empty;
		/// <summary>
		/// Starts at the same constant that the Port DefaultValue attribute names, so a fresh
		/// instance reports no change.
		/// </summary>
		private int port        = FtpUtils.DefaultFtpProxyPort;
		private FtpProxyType proxyType;

		#endregion

		#region Public properties

		/// <include file='Docs/FtpProxySettings.xml' path='docs/property[@name="ProxyType"]/*' />
		[DefaultValue(FtpProxyType.None)]
		public FtpProxyType ProxyType
		{
			get { return proxyType; }
			set { proxyType = value; }
		}

		/// <include file='Docs/FtpProxySettings.xml' path='docs/property[@name="Port"]/*' />
		[DefaultValue(FtpUtils.DefaultFtpProxyPort)]
		public int Port
		{
			get { return port; }
			set { port = value; }
		}

		/// <include file='Docs/FtpProxySettings.xml' path='docs/property[@name="Server"]/*' />
		[DefaultValue("")]
		public string Server
		{
			get { return server; }
			set { server = value; }
		}

		/// <include file='Docs/FtpProxySettings.xml' path='docs/property[@name="Password"]/*' />
		[DefaultValue("")]
		public string Password
		{
			get { return password; }
			set { password = value; }
		}

		/// <include file='Docs/FtpProxySettings.xml' path='docs/property[@name="UserName"]/*' />
		[DefaultValue("")]
		public string UserName
		{
			get { return userName; }
			set { userName = value; }
		}
		#endregion
	}
}
