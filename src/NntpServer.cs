/*
 * Serves NNTP on top of the TcpCommandServer base. GetCommands maps each command word to a
 * handler, and each handler checks the per-connection state kept on NntpCommandConnection, asks
 * the host for data through events, and sends a numbered reply. Group names come from NewsGroups.
 * Article numbers, article text and storage come from the GetGroupInfo, GetArticles,
 * GetArticleSource and ArticleReceived handlers. GROUP selects a group and a current article,
 * which LAST, NEXT, numbered article requests and ranges then use. RaiseNntpError throws, so each
 * check ends its handler at once and guards the lines after it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Expand.Net
{
	/// <summary>
	/// NNTP server component. Groups are listed in NewsGroups; articles are reached through its
	/// events, which the NntpFileHandler component serves from disk.
	/// </summary>
	/// <remarks>
	/// With no UserAccounts every client may read, post and feed; once accounts exist, a client
	/// must sign in with AUTHINFO first. The CanAccessGroup event may change either answer.
	/// </remarks>
	[ToolboxBitmap(typeof(NntpServer), "NntpServer.bmp")]
	public class NntpServer : TcpCommandServer
	{
		// Fields of an overview line (XOVER), as LIST OVERVIEW.FMT names them
		private static readonly string[] OverviewFormat =
			{ "Subject:", "From:", "Date:", "Message-ID:", "References:", "Bytes:", "Lines:" };

		/// <summary>
		/// An empty account list turns sign-in off: NeedAuthentication is then false for every
		/// connection, and AUTHINFO PASS still runs the Authenticate event.
		/// </summary>
		private UserAccountList userAccounts;
		/// <summary>
		/// Looked up by exact, case-sensitive name in GROUP and StoreArticle, and walked in list
		/// order by LIST, NEWGROUPS, NEWNEWS and FindArticle.
		/// </summary>
		private NewsGroupList newsGroups;

		/// <summary>
		/// Each event has its own static key object. The event accessors store handlers in Events
		/// under that key, and the matching On method reads them back.
		/// </summary>
		private static readonly object authenticate = new object();
		private static readonly object canAccessGroup = new object();
		private static readonly object canAcceptArticle = new object();
		private static readonly object listCommand = new object();
		private static readonly object getGroupInfo = new object();
		private static readonly object getArticles = new object();
		private static readonly object getArticleSource = new object();
		private static readonly object articleReceived = new object();

		/// <summary>
		/// Reads command lines; the article that TAKETHIS carries right after its command line
		/// becomes that command's RawData instead of being read as commands.
		/// </summary>
		private class NntpCommandContext : ProcessCommandContext
		{
			/// <summary>
			/// Holds one article for each TAKETHIS line that LoadFromStream kept, in line order, so
			/// ParseCommands can hand them out in the same order.
			/// </summary>
			private Queue articles = new Queue();

			private static bool IsTakeThis(string line)
			{
				// The appended space lets a bare "TAKETHIS" match while a longer word such as
				// "TAKETHISX" does not; for example "  takethis <a@b>" becomes "TAKETHIS <A@B> "
				// and matches.
				return (line.Trim() + " ").ToUpper(CultureInfo.InvariantCulture).StartsWith("TAKETHIS ");
			}

			public override long LoadFromStream(Stream data)
			{
				// The base fills rawcommands with the lines read so far. The loop then removes
				// article lines from it, so an article is never parsed as commands.
				long result = base.LoadFromStream(data);
				// After an article is extracted, only its TAKETHIS line stays at i, so the next
				// pass starts at the command that followed the terminating dot.
				for (int i = 0; i < rawcommands.Count; i++)
				{
					if (!IsTakeThis(rawcommands[i]))
						continue;
					// Looks for the "." line that ends the article; end stops at the first one
					// after the TAKETHIS line.
					int end = i + 1;
					while ((end < rawcommands.Count) && (rawcommands[end] != "."))
						end++;
					// No terminator among the lines read so far means the article is still
					// arriving.
					if (end == rawcommands.Count)
					{
						// The article has not all arrived: it waits, with its command, for more data.
						while (rawcommands.Count > i)
						{
							// Each removed line adds its data length plus the length of CrLf to
							// the returned count, so the count takes in the text of the lines put
							// back.
							result += rawcommands.GetData(i).Length + StringUtils.CrLf.Length;
							// Everything from the TAKETHIS line on is removed. Lines after it can
							// only be article lines, because no "." was found.
							rawcommands.RemoveAt(i);
						}
						// Later lines were all removed with the partial article, so there is
						// nothing left to scan.
						break;
					}
					// The article keeps the charset of the command lines. Each entry is added
					// empty and then given the raw data of its line, which carries the line as it
					// was received.
					DataStringCollection article = new DataStringCollection(rawcommands.CharSet);
					for (int j = i + 1; j < end; j++)
					{
						article.Add(string.Empty);
						article.SetData(article.Count - 1, rawcommands.GetData(j));
					}
					// A doubled leading dot loses one, as in every dot-terminated block.
					ProcessMultiLineHandler.RemoveDoubleDot(article);
					while (end-- > i)
						rawcommands.RemoveAt(i + 1);
					// The queue order matches the order of the TAKETHIS lines left in rawcommands.
					articles.Enqueue(article);
				}
				return result;
			}

			public override void ParseCommands(CommandConnection connection, CreateCommandParameterHandler parameterCreator)
			{
				base.ParseCommands(connection, parameterCreator);
				// Each TAKETHIS command takes the next queued article as its RawData, which
				// HandleTAKETHIS passes to StoreArticle.
				foreach (TcpCommandParams p in parsedCommands)
				{
					if (p.Command == "TAKETHIS")
						p.RawData = (DataStringCollection)articles.Dequeue();
				}
			}
		}

		/// <summary>
		/// Extracts commands with the NntpCommandContext.
		/// </summary>
		private class NntpProcessCommandHandler : ProcessCommandHandler
		{
			/// <summary>
			/// Differs from the base handler only in the command context it creates.
			/// </summary>
			public NntpProcessCommandHandler(ProcessDataEventHandler handler, CreateCommandParameterHandler parameterCreator)
				: base(handler, parameterCreator)
			{
			}

			/// <summary>
			/// Called by the base handler to get the context that reads and parses the incoming
			/// data, so TAKETHIS articles are split off here.
			/// </summary>
			protected override ProcessCommandContext CreateCommandContext()
			{
				return new NntpCommandContext();
			}
		}

		// private command handlers

		private void HandleNullCommand(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// Every command word missing from Commands ends here through GetNullCommand and gets
			// reply 500.
			RaiseNntpError(parameters, 500, "Command not recognized");
		}

		private void HandleMODE(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// Case-insensitive; "READER" gives the same 200 text as the greeting, "STREAM" gives
			// 203, and anything else, including no argument, gives 501.
			string mode = parameters.Parameters.Trim().ToUpper(CultureInfo.InvariantCulture);
			if (mode == "READER")
				SendResponse(connection, command, "200 " + ServerName + " ready, posting allowed");
			else if (mode == "STREAM")
				SendResponse(connection, command, "203 Streaming permitted");
			else
				RaiseNntpError(parameters, 501, "Unknown MODE variant");
		}

		private void HandleSTARTTLS(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// TLS is refused when it is off, when the connection started encrypted in implicit
			// mode, or when this connection already runs TLS.
			if ((UseTls == ServerTlsMode.None) || (UseTls == ServerTlsMode.Implicit) || connection.IsTls)
				RaiseNntpError(parameters, 502, "TLS is not available");
			// The 382 reply goes out in plain text before the handshake starts.
			SendResponse(connection, command, "382 Continue with TLS negotiation");
			// Clears the login and the selected group, so no sign-in made before TLS carries over
			// onto the encrypted session.
			connection.InitParams();
			StartTls(connection);
		}

		private void HandleAUTHINFO(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// In ExplicitRequire mode a plain connection cannot sign in, so the password is only
			// taken over TLS.
			if ((UseTls == ServerTlsMode.ExplicitRequire) && !connection.IsTls)
				RaiseNntpError(parameters, 483, "Encryption required");
			// A signed-in connection keeps its login; a second AUTHINFO is refused.
			if (connection.isAuthorized)
				RaiseNntpError(parameters, 502, "Already authenticated");

			// Splits at the first space only, so the value keeps inner spaces: "PASS my secret"
			// gives the word "PASS" and the value "my secret".
			string[] words = parameters.Parameters.Split(new char[] { ' ' }, 2);
			string value = (words.Length > 1) ? words[1] : string.Empty;
			switch (words[0].ToUpper(CultureInfo.InvariantCulture))
			{
				case "USER":
					// The name is not checked here. Any USER replaces the previous one, and the
					// reply always asks for the password.
					connection.userName = value;
					SendResponse(connection, command, "381 Password required");
					break;

				case "PASS":
					// PASS needs a name from an earlier USER; an empty name gives 482.
					if (StringUtils.IsEmpty(connection.userName))
						RaiseNntpError(parameters, 482, "Authentication commands issued out of sequence");
					// DoAuthenticate combines the Authenticate event, the account's own password
					// check and Guard.
					if (!DoAuthenticate(connection, value))
					{
						// On failure the name is cleared, so the client must send USER again
						// before the next PASS.
						connection.userName = string.Empty;
						RaiseNntpError(parameters, 481, "Authentication failed");
					}
					// Reached only when the checks above did not throw.
					connection.isAuthorized = true;
					SendResponse(connection, command, "281 Authentication accepted");
					break;

				default:
					RaiseNntpError(parameters, 501, "Unknown AUTHINFO variant");
					break;
			}
		}

		private void HandleLIST(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// A ListCommand handler that sets Handled has sent its own reply, so nothing more is
			// sent.
			NntpListCommandEventArgs e = new NntpListCommandEventArgs(connection, parameters);
			OnListCommand(e);
			if (e.Handled)
				return;

			// The keyword is the first word; a wildmat may follow it (RFC 3977, 7.6.3 and 7.6.6).
			string[] words = parameters.Parameters.Trim().Split(new char[] { ' ' }, 2);
			string keyword = words[0].ToUpper(CultureInfo.InvariantCulture);
			// With no wildmat every group matches. For example, "NEWSGROUPS comp.*" gives the
			// keyword NEWSGROUPS and the wildmat "comp.*".
			string wildmat = (words.Length > 1) ? words[1].Trim() : "*";
			StringCollectionEx list = new StringCollectionEx();
			// No keyword means ACTIVE. The lines have the form "name last first y|n" and are built
			// without a read-access check.
			if ((keyword.Length == 0) || (keyword == "ACTIVE"))
			{
				foreach (NewsGroupItem group in NewsGroups)
					if (MatchWildmat(group.Name, wildmat))
						list.Add(GetGroupLine(connection, group));
			}
			else if (keyword == "NEWSGROUPS")
			{
				// Each line is the group name and its description, separated by a tab.
				foreach (NewsGroupItem group in NewsGroups)
					if (MatchWildmat(group.Name, wildmat))
						list.Add(group.Name + "\t" + group.Description);
			}
			else if (keyword == "OVERVIEW.FMT")
				list.AddRange(OverviewFormat);
			else
				RaiseNntpError(parameters, 501, "Unknown LIST variant");

			// The reply is sent only after the list is built, so a 501 for an unknown keyword
			// never follows a 215.
			SendResponse(connection, command, "215 Information follows");
			SendMultipleLines(connection, list, ".");
		}

		private void HandleNEWGROUPS(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// These initial values go by reference to ParseNntpQuery, which reads the date, the
			// GMT flag and the distributions from the arguments.
			DateTime date = DateTime.Now;
			bool gmt = false;
			string distributions = string.Empty;
			NntpUtils.ParseNntpQuery(parameters.Parameters.Trim(), ref date, ref gmt, ref distributions);

			StringCollectionEx list = new StringCollectionEx();
			foreach (NewsGroupItem group in NewsGroups)
			{
				// With GMT the local creation time is converted to UTC before comparing. The
				// comparison is >=, so a group created exactly at the given time is listed.
				if ((gmt ? group.CreationDate.ToUniversalTime() : group.CreationDate) >= date)
					list.Add(GetGroupLine(connection, group));
			}
			SendResponse(connection, command, "231 List of new newsgroups follows");
			SendMultipleLines(connection, list, ".");
		}

		private void HandleNEWNEWS(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// The first word is the wildmat and the rest is the date query; fewer than two words
			// gives 501.
			string[] words = parameters.Parameters.Trim().Split(new char[] { ' ' }, 2);
			if (words.Length < 2)
				RaiseNntpError(parameters, 501, "Syntax error");
			DateTime date = DateTime.Now;
			bool gmt = false;
			string distributions = string.Empty;
			NntpUtils.ParseNntpQuery(words[1], ref date, ref gmt, ref distributions);

			// An article posted to several of the groups is listed once.
			StringCollectionEx list = new StringCollectionEx();
			foreach (NewsGroupItem group in NewsGroups)
			{
				// Groups that do not match or may not be read are skipped without an error.
				if (!MatchWildmat(group.Name, words[0]) || !DoCanAccessGroup(connection, group, NntpAccessPermission.Read))
					continue;
				NntpArticleList articles = DoGetArticles(connection, group, date, gmt, distributions);
				foreach (NntpArticleItem item in articles)
				{
					// IDs are normalized before the duplicate check, so "<a@b>" and "a@b" count as
					// one article.
					string messageID = NntpUtils.GetNormMessageID(item.MessageID);
					if (list.IndexOf(messageID) < 0)
						list.Add(messageID);
				}
			}
			SendResponse(connection, command, "230 List of new articles follows");
			SendMultipleLines(connection, list, ".");
		}

		private void HandleGROUP(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// The name is trimmed and matched case-sensitively; an unknown name gives 411.
			NewsGroupItem group = NewsGroups.FindGroup(parameters.Parameters.Trim());
			if (group == null)
				RaiseNntpError(parameters, 411, "No such newsgroup");
			// Gives 480 when the client has not signed in and 502 when it has.
			CheckAccess(connection, parameters, group, NntpAccessPermission.Read);

			// The new selection is stored only after the checks pass, so a failed GROUP keeps the
			// previous group and article.
			NntpGetGroupInfoEventArgs info = DoGetGroupInfo(connection, group);
			connection.currentGroup = group;
			connection.currentArticle = info.FirstArticle;
			// The reply reads "211 count first last name", with numbers taken from the
			// GetGroupInfo handler.
			SendResponse(connection, command, string.Format("211 {0} {1} {2} {3}",
				info.ArticleCount, info.FirstArticle, info.LastArticle, group.Name));
		}

		private void HandleSTAT(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// STAT, ARTICLE, HEAD and BODY share the same lookup. The two flags choose header and
			// body, and STAT sends neither, so only the status line goes out.
			SendArticle(connection, parameters, 223, GetArticle(connection, parameters), false, false);
		}

		private void HandleARTICLE(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			SendArticle(connection, parameters, 220, GetArticle(connection, parameters), true, true);
		}

		private void HandleHEAD(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			SendArticle(connection, parameters, 221, GetArticle(connection, parameters), true, false);
		}

		private void HandleBODY(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			SendArticle(connection, parameters, 222, GetArticle(connection, parameters), false, true);
		}

		private void HandleLAST(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// The articles come sorted ascending, so the last one below the current number is the
			// nearest previous one. For example, current 7 in 3, 5, 9 finds 5.
			CheckCurrentArticle(connection, parameters);
			NntpArticleItem found = null;
			// DateTime.MinValue as the date asks for every article of the group.
			foreach (NntpArticleItem item in DoGetArticles(connection, connection.currentGroup, DateTime.MinValue, false, string.Empty))
			{
				if (item.ArticleNo < connection.currentArticle)
					found = item;
			}
			if (found == null)
				RaiseNntpError(parameters, 422, "No previous article in this group");
			SelectArticle(connection, command, found);
		}

		private void HandleNEXT(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckCurrentArticle(connection, parameters);
			// In ascending order the first article above the current number is the nearest next
			// one. For example, current 5 in 3, 5, 9 selects 9.
			foreach (NntpArticleItem item in DoGetArticles(connection, connection.currentGroup, DateTime.MinValue, false, string.Empty))
			{
				if (item.ArticleNo > connection.currentArticle)
				{
					SelectArticle(connection, command, item);
					return;
				}
			}
			// Reached only when no article has a higher number.
			RaiseNntpError(parameters, 421, "No next article in this group");
		}

		private void HandlePOST(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// Needed only when accounts exist and the client has not signed in.
			if (NeedAuthentication(connection))
				RaiseNntpError(parameters, 480, "Authentication required");
			// The connection is set to collect a dot-terminated block before 340 goes out. The
			// article lines are then gathered and passed to HandlePostData as RawData.
			AcceptMultipleLines(connection, new NntpCommandInfo(command, new NntpCommandHandler(HandlePostData)));
			SendResponse(connection, command, "340 Send article to be posted");
		}

		private void HandlePostData(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// Returns the connection to command mode before storing. StoreArticle may throw, and
			// this order keeps the connection reading commands after an error reply.
			AcceptCommands(connection);
			// An empty Message-ID makes StoreArticle take the article's own field or generate one.
			// Each group needs Post permission, and failures reply 441.
			StoreArticle(connection, parameters, string.Empty, NntpAccessPermission.Post, 441);
			SendResponse(connection, command, "240 Article received OK");
		}

		private void HandleIHAVE(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			if (NeedAuthentication(connection))
				RaiseNntpError(parameters, 480, "Authentication required");
			// The offered ID is normalized before the accept check and stored on the connection,
			// because the data handler receives only the article lines.
			string messageID = NntpUtils.GetNormMessageID(parameters.Parameters.Trim());
			// Refused when a group already holds the ID, unless a CanAcceptArticle handler decides
			// otherwise.
			if (!DoCanAcceptArticle(connection, messageID))
				RaiseNntpError(parameters, 435, "Article not wanted");
			connection.messageID = messageID;
			AcceptMultipleLines(connection, new NntpCommandInfo(command, new NntpCommandHandler(HandleIHaveData)));
			SendResponse(connection, command, "335 Send it; end with <CR-LF>.<CR-LF>");
		}

		private void HandleIHaveData(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			AcceptCommands(connection);
			// Stores under the ID offered by IHAVE, with IHave permission; failures reply 437.
			StoreArticle(connection, parameters, connection.messageID, NntpAccessPermission.IHave, 437);
			SendResponse(connection, command, "235 Article transferred OK");
		}

		private void HandleCHECK(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// Answers 238 or 438 followed by the normalized ID, without a sign-in check or
			// RaiseNntpError.
			string messageID = NntpUtils.GetNormMessageID(parameters.Parameters.Trim());
			SendResponse(connection, command, (DoCanAcceptArticle(connection, messageID) ? "238 " : "438 ") + messageID);
		}

		private void HandleTAKETHIS(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// The article is already in RawData, put there by the command context.
			string messageID = NntpUtils.GetNormMessageID(parameters.Parameters.Trim());
			if (!DoCanAcceptArticle(connection, messageID))
				RaiseNntpError(parameters, 439, messageID);
			// No separate sign-in check runs here. CanAccessGroup starts from false when a sign-in
			// is needed, so the default answer then refuses with 439.
			StoreArticle(connection, parameters, messageID, NntpAccessPermission.IHave, 439);
			SendResponse(connection, command, "239 " + messageID);
		}

		private void HandleXOVER(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			StringCollectionEx list = new StringCollectionEx();
			// Articles whose source cannot be fetched are left out of the list rather than failing
			// the command.
			foreach (NntpArticleItem item in GetArticleRange(connection, parameters, parameters.Parameters.Trim()))
			{
				NntpGetArticleSourceEventArgs e = DoGetArticleSource(connection, connection.currentGroup, item.ArticleNo, string.Empty);
				if (!e.Success)
					continue;
				HeaderFieldList fields = new HeaderFieldList();
				int bodyStart = HeaderFieldList.GetHeaderFieldList(0, e.ArticleSource, fields) + 1;
				string line = e.ArticleNo.ToString();
				// These five fields, then Bytes and Lines, follow the order listed in
				// OverviewFormat.
				foreach (string name in new string[] { "Subject", "From", "Date", "Message-ID", "References" })
					line += "\t" + GetOverviewField(e.ArticleSource, fields, name);
				// Bytes is the size of the whole source. The Math.Max keeps Lines at 0 when
				// bodyStart passes the last line.
				line += "\t" + e.ArticleSource.StringsSize + "\t" + Math.Max(e.ArticleSource.Count - bodyStart, 0);
				list.Add(line);
			}
			SendResponse(connection, command, "224 Overview information follows");
			SendMultipleLines(connection, list, ".");
		}

		private void HandleXHDR(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// The first word is the header name and the rest is a range or a Message-ID; no header
			// name gives 501.
			string[] words = parameters.Parameters.Trim().Split(new char[] { ' ' }, 2);
			string range = (words.Length > 1) ? words[1].Trim() : string.Empty;
			if (StringUtils.IsEmpty(words[0]))
				RaiseNntpError(parameters, 501, "Syntax error");

			StringCollectionEx list = new StringCollectionEx();
			// A Message-ID is looked up in every group, with a read-access check, and needs no
			// selected group.
			if (range.StartsWith("<"))
				list.Add(GetHeaderLine(GetArticle(connection, parameters, range), words[0]));
			else
			{
				// An empty range means the current article only. Articles whose source cannot be
				// fetched are skipped.
				foreach (NntpArticleItem item in GetArticleRange(connection, parameters, range))
				{
					NntpGetArticleSourceEventArgs e = DoGetArticleSource(connection, connection.currentGroup, item.ArticleNo, string.Empty);
					if (e.Success)
						list.Add(GetHeaderLine(e, words[0]));
				}
			}
			SendResponse(connection, command, "221 Header follows");
			SendMultipleLines(connection, list, ".");
		}

		private void HandleHELP(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			ArrayList list = new ArrayList();
			// Lists the registered command names, each after one space, sorted.
			foreach (DictionaryEntry entry in Commands)
				list.Add(" " + entry.Key);
			list.Sort();
			SendResponse(connection, command, "100 Help text follows");
			SendMultipleLines(connection, list, ".");
		}

		private void HandleDATE(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			// UTC as fourteen digits, formatted with the invariant culture so the digits do not
			// depend on the server's culture.
			SendResponse(connection, command, "111 " + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
		}

		private void HandleQUIT(NntpCommandConnection connection, string command, TcpCommandParams parameters)
		{
			try
			{
				SendResponseAndClose(connection, command, "205 Closing connection");
			}
			catch (SocketError)
			{
				//  if connection was closed already
				//  ignore error
			}
		}

		// article helpers

		/// <summary>
		/// Gets the article that the parameters name: a Message-ID, a number in the current group
		/// or, with none, the current article; a number makes that article the current one.
		/// </summary>
		private NntpGetArticleSourceEventArgs GetArticle(NntpCommandConnection connection, TcpCommandParams parameters)
		{
			// A leading "<" marks a Message-ID; anything else is an article number.
			string argument = parameters.Parameters.Trim();
			if (argument.StartsWith("<"))
				return GetArticle(connection, parameters, argument);

			// With no argument a current article must exist, while a number needs only a selected
			// group.
			if (argument.Length == 0)
				CheckCurrentArticle(connection, parameters);
			else
				CheckGroupSelected(connection, parameters);
			// Text that is not a number becomes 0, which is then passed on to the GetArticleSource
			// handler.
			int articleNo = (argument.Length == 0) ? connection.currentArticle : StringUtils.StrToIntDef(argument, 0);
			NntpGetArticleSourceEventArgs e = DoGetArticleSource(connection, connection.currentGroup, articleNo, string.Empty);
			// Read access is not checked here, because only GROUP sets the current group and it
			// checked access first.
			if (!e.Success)
				RaiseNntpError(parameters, 423, "No article with that number");
			// The number the handler reports becomes current; the Message-ID path leaves the
			// current article as it was.
			connection.currentArticle = e.ArticleNo;
			return e;
		}

		/// <summary>
		/// Gets the article with the Message-ID from whichever group holds it.
		/// </summary>
		private NntpGetArticleSourceEventArgs GetArticle(NntpCommandConnection connection, TcpCommandParams parameters, string messageID)
		{
			// Any group may hold the ID, so a client can read it without GROUP; the access check
			// below then applies the same rule GROUP does.
			NntpGetArticleSourceEventArgs e = FindArticle(connection, messageID);
			if (e == null)
				RaiseNntpError(parameters, 430, "No article with that message-id");
			CheckAccess(connection, parameters, e.Group, NntpAccessPermission.Read);
			return e;
		}

		/// <summary>
		/// Looks for the Message-ID in every group; null when no group holds it.
		/// </summary>
		private NntpGetArticleSourceEventArgs FindArticle(NntpCommandConnection connection, string messageID)
		{
			// Groups are asked in list order with article number 0, and the first handler
			// reporting success wins.
			messageID = NntpUtils.GetNormMessageID(messageID);
			foreach (NewsGroupItem group in NewsGroups)
			{
				NntpGetArticleSourceEventArgs e = DoGetArticleSource(connection, group, 0, messageID);
				if (e.Success)
					return e;
			}
			return null;
		}

		/// <summary>
		/// Sends the status line of the article and, as a dot-terminated block, its header, its
		/// body or both.
		/// </summary>
		private void SendArticle(NntpCommandConnection connection, TcpCommandParams parameters, int code,
			NntpGetArticleSourceEventArgs e, bool header, bool body)
		{
			// The status line reads "code number <id>", for example "220 3 <a@b>".
			SendResponse(connection, parameters.Command, string.Format("{0} {1} {2}",
				code, e.ArticleNo, NntpUtils.GetNormMessageID(e.MessageID)));
			if (!header && !body)
				return;

			// The article source is trimmed in place on the event arguments before sending.
			DataStringCollection lines = e.ArticleSource;
			int bodyStart = HeaderFieldList.GetHeaderFieldList(0, lines, new HeaderFieldList());
			if (!body)
			{
				// HEAD keeps only the lines before bodyStart, which drops the blank line and the
				// body.
				while (lines.Count > bodyStart)
					lines.RemoveAt(bodyStart);
			}
			else if (!header)
			{
				// BODY removes bodyStart + 1 lines from the front: the header and its blank line.
				// For example, a 4-line header removes 5 lines, and the Count check stops early on
				// a shorter article.
				for (int i = 0; (i <= bodyStart) && (lines.Count > 0); i++)
					lines.RemoveAt(0);
			}
			SendMultipleData(connection, lines, ".");
		}

		private void SelectArticle(NntpCommandConnection connection, string command, NntpArticleItem item)
		{
			// Used by LAST and NEXT; the 223 reply carries the number and the normalized ID.
			connection.currentArticle = item.ArticleNo;
			SendResponse(connection, command, string.Format("223 {0} {1}",
				item.ArticleNo, NntpUtils.GetNormMessageID(item.MessageID)));
		}

		/// <summary>
		/// Gets the articles of the current group within a range: "n", "n-", "n-m", "-" for all,
		/// or none for the current article.
		/// </summary>
		private NntpArticleList GetArticleRange(NntpCommandConnection connection, TcpCommandParams parameters, string range)
		{
			// With no range, first and last are both the current article, after
			// CheckCurrentArticle confirms that one exists.
			int first = connection.currentArticle;
			int last = first;
			if (range.Length == 0)
				CheckCurrentArticle(connection, parameters);
			else
			{
				CheckGroupSelected(connection, parameters);
				// "5" gives 5 to 5. "5-9" gives 5 to 9. "5-" has an empty upper bound that falls
				// back to int.MaxValue. "-" also gives 0 for the lower bound, which selects every
				// article.
				string[] bounds = range.Split('-');
				first = StringUtils.StrToIntDef(bounds[0], 0);
				last = (bounds.Length == 1) ? first : StringUtils.StrToIntDef(bounds[1], int.MaxValue);
			}

			NntpArticleList result = new NntpArticleList();
			foreach (NntpArticleItem item in DoGetArticles(connection, connection.currentGroup, DateTime.MinValue, false, string.Empty))
			{
				if ((item.ArticleNo >= first) && (item.ArticleNo <= last))
					result.Add(item);
			}
			// An empty match gives 423, so XOVER and XHDR never answer 224 or 221 with an empty
			// numbered range.
			if (result.Count == 0)
				RaiseNntpError(parameters, 423, "No articles in that range");
			return result;
		}

		private static string GetOverviewField(DataStringCollection source, HeaderFieldList fields, string name)
		{
			// Tabs in a value become spaces, because the overview line uses tabs to separate
			// fields.
			return HeaderFieldList.GetHeaderFieldValue(source, fields, name).Replace('\t', ' ');
		}

		private static string GetHeaderLine(NntpGetArticleSourceEventArgs e, string name)
		{
			HeaderFieldList fields = new HeaderFieldList();
			HeaderFieldList.GetHeaderFieldList(0, e.ArticleSource, fields);
			// Gives "number value"; an article without the field yields whatever
			// GetHeaderFieldValue returns for a missing name.
			return e.ArticleNo + " " + GetOverviewField(e.ArticleSource, fields, name);
		}

		/// <summary>
		/// Hands the received article to ArticleReceived once for every group of its Newsgroups
		/// field. An article without Message-ID gets one; a Message-ID the server holds, a group
		/// the connection may not post to or no known group refuses it with errorCode.
		/// </summary>
		private void StoreArticle(NntpCommandConnection connection, TcpCommandParams parameters, string messageID,
			NntpAccessPermission required, int errorCode)
		{
			// RawData is the article gathered by POST, IHAVE or the TAKETHIS context. It may gain
			// a Message-ID field below, and ArticleReceived handlers receive this same collection.
			DataStringCollection article = parameters.RawData;
			HeaderFieldList fields = new HeaderFieldList();
			HeaderFieldList.GetHeaderFieldList(0, article, fields);
			// A Message-ID from IHAVE or TAKETHIS takes precedence over the article's field.
			// Without either, a new one is made from a GUID in 32 hex digits and the host name.
			if (StringUtils.IsEmpty(messageID))
				messageID = HeaderFieldList.GetHeaderFieldValue(article, fields, "Message-ID");
			if (StringUtils.IsEmpty(messageID))
				messageID = "<" + Guid.NewGuid().ToString("N") + "@" + System.Net.Dns.GetHostName() + ">";
			messageID = NntpUtils.GetNormMessageID(messageID);
			HeaderFieldList.InsertHeaderFieldIfNeed(article, "Message-ID", messageID);

			// The duplicate check searches every group, so an article held in any group is refused
			// with errorCode.
			if (FindArticle(connection, messageID) != null)
				RaiseNntpError(parameters, errorCode, "Duplicate article " + messageID);
			NewsGroupList groups = new NewsGroupList();
			// Names in Newsgroups are split on commas and trimmed. Unknown names are skipped, but
			// a known group without permission refuses the whole article before any handler stores
			// it.
			foreach (string name in HeaderFieldList.GetHeaderFieldValue(article, fields, "Newsgroups").Split(','))
			{
				NewsGroupItem group = NewsGroups.FindGroup(name.Trim());
				if (group == null)
					continue;
				if (!DoCanAccessGroup(connection, group, required))
					RaiseNntpError(parameters, errorCode, "Posting to " + group.Name + " not permitted");
				groups.Add(group);
			}
			// Refuses the article when none of its groups exists here.
			if (groups.Count == 0)
				RaiseNntpError(parameters, errorCode, "No such newsgroup");

			// ArticleReceived runs once for each group. The first group a handler does not mark
			// with Success stops the loop with errorCode, and earlier groups have already received
			// the article.
			foreach (NewsGroupItem group in groups)
			{
				NntpArticleReceivedEventArgs e = new NntpArticleReceivedEventArgs(connection, group, messageID, article);
				OnArticleReceived(e);
				if (!e.Success)
					RaiseNntpError(parameters, errorCode, "Article not stored in " + group.Name);
			}
		}

		/// <summary>
		/// Matches a group name against a wildmat: comma-separated patterns with '*' and '?', a
		/// leading '!' negates; the last pattern that matches decides.
		/// </summary>
		private static bool MatchWildmat(string name, string wildmat)
		{
			// Each pattern is escaped, then its escaped '*' and '?' become ".*" and "." and the
			// pattern is anchored at both ends, so matching is case-sensitive. For example,
			// "comp.*,!comp.os.*" gives true for "comp.lang" and false for "comp.os.x".
			bool result = false;
			foreach (string pattern in wildmat.Split(','))
			{
				bool negate = pattern.StartsWith("!");
				string mask = Regex.Escape(negate ? pattern.Substring(1) : pattern);
				if (Regex.IsMatch(name, "^" + mask.Replace(@"\*", ".*").Replace(@"\?", ".") + "$"))
					result = !negate;
			}
			return result;
		}

		private string GetGroupLine(NntpCommandConnection connection, NewsGroupItem group)
		{
			NntpGetGroupInfoEventArgs info = DoGetGroupInfo(connection, group);
			// The line reads "name last first y|n", with "y" when the connection may post to the
			// group.
			return string.Format("{0} {1} {2} {3}", group.Name, info.LastArticle, info.FirstArticle,
				DoCanAccessGroup(connection, group, NntpAccessPermission.Post) ? "y" : "n");
		}

		// checks and events

		private bool NeedAuthentication(NntpCommandConnection connection)
		{
			// No accounts means nobody needs to sign in; with accounts, only signed-in connections
			// pass.
			return !connection.isAuthorized && (UserAccounts.Count > 0);
		}

		private void CheckAccess(NntpCommandConnection connection, TcpCommandParams parameters, NewsGroupItem group,
			NntpAccessPermission required)
		{
			// The 480 reply asks a client that has not signed in to do so, while a signed-in
			// client that is denied gets 502.
			if (DoCanAccessGroup(connection, group, required))
				return;
			if (!connection.isAuthorized)
				RaiseNntpError(parameters, 480, "Authentication required");
			RaiseNntpError(parameters, 502, "Access denied");
		}

		private void CheckGroupSelected(NntpCommandConnection connection, TcpCommandParams parameters)
		{
			if (connection.currentGroup == null)
				RaiseNntpError(parameters, 412, "No newsgroup selected");
		}

		private void CheckCurrentArticle(NntpCommandConnection connection, TcpCommandParams parameters)
		{
			CheckGroupSelected(connection, parameters);
			// An article number of 0 means no article is current, which InitParams sets.
			if (connection.currentArticle == 0)
				RaiseNntpError(parameters, 420, "Current article number is invalid");
		}

		private bool DoAuthenticate(NntpCommandConnection connection, string password)
		{
			// The account is looked up by the name from AUTHINFO USER; the event also gets that
			// name and the password.
			NntpAuthenticateEventArgs e = new NntpAuthenticateEventArgs(connection,
				UserAccounts.AccountByUserName(connection.userName), connection.userName, password);
			OnAuthenticate(e);
			bool isAuthorized = e.IsAuthorized;
			// When no handler set Handled and an account exists, the account's own password check
			// replaces the handler's result.
			if (!e.Handled && (e.Account != null))
				isAuthorized = e.Account.Authenticate(password);
			// Guard, when set, gets the final word from the user name, the result so far, the peer
			// address and the port.
			if (Guard != null)
				isAuthorized = Guard.Login(connection.userName, isAuthorized, connection.PeerIP, Port);
			return isAuthorized;
		}

		private bool DoCanAccessGroup(NntpCommandConnection connection, NewsGroupItem group, NntpAccessPermission required)
		{
			// The default answer is to allow when no sign-in is needed, for every permission; a
			// CanAccessGroup handler may change it.
			NntpCanAccessGroupEventArgs e = new NntpCanAccessGroupEventArgs(connection, group, required, !NeedAuthentication(connection));
			OnCanAccessGroup(e);
			return e.Allow;
		}

		private bool DoCanAcceptArticle(NntpCommandConnection connection, string messageID)
		{
			// The default is to accept only when no group holds the ID. FindArticle asks every
			// group, so each call raises GetArticleSource once per group until one succeeds.
			NntpCanAcceptArticleEventArgs e = new NntpCanAcceptArticleEventArgs(connection, messageID, FindArticle(connection, messageID) == null);
			OnCanAcceptArticle(e);
			return e.Accept;
		}

		private NntpGetGroupInfoEventArgs DoGetGroupInfo(NntpCommandConnection connection, NewsGroupItem group)
		{
			NntpGetGroupInfoEventArgs e = new NntpGetGroupInfoEventArgs(connection, group);
			OnGetGroupInfo(e);
			return e;
		}

		/// <summary>
		/// Gets the articles of the group dated at or after date, sorted by number.
		/// </summary>
		private NntpArticleList DoGetArticles(NntpCommandConnection connection, NewsGroupItem group, DateTime date,
			bool gmt, string distributions)
		{
			// Handlers fill a new empty list for each call.
			NntpGetArticlesEventArgs e = new NntpGetArticlesEventArgs(connection, group, date, gmt, distributions, new NntpArticleList());
			OnGetArticles(e);
			// Sorting here lets LAST, NEXT and ranges rely on ascending numbers, whatever order
			// the handler added them in.
			e.Articles.Sort();
			return e.Articles;
		}

		private NntpGetArticleSourceEventArgs DoGetArticleSource(NntpCommandConnection connection, NewsGroupItem group,
			int articleNo, string messageID)
		{
			// Handlers fill a new empty collection; callers read Success to see whether an article
			// was found.
			NntpGetArticleSourceEventArgs e = new NntpGetArticleSourceEventArgs(connection, group, articleNo, messageID, new DataStringCollection());
			OnGetArticleSource(e);
			return e;
		}

		/// <summary>
		/// Throws the error that ProcessCommand turns into the reply "code text".
		/// </summary>
		private void RaiseNntpError(TcpCommandParams parameters, int code, string text)
		{
			// The message starts with the code, for example "411 No such newsgroup", and the code
			// also travels on the error.
			throw new NntpServerError(parameters.Command, code + " " + text, code);
		}

		/// <summary>
		/// Assigns default settings.
		/// </summary>
		protected void Init()
		{
			userAccounts = new UserAccountList();
			newsGroups = new NewsGroupList();
			// The default port comes from NntpUtils, and ServerName gets a default that appears in
			// the greeting and the MODE READER reply.
			Port = NntpUtils.DefaultNntpPort;
			ServerName = "Contoso News NNTP service";
		}

		/// <summary>
		/// Sends the greeting to the connected client.
		/// </summary>
		protected internal override void OnConnectionAccepted(ConnectionEventArgs e)
		{
			// The base handling runs before the greeting is sent.
			base.OnConnectionAccepted(e);
			SendResponse((CommandConnection)e.Connection, string.Empty, "200 " + ServerName + " ready, posting allowed");
		}

		/// <summary>
		/// Reads commands so that TAKETHIS keeps its article.
		/// </summary>
		protected override ProcessCommandHandler DoCreateCommandHandler(CommandConnection connection)
		{
			// Plugs in the NNTP command handler so its context can split TAKETHIS articles from
			// the command lines.
			return new NntpProcessCommandHandler(new ProcessDataEventHandler(HandleCommandData),
				new CreateCommandParameterHandler(DoCreateCommandParams));
		}

		/// <summary>
		/// Handles all unhandled exceptions within command processing and sends a reply about it.
		/// </summary>
		protected override void ProcessUnhandledError(CommandConnection connection, TcpCommandParams parameters, Exception ex)
		{
			// Any other exception becomes reply 503 with the exception message.
			SendResponse(connection, parameters.Command, "503 " + ex.Message.Trim());
		}

		/// <summary>
		/// Creates client connection object.
		/// </summary>
		protected override UserConnection CreateDefaultConnection()
		{
			// Every connection is an NntpCommandConnection, which the cast in
			// NntpCommandInfo.Execute requires.
			return new NntpCommandConnection();
		}

		/// <summary>
		/// Allows to configure the list of commands that TCP server can handle.
		/// </summary>
		protected override void GetCommands()
		{
			// Each name here is a command key; HELP lists these names and anything else falls to
			// GetNullCommand.
			Commands.Add(new NntpCommandInfo("MODE", new NntpCommandHandler(HandleMODE)));
			Commands.Add(new NntpCommandInfo("STARTTLS", new NntpCommandHandler(HandleSTARTTLS)));
			Commands.Add(new NntpCommandInfo("AUTHINFO", new NntpCommandHandler(HandleAUTHINFO)));
			Commands.Add(new NntpCommandInfo("LIST", new NntpCommandHandler(HandleLIST)));
			Commands.Add(new NntpCommandInfo("NEWGROUPS", new NntpCommandHandler(HandleNEWGROUPS)));
			Commands.Add(new NntpCommandInfo("NEWNEWS", new NntpCommandHandler(HandleNEWNEWS)));
			Commands.Add(new NntpCommandInfo("GROUP", new NntpCommandHandler(HandleGROUP)));
			Commands.Add(new NntpCommandInfo("STAT", new NntpCommandHandler(HandleSTAT)));
			Commands.Add(new NntpCommandInfo("LAST", new NntpCommandHandler(HandleLAST)));
			Commands.Add(new NntpCommandInfo("NEXT", new NntpCommandHandler(HandleNEXT)));
			Commands.Add(new NntpCommandInfo("ARTICLE", new NntpCommandHandler(HandleARTICLE)));
			Commands.Add(new NntpCommandInfo("HEAD", new NntpCommandHandler(HandleHEAD)));
			Commands.Add(new NntpCommandInfo("BODY", new NntpCommandHandler(HandleBODY)));
			Commands.Add(new NntpCommandInfo("POST", new NntpCommandHandler(HandlePOST)));
			Commands.Add(new NntpCommandInfo("IHAVE", new NntpCommandHandler(HandleIHAVE)));
			Commands.Add(new NntpCommandInfo("CHECK", new NntpCommandHandler(HandleCHECK)));
			Commands.Add(new NntpCommandInfo("TAKETHIS", new NntpCommandHandler(HandleTAKETHIS)));
			Commands.Add(new NntpCommandInfo("XOVER", new NntpCommandHandler(HandleXOVER)));
			Commands.Add(new NntpCommandInfo("XHDR", new NntpCommandHandler(HandleXHDR)));
			Commands.Add(new NntpCommandInfo("HELP", new NntpCommandHandler(HandleHELP)));
			Commands.Add(new NntpCommandInfo("DATE", new NntpCommandHandler(HandleDATE)));
			Commands.Add(new NntpCommandInfo("QUIT", new NntpCommandHandler(HandleQUIT)));
		}

		/// <summary>
		/// Creates information about unhandled command.
		/// </summary>
		protected override TcpCommandInfo GetNullCommand(TcpCommandParams parameters)
		{
			// Wraps an unknown command so it is answered like a known one, with HandleNullCommand
			// giving 500.
			return new NntpCommandInfo(parameters.Command, new NntpCommandHandler(HandleNullCommand));
		}

		/// <summary>Raises the <see cref="Authenticate"/> event.</summary>
		protected virtual void OnAuthenticate(NntpAuthenticateEventArgs e)
		{
			// With no handler attached, the arguments keep their starting values, so the server's
			// defaults decide.
			NntpAuthenticateEventHandler handler = (NntpAuthenticateEventHandler)Events[authenticate];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>Raises the <see cref="CanAccessGroup"/> event.</summary>
		protected virtual void OnCanAccessGroup(NntpCanAccessGroupEventArgs e)
		{
			NntpCanAccessGroupEventHandler handler = (NntpCanAccessGroupEventHandler)Events[canAccessGroup];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>Raises the <see cref="CanAcceptArticle"/> event.</summary>
		protected virtual void OnCanAcceptArticle(NntpCanAcceptArticleEventArgs e)
		{
			NntpCanAcceptArticleEventHandler handler = (NntpCanAcceptArticleEventHandler)Events[canAcceptArticle];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>Raises the <see cref="ListCommand"/> event.</summary>
		protected virtual void OnListCommand(NntpListCommandEventArgs e)
		{
			NntpListCommandEventHandler handler = (NntpListCommandEventHandler)Events[listCommand];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>Raises the <see cref="GetGroupInfo"/> event.</summary>
		protected virtual void OnGetGroupInfo(NntpGetGroupInfoEventArgs e)
		{
			NntpGetGroupInfoEventHandler handler = (NntpGetGroupInfoEventHandler)Events[getGroupInfo];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>Raises the <see cref="GetArticles"/> event.</summary>
		protected virtual void OnGetArticles(NntpGetArticlesEventArgs e)
		{
			NntpGetArticlesEventHandler handler = (NntpGetArticlesEventHandler)Events[getArticles];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>Raises the <see cref="GetArticleSource"/> event.</summary>
		protected virtual void OnGetArticleSource(NntpGetArticleSourceEventArgs e)
		{
			NntpGetArticleSourceEventHandler handler = (NntpGetArticleSourceEventHandler)Events[getArticleSource];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>Raises the <see cref="ArticleReceived"/> event.</summary>
		protected virtual void OnArticleReceived(NntpArticleReceivedEventArgs e)
		{
			NntpArticleReceivedEventHandler handler = (NntpArticleReceivedEventHandler)Events[articleReceived];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Initializes a new instance of the NNTP server component with default settings.
		/// </summary>
		public NntpServer() : base()
		{
			// Sets up empty account and group lists, the default port and the server name.
			Init();
		}

		/// <summary>
		/// Gets the user accounts that AUTHINFO checks.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public UserAccountList UserAccounts
		{
			get { return userAccounts; }
		}

		/// <summary>
		/// Gets the news groups that the server carries.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public NewsGroupList NewsGroups
		{
			get { return newsGroups; }
		}

		/// <summary>
		/// Occurs when a client signs in with AUTHINFO USER and PASS.
		/// </summary>
		public event NntpAuthenticateEventHandler Authenticate
		{
			// Handlers go into Events under the static key that OnAuthenticate reads; the other
			// events work the same way.
			add { Events.AddHandler(authenticate, value); }
			remove { Events.RemoveHandler(authenticate, value); }
		}

		/// <summary>
		/// Occurs when a client reads a group, or posts or feeds an article to it.
		/// </summary>
		public event NntpCanAccessGroupEventHandler CanAccessGroup
		{
			add { Events.AddHandler(canAccessGroup, value); }
			remove { Events.RemoveHandler(canAccessGroup, value); }
		}

		/// <summary>
		/// Occurs when a peer offers an article through IHAVE, CHECK or TAKETHIS.
		/// </summary>
		public event NntpCanAcceptArticleEventHandler CanAcceptArticle
		{
			add { Events.AddHandler(canAcceptArticle, value); }
			remove { Events.RemoveHandler(canAcceptArticle, value); }
		}

		/// <summary>
		/// Occurs for a LIST command; a handler that replies itself sets Handled.
		/// </summary>
		public event NntpListCommandEventHandler ListCommand
		{
			add { Events.AddHandler(listCommand, value); }
			remove { Events.RemoveHandler(listCommand, value); }
		}

		/// <summary>
		/// Occurs when the article count and numbers of a group are needed.
		/// </summary>
		public event NntpGetGroupInfoEventHandler GetGroupInfo
		{
			add { Events.AddHandler(getGroupInfo, value); }
			remove { Events.RemoveHandler(getGroupInfo, value); }
		}

		/// <summary>
		/// Occurs when the articles of a group are needed.
		/// </summary>
		public event NntpGetArticlesEventHandler GetArticles
		{
			add { Events.AddHandler(getArticles, value); }
			remove { Events.RemoveHandler(getArticles, value); }
		}

		/// <summary>
		/// Occurs when an article is needed by number or Message-ID.
		/// </summary>
		public event NntpGetArticleSourceEventHandler GetArticleSource
		{
			add { Events.AddHandler(getArticleSource, value); }
			remove { Events.RemoveHandler(getArticleSource, value); }
		}

		/// <summary>
		/// Occurs for each group of an article received through POST, IHAVE or TAKETHIS.
		/// </summary>
		public event NntpArticleReceivedEventHandler ArticleReceived
		{
			add { Events.AddHandler(articleReceived, value); }
			remove { Events.RemoveHandler(articleReceived, value); }
		}
	}
}
