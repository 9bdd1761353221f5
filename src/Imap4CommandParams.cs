/*
 * Splits a raw IMAP4 command line into tag, upper-cased command and parameter text, and carries
 * the tag through the base class's line parsing. Words are split on spaces only until the command
 * is known; after "UID" the next word joins the command, so "a1 UID FETCH 1:* FLAGS" gives tag
 * "a1", command "UID FETCH" and parameters "1:* FLAGS". FromRawLine and FromRawMultiLine take the
 * tag from the Imap4CommandInfo in the context before calling the base.
 */
namespace Expand.Net
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Implements the IMAP4 command parameters.
	/// </summary>
	public class Imap4CommandParams : TcpCommandParams
	{
		private string tag;

		public Imap4CommandParams(string tag, string command, string parameters)
			: base(command, parameters)
		{
			this.tag = tag;
		}

		public Imap4CommandParams()
		{
			tag = string.Empty;
		}

		/// <summary>
		/// Splits the receiving raw command line into the concret command parts.
		/// It supports multiple part commands like <b>UID FETCH</b>.
		/// </summary>
		public override void FromRawCommand(string rawCommand)
		{
			// All parts are reset first, so a reused instance keeps nothing from its previous
			// line.
			this.Tag = string.Empty;
			this.Command = string.Empty;
			this.Parameters = string.Empty;
			this.RawCommand = rawCommand;

			if (StringUtils.IsEmpty(rawCommand))
			{
				return;
			}

			StringCollectionEx words = new StringCollectionEx();
			string word = string.Empty;
			bool extractParams = false;

			foreach (char c in rawCommand) 
			{
				if (c == ' ')
				{
					// In parameter mode, spaces before the first parameter character are dropped
					// and every later space is kept.
					if (extractParams)
					{
						if (!StringUtils.IsEmpty(word))
						{
							word += c.ToString();
						}
					}
					else
					{
						if (!StringUtils.IsEmpty(word))
						{
							words.Add(word);
							word = string.Empty;

							// A non-UID command switches to parameter mode after the second word;
							// "UID" waits for one more word.
							if (words.Count == 2)
							{
								string command = words[1].ToUpper(CultureInfo.InvariantCulture);

								if ("UID" != command)
								{
									extractParams = true;
								}
							}
							else if (words.Count == 3)
							{
								string command = words[1].ToUpper(CultureInfo.InvariantCulture);

								if ("UID" == command)
								{
									extractParams = true;
								}
							}
						}
					}
				}
				else
				{
					word += c.ToString();
				}
			}

			if (!StringUtils.IsEmpty(word))
			{
				words.Add(word);
			}

			// One word is a bare command with no tag; four words occur only after "UID".
			if (words.Count == 1)
			{
				this.Command = words[0].ToUpper(CultureInfo.InvariantCulture);
			}
			else if (words.Count == 2)
			{
				this.Tag = words[0];
				this.Command = words[1].ToUpper(CultureInfo.InvariantCulture);
			}
			else if (words.Count == 3)
			{
				this.Tag = words[0];
				this.Command = words[1].ToUpper(CultureInfo.InvariantCulture);
				this.Parameters = words[2];
			}
			else if (words.Count == 4)
			{
				this.Tag = words[0];
				this.Command = words[1].ToUpper(CultureInfo.InvariantCulture) +  " " +
							   words[2].ToUpper(CultureInfo.InvariantCulture);
				this.Parameters = words[3];
			}
		}

		public override void FromRawLine(ProcessLineContext context, string charSet)
		{
			// context.Command must be an Imap4CommandInfo, or this cast throws.
			this.tag = ((Imap4CommandInfo)context.Command).Tag;
			base.FromRawLine(context, charSet);
		}

		public override void FromRawMultiLine(ProcessMultiLineContext context, string charSet)
		{
			this.tag = ((Imap4CommandInfo)context.Command).Tag;
			base.FromRawMultiLine(context, charSet);
		}

		/// <summary>
		/// Specifies the command tag. A client created string to identify the commands.
		/// </summary>
		public string Tag
		{
			get
			{
				return this.tag;
			}
			set
			{
				this.tag = value;
			}
		}
	}
}
