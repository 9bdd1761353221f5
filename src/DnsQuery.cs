/*
 * Sends DNS queries over UDP and turns each reply into lists of hosts, mail servers, name servers
 * and aliases. Every public ResolveX method first clears earlier results and puts one question
 * into the shared Query message. It then runs Resolve, which follows referrals through
 * ResolveRecursive and puts Server back afterwards, and finally reads Response through the Fill
 * helpers. InternalResolve performs one exchange: it opens the socket, sends the built query,
 * parses the reply into the response and closes the socket. ResolveMX must call FillAInfo before
 * FillMXInfo, because FillMXInfo looks up mail server addresses in Hosts.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using System.Drawing;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Expand.Net
{
  [ToolboxBitmap(typeof(DnsQuery), "DnsQuery.bmp")]
  public class DnsQuery : UdpClient
  {
    private DnsMessage query;
    private DnsMessage response;
    private MailServerList mailServers;
    /// <summary>
    /// Null until a resolve method fills it, and set back to null by Clear.
    /// </summary>
    private string[] nameServers;
    private HostList hosts;
    private bool isRecursiveDesired;
    /// <summary>
    /// Null until a resolve method fills it, and set back to null by Clear.
    /// </summary>
    private string[] aliases;
    /// <summary>
    /// Upper bound on the nestLevel that ResolveRecursive still sends a query for.
    /// </summary>
    private int maxRecursiveQueries;
    private bool useRecursiveQueries;



    #region Support functions

    /// <summary>
    /// Example: the value "a,b a" adds "a" and "b" once each, and names already in the list are not
    /// added again.
    /// </summary>
    private static void ExtractDnsNames(string values, StringCollectionEx list)
    {
      // Both spaces and commas separate entries; duplicates and empty parts from adjacent or
      // trailing separators are dropped.
      foreach(string name in values.Split(new char[] {' ', ','}))
      {
        if ((name.Length > 0) && (list.IndexOf(name) < 0)) list.Add(name);
      }
    }

    /// <summary>
    /// Adds a HostInfo with address and owner name for each A record; records of any other type are
    /// skipped.
    /// </summary>
    private void FillAInfo(DnsRecordList recordList)
    {
      for(int i=0; i < recordList.Count; i++)
      {
        DnsRecord r = recordList[i];
        if (r is DnsARecord)
        {
          DnsARecord a = (DnsARecord)r;
          Hosts.Add(new HostInfo(a.IPAddress, a.Name));
        }
      }
    }

    private void FillMXInfo()
    {
      for(int i=0; i < Response.Answers.Count; i++)
      {
        // The server's address comes from Hosts, so it is only known when a matching A record was
        // loaded first; otherwise an empty string is stored.
        DnsMXRecord m = Response.Answers[i] as DnsMXRecord;
        if (m != null)
        {
          HostInfo h = Hosts[m.MailServer];
          MailServerInfo item = new MailServerInfo(
            h != null ? h.IPAddress : String.Empty, 
            m.MailServer, 
            m.Preference
          );
          // GetPreferredMX takes index 0 of the list that AddSorted builds.
          MailServers.AddSorted(item);
        }
      }
    }

    private void FillNSInfo(DnsRecordList recordList)
    {
      StringCollectionEx names = new StringCollectionEx();
      for(int i=0; i < recordList.Count; i++)
      {
        if (recordList[i] is DnsNSRecord) 
          names.Add(((DnsNSRecord)recordList[i]).NameServer);
      }
      // This replaces any earlier array, and it becomes an empty array rather than null when
      // recordList has no NS records.
      nameServers = names.ToArray();
    }

    private HostInfo FillHostInfo()
    {
      HostInfo result = null;
      for(int i=0; i < Response.Answers.Count; i++)
      {
        DnsRecord r = Response.Answers[i];
        if (r is DnsPTRRecord)
        {
          DnsPTRRecord p = (DnsPTRRecord)r;
          // The PTR owner name goes into the address slot here; ResolveHost later overwrites it
          // with the caller's address.
          result = new HostInfo(p.Name, p.DomainName);
          Hosts.Add(result);
        }
      }
      // With several PTR answers, each one is added to Hosts but only the last is returned; with
      // none, null is returned.
      return result;
    }

    private string ExtractTxtInfo()
    {
      string result = string.Empty;
      int quotedTxtCount = 0;
      for(int i=0; i < Response.Answers.Count; i++)
      {
        if (Response.Answers[i] is DnsTXTRecord)
        {
          DnsTXTRecord r = (DnsTXTRecord)Response.Answers[i];
          if (result.Length > 0) result += ",";
          // Example: TXT records "a" and "b" give "a","b" with their quotes kept.
          result += "\"" + r.Text + "\"";
          quotedTxtCount++;
        }
      }
      // With exactly one record the surrounding quotes are removed, so "a" becomes a; zero records
      // give an empty string.
      if (quotedTxtCount == 1) return StringUtils.ExtractQuotedString(result, '"');
      return result;
    }

    private static void ExtractAliases(StringCollectionEx list, DnsRecordList recordList)
    {
      for(int i=0; i < recordList.Count; i++)
      {
        if (recordList[i] is DnsCNAMERecord) list.Add(recordList[i].Name);
      }
    }

    private void FillAliasInfo()
    {
      StringCollectionEx list = new StringCollectionEx();
      ExtractAliases(list, Response.Answers);
      // No duplicate check is made, so a CNAME owner found in both sections appears twice.
      ExtractAliases(list, Response.AdditionalRecords);
      aliases = list.ToArray();
    }

    private MailServerInfo GetPreferredMX()
    {
      if (MailServers.Count > 0)
      {
        return MailServers[0];
      }
      return null;
    }

    private string GetEmailDomain(string email)
    {
      int p = email.IndexOf('@');
      if (p > -1)
      {
        return email.Remove(0, p + 1);
      }
      return email;
    }

    private string GetArpaIPAddress(string ip)
    {
      // Input that is empty, already contains in-addr.arpa, or does not split into exactly four
      // parts is returned unchanged.
      if (!StringUtils.IsEmpty(ip) && (ip.ToLower(CultureInfo.InvariantCulture).IndexOf("in-addr.arpa") < 0))
      {
        string[] parts = StringUtils.ExtractWords(ip, new char[] {'.'});
        if (parts.Length == 4) 
        {
          ip = parts[3] + "." + parts[2] + "." + parts[1] + "." + parts[0] + ".in-addr.arpa";
        }
      }
      return ip;
    }

    #endregion

    /// <summary>
    /// Adds an A question to the given query without clearing it, and resolves it against dns; the
    /// finally block puts the previous Server back even when an exception is thrown.
    /// </summary>
    private void InternalResolveIP(string host, string dns, DnsMessage query, DnsMessage response, int nestLevel)
    {
      string oldDns = Server;
      try
      {
        Server = dns;
        query.Header.IsQuery = true;
        query.Header.IsRecursionDesired = IsRecursiveDesired;
        DnsRecord q = new DnsARecord();
        query.Queries.Add(q);
        q.Name = host;
        q.RecordClass = DnsRecordClass.Internet;
        ResolveRecursive(query, response, nestLevel);
      }
      finally
      {
        Server = oldDns;
      }
    }

    private void InternalResolve(DnsMessage query, DnsMessage response)
    {
      try
      {
        // A socket is opened for each exchange and closed in the finally block, even when
        // building, sending or parsing fails.
        this.Open();
        using(Stream outStream = new MemoryStream())
        {
          query.Build(outStream);
          // Writing leaves the stream at its end, so the position is reset before the packet is
          // sent; the same holds before parsing.
          outStream.Position = 0;
          SendPacket(outStream);
        }

        using(Stream inStream = new MemoryStream())
        {
          ReceivePacket(inStream);
          inStream.Position = 0;
          response.Parse(inStream);
        }
      }
      finally
      {
        this.Close();
      }
    }

    /// <summary>
    /// Each referral step, and the lookup of a referred server's address, runs with nestLevel one
    /// higher, so no chain goes past MaxRecursiveQueries + 1 exchanges; a negative limit means no
    /// query is sent at all.
    /// </summary>
    private void ResolveRecursive(DnsMessage query, DnsMessage response, int nestLevel)
    {
      if (nestLevel > MaxRecursiveQueries)
      {
        return;
      }
      // The first exchange always goes out; the checks that follow only decide whether to follow a
      // referral.
      InternalResolve(query, response);

      // UseRecursiveQueries is false by default, and in that case exactly one exchange takes
      // place.
      if (!UseRecursiveQueries)
      {
        return;
      }

      if (response.Answers.Count > 0)
      {
        return;
      }

      // With no answers, NS records in the authority section are tried in order until one of them
      // can be followed.
      for(int i=0; i < response.NameServers.Count; i++)
      {
        try
        {
          if (!(response.NameServers[i] is DnsNSRecord))
          {
            continue;
          }
          
          string dns = ((DnsNSRecord)response.NameServers[i]).NameServer;
          // Looks for a glue record named after the server, so the server's address is known
          // without a separate lookup.
          DnsRecord addr = response.AdditionalRecords[dns];
          if ((addr != null) && (addr is DnsARecord))
          {
            Server = ((DnsARecord)addr).IPAddress;
          }
          else
          {
            DnsMessage msgResponse = new DnsMessage();
            // Fresh messages are used so that the address lookup does not overwrite the caller's
            // query or response; it is sent to the server currently in use.
            InternalResolveIP(dns, Server, new DnsMessage(), msgResponse, nestLevel + 1);
            if ((msgResponse.Answers.Count > 0) && (msgResponse.Answers[0] is DnsARecord))
            {
              Server = ((DnsARecord)msgResponse.Answers[0]).IPAddress;
            }
            else
            {
              continue;
            }
          }
          // The same query goes out again to the new Server, and the result overwrites response.
          ResolveRecursive(query, response, nestLevel + 1);
          // The walk stops after the first followed server, whether or not it returned answers.
          break;
        }
        catch(SocketError)
        {
        }
      }
    }

    protected override int GetDefaultPort()
    {
      return DnsUtils.DefaultDnsPort;
    }

    public DnsQuery()
    {
      query = new DnsMessage();
      response = new DnsMessage();
      hosts = new HostList();
      mailServers = new MailServerList();
      nameServers = null;
      aliases = null;
      isRecursiveDesired = true;
      // 512 bytes is the classic size limit for a DNS message over UDP.
      DatagramSize = 512;
      maxRecursiveQueries = 4;
    }

    /// <summary>
    /// Reads each TCP/IP interface key under the local machine hive and uses DhcpNameServer,
    /// falling back to NameServer when that is empty. Names are merged without duplicates in the
    /// order the interfaces are listed, and the result is an empty array when the key is missing.
    /// </summary>
    public static string[] GetDnsList()
    {
      StringCollectionEx list = new StringCollectionEx();
      RegistryKey interfacesKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\");
      if (interfacesKey != null) 
      {
        foreach(string ifName in interfacesKey.GetSubKeyNames())
        {
          RegistryKey interfaceKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + ifName);
          if (interfaceKey != null) 
          {
            string dns = (string)interfaceKey.GetValue("DhcpNameServer");
            if (!StringUtils.IsEmpty(dns))
            {
              ExtractDnsNames(dns, list);
            }
            else
            {
              dns = (string)interfaceKey.GetValue("NameServer");
              if (!StringUtils.IsEmpty(dns))
              {
                ExtractDnsNames(dns, list);
              }
            }
            interfaceKey.Close();
          }
        }
        interfacesKey.Close();
      }
      
      return list.ToArray();
    }

    public void Clear()
    {
      Query.Clear();
      Response.Clear();
      Hosts.Clear();
      MailServers.Clear();
      nameServers = null;
      aliases = null;
    }

    public void Resolve()
    {
      Resolve(Query, Response);
    }

    /// <summary>
    /// Referrals change Server, so the caller's server is saved here and restored when the walk
    /// ends or throws.
    /// </summary>
    public void Resolve(DnsMessage query, DnsMessage response)
    {
      string savedServer = Server;
      try
      {
        ResolveRecursive(query, response, 0);
      }
      finally
      {
        Server = savedServer;
      }
    }

    public MailServerInfo ResolveMX(string email)
    {
      Clear();
      Query.Header.IsQuery = true;
      Query.Header.IsRecursionDesired = IsRecursiveDesired;
      DnsRecord q = new DnsMXRecord();
      Query.Queries.Add(q);
      q.Name = GetEmailDomain(email);
      q.RecordClass = DnsRecordClass.Internet;
      Resolve();
      // A records must be loaded before FillMXInfo so that mail servers get their addresses.
      FillAInfo(Response.AdditionalRecords);
      FillNSInfo(Response.NameServers);
      FillAliasInfo();
      FillMXInfo();
      return GetPreferredMX();
    }

    public HostInfo ResolveIP(string host)
    {
      Clear();
      // Passes the current Server so that InternalResolveIP keeps the same target; the result is
      // the first A answer, or null when there is none.
      InternalResolveIP(host, Server, Query, Response, 0);
      FillAInfo(Response.Answers);
      FillNSInfo(Response.NameServers);
      FillAliasInfo();
      if (Hosts.Count > 0)
      {
        return Hosts[0];
      }
      return null;
    }

    public HostInfo ResolveHost(string ipAddress)
    {
      Clear();
      Query.Header.IsQuery = true;
      Query.Header.IsRecursionDesired = IsRecursiveDesired;
      DnsRecord q = new DnsPTRRecord();
      Query.Queries.Add(q);
      q.Name = GetArpaIPAddress(ipAddress);
      q.RecordClass = DnsRecordClass.Internet;
      Resolve();
      HostInfo hostInfo = FillHostInfo();
      FillAInfo(Response.AdditionalRecords);
      FillNSInfo(Response.NameServers);
      FillAliasInfo();
      if (hostInfo != null)
      {
        // Stores the caller's original address instead of the in-addr.arpa name that FillHostInfo
        // put there.
        hostInfo.ipAddress = ipAddress;
      }
      return hostInfo;
    }

    public string ResolveNS(string host)
    {
      Clear();
      Query.Header.IsQuery = true;
      Query.Header.IsRecursionDesired = IsRecursiveDesired;
      DnsRecord q = new DnsNSRecord();
      Query.Queries.Add(q);
      q.Name = host;
      q.RecordClass = DnsRecordClass.Internet;
      Resolve();
      // NS names come from the answer section here, unlike the other resolve methods; the result
      // is the first name, or an empty string when there is none.
      FillNSInfo(Response.Answers);
      FillAliasInfo();
      FillAInfo(Response.AdditionalRecords);
      if (NameServers.Length != 0)
      {
        return NameServers[0];
      }
      else
      {
        return string.Empty;
      }
    }

    public string ResolveTXT(string host)
    {
      Clear();
      Query.Header.IsQuery = true;
      Query.Header.IsRecursionDesired = IsRecursiveDesired;
      DnsRecord q = new DnsTXTRecord();
      Query.Queries.Add(q);
      q.Name = host;
      q.RecordClass = DnsRecordClass.Internet;
      Resolve();
      FillAInfo(Response.AdditionalRecords);
      FillNSInfo(Response.NameServers);
      FillAliasInfo();
      return ExtractTxtInfo();
    }

    #region Properties

    [Browsable(false)]    
    public DnsMessage Query
    { get { return query; } }

    [Browsable(false)]    
    public DnsMessage Response
    { get { return response; } }

    [Browsable(false)]    
    public MailServerList MailServers
    { get { return mailServers; } }

    [Browsable(false)]    
    public HostList Hosts
    { get { return hosts; } }

    [Browsable(false)]    
    public string[] NameServers
    { get { return nameServers; } }

    [Browsable(false)]    
    public string[] Aliases
    { get { return aliases; } }

    [Browsable(false)]    
    public new int DatagramSize
    { 
      get { return base.DatagramSize; }
      set { base.DatagramSize = value; }
    }

    [DefaultValue(true)]        
    public bool IsRecursiveDesired
    { 
      get { return isRecursiveDesired; }
      set { isRecursiveDesired = value; }
    }

    [DefaultValue(false)]            
    public bool UseRecursiveQueries
    { 
      get { return useRecursiveQueries; }
      set { useRecursiveQueries = value; }
    }

    [DefaultValue(4)]    
    public int MaxRecursiveQueries
    { 
      get { return maxRecursiveQueries; }
      set { maxRecursiveQueries = value; }
    }

    #endregion
  }
}
