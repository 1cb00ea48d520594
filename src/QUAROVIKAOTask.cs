/*
 * Drives analog output on a QUAROVIK board through USB61902Import calls, in single-point, finite,
 * and wrapping or non-wrapping continuous modes. Callers add channels, set rate, mode and trigger,
 * write data, then call Start. Data written before Start is held as short codes in a circular
 * local buffer. Start configures the hardware, sends the first block and launches a worker thread
 * that polls the driver every millisecond, either refilling double-buffer halves or detecting the
 * end. Writers and the worker share _localBuffer, TaskDone and _aoStarted. Worker errors are
 * stored and rethrown on the caller's next public call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace QUAROVIK
{
    /// <summary>
    /// 1902模拟量输出任务
    /// </summary>
    public sealed class QUAROVIKAOTask
    {
        /// <summary>
        /// Obtained once in the constructor and used for every driver call through its CardID. The
        /// finalizer sets it to null after stopping.
        /// </summary>
        private QUAROVIKDevice _devHandle;    //设备句柄

        /// <summary>
        /// AO 任务是否启动
        /// </summary>
        private bool _aoStarted;

        /// <summary>
        /// 本地缓冲区
        /// </summary>
        private CircularBufferEx<short> _localBuffer;

        /// <summary>
        /// 数据操作线程
        /// </summary>
        private Thread _thdWriteData;

        /// <summary>
        /// AO单多次输出任务是否完成
        /// </summary>
        private bool _taskDone;

        /// <summary>
        /// 等待任务结束事件
        /// </summary>
        private WaitEvent _waitUntilDoneEvent;

        /// <summary>
        /// 使用AO双buffer模式
        /// </summary>
        private bool _enableAODbfMode;

        /// <summary>
        /// AO Retrigger
        /// </summary>
        private bool _enableAORetrigger;

        /// <summary>
        /// 硬件循环标志
        /// </summary>
        private bool _enableHardwareWrapping;

        /// <summary>
        /// AO双缓冲区中一半buffer的大小
        /// </summary>
        private uint _AODoubleBuffSize;
        /// <summary>
        /// AO包内采样间隔
        /// </summary>
        private uint _AOScanInterval;
        /// <summary>
        /// 包间隔
        /// </summary>
        private uint _AOSampleInterval;

        /// <summary>
        /// Selects which double-buffer half WriteBuffer fills next: 0 or 1. Start resets it to 0,
        /// and WriteBuffer flips it after each successful transfer.
        /// </summary>
        private byte _aoWritebufIdx; //Buffer起始更新位置
        /// <summary>
        /// Holds the first block sent by UD_AO_ContWriteMultiChannels. ConfigContAO allocates it
        /// with _AODoubleBuffSize * Channels.Count shorts, channel-interleaved.
        /// </summary>
        private short[] _AOWriteBuffer; //AO写入Buffer 

        /// <summary>
        /// Running count of samples per channel handed to the driver. Start sets it to one
        /// half-buffer. The worker adds SamplesToUpdate at the end of a finite task, or each
        /// refill's length in continuous modes.
        /// </summary>
        private int _samplesWrittenPerChannel;//已经写入了的采样点数(每个通道)

        /// <summary>
        /// Start and WriteRawData reset it to false; WriteRawData reports a set flag as a
        /// buffer-underflow exception.
        /// </summary>
        private bool _isUnderflow;//是否发生缓冲区下溢
        /// <summary>
        /// Set only by the BufLenInSamples setter. While it is false, Start sizes the buffer itself
        /// from the update rate.
        /// </summary>
        private bool _bufferLenSetByUser;//BufferLen是否是由用户设置的
        /// <summary>
        /// Collects exceptions raised on the worker thread. Public methods call
        /// ReportThreadExceptions to rethrow them on the caller's thread, and Start clears them.
        /// </summary>
        private JYDriverThreadExceptionManager _threadException;//线程异常管理

        /// <summary>
        /// Marked by Start after the hardware starts and unmarked by Stop. WriteRawData locks it so
        /// a pre-start write, which replaces the buffer contents, cannot overlap the switch to
        /// running.
        /// </summary>
        private readonly StatusLock _startedLock = new StatusLock();//是否启动锁
        /// <summary>
        /// Serializes writers that wait for buffer space, so that one writer at a time checks for
        /// room and then enqueues.
        /// </summary>
        private readonly object _waitLock = new object();

        /// <summary>
        /// Minimum number of stored values, counted across all channels, that ContinuousNoWrapping
        /// needs before Start.
        /// </summary>
        private readonly uint _firstWriteSamples = 30720u;
        /// <summary>
        /// Lower bound on the per-channel double-buffer half in both continuous modes.
        /// </summary>
        private readonly uint _doublebufferSizeMin = 20480u;
        /// <summary>
        /// The rate the board can actually produce: board clock divided by a whole divider. Both
        /// UpdateRate and the constructor set it.
        /// </summary>
        private double _adjustedUpdateRate;
        /// <summary>
        /// Per-channel capacity of the local buffer. The total element count is this value times
        /// Channels.Count.
        /// </summary>
        private int _bufLenInSamples;

        /// <summary>
        /// Trigger
        /// </summary>
        public AOTrigger Trigger { get; set; } = new AOTrigger(AOTriggerType.Immediate, 0, 0u);

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="boardNum">板卡号</param>
        public QUAROVIKAOTask(int boardNum)
        {
            //打开QUAROVIK设备
            _devHandle = QUAROVIKDevice.GetInstance((ushort)boardNum);
            // GetInstance returning null is the only failure this constructor checks, so a bad
            // board number surfaces here and not at a later call.
            if (_devHandle == null)
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查板卡号和板卡连接。");

            // Set directly, without going through the UpdateRate setter, so no clock correction
            // happens here and _bufLenInSamples stays at the 0 set below.
            _adjustedUpdateRate = 1000;     //1000Hz
            Mode = AOMode.Finite;
            SamplesToUpdate = 1024;         //1024
            Channels = new List<AOChannel>();           //Channel
            ClockSource = AOClockSource.Internal;       //时钟源
            ClockEdge = AOClockEdge.Rising;             //上升沿
            Trigger.Type = AOTriggerType.Immediate;     //立即触发

            // Zero means no length has been chosen yet. Start replaces it unless the user set
            // BufLenInSamples.
            _bufLenInSamples = 0;
            _localBuffer = new CircularBufferEx<short>(); //本地缓存
            // The condition is read from _taskDone each time it is checked, so the TaskDone
            // setter's Set call releases WaitUntilDone callers.
            _waitUntilDoneEvent = new WaitEvent(() => _taskDone);
            // Holds the WaitEvent of each writer waiting for buffer space. ActivateWaitEvents
            // visits it under a lock.
            EventQueue = new Queue<WaitEvent>(8);
            _bufferLenSetByUser = false;
            _threadException = new JYDriverThreadExceptionManager();
        }

        /// <summary>
        /// Assigning true wakes WaitUntilDone. Assigning false marks the task as running in every
        /// mode except Single; Start relies on this when it resets the flag after a successful
        /// hardware start.
        /// </summary>
        private bool TaskDone
        {
            get { return _taskDone; }
            set
            {
                _taskDone = value;
                if (_taskDone)
                {
                    _waitUntilDoneEvent.Set();
                }
                else
                {
                    // Single mode sets _aoStarted itself in Start and never resets TaskDone, so
                    // this branch skips it.
                    if (Mode != AOMode.Single)
                    {
                        _aoStarted = true;
                    }
                }
            }
        }

        /// <summary>
        /// Accessed by writers through WaitEvent.EnqueueWait and by the worker and Stop through
        /// ActivateWaitEvents, which locks the queue itself.
        /// </summary>
        private Queue<WaitEvent> EventQueue { get; }

        /// <summary>
        /// 通道信息集合
        /// </summary>
        public List<AOChannel> Channels { get; }

        /// <summary>
        /// AO工作模式
        /// </summary>
        public AOMode Mode { get; set; }

        /// <summary>
        /// N个AO同步输出的更新率, Range：(2/N, 100*1024) Hz or points/s
        /// </summary>
        /// <remarks>说明：设定更新率会根据板卡时钟自动校正为最近的可调整频率值</remarks>
        public double UpdateRate
        {
            // Returns the corrected rate, which can differ from the value assigned.
            get { return _adjustedUpdateRate; }
            set
            {
                // Rounds the clock divider to a whole number. For a 1,000,000 Hz clock and 3000
                // requested, 1e6/3000 = 333.33 rounds to 333, so the rate becomes 1e6/333 ≈ 3003.0
                // Hz.
                _adjustedUpdateRate = _devHandle.BoardClkRate / Math.Round(_devHandle.BoardClkRate / value); //按板卡时钟分频校正
                // Sizes the buffer for ten seconds at the requested rate, not the corrected one.
                // This does not mark the length as user-set, so Start can still overwrite it.
                _bufLenInSamples = (int)(value * 10);   //10s
            }
        }

        /// <summary>
        /// 有限采样模式下每通道更新的采样点数, 小于或等于0时，则一直连续采集； 取值范围(1-512*1024)
        /// </summary>
        public int SamplesToUpdate { get; set; }

        /// <summary>
        /// 采样点缓冲区的采样点数,范围：最小30720 ，最大 512 M
        /// </summary>
        public int BufLenInSamples
        {
           // Per-channel capacity; the product with Channels.Count is the element capacity of
           // _localBuffer.
           get { return _bufLenInSamples; }
           set
            {
                // Once set, Start keeps this length and rejects values under 30720. In the other
                // branches Start recomputes the length.
                _bufferLenSetByUser = true;
                Interlocked.Exchange(ref _bufLenInSamples, value);
            }
        }

        /// <summary>
        /// 缓冲区空余容量：样点数
        /// </summary>
        public int AvaliableLenInSamples => _bufLenInSamples - (_localBuffer.NumOfElement / Channels.Count);

        /// <summary>
        /// 环绕间隔  范围：0 - 13 S
        /// </summary>
        public double WrappingInterval { get; set; }

        /// <summary>
        /// 更新率时钟源
        /// </summary>
        public AOClockSource ClockSource { get; set; }

        /// <summary>
        /// 边沿极性
        /// </summary>
        public AOClockEdge ClockEdge { get; set; }

        /// <summary>
        /// 添加AO通道,设备返回的数据 范围： -32768~32767
        /// </summary>
        /// <param name="chnId">添加通道编号， -1 表示添加所有通道(0-7 / 0-15)</param>
        /// <param name="rangeLow">通道范围最小值 -10.0</param>
        /// <param name="rangeHigh">通道范围最大值 10.0</param>
        public void AddChannel(int chnId, double rangeLow, double rangeHigh)
        {
            // Channels cannot change while the task is running, because the local buffer and
            // driver arrays are sized by the channel count at Start.
            if (_aoStarted)
                throw new JYDriverException(JYDriverExceptionPublic.AOIncorrectCallOrder, "AOTask启动，不用再添加通道。");

            //幅值范围检查
            if (GetVendorRange(rangeLow, rangeHigh) < 0)
            {
                // GetVendorRange accepts rangeLow < rangeHigh within -10..10. For example, -5..5
                // passes, while 5..5 and -12..0 fail.
                JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
                throw new JYDriverException(JYDriverExceptionPublic.RangeError, "添加通道时输入幅值范围不正确,范围最大值和最小值应大于0且最小值应小于最大值。");
            }

            // -1 replaces the whole list with channels 0..AOChannelCount-1, each with the given
            // range.
            if (chnId == -1)//添加所有通道
            {
                // Cleared first so that channels added earlier are not duplicated.
                Channels.Clear();
                int chnCnt = _devHandle.AOChannelCount;
                for (var i = 0; i < chnCnt; i++)
                {
                    var param = new AOChannel(i, rangeLow, rangeHigh);
                    Channels.Add(param);
                }
            }
            else
            {
                // A single id is appended after any existing channels, and a repeated id is added
                // again. The column order of written data follows this list order.
                if (chnId < 0 || chnId >= _devHandle.AOChannelCount)
                {
                    throw new JYDriverException(JYDriverExceptionPublic.AddChnIdError, "新添加的通道号小于0或者通道号超出索引范围,输入通道号应为大于0，且在伪差分模式时为（0-7），单端模式是（0-15）。");
                }
                var param = new AOChannel(chnId, rangeLow, rangeHigh);
                Channels.Add(param);
            }
        }

        /// <summary>
        /// 添加AO通道,设备返回的数据 范围： -32768~32767
        /// </summary>
        /// <param name="chnsId">添加通道编号</param>
        /// <param name="rangeLow">通道范围最小值 -10.0</param>
        /// <param name="rangeHigh">通道范围最大值 10.0</param>
        public void AddChannel(int[] chnsId, double rangeLow, double rangeHigh)
        {
            // This overload checks every id before adding any, so one bad id leaves Channels
            // unchanged.
            if (_aoStarted)
                throw new JYDriverException(JYDriverExceptionPublic.AOIsStart, " AOTask启动，不用添加通道。");

            //幅值范围检查
            if (GetVendorRange(rangeLow, rangeHigh) < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
                throw new JYDriverException(JYDriverExceptionPublic.RangeError, "添加通道时输入幅值范围不正确,范围最大值和最小值应大于0且最小值应小于最大值。");
            }

            //通道号检查
            if (chnsId.Max() >= _devHandle.AOChannelCount || chnsId.Min() < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "Add Channels Error.");
                throw new JYDriverException(JYDriverExceptionPublic.AddChnIdError,
                    "新添加的通道号小于0或者通道号超出索引范围, 输入通道号应为大于0，且在伪差分模式时为（0 - 7），单端模式是（0 - 15）。");
            }

            //添加多个通道
            foreach (var chnId in chnsId)
            {
                var param = new AOChannel(chnId, rangeLow, rangeHigh);
                Channels.Add(param);
            }
        }

        /// <summary>
        /// 移除AO通道
        /// </summary>
        /// <param name="chnId">选择移除的通道编号， 范围：-1 - 15 ;-1 表示选择移除所有通道</param>
        public void RemoveChannel(int chnId)
        {
            // Same running-state rule as AddChannel: the channel count must stay fixed while the
            // task runs.
            if (_aoStarted)
                throw new JYDriverException(JYDriverExceptionPublic.AOIsStart, " AOTask启动，不用再删除通道。");

            // -1 clears everything and always succeeds, even when the list is already empty.
            if (-1 == chnId)
            {
                JYLog.Print(JYLogLevel.DEBUG, "Clear All AO Channels!");
                Channels.Clear();
                return;
            }

            // Only the first entry with a matching ChannelID is removed; a duplicate added twice
            // needs two calls.
            int index = Channels.FindIndex(t => t.ChannelID == chnId);
            if (index >= 0)
            {
                Channels.RemoveAt(index);
                return;
            }
            else
            {
                // An id that is not in the list throws, even when it is a valid hardware channel
                // number.
                throw new JYDriverException(JYDriverExceptionPublic.AddChnIdError, "删除通道时通道编号应大于0，且在伪差分模式时为（0 - 7），单端模式是（0 - 15）。");
            }
        }

        /// <summary>
        /// 写缓冲 (-10V - 10V)
        /// </summary>
        /// <param name="buf">输入的内存指针</param>
        /// <param name="samplesToWrite">每通道样本数</param>
        /// <param name="timeout">超时时间</param>
        public unsafe void WriteData(IntPtr buf, int samplesToWrite, int timeout = -1)
        {
            // Rethrows any worker-thread error before new data is accepted.
            _threadException.ReportThreadExceptions();
            // Two bytes per short, for samplesToWrite rows of Channels.Count values. It is freed
            // in the finally block even if WriteRawData throws.
            IntPtr tempBuffHandle = Marshal.AllocHGlobal(samplesToWrite * Channels.Count * 2);

            try
            {
                // The source is read as doubles interleaved by sample: value (sample ii, channel
                // i) sits at index ii * Count + i. The output uses the same layout as shorts.
                for (var i = 0; i < Channels.Count; i++)
                {
                    // Voltage to code: ((v + 10) / 20) * 65535, truncated to uint and masked, then
                    // XOR 32768 flips the top bit. For example, -10 V gives 0 then 32768, which is
                    // -32768; 0 V gives 32767 then 65535, which is -1; and 10 V gives 65535 then
                    // 32767.
                    for (var ii = 0; ii < samplesToWrite; ii++)
                    {
                        //-10~10V ==> -32768 ~ 32767
                        ((short*)tempBuffHandle + i)[ii * Channels.Count] = (short)(((uint)(((((double*)buf + i + (ii * Channels.Count))[0] + 10) / 20) * 65535) & 65535) ^ 32768);

                    }
                }
                // The pointer overload of WriteRawData applies the same mode, start-state and
                // space checks as the array overloads.
                WriteRawData(tempBuffHandle, samplesToWrite, timeout);
            }
            finally
            {
                Marshal.FreeHGlobal(tempBuffHandle);
            }
        }

        /// <summary>
        /// 写缓冲 (-10V - 10V)
        /// </summary>
        /// <param name="buf">输入的缓存数组</param>
        /// <param name="timeout">超时时间</param>
        /// <remarks>数组列为通道号，行为每通道的样点数</remarks>
        public void WriteData(double[,] buf, int timeout = -1)
        {
            _threadException.ReportThreadExceptions();
            // Rows are samples and columns are channels, the layout WriteRawData(short[,])
            // expects. Each element uses the same voltage-to-code conversion as the pointer
            // overload.
            short[,] tempBuffHandle = new short[buf.GetLength(0), buf.GetLength(1)];
            for (var i = 0; i < buf.GetLength(0); i++)
            {
                for (var ii = 0; ii < buf.GetLength(1); ii++)
                {
                    //-10~10V ==> -32768 ~ 32767
                    tempBuffHandle[i, ii] = (short)(((uint)((((buf[i, ii]) + 10) / 20) * 65535) & 65535) ^ 32768);
                }
            }
            WriteRawData(tempBuffHandle, timeout);
            tempBuffHandle = null;
            GC.Collect();
        }

        /// <summary>
        /// 写缓冲 (-10V - 10V)
        /// </summary>
        /// <param name="buf">输入的数组</param>
        /// <param name="timeout">超时时间</param>
        /// <remarks>数组列为通道号，行为每通道的样点数</remarks>
        public void WriteData(double[] buf, int timeout = -1)
        {
            _threadException.ReportThreadExceptions();
            // Checked here because the row count below divides by Channels.Count.
            if (Channels.Count == 0)
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "没有添加通道。");

            // The flat array is sample-interleaved: index i * Count + ii is sample i of channel
            // ii. Integer division drops a trailing partial sample.
            short[,] tempBuffHandle = new short[buf.Length / Channels.Count, Channels.Count];
            for (int i = 0; i < buf.Length / Channels.Count; i++)
            {
                for (int ii = 0; ii < Channels.Count; ii++)
                {
                    //-10~10V ==> -32768 ~ 32767
                    tempBuffHandle[i, ii] = (short) (((uint) (((buf[i*Channels.Count + ii] + 10)/20)*65535) & 65535)  ^ 32768);
                }
            }
            WriteRawData(tempBuffHandle, timeout);
            tempBuffHandle = null;
            GC.Collect();
        }

        /// <summary>
        /// 写原始数据
        /// </summary>
        /// <param name="buf">非托管内存指针</param>
        /// <param name="samplesToWrite">每通道写入的采样点数</param>
        /// <param name="timeout">超时时间</param>
        public void WriteRawData(IntPtr buf, int samplesToWrite, int timeout = -1)
        {
            // Single mode outputs through WriteSinglePoint; buffered writes are refused.
            if (Mode == AOMode.Single)
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectModeChoose, "输出模式为单点时不需要写入原始数据");

            // After a task has finished, a write is accepted only if the buffer still has room for
            // a full SamplesToUpdate per channel.
            if (_taskDone && AvaliableLenInSamples < SamplesToUpdate)
            {
                throw new JYDriverException(JYDriverExceptionPublic.AOIncorrectCallOrder, "先判断AO任务是否完成而且本地缓冲区每通道可容纳的样点数大于每通道采样点数时，再写入原始数据。");
            }

            if (Mode == AOMode.Finite && SamplesToUpdate <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorSampleToUpdate, "AO有限点模式下，写入原始数据每通道更新率要大于0。");
            }

            // Checked again so that a worker failure is reported before the caller blocks on
            // buffer space.
            _threadException.ReportThreadExceptions();

            //没有启动AO时的数据塞入操作
            var wroteSamplesPerChannel = 0;
            // Holding this lock keeps Start's Mark call from interleaving with the pre-start path
            // below.
            lock (_startedLock)//避免数据覆盖
            {
                if ((Mode == AOMode.ContinuousWrapping && _startedLock.Marked))//环绕模式下AO启动之后,不允许再往缓冲区写入数据
                {
                    throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "使能Wrapping，且任务已启动，此时不允许写入");
                }
                else
                {

                    // Before Start, each write replaces the buffered data instead of appending to
                    // it: Clear, then Enqueue. The buffer grows to _bufLenInSamples *
                    // Channels.Count when it is smaller.
                    if (_startedLock.Marked == false && _aoStarted == false)//若AO未启动，则将用户输入的数据先缓冲起来
                    {
                        if (_localBuffer.BufferSize < _bufLenInSamples * Channels.Count)
                        {
                            _localBuffer.Dispose();
                            _localBuffer = new CircularBufferEx<short>(_bufLenInSamples * Channels.Count);
                        }
                        _localBuffer.Clear();
                        _localBuffer.Enqueue(buf, 0, samplesToWrite * Channels.Count);
                        wroteSamplesPerChannel = samplesToWrite; //AO未启动所以任务没有完成
                        JYLog.Print("First Write {0} Samples...", wroteSamplesPerChannel);
                        return;
                    }
                }
            }

            // Running path: wait until TaskDone or the buffer has room for samplesToWrite per
            // channel. The worker and Stop call ActivateWaitEvents, which signals the event.
            _threadException.ReportThreadExceptions();
            var isTimeout = false;
            lock (_waitLock)
            {
                // The lambda is re-evaluated by ActivateWaitEvents on the worker thread.
                var wEvent = new WaitEvent(() => { return TaskDone || AvaliableLenInSamples >= samplesToWrite; });
                if (wEvent.EnqueueWait(EventQueue, timeout) == false)
                {     //等在空闲队列中
                    isTimeout = true;
                }
                // Checked again after the wait, because EnqueueWait can return on timeout or when
                // the task ends. The data is enqueued only when there is room and the task is
                // still running.
                if (AvaliableLenInSamples >= samplesToWrite && TaskDone == false)
                {
                    wroteSamplesPerChannel = samplesToWrite;
                    _localBuffer.Enqueue(buf, 0, samplesToWrite * Channels.Count);
                    JYLog.Print("{0}个通道，写入{1}个点到本地缓冲！", Channels.Count, samplesToWrite);
                }
                else
                {
                    JYLog.Print("写入失败，TaskDone={0}, isTimeout={1}", TaskDone, isTimeout);
                    // A finished task is reported as a call-order error. Otherwise the wait
                    // expired without room and the error is a timeout.
                    if (TaskDone)
                    {
                        throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "Task has been done.");
                    }
                    else
                    {
                        throw new JYDriverException(JYDriverExceptionPublic.TimeOut, "Timeout.");
                    }
                }
            }

            // The underflow flag is reported once and reset.
            if (_isUnderflow)
            {
                _isUnderflow = false;
                JYLog.Print(JYLogLevel.ERROR, "Buffer UnderFlow! ");
                throw new JYDriverException(JYDriverExceptionPublic.BufferDownflow, "缓冲区下溢出, 本地缓冲区中的数据不足。");
            }
        }

        /// <summary>
        /// 写原始数据
        /// </summary>
        /// <param name="buf">数据2维数组</param>
        /// <param name="timeout">超时时间</param>
        /// <remarks>每 NumChannels 为一组</remarks>
        public void WriteRawData(short[,] buf, int timeout = -1)
        {
            if (Mode == AOMode.Single)
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectModeChoose, "输出模式为单点时不需要写入原始数据");

            // Same preconditions as the pointer overload: the mode is not Single, a finished task
            // still has room, and finite mode has a positive SamplesToUpdate.
            if (_taskDone && AvaliableLenInSamples < SamplesToUpdate)
            {
                throw new JYDriverException(JYDriverExceptionPublic.AOIncorrectCallOrder, "先判断AO任务是否完成而且本地缓冲区每通道可容纳的样点数大于每通道采样点数时，再写入原始数据。");
            }

            if (Mode == AOMode.Finite && SamplesToUpdate <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorSampleToUpdate, "AO有限点模式下，写入原始数据每通道更新率要大于0。");
            }

            // Needs at least one column per channel. In finite mode it also needs at least
            // SamplesToUpdate rows.
            if (buf.GetLength(1) < Channels.Count ||
                (Mode == AOMode.Finite && (buf.GetLength(0) < SamplesToUpdate)))
            {
                throw new JYDriverException(JYDriverExceptionPublic.AOUserBufferError,
                    "用户缓冲区报错，原始数据写入缓存的列数应与通道数一致或者在有限点模式下每通道写入的样点数应与每通道更新点数一致。");
            }

            short[,] adjustBuf = null;

            _threadException.ReportThreadExceptions();
            // Each mode shapes the data into adjustBuf, then jumps to the shared Single case,
            // which buffers it. Single mode is rejected at the top, so that case is reached only
            // through goto.
            switch (Mode)
            {
                case AOMode.Finite:
                    {
                        // Pads the row count up to a multiple of AODBFBlockSize by repeating the
                        // last row. With 1000 rows and a block of 256, the buffer has 1024 rows,
                        // and rows 1000–1023 copy row 999, so the output holds its final value.
                        var samplesToWrite = buf.GetLength(0);
                        var blockSize = GetNearestOfMBlocksize((uint)samplesToWrite, _devHandle.AODBFBlockSize);
                        adjustBuf = new short[blockSize, buf.GetLength(1)];
                        for (var i = 0; i < samplesToWrite; i++)
                        {
                            for (var j = 0; j < buf.GetLength(1); j++)
                                adjustBuf[i, j] = buf[i, j];
                        }
                        for (var i = samplesToWrite; i < blockSize; i++)
                        {
                            for (var j = 0; j < buf.GetLength(1); j++)
                                adjustBuf[i, j] = buf[samplesToWrite - 1, j];
                        }
                    }
                    goto case AOMode.Single;
                case AOMode.ContinuousNoWrapping:
                    {
                        adjustBuf = buf;
                    }
                    goto case AOMode.Single;
                case AOMode.ContinuousWrapping:
                    {
                        // Repeats the whole waveform until the total row count is a multiple of
                        // AODBFBlockSize and at least 20480 rows. With 3000 rows and a block of
                        // 256, 3000 = 8 × 375, so 32 copies give 96000 rows, which is 375 blocks.
                        var wrappingTimes = 1;
                        var samplesToWrite = buf.GetLength(0);
                        while (samplesToWrite % _devHandle.AODBFBlockSize != 0 || samplesToWrite < _doublebufferSizeMin)
                        {
                            ++wrappingTimes;
                            samplesToWrite += buf.GetLength(0);
                        }
                        // One copy already meets both conditions, so the caller's array is used as
                        // is.
                        if (wrappingTimes > 1)
                        {
                            adjustBuf = new short[buf.GetLength(0) * wrappingTimes, buf.GetLength(1)];
                            for (var n = 0; n < wrappingTimes; n++)
                            {
                                for (var i = 0; i < buf.GetLength(0); i++)
                                {
                                    for (var j = 0; j < buf.GetLength(1); j++)
                                        adjustBuf[n * buf.GetLength(0) + i, j] = buf[i, j];
                                }
                            }
                        }
                        else
                            adjustBuf = buf;
                    }
                    goto case AOMode.Single;
                case AOMode.Single:
                    {
                        //用户缓冲区长度大于本地缓冲的长度，则设置本地缓冲的长度为用户缓冲的长度
                        if (adjustBuf != null && adjustBuf.GetLength(0) > _bufLenInSamples)
                        {
                            _bufLenInSamples = adjustBuf.GetLength(0);
                        }


                        //没有启动AO时的数据塞入操作
                        var wroteSamplesPerChannel = 0;
                        lock (_startedLock)//避免数据覆盖
                        {
                            if ((Mode == AOMode.ContinuousWrapping && _startedLock.Marked))//环绕模式下AO启动之后,不允许再往缓冲区写入数据
                            {
                                throw new JYDriverException(JYDriverExceptionPublic.IncorrectWriteCallOrder, "AO连续环绕模式下任务已启动，此时不允许写入。");
                            }
                            else
                            {
                                // Same replace-before-Start rule as the pointer overload: the
                                // shaped data becomes the only buffered data.
                                if (_startedLock.Marked == false && _aoStarted == false)//若AO未启动，则将用户输入的数据先缓冲起来
                                {
                                    if (_localBuffer.BufferSize < _bufLenInSamples * Channels.Count)
                                    {
                                        _localBuffer.Dispose();
                                        _localBuffer = new CircularBufferEx<short>(_bufLenInSamples * Channels.Count);
                                    }
                                    _localBuffer.Clear();
                                    _localBuffer.Enqueue(adjustBuf);
                                    if (adjustBuf != null)
                                        wroteSamplesPerChannel = adjustBuf.Length / Channels.Count; //AO未启动所以任务没有完成
                                    JYLog.Print(JYLogLevel.DEBUG, "First Write {0} Samples...", wroteSamplesPerChannel);
                                    // Leaves the switch; no wait or underflow check is needed
                                    // before Start.
                                    break;
                                }
                            }
                        }

                        _threadException.ReportThreadExceptions();
                        var isTimeout = false;
                        lock (_waitLock)
                        {
                            // The condition counts rows per channel as adjustBuf.Length /
                            // Channels.Count, which is the same measure AvaliableLenInSamples
                            // uses.
                            var wEvent =
                                new WaitEvent(
                                    () => adjustBuf != null && (TaskDone || AvaliableLenInSamples >= adjustBuf.Length / Channels.Count));
                            if (wEvent.EnqueueWait(EventQueue, timeout) == false)//等在空闲队列中
                            {
                                isTimeout = true;
                            }
                            // Read once so that the room check and the log use the same value
                            // while the worker keeps draining the buffer.
                            var avaliableLenInSamples = AvaliableLenInSamples;
                            if (adjustBuf != null)
                                if (avaliableLenInSamples < adjustBuf.Length / Channels.Count || TaskDone)
                                {
                                    JYLog.Print(JYLogLevel.ERROR, "写入失败，TaskDone={0}, isTimeout={1}", TaskDone, isTimeout);
                                    if (TaskDone)
                                    {
                                        throw new JYDriverException(JYDriverExceptionPublic.AOIncorrectCallOrder, "AOTask已经结束，不需要原始数据。");
                                    }
                                    throw new JYDriverException(JYDriverExceptionPublic.TimeOut, "写入原始数据时缓冲区在超时时间内空间不够（超时）。");
                                }
                            // Enqueued under _waitLock, so two writers cannot both pass the room
                            // check and then overfill the buffer.
                            if (adjustBuf != null)
                            {
                                _localBuffer.Enqueue(adjustBuf);
                                JYLog.Print(JYLogLevel.DEBUG, "{0}个通道，写入{1}个点到本地缓冲！", Channels.Count, adjustBuf.Length / Channels.Count);
                            }
                        }

                        if (_isUnderflow)
                        {
                            _isUnderflow = false;
                            JYLog.Print(JYLogLevel.ERROR, "Buffer UnderFlow! ");
                            throw new JYDriverException(JYDriverExceptionPublic.BufferDownflow, "缓冲区下溢出, 本地缓冲区中的数据不足。");
                        }
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// 写原始数据
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="timeout"></param>
        public void WriteRawData(short[] buf, int timeout = -1)
        {
            _threadException.ReportThreadExceptions();
            // One row per sample and one column per channel. buf.Length / Channels.Count rows are
            // allocated, so buf is read sample-interleaved: row i holds buf[i * Count .. i * Count
            // + Count - 1].
            short[,] rawBuf = new short[buf.Length/Channels.Count, Channels.Count];

            // Copies raw bytes, two per short. buf.Length has to be a multiple of Channels.Count
            // for the copy to fit rawBuf.
            Buffer.BlockCopy(buf, 0, rawBuf, 0, buf.Length*2);
            WriteRawData(rawBuf, timeout);
        }

        /// <summary>
        /// 写单个点, AO工作模式为Single时使用
        /// </summary>
        /// <param name="buf">输出的数组，要求和添加的通道数相等</param>
        public void WriteSinglePoint(double[] buf)
        {
            // Monitor locks are reentrant, so the scalar overload can hold this lock and still
            // call this method.
            lock (this)
            {
                if (Mode == AOMode.Single)
                {
                    // Start returns at once after the first call, because _aoStarted is set; that
                    // first call runs AOConfig and reserves the hardware.
                    Start();
                    // buf is indexed by position in Channels, so it needs at least Channels.Count
                    // values. Values are volts passed straight to the driver, with no code
                    // conversion.
                    for (var i = 0; i < Channels.Count; i++)
                    {
                        //写通道数据，返回值非0时表示写入失败
                        int err = USB61902Import.UD_AO_VWriteChannel(_devHandle.CardID, (ushort)Channels[i].ChannelID,
                            buf[i]);
                        if (err != 0)
                        {
                            // A failed channel stops the task and releases the reservation before
                            // throwing. Channels written before the failure keep their new values.
                            Stop();
                            JYLog.Print(JYLogLevel.ERROR, "Write Single AO Failed! Code={0}", err);
                            throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "内部错误。");
                        }
                    }
                }
                else
                {
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "其他模式不用写单点。");
                }
            }
        }

        /// <summary>
        /// 写单个点, AO工作模式为Single时使用
        /// </summary>
        /// <param name="buf">输出的数据 -10 - 10 </param>
        public void WriteSinglePoint(double buf)
        {
            lock (this)
            {
                // Only valid with exactly one channel; any other count, or a mode other than
                // Single, throws.
                if (Mode == AOMode.Single && Channels.Count == 1)
                {
                    WriteSinglePoint(new[] { buf });
                }
                else
                {
                    JYLog.Print("Write single AO failed for channel count > 1");
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "除单点模式之外其他模式不用写单点。");
                }
            }
        }

        /// <summary>
        /// 等待AO任务完成
        /// </summary>
        /// <param name="timeout">等待超时时间， -1 表示一直等待</param>
        public bool WaitUntilDone(int timeout = -1)
        {
            _threadException.ReportThreadExceptions();
            // Returns true at once if the task has already ended, including after Stop, which sets
            // _taskDone without signalling the event.
            if (_taskDone == false)
            {
                var bRet = _waitUntilDoneEvent.Wait(timeout);
                // Checked after the wait so that a worker failure that ended the task is thrown
                // instead of returning normally.
                _threadException.ReportThreadExceptions();
                return bRet;
            }
            return true;
        }

        /// <summary>
        /// 启动AO任务
        /// </summary>
        public void Start()
        {
            // Repeated Start calls are ignored while running. WriteSinglePoint depends on this,
            // because it calls Start on every point.
            if (_aoStarted)
            {
                JYLog.Print(JYLogLevel.DEBUG, "AO已经启动，忽略Start的调用");
                return;
            }

            //清除所有线程异常
            _threadException.ClearThreadExceptions();

            // AOReserved is set on a successful start and cleared by Stop, so a second task on the
            // same board is refused here.
            if (_devHandle.AOReserved)
            {
                throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "硬件资源被占用。");
            }
            _isUnderflow = false;

            //如果连续环绕模式下，且用户指定缓冲区大小，数据长度，满足下限要求，则不用重新计算缓冲区大小
            if ((Mode == AOMode.ContinuousWrapping && (_localBuffer.NumOfElement / Channels.Count) % _devHandle.AODBFBlockSize == 0))
            {
                _bufLenInSamples = _localBuffer.NumOfElement / Channels.Count;
            }
            //计算缓冲区大小，更新率 * 10
            else if (_bufferLenSetByUser == false)
            {
                // Ten seconds at the corrected rate, with a floor of 102400. At 1000 Hz this gives
                // max(10000, 102400) = 102400; at 50000 Hz it gives 500000.
                _bufLenInSamples = (int)Math.Max(UpdateRate * 10, 102400);
            }
            else if (_bufferLenSetByUser && _bufLenInSamples < 30720)//用户指定的缓冲区长度小于最小要求
            {
                JYLog.Print(JYLogLevel.ERROR, "采样点缓冲区设置不能低于30720");
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "采样点缓冲区设置不能低于30720");
            }

            // Validates the rate and sends trigger, delay and wrap settings to the driver. Single
            // mode needs only this step.
            AOConfig();

            if (Mode == AOMode.Single)
            {
                _aoStarted = true;
                _devHandle.AOReserved = true;
                return;
            }

            _samplesWrittenPerChannel = 0;
            // Sets _AODoubleBuffSize, double-buffer mode and _AOWriteBuffer from the mode and the
            // data buffered so far.
            ConfigContAO();

            //如果本地缓冲区不够AO块，则下溢出,无限点首次写入的点数需要大于30k
            if (_localBuffer.NumOfElement < _firstWriteSamples && (Mode == AOMode.ContinuousNoWrapping))
            {
                JYLog.Print("NoWrapping 模式下第一次写入的点数小于30K");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectWriteUseBuff, "ContinuousNoWrapping模式，首次写入的点数应大于30*1024点！");
            }

            // At least one half-buffer per channel must be buffered. A finite task without
            // double-buffering can start with less if rounding its per-channel count up to
            // AONDBFBlockSize reaches _AODoubleBuffSize.
            if (_localBuffer.NumOfElement < (_AODoubleBuffSize * Channels.Count))
            {
                if ((Mode == AOMode.Finite && _enableAODbfMode == false && (GetNearestOfMBlocksize((uint)(_localBuffer.NumOfElement / Channels.Count), _devHandle.AONDBFBlockSize) >= _AODoubleBuffSize)) == false)
                {
                    JYLog.Print(JYLogLevel.ERROR, "本地缓冲区中的数据不足！");
                    throw new JYDriverException(JYDriverExceptionPublic.BufferDownflow, "缓冲区下溢出, 本地缓冲区中的数据不足。");
                }
            }

            // Grows the circular buffer to the chosen capacity while keeping the stored data:
            // drain to a temporary array, reallocate, and enqueue it again.
            if (_localBuffer.BufferSize < _bufLenInSamples * Channels.Count)
            {
                var tempBuffer = new short[_localBuffer.NumOfElement];
                _localBuffer.Dequeue(ref tempBuffer, tempBuffer.Length);
                _localBuffer.Dispose();
                _localBuffer = new CircularBufferEx<short>(_bufLenInSamples * Channels.Count);
                _localBuffer.Enqueue(tempBuffer);
                tempBuffer = null;
            }

            _thdWriteData = new Thread(ThdWriteData);
            _aoWritebufIdx = 0;
            // Counted in shorts across all channels. A short finite task sends only what is
            // stored, so no missing samples are read.
            uint samplesPerWrite = _AODoubleBuffSize * (uint)Channels.Count;
            if (Mode == AOMode.Finite && !_enableAODbfMode)
            {
                if (_localBuffer.NumOfElement < samplesPerWrite)
                    samplesPerWrite = (uint)_localBuffer.NumOfElement;
            }
            _localBuffer.Dequeue(ref _AOWriteBuffer, (int)samplesPerWrite);
            // For software wrapping, the block just sent goes back to the tail of the buffer, so
            // the worker keeps cycling the same waveform.
            if (Mode == AOMode.ContinuousWrapping && (!_enableHardwareWrapping))
            {
                _localBuffer.Enqueue(_AOWriteBuffer.Take((int)samplesPerWrite).ToArray());
            }
            _devHandle.AOReserved = true;

            int errorCode;
            byte stopped;
            uint accessCnt;
            //如果AO驱动未停止，则先清除AO驱动
            errorCode = USB61902Import.UD_AO_AsyncCheck(_devHandle.CardID, out stopped, out accessCnt);
            if (errorCode != 0)
            {
                JYLog.Print(JYLogLevel.WARN, "UD_AO_AsyncCheck Failed! Error Code:{0}", errorCode);
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception");
            }
            if (stopped != 1)
            {
                errorCode = USB61902Import.UD_AO_AsyncClear(_devHandle.CardID, out accessCnt, 0);
                if (errorCode < 0)
                {
                    JYLog.Print(JYLogLevel.WARN, "UD_AO_AsyncClear Failed! Error Code:{0}", errorCode);
                    throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception");
                }
            }
            // Starts output with _AODoubleBuffSize samples per channel. Both mode-dependent
            // arguments are 0 in double-buffer mode and 1 otherwise.
            if (USB61902Import.UD_AO_ContWriteMultiChannels(_devHandle.CardID, (ushort)Channels.Count, GetChannelArray(), _AOWriteBuffer, _AODoubleBuffSize, _enableAODbfMode ? (uint)0 : 1, _AOScanInterval, _enableAODbfMode ? (ushort)0 : (ushort)1, 2) >= 0)
            {
                _aoStarted = true;
                // Through the TaskDone setter, this also confirms _aoStarted in non-Single modes
                // and lets the worker loop run.
                TaskDone = false;
                _samplesWrittenPerChannel += (int)_AODoubleBuffSize;
                JYLog.Print(JYLogLevel.DEBUG, "AO Started OK!");
                _thdWriteData.Start();

                // Marked last. Writers check that both this mark and _aoStarted are clear before
                // taking the pre-start path, and _aoStarted is already true by this point.
                _startedLock.Mark();
            }
            else
            {
                // A failed start releases the reservation so that a later Start can try again.
                _devHandle.AOReserved = false;
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception");
            }
        }

        /// <summary>
        /// 停止AO任务
        /// </summary>
        public void Stop()
        {
            if (_aoStarted == false)
            {
                JYLog.Print(JYLogLevel.DEBUG, "已经调用过Stop了");
                return;
            }
            // Sets the field directly, so waiters on _waitUntilDoneEvent are not signalled here.
            // The worker loop sees it and exits; writers queued for buffer space are released.
            _taskDone = true; //关键点
            // Because _taskDone is already true, every queued writer is signalled and then fails
            // with the task-done error.
            ActivateWaitEvents();
            _aoStarted = false;
            _startedLock.UnMark();
            _devHandle.AOReserved = false;

            // Buffered data is discarded, so a new Start needs fresh writes.
            if (_localBuffer != null)
                _localBuffer.Clear();

            // Single mode has no worker thread or asynchronous transfer to clear.
            if (Mode == AOMode.Single)
                return;

            // The worker sees TaskDone within a polling cycle. It gets 200 ms to leave its loop
            // before it is aborted.
            if (_thdWriteData.IsAlive)
            {
                if (_thdWriteData.Join(200) == false)
                {
                    _thdWriteData.Abort();
                    JYLog.Print(JYLogLevel.DEBUG, "Update Thread Exit Abnormally...");
                }
            }

            JYLog.Print(JYLogLevel.DEBUG, "Update Thread Exit OK...");
            if (_devHandle == null) return;
            // Clears the asynchronous output in the driver. A negative code is an error.
            var errorCode = USB61902Import.UD_AO_AsyncClear(_devHandle.CardID, out uint accessCnt, 0);
            if (errorCode < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "UD_AO_AsyncClear Failed! Error Code:{0}", errorCode);
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception");
            }
            JYLog.Print(JYLogLevel.DEBUG, "UD_AO_AsyncClear OK...accessCnt = {0}", accessCnt);

            // Errors the worker recorded before exiting are rethrown here.
            _threadException.ReportThreadExceptions();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~QUAROVIKAOTask()
        {
            JYLog.Print("deconstructror calling...");
            // An exception thrown on the finalizer thread would end the process.
            try
            {
                Stop();
            }
            catch (Exception ex)
            {
                JYLog.Print(JYLogLevel.ERROR, "Stop failed in the destructor: {0}", ex.Message);
            }
            // Drops the device reference after the stop attempt.
            _devHandle = null;
        }

        /// <summary>
        /// Worker loop started by Start. It runs until TaskDone is set by itself, by Stop, or after
        /// an error.
        /// </summary>
        private void ThdWriteData()
        {
            short[] tempBuffer = null;
            // Stop joins this thread, so it cannot run on this thread. It is invoked
            // asynchronously, and its errors are stored for the caller.
            Action stopAOAction = () =>
            {
                try
                {
                    Stop();
                }
                catch (Exception ex)
                {
                    _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
                }
            };

            // Refill buffer for software-fed modes: half of one transfer across all channels. With
            // _AODoubleBuffSize 20480 and 2 channels, it holds 20480 shorts, which is 10240 per
            // channel.
            if ((Mode == AOMode.ContinuousNoWrapping) || ((Mode == AOMode.ContinuousWrapping) && (!_enableHardwareWrapping)))
            {
                try
                {
                    tempBuffer = new short[(_AODoubleBuffSize * (uint)Channels.Count) / 2];
                }
                catch (Exception ex)
                {
                    _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
                }
            }

            //单次输出模式下不使用DBF，不会有半满中断，只会有结束中断

            while (!TaskDone)
            {
                var state = false;
                // Finite mode only waits for the driver to report the output stopped, then counts
                // SamplesToUpdate and releases waiters.
                if (Mode == AOMode.Finite)
                {
                    if (GetAOState(out state))
                    {
                        _samplesWrittenPerChannel += SamplesToUpdate;
                        TaskDone = true;
                        ActivateWaitEvents();
                        break;
                    }
                }
                else
                {
                    // A half-ready report in a software-fed mode pulls the next block from the
                    // local buffer and transfers it. With hardware wrapping, no refill happens.
                    if (GetAOState(out state) && (!_enableHardwareWrapping) && (tempBuffer != null))
                    {
                        
                        try
                        {
                            // A -1 return is recorded as a worker exception without leaving the
                            // loop.
                            if (_localBuffer.Dequeue(ref tempBuffer, tempBuffer.Length) == -1)
                            {
                                _threadException.AppendThreadException(new JYDriverException(JYErrorCode.UserBufferError, "用户写入的数据不够"));
                            }

                            // Casting through Array reuses the same array as ushort[], so the bit
                            // patterns go to the driver unchanged.
                            WriteBuffer((ushort[])(Array)tempBuffer);

                            // Software wrapping sends the block back to the tail, so the waveform
                            // repeats.
                            if ((Mode == AOMode.ContinuousWrapping) && (!_enableHardwareWrapping))
                            {
                                _localBuffer.Enqueue(tempBuffer);
                            }

                           
                            _samplesWrittenPerChannel += tempBuffer.Length / Channels.Count;
                        }
                        catch (Exception ex)
                        {
                            _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
                            stopAOAction.BeginInvoke(null, null);
                            TaskDone = true;
                        }
                    }

                    // The state is true when _aoStarted has been cleared, which means Stop ran;
                    // the loop then ends.
                    if (state)
                    {
                        TaskDone = true;
                        ActivateWaitEvents();
                    }

                    // Called on every cycle, so writers waiting for room re-check it after each
                    // refill.
                    ActivateWaitEvents();
                }
                // Polls about once per millisecond.
                Thread.Sleep(1);
            }

            JYLog.Print("Task Done!");
        }

        /// <summary>
        /// Transfers one block into the double-buffer half named by _aoWritebufIdx. If that half
        /// fails, it tries the other. The index flips after either succeeds; a double failure
        /// records the code and returns it, and an exception returns -2.
        /// </summary>
        private int WriteBuffer(ushort[] aobuffer)
        {
            try
            {
                //写双缓冲 (连续无环绕或者环绕不使用硬件环绕使用,相当于软件环绕)
                short errorCode = 0;

                //更新索引为0的Buffer
                if (_aoWritebufIdx == 0)
                {
                    if ((errorCode = USB61902Import.UD_AO_AsyncDblBufferTransfer(_devHandle.CardID, 0, aobuffer)) < 0)
                    {
                        if ((errorCode = USB61902Import.UD_AO_AsyncDblBufferTransfer(_devHandle.CardID, 1, aobuffer)) < 0)
                        {
                            _threadException.AppendThreadException(new JYDriverException("Inner Exception", new JYDriverException(errorCode)));
                            return errorCode;
                        }
                    }
                }

                //更新索引为1的Buffer
                if (_aoWritebufIdx == 1)
                {
                    if ((errorCode = USB61902Import.UD_AO_AsyncDblBufferTransfer(_devHandle.CardID, 1, aobuffer)) < 0)
                    {
                        if ((errorCode = USB61902Import.UD_AO_AsyncDblBufferTransfer(_devHandle.CardID, 0, aobuffer)) < 0)
                        {
                            _threadException.AppendThreadException(new JYDriverException("Inner Exception", new JYDriverException(errorCode)));
                            return errorCode;
                        }
                    }
                }

                _aoWritebufIdx = (byte)((_aoWritebufIdx == 0) ? 1 : 0);
            }
            catch (Exception ex)
            {
                _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
                return -2;
            }
            return 0;
        }

        /// <summary>
        /// Releases waiting writers whose condition now holds. When the task is done, all writers
        /// are released.
        /// </summary>
        private void ActivateWaitEvents()
        {
            //处理等待事件
            WaitEvent t;
            // Writers enqueue under the same lock. Each waiter present at the start is visited once.
            lock (EventQueue)
            {
                // count is taken once, so a writer that is re-enqueued is not re-checked in the
                // same pass.
                for (int i = 0, count = EventQueue.Count; i < count; ++i)
                {
                    t = EventQueue.Dequeue();
                    // A disabled event is dropped without being signalled or re-enqueued.
                    if (t.IsEnabled)
                    {
                        if (TaskDone || t.ConditionHandler())//事件满足
                        {
                            t.Set(); //发送信号
                        }
                        else
                        {
                            EventQueue.Enqueue(t);
                        }
                    }
                }
            }
        }

        //检查幅值范围
        private int GetVendorRange(double rangeLow, double rangeHigh)
        {
            // The callers treat a negative result as failure; a valid range returns 1.
            if (rangeLow >= rangeHigh || rangeLow < -10 || rangeHigh > 10)
            {
                return JYErrorCode.ErrorParam;
            }
            return 1;
        }

        private void AOConfig()
        {
            uint delaycount = 0;
            uint wrapintervalcount = 0;
            // Stays 0 for every call. Only trigmask carries mode and trigger bits.
            ushort aomask = 0x0;
            ushort trigmask = 0x0;
            // Retriggering is set again only by a digital trigger with a non-zero ReTriggerCount;
            // ConfigContAO passes this flag to the driver.
            _enableAORetrigger = false;

            var aoMode = Mode;
            if (aoMode != AOMode.Single)
            {
                //更新率范围校验
                var maxRate = _devHandle.IsAOSync ? _devHandle.MaxUpdateRateSingleChannel : _devHandle.MaxUpdateRateSingleChannel / Channels.Count;
                if (UpdateRate > maxRate)
                {
                    JYLog.Print(JYLogLevel.ERROR, "设置的更新率超过了最大更新率");
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "设置的更新率超过了最大更新率");
                }
                if (UpdateRate < 0)
                {
                    JYLog.Print(JYLogLevel.ERROR, "设置的更新率小于0");
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "设置的更新率小于0。");
                }

                // Clock ticks per update, truncated. Because the rate was already corrected to
                // clock / divider, this is that divider.
                _AOScanInterval = (uint)(_devHandle.BoardClkRate / UpdateRate); //板卡时钟周期数，板卡频率/更新率
                var triggerSource = Trigger.Type;              //触发源
                if (triggerSource == AOTriggerType.Digital)    //数字触发
                {
                    trigmask |= 0x10;             //DI数字触发
                    if (Trigger.Delay == 0)         //延迟触发
                        trigmask |= 0x0;
                    else
                    {
                        trigmask |= 0x1;
                        // The delay is converted to clock ticks as clock × Delay / 1,000,000, so
                        // Delay is read in microseconds.
                        delaycount = (uint)(_devHandle.BoardClkRate * Trigger.Delay / 1000000); //延迟采集时间
                    }

                    if (Trigger.Digital.Edge == AODigitalTriggerEdge.Falling)   //上升沿或下降沿触发
                        trigmask |= 0x100;
                    else
                        trigmask |= 0x0;

                    // The other trigger bits are set only for a digital trigger; an immediate
                    // trigger leaves trigmask at 0 in finite mode.
                    if (Trigger.ReTriggerCount != 0)             //Retrigger
                    {
                        trigmask |= 0x200;
                        _enableAORetrigger = true;
                    }
                }
                // Both continuous modes set the wrap flag; the interval is in seconds.
                if (aoMode != AOMode.Finite && aoMode != AOMode.Single)
                {
                    //环绕功能
                    trigmask |= 0x400;
                    //环绕间隔时间
                    wrapintervalcount = (uint)(_devHandle.BoardClkRate * WrappingInterval);
                    // A zero interval falls back to one update period in ticks, not zero ticks.
                    if (wrapintervalcount == 0)
                    {
                        wrapintervalcount = _AOScanInterval;
                    }
                }
            }

            // A ReTriggerCount of -1 is passed to the driver as 0.
            var ret = USB61902Import.UD_AO_1902_Config(_devHandle.CardID, aomask, trigmask,
                Trigger.ReTriggerCount == -1 ? 0 : (uint)Trigger.ReTriggerCount, delaycount, wrapintervalcount);

            if (ret < 0)
            {
                throw new JYDriverException(ret, "Driver Internal Error: UD_AO_1902_Config failed");
            }
        }

        private void ConfigContAO()
        {
            // Double-buffering is on unless finite mode turns it off below.
            _enableAODbfMode = true;
            // Per-channel count of samples buffered before Start, which decides the half-buffer
            // size in wrapping mode.
            var avaliableLocalLen = _localBuffer.NumOfElement / Channels.Count;
            switch (Mode)
            {
                case AOMode.Single:
                    _enableAODbfMode = false;
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "单点模式时不能调用ConfigContAO方法。");
                case AOMode.ContinuousWrapping:
                    //块大小是固定的，设备需要块大小的整数倍
                    if ((avaliableLocalLen % _devHandle.AODBFBlockSize) == 0)  //环绕模式下,块大小的倍数使用硬件环绕
                    {
                        // The whole waveform becomes one transfer, and the board repeats it
                        // without refills from the worker.
                        _AODoubleBuffSize = (uint)avaliableLocalLen; //采用硬件环绕模式
                        _enableHardwareWrapping = true;
                    }
                    else
                    {
                        // Rounding up and subtracting one block gives the largest block multiple
                        // below the data length. For 3000 samples and a block of 256, 3072 - 256 =
                        // 2816.
                        _AODoubleBuffSize = GetNearestOfMBlocksize(((uint)avaliableLocalLen), _devHandle.AODBFBlockSize);  //块大小的整数倍
                        _AODoubleBuffSize -= _devHandle.AODBFBlockSize;
                        _enableHardwareWrapping = false;
                    }
                    break;
                case AOMode.ContinuousNoWrapping:
                    // 200 ms of samples at the corrected rate, rounded up to a block multiple,
                    // with a minimum of 20480. At 1000 Hz, 200 rounds to 256 for a block of 256,
                    // and the result is 20480.
                    var value = (uint)(_adjustedUpdateRate / 5); //200 ms
                    _AODoubleBuffSize = Math.Max(GetNearestOfMBlocksize(value, _devHandle.AODBFBlockSize), _doublebufferSizeMin);
                    break;
                case AOMode.Finite:
                    // The whole finite output goes in one transfer, rounded up to a block
                    // multiple.
                    _AODoubleBuffSize = GetNearestOfMBlocksize((uint)SamplesToUpdate, _devHandle.AODBFBlockSize);
                    _enableAODbfMode = false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Sends the double-buffer and retrigger flags to the driver before the write buffer is
            // allocated.
            if (USB61902Import.UD_AO_AsyncDblBufferMode(_devHandle.CardID, _enableAODbfMode, _enableAORetrigger) < 0)
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
            _AOWriteBuffer = new short[_AODoubleBuffSize * Channels.Count];
        }

        //获取最接近minSize整数倍的缓冲区长度
        private static uint GetNearestOfMBlocksize(uint requestSize, uint blockSize)
        {
            // blockSize is unsigned, so this case means 0, and the request is returned unchanged.
            if (blockSize <= 0)
                return requestSize;

            var roundedSize = requestSize;  //每个通道希望采集的采样点数
            // Steps up one sample at a time to the next multiple, so the result is at least the
            // request. For example, 1000 with a block of 256 gives 1024, while 1024 stays 1024.
            while (true)
            {
                if (roundedSize % blockSize == 0)
                    break;
                roundedSize++;
            }
            return roundedSize;
        }

        //获取通道号列表
        private ushort[] GetChannelArray()
        {
            // Keeps the order of Channels, which is the column order of interleaved data sent to
            // the driver.
            var chnArray = new ushort[Channels.Count];
            for (var i = 0; i < Channels.Count; i++)
                chnArray[i] = (ushort)Channels[i].ChannelID;
            return chnArray;
        }

        //获取AO状态
        private bool GetAOState(out bool isStoped)
        {
            //有限采集模式
            if (Mode == AOMode.Finite)
            {
                // In finite mode the out value and the result are the same: true once the driver
                // reports the output has stopped.
                return isStoped = GetFiniteAOState();
            }

            byte result = 0;
            isStoped = false;

            // After Stop, this reports stopped without a half-ready signal, so the worker ends its
            // loop without refilling.
            if (!_aoStarted)//AO已经停止
            {
                isStoped = true;
                return false;
            }

            var ret = USB61902Import.UD_AO_AsyncDblBufferHalfReady(_devHandle.CardID, out result);
            // A driver error is recorded for the caller and read as not ready, so the worker
            // retries on its next cycle.
            if (ret != 0)
            {
                _threadException.AppendThreadException(new JYDriverException(ret, "Inner Exception"));
                return false;
            }
            return result != 0;
        }

        private bool GetFiniteAOState()
        {
            short ret;
            byte stopped;
            uint accessCnt;
            ret = USB61902Import.UD_AO_AsyncCheck(_devHandle.CardID, out stopped, out accessCnt);
            // A non-zero code is recorded, but the stopped flag is still read below.
            if (ret != 0)
            {
                _threadException.AppendThreadException(new JYDriverException(ret, "Inner Exception"));
            }

            // A task that was stopped is not reported as finished, so the worker does not add
            // SamplesToUpdate after Stop.
            if (!_aoStarted)//AO已经停止
            {
                return false;
            }
            return stopped != 0;
        }
    }
}
