namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the PacketSent and PacketReceived events.
	/// </summary>
	public delegate void UdpPacketEventHandler(object sender, UdpPacketEventArgs e);
}
