/*
 * Checks the digital input and output tasks on board 0, with output lines wired to input lines,
 * and the board-opening rule shared by every task type. Output writes one bool per added line, and
 * input reads one bool per added line into the caller's buffer. The tests cover adding all lines
 * with null, adding and removing single lines, and line limits of 0 to 3 for output and 0 to 7 for
 * input. They also cover buffer length checks and a line held by a running counter.
 */
using QUAROVIK;
using Xunit;

namespace QUAROVIK.Tests
{
    public class DigitalTests
    {
        [Fact]
        public void EachTaskOpensBoardZeroAndRefusesAMissingBoard()
        {
            // Each of the six task types opens board 0, and each refuses board 5 with
            // InitializeFailed.
            new QUAROVIKAITask(0);
            new QUAROVIKAOTask(0);
            new QUAROVIKDITask(0);
            new QUAROVIKDOTask(0);
            new QUAROVIKCITask(0, 0);
            new QUAROVIKCOTask(0, 1);

            Assert.Equal(JYDriverExceptionPublic.InitializeFailed, Assert.Throws<JYDriverException>(() => new QUAROVIKAITask(5)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.InitializeFailed, Assert.Throws<JYDriverException>(() => new QUAROVIKAOTask(5)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.InitializeFailed, Assert.Throws<JYDriverException>(() => new QUAROVIKDITask(5)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.InitializeFailed, Assert.Throws<JYDriverException>(() => new QUAROVIKDOTask(5)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.InitializeFailed, Assert.Throws<JYDriverException>(() => new QUAROVIKCITask(5, 0)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.InitializeFailed, Assert.Throws<JYDriverException>(() => new QUAROVIKCOTask(5, 1)).ErrorCode);
        }

        [Fact]
        public void DiReadsThePatternDoWrote()
        {
            var dout = new QUAROVIKDOTask(0);
            // Null adds every line: four output lines and eight input lines, going by the buffer
            // sizes used.
            dout.AddChannel(null);
            var din = new QUAROVIKDITask(0);
            din.AddChannel(null);
            var read = new bool[8];

            dout.WriteSinglePoint(new[] { true, false, false, true });
            din.ReadSinglePoint(ref read);
            // The expected arrays show the wiring: output 0 reaches input 0, output 3 reaches
            // input 5, and outputs 1 and 2 reach inputs 1 and 4.
            Assert.Equal(new[] { true, false, false, false, false, true, false, false }, read);

            dout.WriteSinglePoint(new[] { false, true, true, false });
            din.ReadSinglePoint(ref read);
            Assert.Equal(new[] { false, true, false, false, true, false, false, false }, read);
        }

        [Fact]
        public void DoWritesSingleLinesAddedAndRemoved()
        {
            var dout = new QUAROVIKDOTask(0);
            var din = new QUAROVIKDITask(0);
            din.AddChannel(new[] { 0, 1, 4, 5 });
            var read = new bool[4];
            dout.AddChannel(null);
            // All four lines are written low first, so later reads start from a known state.
            dout.WriteSinglePoint(new bool[4]);

            dout.RemoveChannel(null);
            dout.AddChannel(new[] { 3 });
            dout.AddChannel(new[] { 1 });
            dout.WriteSinglePoint(new[] { true, true });
            din.ReadSinglePoint(ref read);
            Assert.Equal(new[] { false, true, false, true }, read);

            dout.RemoveChannel(new[] { 3 });
            dout.WriteSinglePoint(new[] { false });
            din.ReadSinglePoint(ref read);
            Assert.Equal(new[] { false, false, false, true }, read);
        }

        [Fact]
        public void DoRefusesLinesAboveThreeAndShortBuffers()
        {
            var dout = new QUAROVIKDOTask(0);
            Assert.Equal(JYDriverExceptionPublic.DOLineNumError, Assert.Throws<JYDriverException>(() => dout.AddChannel(new[] { 4 })).ErrorCode);
            dout.AddChannel(null);
            Assert.Equal(JYDriverExceptionPublic.UserBufferError, Assert.Throws<JYDriverException>(() => dout.WriteSinglePoint(new bool[3])).ErrorCode);
            dout.WriteSinglePoint(new bool[4]);
        }

        [Fact]
        public void DiRefusesLinesAboveSevenShortBuffersAndAnEmptiedChannel()
        {
            var din = new QUAROVIKDITask(0);
            Assert.Equal(JYDriverExceptionPublic.LineNumError, Assert.Throws<JYDriverException>(() => din.AddChannel(new[] { 8 })).ErrorCode);
            din.AddChannel(null);
            var shortBuffer = new bool[7];
            Assert.Equal(JYDriverExceptionPublic.DIBitLenError, Assert.Throws<JYDriverException>(() => din.ReadSinglePoint(ref shortBuffer)).ErrorCode);
            var read = new bool[8];
            din.ReadSinglePoint(ref read);

            // Removing every line one by one leaves no channel to read.
            din.RemoveChannel(null);
            din.AddChannel(new[] { 2, 6 });
            din.RemoveChannel(new[] { 2 });
            din.RemoveChannel(new[] { 6 });
            // With no lines left, the read is refused with IncorrectCallOrder.
            Assert.Equal(JYDriverExceptionPublic.IncorrectCallOrder, Assert.Throws<JYDriverException>(() => din.ReadSinglePoint(ref read)).ErrorCode);
        }

        [Fact]
        public void DiLineHeldByAStartedCounterIsRefusedUntilItStops()
        {
            var din = new QUAROVIKDITask(0);
            din.AddChannel(new[] { 0 });
            var read = new bool[1];
            var ci = new QUAROVIKCITask(0, 0);
            ci.Start();
            try
            {
                Assert.Equal(JYDriverExceptionPublic.HardwareResourceReserved, Assert.Throws<JYDriverException>(() => din.ReadSinglePoint(ref read)).ErrorCode);
            }
            finally
            {
                ci.Stop();
            }
            din.ReadSinglePoint(ref read);
        }
    }
}
