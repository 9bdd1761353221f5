namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the DirectoryListing event.
    /// </summary>
    public delegate void DirectoryListingEventHandler(object sender, DirectoryListingEventArgs e);
}
