/*
 * Takes raw byte chunks through Push and returns packets built from them through GetPackets.
 */
using System.Collections.Generic;

namespace Com.Lego.Flipper.Windows.Hub
{
    public interface IHubStreamPacketizer {
        void Push(byte[] data, int offset, int length);
        IEnumerable<byte[]> GetPackets();
    }
}
