namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the Progress event of Encoder.
    /// </summary>
    public delegate void EncoderProgressEventHandler(object sender, EncoderProgressEventArgs e);
}
