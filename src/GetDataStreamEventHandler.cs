namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the GetDataStream event.
    /// </summary>
    public delegate void GetDataStreamEventHandler(object sender, GetDataStreamEventArgs e);
}
