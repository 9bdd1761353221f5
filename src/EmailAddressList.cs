using System;
using System.Collections;
using System.Text;

namespace Expand.Net
{
	/// <summary>
	/// Implements a list of e-mail addresses, such as the recipients of a message
	/// </summary>
	public class EmailAddressList : CollectionBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public EmailAddressList()
		{
		}

		/// <summary>
		/// Add an address to list
		/// </summary>
		public void Add(EmailAddressItem item)
		{
			List.Add(item);
		}

		/// <summary>
		/// Get address by its index
		/// </summary>
		public EmailAddressItem this[int index]
		{
			get { return (EmailAddressItem)InnerList[index]; }
		}

		/// <summary>
		/// Adds each address to list: the bare address when emailOnly is true, otherwise the
		/// address with its display name
		/// </summary>
		public void GetEmailList(IList list, bool emailOnly)
		{
			foreach (EmailAddressItem item in InnerList)
				list.Add(emailOnly ? item.Email : item.FullAddress);
		}

		/// <summary>
		/// Gets or sets the addresses as a comma-separated list, as in a To or Cc header field.
		/// Commas inside quotes, angle brackets or comments do not separate addresses.
		/// </summary>
		public string EmailAddresses
		{
			get
			{
				StringCollectionEx list = new StringCollectionEx();
				GetEmailList(list, false);
				return list.ToString(", ");
			}
			set
			{
				Clear();
				if (value == null)
					return;
				StringBuilder address = new StringBuilder();
				char quote = '\0';
				for (int i = 0; i <= value.Length; i++)
				{
					char c = i < value.Length ? value[i] : ',';
					if (quote == '\0' && c == ',')
					{
						if (address.ToString().Trim().Length > 0)
							Add(new EmailAddressItem(address.ToString()));
						address.Length = 0;
						continue;
					}
					if (quote == '\0' && (c == '"' || c == '<' || c == '('))
						quote = c == '"' ? '"' : c == '<' ? '>' : ')';
					else if (c == quote)
						quote = '\0';
					else if (c == '\\' && quote == '"' && i + 1 < value.Length)
					{
						// An escaped character inside quotes is kept with its backslash.
						address.Append(c);
						c = value[++i];
					}
					address.Append(c);
				}
			}
		}
	}
}
