/*
 * Exercises the analog output task of board 0 against the board's own analog input, assuming
 * output channel n can be read back on input channel n. Each test builds outputs with the Task
 * helper and drives them in single-point, finite, non-wrapping continuous or wrapping continuous
 * mode. It then checks the result with ReadLevels or with an input started by StartContinuousAI.
 * Ramp and Fill build the waveforms. Started outputs are stopped, often in finally blocks, because
 * StartAndChannelRules shows that a running task makes another task's Start fail with
 * HardwareResourceReserved.
 */
using System;
using System.Threading;
using QUAROVIK;
using Xunit;

namespace QUAROVIK.Tests
{
    public class AnalogOutputTests
    {
        /// <summary>
        /// Takes one immediate reading of input channels 0 and 1 over ±10 V, so index 0 holds the
        /// level of output 0 and index 1 that of output 1; a new input task is made on each call.
        /// </summary>
        static double[] ReadLevels()
        {
            var ai = new QUAROVIKAITask(0) { Mode = AIMode.Single };
            ai.AddChannel(new[] { 0, 1 }, -10, 10);
            var buf = new double[2];
            ai.ReadSinglePoint(ref buf);
            return buf;
        }

        /// <summary>
        /// Builds an output task on board 0 with the given mode and update rate over ±10 V, but
        /// does not start it, so callers can write data first or let Start refuse bad settings.
        /// </summary>
        static QUAROVIKAOTask Task(AOMode mode, double rate, params int[] channels)
        {
            var ao = new QUAROVIKAOTask(0) { Mode = mode, UpdateRate = rate };
            ao.AddChannel(channels, -10, 10);
            return ao;
        }

        /// <summary>
        /// Returns input channel 0 already running at 1000 samples per second; the caller must stop
        /// it.
        /// </summary>
        static QUAROVIKAITask StartContinuousAI()
        {
            var ai = new QUAROVIKAITask(0) { Mode = AIMode.Continuous, SampleRate = 1000 };
            ai.AddChannel(0, -10, 10);
            ai.Start();
            return ai;
        }

        [Fact]
        public void SinglePointSetsTheLevels()
        {
            // A single-point task writes at once without Start, one value per channel in channel
            // order.
            var ao = Task(AOMode.Single, 1000, 0, 1);
            try
            {
                ao.WriteSinglePoint(new[] { 2.5, -1.25 });
                var levels = ReadLevels();
                Assert.InRange(levels[0], 2.499, 2.501);
                Assert.InRange(levels[1], -1.251, -1.249);
                // This task has two channels, so a one-value write is refused with CannotCall; the
                // block write WriteData is refused in single-point mode with IncorrectModeChoose.
                Assert.Equal(JYDriverExceptionPublic.CannotCall, Assert.Throws<JYDriverException>(() => ao.WriteSinglePoint(1.0)).ErrorCode);
                Assert.Equal(JYDriverExceptionPublic.IncorrectModeChoose, Assert.Throws<JYDriverException>(() => ao.WriteData(new[] { 1.0, 1.0 })).ErrorCode);
            }
            finally
            {
                ao.Stop();
            }

            // The level on output 1 still reads back after Stop, so stopping a single-point task
            // leaves the output where it was.
            var one = Task(AOMode.Single, 1000, 1);
            one.WriteSinglePoint(-3.0);
            one.Stop();
            Assert.InRange(ReadLevels()[1], -3.001, -2.999);
        }

        [Fact]
        public void FiniteOutputPlaysTheRampAndHoldsItsLastValue()
        {
            // 1000 points from -5 V in 8 mV steps, ending at ramp[999] = -5 + 999 * 0.008 = 2.992
            // V.
            var ramp = Ramp(-5, 0.008);
            var ao = Task(AOMode.Finite, 20000, 0);
            // SamplesToUpdate equals the buffer length, so the run plays the whole ramp once; at
            // 20000 per second that takes 50 ms, well inside the 5000 ms wait.
            ao.SamplesToUpdate = ramp.Length;
            ao.WriteData(ramp);
            ao.Start();
            Assert.True(ao.WaitUntilDone(5000));
            // After a finite run the output holds its last sample.
            Assert.InRange(ReadLevels()[0], ramp[999] - 0.001, ramp[999] + 0.001);
            ao.Stop();

            var both = Task(AOMode.Finite, 20000, 0, 1);
            both.SamplesToUpdate = 600;
            // Two-channel data is one row per sample and one column per channel: channel 0 rises
            // from 1 V by 1 mV per row, while channel 1 stays at -2 V.
            var columns = new double[600, 2];
            for (int i = 0; i < 600; i++)
            {
                columns[i, 0] = 1 + i * 0.001;
                columns[i, 1] = -2;
            }
            both.WriteData(columns);
            both.Start();
            Assert.True(both.WaitUntilDone(5000));
            var levels = ReadLevels();
            // The last row gives 1 + 599 * 0.001 = 1.599 V.
            Assert.InRange(levels[0], 1.598, 1.601);
            Assert.InRange(levels[1], -2.001, -1.999);
            both.Stop();

            var raw = Task(AOMode.Finite, 20000, 1);
            raw.SamplesToUpdate = 512;
            var codes = new short[512];
            for (int i = 0; i < codes.Length; i++)
                codes[i] = (short)(i * 16);
            raw.WriteRawData(codes);
            raw.Start();
            Assert.True(raw.WaitUntilDone(5000));
            Assert.InRange(ReadLevels()[1], 511 * 16 * 10.0 / 32768 - 0.001, 511 * 16 * 10.0 / 32768 + 0.001);
            raw.Stop();
        }

        [Fact]
        public void ContinuousWithoutWrappingTakesWritesWhileItRuns()
        {
            var shortFirst = Task(AOMode.ContinuousNoWrapping, 100000, 0);
            shortFirst.WriteData(new double[20000]);
            // With only 20000 samples written before it, Start is refused with
            // IncorrectWriteUseBuff; the next task writes 30720 first.
            Assert.Equal(JYDriverExceptionPublic.IncorrectWriteUseBuff, Assert.Throws<JYDriverException>(() => shortFirst.Start()).ErrorCode);

            var ao = Task(AOMode.ContinuousNoWrapping, 100000, 0);
            var level = new double[10240];
            // Primes 30720 samples at 1 V, which last about 0.31 s at 100000 per second.
            ao.WriteData(Fill(new double[30720], 1.0));
            var ai = StartContinuousAI();
            ao.Start();
            try
            {
                // Eight more blocks of 10240 samples at 4 V are written while the task runs, each
                // write waiting up to 5000 ms for room.
                for (int n = 0; n < 8; n++)
                    ao.WriteData(Fill(level, 4.0), 5000);
                var buf = new double[600, 1];
                ai.ReadData(ref buf, 5000);
                // 600 input samples span 0.6 s. The last 1 V sample must come before the first 4 V
                // sample, so written blocks play after the priming data, in order.
                int lastOne = -1, firstFour = -1;
                for (int i = 0; i < 600; i++)
                {
                    if (Math.Abs(buf[i, 0] - 1) < 0.001)
                        lastOne = i;
                    else if (firstFour < 0 && Math.Abs(buf[i, 0] - 4) < 0.001)
                        firstFour = i;
                }
                Assert.True(lastOne >= 0 && firstFour > lastOne, lastOne + " " + firstFour);
            }
            finally
            {
                ai.Stop();
                ao.Stop();
            }
        }

        [Fact]
        public void ContinuousWrappingRepeatsThePeriod()
        {
            // 1000 points from -2 V in 4 mV steps, up to 1.996 V.
            var period = Ramp(-2, 0.004);
            var ao = Task(AOMode.ContinuousWrapping, 10000, 0);
            ao.WriteData(period);
            ao.Start();
            var ai = StartContinuousAI();
            try
            {
                // Once a wrapping task has started, writing to it again is refused with
                // IncorrectWriteCallOrder.
                Assert.Equal(JYDriverExceptionPublic.IncorrectWriteCallOrder, Assert.Throws<JYDriverException>(() => ao.WriteData(period)).ErrorCode);
                var buf = new double[300, 1];
                ai.ReadData(ref buf, 5000);
                double min = double.MaxValue, max = double.MinValue;
                // At 10000 updates per second the 1000-point period lasts 0.1 s, which is 100
                // input samples at 1000 per second. Each sample must therefore match the one 100
                // later, and the swing must exceed 3 V of the 3.996 V span.
                for (int i = 0; i < 200; i++)
                {
                    Assert.Equal(buf[i, 0], buf[i + 100, 0], 6);
                    min = Math.Min(min, buf[i, 0]);
                    max = Math.Max(max, buf[i, 0]);
                }
                Assert.True(max - min > 3, min + " " + max);
            }
            finally
            {
                ai.Stop();
                ao.Stop();
            }
        }

        [Fact]
        public void StartAndChannelRules()
        {
            var first = Task(AOMode.Single, 1000, 0);
            first.Start();
            try
            {
                // Channel 1 is refused while a task on channel 0 runs, so the reservation covers
                // more than the listed channel.
                var second = Task(AOMode.Single, 1000, 1);
                Assert.Equal(JYDriverExceptionPublic.HardwareResourceReserved, Assert.Throws<JYDriverException>(() => second.Start()).ErrorCode);
            }
            finally
            {
                first.Stop();
            }

            // An update rate of 200000 is refused at Start with ErrorParam, while the 100000 used
            // above is accepted.
            var fast = Task(AOMode.Finite, 200000, 0);
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => fast.Start()).ErrorCode);

            var ao = new QUAROVIKAOTask(0);
            // A range with the lower bound above the upper is refused with RangeError. Channel 2
            // is refused with AddChnIdError, and so is removing channel 1, which was never added.
            Assert.Equal(JYDriverExceptionPublic.RangeError, Assert.Throws<JYDriverException>(() => ao.AddChannel(0, 10, -10)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.AddChnIdError, Assert.Throws<JYDriverException>(() => ao.AddChannel(2, -10, 10)).ErrorCode);
            ao.AddChannel(0, -10, 10);
            Assert.Equal(JYDriverExceptionPublic.AddChnIdError, Assert.Throws<JYDriverException>(() => ao.RemoveChannel(1)).ErrorCode);
        }

        /// <summary>
        /// Returns 1000 points, start + i * step for i from 0 to 999.
        /// </summary>
        static double[] Ramp(double start, double step)
        {
            var ramp = new double[1000];
            for (int i = 0; i < ramp.Length; i++)
                ramp[i] = start + i * step;
            return ramp;
        }

        /// <summary>
        /// Sets every element and returns the same array, so a reused buffer such as level is
        /// overwritten in place.
        /// </summary>
        static double[] Fill(double[] buf, double value)
        {
            for (int i = 0; i < buf.Length; i++)
                buf[i] = value;
            return buf;
        }
    }
}
