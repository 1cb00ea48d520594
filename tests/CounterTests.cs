/*
 * Checks counter output and input on board 0 with one wired to the other. PwmOnCounter1 sets up
 * pulse generation on counter 1, Measure reads one measurement from counter 0, and AssertMeasured
 * compares period and pulse width against expected values. The tests also count the internal clock
 * up and down and count external pulses from counter 1. They check which settings, counter numbers
 * and call orders are refused, and that a running counter holds lines that other tasks need until
 * it stops.
 */
using System;
using System.Threading;
using QUAROVIK;
using Xunit;

namespace QUAROVIK.Tests
{
    public class CounterTests
    {
        /// <summary>
        /// Configures counter 1 for continuous PWM from duty cycle and frequency but does not start
        /// it.
        /// </summary>
        static QUAROVIKCOTask PwmOnCounter1(double dutyCycle, double frequency)
        {
            var co = new QUAROVIKCOTask(0, 1) { Mode = COMode.ContGatedPulseGenPWM };
            co.Pulse.DutyCycleFrequency.DutyCycle = dutyCycle;
            co.Pulse.DutyCycleFrequency.Frequency = frequency;
            return co;
        }

        static double Measure(MeasureType type)
        {
            // Counter 0 in measure mode returns one value of the chosen type per ReadMeasure,
            // without Start.
            var ci = new QUAROVIKCITask(0, 0) { Mode = CIMode.Measure };
            ci.Measure.Type = type;
            double value = 0;
            ci.ReadMeasure(ref value);
            return value;
        }

        /// <summary>
        /// Precision is the number of decimal places compared; it is 9 by default, and 6 where
        /// truncation to whole ticks shifts the value.
        /// </summary>
        static void AssertMeasured(double period, double width, int precision = 9)
        {
            Assert.Equal(period, Measure(MeasureType.SinglePeriodMSR), precision);
            Assert.Equal(width, Measure(MeasureType.SinglePulseWidthMSR), precision);
        }

        [Fact]
        public void PulseOutputMeasuresAsSet()
        {
            var co = PwmOnCounter1(0.25, 1000);
            // ApplyParam before Start is refused with CONotStart; below, it updates the running
            // counter.
            Assert.Equal(JYDriverExceptionPublic.CONotStart, Assert.Throws<JYDriverException>(() => co.ApplyParam()).ErrorCode);
            co.Start();
            try
            {
                // Starting the same task twice is refused as reserved. 1000 Hz at 25% gives a
                // period of 1 ms and a width of 0.25 ms.
                Assert.Equal(JYDriverExceptionPublic.HardwareResourceReserved, Assert.Throws<JYDriverException>(() => co.Start()).ErrorCode);
                AssertMeasured(0.001, 0.00025);

                co.Pulse.DutyCycleFrequency.Frequency = 2000;
                co.ApplyParam();
                // At 2000 Hz the period is 0.5 ms and the width 0.125 ms, leaving 0.5 - 0.125 =
                // 0.375 ms between the falling and next rising edge.
                AssertMeasured(0.0005, 0.000125);
                Assert.Equal(0.000375, Measure(MeasureType.EdgeSeparationMSR), 9);

                // High and low times give a period of 0.2 + 0.6 = 0.8 ms.
                co.Pulse.Type = COPulseType.HighLowTime;
                co.Pulse.Time.High = 0.0002;
                co.Pulse.Time.Low = 0.0006;
                co.ApplyParam();
                // Times are converted to whole ticks, truncated.
                AssertMeasured(0.0008, 0.0002, 6);

                // 8000 and 32000 ticks give a width of 0.1 ms and a period of 0.5 ms, which
                // matches an 80 MHz timebase: 8000 / 80000000 = 0.0001 s.
                co.Pulse.Type = COPulseType.HighLowTick;
                co.Pulse.Tick.High = 8000;
                co.Pulse.Tick.Low = 32000;
                co.ApplyParam();
                AssertMeasured(0.0005, 0.0001);
            }
            finally
            {
                co.Stop();
            }
        }

        [Fact]
        public void PulseParametersAreChecked()
        {
            // With an external clock source, Start is refused with ErrorParam both for the
            // duty-cycle-and-frequency form and for high and low times.
            var external = new QUAROVIKCOTask(0, 1) { Mode = COMode.ContGatedPulseGenPWM };
            external.Clock.Source = COClockSource.External;
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => external.Start()).ErrorCode);
            external.Pulse.Type = COPulseType.HighLowTime;
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => external.Start()).ErrorCode);

            // Duty cycles of 0 and 1 are both refused with ErrorParam.
            var co = PwmOnCounter1(0, 1000);
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => co.Start()).ErrorCode);
            co.Pulse.DutyCycleFrequency.DutyCycle = 1;
            Assert.Equal(JYDriverExceptionPublic.ErrorParam, Assert.Throws<JYDriverException>(() => co.Start()).ErrorCode);
            // A refused Start releases the lines it reserved, so the next Start goes through.
            co.Pulse.DutyCycleFrequency.DutyCycle = 0.5;
            co.Start();
            try
            {
                // A second PWM task on counter 1 cannot start while the first runs.
                Assert.Equal(JYDriverExceptionPublic.HardwareResourceReserved, Assert.Throws<JYDriverException>(() => PwmOnCounter1(0.5, 1000).Start()).ErrorCode);
            }
            finally
            {
                co.Stop();
            }
        }

        [Fact]
        public void CounterCountsTheClockUpOrDownAndTheWiredPulses()
        {
            var ci = new QUAROVIKCITask(0, 0);
            uint first = 0, second = 0;
            // Reading before Start is refused with CINotStart.
            Assert.Equal(JYDriverExceptionPublic.CINotStart, Assert.Throws<JYDriverException>(() => ci.ReadCounter(ref first)).ErrorCode);
            ci.Start();
            ci.ReadCounter(ref first);
            Thread.Sleep(10);
            ci.ReadCounter(ref second);
            ci.Stop();
            // At least 800000 counts over a sleep of at least 10 ms fits the 80 MHz timebase
            // implied by the tick settings above.
            Assert.True(second > first && second - first >= 800000, first + " " + second);

            var down = new QUAROVIKCITask(0, 0);
            down.Counter.Direction = CountDirection.Down;
            down.Counter.InitialCount = 4000000000;
            down.Start();
            down.ReadCounter(ref first);
            Thread.Sleep(10);
            down.ReadCounter(ref second);
            down.Stop();
            // Counting down from 4000000000, the second reading must be lower; the first may
            // already be below the start value.
            Assert.True(first <= 4000000000 && second < first, first + " " + second);

            var co = PwmOnCounter1(0.5, 1000);
            var pulses = new QUAROVIKCITask(0, 0);
            // Counter 0 counts edges from the 1000 Hz PWM on counter 1, so the count should be
            // about 1000 per elapsed second, within 20.
            pulses.Counter.ClockSource = CIClockSource.External;
            co.Start();
            pulses.Start();
            var started = DateTime.Now;
            Thread.Sleep(300);
            pulses.ReadCounter(ref first);
            var elapsed = (DateTime.Now - started).TotalSeconds;
            pulses.Stop();
            co.Stop();
            Assert.InRange(first, elapsed * 1000 - 20, elapsed * 1000 + 20);

            var din = new QUAROVIKDITask(0);
            din.AddChannel(new[] { 0 });
            var line = new bool[1];
            din.ReadSinglePoint(ref line);
        }

        [Fact]
        public void CounterRules()
        {
            // Counters 1 and 5 are refused for counter input with CountChanlIdError.
            Assert.Equal(JYDriverExceptionPublic.CountChanlIdError, Assert.Throws<JYDriverException>(() => new QUAROVIKCITask(0, 1)).ErrorCode);
            Assert.Equal(JYDriverExceptionPublic.CountChanlIdError, Assert.Throws<JYDriverException>(() => new QUAROVIKCITask(0, 5)).ErrorCode);

            var ci = new QUAROVIKCITask(0, 0);
            double value = 0;
            // ReadMeasure outside Measure mode gives CannotCallReadMeasure; in Measure mode with
            // an external clock it gives ExternalClockRateError.
            Assert.Equal(JYDriverExceptionPublic.CannotCallReadMeasure, Assert.Throws<JYDriverException>(() => ci.ReadMeasure(ref value)).ErrorCode);
            ci.Mode = CIMode.Measure;
            ci.Measure.ClockSource = CIClockSource.External;
            Assert.Equal(JYDriverExceptionPublic.ExternalClockRateError, Assert.Throws<JYDriverException>(() => ci.ReadMeasure(ref value)).ErrorCode);

            // A running pulse output on counter 0 blocks a counter input on counter 0 from
            // starting.
            var co = new QUAROVIKCOTask(0, 0) { Mode = COMode.ContGatedPulseGenPWM };
            co.Start();
            try
            {
                Assert.Equal(JYDriverExceptionPublic.HardwareResourceReserved, Assert.Throws<JYDriverException>(() => new QUAROVIKCITask(0, 0).Start()).ErrorCode);
            }
            finally
            {
                co.Stop();
            }
        }
    }
}
