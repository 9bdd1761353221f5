namespace Expand.Net
{
    using System;

    /// <summary>
    /// Provides data for a <see cref="Ftp.DirectoryListing"/> event.
    /// </summary>
    public class DirectoryListingEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are kept exactly as passed to the constructor, with no null check and no
        /// copy; the event arguments are read-only afterwards.
        /// </summary>
        private string source;
        private FtpFileInfo fileInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryListingEventArgs"/> class with the
        /// specified path and file information.
        /// </summary>
        /// <param name="source">A <see cref="String"/> containing the original source line returned by
        /// server.</param>
        /// <param name="fileInfo">An <see cref="FtpFileInfo"/> object that provides file information
        /// about the directory listed.</param>
        public DirectoryListingEventArgs(string source, FtpFileInfo fileInfo)
        {
            // Source holds the raw server line next to the parsed FileInfo, so a handler can
            // inspect the text the FileInfo was built from.
            this.source = source;
            this.fileInfo = fileInfo;
        }

        /// <summary>
        /// Contains the file information about the directory listing.
        /// </summary>
        public FtpFileInfo FileInfo
        {
            get
            {
                return this.fileInfo;
            }
        }

        /// <summary>
        /// The original source line returned by server.
        /// </summary>
        public string Source
        {
            get
            {
                return this.source;
            }
        }
    }
}
