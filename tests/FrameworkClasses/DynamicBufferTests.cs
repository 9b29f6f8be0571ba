using System.Text;
using FrameworkClasses.Buffers;
using FrameworkClasses.Configuration;
using FrameworkClasses.MemoryManagement;
using Xunit;

namespace GaldaTro.Orilla.Tests.FrameworkClasses
{
    /// <summary>
    /// The socket handlers' receive buffer used as the POP3 handler uses it: lines are found,
    /// copied out and removed across fragment borders.
    /// </summary>
    public class DynamicBufferTests
    {
        private static readonly byte[] _EndOfLine = { 0x0d, 0x0a };

        private class TinyFragments : IMemoryManagerConfiguration
        {
            public int ReservedServerMemory => 1024;
            public int ReceiveBufferSize => 64;
            public int SendBufferSize => 64;
            public int DynamicBufferFragmentSize => 4;
        }

        [Fact]
        public void FindsCopiesAndRemovesLinesAcrossFragmentBorders()
        {
            var configuration = new TinyFragments();
            using (var buffer = new DynamicBuffer(new ServiceMemoryManager(configuration), configuration))
            {
                // "\r" ends fragment 1 and "\n" starts fragment 2.
                buffer.Add(Encoding.ASCII.GetBytes("USER ab\r\nPA"));
                int lastSearchIndex = 0;
                int? remaining = 5;
                Assert.Equal(7, buffer.IndexOf(ref lastSearchIndex, ref remaining, false, _EndOfLine));
                Assert.Null(remaining);

                var line = new byte[7];
                Assert.Equal(7, buffer.Remove(line, 0, 7));
                buffer.Remove(2);
                Assert.Equal("USER ab", Encoding.ASCII.GetString(line));
                Assert.Equal(2, buffer.Count);
                Assert.Equal((byte)'P', buffer[0]);

                // No line yet: the next search resumes where a terminator may still start.
                lastSearchIndex = 0;
                Assert.Equal(-1, buffer.IndexOf(ref lastSearchIndex, ref remaining, false, _EndOfLine));
                Assert.Equal(1, lastSearchIndex);
                buffer.Add(Encoding.ASCII.GetBytes("--SS x\r\n--"), 2, 6);
                Assert.Equal(6, buffer.IndexOf(ref lastSearchIndex, ref remaining, false, _EndOfLine));
                Assert.Equal(6, buffer.IndexOf(_EndOfLine, 0, 0));
                Assert.Equal(-1, buffer.IndexOf(_EndOfLine, 0, 6));

                var rest = new byte[20];
                Assert.Equal(8, buffer.Remove(rest, 0, 20));
                Assert.Equal("PASS x\r\n", Encoding.ASCII.GetString(rest, 0, 8));
                Assert.Equal(0, buffer.Count);

                // An emptied buffer starts over with fresh fragments.
                buffer.Add(new byte[] { 1, 2, 3, 4, 5 });
                Assert.Equal(0, buffer.Remove(0));
                Assert.Equal(5, buffer.Remove(9));
                Assert.Equal(0, buffer.Count);
            }
        }
    }
}
