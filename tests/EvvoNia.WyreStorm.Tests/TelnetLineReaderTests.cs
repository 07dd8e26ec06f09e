/*
 * Feeds raw byte runs to TelnetLineReader and checks both the lines it returns and the reply bytes
 * it writes into _replies.
 */
using System.Collections.Generic;
using System.Text;
using EvvoNia.WyreStorm.Core;
using Xunit;

namespace EvvoNia.WyreStorm.Tests
{
    public class TelnetLineReaderTests
    {
        private readonly TelnetLineReader _reader = new TelnetLineReader();
        private readonly List<byte> _replies = new List<byte>();

        private IList<string> Push(params byte[] bytes)
        {
            return _reader.Push(bytes, 0, bytes.Length, _replies);
        }

        [Fact]
        public void RefusesOptionsAndSkipsSubnegotiation()
        {
            Assert.Empty(Push(255, 253, 1, 255, 251, 3, 255, 252, 5, 255, 254, 6));
            // Each 255 253 x is answered with 255 252 x, and each 255 251 x with 255 254 x. Runs
            // of 255 252 and 255 254 draw no reply.
            Assert.Equal(new byte[] { 255, 252, 1, 255, 254, 3 }, _replies.ToArray());

            // Everything from 255 250 to 255 240 is skipped, including a 255 inside it.
            Assert.Equal(new[] { "OK" }, Push(255, 250, 24, 1, 255, 1, 255, 240, (byte)'O', (byte)'K', 13, 10));
        }

        [Fact]
        public void SplitSequencesAndLinesJoinAcrossPushes()
        {
            Assert.Empty(Push(255));
            Assert.Empty(Push(253));
            Assert.Empty(Push(1, (byte)'>', (byte)'M', (byte)'P'));
            Assert.Equal(new byte[] { 255, 252, 1 }, _replies.ToArray());
            // The '>' before MP is dropped and the empty line between CR LF pairs yields nothing.
            // A zero byte ends out2.
            Assert.Equal(new[] { "MP in1", "out2" }, Push(Encoding.ASCII.GetBytes(" in1\r\n\r\nout2\0")));

            Push((byte)'x');
            // Clear drops the unfinished x, so only y comes out.
            _reader.Clear();
            Assert.Equal(new[] { "y" }, Push((byte)'y', 10));
        }
    }
}
