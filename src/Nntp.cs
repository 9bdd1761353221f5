using System;

namespace Expand.Net
{
	using System.Collections;

	using System.Drawing;
	using System.ComponentModel;
	using System.Globalization;

	/// <summary>
	/// NNTP CLIENT
	/// </summary>
	[ToolboxBitmap(typeof(Nntp), "Nntp.bmp")]
	public class Nntp: TcpCommandClient
	{
		// This NNTP response code means that it's not an error, but beginning of multiline response
		public const int
			NNTP_RESPONSELINESNEEDED = 10;

		/// <summary>
		/// Nntp mode specifier
		/// </summary>
		private NntpModeType modeType;

		/// <summary>
		/// Determine that posting allowed
		/// </summary>
		private bool canPost;

		/// <summary>
		/// Determine that streaming allowed
		/// </summary>
		private bool canStream;

		// current news group info
		private NewsGroupInfo currentGroup;
		
		// need to wait this response lines count before getting 10 response
		private int responseLinesNeeded;
		
		// news agent value for outgoing matesseages
		private string newsAgent;

		/// <summary>
		/// Extracts a wordNo'th word from the current server response.
		/// </summary>
		/// <returns>The word</returns>
		private string ExtractWordFromResponse(int wordNo)
		{
			// Returns an empty string when the response has fewer than wordNo + 1 words.
			string[] words = StringUtils.ExtractWords(Response.ToString(), new char[] { ' ', '\t' });
			return (words.Length > wordNo) ? words[wordNo] : string.Empty;
		}

		/// <summary>
		/// Parses the list of newsgroups, received from the server.
		/// </summary>
		/// <param name="list">StringCollection instance to receive group names</param>
		/// <param name="details">Include group details or not</param>
		private void ParseGroups(IList list, bool details)
		{
			// One info object is reused and overwritten for every line, so handlers see the same
			// instance each time.
			NewsGroupInfo info = new NewsGroupInfo();
			foreach (string line in Response)
			{
				string[] words = StringUtils.ExtractWords(line, new char[] { ' ', '\t' });
				info.GroupName = (words.Length > 0) ? words[0] : string.Empty;
				info.LastArticle = (words.Length > 1) ? StringUtils.StrToIntDef(words[1], 0) : 0;
				info.FirstArticle = (words.Length > 2) ? StringUtils.StrToIntDef(words[2], 0) : 0;
				// Only "Y", ignoring case and surrounding spaces, counts as posting allowed;
				// anything else or a missing field is false.
				info.AllowPost = (words.Length > 3) ? words[3].Trim().ToUpper(CultureInfo.InvariantCulture) == "Y" : false;
				OnGetGroupInfo(new GroupInfoEventArgs(info));
				if (details)
					list.Add(line);
				else
					list.Add(info.GroupName);
			}
		}

		/// <summary>
		/// Parses the XOVER command response, and making events
		/// </summary>
		private void ParseOverview()
		{
			int articleNo =0, lines = 0;
			long size = 0;
			string subject = string.Empty, from = string.Empty, date = string.Empty, messageID = string.Empty;
			string[] references = null;

			foreach (string overviewLine in Response)
			{				
				// Fields are split on tabs only; fields 0 to 7 are number, subject, from, date,
				// message id, references, size and lines.
				string[] fields = overviewLine.Split('\t');

				// Lines with fewer than eight fields still raise an event, with all parsed values
				// reset.
				if (fields.Length >= 8)
				{
					articleNo = StringUtils.StrToIntDef(fields[0].Trim(), 0);
					subject = MailMessage.DecodeField(fields[1].Trim(), string.Empty);
					from = MailMessage.DecodeEmail(fields[2].Trim(), string.Empty);			
					date = fields[3].Trim();
					messageID = fields[4].Trim();
					references = StringUtils.GetStringArray(fields[5].Trim(), ' ');
					size = StringUtils.StrToInt64Def(fields[6].Trim(), 0);
					lines = StringUtils.StrToIntDef(fields[7].Trim(), 0);              
				}
				else
				{					
					articleNo = 0;
					subject = string.Empty;
					from = string.Empty;			
					date = string.Empty;
					messageID = string.Empty;
					references = null;
					size = 0;
					lines = 0;
				}
				OnGroupOverviewing(new GroupOverviewEventArgs(articleNo, subject, from, date, messageID, references, size, lines, overviewLine));
			}
		}

		/// <summary>
		/// Adds the X-Newsreader header field to the article if it is absent
		/// </summary>
		private void AssignXNewsreader(DataStringCollection article)
		{
			HeaderFieldList.InsertHeaderFieldIfNeed(article, "X-Newsreader", NewsAgent);
		}

		/// <summary>Raises the <see cref="GetGroupInfo"/> event.</summary>
		protected virtual void OnGetGroupInfo(GroupInfoEventArgs e)
		{
			GroupInfoEventHandler handler = (GroupInfoEventHandler)Events[getGroupInfo];
			if (handler != null) 
				handler(this, e);
		}

		/// <summary>Raises the <see cref="GroupOverviewing"/> event.</summary>
		protected virtual void OnGroupOverviewing(GroupOverviewEventArgs e)
		{
			GroupOverviewEventHandler handler = (GroupOverviewEventHandler)Events[groupOverviewing];
			if (handler != null) 
				handler(this, e);
		}

		/// <summary>
		/// Return default port for protocol
		/// </summary>
		protected override int GetDefaultPort()
		{
			return NntpUtils.DefaultNntpPort;
		}

		/// <summary>
		/// Convert server response string to response code
		/// </summary>
		/// <param name="response">Server response</param>
		/// <returns>Response code</returns>
		protected override int GetResponseCode(string response)
		{
			int	responseCode = 0;

			// check for multiline accumulation
			if (responseLinesNeeded > 0)
			{
				// While waiting for CHECK replies, a line gives no code of its own; the special
				// code 10 appears only once the collected lines match the number of commands sent.
				if (responseLinesNeeded == Response.Count)
					responseCode = NNTP_RESPONSELINESNEEDED;
			}
			else
			{
				// The first three characters form the code; a lone "." gives code 1, anything else
				// unparsable gives 0.
				if (response.Length > 2)
					responseCode = StringUtils.StrToIntDef(response.Substring(0, 3), 0);
				else if (response == ".")
					responseCode = SOCKET_DOT_RESPONSE;
			}

			return responseCode;
		}

		/// <summary>
		/// Overrided OpenSession
		/// </summary>
		protected override void OpenSession()
		{
			WaitResponse(new int[] { 200, 201 });
			// The greeting code decides posting: 200 allows it, 201 does not.
			canPost = (LastResponseCode == 200);
			canStream = false;
			
			// TLS is started before the mode command so that command and all later ones go over
			// the secured channel.
			ExplicitStartTls();

			switch (ModeType)
			{
				case NntpModeType.Reader:
					SendNntpCommand("MODE READER", new int[] { 200, 201 });
					// The reply to MODE READER overrides the posting flag taken from the greeting.
					canPost = (LastResponseCode == 200);
					break;

				case NntpModeType.Stream:
					// Servers that refuse streaming only leave CanStream false; the session stays
					// open.
					try
					{
						SendNntpCommand("MODE STREAM", new int[] { 203 });
						canStream = true;
					}
					catch (SocketError)
					{
						//do nothing
					}
					break;
			}
		}

		/// <summary>
		/// Close nntp session
		/// </summary>
		protected override void CloseSession()
		{
			SendSilentCommand("QUIT", new int[] { 205 });
		}

		/// <summary>
		/// Class constructor
		/// </summary>
		public Nntp()
		{
			currentGroup = new NewsGroupInfo();
			modeType = NntpModeType.Default;
			canPost = false;
			canStream = false;
			responseLinesNeeded = 0;
			newsAgent = MailUtils.DefaultMailAgent;
		}
		
		/// <summary>
		/// Start TLS
		/// </summary>		
		public override void StartTls()
		{
			// Expects 382 before switching the socket to TLS.
			SendCommandSync("STARTTLS", new int[] { 382 });			
			base.StartTls();
		}
		
		/// <summary>
		/// Authenticate
		/// </summary>
		public void Authenticate()
		{
			// 281 means the user name alone was accepted; 381 asks for the password.
			int[] responses = {281,381};
			SendCommandSync("AUTHINFO USER {0}", responses, new object[] {UserName});
			if (LastResponseCode == responses[1])
				SendCommandSync("AUTHINFO PASS {0}", new int[] { 281 }, new object[] {Password});
		}

		/// <summary>
		/// Sends a command to an NNTP server and checks for a correct response
		/// </summary>
		/// <param name="command">The text of the command</param>
		/// <param name="okResponses">The array of valid response codes</param>
		public void SendNntpCommand(string command, int[] okResponses)
		{
			try
			{
				SendCommandSync(command, okResponses);
			}
			catch (SocketError)
			{
				// On 480 or 450 with credentials set, signs in and retries the command once; a
				// second failure is thrown.
				if (((LastResponseCode == 480) ||
					(LastResponseCode == 450)) &&
					(!(StringUtils.IsEmpty(UserName)) ||
					!(StringUtils.IsEmpty(Password))))
				{
					Authenticate();
					SendCommandSync(command, okResponses);
				}
				else
					throw;
			}
		}

		/// <summary>
		/// Similar to previous, but uses string formatting
		/// </summary>
		/// <param name="command">The text of the command</param>
		/// <param name="okResponses">The array of valid response codes</param>
		/// <param name="args">Parameters for the command text</param>
		public void SendNntpCommand(string command, int[] okResponses, params object[] args)
		{
			SendNntpCommand(string.Format(command, args), okResponses);
		}

		/// <summary>
		/// Gets the list of newsgroups on the server. The same as GetGroups(false)
		/// </summary>
		/// <returns>An array of strings with newsgroup names</returns>
		public string[] GetGroups()
		{
			return GetGroups(false);
		}

		/// <summary>
		/// Gets the list of newsgroups on the server.
		/// </summary>
		/// <param name="details">Specify whether to receive more details about newsgroups</param>
		/// <returns>An array of strings with newsgroup names (and details)</returns>
		public string[] GetGroups(bool details)
		{
			StringCollectionEx list = new StringCollectionEx();
			SendNntpCommand("LIST", new int[] { 215 });
			// Reads the group lines that follow the 215 status line.
			WaitMultipleLines(0);
			ParseGroups(list, details);
			return list.ToArray();
		}

		/// <summary>
		/// Gets the list of newsgroups on the server, created after the specified date and time. The same as GetNewGroups(date, GMT, string.Empty, false)
		/// </summary>
		/// <param name="date">A date</param>
		/// <param name="GMT">Specify whether to use GMT time or current local time zone</param>
		/// <returns>An array of strings with newsgroup names (and details)</returns>
		public string[] GetNewGroups(DateTime date, bool GMT)
		{
			return GetNewGroups(date, GMT, string.Empty, false);
		}

		/// <summary>
		/// Gets the list of newsgroups on the server, created after the specified date and time.
		/// </summary>
		/// <param name="date">A date</param>
		/// <param name="GMT">Specify whether to use GMT time or current local time zone</param>
		/// <param name="distributions">List of distributions</param>
		/// <param name="details">Specify whether to receive more details about newsgroups</param>
		/// <returns>An array of strings with newsgroup names (and details)</returns>
		public string[] GetNewGroups(DateTime date, bool GMT, string distributions, bool details)
		{
			StringCollectionEx list = new StringCollectionEx();
			SendNntpCommand("NEWGROUPS {0}", new int[] { 231 }, NntpUtils.BuildNntpQuery(date, GMT, distributions));
			WaitMultipleLines(0);
			ParseGroups(list, details);
			return list.ToArray();
		}

		/// <summary>
		/// Gets the list of newsgroup articles created after the specified date and time. The same as GetNewArticles(newsGroup, date, GMT, string.Empty)
		/// </summary>
		/// <param name="newsGroup">A wildmat that identifies groups of interest</param>
		/// <param name="date">A date</param>
		/// <param name="GMT">Specify whether to use GMT time or current local time zone</param>
		/// <returns>An array of strings with Message-IDs</returns>
		public string[] GetNewArticles(string newsGroup, DateTime date, bool GMT)
		{
			return GetNewArticles(newsGroup, date, GMT, string.Empty);
		}

		/// <summary>
		/// Gets the list of newsgroup articles created after the specified date and time.
		/// </summary>
		/// <param name="newsGroup">A wildmat that identifies groups of interest</param>
		/// <param name="date">A date</param>
		/// <param name="GMT">Specify whether to use GMT time or current local time zone</param>
		/// <param name="distributions">List of distributions</param>
		/// <returns>An array of strings with Message-IDs</returns>
		public string[] GetNewArticles(string newsGroup, DateTime date, bool GMT, string distributions)
		{
			// The wildmat is sent as given; only the date part is built here.
			SendNntpCommand("NEWNEWS {0} {1}", new int[] { 230 },
				newsGroup, NntpUtils.BuildNntpQuery(date, GMT, distributions));
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Selects different group when client already connected to NNTP server
		/// </summary>
		/// <param name="name">Group name</param>
		public void SelectGroup(string name)
		{
			SendNntpCommand("GROUP {0}", new int[] { 211 }, name);
			// Reply words are code, count, first, last and name.
			string[] words = StringUtils.ExtractWords(Response.ToString(), new char[] { ' ', '\t' });

			CurrentGroup.ArticleCount = (words.Length > 1) ? StringUtils.StrToIntDef(words[1], 0) : 0;		
			CurrentGroup.FirstArticle = (words.Length > 2) ? StringUtils.StrToIntDef(words[2], 0) : 0;
			CurrentGroup.LastArticle = (words.Length > 3) ? StringUtils.StrToIntDef(words[3], 0) : 0;

			CurrentGroup.GroupName = (words.Length > 4) ? words[4] : string.Empty;
			
			// Posting permission for the group comes from the session, not the GROUP reply.
			CurrentGroup.AllowPost = CanPost;
		}

		/// <summary>
		/// Allows to select any article by its number
		/// </summary>
		/// <param name="articleNo">Article number</param>
		/// <returns>Message ID</returns>
		public string SelectArticle(int articleNo)
		{
			SendNntpCommand("STAT {0}", new int[] { 223 }, articleNo);
			// The message id is the third word of the 223 reply.
			return ExtractWordFromResponse(2);
		}

		/// <summary>
		/// Allows to select previous article in group
		/// </summary>
		/// <returns>Message ID</returns>
		public string Prev()
		{
			SendNntpCommand("LAST", new int[] { 223 });
			return ExtractWordFromResponse(2);
		}

		/// <summary>
		/// Allows to selects next article in group
		/// </summary>
		/// <returns>Message ID</returns>
		public string Next()
		{
			SendNntpCommand("NEXT", new int[] { 223 });
			return ExtractWordFromResponse(2);
		}

		/// <summary>
		/// Posting new article on the server
		/// </summary>
		/// <param name="article">New article</param>
		public void PostArticle(string[] article)
		{
			DataStringCollection list = new DataStringCollection();
			list.AddRange(article);
			PostArticle(list);
		}

		/// <summary>
		/// Posting new article on the server
		/// </summary>
		/// <param name="article">New article</param>
		public void PostArticle(DataStringCollection article)
		{
			// The X-Newsreader header is added to the caller's collection only if missing, before
			// anything is sent.
			AssignXNewsreader(article);
			
			SendNntpCommand("POST", new int[] { 340 });
			// The article must follow only after the 340 go-ahead, terminated by a lone dot.
			SendMultipleData(article, @".");
			WaitResponse(new int[] { 240 });
		}
		
		/// <summary>
		/// Posting new article on the server
		/// </summary>
		/// <param name="article">New article</param>
		public void PostArticle(MailMessage article)
		{
			DataStringCollection dataLines = new DataStringCollection();
			article.SaveMessage(dataLines);
			PostArticle(dataLines);
		}

		/// <summary>
		/// Posting new article on the server
		/// </summary>
		/// <param name="article">New article</param>
		/// <param name="reference">Reference message-id</param>
		/// <param name="newsGroup">News group</param>
		public void PostArticle(MailMessage article, string reference, string newsGroup)
		{
			// A reference or group already present is not added twice.
			if (!StringUtils.IsEmpty(reference))
			{
				StringCollectionEx references = new StringCollectionEx();
				if (article.References != null)
					references.AddRange(article.References);
				if (references.IndexOf(reference) < 0)
				{
					references.Add(reference);
					article.References = references.ToArray();
				}
			}

			if (!StringUtils.IsEmpty(newsGroup))
			{
				StringCollectionEx newsGroups = new StringCollectionEx();
				if (article.NewsGroups != null)
					newsGroups.AddRange(article.NewsGroups);
				if (newsGroups.IndexOf(newsGroup) < 0)
				{
					newsGroups.Add(newsGroup);
					article.NewsGroups = newsGroups.ToArray();
				}
			}
			PostArticle(article);
		}

		/// <summary>
		/// Gets whole article from the server
		/// </summary>
		/// <returns>An array of article text lines</returns>
		public string[] GetArticle()
		{
			SendNntpCommand("ARTICLE", new int[] { 220 });
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets article by number from the server
		/// </summary>
		/// <param name="articleNo">Article number</param>
		/// <returns>An array of article text lines</returns>
		public string[] GetArticle(int articleNo)
		{
			SendNntpCommand("ARTICLE {0}", new int[] { 220 }, articleNo);
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets article by Message-ID from the server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <returns>An array of article text lines</returns>
		public string[] GetArticle(string messageID)
		{
			SendNntpCommand("ARTICLE {0}", new int[] { 220 }, NntpUtils.GetNormMessageID(messageID));
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets whole article from the server
		/// </summary>
		public void GetArticle(MailMessage article)
		{
			GetArticle();
			// LoadMessage reads the lines left in Response by the call above.
			article.LoadMessage(Response);
		}

		/// <summary>
		/// Gets article by number from the server
		/// </summary>
		/// <param name="articleNo">Article number</param>
		public void GetArticle(int articleNo, MailMessage article)
		{
			GetArticle(articleNo);
			article.LoadMessage(Response);
		}

		/// <summary>
		/// Gets article by Message-ID from the server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		public void GetArticle(string messageID, MailMessage article)
		{
			GetArticle(messageID);
			article.LoadMessage(Response);
		}

		/// <summary>
		/// Gets article header from the server
		/// </summary>
		/// <returns>An array of lines with header</returns>
		public string[] GetHeader()
		{
			SendNntpCommand("HEAD", new int[] { 221 });
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets article header by number from the server
		/// </summary>
		/// <param name="articleNo">Article number</param>
		/// <returns>An array of lines with header</returns>
		public string[] GetHeader(int articleNo)
		{
			SendNntpCommand("HEAD {0}", new int[] { 221 }, articleNo);
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets article header by Message-ID from the server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <returns>An array of lines with header</returns>
		public string[] GetHeader(string messageID)
		{
			SendNntpCommand("HEAD {0}", new int[] { 221 }, NntpUtils.GetNormMessageID(messageID));
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets article header from the server
		/// </summary>
		public void GetHeader(MailMessage header)
		{
			GetHeader();
			header.LoadMessage(Response);
		}

		/// <summary>
		/// Gets article header by number from the server
		/// </summary>
		/// <param name="articleNo">Article number</param>
		public void GetHeader(int articleNo, MailMessage header)
		{
			GetHeader(articleNo);
			header.LoadMessage(Response);
		}

		/// <summary>
		/// Gets article header by Message-ID from the server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		public void GetHeader(string messageID, MailMessage header)
		{
			GetHeader(messageID);
			header.LoadMessage(Response);
		}

		/// <summary>
		/// Gets text part of the article from the server
		/// </summary>
		/// <returns>An array of lines with text part of the article</returns>
		public string[] GetBody()
		{
			SendNntpCommand("BODY", new int[] { 222 });
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets text part of the article by number from the server
		/// </summary>
		/// <param name="articleNo">Article number</param>
		/// <returns>An array of lines with text part of the article</returns>
		public string[] GetBody(int articleNo)
		{
			SendNntpCommand("BODY {0}", new int[] { 222 }, articleNo);
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets text part of the article by Message-ID from the server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <returns>An array of lines with text part of the article</returns>
		public string[] GetBody(string messageID)
		{
			SendNntpCommand("BODY {0}", new int[] { 222 }, NntpUtils.GetNormMessageID(messageID));
			WaitMultipleLines(0);
			return Response.ToArray();
		}
	
		/// <summary>
		/// Send an article to the server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <param name="article">The article itself</param>
		public void IHave(string messageID, string[] article)
		{
			DataStringCollection list = new DataStringCollection();
			list.AddRange(article);
			IHave(messageID, list);
		}

		/// <summary>
		/// Send an article to the server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <param name="article">The article itself</param>
		public void IHave(string messageID, DataStringCollection article)
		{
			AssignXNewsreader(article);
			
			// The article is sent only after 335; the final 235 confirms the transfer.
			SendNntpCommand("IHAVE {0}", new int[] { 335 }, NntpUtils.GetNormMessageID(messageID));
			SendMultipleData(article, @".");

			WaitResponse(new int[] { 235 });
		}

		/// <summary>
		/// Send an article to the server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <param name="article">The article itself</param>
		public void IHave(string messageID, MailMessage article)
		{
			DataStringCollection dataLines = new DataStringCollection();
			article.SaveMessage(dataLines);
			IHave(messageID, dataLines);
		}

		/// <summary>
		/// Check if given articles exists on server
		/// </summary>
		/// <param name="messageIds">Array of message-ids</param>
		public string[] Check(string[] messageIds)
		{
			// Returns null, not an empty array, when no ids are given.
			if ((messageIds == null) || (messageIds.Length == 0))
				return null;

			// All CHECK commands are sent before any reply is read, so replies are collected in
			// Response in order.
			Response.Clear();
			foreach (string messageID in messageIds)
				SendCommand("CHECK " + NntpUtils.GetNormMessageID(messageID));

			// GetResponseCode reports code 10 once this many lines have arrived.
			responseLinesNeeded = messageIds.Length;
			try
			{
				WaitResponse(new int[] { NNTP_RESPONSELINESNEEDED });
			}
			finally
			{
				// Reset even on failure, otherwise later replies would not be parsed by their
				// status code.
				responseLinesNeeded = 0;
			}

			return Response.ToArray();
		}

		/// <summary>
		/// Publish a new article on a server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <param name="article">Article</param>
		public void TakeThis(string messageID, string[] article)
		{
			DataStringCollection list = new DataStringCollection();
			list.AddRange(article);
			TakeThis(messageID, list);
		}

		/// <summary>
		/// Publish a new article on a server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <param name="article">Article</param>
		public void TakeThis(string messageID, DataStringCollection article)
		{
			AssignXNewsreader(article);
			
			// TAKETHIS has no intermediate reply, so the article follows the command at once and
			// only 239 is awaited.
			SendCommand("TAKETHIS " + NntpUtils.GetNormMessageID(messageID));
			SendMultipleData(article, @".");

			WaitResponse(new int[] { 239 });
		}

		/// <summary>
		/// Publish a new article on a server
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <param name="article">Article</param>
		public void TakeThis(string messageID, MailMessage article)
		{
			DataStringCollection dataLines = new DataStringCollection();
			article.SaveMessage(dataLines);
			TakeThis(messageID, dataLines);
		}

		/// <summary>
		/// Request a header field from the server optionally with specified range.
		/// </summary>
		/// <param name="headerName">Header name</param>
		/// <param name="parameters">extra parameters</param>
		/// <returns>An array of article attributes</returns>
		public string[] GetHeaderValue(string headerName, string parameters)
		{
			SendNntpCommand("XHDR {0} {1}", new int[] { 221 }, headerName, parameters);
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Gets format for overview articles
		/// </summary>
		/// <returns>Labels corresponding to each index member in 224 post-content</returns>
		public string[] GetOverviewFormat()
		{
			SendNntpCommand("LIST OVERVIEW.FMT", new int[] { 215 });
			WaitMultipleLines(0);
			return Response.ToArray();
		}

		/// <summary>
		/// Retieves article overviews from the server
		/// </summary>
		/// <param name="range">Range argument optionally specifying range</param>
		public void GroupOverview(string range)
		{
			string commandText = "XOVER";
			if (!StringUtils.IsEmpty(range))
				commandText += ' ' + range;

			SendNntpCommand(commandText, new int[] { 224 });
			WaitMultipleLines(0);
			ParseOverview();
		}

		/// <summary>
		/// Retieves article overview from the server
		/// </summary>
		/// <param name="articleNo">Article number</param>
		public void GroupOverview(int articleNo)
		{
			// Uses the current culture to format the number.
			GroupOverview(articleNo.ToString());
		}

		/// <summary>
		/// Retieves article overviews from the server
		/// </summary>
		/// <param name="firstArticle">First article number</param>
		/// <param name="lastArticle">Last article number</param>
		public void GroupOverview(int firstArticle, int lastArticle)
		{
			// Examples: 5 and 10 give "5-10", 5 and 0 give "5-", 0 and 10 give "-10", 0 and 0 give
			// "-".
			string range = @"-";
			if (firstArticle > 0)
				range = firstArticle.ToString() + range;

			if (lastArticle > 0)
				range += lastArticle.ToString();

			GroupOverview(range);
		}

		/// <summary>
		/// Retieves article overviews from the server
		/// </summary>
		public void GroupOverview()
		{
			GroupOverview(0, 0);
		}

		/// <summary>
		/// Gets or sets the nntp mode
		/// </summary>
		[DefaultValue(NntpModeType.Default)]
		public NntpModeType ModeType
		{
			get { return modeType; }
			set 
			{
				if (modeType != value)
				{
					modeType = value;
					OnChanged(new PropertyChangedEventArgs("ModeType"));
				}
			}
		}

		/// <summary>
		/// Gets or sets the news agent name written to outgoing articles
		/// </summary>
		[DefaultValue(MailUtils.DefaultMailAgent)]
		public string NewsAgent
		{
			get { return newsAgent; }
			set
			{
				if (newsAgent != value)
				{
					newsAgent = value;
					OnChanged(new PropertyChangedEventArgs("NewsAgent"));
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the server allows to post articles
		/// </summary>
		[Browsable(false)]
		public bool CanPost
		{
			get { return canPost; }
		}

		/// <summary>
		/// Gets a value indicating whether the server allows to transfer articles
		/// </summary>
		[Browsable(false)]
		public bool CanStream
		{
			get { return canStream; }
		}
		
		/// <summary>
		/// Gets current news group selected on server
		/// </summary>
		[Browsable(false)]
		public NewsGroupInfo CurrentGroup
		{
			get { return currentGroup; }
		}

		/// <summary>
		/// Occurs whenever new group information is made
		/// </summary>
		public event GroupInfoEventHandler GetGroupInfo
		{
			add{Events.AddHandler(getGroupInfo, value);}
			remove{Events.RemoveHandler(getGroupInfo, value);}
		}

		/// <summary>
		/// Occurs whenever new group overview information is recieved
		/// </summary>
		public event GroupOverviewEventHandler GroupOverviewing
		{
			add{Events.AddHandler(groupOverviewing, value);}
			remove{Events.RemoveHandler(groupOverviewing, value);}
		}

		// Events names
		static private readonly object getGroupInfo = new object();
		static private readonly object groupOverviewing = new object();
	}
}
