using System;
using System.Drawing;
using System.ComponentModel;
using System.Collections;

namespace Expand.Net
{
	/// <summary>
	/// Arguments for connection events.
	/// </summary>
	public class GuardConnectionEventArgs : EventArgs 
	{
		private string ip;
		private int port;
		private int time;

		/// <summary>
		/// Initializes a new instance of the <see cref="GuardConnectionEventArgs"/> class.
		/// </summary>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <param name="time">System time.</param>
		public GuardConnectionEventArgs(string ip,int port,int time)
		{
			this.ip = ip;
			this.port = port;
			this.time = time;
		}

		/// <summary>
		/// Gets connection IP address.
		/// </summary>
		public string IP
		{
			get{ return ip; }
		}

		/// <summary>
		/// Gets connection port.
		/// </summary>
		public int Port
		{
			get{ return port; }
		}

		/// <summary>
		/// Gets connection System time.
		/// </summary>
		public int Time
		{
			get{ return time; }
		}
	}

	/// <summary>
	/// Arguments for connection checking event.
	/// </summary>
	public class GuardCanConnectEventArgs : GuardConnectionEventArgs
	{
		private bool handled;
		private bool allowed;

		/// <summary>
		/// Initializes a new instance of the <see cref="GuardCanConnectEventArgs"/> class.
		/// </summary>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <param name="time">System time.</param>
		public GuardCanConnectEventArgs(string ip,int port,int time) : base(ip,port,time)
		{
		}

		/// <summary>
		/// Gets or sets a value indicating whether event is handled.
		/// </summary>
		public bool Handled
		{
			get{ return handled; }
			set{ handled = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether connection is allowed.
		/// </summary>
		public bool Allowed
		{
			get{ return allowed; }
			set{ allowed = value; }
		}
	}

	/// <summary>
	/// Arguments for login user.
	/// </summary>
	public class GuardUserEventArgs : GuardConnectionEventArgs
	{
		private string userName;

		/// <summary>
		/// Initializes a new instance of the <see cref="GuardUserEventArgs"/> class.
		/// </summary>
		/// <param name="userName">User name.</param>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <param name="time">System time.</param>
		public GuardUserEventArgs(string userName,string ip,int port,int time) : base(ip,port,time)
		{
			this.userName = userName;
		}

		/// <summary>
		/// Gets user name.
		/// </summary>
		public string UserName
		{
			get{ return userName; }
		}
	}

	/// <summary>
	/// Arguments for login checking event.
	/// </summary>
	public class GuardCanLoginEventArgs : GuardUserEventArgs
	{
		private bool handled;
		private bool allowed;

		/// <summary>
		/// Initializes a new instance of the <see cref="GuardCanLoginEventArgs"/> class.
		/// </summary>
		/// <param name="userName">User name.</param>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <param name="time">System time.</param>
		public GuardCanLoginEventArgs(string userName,string ip,int port,int time) : base(userName,ip,port,time)
		{
		}

		/// <summary>
		/// Gets or sets a value indicating whether event is handled.
		/// </summary>
		public bool Handled
		{
			get{ return handled; }
			set{ handled = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether connection is allowed.
		/// </summary>
		public bool Allowed
		{
			get{ return allowed; }
			set{ allowed = value; }
		}
	}

	/// <summary>
	/// Arguments for getting user delay.
	/// </summary>
	public class GuardGetDelayEventArgs : EventArgs
	{
		private GuardUserInfo user;

		private bool handled;
		private int delay;

		/// <summary>
		/// Initializes a new instance of the <see cref="GuardGetDelayEventArgs"/> class.
		/// </summary>
		/// <param name="user">User info.</param>
		public GuardGetDelayEventArgs(GuardUserInfo user)
		{
			this.user = user;
		}

		/// <summary>
		/// Gets user info.
		/// </summary>
		public GuardUserInfo User
		{
			get{ return user; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether event is handled.
		/// </summary>
		public bool Handled
		{
			get{ return handled; }
			set{ handled = value; }
		}

		/// <summary>
		/// Gets or sets user delay.
		/// </summary>
		public int Delay
		{
			get{ return delay; }
			set{ delay = value; }
		}
	}

	/// <summary>
    /// Represents a component that protects server against flood and guessing
    /// of users and passwords.
	/// </summary>
	[ToolboxBitmap(typeof(ServerGuard),"ServerGuard.bmp")]
	public class ServerGuard : Component 
	{
		private static readonly object connectionAllowed = new object();
		private static readonly object connectionBlocked = new object();
		private static readonly object connectionAdded = new object();
		private static readonly object connectionRemoved = new object();
		private static readonly object canConnect = new object();

		private static readonly object userLocked = new object();
		private static readonly object userAdded = new object();
		private static readonly object userRemoved = new object();
		private static readonly object getDelay = new object();
		private static readonly object canLogin = new object();

		private GuardConnectionLimit connectionLimit;
		private GuardLoginDelay loginDelay;

		private bool allowWhiteListOnly;
		private bool enableConnectCheck;
		private bool enableLoginCheck;

		private GuardConnectionInfoList connections;
		private GuardUserInfoList users;

		private string[] whiteIPListStr;
		private string[] blackIPListStr;
		private string[] lockedUsersStr;

		private Hashtable whiteIPList;
		private Hashtable blackIPList;
		private Hashtable lockedUsers;

		/// <summary>
		/// Initializes a new instance of the <see cref="ServerGuard"/> class.
		/// </summary>
        public ServerGuard()
		{
			connectionLimit = new GuardConnectionLimit();
			loginDelay = new GuardLoginDelay();

			connections = new GuardConnectionInfoList();
			users = new GuardUserInfoList();

			whiteIPList = new Hashtable();
			blackIPList = new Hashtable();
			lockedUsers = new Hashtable();

			enableConnectCheck = true;
			enableLoginCheck = true;
		}

		private string GetWildcardIP(string ip)
		{
			if(StringUtils.IsEmpty(ip)) return ip;

			int index = ip.LastIndexOf(".");

			if(index > -1) return ip.Substring(0,index) + ".*";
			
			return ip;
		}

		/// <summary>
		/// Check if connection is allowed.
		/// </summary>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <returns>Return true if connection is allowed otherwise returns false.</returns>
		public virtual bool Connect(string ip,int port)
		{
			// With checking disabled, no event is raised and the connection table is not touched.
			if(!this.EnableConnectCheck) return true;
			
			// Everything after this point reads and prunes the shared connection list, so it runs
			// under the same lock the list setters use.
			lock(this)
			{
				// TickCount is a signed millisecond count that wraps. The subtraction below still
				// gives the right elapsed time across the wrap as long as the gap stays under
				// about 24.8 days.
				int time = Environment.TickCount;

				GuardCanConnectEventArgs ea = new GuardCanConnectEventArgs(ip,port,time);
				this.OnCanConnect(ea);

				// A CanConnect handler that sets Handled overrides the empty-IP check and the
				// black and white lists. The connection is then not counted.
				if(ea.Handled) return ea.Allowed;

				if(StringUtils.IsEmpty(ip))
				{
					this.OnConnectionBlocked(new GuardConnectionEventArgs(ip,port,time));

					return false;
				}

				// The black list is checked before the white list, so an address on both lists is
				// refused.
				if(this.IsBlackListed(ip,port,time)) return false;
				if(this.IsWhiteListed(ip,port,time)) return true;
				// When only white-listed addresses are allowed, every other address is refused
				// here without being counted.
				if(this.allowWhiteListOnly) return false;

				GuardConnectionInfo userConnection = null;

				// The loop walks backwards so RemoveAt does not shift entries that have not been
				// visited yet. It also prunes every expired entry, not just the ones for this IP.
				for(int i=this.connections.Count-1;i>-1;i--)
				{
					GuardConnectionInfo connection = this.connections[i];

					// An entry lives for ConnectionLimit.Period milliseconds from the time it was
					// created. Its Time is set once, so the window is fixed from the first
					// attempt, not sliding. For example, with Period 1000 and Max 5, the sixth
					// attempt inside one second is blocked.
					if(time - connection.Time < this.ConnectionLimit.Period)
					{
						if(connection.IP == ip) userConnection = connection;
					}
					else
					{
						this.connections.RemoveAt(i);
						// The event carries the removed entry's ip with the caller's port and time;
						// the entry keeps no port of its own.
						this.OnConnectionRemoved(new GuardConnectionEventArgs(connection.IP,port,time));
					}
				}

				if(userConnection == null)
				{
					userConnection = new GuardConnectionInfo(ip,port,time);
					this.connections.Add(userConnection);

					this.OnConnectionAdded(new GuardConnectionEventArgs(ip,port,time));
				}

				// NewAttempt is called for every attempt that reaches this point, so blocked
				// attempts also count toward Max.
				bool retVal = userConnection.NewAttempt() <= this.ConnectionLimit.Max;

				if(retVal == true) this.OnConnectionAllowed(new GuardConnectionEventArgs(ip,port,time));
				else this.OnConnectionBlocked(new GuardConnectionEventArgs(ip,port,time));

				return retVal;
			}
		}

		/// <summary>
		/// Check if connection is allowed.
		/// </summary>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <returns>Return true if connection is allowed otherwise returns false.</returns>
		public bool Connect(System.Net.IPAddress ip,int port)
		{
			return this.Connect(Connection.GetIPAddressStr(ip),port);
		}

		/// <summary>
		/// Login user.
		/// </summary>
		/// <param name="userName">User name.</param>
		/// <param name="isAuthorized">Indicates whether user is authorized.</param>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <returns>Return true if user was logged in otherwise returns false.</returns>
		public virtual bool Login(string userName,bool isAuthorized,string ip,int port)
		{
			// With checking disabled, the caller's own authorization result is passed straight
			// through.
			if(!this.EnableLoginCheck) return isAuthorized;

			int time = Environment.TickCount;
			int delay = 0;
			
			lock(this)
			{
				GuardCanLoginEventArgs ea = new GuardCanLoginEventArgs(userName,ip,port,time);
				this.OnCanLogin(ea);

				// A CanLogin handler that sets Handled can grant a login even when isAuthorized is
				// false, and it bypasses the black list and the locked-user list.
				if(ea.Handled) return ea.Allowed;

				// The black list and locked users are checked before the failure records, so a
				// blocked login neither clears nor adds a record.
				if(this.IsBlackListed(ip,port,time)) return false;
				if(this.IsLockedUser(userName,ip,port,time)) return false;

				GuardUserInfo userLogin = null;

				for(int i=this.users.Count-1;i>-1;i--)
				{
					GuardUserInfo user = this.users[i];

					// Failures are tracked per user name and IP pair. The same name from another
					// address has its own record and its own delay.
					if(user.UserName == userName && user.IP == ip)
					{
						if(isAuthorized)
						{
							// A successful login drops the failure record for this pair, which
							// also resets its incremental delay.
							this.users.RemoveAt(i);
							this.OnUserRemoved(new GuardUserEventArgs(userName,ip,port,time));
						}
						else userLogin = user;
					}
				}
               
				if(isAuthorized) return true;

				if(userLogin == null)
				{
					userLogin = new GuardUserInfo(userName,ip,port,time);

					this.users.Add(userLogin);
					this.OnUserAdded(new GuardUserEventArgs(userName,ip,port,time));
				}

				// The delay is calculated under the lock, but the sleep below happens after it is
				// released. This way one slowed caller does not stall all other Connect and Login
				// calls.
				delay = this.GetLoginDelay(userLogin);
			}

			if(delay > 0) System.Threading.Thread.Sleep(delay);

			return isAuthorized;
		}

		/// <summary>
		/// Login user.
		/// </summary>
		/// <param name="userName">User name.</param>
		/// <param name="isAuthorized">Indicates whether user is authorized.</param>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <returns>Return true if user was logged in otherwise returns false.</returns>
		public bool Login(string userName,bool isAuthorized,System.Net.IPAddress ip,int port)
		{
			return this.Login(userName,isAuthorized,Connection.GetIPAddressStr(ip),port);
		}

		/// <summary>
		/// Reset guard.
		/// </summary>
		public virtual void Reset()
		{
			// Only the connection and user records are cleared. The list settings and the enable
			// flags stay as they are. The lock keeps Connect and Login from walking the lists meanwhile.
			lock(this)
			{
				this.Connections.Clear();
				this.Users.Clear();
			}
		}

		/// <summary>
		/// Calculates login delay for specified user.
		/// </summary>
		/// <param name="user">User info.</param>
		/// <returns>Return user login delay in millisecond.</returns>
		protected virtual int GetLoginDelay(GuardUserInfo user)
		{
			// Locks on the user record so that the read-modify-write of user.Delay is not
			// interleaved with another thread.
			lock(user)
			{
				GuardGetDelayEventArgs ea = new GuardGetDelayEventArgs(user);
				this.OnGetDelay(ea);

				// A handled GetDelay stores its value as the base for later incremental steps.
				if(ea.Handled)
				{
					user.Delay = ea.Delay;

					return ea.Delay;
				}
				
				int delay = 0;

				// Random.Next excludes its upper bound, so the delay falls in [Min, Max). When Min
				// is not below Max, the random part is 0. A new Random is created on each call.
				if(this.LoginDelay.IsRandom && this.LoginDelay.Min < this.LoginDelay.Max)
				{
					delay = new System.Random().Next(this.LoginDelay.Min,this.LoginDelay.Max);
				}

				if(this.LoginDelay.IsIncremental)
				{
					// Each failure adds Increment on top of the stored previous delay. For
					// example, with Increment 500 and no random part, the delays are 500, 1000 and
					// 1500 ms. With a random part, the random values also accumulate.
					delay += user.Delay  + this.LoginDelay.Increment;
				}

				user.Delay = delay;

				return delay;
			}
		}

		/// <summary>
		/// Raises the ConnectionAllowed event.
		/// </summary>
		/// <param name="e">A GuardConnectionEventArgs that contains the event data.</param>
		protected virtual void OnConnectionAllowed(GuardConnectionEventArgs e)
		{
			// Handlers are kept in the Component's EventHandlerList, keyed by the static objects
			// above.
			GuardConnectionEventHandler eventHandler = (GuardConnectionEventHandler)Events[ServerGuard.connectionAllowed];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the ConnectionBlocked event.
		/// </summary>
		/// <param name="e">A GuardConnectionEventArgs that contains the event data.</param>
		protected virtual void OnConnectionBlocked(GuardConnectionEventArgs e)
		{
			GuardConnectionEventHandler eventHandler = (GuardConnectionEventHandler)Events[ServerGuard.connectionBlocked];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the ConnectionAdded event.
		/// </summary>
		/// <param name="e">A GuardConnectionEventArgs that contains the event data.</param>
		protected virtual void OnConnectionAdded(GuardConnectionEventArgs e)
		{
			GuardConnectionEventHandler eventHandler = (GuardConnectionEventHandler)Events[ServerGuard.connectionAdded];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the ConnectionRemoved event.
		/// </summary>
		/// <param name="e">A GuardConnectionEventArgs that contains the event data.</param>
		protected virtual void OnConnectionRemoved(GuardConnectionEventArgs e)
		{
			GuardConnectionEventHandler eventHandler = (GuardConnectionEventHandler)Events[ServerGuard.connectionRemoved];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the CanConnect event.
		/// </summary>
		/// <param name="e">A GuardCanConnectEventArgs that contains the event data.</param>
		protected virtual void OnCanConnect(GuardCanConnectEventArgs e)
		{
			GuardCanConnectEventHandler eventHandler = (GuardCanConnectEventHandler)Events[ServerGuard.canConnect];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the UserLocked event.
		/// </summary>
		/// <param name="e">A GuardUserEventArgs that contains the event data.</param>
		protected virtual void OnUserLocked(GuardUserEventArgs e)
		{
			GuardUserEventHandler eventHandler = (GuardUserEventHandler)Events[ServerGuard.userLocked];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the UserAdded event.
		/// </summary>
		/// <param name="e">A GuardUserEventArgs that contains the event data.</param>
		protected virtual void OnUserAdded(GuardUserEventArgs e)
		{
			GuardUserEventHandler eventHandler = (GuardUserEventHandler)Events[ServerGuard.userAdded];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the UserRemoved event.
		/// </summary>
		/// <param name="e">A GuardUserEventArgs that contains the event data.</param>
		protected virtual void OnUserRemoved(GuardUserEventArgs e)
		{
			GuardUserEventHandler eventHandler = (GuardUserEventHandler)Events[ServerGuard.userRemoved];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the GetDelay event.
		/// </summary>
		/// <param name="e">A GuardGetDelayEventArgs that contains the event data.</param>
		protected virtual void OnGetDelay(GuardGetDelayEventArgs e)
		{
			GuardGetDelayEventHandler eventHandler = (GuardGetDelayEventHandler)Events[ServerGuard.getDelay];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Raises the CanLogin event.
		/// </summary>
		/// <param name="e">A GuardCanLoginEventArgs that contains the event data.</param>
		protected virtual void OnCanLogin(GuardCanLoginEventArgs e)
		{
			GuardCanLoginEventHandler eventHandler = (GuardCanLoginEventHandler)Events[ServerGuard.canLogin];
			
			if(eventHandler != null) eventHandler(this, e);
		}

		/// <summary>
		/// Occurs when user connection is allowed.
		/// </summary>
		public event GuardConnectionEventHandler ConnectionAllowed
		{
			add    { Events.AddHandler(ServerGuard.connectionAllowed,value); }
			remove { Events.RemoveHandler(ServerGuard.connectionAllowed,value); }
		}

		/// <summary>
		/// Occurs when user connection is blocked.
		/// </summary>
		public event GuardConnectionEventHandler ConnectionBlocked
		{
			add    { Events.AddHandler(ServerGuard.connectionBlocked,value); }
			remove { Events.RemoveHandler(ServerGuard.connectionBlocked,value); }
		}

		/// <summary>
		/// Occurs when new connection info is added.
		/// </summary>
		public event GuardConnectionEventHandler ConnectionAdded
		{
			add    { Events.AddHandler(ServerGuard.connectionAdded,value); }
			remove { Events.RemoveHandler(ServerGuard.connectionAdded,value); }
		}

		/// <summary>
		/// Occurs when connection info is removed.
		/// </summary>
		public event GuardConnectionEventHandler ConnectionRemoved
		{
			add    { Events.AddHandler(ServerGuard.connectionRemoved,value); }
			remove { Events.RemoveHandler(ServerGuard.connectionRemoved,value); }
		}

		/// <summary>
		/// Occurs when connection check is performed.
		/// </summary>
		public event GuardCanConnectEventHandler CanConnect
		{
			add    { Events.AddHandler(ServerGuard.canConnect,value); }
			remove { Events.RemoveHandler(ServerGuard.canConnect,value); }
		}

		/// <summary>
		/// Occurs when blocked user attempt to login.
		/// </summary>
		public event GuardUserEventHandler UserLocked
		{
			add    { Events.AddHandler(ServerGuard.userLocked,value); }
			remove { Events.RemoveHandler(ServerGuard.userLocked,value); }
		}

		/// <summary>
		/// Occurs when new user info is added.
		/// </summary>
		public event GuardUserEventHandler UserAdded
		{
			add    { Events.AddHandler(ServerGuard.userAdded,value); }
			remove { Events.RemoveHandler(ServerGuard.userAdded,value); }
		}

		/// <summary>
		/// Occurs when user info is removed.
		/// </summary>
		public event GuardUserEventHandler UserRemoved
		{
			add    { Events.AddHandler(ServerGuard.userRemoved,value); }
			remove { Events.RemoveHandler(ServerGuard.userRemoved,value); }
		}

		/// <summary>
		/// Occurs when user delay needs to be calculated.
		/// </summary>
		public event GuardGetDelayEventHandler GetDelay
		{
			add    { Events.AddHandler(ServerGuard.getDelay,value); }
			remove { Events.RemoveHandler(ServerGuard.getDelay,value); }
		}

		/// <summary>
		/// Occurs when login check is performed.
		/// </summary>
		public event GuardCanLoginEventHandler CanLogin
		{
			add    { Events.AddHandler(ServerGuard.canLogin,value); }
			remove { Events.RemoveHandler(ServerGuard.canLogin,value); }
		}

		/// <summary>
		/// Gets connection limit checker.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public GuardConnectionLimit ConnectionLimit
		{
			get{ return connectionLimit; }
		}

		/// <summary>
		/// Gets login delay checker.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public GuardLoginDelay LoginDelay
		{
			get{ return loginDelay; }
		}

		/// <summary>
		/// Gets or sets white IP list.
		/// </summary>
		[DefaultValue(null)]
		public string[] WhiteIPList
		{
			get{ return whiteIPListStr; }
			set
			{ 
				// The array is stored before the lock is taken, so WhiteIPList can return the new
				// array while the lookup table is still being rebuilt.
				whiteIPListStr = value;

				lock(this)
				{
					this.whiteIPList.Clear();
                    
					if(whiteIPListStr != null)
					{
						// Hashtable.Add throws on a duplicate entry or a null entry, which leaves
						// the table partly filled while the array is already replaced. Matching is
						// exact and case-sensitive, apart from the ".*" wildcard form.
						foreach(string ip in whiteIPListStr) this.whiteIPList.Add(ip,ip);
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets black IP list.
		/// </summary>
		[DefaultValue(null)]
		public string[] BlackIPList
		{
			get{ return blackIPListStr; }
			set
			{
				blackIPListStr = value;

				lock(this)
				{
					this.blackIPList.Clear();
                    
					if(this.blackIPListStr != null)
					{
						// A duplicate or null entry throws here, just as it does for the white
						// list.
						foreach(string ip in blackIPListStr) this.blackIPList.Add(ip,ip);
					}
				}
			}
		}
		
		/// <summary>
		/// Gets or sets locked user list.
		/// </summary>
		[DefaultValue(null)]
		public string[] LockedUsers
		{
			get{ return lockedUsersStr; }
			set
			{
				lockedUsersStr = value;

				lock(this)
				{
					this.lockedUsers.Clear();
                    
					if(this.lockedUsersStr != null)
					{
						// User names are matched exactly and are case-sensitive. A duplicate or
						// null name throws.
						foreach(string userName in lockedUsersStr) this.lockedUsers.Add(userName,userName);
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets whether to allow only white listed connections.
		/// </summary>
		[DefaultValue(false)]
		public bool AllowWhiteListOnly
		{
			get{ return allowWhiteListOnly; }
			set{ allowWhiteListOnly = value; }
		}

		/// <summary>
		/// Gets or sets whether to enable connection checking.
		/// </summary>
		[DefaultValue(true)]
		public bool EnableConnectCheck
		{
			get{ return enableConnectCheck; }
			set{ enableConnectCheck = value; }
		}

		/// <summary>
		/// Gets or sets whether to enable login checking.
		/// </summary>
		[DefaultValue(true)]
		public bool EnableLoginCheck
		{
			get{ return enableLoginCheck; }
			set{ enableLoginCheck = value; }
		}

		/// <summary>
		/// Gets connection info list.
		/// </summary>
		[Browsable(false)]
		public GuardConnectionInfoList Connections
		{
			get{ return connections; }
		}

		/// <summary>
		/// Gets user info list.
		/// </summary>
		[Browsable(false)]
		public GuardUserInfoList Users
		{
			get{ return users; }
		}

		/// <summary>
		/// Determines whether connection is blacklisted.
		/// </summary>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <param name="time">System time.</param>
		/// <returns>Return true if specified connection IP address is blacklisted otherwise return false.</returns>
		public bool IsBlackListed(string ip,int port,int time)
		{
			// The lookups run in the same way whether they are reached through Connect, through
			// Login, or through a direct call. Each call that finds a match raises
			// ConnectionBlocked.
			if(this.blackIPList.ContainsKey(ip) || this.blackIPList.ContainsKey(this.GetWildcardIP(ip)))
			{
				this.OnConnectionBlocked(new GuardConnectionEventArgs(ip,port,time));

				return true;
			}

			return false;
		}

		/// <summary>
		/// Determines whether connection is whitelisted.
		/// </summary>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <param name="time">System time.</param>
		/// <returns>Return true if specified connection IP address is whitelisted otherwise return false.</returns>
		public bool IsWhiteListed(string ip,int port,int time)
		{
			if(this.whiteIPList.ContainsKey(ip) || this.whiteIPList.ContainsKey(this.GetWildcardIP(ip)))
			{
				this.OnConnectionAllowed(new GuardConnectionEventArgs(ip,port,time));

				return true;
			}

			return false;
		}

		/// <summary>
		/// Determines whether specified user is locked.
		/// </summary>
		/// <param name="userName">User name.</param>
		/// <param name="time">System time.</param>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port.</param>
		/// <returns>Return true if specified user is locked otherwise return false.</returns>
		public bool IsLockedUser(string userName,string ip,int port,int time)
		{
			if(this.lockedUsers.ContainsKey(userName))
			{
				this.OnUserLocked(new GuardUserEventArgs(userName,ip,port,time));

				return true;
			}

			return false;
		}
	}
}
