using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Com.Lego.Flipper.Windows.Hub;


namespace Com.Lego.Flipper.Windows.Hub
{
    // packetizer for line-based JSON-rpc protocol required by Flipper
    // reads characters from inbound stream until a line \r or start of data notification \x04 occurs
    // then the buffer is cut off at that character and each packet that has been accumulated is returned
    // any trailing incomplete data is kept for the next call
    class FlipperHubStreamPacketizer : IHubStreamPacketizer
    {
        private StringBuilder _data = new StringBuilder();
        // _data is replaced on every GetPackets, so the lock is an object of its own.
        private readonly object _lock = new object();
        // Keeps the bytes of a character that a push splits until the next push completes it.
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

        public IEnumerable<byte[]> GetPackets()
        {
            lock (_lock)
            {
                var re = new Regex("(?<=\r|\u0004)");

                var packets = re.Split(_data.ToString());
                if (packets.Length == 0)
                {
                    return new byte[][] {};
                }

                // Only pieces that hold a delimiter are complete. An undelimited last piece stays
                // in _data for the next push, and the empty piece after a final delimiter is
                // dropped.
                var valid = packets.Where(p => re.IsMatch(p)).ToList();
                _data = new StringBuilder(valid.Any() && valid.Last() == packets.Last() ? "" : packets.Last());
                return valid.Select(p => Encoding.UTF8.GetBytes(p)).ToList();
            }
        }

        public void Push(byte[] buffer, int offset, int len)
        {
            lock (_lock)
            {
                // Sized for the most characters len bytes can decode to. The decoder writes fewer
                // when it holds back a split character.
                var chars = new char[Encoding.UTF8.GetMaxCharCount(len)];
                _data.Append(chars, 0, _decoder.GetChars(buffer, offset, len, chars, 0));
            }
        }
    }
}
