using System.ComponentModel;
using System.Collections;
using System.Globalization;

namespace Expand.Net
{
    /// <summary>
    /// A user account (login/password pair).
    /// </summary>
    [TypeConverter("Expand.Net.Design.UserAccountItemConverter, Expand.Net.Design")]

    public class UserAccountItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserAccountItem"/> class.
        /// </summary>
        public UserAccountItem()
        {
            userName = string.Empty;
            password = string.Empty;
            displayName = string.Empty;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UserAccountItem"/> class.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="displayName">Display name</param>
        public UserAccountItem(string userName, string password, string displayName)
        {
            this.userName = userName;
            this.password = password;
            this.displayName = displayName;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UserAccountItem"/> class.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        public UserAccountItem(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
            displayName = string.Empty;
        }
        /// <summary>
        /// Compare this account password with password parameter.
        /// </summary>
        /// <param name="password">Password</param>
        public bool Authenticate(string password)
        {
            // Passwords always compare case-sensitively, whatever the owning list's CaseInsensitive
            // setting, which governs user names only.
            return string.Compare(Password, password, false, CultureInfo.InvariantCulture) == 0;
        }
        /// <summary>
        /// User name.
        /// </summary>
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        /// <summary>
        /// Password.
        /// </summary>
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        /// <summary>
        /// Display name.
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        private string userName;
        private string password;
        private string displayName;
        /// <summary>
        /// Set and cleared only by UserAccountList; it points at the list the item was last
        /// inserted into.
        /// </summary>
        internal UserAccountList owner;
    }

    /// <summary>
    /// A basic list of user accounts (password/login pairs).
    /// </summary>
    [ListBindable(BindableSupport.No), Editor("System.ComponentModel.Design.CollectionEditor, System.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    public class UserAccountList : CollectionBase
    {
        /// <summary>
        /// OnClear.
        /// </summary>
        protected override void OnClear()
        {
            // CollectionBase calls OnClear before it empties InnerList, so the items are still
            // present here to be detached.
            base.OnClear();
            foreach (object obj in InnerList)
            {
                ((UserAccountItem)obj).owner = null;
            }
        }
        /// <summary>
        /// OnRemoveComplete.
        /// </summary>
        /// <param name="index">Index</param>
        /// <param name="theValue">Value</param>
        protected override void OnRemoveComplete(int index, object theValue)
        {
            // The removed item is detached from this list.
            base.OnRemoveComplete(index, theValue);
            ((UserAccountItem)theValue).owner = null;
        }
        /// <summary>
        /// OnInsertComplete.
        /// </summary>
        /// <param name="index">Index</param>
        /// <param name="theValue">Value</param>
        protected override void OnInsertComplete(int index, object theValue)
        {
            // The item is attached to this list.
            base.OnInsertComplete(index, theValue);
            ((UserAccountItem)theValue).owner = this;
        }
        /// <summary>
        /// Adds an item to the <see cref="UserAccountList"/>.
        /// </summary>
        /// <param name="item">Item</param>
        public void Add(UserAccountItem item)
        {
            List.Add(item);
        }
        /// <summary>
        /// Adds a range of items to the <see cref="UserAccountList"/>.
        /// </summary>
        /// <param name="items">Items</param>
        public void AddRange(UserAccountItem[] items)
        {
            // Each item goes through List.Add so the insert hooks set its owner; a null array
            // throws before anything is added.
            foreach (UserAccountItem item in items)
            {
                List.Add(item);
            }
        }
        /// <summary>
        /// Returns the account with the given user name.
        /// </summary>
        /// <param name="userName">User name</param>
        public UserAccountItem AccountByUserName(string userName)
        {
            // Returns the first match in insertion order, so a later account with an equal name is
            // never found; null when nothing matches.
            foreach (UserAccountItem account in InnerList)
            {
                if (string.Compare(userName, account.UserName, CaseInsensitive, CultureInfo.InvariantCulture) == 0)
                {
                    return account;
                }
            }
            return null;
        }
        /// <summary>
        /// Removes an item from the <see cref="UserAccountList"/>.
        /// </summary>
        /// <param name="item">Item</param>
        public void Remove(UserAccountItem item)
        {
            List.Remove(item);
        }
        /// <summary>
        /// Returns item at index.
        /// </summary>
        /// <param name="index">Item index</param>
        public UserAccountItem this[int index]
        {
            get { return (UserAccountItem)InnerList[index]; }
        }
        /// <summary>
        /// Determines whether comparisons of user names are case-insensitive.
        /// </summary>
        [DefaultValue(false)]
        public bool CaseInsensitive
        {
            get { return caseInsensitive; }
            // Changing this at once affects user name lookups; password checks stay case-sensitive.
            set { caseInsensitive = value; }
        }

        private bool caseInsensitive;
    }
}
