/*
 * Splits a byte stream into packets that each start with a two-byte little-endian length counting
 * the bytes after it. Push appends raw bytes, and GetPackets removes and returns every complete
 * packet, keeping any partial tail for later calls.
 */
using System.Linq;
using Com.Lego.Flipper.Windows.Hub;
using System.Collections.Generic;

namespace Com.Lego.Flipper.Windows.Hub
{
    // packetizer for EV3 binary little-endian length encoded binary stream
    class Ev3HubStreamPacketizer : IHubStreamPacketizer
    {
        private List<byte> _queue = new List<byte>();

        public void Push(byte[] data, int offset, int length)
        {
            _queue.AddRange(data.Skip(offset).Take(length));
        }

        private int NextPacketLength()
        {
            if (_queue.Count <= 1) return -1;

            // The returned length includes the prefix: bytes 05 00 give 2 + 5 = 7, so each packet
            // is returned with its length header.
            return 2 + ((_queue[1] << 8) | _queue[0]);
        }

        private bool HasWholePacket()
        {
            var nextPacketLength = NextPacketLength();
            return _queue.Count > 1 && !(_queue.Count < nextPacketLength);
        }

        public IEnumerable<byte[]> GetPackets()
        {
            if (!HasWholePacket()) return Enumerable.Empty<byte[]>();

            var packets = new List<byte[]>();

            while (HasWholePacket())
            {
                var nextPacketLength = NextPacketLength();
                packets.Add(_queue.Take(nextPacketLength).ToArray());

                // chop front nextPacketLength elements out of _queue
                _queue = new List<byte>(_queue.Skip(nextPacketLength));
            }

            return packets;
        }
    }
}
