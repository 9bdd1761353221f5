/*
 * Carries a packet's data stream to event handlers, held exactly as given.
 */
namespace Expand.Net {
  using System;
  using System.IO;

  public class UdpPacketEventArgs : EventArgs {
    private Stream data;

    public UdpPacketEventArgs(Stream data) : base() {
      this.data = data;
    }

    public Stream Data {
      get { return data; }
    }
  }
}
