namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the EncodeProgress event.
    /// </summary>
    public delegate void EncoderProgressEventHandler(object sender, EncoderProgressEventArgs e);
}
