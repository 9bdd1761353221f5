using System;

namespace Expand.Net
{
	/// <summary>
	/// An e-mail address with its display name
	/// </summary>
	public class EmailAddressItem
	{
		// Characters that a display name can carry only inside quotes (RFC 5322 specials)
		private const string Specials = "()<>[]:;@\\,.\"";

		private string name;
		private string email;

		/// <summary>
		/// Constructor
		/// </summary>
		public EmailAddressItem()
		{
			name = string.Empty;
			email = string.Empty;
		}

		/// <summary>
		/// Creates the item from an address such as "Name &lt;user@host&gt;"
		/// </summary>
		public EmailAddressItem(string fullAddress) : this()
		{
			FullAddress = fullAddress;
		}

		/// <summary>
		/// Creates the item from its parts
		/// </summary>
		public EmailAddressItem(string name, string email)
		{
			this.name = name;
			this.email = email;
		}

		/// <summary>
		/// Gets or sets the display name
		/// </summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// Gets or sets the bare address, user@host
		/// </summary>
		public string Email
		{
			get { return email; }
			set { email = value; }
		}

		/// <summary>
		/// Gets or sets the address with its display name: "Name &lt;user@host&gt;", or the bare
		/// address when there is no name. A name with special characters is quoted.
		/// </summary>
		public string FullAddress
		{
			get
			{
				if (StringUtils.IsEmpty(name))
					return email;
				string s = name;
				if (s.IndexOfAny(Specials.ToCharArray()) >= 0)
					s = "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
				return s + " <" + email + ">";
			}
			set
			{
				name = string.Empty;
				email = string.Empty;
				MailMessage.GetEmailAddressParts(value, ref name, ref email);
			}
		}
	}
}
