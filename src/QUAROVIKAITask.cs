/*
 * Runs analog-input acquisition on one board. Callers add channels and set mode, rate, clock and
 * trigger. Start then programs the card, allocates an aligned unmanaged transfer buffer and starts
 * a background thread that polls the card through FetchBuffer and pushes interleaved raw Int16
 * samples into a circular buffer. Readers wait on WaitEvent objects held in EventQueue, which
 * ActivateWaitEvents re-tests whenever data arrives or the task ends; they then dequeue samples
 * and scale them to volts by range code. In Record mode a second thread writes fixed blocks to a
 * file and feeds a preview buffer. Stop marks the task done, joins both threads, then clears the
 * card transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

using Ultimate.COMM.JY;
namespace QUAROVIK
{
    /// <summary>
    /// AI任务，触发方式为立即（软件触发）或者是外部触发及重触发，采集方式有单点，有限点（定时），连续
    /// </summary>
    public sealed class QUAROVIKAITask 
    {
        /// <summary>
        /// 设备句柄
        /// </summary>
        private readonly QUAROVIKDevice _devHandle;
        /// <summary>
        /// 数据文件写入对象
        /// </summary>
        private BinaryWriter _wt;
        /// <summary>
        /// 文件操作对象
        /// </summary>
        private FileStream _fs;
        /// <summary>
        /// 双缓冲长度
        /// </summary>
        private const double _doubleBufferLength = 0.1;
        /// <summary>
        /// 缓冲区长度是否由用户设定
        /// </summary>
        private bool _bufferLenSetByUser;
        /// <summary>
        /// 双缓冲长度
        /// </summary>
        private uint _AIDoubleBuffSize; 
        /// <summary>
        /// 双缓冲的指针
        /// </summary>
        private IntPtr _AIReadbuffer_alignment;
        /// <summary>
        /// 双缓冲的指针
        /// </summary>
        private IntPtr _AIReadbuffer;
        /// <summary>
        /// 每个通道已经获取的数据量
        /// </summary>
        private int _samplesFetchedPerChannel;
        /// <summary>
        /// 缓冲区溢出
        /// </summary>
        private bool _isOverflow;
        /// <summary>
        /// 缓冲器中准备的点数
        /// </summary>
        private uint _readyCount;
        /// <summary>
        /// AI是否启动
        /// </summary>
        private bool _aiStarted;
        /// <summary>
        /// 是否启用双缓冲模式
        /// </summary>
        private bool _enableAIDbfMode;
        /// <summary>
        /// 是否启动重触发
        /// </summary>
        private bool _enableRetrigger;
        /// <summary>
        /// 获取数据线程
        /// </summary>
        private Thread _thdAcquireData;
        /// <summary>
        /// 写文件线程
        /// </summary>
        private Thread _thdWriteDataFile;
        /// <summary>
        /// 流盘已流数据长度(单位是秒)
        /// </summary>
        private double _recordedLength;
        /// <summary>
        /// 流盘是否已结束
        /// </summary>
        private bool _recordDone;
        /// <summary>
        /// 线程中的异常管理类
        /// </summary>
        private JYDriverThreadExceptionManager _threadException;
        /// <summary>
        /// 有限点中重触发获取的样点数
        /// </summary>
        private int _finiteRetriggerFetchSamples;
        /// <summary>
        /// 是否采集结束
        /// </summary>
        private bool _taskDone;
        /// <summary>
        /// 设置完成响应事件
        /// </summary>
        private bool TaskDone
        {
            get
            {
                return _taskDone;
            }
            // Setting true wakes WaitUntilDone callers through _waitUntilDoneEvent. Setting false
            // also marks the task started; only Start does that, and only after the card transfer
            // has begun. Stop writes the _taskDone field directly, so that path does not run this
            // setter.
            set
            {
                _taskDone = value;
                if (_taskDone)
                {
                    _waitUntilDoneEvent.Set();
                }
                else
                {
                    // Single mode is excluded here because its started state is handled directly
                    // by Start and Stop.
                    if (Mode != AIMode.Single)
                    {
                        _aiStarted = true;
                    }
                }
            }
        }
        /// <summary>
        /// AI 驱动休息线程等待任务的目的是发现任务中未处理的异常
        /// </summary>
        private WaitEvent _waitUntilDoneEvent;
        /// <summary>
        /// 通道号数组
        /// </summary>
        private readonly UInt16[][] _channelsArray;
        /// <summary>
        /// ReadMultuChannel读回来的数据存放的数组
        /// </summary>
        private UInt16[][] _channelValuesArray;
        /// <summary>
        /// 量程码数组
        /// </summary>
        private UInt16[][] _rangesArray { get; set; }
        /// <summary>
        /// 读取数据时的同步锁
        /// </summary>
        private object _waitLock = new object();
        /// <summary>
        /// 流盘预览时候数据的线程安全访问
        /// </summary>
        private Mutex _previewBufferLock;
        /// <summary>
        /// 流盘时预览数据缓存
        /// </summary>
        private CircularBufferEx<Int16> _localPreviewBuffer;
        /// <summary>
        /// 存储获取数据的缓存
        /// </summary>
        private CircularBufferEx<Int16> _localBuffer;
        /// <summary>
        /// 等待获取数据的事件队列
        /// </summary>
        private Queue<WaitEvent> EventQueue { get; set; }

        /// <summary>
        /// 每次流盘写入数据块的大小
        /// </summary>
        int _recordBlockSize;
        /// <summary>
        /// 流盘预览数据转换的临时数组
        /// </summary>
        short[,] _previewDataConvertBuffer;
        /// <summary>
        /// 流盘参数
        /// </summary>
        public AIRecord Record { get; } = new AIRecord();
        /// <summary>
        /// 获取数据的次数
        /// </summary>
        private int _fetchCnt;
        /// <summary>
        /// 存储数据的次数
        /// </summary>
        private int _recordCnt;
        /// <summary>
        /// 高级配置
        /// </summary>
        private AIAdvanced _advanced = new AIAdvanced();
        /// <summary>
        /// AI通道数组
        /// </summary>
        public List<AIChannel> Channels { get; private set; }
        /// <summary>
        /// 采集方式
        /// </summary>
        public AIMode Mode { get; set; }
        /// <summary>
        /// 采样速率
        /// </summary>
        private double _adjustedSampleRate;
        /// <summary>
        /// Reads back the rate the clock divider can actually produce, which may differ from the
        /// value last assigned.
        /// </summary>
        public double SampleRate 
        { 
            get 
            { 
                return _adjustedSampleRate; 
            }
            // The rate is snapped to BoardClkRate divided by a whole divisor. The local buffer
            // length is reset to 20 seconds of samples without touching _bufferLenSetByUser. For
            // example, with a 1 MHz clock a request of 3000 Hz gives divisor round(333.3) = 333,
            // an actual rate of about 3003 Hz and a buffer of 60060 samples per channel. A value
            // of 0 gives an infinite divisor and a rate of 0, which AIConfig rejects at Start.
            set
            {
                //计算最接近用户设定的值的实际可设定的值，并根据该实际值计算缓冲区的大小
                _adjustedSampleRate = _devHandle.BoardClkRate / Math.Round(_devHandle.BoardClkRate / value);//计算实际可以设定的采样速率值
                _bufLenInSamples = (int)(_adjustedSampleRate * 20);//缓冲区为20s的数据量
            } 
        }
        /// <summary>
        /// 每通道应采集的样点数
        /// </summary>
        public int SamplesToAcquire { get; set; }
        /// <summary>
        /// 缓冲区的长度
        /// </summary>
        private int _bufLenInSamples;
        /// <summary>
        /// Length of the local circular buffer in samples per channel; Start multiplies it by the
        /// channel count. Assigning it marks the length as user-chosen. After that, Start checks
        /// the value against half a second of samples instead of recomputing 20 seconds.
        /// </summary>
        public int BufLenInSamples
        {
            get
            {
                return _bufLenInSamples;
            }

            set
            {
                // The store itself is atomic, but the flag is set separately. A later SampleRate
                // assignment overwrites the length and leaves the flag set.
                Interlocked.Exchange(ref _bufLenInSamples, value);
                _bufferLenSetByUser = true;
            }
        }
        /// <summary>
        /// 缓冲器中准备的样点数
        /// </summary>
        public int AvailableSamples
        {
            get
            {
                // Gives whole scans waiting in the local buffer: the element count divided by the
                // channel count and truncated. For example, 7 elements over 3 channels report 2.
                return _localBuffer.NumOfElement / Channels.Count;
            }
        }
        /// <summary>
        /// 时钟源
        /// </summary>
        public AIClockSource ClockSource { get; set; }
        /// <summary>
        /// 时钟边沿
        /// </summary>
        public AIClockEdge ClockEdge { get; set; }
        /// <summary>
        /// 触发模式
        /// </summary>
        public AITrigger Trigger { get; set; }
        /// <summary>
        /// 高级配置
        /// </summary>
        public AIAdvanced Advanced
        {
            get
            {
                return _advanced;
            }
        }
        /// <summary>
        /// 初始化AI通道组
        /// </summary>
        /// <param name="boardNum">设备编号</param>
        public QUAROVIKAITask(int boardNum)
        {
            //初始化AI对象
            _devHandle = QUAROVIKDevice.GetInstance((ushort)boardNum);
            
            // A null device aborts construction before any defaults are set, since the SampleRate
            // setter and the array sizes below read the device.
            if (_devHandle == null)
            {
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查板卡号和连接。");
            }

            Channels = new List<AIChannel>();
            SamplesToAcquire = 1024;
            // Runs the SampleRate setter, so the adjusted rate and a default 20-second buffer
            // length are derived from the board clock right away.
            SampleRate = 1000;
            Mode = AIMode.Finite;
            ClockSource = AIClockSource.Internal;
            ClockEdge = AIClockEdge.Rising;
            Trigger = new AITrigger(AITriggerType.Immediate, AITriggerGate.None, 0, 0);

            _localBuffer = new CircularBufferEx<short>();
            // Three jagged tables are prebuilt with row i holding i + 1 entries. GetChannelArray,
            // GetRangeArray and ReadSinglePoint can then hand the driver an array whose length is
            // exactly the channel count by indexing row count - 1, with no allocation per call.
            // With 3 channels they use the 3-element row 2.
            _channelsArray = new UInt16[_devHandle.SEChannelCount][];
            for (int i = 0; i < _devHandle.SEChannelCount; i++)
            {
                _channelsArray[i] = new UInt16[i + 1];
            }

            _rangesArray = new UInt16[_devHandle.SEChannelCount][];
            for (int i = 0; i < _devHandle.SEChannelCount; i++)
            {
                _rangesArray[i] = new UInt16[i + 1];
            }

            _channelValuesArray = new UInt16[_devHandle.SEChannelCount][];
            for (int i = 0; i < _devHandle.SEChannelCount; i++)
            {
                _channelValuesArray[i] = new UInt16[i + 1];
            }


            // WaitUntilDone blocks on this event; its condition reads the raw _taskDone field.
            _waitUntilDoneEvent = new WaitEvent(() => { return _taskDone; });

            // Holds the pending WaitEvent of each blocked reader, preview caller and the file
            // thread. ActivateWaitEvents re-tests them after each fetched block, after each
            // preview enqueue and when the acquire thread exits.
            EventQueue = new Queue<WaitEvent>(8);

            // Cleared so that Start sizes the buffer itself until BufLenInSamples is assigned.
            _bufferLenSetByUser = false;

            // Collects exceptions raised on the acquire and file threads. Most public methods call
            // ReportThreadExceptions to rethrow them on the caller's thread.
            _threadException = new JYDriverThreadExceptionManager();
        }

        /// <summary>
        /// 增加通道
        /// </summary>
        /// <param name="chnId">通道号，范围从0开始</param>
        /// <param name="rangeLow">量程下限</param>
        /// <param name="rangeHigh">量程上限</param>
        /// <param name="terminalCfg">输入配置方式</param>
        public void AddChannel(int chnId, double rangeLow, double rangeHigh, AITerminal terminalCfg = AITerminal.NRSE)
        {
            // Channels can change only while no task is running; _aiStarted is set by Start and
            // cleared by Stop.
            if (_aiStarted)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "AITask开始，不能添加通道。");
            }

            // The range pair is checked before the channel id, so a bad range is reported even for
            // a valid id. Any ordered span inside ±10 V passes and is later mapped to one of four
            // range codes.
            if (GetVendorRange(rangeLow, rangeHigh) < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "输入幅值范围不正确。");
            }

            // An id of -1 replaces the whole channel list with channels 0 to n-1, all with the
            // same range and terminal mode, where n depends on the terminal mode.
            if (chnId == -1)
            {
                //清除之前的通道设定
                Channels.Clear();
                int maxChnNumber;

                // Pseudodifferential wiring uses DiffChannelCount; RSE, NRSE and any other value
                // use SEChannelCount.
                switch (terminalCfg)
                {
                    case AITerminal.NRSE:
                        maxChnNumber = _devHandle.SEChannelCount;
                        break;
                    case AITerminal.RSE:
                        maxChnNumber = _devHandle.SEChannelCount;
                        break;
                    case AITerminal.Pseudodifferential:
                        maxChnNumber = _devHandle.DiffChannelCount;
                        break;
                    default:
                        maxChnNumber = _devHandle.SEChannelCount;
                        break;
                }
                //添加所有通道
                for (int i = 0; i < maxChnNumber; i++)
                {
                    if ((Channels.Count > 0) && (Channels[0].Terminal != terminalCfg))
                    {
                        JYLog.Print(JYLogLevel.ERROR, "AddChannel:新添加的通道配置方式与已添加的不一致");
                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "新添加的通道配置方式与已添加的不一致。");
                    }

                    AIChannel channel = new AIChannel(i, rangeLow, rangeHigh, terminalCfg);
                    Channels.Add(channel);
                }
            }
            else if ((chnId >= 0) && (terminalCfg == AITerminal.Pseudodifferential && chnId < _devHandle.DiffChannelCount
                || terminalCfg != AITerminal.Pseudodifferential && chnId < _devHandle.SEChannelCount))
            {
                // Every channel must share the terminal mode of the first one, because AIConfig
                // programs the card from Channels[0].Terminal alone. Duplicate ids are not
                // rejected: the same id added twice appears twice in the scan list.
                if ((Channels.Count > 0) && (Channels[0].Terminal != terminalCfg))
                {
                    JYLog.Print(JYLogLevel.ERROR, "AddChannel:新添加的通道配置方式与已添加的不一致");
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "新添加的通道配置方式与已添加的不一致。");
                }
                AIChannel channel = new AIChannel(chnId, rangeLow, rangeHigh, terminalCfg);
                Channels.Add(channel);
            }
            else
            {
                // Reached for a negative id other than -1, or for an id at or beyond the channel
                // count of the chosen terminal mode.
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "添加通道号错误，在单端模式时是（0-15），在伪差分模式时是（0-7）。");
            }
        }

        /// <summary>
        /// 增加通道
        /// </summary>
        /// <param name="chnsId">通道号数组，范围从0开始</param>
        /// <param name="rangeLow">量程下限</param>
        /// <param name="rangeHigh">量程上限</param>
        /// <param name="terminalCfg">输入配置方式</param>
        public void AddChannel(int[] chnsId, double rangeLow, double rangeHigh, AITerminal terminalCfg = AITerminal.NRSE)
        {
            // Same rules as the single-id overload, applied to each element. Ids are checked one
            // by one, so an invalid id part way through leaves the earlier ids already added.
            if (_aiStarted)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "AIStart已经开始了，不能再添加通道。");
            }

            if (GetVendorRange(rangeLow, rangeHigh) < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "输入幅值范围不正确。");
            }

            foreach (int chnId in chnsId)
            {
                // Negative ids and ids beyond DiffChannelCount (pseudodifferential) or
                // SEChannelCount (other modes) are rejected. An id of -1 has no clear-all meaning
                // in this overload.
                if ((chnId < 0) || (terminalCfg == AITerminal.Pseudodifferential && chnId >= _devHandle.DiffChannelCount ||
                terminalCfg != AITerminal.Pseudodifferential && chnId >= _devHandle.SEChannelCount))
                {
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "输入通道号范围不正确。");
                }

                if ((Channels.Count > 0) && (Channels[0].Terminal != terminalCfg))
                {
                    JYLog.Print(JYLogLevel.ERROR, "AddChannel:新添加的通道配置方式与已添加的不一致");
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "新添加的通道配置方式与已添加的不一致。");
                }

                AIChannel channel = new AIChannel(chnId, rangeLow, rangeHigh, terminalCfg);
                Channels.Add(channel);
            }
        }

        /// <summary>
        /// 增加通道
        /// </summary>
        /// <param name="chnsId">通道号数组，范围从0开始</param>
        /// <param name="rangeLow">量程下限，范围与通道对应</param>
        /// <param name="rangeHigh">量程上限，范围与通道对应</param>
        /// <param name="terminalCfg">输入配置方式</param>
        public void AddChannel(int[] chnsId, double[] rangeLow, double[] rangeHigh, AITerminal terminalCfg = AITerminal.NRSE)
        {
            if (_aiStarted)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "AITask开始，不能添加通道。");
            }

            // Ids are bounded by SEChannelCount whatever the terminal mode. Ranges come from the
            // matching positions of rangeLow and rangeHigh, which must be at least as long as
            // chnsId. An empty id array makes Max() throw InvalidOperationException.
            if (chnsId.Max() >= _devHandle.SEChannelCount || chnsId.Min() < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "Add Channels Error.");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "输入通道号范围不正确。");
            }

           for (int i = 0; i < chnsId.Length; i++)
            {
                if ((Channels.Count > 0) && (Channels[0].Terminal != terminalCfg))
                {
                    JYLog.Print(JYLogLevel.ERROR, "AddChannel:新添加的通道配置方式与已添加的不一致");
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "新添加的通道配置方式与已添加的不一致。");
                }
                // Each channel takes its own range pair, so channels in one task may use different
                // range codes; GetRangeArray later turns each pair into its code.
                AIChannel channel = new AIChannel(chnsId[i], rangeLow[i], rangeHigh[i], terminalCfg);
                Channels.Add(channel);
            }
        }

        /// <summary>
        /// 删除通道
        /// </summary>
        /// <param name="chnId">通道号</param>
        public void RemoveChannel(int chnId)//删除chnId号通道
        {
            // Removal is blocked while running, because the driver scan list and the buffers are
            // sized from Channels at Start.
            if (_aiStarted)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "AITask开始，不能删除通道。");
            }

            if (chnId == -1)
            {
                JYLog.Print(JYLogLevel.DEBUG, "Clear All AI Channels!");
                Channels.Clear();
            }
            else
            {
                // Only the first channel with this id is removed. An id that is not present throws
                // instead of being ignored.
                int index = Channels.FindIndex((t) => { return t.ChannelID == chnId; });
                if (index >= 0)
                {
                    Channels.RemoveAt(index);
                }
                else
                {
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "输入通道号范围不正确。"); 
                }
            }
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">用户缓冲区</param>
        /// <param name="samplesPerChannel">每通道样点数</param>
        /// <param name="timeout">超时设置</param>
        public void ReadData(IntPtr buf, int samplesPerChannel, int timeout)
        {
            // Reads raw codes into a temporary unmanaged buffer, then converts each one to volts
            // through the driver and writes doubles to buf. buf must hold samplesPerChannel ×
            // channel count doubles of 8 bytes each, in scan order.
            _threadException.ReportThreadExceptions();
            if (Channels.Count <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "通道数要大于0。");
            }
            // Sized for exactly samplesPerChannel scans at 2 bytes per sample. The finally block
            // frees it even when the read times out or reports overflow.
            IntPtr rawBuf = Marshal.AllocHGlobal(samplesPerChannel * Channels.Count * 2);

            try
            {
                ReadRawData(rawBuf, samplesPerChannel, timeout);
                // Runs only after a successful read, so a timeout or an overflow report leaves buf
                // unchanged.
                ScaleRawData(rawBuf, buf, samplesPerChannel);
            }
            finally
            {
                Marshal.FreeHGlobal(rawBuf);
            }
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">数据保存的数组</param>
        /// <param name="samplesPerChannel">每通道样点数</param>
        /// <param name="timeout">超时设置</param>
        public void ReadData(ref double[,] buf, int samplesPerChannel, int timeout)
        {
            // Reads into a temporary [samplesPerChannel, channels] Int16 array and scales it in
            // software using the range codes. The length check counts total elements only; the
            // scaling indexes buf by [scan, channel], so both dimensions must cover the request.
            _threadException.ReportThreadExceptions();
            if (buf.Length < samplesPerChannel * Channels.Count)
            {
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "用户缓冲区不足。");
            }

            Int16[,] rawBuf = new Int16[samplesPerChannel, Channels.Count];
            ReadRawData(ref rawBuf, samplesPerChannel, timeout);
            // GetRangeArray recomputes each channel's range code, and raw code r becomes r / 32768
            // × the half-span of that code.
            ScaleRawData(rawBuf, buf, samplesPerChannel, GetRangeArray());

            rawBuf = null;
            GC.Collect();
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">数据保存的数组</param>
        /// <param name="timeout">超时时间设置</param>
        public void ReadData(ref double[,] buf, int timeout=-1)
        {
            _threadException.ReportThreadExceptions();

            // The rows of buf set the samples per channel. Continuous accepts any row count and
            // Finite accepts at most SamplesToAcquire rows; Single and Record fall through to the
            // error.
            if ((Mode == AIMode.Continuous) || ((Mode == AIMode.Finite) && (buf.GetLength(0) <= SamplesToAcquire)))
            {
                ReadData(ref buf, buf.GetLength(0), timeout);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采集方式为单点时不能调用ReadData（）。");
            }
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">数据保存的数组，长度超过samperchanenel * channels的个数</param>
        /// <param name="samplesPerChannel"> 每通道样点数</param>
        /// <param name="timeout">超时时间设置</param>
        public void ReadData(ref double[] buf, int samplesPerChannel, int timeout)
        {
            // buf is filled in scan order at index scan × channels + channel. With 2 channels,
            // sample 3 of channel 1 lands at index 7.
            _threadException.ReportThreadExceptions();
            if (buf.Length < samplesPerChannel * Channels.Count)
            {
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "用户缓冲区不足。");
            }

            Int16[,] rawbuf = new Int16[samplesPerChannel, Channels.Count];
            ReadRawData(ref rawbuf, samplesPerChannel, timeout);
            ScaleRawData(rawbuf, buf, samplesPerChannel, GetRangeArray());

            rawbuf = null;
            GC.Collect();
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">用户缓冲区</param>
        /// <param name="timeout">超时时间设置</param>
        public void ReadData(ref double[] buf, int timeout = -1)
        {
            _threadException.ReportThreadExceptions();

            // In Finite mode the buffer may not hold more than SamplesToAcquire scans in total;
            // for 2 channels and 1024 samples that is 2048 elements.
            if ((Mode == AIMode.Continuous) || ((Mode == AIMode.Finite) && (buf.Length <= SamplesToAcquire*Channels.Count)))
            {
                // Samples per channel are buf.Length / channel count, truncated. A 10-element
                // buffer with 3 channels reads 3 scans and leaves the last element untouched.
                ReadData(ref buf, buf.Length / Channels.Count, timeout);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采集方式为单点时不能调用ReadData（）。");
            }
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">存储获取数据的二维数组，行数大于等于samplePerChannel，列数等于通道数。</param>
        /// <param name="samplesPerChannel">每通道的样点数</param>
        /// <param name="timeout">超时时间，如果timeout = -1,不超时等待等待够samplesPerChannel个样点; timeout = 0,立即返回当前Buffer中待读取的样点数;timeout > 0:超时等待timeout ms,如果超时时间到，有多少样点读多少样点。</param>
        public void ReadRawData(IntPtr buf, int samplesPerChannel, int timeout)
        {
            // Blocking read of interleaved raw codes into unmanaged memory. The steps run in this
            // order: mode checks, an implicit Start for Finite, a wait under _waitLock until
            // enough scans arrive or the task ends, the dequeue, then the overflow report.
            _threadException.ReportThreadExceptions();
            if ((Mode != AIMode.Continuous) && (Mode != AIMode.Finite))
            {
                JYLog.Print(JYLogLevel.ERROR, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData");
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData。"); 
            }

            // A Finite task starts itself on first read, but only when the buffer cannot already
            // satisfy the request. Once a finished task has left data behind, reads drain it
            // without restarting the card.
            if ((Mode == AIMode.Finite) && (!_aiStarted) && samplesPerChannel > AvailableSamples)
            {
                //如果有限点采样没有启动的话，启动一次
                Start();
            }

            //如果连续采集方式，没有启动，报错
            if ((Mode == AIMode.Continuous) && (!_aiStarted))
            {
                JYLog.Print(JYLogLevel.ERROR, "连续模式不允许未调用Start而读取数据");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "连续模式不允许未调用Start而读取数据。");
            }

            if (Mode == AIMode.Single)
            {
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "采集方式为单点时不能调用ReadRawData（）。");
            }

            //如果是在任务已经结束了的情况下调用ReadData（）方法，返回错误
            if ((_taskDone) && (samplesPerChannel > AvailableSamples))
            {
                // After the task is done nothing more will arrive, so a request for more scans
                // than remain fails at once instead of waiting.
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "判断任务是否结束时已经不需要判断各通道待读取的样点数是否大于当前缓冲区内每通道可以读取的点数。");
            }

            // Zero or negative counts are rejected. They cannot trigger the implicit Start above,
            // because they never exceed AvailableSamples.
            if (samplesPerChannel <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "各通道待读取的样点数要大于当前缓冲区内每通道可以读取的点数。");
            }

            bool timeOutFlag = false;
            int localSamplesPerChannel = samplesPerChannel;
            // _waitLock serialises readers, so two callers never interleave their dequeues. The
            // acquire thread does not take this lock and keeps filling the buffer in the meantime.
            lock (_waitLock)
            {
                // 等待获取的数据足够多 或者 UD_AI_AsyncDblBufferTransfer or Stop（）方法触发,或者超时
                WaitEvent waitChanged = new WaitEvent(() => { return TaskDone || (!(AvailableSamples < samplesPerChannel)); });
                _threadException.ReportThreadExceptions();
                // EnqueueWait places this event in EventQueue, where ActivateWaitEvents sets it
                // once the condition holds or the task has ended. A false return is taken as a
                // timeout.
                if (!waitChanged.EnqueueWait(EventQueue, timeout))
                {
                    timeOutFlag = true;
                }
                //检测是否任务己经为Done状态
                int numOfElement = AvailableSamples;
                //超时并且待读取的数据个数小于samplesPerChannel
                if (!timeOutFlag && numOfElement < samplesPerChannel)
                {
                    //任务结束了，而且知道当前缓冲区内待获取的数据个数小于samplesPerChannel,则将所有的数据出队
                    localSamplesPerChannel = AvailableSamples;
                }
                else if (timeOutFlag)
                {
                    //超时返回
                    JYLog.Print(JYLogLevel.ERROR, "读取超时，需要返回确定性结果！");
                    throw new JYDriverException(JYDriverExceptionPublic.TimeOut, "读取超时，需要返回确定性结果。");
                }
                // If the task ended during the wait with fewer scans than requested, only the
                // remainder is dequeued. For example, a request of 1000 with 600 left copies 600 ×
                // channels elements and leaves the rest of buf as it was.
                _localBuffer.Dequeue(buf, 0, localSamplesPerChannel * Channels.Count);
            }

            //超时返回
            if (timeOutFlag)
            {
                throw new JYDriverException(JYDriverExceptionPublic.TimeOut, "读取超时，需要返回确定性结果！");
            }

            // Overflow is reported after the data has been handed over. The flag is reset only by
            // Start, so each later read in the same run also throws.
            if (_isOverflow)
            {
                JYLog.Print(JYLogLevel.ERROR, "缓冲区溢出，请提高读取速度");
                throw new JYDriverException(JYDriverExceptionPublic.BufferOverflow, "缓冲区溢出，请提高读取速度。");
            }
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">存储获取数据的二维数组，行数大于等于samplePerChannel，列数等于通道数。</param>
        /// <param name="samplesPerChannel">每通道的样点数</param>
        /// <param name="timeout">超时时间，如果timeout = -1,不超时等待等待够samplesPerChannel个样点; timeout = 0,立即返回当前Buffer中待读取的样点数;timeout > 0:超时等待timeout ms,如果超时时间到，有多少样点读多少样点。</param>
        public void ReadRawData(ref Int16[,] buf, int samplesPerChannel, int timeout)
        {
            // Same sequence as the unmanaged overload. buf must have at least samplesPerChannel
            // rows and exactly one column per channel, and the dequeue fills its rows in scan
            // order.
            _threadException.ReportThreadExceptions();

            if ((Mode != AIMode.Continuous) && (Mode != AIMode.Finite))
            {
                JYLog.Print(JYLogLevel.ERROR, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData");
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData。"); 
            }

            if (buf.GetLength(0) < samplesPerChannel || buf.GetLength(1) != Channels.Count)
            {
                JYLog.Print("User Buffer Error!Buf.GetLength(0)={0}, Buf.GetLength(1)={1}", buf.GetLength(0), buf.GetLength(1));
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "缓冲区二维数组设置错误,数组的行数应该等于每通道采样点数，数组的列数应该等于通道数。");
            }

            if ((Mode == AIMode.Finite) && (!_aiStarted) && samplesPerChannel > AvailableSamples)
            {
                //如果有限点采样没有启动的话，启动一次
                Start();
            }

            //如果连续采集方式，没有启动，报错
            if ((Mode == AIMode.Continuous) && (!_aiStarted))
            {
                JYLog.Print(JYLogLevel.ERROR, "连续模式不允许未调用Start而读取数据");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "连续模式不允许未调用Start而读取数据。");
            }

            if (Mode == AIMode.Single)
            {
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "采集方式为单点时不能调用ReadRawData（）。");
            }

            //如果是在任务已经结束了的情况下调用ReadData（）方法，返回错误
            if ((_taskDone) && (samplesPerChannel > AvailableSamples))
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "判断任务是否结束时已经不需要判断各通道待读取的样点数是否大于当前缓冲区内每通道可以读取的点数。");
            }

            if (samplesPerChannel <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "各通道待读取的样点数要大于当前缓冲区内每通道可以读取的点数。");
            }

            // Repeats the shape rule in its looser form; the equality check on the column count
            // above already implies it.
            if (buf.GetLength(1) < Channels.Count || buf.GetLength(0) < samplesPerChannel)
            {
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "缓冲区二维数组设置错误，数组的行数应该等于每通道采样点数，数组的列数应该等于通道数。");
            }
            bool timeOutFlag = false;
            int localSamplesPerChannel = samplesPerChannel;
            lock (_waitLock)
            {
                // 等待获取的数据足够多 或者 WaitEvent收到信号, 或者 UD_AI_AsyncDblBufferTransfer or Stop（）方法触发,或者超时
                WaitEvent waitChanged = new WaitEvent(() => { return TaskDone || (AvailableSamples >= samplesPerChannel); });
                _threadException.ReportThreadExceptions();
                if (!waitChanged.EnqueueWait(EventQueue, timeout))
                {
                    timeOutFlag = true;
                }
                //检测是否任务己经为Done状态
                int numOfElement = AvailableSamples;
                //超时并且待读取的数据个数小于samplesPerChannel
                if (!timeOutFlag && numOfElement < samplesPerChannel)
                {
                    //任务结束了，而且知道当前缓冲区内待获取的数据个数小于samplesPerChannel,则将所有的数据出队
                    localSamplesPerChannel = AvailableSamples;
                }
                else if (timeOutFlag)//超时返回
                {
                    JYLog.Print(JYLogLevel.ERROR, "读取超时，需要返回确定性结果！");
                    throw new JYDriverException(JYDriverExceptionPublic.TimeOut, "读取超时，需要返回确定性结果。");
                }

                // Dequeues localSamplesPerChannel × channels elements. With 4 channels and 500
                // scans that is 2000 Int16 values, filling rows 0 to 499.
                _localBuffer.Dequeue(ref buf, localSamplesPerChannel * Channels.Count);
            }

            if (_isOverflow)
            {
                JYLog.Print(JYLogLevel.ERROR, "缓冲区溢出，请提高读取速度");
                throw new JYDriverException(JYDriverExceptionPublic.BufferOverflow, "缓冲区溢出，请提高读取速度。");
            }
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">用户缓冲区</param>
        /// <param name="timeout">超时时间设置</param>
        public void ReadRawData(ref Int16[,] buf, int timeout=-1)
        {
            _threadException.ReportThreadExceptions();

            // The row count of buf is the requested scan count; Finite mode caps it at
            // SamplesToAcquire.
            if ((Mode == AIMode.Continuous) || ((Mode == AIMode.Finite) && (buf.GetLength(0) <= SamplesToAcquire)))
            {
                ReadRawData(ref buf, buf.GetLength(0), timeout);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采集方式为单点时不能调用ReadRawData（）。");
            }
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">存储获取数据的一维数组，长度等于samplePerChannel*通道数。</param>
        /// <param name="samplesPerChannel">每通道的样点数</param>
        /// <param name="timeout">超时时间，如果timeout = -1,不超时等待等待够samplesPerChannel个样点; timeout = 0,立即返回当前Buffer中待读取的样点数;timeout > 0:超时等待timeout ms,如果超时时间到，有多少样点读多少样点。</param>
        public void ReadRawData(ref Int16[] buf, int samplesPerChannel, int timeout)
        {
            _threadException.ReportThreadExceptions();

            // A 2-D temporary lets the shape-checked overload do the read. Its row-major layout
            // equals the interleaved 1-D format, so a byte copy of samplesPerChannel × channels ×
            // 2 bytes moves it. A buf shorter than that makes Buffer.BlockCopy throw.
            Int16[,] temp = new Int16[samplesPerChannel, Channels.Count];
            ReadRawData(ref temp, samplesPerChannel, timeout);

            Buffer.BlockCopy(temp, 0, buf, 0, samplesPerChannel * Channels.Count * 2);

            temp = null;
            GC.Collect();
        }

        /// <summary>
        /// 从内部缓冲器获取数据，将采样速率作为获取数据的速率
        /// </summary>
        /// <param name="buf">用户缓冲区</param>
        /// <param name="timeout">超时时间设置</param>
        public void ReadRawData(ref Int16[] buf, int timeout=-1)
        {
            _threadException.ReportThreadExceptions();
            // buf.Length / channel count scans are read. In Finite mode the total length may not
            // exceed SamplesToAcquire × channels.
            if ((Mode == AIMode.Continuous) || ((Mode == AIMode.Finite) && (buf.Length <= SamplesToAcquire*Channels.Count)))
            {
                ReadRawData(ref buf, buf.Length/Channels.Count, timeout);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采集方式为单点时不能调用ReadRawData（）。");
            }
        }

        /// <summary>
        /// 析构函数：如果AITask没有调用Stop函数，析构函数中调用Stop
        /// </summary>
        ~QUAROVIKAITask()
        {
            //如果AITask没有经过Stop过程中正常结束，主动调用一次Stop()，释放本AITask正常占用的资源
            if (_aiStarted)
            {
                // A task still running when collected is stopped, so the card reservation, the
                // threads and the unmanaged buffer are released.
                Stop();
            }
        }

        #region 流盘预览方法
        /// <summary>
        /// 从预览缓冲区中获取预览数据
        /// </summary>
        /// <param name="buf">用户buffer</param>
        /// <param name="timeout">超时时间</param>
        public void GetRecordPreviewData(ref double[,] buf, int timeout = -1)//该方法是public方法
        {
            // buf must have one column per channel, so Length / channel count equals its row
            // count.
            GetRecordPreviewData(ref buf, buf.Length / Channels.Count, timeout);
        }
        /// <summary>
        /// 获取流盘模式下预览数据
        /// </summary>
        /// <param name="buf">预览数据保存数组</param>
        /// <param name="samplesPerChannel">每通道采样点数</param>
        /// <param name="timeout">超时时间</param>
        public void GetRecordPreviewData(ref double[,] buf, int samplesPerChannel, int timeout)// 该方法是public方法
        {
            // Reads preview copies of recorded blocks under _waitLock, waits for them through
            // EventQueue like ordinary reads, then converts them to volts. A timeout is only
            // logged: the call returns whatever is there, possibly nothing, and leaves unfilled
            // rows of buf untouched.
            _threadException.ReportThreadExceptions();
            //判断数组大小是否满足samplePerChannel的整数倍
            if (buf.GetLength(0) < samplesPerChannel || buf.GetLength(1) != Channels.Count)
            {
                JYLog.Print("GetRecordPreviewData:参数buf的大小不合理");
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "参数buf的大小不合理。"); 
            }
            lock (_waitLock)
            {
                if (Mode != AIMode.Record)
                {
                    JYLog.Print("Not Record Mode cannot call this Method...");
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "只有流盘模式能调用此方法。");
                }
                // Once recording has finished, the preview buffer is no longer fed, so the call is
                // refused.
                if (_recordDone || _taskDone)
                {
                    JYLog.Print("Record is Done...");
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "任务结束时不用获取流盘时预览的数据。");
                }
                if (samplesPerChannel <= 0)
                {
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "数组长度不够。");
                }

                if (buf.GetLength(0) < samplesPerChannel || buf.GetLength(1) < Channels.Count)
                {
                    JYLog.Print(JYLogLevel.ERROR, "User Buffer Error!Buf.GetLength(0)={0}, Buf.GetLength(1)={1}", buf.GetLength(0), buf.GetLength(1));
                    throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "用户缓存错误!缓冲区的行={0}, 缓冲区的列={1}", buf.GetLength(0), buf.GetLength(1));
                }
                // 等待获取的数据足够多 或者 WaitEvent收到信号, 或者 UD_AI_AsyncDblBufferTransfer or Stop（）方法触发,或者超时
                WaitEvent waitChanged = new WaitEvent(() => { return TaskDone || (_localPreviewBuffer.NumOfElement / Channels.Count >= samplesPerChannel); });
                // The condition also wakes on task completion. A timeout is logged and the method
                // carries on with whatever the preview buffer holds.
                if (!waitChanged.EnqueueWait(EventQueue, timeout))
                {
                   JYLog.Print(JYLogLevel.DEBUG, "Timeout...");
                }

                JYLog.Print(JYLogLevel.DEBUG, "_localPreviewBuffer.NumOfElement={0}...", _localPreviewBuffer.NumOfElement);

                //检测是否待获取个数为0
                if (_localPreviewBuffer.NumOfElement <= 0)
                {
                    JYLog.Print(JYLogLevel.DEBUG, "No samples...");
                    return;
                }

                // Takes at most what is present, in whole scans. A request for 500 scans with 700
                // elements over 2 channels yields 350.
                int samplesToGet = Math.Min(samplesPerChannel, _localPreviewBuffer.NumOfElement / Channels.Count);
                // The mutex guards _localPreviewBuffer against the file thread, which trims and
                // refills it. It is released before scaling, so the file thread is held off only
                // for the dequeue.
                if (_previewBufferLock.WaitOne())//负责保护流盘预览数据使其线程安全
                {
                    // _previewDataConvertBuffer is the reusable Int16 staging array allocated in
                    // Start, with one column per channel.
                    _localPreviewBuffer.Dequeue(ref _previewDataConvertBuffer, samplesToGet * Channels.Count);//出队操作时负责保护预览数据的线程安全的锁
                    _previewBufferLock.ReleaseMutex();

                    UInt16[] rangesArray = GetRangeArray();
                    ScaleRawData(_previewDataConvertBuffer, buf, samplesToGet, rangesArray);
                    JYLog.Print(JYLogLevel.DEBUG, "Get Record {0}", samplesToGet);
                }
            }
        }

        /// <summary>
        /// 从流盘的预览缓冲区中获取预览数据
        /// </summary>
        /// <param name="buf">用户缓冲区</param>
        /// <param name="timeout">超时时间</param>
        public void GetRecordPreviewData(ref double[] buf, int timeout = -1)//该方法是public方法
        {
            GetRecordPreviewData(ref buf, buf.Length / Channels.Count, timeout);
        }
        /// <summary>
        /// 获取每通道每个点数据
        /// </summary>
        /// <param name="buf">用户缓冲区</param>
        /// <param name="samplesPerChannel">采样点数</param>
        /// <param name="timeout">超时时间</param>
        public void GetRecordPreviewData(ref double[] buf, int samplesPerChannel, int timeout)// 该方法是public方法
        {
            // A temporary 2-D array is filled from buf first and copied back afterwards. Rows the
            // preview does not supply therefore keep their previous contents in buf.
            if (buf.Length < samplesPerChannel * Channels.Count)
            {
                JYLog.Print("GetRecordPreviewData:参数buf长度不足");
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "参数buf长度不足。"); 
            }
            double[,] tmpBuffer = new double[samplesPerChannel, Channels.Count];

            Buffer.BlockCopy(buf, 0, tmpBuffer, 0, samplesPerChannel * Channels.Count * sizeof(double));
            GetRecordPreviewData(ref tmpBuffer, samplesPerChannel, timeout);
            Buffer.BlockCopy(tmpBuffer, 0, buf, 0, samplesPerChannel * Channels.Count * sizeof(double));
        }
        #endregion


        /// <summary>
        /// 从触发器触发开始，读取多个通道的一个点，并存储到通道数组中
        /// </summary>
        /// <param name="buffer">单个点数据</param>
        public void ReadSinglePoint(ref double[] buffer)
        {
            // Single mode reads one scan on the caller's thread. Start only configures and
            // reserves the card, one driver call samples every channel, the driver converts each
            // code to volts, and Stop releases the reservation. Stop takes lock(this) again, which
            // the monitor allows on the same thread.
            lock (this)
            {
                // buffer receives exactly one voltage per channel, in Channels order.
                if (buffer.Length != Channels.Count)
                {
                    JYLog.Print(JYLogLevel.ERROR, "ReadSinglePoint:读取数据数组元素个数与通道数不匹配");
                    throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "读取数据数组元素个数与通道数不匹配。"); 
                }

                if (Mode == AIMode.Single)
                {
                    Start();
 
                    // The driver writes raw codes into the reused row of _channelValuesArray whose
                    // length equals the channel count. On any driver error the task is stopped
                    // before throwing, so the reservation is not left held.
                    Int16 err = 0;
                    //调用ReadMultiChannel,读取采样值
                    if((err = USB61902Import.UD_AI_ReadMultiChannels(_devHandle.CardID, (UInt16)Channels.Count, GetChannelArray(), GetRangeArray(), _channelValuesArray[(Channels.Count-1)])) < 0)
                    {
                        JYLog.Print(JYLogLevel.ERROR, "UD_AI_ReadMultiChannels Error:{0}", err);
                        Stop();
                        throw new JYDriverException(err, "内部错误。"); 
                    }
                    
                    // Each code is scaled with the range code at the same position, since
                    // GetRangeArray and _channelValuesArray share the Channels order.
                    for (int i = 0; i < Channels.Count; i++)
                    {
                        //将读取的原始数据转换成模拟量
                        if ((err = USB61902Import.UD_AI_VoltScale(_devHandle.CardID, GetRangeArray()[i], _channelValuesArray[Channels.Count - 1][i], out buffer[i])) < 0)
                        {
                            JYLog.Print(JYLogLevel.ERROR, "Voltage Scale Error: {0}", err);
                            Stop();
                            throw new JYDriverException(err, "内部错误。"); 
                        }
                    }
                }
                else
                {
                    // Thrown before Start, so there is nothing to stop.
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "只有采集模式是单点时才能调用ReadSinglePoint()。");
                }
               
                Stop();
            }
        }

        /// <summary>
        /// 从触发器触发开始，读取一个通道的一个点采样值 ，仅当通道数是1个时才能调用
        /// </summary>
        /// <param name="readValue">采样值</param>
        public void ReadSinglePoint(ref double readValue)
        {
            lock (this)
            {
                // Valid only for a Single task with exactly one channel; the array overload does
                // the work.
                if (Mode == AIMode.Single && Channels.Count == 1)
                {
                    double[] tmpReadBuffer = new double[1];
                    ReadSinglePoint(ref tmpReadBuffer);
                    readValue = tmpReadBuffer[0];
                }
                else
                {
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "只有采集模式是单点并且通道数只有一个时才能调用ReadSinglePoint()。");
                }
            }
        }

        /// <summary>
        /// 是否主动获取流盘的状态:以秒为单位的流盘已流数据长度，流盘是否已经完成
        /// </summary>
        /// <param name="recordedLength">已流的数据长度</param>
        /// <param name="recordDone">流盘是否完成</param>
        public void GetRecordStatus(out double recordedLength, out bool recordDone)
        {
            // The values are plain field reads that the file thread updates, so they reflect the
            // last written block. Exceptions from that thread are reported after the values are
            // copied out.
            if (Mode != AIMode.Record)
            {
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "只有是流盘模式才能调用GetRecordStatus()方法。");
            }
            recordedLength = _recordedLength;
            recordDone = _recordDone;
            _threadException.ReportThreadExceptions();
        }

        /// <summary>
        /// 等待AI任务完成
        /// </summary>
        /// <param name="timeout">超时</param>
        /// <returns>任务是否完成</returns>
        public bool WaitUntilDone(int timeout=-1)
        {
            _threadException.ReportThreadExceptions();
            // A task already marked done returns true at once. Otherwise the wait ends when the
            // TaskDone setter signals completion or the timeout expires. Thread exceptions raised
            // meanwhile are reported before the result is returned.
            if (!_taskDone)
            {
                bool ret = _waitUntilDoneEvent.Wait(timeout);
                _threadException.ReportThreadExceptions();
                return ret;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 开始AI任务
        /// </summary>
        public void Start()
        {
            //判断板卡是否已经启动好了，如果已经启动好了则返回
            if (_aiStarted)
            {
                // Repeated Start calls are ignored, including the implicit ones from Finite reads.
                JYLog.Print(JYLogLevel.DEBUG, "AI已经启动，忽略Start");
                return;
            }

            // AIReserved lives on the device object, so this task cannot start while that flag is
            // set.
            if (_devHandle.AIReserved)
            {
                JYLog.Print(JYLogLevel.ERROR, "AI已被占用！");
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "AI已被占用。");
            }

            _isOverflow = false;
            // The channel count must be 1 to 256 before any state is reset.
            if (Channels.Count < 1 || Channels.Count > 256)
            {
                JYLog.Print(JYLogLevel.ERROR, "错误:未添加通道或添加的通道数超过了256");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "未添加通道或添加的通道数超过了256。");
            }
 
            //清空缓冲区
            _samplesFetchedPerChannel = 0;
            // Counters from a previous run are cleared, so completion tests and retrigger offsets
            // start from zero.
            _readyCount = 0;
            _recordDone = false;
            _recordCnt = 0;
            _fetchCnt = 0;
            _finiteRetriggerFetchSamples = 0;
            // Exceptions left from an earlier run are discarded, so the next report concerns this
            // run only.
            _threadException.ClearThreadExceptions();
            // AIConfig programs timing, trigger and terminal mode. It must precede ConfigContAcq,
            // which relies on the retrigger count AIConfig may have adjusted.
            AIConfig();

            //单点采集模式时在这里就返回了，不会执行后边的语句了
            if (Mode == AIMode.Single)
            {
                // Single mode needs no threads, buffers or transfer; it only marks itself started
                // and holds the reservation until Stop.
                _aiStarted = true;
                _devHandle.AIReserved = true;
                return;
            }

            //判断用户定义的AI本地缓冲器长度是否合理
            if ((_bufLenInSamples < (int)(SampleRate * 0.5)) && _bufferLenSetByUser)
            {
                // A user-chosen length must hold at least half a second per channel: at 1000 Hz,
                // 400 samples is refused and 500 accepted.
                JYLog.Print(JYLogLevel.ERROR, "缓冲区设置太小！");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "缓冲区设置太小。");
            }
            else if (!_bufferLenSetByUser)
            {
                // Otherwise the length is set again to 20 seconds of samples at the current rate.
                _bufLenInSamples = (int)(SampleRate * 20);
            }

            //配置AD连续起传读取
            ConfigContAcq();

            //为缓冲区重分配大小
            _localBuffer = new CircularBufferEx<short>(_bufLenInSamples * Channels.Count);
            // The local buffer above holds _bufLenInSamples × channels elements; Record mode adds
            // the file, the preview buffer and the file thread on top of it.
            if (Mode == AIMode.Record)
            {
                // The file block is rate / 20 scans times the channel count, rounded up to a power
                // of two by GetNearest2N. At 1000 Hz with 2 channels, 50 × 2 = 100 elements become
                // a block of 128.
                _recordBlockSize = (int)GetNearest2N((uint)(_adjustedSampleRate / 20) * (uint)Channels.Count);//注意GetNearest2N方法输入参数是u_int类型
                // The preview buffer holds the larger of one block or one second of data; for the
                // same case that is max(128, 2000) = 2000 elements.
                _localPreviewBuffer = new CircularBufferEx<short>(Math.Max(_recordBlockSize, (int)_adjustedSampleRate * Channels.Count));//至少保证能存储1s的数据
                CreateRecordFile();//创建文件
                _previewBufferLock = new Mutex();
                _thdWriteDataFile = new Thread(ThdWriteDataFile);
                _previewDataConvertBuffer = new Int16[_localPreviewBuffer.BufferSize * 2, Channels.Count];//流盘预览数据临时保存数缓存
            }

            //连续采集方式后，AI开始采集数据
            //检测AI在连续采集模式下，是否已经启动，并返回传输状态
            Int16 Err;
            byte Stopped;
            ulong AccessCnt;
            // Any transfer still active on the card is cleared before starting. A failed check
            // frees the transfer buffer ConfigContAcq allocated and closes the record file opened
            // above.
            Err = USB61902Import.UD_AI_AsyncCheck(_devHandle.CardID, out Stopped, out AccessCnt);

            if (Err != 0)
            {
                JYLog.Print(JYLogLevel.WARN, "UD_AI_AsyncCheck Failed! Error Code:{0}", Err);
                Marshal.FreeHGlobal(_AIReadbuffer);
                if (Mode == AIMode.Record)
                    CloseRecordFile();
                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
            }
            else
            {
                if (1 != Stopped)//启动采集前，清掉以前的采集结果或标志
                {
                    UInt32 stopInfo;
                    // Only reached when the card is not already stopped; a negative result follows
                    // the same cleanup as the failed check.
                    Err = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID, out stopInfo);

                    if (Err < 0)
                    {
                        JYLog.Print(JYLogLevel.WARN, "UD_AI_AsyncClear Failed! Error Code:{0}", Err);
                        Marshal.FreeHGlobal(_AIReadbuffer);
                        if (Mode == AIMode.Record)
                            CloseRecordFile();
                        throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                    }
                }
            }

            // The acquire thread is created here but started only after the driver accepts the
            // transfer.
            _thdAcquireData = new Thread(ThdAcquireData);
            // The reservation is taken before the transfer call and given back on its failure path
            // below.
            _devHandle.AIReserved = true;                      //设置AI占用标志

            UInt32 readBlockSize;
            readBlockSize = _AIDoubleBuffSize * (uint)Channels.Count;
            // With retriggering, ConfigContAcq multiplied _AIDoubleBuffSize by the trigger count,
            // and dividing here restores one trigger's worth. For example, 1000 samples rounded to
            // a block of 512 give 1024; times 4 triggers is 4096, times 2 channels is 8192, and
            // divided by 4 gives 2048 elements per trigger. A count of -1 keeps the full size.
            if (_enableRetrigger)
            {
                if (Trigger.ReTriggerCount > 0)
                {
                    readBlockSize = readBlockSize / (uint)Trigger.ReTriggerCount;
                }
            }
            // The card gets the aligned pointer; the raw allocation is kept only for FreeHGlobal.
            Err = USB61902Import.UD_AI_ContReadMultiChannels(_devHandle.CardID, (ushort)Channels.Count, GetChannelArray(), GetRangeArray(),
                _AIReadbuffer_alignment, readBlockSize, 0, 2);
            if (Err == 0)
            {
                JYLog.Print(JYLogLevel.DEBUG, "AI Started OK!");
                // TaskDone = false also sets _aiStarted through the setter. Both happen before the
                // threads start, so their loops do not exit at once.
                TaskDone = false;
                _aiStarted = true;

                //启动数据处理线程
                _thdAcquireData.Priority = System.Threading.ThreadPriority.Highest;
                // As a background thread it does not keep the process alive if Stop is never
                // called.
                _thdAcquireData.IsBackground = true;
                _thdAcquireData.Start();

                if (Mode == AIMode.Record)
                {
                    // The file thread starts after the acquire thread and reads from the same
                    // _localBuffer.
                    _thdWriteDataFile.Start();
                }
            }
            else
            {
                JYLog.Print(JYLogLevel.ERROR, "WD_AI_ContReadMultiChannels Failed! Error Code={0}", Err);
                _devHandle.AIReserved = false;
                Marshal.FreeHGlobal(_AIReadbuffer);
                if (Mode == AIMode.Record)
                    CloseRecordFile();
                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
            }
        }

        /// <summary>
        /// 停止AI任务
        /// </summary>
        public void Stop()
        {
            // Checking and clearing _aiStarted under lock(this) lets only one caller proceed when
            // Stop is reached at the same time from the user, the finalizer or the threads'
            // asynchronous stop actions. Later calls return here, and so does a device whose
            // CardID equals 65535.
            lock (this)
            {
                if (!_aiStarted || (_devHandle.CardID == 65535))
                {
                    JYLog.Print(JYLogLevel.DEBUG, "Stopped! Return...");
                    return;    //防止多次停止
                }
                else
                {
                    _aiStarted = false;    //表示本任务已经已停止
                }
                
            }

            if (_devHandle != null)
            {
                _devHandle.AIReserved = false;            //释放板卡占用标志
            }
            else
            {
                return;
            }
            // Setting the field ends both thread loops, which test TaskDone. It bypasses the
            // setter, so _waitUntilDoneEvent is not signalled here.
            _taskDone = true;

            #region 根据须要等待线程的结束
            // Single mode started no threads and no transfer, so it is finished once the
            // reservation is released.
            if (Mode == AIMode.Single)
            {
                return;
            }

            if (Mode == AIMode.Record)
            {
                // The file thread drains the queue and closes the file before exiting. It gets up
                // to 30 seconds before being aborted.
                if(_thdWriteDataFile.IsAlive)
                {if (!_thdWriteDataFile.Join(30000))
                    {
                        _thdWriteDataFile.Abort();
                        JYLog.Print(JYLogLevel.DEBUG, "WriteDataFile Thread Exit Abnormally...");
                    }
                }
                JYLog.Print(JYLogLevel.DEBUG, "WriteDataFile Thread Exit OK...");
            }

            // The acquire thread leaves its loop on _taskDone; it is joined before the transfer is
            // cleared and its buffer freed.
            if (_thdAcquireData.IsAlive)
                _thdAcquireData.Join();
            // From here both threads have finished, so the card transfer and the shared buffer are
            // no longer read by anything else.
            JYLog.Print("Acquire Thread Exit OK...");
            #endregion

            if (_devHandle == null)
            {
                return;
            }
            UInt32 accessCnt;
            // Stops the asynchronous transfer on the card; this happens only after the file and
            // acquire threads have finished with the shared buffers.
            Int16 err = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID, out accessCnt);

            if (err < 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "UD_AI_AsyncClear Failed! Error Code:{0}", err);
                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
            }

            JYLog.Print(JYLogLevel.DEBUG, "UD_AI_AsyncClear OK...");

            //释放存储数据的空间
            Marshal.FreeHGlobal(_AIReadbuffer);
            _AIReadbuffer = IntPtr.Zero;

            // Errors recorded by the threads during the run surface here, after cleanup has
            // finished.
            _threadException.ReportThreadExceptions();
        }
        /// <summary>
        /// 数据采集线程
        /// </summary>
        private void ThdAcquireData()
        {
            // Polls the card until TaskDone. Each FetchBuffer result is queued into _localBuffer,
            // Finite completion is detected, and waiting readers are re-tested. Any failure is
            // stored in _threadException and ends the task: the loop marks it done and runs Stop
            // on another thread, because Stop joins this thread and cannot be called from it.
            JYLog.Print("AI Task Started...");

            // One fetch returns half the transfer buffer in double-buffer mode and the whole
            // buffer otherwise. With _AIDoubleBuffSize 2048 and 2 channels that is 2048 or 4096
            // elements.
            Int16[] retBuffer = new Int16[_enableAIDbfMode ? _AIDoubleBuffSize * Channels.Count / 2 : _AIDoubleBuffSize * Channels.Count];
            bool stopped = false;
            // Stop is invoked asynchronously, and any exception it throws is kept for the caller
            // instead of ending this thread.
            Action stopAction = new Action(() =>
            {
                try
                {
                    Stop();
                }
                catch (Exception ex)
                {
                    _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));

                }
                return;
            });

            while (!TaskDone)
            {
                int retSamples = 0;
                try
                {
                    // retSamples counts Int16 elements across all channels, and is 0 when the card
                    // has nothing ready.
                    retSamples = FetchBuffer(ref retBuffer, out stopped);
                }
                catch (Exception ex)
                {
                    // A failed driver call ends the task as a failed enqueue does below.
                    _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
                    stopAction.BeginInvoke(null, null);
                    TaskDone = true;
                }
                if (retSamples > 0)
                {
                    try
                    {
                        if (_enableRetrigger)
                        {
                            // 填充缓冲的时候无法保证填充的数据都是SamplesToAcquire*Channels.Count的倍数，只有在SamplesToAcquire*Channels.Count倍数时，重触发的重触发点才准确
                            int requestSize = (int)GetNearestOfMBlocksize((uint)SamplesToAcquire, _devHandle.AIDBFBlockSize);

                            // Without double buffering, FetchBuffer copies everything transferred
                            // so far, so the newest trigger is the last requestSize × channels
                            // elements; Take then drops the block-rounding padding. With
                            // SamplesToAcquire 1000 rounded to 1024 and 2 channels, the count
                            // after the second trigger is 4096, so elements 2048 to 4047 are
                            // queued. With double-buffer retriggering the count stays 0, the
                            // negative skip removes nothing, and the first SamplesToAcquire ×
                            // channels elements of the half are queued.
                            EnQueueElems(retBuffer.Skip(_finiteRetriggerFetchSamples - requestSize * Channels.Count).Take(SamplesToAcquire * Channels.Count).ToArray());
                        }
                        else
                        {
                            // Whole fetched blocks are queued, so a Finite run can queue more than
                            // SamplesToAcquire scans when its buffer was rounded up to a block
                            // multiple.
                            _samplesFetchedPerChannel += retSamples / Channels.Count;
                            EnQueueElems(retBuffer);
                        }
                    }
                    catch (Exception ex)
                    {
                        JYLog.Print(JYLogLevel.ERROR, "ThdAcquireData 发生未知错误");
                        _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));

                        //停止任务
                        stopAction.BeginInvoke(null, null);
                        TaskDone = true;
                    }

                    //有限个点的采样是否完成
                    if (Mode == AIMode.Finite)
                    {
                        // Retriggered Finite runs end on the card's stop flag, because
                        // _samplesFetchedPerChannel is not advanced on that path.
                        if (_enableRetrigger)
                        {
                            if (stopped)
                            {
                                JYLog.Print(JYLogLevel.DEBUG, "Finite Task Done!_enableRetrigger = {0},stopped = {1}", _enableRetrigger, stopped);
                                stopAction.BeginInvoke(null, null);
                                TaskDone = true;
                            }
                        }
                        else if (_samplesFetchedPerChannel >= SamplesToAcquire)
                        {
                            JYLog.Print(JYLogLevel.DEBUG, "Finite Task Done!");
                            // Stop is requested first and TaskDone set after. The loop then exits
                            // at its next test, which lets Stop's join on this thread complete.
                            stopAction.BeginInvoke(null, null);
                            TaskDone = true;
                        }
                    }

                    // 当每获取一块数据后 尝试通知获取数据的“事件”; 当出现数据缓冲区溢出或者数据获取/分配失败的时候 也必须通知获取数据的“事件”
                    ActivateWaitEvents();
                }
                // A 1 ms pause between polls keeps the loop from spinning while the card has no
                // data.
                Thread.Sleep(1);
            }

            //当数据获取线程准备退出的时候 也必须通知获取数据的“事件”
            ActivateWaitEvents();
            JYLog.Print(JYLogLevel.DEBUG, "Fetch data Thread Exit!");
        }
        /// <summary>
        /// 写入文件线程
        /// </summary>
        private void ThdWriteDataFile()
        {
            // Record-mode writer. It waits up to 100 ms at a time for a full block in
            // _localBuffer, writes the block to the file as raw Int16 bytes, updates the recorded
            // length and copies the block into the preview buffer. After the loop it drains what
            // remains, bounded by Record.Length for Finite records, then marks the record done and
            // closes the file. The file holds interleaved raw codes in scan order with no header.
            byte[] buffer = new byte[_recordBlockSize * 2];
            short[] dataDequeueBuffer = new short[_recordBlockSize];
            Int16[] dequeueBuffer = new Int16[_recordBlockSize];
            // Counts elements across all channels; _recordedLength is derived from it. With 2
            // channels at 1000 Hz, 12800 elements give 6.4 seconds.
            long totalSamplesRecorded = 0;

            while (!TaskDone)
            {
                // Each pass builds a fresh condition and queues it; a timed-out wait simply leads
                // to the next pass.
                WaitEvent waitChanged = new WaitEvent(() => { return TaskDone || (_localBuffer.NumOfElement >= _recordBlockSize); });

                try
                {
                    //最多等待100ms
                    if (waitChanged.EnqueueWait(EventQueue, 100))
                    {
                        // 队列里面的数据足够写入 或者 WaitEvent“事件”收到信号 或者 停止线程被触发,  或者超时
                        if (!TaskDone && _localBuffer.NumOfElement >= _recordBlockSize)
                        {
                            // TaskDone is tested again because Stop can end the task between the
                            // wake-up and here. Any remaining data is then written by the drain
                            // after the loop.
                            _recordCnt += _recordBlockSize;

                            _localBuffer.Dequeue(ref dataDequeueBuffer, _recordBlockSize);//获取数据

                            // The block is copied to bytes in memory order before BinaryWriter
                            // writes it.
                            Buffer.BlockCopy(dataDequeueBuffer, 0, buffer, 0, _recordBlockSize * 2);
                            WriteDataToFile(buffer, 0, _recordBlockSize * 2);//写文件

                            totalSamplesRecorded += _recordBlockSize;
                            _recordedLength = (double)totalSamplesRecorded / Channels.Count / _adjustedSampleRate;

                            //将数据存储到预览队列中 线程安全
                            if (_previewBufferLock.WaitOne(1))
                            {
                                // If the preview mutex is not obtained within 1 ms, this block is
                                // skipped for preview but still written to the file. When free
                                // room is below one block, the oldest data is discarded in whole
                                // scans: with a block of 128, 50 free and 2 channels, (78 / 2 + 1)
                                // × 2 = 80 elements are dropped.
                                if (_localPreviewBuffer.CurrentCapacity < _recordBlockSize)
                                {
                                    if (((_recordBlockSize - _localPreviewBuffer.CurrentCapacity) / Channels.Count + 1) * Channels.Count < dequeueBuffer.Length)
                                    {
                                        _localPreviewBuffer.Dequeue(ref dequeueBuffer, ((_recordBlockSize - _localPreviewBuffer.CurrentCapacity) / Channels.Count + 1) * Channels.Count);//5 / Channels.Count的商代表要消耗对少个Channels个元素，+1代表要能整除
                                    }
                                    else//回避要出队的个数大于缓冲器缓冲区的bug，先出队要出队的个数整除Channels.Count的元素，再出队Channels.Count个元素
                                    {
                                        // When the drop count would reach the length of
                                        // dequeueBuffer, it is split. The whole-scan part goes
                                        // first, then one extra scan into a throwaway array, which
                                        // gives the same total.
                                        _localPreviewBuffer.Dequeue(ref dequeueBuffer, (_recordBlockSize - _localPreviewBuffer.CurrentCapacity) / Channels.Count * Channels.Count);

                                        Int16[] unUseBuffer = new Int16[Channels.Count];
                                        _localPreviewBuffer.Dequeue(ref unUseBuffer, Channels.Count);
                                    }
                                }
                                // The block enters the preview buffer only after room has been
                                // made, so preview callers always see whole scans.
                                _localPreviewBuffer.Enqueue(dataDequeueBuffer, _recordBlockSize);
                                _previewBufferLock.ReleaseMutex();
                                // Wakes preview callers waiting for enough data.
                                ActivateWaitEvents();
                            }

                            //Num of sec record
                            if (Record.Mode == RecordMode.Finite && _recordedLength >= Record.Length)
                            {
                                // A Finite record ends itself by setting TaskDone, which also
                                // stops the acquire loop and wakes all waiters.
                                JYLog.Print("Record 完成数据采集");
                                TaskDone = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
                }
            }//while end

            //有限长度结束后请如果还未调用Stop()，则调用一次
            if (Record.Mode == RecordMode.Finite)
            {
                // Stop joins this thread, so it is started asynchronously and waits for this
                // thread to finish draining.
                Action stopaction = new Action(Stop);
                stopaction.BeginInvoke(null, null);
            }

            //Stop()方法调用后，需要继续将队列里内容传输完毕才能终止线程
            try
            {
                // After an early Stop, a Finite record keeps writing queued data until it reaches
                // Record.Length or the queue is empty. Each chunk is limited to the remaining time
                // converted to elements, rounded up, and to the size of the scratch buffer. With
                // 0.01 s left at 1000 Hz and 2 channels, at most 20 elements are written.
                if (Record.Mode == RecordMode.Finite && _recordedLength < Record.Length && _localBuffer.NumOfElement > 0)
                {
                    while (_recordedLength < Record.Length && _localBuffer.NumOfElement > 0)
                    {
                        // A fraction of an element left counts as one, so each pass writes at least one.
                        int numOfElements = Math.Min(_localBuffer.NumOfElement, (int)Math.Ceiling((Record.Length - _recordedLength) * _adjustedSampleRate * Channels.Count));
                        numOfElements = Math.Min(numOfElements, dequeueBuffer.Length);
                        _localBuffer.Dequeue(ref dequeueBuffer, numOfElements);
                        Buffer.BlockCopy(dequeueBuffer, 0, buffer, 0, numOfElements * 2);
                        WriteDataToFile(buffer, 0, numOfElements * 2);

                        totalSamplesRecorded += numOfElements;
                        _recordedLength = (double)totalSamplesRecorded / Channels.Count / _adjustedSampleRate;
                    }
                }
                else if (Record.Mode == RecordMode.Infinite)
                {
                    // An Infinite record writes everything still queued, up to one block at a
                    // time.
                    while (_localBuffer.NumOfElement > 0)
                    {
                        int numOfElements = Math.Min(_localBuffer.NumOfElement, _recordBlockSize);
                        _localBuffer.Dequeue(ref dequeueBuffer, numOfElements);
                        Buffer.BlockCopy(dequeueBuffer, 0, buffer, 0, numOfElements * 2);
                        WriteDataToFile(buffer, 0, numOfElements * 2);

                        totalSamplesRecorded += numOfElements;
                        _recordedLength = (double)totalSamplesRecorded / Channels.Count / _adjustedSampleRate;
                    }
                }
                // _recordDone is what GetRecordStatus reports and what GetRecordPreviewData checks
                // to refuse further previews.
                if (Mode == AIMode.Record)
                {
                    _recordDone = true;
                }

            }
            catch (Exception ex)
            {
                _threadException.AppendThreadException(new JYDriverException("Inner Exception", ex));
            }

            try
            {
                // The file is closed on every way out of the thread, and a failure to close is
                // only logged.
                CloseRecordFile();
            }
            catch (Exception ex)
            {
                JYLog.Print(ex.Message);
            }
        }
        /// <summary>
        /// 把数据入存储队列
        /// </summary>
        /// <param name="buffer">要存储的数据</param>
        private void EnQueueElems(Int16[] buffer)
        {
            // Capacity is _bufLenInSamples × channels elements. A block that would exceed it is
            // dropped whole rather than partly stored. For example, with room for 40000 elements,
            // 39000 queued and a 2048-element block arriving, the block is discarded.
            if ((_localBuffer.NumOfElement + buffer.Length) > _bufLenInSamples * Channels.Count)//缓冲区中获取的数据加当前的数据会溢出
            {
                // The flag makes the next read throw BufferOverflow after it has delivered its
                // data.
                _isOverflow = true;

                return;
            }
            _localBuffer.Enqueue(buffer);
        }
        /// <summary>
        /// 唤醒获取获取数据的等待队列
        /// </summary>
        private void ActivateWaitEvents()
        {
            int i = 0;
            // The acquire and file threads both call this, and readers enqueue, under the queue's
            // lock. The count is read once and entries that are not signalled are queued again, so
            // each entry present at the start is visited once and an unmet wait stays queued.
            lock (EventQueue)
            {
                for (int count = EventQueue.Count; i < count; i++)
                {
                    WaitEvent waitEvent = EventQueue.Dequeue();              // 获取当前的waitEvent
                    if (waitEvent == null || !waitEvent.IsEnabled)                   // 如果waitEvent为null或者 不再监听状态,只是将其出队并不将其加入队列
                    {
                        continue;
                    }

                    // ConditionHandler runs on the calling thread, either the acquire or the file
                    // thread, while EventQueue is locked.
                    if (TaskDone || waitEvent.ConditionHandler())            // 当AI Task结束或者waitEvent等到事件，将其出队后设为信号
                    {
                        waitEvent.Set();
                    }
                    else
                    {
                        EventQueue.Enqueue(waitEvent);             // 当AI Task未结束或者waitEvent未等到事件，将其重新加队列
                    }
                }
            }
            
        }
        /// <summary>
        /// 创建文件
        /// </summary>
        /// <returns>异常码</returns>
        private int CreateRecordFile()
        {
            // FileMode.Create overwrites any existing file at Record.FilePath. A bad path throws
            // out of Start before any thread is started.
            _fs = new FileStream(Record.FilePath, FileMode.Create);
            _wt = new BinaryWriter(_fs);
            return JYErrorCode.NoError;
        }
        /// <summary>
        /// 往文件中写入数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="index">起始位置</param>
        /// <param name="count">写个数</param>
        /// <returns></returns>
        private int WriteDataToFile(byte[] data, int index, int count)
        {
            if (data == null)
            {
                throw new ArgumentException("data parameter cannot be null!");
            }

            // Bytes are written through the BinaryWriter with no framing, and NoError is returned
            // whenever the write does not throw.
            _wt.Write(data, index, count);

            return JYErrorCode.NoError;
        }
        /// <summary>
        /// 文件结束处理
        /// </summary>
        /// <returns>异常码</returns>
        private int CloseRecordFile()
        {
            // The writer is closed before its underlying stream.
            _wt.Close();
            _fs.Close();
            return JYErrorCode.NoError;
        }
        /// <summary>
        /// 获取相应的幅值范函数参数：量程码数组，量程上限数组，量程下限数组，载入的通道数目
        /// </summary>
        /// <param name="rangeLow">AD量程下限</param>
        /// <param name="rangeHigh">AD量程上限</param>
        /// <returns>异常码或范围码</returns>
        private int GetVendorRange(double rangeLow, double rangeHigh)
        {
            // The limits must be ordered and lie inside ±10 V. The smallest of four symmetric
            // spans that contains both limits is chosen, testing from the narrowest up. For
            // example, (-0.5, 0.5) fails the ±0.2 V test and gets code 10, (0, 5) gets code 1, and
            // (-10, 10.5) is rejected.
            if (rangeLow >= rangeHigh || rangeLow < -10 || rangeHigh > 10)
            {
                return JYErrorCode.ErrorParam;
            }

            if (rangeLow >= -0.2 && rangeHigh <= 0.2)
            {
                return 25;//±0.2V
            }

            if (rangeLow >= -1 && rangeHigh <= 1)
            {
                return 10;//±1V
            }

            if (rangeLow >= -2 && rangeHigh <= 2)
            {
                return 23;//±2V
            }

            return 1;//±10V
        }
        /// <summary>
        /// 量程码转换成量程范围
        /// </summary>
        /// <param name="AD_Range">量程码</param>
        /// <returns>量程范围</returns>
        private double FullRange(int AD_Range)
        {
            // Converts a range code to its full span in volts, high minus low. AIConfig divides
            // the analog trigger level by this span.
            switch (AD_Range)
            {
                case 25:
                    return 0.4;
                case 10:
                    return 2;
                case 23:
                    return 4;
                case 1:
                    return 20;
                default:
                    JYLog.Print(JYLogLevel.ERROR, "FullRange：不是软件原厂驱动中的量程");
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "不是软件原厂驱动中的量程。");
            }
        }
        /// <summary>
        /// 配置AD参数
        /// </summary>
        private void AIConfig()
        {
            // Builds the two configuration words for the card: config carries clock source and
            // terminal mode, and trigger carries type, edge, delay, retrigger and source bits.
            // Timing is programmed first with its own call. The final configuration call is made
            // in every mode, but in Single mode only the terminal bits are set.
            Int16 err = 0;
            UInt32 scanInterval = 0, triggerDelayCounts = 0, reTriggerCount = 0;
            UInt16 config = 0, trigger = 0;
            UInt32 counterInterval = 0;
            uint triggerLevel = 0;

            // Retriggering is off unless the trigger section below turns it on, so a previous
            // run's setting does not carry over.
            _enableRetrigger = false;
            if (Mode != AIMode.Single)
            {
                //参数检查
                double maxSampleRate = _devHandle.IsAISync ? _devHandle.MaxSampleRateSingleChannel : _devHandle.MaxSampleRateSingleChannel / Channels.Count;
                // When IsAISync is false, the single-channel maximum is divided by the channel
                // count; a 200 kHz limit over 4 channels allows 50 kHz.
                if (_adjustedSampleRate > maxSampleRate)
                {
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采样速率超过最大值。");
                }

                if (_adjustedSampleRate <= 0)
                {
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采样速率应该大于0。");
                }

                // Only the internal or external clock source is accepted; the external choice sets
                // its bit in config.
                switch (ClockSource)
                {
                    case AIClockSource.Internal:
                        config |= 0;        //内部时钟
                        break;
                    case AIClockSource.External:
                        config |= 128;      //外部时钟
                        break;
                    default:
                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "信号源只能选择内部或者外部。");
                }

                //启动AD接口时，设定定时计数器0和计数器1的对应分频系数，计算公式为：计数器分频比 = 曼切斯特时钟频率 / 采样频率（样点间隔）
                scanInterval = (uint)(_devHandle.BoardClkRate / SampleRate);
                // scanInterval is the number of clock ticks per scan. By default the channel
                // conversions are spread evenly across it: 1000 ticks over 4 channels gives 250
                // ticks between channels. A positive SamplingInterval, in microseconds, is
                // converted to ticks instead and must lie between 320 ticks and that even spacing.
                if (Advanced.SamplingInterval <= 0)
                {
                    counterInterval = scanInterval / (uint)Channels.Count;
                }
                else
                {
                    counterInterval = (UInt32)(_devHandle.BoardClkRate * Advanced.SamplingInterval / 1000000);
                    if (counterInterval > scanInterval / Channels.Count || counterInterval < 320)
                    {
                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, @"采样间隔必须在 4us and {0}us之间", (uint)((scanInterval / Channels.Count) / _devHandle.BoardClkRate * 1000000));
                    }
                }

                if ((err = USB61902Import.UD_AI_1902_CounterInterval(_devHandle.CardID, scanInterval, counterInterval)) != 0)
                {
                    throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                }          

                //重置触发次数：重触发情况下，n次模拟触发后，继续重触发的次数（-1代表持续监测并重触发，0代表没有重触发）
                if (Trigger.ReTriggerCount == 1)
                {
                    // A retrigger count of 1 becomes 0 on the caller's Trigger object, so a single
                    // trigger is treated as no retriggering and the object reads 0 afterwards.
                    // ConfigContAcq then sizes a plain Finite buffer.
                    Trigger.ReTriggerCount--;
                }

                // Immediate triggering skips this section and leaves the trigger word, delay and
                // retrigger values at zero.
                if (Trigger.Type != AITriggerType.Immediate)
                {
                    //触发配置
                    switch (Trigger.Type)
                    {
                        case AITriggerType.Analog:                      //模拟触发
                            if (Trigger.Analog.Condition == AIAnalogTriggerCondition.AboveLevel)
                            {
                                trigger |= 64;
                            }
                            else
                            {
                                trigger |= 0;
                            }
                            break;
                        case AITriggerType.Digital:                     //数字触发
                            // Gated digital triggering requires the AITG source and forbids
                            // retriggering; the gate polarity selects the bit pattern.
                            switch (Trigger.Digital.Gate)               //Gate方式，忽略模拟触发
                            {
                                case AITriggerGate.HighActive:
                                    trigger |= 128;      //为数字触发
                                    trigger |= 0;
                                    if (Trigger.Digital.Source != AIDigitalTriggerSource.AITG)
                                    {
                                        JYLog.Print("Source must be configured as ExtDigital when GatedTrigger.");
                                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "当Gate使能时触发源必须是外部数字触发。");
                                    }
                                    if (Trigger.ReTriggerCount != 0)
                                    {
                                        JYLog.Print(JYLogLevel.ERROR, "Gate使能的情况下不支持重触发");
                                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "Gate使能的情况下不支持重触发。");
                                    }
                                    break;
                                case AITriggerGate.LowActive:
                                    trigger |= 128;      //为数字触发
                                    trigger |= 64;
                                    if (Trigger.Digital.Source != AIDigitalTriggerSource.AITG)
                                    {
                                        JYLog.Print("Source must be configured as ExtDigital when GatedTrigger.");
                                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "当Gate使能时触发源必须是外部数字触发。");
                                    }
                                    if (Trigger.ReTriggerCount != 0)
                                    {
                                        JYLog.Print(JYLogLevel.ERROR, "Gate使能的情况下不支持重触发");
                                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "Gate使能的情况下不支持重触发。");
                                    }
                                    break;
                                case AITriggerGate.None:        //不选择Gate方式
                                    if (Trigger.Digital.Edge == AIDigitalTriggerEdge.Rising)
                                    {
                                        trigger |= 64;
                                    }
                                    else
                                    {
                                        trigger |= 0;
                                    }
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                        case AITriggerType.Immediate:               //立即触发
                            break;
                    }


                    //DelayCounts：延迟计数，即从启动 AD 起传后经过多少个时钟周期才可以开始启动 AD 模拟触发
                    if (Trigger.Digital.Gate == AITriggerGate.None)
                    {
                        // The delay applies only without a gate. It is given in microseconds and
                        // converted to clock ticks; for example, 100 µs at a 1 MHz clock is 100
                        // ticks.
                        if (Trigger.Delay == 0)
                        {
                            trigger |= 0; //立即触发
                        }
                        else if (Trigger.Delay > 0)
                        {
                            trigger |= 256; //延迟触发
                            triggerDelayCounts = (UInt32)(_devHandle.BoardClkRate * Trigger.Delay / 1000000);
                        }
                        else
                        {
                            JYLog.Print(JYLogLevel.ERROR, "Delay={0}", Trigger.Delay);
                            throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "Gate使能的情况下不支持重触发。"); 
                        }
                    }
                    // Retriggering is allowed only in Finite mode. A positive count is passed to
                    // the card as it is. A negative count passes 0 together with the retrigger
                    // bit, which the comment above describes as retriggering without end.
                    if (Trigger.ReTriggerCount != 0)
                    {
                        if (Mode != AIMode.Finite)
                        {
                            JYLog.Print(JYLogLevel.ERROR, "重触发只支持有限点模式");
                            throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "重触发只支持有限点模式。");
                        }
                        else if (Trigger.ReTriggerCount > 0)
                        {
                            reTriggerCount = (UInt32)Trigger.ReTriggerCount;
                            trigger |= 512; //重触发
                            _enableRetrigger = true;
                        }
                        else if (Trigger.ReTriggerCount < 0)
                        {
                            reTriggerCount = 0;
                            trigger |= 512; //重触发
                            _enableRetrigger = true;
                        }
                    }
                    else
                    {
                        reTriggerCount = 0;
                        _enableRetrigger = false;
                    }

                }//end Trigger.Type != AITriggerType.Immediate

                //TriggerType 模拟触发，数字触发，立即触发
                switch (Trigger.Type)
                {
                    case AITriggerType.Immediate:
                        break;
                    case AITriggerType.Digital:
                        trigger |= 49;
                        break;
                    case AITriggerType.Analog:

                        // In pseudodifferential mode only CH0 to CH7 can be the analog trigger
                        // source.
                        if (Channels[0].Terminal == AITerminal.Pseudodifferential && Trigger.Analog.Source > AIAnalogTriggerSource.CH7)
                        {
                            JYLog.Print(JYLogLevel.ERROR, "伪差分配置，模拟触发源：CH0~CH7");
                            throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "伪差分配置，模拟触发源：CH0~CH7。");
                        }
                        int index;
                        switch (Trigger.Analog.Source)
                        {
                            case AIAnalogTriggerSource.CH0:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 0; });
                                trigger |= 32;
                                // Each channel case finds the source among the added channels and
                                // scales the level to 65536 codes over that channel's full span.
                                // For example, 1 V on a ±2 V channel gives 65536 × 1 / 4 = 16384.
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));

                                break;
                            case AIAnalogTriggerSource.CH1:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 1; });
                                trigger |= 33;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));

                                break;
                            case AIAnalogTriggerSource.CH2:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 2; });
                                trigger |= 34;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH3:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 3; });
                                trigger |= 35;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH4:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 4; });
                                trigger |= 36;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH5:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 5; });
                                trigger |= 37;                               
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH6:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 6; });
                                trigger |= 38;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH7:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 7; });
                                trigger |= 39;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH8:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 8; });
                                trigger |= 40;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH9:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 9; });
                                trigger |= 41;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH10:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 10; });
                                trigger |= 42;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH11:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 11; });
                                trigger |= 43;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH12:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 12; });
                                trigger |= 44;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH13:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 13; });
                                trigger |= 45;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH14:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 14; });
                                trigger |= 46;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            case AIAnalogTriggerSource.CH15:
                                index = Channels.FindIndex((t) => { return t.ChannelID == 15; });
                                trigger |= 47;
                                triggerLevel = (uint)(65536 * (Trigger.Analog.Level / FullRange(GetVendorRange(Channels[index].RangeLow, Channels[index].RangeHigh))));
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        break;
                    default:
                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "触发模式只能选模拟触发，数字触发，立即触发。");
                }//end switch(Trigger.Type)
            }
            // The terminal mode of the first channel is used for all channels, which AddChannel's
            // consistency check makes valid.
            switch (Channels[0].Terminal)
            {
                case AITerminal.RSE:
                    config |= 1;
                    break;
                case AITerminal.NRSE:
                    config |= 0;
                    break;
                case AITerminal.Pseudodifferential:
                    config |= 2;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Delay counts, retrigger count and trigger level all go to the card in this one call.
            if ((err = USB61902Import.UD_AI_1902_Config(_devHandle.CardID, config, trigger, triggerLevel, reTriggerCount, triggerDelayCounts)) < 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
            }
        }
        /// <summary>
        /// 将原始数据转换为电压值，存入一维缓存
        /// </summary>
        /// <param name="rawData">原始数据二维缓存</param>
        /// <param name="scaledData">scaledData一维AI缓存</param>
        /// <param name="samples">样本数</param>
        /// <param name="scaleRange">量程码</param>
        private void ScaleRawData(Int16[,] rawData, double[] scaledData, int samples, UInt16[] scaleRange)
        {
            // Converts raw codes to volts in software as code / 32768 × the half-span of the range
            // code, writing interleaved scans. With 2 channels, scan i of channel j lands at i × 2
            // + j. A code of 16384 on range code 1 gives 0.5 × 10 = 5 V.
            if (scaleRange.Length != rawData.GetLength(1))
            {
                JYLog.Print("scale range error!");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "原始数据长度和Scale转换数据长度不等。");
            }

            int numOfChannels = Channels.Count;
            // The number of scans converted is the smaller of the scans held in rawData and the
            // requested count.
            int numOfScans = Math.Min(rawData.Length / Channels.Count, samples);

            for (int j = 0; j < numOfChannels; j++)
            {
                UInt16 gain = scaleRange[j];
                switch (gain)
                {
                    case 1:
                        for (int i = 0; i < numOfScans; i++)
                        {
                            scaledData[i * numOfChannels + j] = rawData[i, j] / ((double)65536 / 2) * 10;
                        }
                        break;
                    case 23:
                        for (int i = 0; i < numOfScans; i++)
                        {
                            scaledData[i * numOfChannels + j] = rawData[i, j] / ((double)65536 / 2) * 2;
                        }
                        break;
                    case 10:
                        for (int i = 0; i < numOfScans; i++)
                        {
                            scaledData[i * numOfChannels + j] = rawData[i, j] / ((double)65536 / 2) * 1;
                        }
                        break;
                    case 25:
                        for (int i = 0; i < numOfScans; i++)
                        {
                            scaledData[i * numOfChannels + j] = rawData[i, j] / ((double)65536 / 2) * 0.2;
                        }
                        break;
                    default:
                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "输入的幅值范围不正确。");
                }
            }
        }
        /// <summary>
        /// 将原始数据转换为电压值，存入非托管缓存
        /// </summary>
        /// <param name="rawData">rawdata一维AI缓存</param>
        /// <param name="scaledData">scaledData一维AI缓存</param>
        /// <param name="samples">样本数</param>
        private unsafe void ScaleRawData(IntPtr rawData, IntPtr scaledData, int samples)
        {
            // Converts through the driver one element at a time. Each Int16 is read as its UInt16
            // bit pattern, and doubles are written at 8-byte strides in the same interleaved
            // position. Both buffers must hold samples × channels elements, and a driver error
            // aborts with its code.
            Int16 err = 0;
            int numOfScans = samples;
            int numOfChannels = Channels.Count;
            double voltage = 0;
            UInt16[] range = GetRangeArray();
            for (int j = 0; j < numOfChannels; j++)
            {
                for (int i = 0; i < numOfScans; i++)
                {
                    if ((err = USB61902Import.UD_AI_VoltScale(_devHandle.CardID, range[j], *(UInt16*)((Int16*)rawData + i * numOfChannels + j),
                                                                out voltage)) < 0 )
                    {
                        throw new JYDriverException(JYDriverExceptionPublic.InterError, " API调用异常（内部错误（{0}））", err);
                    }

                    *(double*)((Int64*)scaledData + i * numOfChannels + j) = voltage;
                }
            }
        }
        /// <summary>
        /// 转换缓存原始Raw数据到用户缓存
        /// </summary>
        /// <param name="rawData">原始数据缓存</param>
        /// <param name="scaledData">用户空间缓冲器</param>
        /// <param name="samples">样本数</param>
        /// <param name="scaleRange">用户范围</param>
        private void ScaleRawData(Int16[,] rawData, double[,] scaledData, int samples, UInt16[] scaleRange)
        {
            // Uses the same software formula as the 1-D overload but keeps the [scan, channel]
            // layout; the channel count comes from rawData's columns.
            if (scaleRange.Length != rawData.GetLength(1))
            {
                JYLog.Print("scale range error!");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "原始数据长度和Scale转换数据长度不等。");
            }

            int numOfChannels = rawData.GetLength(1);
            // Rows beyond the requested count are left unconverted, and so are the matching rows
            // of scaledData.
            int numOfScans = Math.Min(rawData.GetLength(0), samples);

            for (int j = 0; j < numOfChannels; j++)
            {
                UInt16 gain = scaleRange[j];
                switch (gain)
                {
                    case 1:
                        for (int i = 0; i < numOfScans; i++)
                        {
                            scaledData[i, j] = rawData[i, j] / ((double)65536 / 2) * 10;
                        }
                        break;
                    case 23:
                        for (int i = 0; i < numOfScans; i++)
                        {
                            scaledData[i, j] = rawData[i, j] / ((double)65536 / 2) * 2;
                        }
                        break;
                    case 10:
                        for (int i = 0; i < numOfScans; i++)
                        {
                            scaledData[i, j] = rawData[i, j] / ((double)65536 / 2) * 1;
                        }
                        break;
                    case 25:
                        for (int i = 0; i < numOfScans; i++)
                        {
                            scaledData[i, j] = rawData[i, j] / ((double)65536 / 2) * 0.2;
                        }
                        break;
                    default:
                        throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "输入的幅值范围不正确。");
                }
            }
        }
        /// <summary>
        /// 从内核驱动缓冲区读取数据
        /// </summary>
        /// <param name="retbuffer">存储数据的数组</param>
        /// <returns>异常码或数据大小</returns>
        private int FetchBuffer(ref Int16[] retbuffer, out bool stopped)
        {
            // Polls the card once and copies any completed data into retbuffer. It returns the
            // number of Int16 elements copied, or 0 when nothing is ready, and sets stopped from
            // the card's stop flag. Four paths follow from double-buffer mode and retriggering.
            // Driver errors are recorded and rethrown, except a failed half-ready check, which is
            // recorded and returns 0 so that polling continues.
            Int16 Err = 0;
            stopped = false;

            if (_enableAIDbfMode)//如果是双缓冲模式
            {
                byte readyFlag, stopFlag;
                uint retrigTotalCount;

                if (_enableRetrigger)
                {
                    // Double-buffer retriggering: each ready half holds _AIDoubleBuffSize ×
                    // channels / 2 elements, which ConfigContAcq sized to one trigger's block.
                    Err = USB61902Import.UD_AI_AsyncReTrigNextReady(_devHandle.CardID, out readyFlag, out stopFlag, out retrigTotalCount);
                    stopped = (stopFlag == 1);
                    if (Err == JYErrorCode.NoError)
                    {

                        if (readyFlag == 1)
                        {
                            Err = USB61902Import.UD_AI_AsyncDblBufferTransfer(_devHandle.CardID, _AIReadbuffer_alignment);
                            if (Err != 0)
                            {
                                _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                            }

                            Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0, (int)(_AIDoubleBuffSize * Channels.Count / 2));
                        }


                        // This stop test runs even when no half was ready, so the last call can
                        // clear the card's transfer and then return 0.
                        if (stopFlag == 1)
                        {
                            Err = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID, out retrigTotalCount);
                            if (Err != 0)
                            {
                                _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                            }
                        }

                        if (readyFlag != 1)
                        {
                            return 0;
                        }

                        return (int)(_AIDoubleBuffSize * Channels.Count / 2);
                    }
                    else
                    {
                        _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                        JYLog.Print("UD_AI_AsyncReTrigNextReady Error, code = {0}", Err);
                        throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                    }
                }
                else
                {
                    //检测双缓冲区中的状态
                    if ((Err = USB61902Import.UD_AI_AsyncDblBufferHalfReady(_devHandle.CardID, out readyFlag, out stopFlag)) < 0)
                    {
                        JYLog.Print("D2K_AI_AsyncDblBufferHalfReady failed! Error code={0}", Err);
                        _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                        return 0;
                    }

                    // Without retriggering, each ready half is copied whole, and _fetchCnt counts
                    // the halves taken.
                    stopped = (stopFlag == 1);
                    if (readyFlag == 1)//如果双缓冲中准备好了一个缓冲区
                    {
                        _fetchCnt++;
                        //将驱动缓冲区中的数据传输到用户缓冲区
                        Err = USB61902Import.UD_AI_AsyncDblBufferTransfer(_devHandle.CardID, _AIReadbuffer_alignment);

                        if (Err != 0)
                        {
                            JYLog.Print("D2K_AI_AsyncDblBufferHalfReady failed! Error code={0}", Err);
                            _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                            throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                        }

                        Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0, (int)(_AIDoubleBuffSize * Channels.Count / 2));
                        return (int)(_AIDoubleBuffSize * Channels.Count / 2);      //每次读取一半的结果
                    }
                }
            }
            else 
            {
                if (_enableRetrigger)
                {
                    uint validCount;
                    byte ready, stop;

                    // Single-buffer retriggering: validCount reports the elements the card has
                    // filled so far. Each time it passes the amount already fetched, one trigger
                    // block of requestSize × channels is transferred from that offset. The copy
                    // into retbuffer then covers all data transferred so far. With 2048-element
                    // blocks and validCount 4096 after the second trigger, the block at offset
                    // 2048 is fetched and 4096 is returned.
                    Err = USB61902Import.UD_AI_AsyncReTrigNextReady(_devHandle.CardID, out ready, out stop, out validCount);

                    if (Err == 0)
                    {
                        if (validCount > _finiteRetriggerFetchSamples)
                        {
                            uint requestSize = GetNearestOfMBlocksize((uint)SamplesToAcquire, _devHandle.AIDBFBlockSize);
                            Err = USB61902Import.UD_AI_AsyncBufferTransfer(_devHandle.CardID, _AIReadbuffer_alignment, (uint)_finiteRetriggerFetchSamples, requestSize * (uint)Channels.Count);
                            if (Err != 0)
                            {
                                _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                            }
                            _finiteRetriggerFetchSamples += (int)(requestSize * Channels.Count);
                            // The card's stop flag ends the task once its last block has been fetched.
                            stopped = (stop == 1 && validCount == _finiteRetriggerFetchSamples);

                            // The return value is the running total; ThdAcquireData finds the
                            // newest trigger from _finiteRetriggerFetchSamples.
                            Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0, _finiteRetriggerFetchSamples);
                            return _finiteRetriggerFetchSamples;
                        }

                        // When the card has stopped and nothing new is waiting to be fetched, its
                        // transfer is cleared and stopped is reported with no data.
                        if (stop == 1 && validCount != _finiteRetriggerFetchSamples)
                        {
                            stopped = (stop == 1);
                            uint retrigTotalCount;
                            Err = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID, out retrigTotalCount);
                            if (Err != 0)
                            {
                                _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                            }
                        }
                        return 0;
                    }
                    else
                    {
                        JYLog.Print("UD_AI_AsyncReTrigNextReady Error, code = {0}", Err);
                        _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                        throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                    }


                }
                else
                {
                    byte Stopped;
                    uint AccessCnt;

                    // Plain Finite mode returns nothing until the card reports the whole
                    // acquisition stopped. The full buffer of _AIDoubleBuffSize × channels
                    // elements is then copied in one piece.
                    Err = USB61902Import.UD_AI_AsyncCheck(_devHandle.CardID, out Stopped, out AccessCnt);
                    stopped = (Stopped == 1);
                    if (Err != 0)
                    {
                        _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                        throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                    }

                    if (Stopped == 1)
                    {
                        Err = USB61902Import.UD_AI_AsyncClear(_devHandle.CardID, out AccessCnt);
                        if (Err != 0)
                        {
                            _threadException.AppendThreadException(new JYDriverException(Err, "Inner Exception"));
                            throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
                        }

                        Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0, (int)(_AIDoubleBuffSize * Channels.Count));
                        return (int)(_AIDoubleBuffSize * Channels.Count);
                    }
                }
            }
            return 0;
        }
        /// <summary>
        ///  根据启动方式配置AD连续模式读取缓冲参数
        /// </summary>
        private void ConfigContAcq()
        {
            // Chooses between one transfer buffer and double buffering, and sizes the transfer
            // buffer in samples per channel, rounded up by GetNearestOfMBlocksize to
            // AIDBFBlockSize. It then tells the driver the mode and allocates the unmanaged buffer
            // that Start hands to the card and Stop frees.
            _enableAIDbfMode = false;
     
            switch (Mode)
            {
                case AIMode.Single:
                    throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "单点模式下不能调用此方法。");

                case AIMode.Finite:
                    if (Trigger.ReTriggerCount == 0)
                    {
                        // The double-buffer size is 0.2 seconds of samples per channel, made of
                        // two halves of _doubleBufferLength each; 10000 Hz gives 2000.
                        uint doubleBufferSize = (uint)(_adjustedSampleRate * _doubleBufferLength * 2);  // 双缓冲的设置，使用双缓冲来采集数据，可以在一个缓冲采集时另一个缓冲中处理数据

                        // A very low rate could truncate to 0, so the size is forced to at least 1
                        // before rounding.
                        doubleBufferSize = (doubleBufferSize == 0) ? 1 : doubleBufferSize;

                        uint dblMinSize = GetNearestOfMBlocksize(doubleBufferSize, _devHandle.AIDBFBlockSize);//找到比doubleBufferSize大的最小_hDbfBlockSize的倍数，因为双缓冲时需要输入的是块大小的倍数

                        //双缓冲启用的范围＝块大小*8
                        if (SamplesToAcquire < dblMinSize * 8 || Trigger.Type != AITriggerType.Immediate)
                        {
                            // Double buffering is used only for immediately triggered runs of at
                            // least eight double-buffer sizes. With 2000 rounded to a block
                            // multiple of 2048, SamplesToAcquire must reach 16384. Shorter or
                            // triggered runs transfer SamplesToAcquire, rounded up, in one buffer.
                            _AIDoubleBuffSize = GetNearestOfMBlocksize((uint)SamplesToAcquire, _devHandle.AIDBFBlockSize);
                        }
                        else
                        {
                            _AIDoubleBuffSize = dblMinSize;
                            _enableAIDbfMode = true;
                        }
                    }
                    else//如果打开了重触发功能
                    {
                        // With retriggering, each trigger's block is SamplesToAcquire rounded up.
                        // Endless retriggering (-1) double-buffers with one block per half. A
                        // fixed count allocates room for every trigger's block in one buffer,
                        // which FetchBuffer fills at increasing offsets.
                        _AIDoubleBuffSize = GetNearestOfMBlocksize((uint)SamplesToAcquire, _devHandle.AIDBFBlockSize);
                        if (Trigger.ReTriggerCount == -1) //持续重触发需要启用双缓冲模式
                        {
                            _enableAIDbfMode = true;
                            _AIDoubleBuffSize *= 2;
                        }
                        else  //一定时间内的重触发不需要启用双缓冲模式
                        {
                            _enableAIDbfMode = false;
                            _AIDoubleBuffSize *= (uint)Trigger.ReTriggerCount;
                        }
                    }
                    break;
                case AIMode.Continuous:
                case AIMode.Record:
                    //双缓冲的设置，使用双缓冲来采集数据，可以在一个缓冲采集时另一个缓冲中处理数据
                    uint doubleBufferSize2 = (uint)(_adjustedSampleRate * _doubleBufferLength * 2);
                    doubleBufferSize2 = (doubleBufferSize2 == 0) ? 1 : doubleBufferSize2;
                    // Continuous and Record always double-buffer with 0.2 seconds per channel,
                    // rounded up to the block multiple.
                    _AIDoubleBuffSize = GetNearestOfMBlocksize(doubleBufferSize2, _devHandle.AIDBFBlockSize);//找到比dblmin大的最小_hDbfBlockSize的倍数，因为双缓冲时需要输入的是块大小的倍数
                    _enableAIDbfMode = true;
                    break;
            }

            Int16 Err;
            // The mode must reach the driver before the transfer starts, because FetchBuffer
            // chooses its polling calls from _enableAIDbfMode.
            if ((Err = USB61902Import.UD_AI_AsyncDblBufferMode(_devHandle.CardID, _enableAIDbfMode)) < 0)//是否需要开启双缓冲模式
            {
                JYLog.Print("配置AI双缓冲失败！errorcode={0}", Err);
                throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误。");
            }

            //分配并锁定存储数据空间
            _AIReadbuffer = Marshal.AllocHGlobal((int)(_AIDoubleBuffSize * Channels.Count * 2 + 16));//每个样点2字节，额外16字节用于对齐到16字节边界
            // The aligned pointer is the allocation rounded up to the next multiple of 16. An
            // address ending in 1004 hex becomes one ending in 1010 hex, using at most 15 of the
            // 16 spare bytes.
            _AIReadbuffer_alignment = new IntPtr((16 * (((long)_AIReadbuffer + 15) / 16)));
        }
        /// <summary>
        /// 找到比dblmin大的最小_hDbfBlockSize的倍数   
        /// </summary>
        /// <param name="requestSize">请求数目</param>
        /// <param name="blockSize">能设置的最小的数据块</param>
        /// <returns></returns>
        private static uint GetNearestOfMBlocksize(uint requestSize, uint blockSize)
        {
            // Rounds up to the next multiple of blockSize by counting up one at a time. For
            // example, 1000 with a block of 512 becomes 1024, an exact multiple is unchanged, and
            // a block of 0 returns the request as it is.
            if (blockSize <= 0)
            {
                return requestSize;
            }
            while (requestSize % blockSize != 0)
            {
                requestSize++;
            }

            return requestSize;
        }
        /// <summary>
        /// Rounds a up to a power of two. It shifts a left until the top bit reaches bit 31; the
        /// shift count gives that bit's position, and any lower bits still set mean rounding up one
        /// more. For 100, the top bit (6) arrives after 25 shifts (i = 24) with other bits set,
        /// giving 1 &lt;&lt; 7 = 128. An input of 64 gives 1 &lt;&lt; 6 = 64, and 0 and 1 give 1.
        /// </summary>
        private uint GetNearest2N(uint a)
        {
            //最接近的2的N次方数
            uint result = 1;

            if (a <= 0)
            {
                return result;
            }

            for (int i = 0; i < 32; i++)
            {
                a = a << 1;

                if ((a & 0x80000000) == 0x80000000)
                {
                    if ((a & 0x7FFFFFFF) > 0)
                    {
                        result = result << (32 - i - 1);
                        break;
                    }
                    else
                    {
                        result = result << (32 - i - 2);
                        break;
                    }
                }
            }
            return result;
        }
        #region  获取channel和range数组
        /// <summary>
        /// 获取Channel数组
        /// </summary>
        /// <returns>U16类型通道数组</returns>
        private UInt16[] GetChannelArray()
        {
            // Fills the reused row whose length equals the channel count with the channel ids in
            // Channels order. That order is passed to the driver and becomes the column order of
            // every read.
            for (int i = 0; i < Channels.Count; i++)
            {
                _channelsArray[Channels.Count - 1][i] = (ushort)Channels[i].ChannelID;
            }
            return _channelsArray[(Channels.Count - 1)];
        }
        /// <summary>
        /// 获取Range数组
        /// </summary>
        /// <returns>U16类型量程码数组</returns>
        private UInt16[] GetRangeArray()
        {
            // Recomputes every channel's range code from its limits on each call, in Channels
            // order. ScaleRawData and the driver calls index the result by column.
            for (int i = 0; i < Channels.Count; i++)
            {
                _rangesArray[Channels.Count - 1][i] = (ushort)GetVendorRange(Channels[i].RangeLow, Channels[i].RangeHigh);
            }
            return _rangesArray[(Channels.Count - 1)];
        }
        #endregion
    }
}
