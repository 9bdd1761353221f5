/*
 * Stores DNS zone data as text files for a DnsServer by subscribing to its record and cache
 * events. Handed records are read from one file per name under HandedZonesPath, one record per
 * line. Cache entries are read, written and deleted as one file per name and record type under
 * CachedZonesPath. File names come from an encoding of the name, and every resolved path must stay
 * inside its base directory. All file work and path changes run under a lock on the component.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;

namespace Expand.Net
{
	[ToolboxBitmap(typeof(DnsFileHandler),"DnsFileHandler.bmp")]
	public class DnsFileHandler : Component
	{
		private DnsServer server;
		/// <summary>
		/// Relative paths resolve against the process's current directory.
		/// </summary>
		private string handedZonesPath;
		private string cachedZonesPath;

		/// <summary>
		/// Dots become "_" and underscores become "__", so different names map to different files.
		/// Example: "my_host.example" gives "my__host_example.txt". A dot right after an underscore
		/// stays a dot, so "a_.b" ("a__.b.txt") does not share the file of "a._b" ("a___b.txt").
		/// </summary>
		private string EncodeFileName(string name)
		{
			if (StringUtils.IsEmpty(name))
			{				
				throw new DnsServerError(DnsError.BadMessageFormat);
			}
			string result = string.Empty;
			
			for (int offset = 0; offset < name.Length; offset++)
			{
				char ch = name[offset];
				switch (ch)
				{
					case '.' :
						result = result + ((offset > 0) && (name[offset - 1] == '_') ? "." : "_");
						continue;
					case '_' :
						result = result + "__";
						continue;
					default :
						result += ch;
						break;
				}
			}
			return result+".txt";
		}

		/// <summary>
		/// Prefixes the record type so entries for one name but different types use separate files.
		/// </summary>
		private string EncodeCacheFileName(string name, int recordType)
		{
			return DnsUtils.GetRecordTypeStr(recordType) + "_" + EncodeFileName(name);
		}

		/// <summary>
		/// Rejects any file name whose full path would fall outside basePath. The separator
		/// appended to the root stops a sibling such as "Cached2" from passing as inside "Cached".
		/// An empty base path means the current directory, and the comparison ignores case.
		/// </summary>
		private string GetZoneFilePath(string basePath, string fileName)
		{
			string result = Path.Combine(basePath, fileName);
			string root = Path.GetFullPath(StringUtils.IsEmpty(basePath) ? "." : basePath);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			if (!Path.GetFullPath(result).StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				throw new DnsServerError(DnsError.BadMessageFormat);
			}
			return result;
		}

		private void DoGetHandedRecords(object sender, DnsRecordsEventArgs e)
		{
			lock (this)
			{
				string fileName = GetZoneFilePath(HandedZonesPath, EncodeFileName(e.Name));
				if (File.Exists(fileName))
				{
					using (Stream stream = new FileStream(fileName,FileMode.Open,FileAccess.Read,FileShare.Read))
					{
						DataStringCollection source = new DataStringCollection();
						source.LoadFromStream(stream);
						DnsRecordPersisterFactory factory = new DnsRecordPersisterFactory();
						foreach (string item in source)
						{
							e.Records.Add(factory.LoadRecord(item));
						}
					}
				}
			}
		}

		private void DoGetCachedRecords(object sender, DnsCacheEventArgs e)
		{
			lock (this)
			{
				string fileName = GetZoneFilePath(CachedZonesPath, EncodeCacheFileName(e.Name,e.RecordType));
				if (File.Exists(fileName))
				{
					// The file's last write time becomes the entry's creation time, so entry age
					// is measured from when the file was last saved.
					FileInfo fileInfo = new FileInfo(fileName);
					using (Stream stream = new FileStream(fileName,FileMode.Open,FileAccess.Read,FileShare.Read))
					{
						DataStringCollection source = new DataStringCollection();
						source.LoadFromStream(stream);
						DnsCachePersister persister = new DnsCachePersister();
						// The persister throws DnsServerError if the file content is truncated.
						e.CacheEntry = persister.Load(source);
						if (e.CacheEntry != null)
						{
							e.CacheEntry.CreatedOn = fileInfo.LastWriteTime;
						}
					}
				}
			}
		}

		private void DoAddCachedRecords(object sender, DnsCacheEventArgs e)
		{
			lock (this)
			{
				string fileName = GetZoneFilePath(CachedZonesPath, EncodeCacheFileName(e.Name,e.RecordType));
				// Creates the cache directory when missing; FileMode.Create then replaces any
				// existing file for the same name and type.
				Directory.CreateDirectory(CachedZonesPath);

				using (Stream stream = new FileStream(fileName,FileMode.Create,FileAccess.Write,FileShare.Read))
				{
					DataStringCollection destination = new DataStringCollection();
					DnsCachePersister persister = new DnsCachePersister();
					persister.Save(e.CacheEntry,destination);
					destination.SaveToStream(stream);
				}
			}
		}

		private void DoDeleteCachedRecords(object sender, DnsDeleteCacheEventArgs e)
		{
			lock (this)
			{
				string fileName = GetZoneFilePath(CachedZonesPath, EncodeCacheFileName(e.Name,e.RecordType));
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				CleanEventHandlers();
			}
			base.Dispose (disposing);
		}

		/// <summary>
		/// Removing delegates built from the same methods detaches them, since delegate equality
		/// compares target and method.
		/// </summary>
		protected virtual void CleanEventHandlers()
		{
			if (server != null)
			{
				server.GetHandedRecords -= new DnsRecordsEventHandler(DoGetHandedRecords);
				server.GetCachedRecords -= new DnsCacheEventHandler(DoGetCachedRecords);
				server.AddCachedRecords -= new DnsCacheEventHandler(DoAddCachedRecords);
				server.DeleteCachedRecords -= new DnsDeleteCacheEventHandler(DoDeleteCachedRecords);
			}			
		}

		protected virtual void InitEventHandlers()
		{
			if (server != null)
			{
				server.GetHandedRecords += new DnsRecordsEventHandler(DoGetHandedRecords);
				server.GetCachedRecords += new DnsCacheEventHandler(DoGetCachedRecords);
				server.AddCachedRecords += new DnsCacheEventHandler(DoAddCachedRecords);
				server.DeleteCachedRecords += new DnsDeleteCacheEventHandler(DoDeleteCachedRecords);
			}		
		}

		public DnsFileHandler()
		{
			this.handedZonesPath = "Handed";
			this.cachedZonesPath = "Cached";
		}

		public DnsServer Server
		{
			get { return server;}
			set 
			{				
				// Detaches from the old server before attaching to the new one, so a server holds
				// at most one set of handlers from this component, even when the same server is
				// assigned again.
				CleanEventHandlers();
				server = value;
				InitEventHandlers();
			}			
		}

		[DefaultValue("Handed")]
		public string HandedZonesPath
		{
			get { return handedZonesPath;}
			set 
			{
				lock (this)
				{
					handedZonesPath = value;
				}
			}
		}
		[DefaultValue("Cached")]
		public string CachedZonesPath
		{
			get { return cachedZonesPath;}
			set 
			{
				lock (this)
				{
					cachedZonesPath = value;
				}
			}
		}
	}
}
