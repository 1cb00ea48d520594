/*
 * Hardware tests, run under xUnit, of the analog input task on board 0. Each test writes known
 * levels on the two analog outputs and expects analog inputs 0 and 1 to read them back, so the
 * board needs those outputs wired to those inputs. The AO task is stopped in a finally block, and
 * finite acquisitions are followed by Settle, so that the next task can claim the card. The tests
 * cover single-point, finite, continuous, record and triggered reads, and the errors raised for
 * bad calls and settings.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using QUAROVIK;
using Xunit;

namespace QUAROVIK.Tests
{
    public class AnalogInputTests
    {
        /// <summary>
        /// Channel -1 adds both outputs here, matching the two values written. The task is returned
        /// so the caller can Stop it and free the outputs.
        /// </summary>
        static QUAROVIKAOTask Levels(double ao0, double ao1)
        {
            var ao = new QUAROVIKAOTask(0) { Mode = AOMode.Single };
            ao.AddChannel(-1, -10, 10);
            ao.WriteSinglePoint(new[] { ao0, ao1 });
            return ao;
        }

        /// <summary>
        /// At 1000 Hz and 1000 samples per channel, a finite acquisition lasts one second; low and
        /// high set the range of both channels.
        /// </summary>
        static QUAROVIKAITask Task(AIMode mode, double low = -10, double high = 10)
        {
            var ai = new QUAROVIKAITask(0) { Mode = mode, SampleRate = 1000, SamplesToAcquire = 1000 };
            ai.AddChannel(new[] { 0, 1 }, low, high);
            return ai;
        }

        /// <summary>
        /// Checks the rows from 'from' up to 'to', within 1 mV. A negative 'to' means every row,
        /// e.g. rows 0 to 999 of a 1000-row buffer.
        /// </summary>
        static void AssertColumn(double[,] buf, int column, double volts, int from = 0, int to = -1)
        {
            for (int i = from; i < (to < 0 ? buf.GetLength(0) : to); i++)
                Assert.InRange(buf[i, column], volts - 0.001, volts + 0.001);
        }

        [Fact]
        public void SinglePointReadsTheAoLevels()
        {
            var ao = Levels(2.5, -1.25);
            try
            {
                var ai = Task(AIMode.Single);
                var buf = new double[2];
                // A two-channel task fills one value per channel, in the order the channels were
                // added.
                ai.ReadSinglePoint(ref buf);
                Assert.InRange(buf[0], 2.499, 2.501);
                Assert.InRange(buf[1], -1.251, -1.249);

                var one = new QUAROVIKAITask(0) { Mode = AIMode.Single };
                one.AddChannel(1, -10, 10);
                double value = 0;
                one.ReadSinglePoint(ref value);
                Assert.InRange(value, -1.251, -1.249);

                var wrong = new double[3];
                // A buffer whose length differs from the channel count is refused with
                // UserBufferError, and a block read is refused in single-point mode.
                Assert.Equal(JYDriverExceptionPublic.UserBufferError, Assert.Throws<JYDriverException>(() => ai.ReadSinglePoint(ref wrong)).ErrorCode);
                var data = new double[10, 2];
                Assert.Throws<JYDriverException>(() => ai.ReadData(ref data));
            }
            finally
            {
                ao.Stop();
            }
        }

        [Fact]
        public void FiniteReadStartsTheTaskAndReturnsTheScans()
        {
            var ao = Levels(1.5, -0.5);
            try
            {
                var ai = Task(AIMode.Finite);
                var buf = new double[1000, 2];
                // The test expects ReadData to start the finite task itself; WaitUntilDone then
                // confirms that the acquisition ended.
                ai.ReadData(ref buf);
                Assert.True(ai.WaitUntilDone(5000));
                AssertColumn(buf, 0, 1.5);
                AssertColumn(buf, 1, -0.5);

                Settle();
                var raw = new short[1000, 2];
                // Raw codes are read after the acquisition, checking the last scan of channel 0
                // and the first scan of channel 1 against Code.
                ai.ReadRawData(ref raw);
                Assert.Equal(Code(1.5), raw[999, 0]);
                Assert.Equal(Code(-0.5), raw[0, 1]);
            }
            finally
            {
                ao.Stop();
                Settle();
            }
        }

        [Fact]
        public void FiniteReadIntoPointerScalesThroughTheDriverAndNarrowRangeScales()
        {
            var ao = Levels(1.5, -0.5);
            try
            {
                var ai = Task(AIMode.Finite, -2, 2);
                // 1000 scans of two doubles take 16000 bytes. The test expects them interleaved by
                // scan, so flat[0] is channel 0's first sample and flat[1999] is channel 1's last.
                var ptr = Marshal.AllocHGlobal(1000 * 2 * sizeof(double));
                try
                {
                    ai.ReadData(ptr, 1000, 5000);
                    var flat = new double[2000];
                    Marshal.Copy(ptr, flat, 0, 2000);
                    // The tighter 0.1 mV window checks the scaling for the ±2 V range.
                    Assert.InRange(flat[0], 1.4999, 1.5001);
                    Assert.InRange(flat[1999], -0.5001, -0.4999);
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            finally
            {
                ao.Stop();
                Settle();
            }
        }

        [Fact]
        public void ContinuousReadsFollowTheAoLevel()
        {
            var ao = Levels(1, 0);
            var ai = Task(AIMode.Continuous);
            var buf = new double[100, 2];
            // A continuous task has to be started explicitly; reading before Start fails with
            // IncorrectCallOrder.
            Assert.Equal(JYDriverExceptionPublic.IncorrectCallOrder, Assert.Throws<JYDriverException>(() => ai.ReadData(ref buf, 1000)).ErrorCode);
            ai.Start();
            try
            {
                ai.ReadData(ref buf, 5000);
                AssertColumn(buf, 0, 1);
                // AO 0 is raised to 3 V during the acquisition. Over ten blocks of 100 scans, once
                // one sample passes 2.999 V, every later sample must stay at 3 V.
                ao.WriteSinglePoint(new[] { 3.0, 0 });
                bool changed = false;
                for (int n = 0; n < 10; n++)
                {
                    ai.ReadData(ref buf, 5000);
                    for (int i = 0; i < 100; i++)
                    {
                        if (changed)
                            Assert.InRange(buf[i, 0], 2.999, 3.001);
                        else
                            changed = buf[i, 0] > 2.999;
                    }
                }
                Assert.True(changed);
            }
            finally
            {
                ai.Stop();
                ao.Stop();
            }
            // A new continuous task that starts after Stop shows that the first one released the
            // card's analog input.
            var next = Task(AIMode.Continuous);
            next.Start();
            next.Stop();
        }

        static QUAROVIKAITask StartRecord(RecordMode mode, string path)
        {
            // Records one second at 1000 Hz into path; Start is called here, as for continuous
            // tasks.
            var ai = Task(AIMode.Record);
            ai.Record.FilePath = path;
            ai.Record.Mode = mode;
            ai.Record.Length = 1;
            ai.Start();
            return ai;
        }

        /// <summary>
        /// The expected raw code for the ±10 V range: 1.5 V gives 0.15 × 32768 = 4915.2, rounded to
        /// 4915, and -0.5 V gives -1638.
        /// </summary>
        static short Code(double volts)
        {
            return (short)Math.Round(volts / 10 * 32768);
        }

        [Fact]
        public void RecordWritesTheCodesToTheFile()
        {
            var ao = Levels(1.5, -0.5);
            var path = Path.GetTempFileName();
            try
            {
                var ai = StartRecord(RecordMode.Finite, path);
                var preview = new double[10, 2];
                // Preview data can be read in volts while the record runs.
                ai.GetRecordPreviewData(ref preview, 10, 5000);
                AssertColumn(preview, 0, 1.5);
                AssertColumn(preview, 1, -0.5);
                double length;
                bool done;
                // Polls every 50 ms, for up to 10 s, until the one-second record reports done.
                var until = DateTime.Now.AddSeconds(10);
                do
                {
                    Thread.Sleep(50);
                    ai.GetRecordStatus(out length, out done);
                } while (!done && DateTime.Now < until);
                Assert.True(done);
                Assert.True(length >= 1);
                ai.Stop();
                var bytes = File.ReadAllBytes(path);
                // The file holds raw 16-bit codes, two bytes per sample, interleaved by scan. It
                // has at least 1000 scans × 2 channels × 2 bytes = 4000 bytes, starting with
                // channel 0 and ending with channel 1.
                Assert.True(bytes.Length >= 1000 * 2 * 2);
                Assert.Equal(Code(1.5), BitConverter.ToInt16(bytes, 0));
                Assert.Equal(Code(-0.5), BitConverter.ToInt16(bytes, bytes.Length - 2));

                ai = StartRecord(RecordMode.Infinite, path);
                // An infinite record runs until Stop, here after about 1.3 s.
                Thread.Sleep(1300);
                ai.Stop();
                ai.GetRecordStatus(out length, out done);
                Assert.True(done);
                bytes = File.ReadAllBytes(path);
                Assert.True(bytes.Length >= 1000 * 2 * 2, bytes.Length.ToString());
                // The reported length must match the file at four bytes per scan. For example,
                // 5200 bytes are 1300 scans, which is 1.3 s at 1000 Hz, checked to three decimals.
                Assert.Equal(length, bytes.Length / 4 / ai.SampleRate, 3);
                Assert.Equal(Code(-0.5), BitConverter.ToInt16(bytes, bytes.Length - 2));

                // Stopped while more than what is left is buffered, at a rate adjusted to 2999.96 Hz:
                // the record is written up to its length and ends.
                ai = Task(AIMode.Record);
                ai.SampleRate = 3000;
                ai.Record.FilePath = path;
                ai.Record.Mode = RecordMode.Finite;
                ai.Record.Length = 0.36;
                ai.Start();
                do
                {
                    Thread.Sleep(1);
                    ai.GetRecordStatus(out length, out done);
                } while (length < 0.3 && DateTime.Now < until.AddSeconds(10));
                ai.Stop();
                ai.GetRecordStatus(out length, out done);
                Assert.True(done);
                Assert.True(length >= 0.36, length.ToString());
            }
            finally
            {
                ao.Stop();
                File.Delete(path);
            }
        }

        [Fact]
        public void TriggeredFiniteAcquisitionsReturnTheirSamples()
        {
            var ao = Levels(0.75, -0.25);
            try
            {
                var digital = Task(AIMode.Finite);
                digital.Trigger.Type = AITriggerType.Digital;
                var buf = new double[1000, 2];
                digital.ReadData(ref buf, 5000);
                AssertColumn(buf, 0, 0.75);
                Assert.True(digital.WaitUntilDone(5000));
                Settle();

                var analog = Task(AIMode.Finite);
                analog.Trigger.Type = AITriggerType.Analog;
                analog.Trigger.Analog.Source = AIAnalogTriggerSource.CH0;
                // AO 0 sits at 0.75 V, above the 0.5 V level, so the default AboveLevel condition
                // holds on CH0.
                analog.Trigger.Analog.Level = 0.5;
                analog.ReadData(ref buf, 5000);
                AssertColumn(buf, 1, -0.25);
                Assert.True(analog.WaitUntilDone(5000));
                Settle();

                var retriggered = Task(AIMode.Finite);
                retriggered.SamplesToAcquire = 300;
                retriggered.Trigger.Type = AITriggerType.Digital;
                // Three blocks of 300 scans are read, after which the test expects no samples left
                // and the task done.
                retriggered.Trigger.ReTriggerCount = 3;
                var block = new double[300, 2];
                for (int n = 0; n < 3; n++)
                {
                    retriggered.ReadData(ref block, 5000);
                    AssertColumn(block, 0, 0.75);
                }
                Assert.Equal(0, retriggered.AvailableSamples);
                Assert.True(retriggered.WaitUntilDone(5000));
                retriggered.Stop();
            }
            finally
            {
                ao.Stop();
            }
        }

        [Fact]
        public void StartAndAddChannelRules()
        {
            var first = Task(AIMode.Continuous);
            first.Start();
            try
            {
                var second = Task(AIMode.Continuous);
                // Both tasks use board 0, so the second Start is refused with CannotCall while the
                // first holds the card's analog input.
                Assert.Equal(JYDriverExceptionPublic.CannotCall, Assert.Throws<JYDriverException>(() => second.Start()).ErrorCode);
                // Channels cannot be added to a running task.
                Assert.Equal(JYDriverExceptionPublic.IncorrectCallOrder, Assert.Throws<JYDriverException>(() => first.AddChannel(2, -10, 10)).ErrorCode);
            }
            finally
            {
                first.Stop();
            }

            // A buffer length the caller sets is kept: under half a second is refused, and a
            // small one overflows when it is not read.
            var small = Task(AIMode.Continuous);
            // At 1000 Hz, half a second is 500 scans, so 400 fails. 600 is accepted, but one
            // second unread brings about 1000 scans and BufferOverflow.
            small.BufLenInSamples = 400;
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => small.Start()).ErrorCode);
            small.BufLenInSamples = 600;
            small.Start();
            try
            {
                Thread.Sleep(1000);
                var buf = new double[100, 2];
                Assert.Equal(JYDriverExceptionPublic.BufferOverflow, Assert.Throws<JYDriverException>(() => small.ReadData(ref buf, 1000)).ErrorCode);
            }
            finally
            {
                small.Stop();
            }

            var fast = Task(AIMode.Continuous);
            // The device's MaxSampleRateSingleChannel of 250000 is shared by the channels, and two
            // channels at 200000 Hz would need 400000.
            fast.SampleRate = 200000;
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => fast.Start()).ErrorCode);

            var ai = new QUAROVIKAITask(0);
            // Three settings are refused: a ±20 V range, channel 16 when the single-ended channels
            // are 0 to 15, and channel 8 as pseudodifferential when the differential channels are
            // 0 to 7.
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => ai.AddChannel(0, -20, 20)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => ai.AddChannel(16, -10, 10)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => ai.AddChannel(8, -10, 10, AITerminal.Pseudodifferential)).ErrorCode);
            ai.AddChannel(0, -10, 10, AITerminal.RSE);
            // After an RSE channel, an NRSE one is refused: the test expects one terminal
            // configuration per task.
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => ai.AddChannel(1, -10, 10, AITerminal.NRSE)).ErrorCode);
        }

        // A finite task is stopped by its worker thread just after WaitUntilDone returns; this
        // lets that stop release the card before the next task starts.
        static void Settle()
        {
            Thread.Sleep(200);
        }
    }
}
