/*
 * Holds the settings objects for analog output and for the board's counters, and runs the input
 * counter task (QUAROVIKCITask) and the output counter task (QUAROVIKCOTask) through
 * USB61902Import calls on the CardID of the device object that QUAROVIKDevice.GetInstance returns
 * for a board number. Each task's Start reserves DI and DO lines in that device's DILineReserved
 * and DOLineReserved arrays and adjusts its wPart1Cfg or wPart2Cfg. It then pushes the part
 * configuration with UD_DIO_1902_Config, sets up the counter with UD_GPTC_Setup_N and enables it
 * with UD_GPTC_Control. Stop clears the reservations and restores the part configuration. The
 * reservation arrays and part values live on the device object, so any task holding the same
 * object sees these claims and is refused overlapping lines. Counter, Measure, COClock, COGate and
 * COPulse are read only while a task is being configured, so a change to them takes effect at the
 * next Start or ApplyParam.
 */
using System;

namespace QUAROVIK
{
    #region AO类
    /// <summary>
    /// 表示一个模拟输出通道，包含通道索引和量程.
    /// <para>请勿手动构造该类对象。</para>
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅在使用自动补全（AutoComplete）功能的时候提供其属性的名称。
    /// </remarks>
    public sealed class AOChannel
    {
        /// <summary>
        /// 获取通道识别号。
        /// </summary>
        /// <value>
        /// 通道识别号。
        /// </value>
        public Int32 ChannelID { get; private set; }
        /// <summary>
        /// 获取或设置通道的最低电压。
        /// </summary>
        /// <value>
        /// 通道的最低电压。
        /// </value>
        public Double RangeLow { get; set; }
        /// <summary>
        /// 获取或设置通道的最高电压。
        /// </summary>
        /// <value>
        /// 通道的最高电压。
        /// </value>
        public Double RangeHigh { get; set; }
        /// <summary>
        /// 初始化一个<see cref="AOChannel"/>的新实例。
        /// </summary>
        /// <param name="channelId">模拟输出通道号。</param>
        /// <param name="rangeLow">表示该通道的最小输出电压。</param>
        /// <param name="rangeHigh">表示该通道的最大输出电压。</param>
        internal AOChannel(Int32 channelId, Double rangeLow, Double rangeHigh)
        {
            // Values are stored as given, with no check that rangeLow is below rangeHigh. Both
            // range properties stay settable afterwards, while ChannelID can be set only here.
            this.ChannelID = channelId;
            this.RangeLow = rangeLow;
            this.RangeHigh = rangeHigh;
        }
    }
    #endregion
    #region CI Classes
    /// <summary>
    /// 表示一个状态锁。
    /// </summary>
    internal class StatusLock
    {
        /// <summary>
        /// 获取一个bool值，表示该锁定是否已经被窃取。
        /// </summary>
        /// <value>true表示该锁定已经被窃取；否则为false。</value>
        public Boolean Marked { get; private set; }
        /// <summary>
        /// 窃取该锁定。
        /// </summary>
        public void Mark()
        {
            // Locking on the instance orders Mark and UnMark against each other. Readers of Marked
            // take no lock, so a reader may see either value while a call is in progress.
            lock (this)
            {
                this.Marked = true;
            }
        }
        /// <summary>
        /// 释放该锁定的窃取标记。
        /// </summary>
        public void UnMark()
        {
            lock (this)
            {
                this.Marked = false;
            }
        }
    }
    #endregion
    #region AO Classes
    /// <summary>
    /// 表示一组AO的触发参数。此类无法继承。
    /// </summary>
    public sealed class AOTrigger
    {
        /// <summary>
        /// 获取或设置AO的触发类型。
        /// </summary>
        /// <value>
        /// AO的触发类型，请参考<see cref="AOTriggerType"/>.
        /// </value>
        public AOTriggerType Type { get; set; }
        /// <summary>
        /// 获取或设置AO数字触发信号参数。
        /// </summary>
        /// <value>
        /// AO数字触发信号参数。请参考<see cref="AODigitalTrigger"/>.
        /// </value>
        public AODigitalTrigger Digital { get; set; }
        /// <summary>
        /// 获取或设置AO的可重复触发个数。
        /// </summary>
        /// <value>
        /// AO可重复触发的个数，范围0~65535，其中0表示仅一次触发，65535表示持续重复触发。
        /// </value>
        public Int32 ReTriggerCount { get; set; }
        /// <summary>
        /// 获取或设置触发后AO的待产生数据相对触发时刻的延迟，单位是AO内部时钟周期。
        /// </summary>
        /// <value>
        /// 待产生数据相对触发时刻的延迟，单位是AO内部时钟周期。范围为0和1~65535。
        /// </value>
        public UInt32 Delay { get; set; }

        /// <summary>
        /// 初始化一个<see cref="AOTrigger"/>类的新实例。
        /// </summary>
        /// <param name="type">指定AO的触发类型，单次触发是指仅执行一次输出扫描动作，可重发触发是指在一次输出扫描结束后，可通过再次给出触发信号重新执行一次输出扫描动作。自动触发是指编程方法接口在设置完成后立刻启动扫描，期间不需要独立触发信号。</param>
        /// <param name="reTriggerCount">表示可重复触发时的重复次数，自动触发时，该项无效。</param>
        /// <param name="delay">表示触发后AO的待产生数据相对触发时刻的延迟，单位是AO内部时钟周期，该项目前未使用。</param>
        internal AOTrigger(AOTriggerType type = AOTriggerType.Immediate, Int32 reTriggerCount = 0, UInt32 delay = 0)
        {
            this.Type = type;
            this.ReTriggerCount = reTriggerCount;
            this.Delay = delay;
            // Each trigger gets its own digital trigger on source AOTG with a rising edge. Digital
            // is therefore non-null unless a caller later assigns null through the public setter.
            this.Digital = new AODigitalTrigger();
        }
    }
    /// <summary>
    /// 表示一组AODigital的触发参数。此类无法继承。
    /// </summary>
    public sealed class AODigitalTrigger
    {
        /// <summary>
        /// 获取AO数字触发信号在卡上绑定的触发源。
        /// </summary>
        /// <value>
        /// AO数字触发信号的触发源。请参考<see cref="AODigitalTriggerSource"/>.
        /// </value>
        public AODigitalTriggerSource Source { get; private set; }
        /// <summary>
        /// 获取或设置AO数字触发信号的触发边沿。
        /// </summary>
        /// <value>
        /// AO数字触发信号的触发边沿。请参考<see cref="AODigitalTriggerEdge"/>.
        /// </value>
        public AODigitalTriggerEdge Edge { get; set; }
        /// <summary>
        /// 初始化一个<see cref="AODigitalTrigger"/>类的新实例。
        /// </summary>
        /// <param name="edge">表示AO数字触发信号的触发边沿。</param>
        internal AODigitalTrigger(AODigitalTriggerEdge edge = AODigitalTriggerEdge.Rising)
        {
            // Source has a private setter that only this constructor writes, so every instance
            // created here reports AOTG.
            this.Source = AODigitalTriggerSource.AOTG;
            this.Edge = edge;
        }
    }
    #endregion
    #region CI类
    /// <summary>
    /// 表示一个输入计数器。此类无法被继承。
    /// </summary>
    public sealed class QUAROVIKCITask
    {
        //设备句柄
        private QUAROVIKDevice _devHandle;
        //计数通道
        private Int32 _channelID;
        //计数器启动状态标记
        private Boolean _ciStarted;

        /// <summary>
        /// 初始化<see cref="QUAROVIKCITask"/>类的新实例。
        /// </summary>
        /// <param name="boardNum">Board号。</param>
        /// <param name="chnId">计数器通道。
        /// <para>0：DI0~5通道；2：DI6~11通道；</para>
        /// </param>
        public QUAROVIKCITask(Int32 boardNum, Int32 chnId)
        {
            // The board number is cast to UInt16 before the lookup, so in the default unchecked
            // context a value such as -1 becomes 65535. A null device stops construction with
            // InitializeFailed, so a constructed task always holds a non-null device.
            if ((this._devHandle = QUAROVIKDevice.GetInstance((UInt16)boardNum)) == null)
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查board number或硬件连接！");
            if ((chnId != 0 && chnId != 2))
                throw new JYDriverException(JYDriverExceptionPublic.CountChanlIdError, "计数器：" + chnId + ",不支持CI操作！");

            this._channelID = chnId;
            // The defaults give a counter with internal clock, internal gate, upward count and
            // initial count 0. They also give a single-period measurement on the internal clock at
            // the rising edge, and Counter mode selected, so Start with no further setup runs an
            // internally gated counter.
            this.Counter = new Counter();
            this.Measure = new Measure(MeasureType.SinglePeriodMSR, CIClockEdge.Rising, CIClockSource.Internal);
            this.Mode = CIMode.Counter;
        }
        /// <summary>
        /// 获取或设置当前计数器的应用类型。
        /// </summary>
        /// <value>
        /// 计数器的应用类型。具体请参阅<see cref="CIMode"/>。
        /// </value>
        public CIMode Mode { get; set; }
        /// <summary>
        /// 获取当前CI通道的计数参数。
        /// </summary>
        /// <value>
        /// 计数参数<see cref="Counter"/>类的对象。
        /// </value>
        public Counter Counter { get; set; }
        /// <summary>
        /// 获取当前CI通道的测量参数。
        /// </summary>
        /// <value>
        /// <see cref="Measure"/>类的对象。
        /// </value>
        public Measure Measure { get; set; }
        /// <summary>
        /// 读取计数器当前计数值。
        /// </summary>
        /// <param name="buf">当前计数器计数值。</param>
        public void ReadCounter(ref UInt32 buf)
        {
            // Reading is allowed only between a successful Start and Stop. The count comes
            // straight from UD_GPTC_Read for this channel, and a negative return is logged and
            // raised as an internal error.
            if (!_ciStarted)
                throw new JYDriverException(JYDriverExceptionPublic.CINotStart, "CI任务没有开始不能调用ReadCounter（）。");

            if (USB61902Import.UD_GPTC_Read(_devHandle.CardID, (UInt16)_channelID, out buf) < 0)
            {
                JYLog.Print("GCTR Read Failed");
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "内部错误！");
            }
        }
        /// <summary>
        /// 读取测量模式类型任务的测量值。
        /// </summary>
        /// <param name="buf">测量值。</param>
        public void ReadMeasure(ref Double buf)
        {
            // Measurement is refused in Counter mode before any hardware is touched, so the task's
            // started state is unchanged by this error.
            if (this.Mode == CIMode.Counter)
            {
                JYLog.Print(JYLogLevel.ERROR, "当前应用类型不允许调用该方法！");
                throw new JYDriverException(JYDriverExceptionPublic.CannotCallReadMeasure, "CI计数模式时不用读取测量结果。");
            }

            // The external rate later divides the raw count, so it must be positive. With the
            // default of 0 from the Measure constructor, an external-clock measurement throws here
            // until a rate is set.
            if (Measure.ClockSource == CIClockSource.External && Measure.ExternalClockRate <= 0)
            {
                JYLog.Print(JYLogLevel.ERROR, "CI使用了外部时钟源，但是设置的外部时钟频率不合理。");
                throw new JYDriverException(JYDriverExceptionPublic.ExternalClockRateError, "CI使用了外部时钟源，但是设置的外部时钟频率应该大于0。");
            }

            // The task is started on demand and stopped again at the end of this method. A caller
            // who started the task beforehand will therefore find it stopped, with its lines
            // released, after each measurement.
            if (!_ciStarted)
                Start();

            UInt32 buf1 = 0;
            UInt32 buf2 = 0;

            // Both polling loops share this one 10000 ms budget, measured from here. A timeout
            // ends the loops without an exception, and the method goes on with whatever was last
            // read.
            var startTime = DateTime.Now;
            //等待一个脉冲有效周期
            while (true)
            {
                // The first loop polls every 1 ms until the count leaves 0, which is taken as the
                // start of a pulse period being measured.
                ReadCounter(ref buf1);
                if (buf1 > 0)
                    break;

                if ((DateTime.Now - startTime).TotalMilliseconds > 10000)
                    break;
                System.Threading.Thread.Sleep(1);
            }
            //确认脉冲完成
            while (true)
            {
                // The second loop reads twice, 10 ms apart, and accepts buf2 once the two reads
                // agree, treating an unchanged count as a finished measurement. If the first loop
                // already used up the budget, this loop exits after one pass with whatever buf2
                // holds, which may be 0.
                ReadCounter(ref buf1);
                System.Threading.Thread.Sleep(10);
                ReadCounter(ref buf2);
                if (buf2 == buf1)
                    break;
                if ((DateTime.Now - startTime).TotalMilliseconds > 10000)
                    break;
            }

            // The stable count is turned into a time by dividing by the clock rate. For example,
            // an external clock of 1,000,000 Hz and a stable count of 2500 give 2500 / 1000000 =
            // 0.0025.
            if (Measure.ClockSource == CIClockSource.Internal)
                buf = buf2 / _devHandle.BoardClkRate;
            else
                buf = buf2 / Measure.ExternalClockRate;

            // Stopping releases the GPIO lines and disables the counter, so the next ReadMeasure
            // runs the whole configuration again.
            Stop();
        }
        /// <summary>
        /// 开始CI任务。
        /// </summary>
        public void Start()
        {
            // A second Start on a running CI task returns without reconfiguring. Changed Counter
            // or Measure settings therefore apply only after Stop and a new Start.
            if (_ciStarted)
                return;

            // ConfigCI marks the task started once it has reserved the lines, so a failure from
            // there on goes through Stop, which releases them.
            try
            {
                ConfigCI();
            }
            catch
            {
                Stop();
                throw;
            }

            Int32 ret;

            // The counter is taken through the control call that the log labels IntENABLE, first
            // with 0 and then with 1, so that it starts from a freshly enabled state. Each failure
            // goes through Stop, which releases the reserved lines before the exception is raised.
            ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 2, 0);
            if (ret < 0)
            {
                JYLog.Print("UD_GPTC_Control IntENABLE 0 Error,Code={0}", ret);
                Stop();
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
            }

            ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 2, 1);
            if (ret < 0)
            {
                JYLog.Print("UD_GPTC_Control IntENABLE 1 Error,Code={0}", ret);
                Stop();
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
            }

            // The software gate, logged as IntGate, is raised only for an internally gated
            // counter. In Measure mode, or with an external gate, the gate is left to the hardware
            // signal. Stop tests the same condition with the values current at that time.
            if (Counter.GateSource == CIGateSource.Internal && Mode == CIMode.Counter)
            {
                ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 0, 1);
                if (ret < 0)
                {
                    JYLog.Print("UD_GPTC_Control IntGate 1 Error,Code={0}", ret);
                    Stop();
                    throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
                }
            }

            // The started flag stays set only when every hardware call has succeeded. If a call
            // fails, Stop clears it and a later Start runs the whole configuration again.
            _ciStarted = true;
        }
        /// <summary>
        /// 结束CI任务。
        /// </summary>
        public void Stop()
        {
            // Testing and clearing the flag under one lock makes sure that only one of several
            // concurrent Stop calls goes on to release the lines. A Stop on a task that is not
            // started returns here without any hardware call.
            lock (this)
            {
                if (!_ciStarted)
                    return;
                else
                    _ciStarted = false;
            }

            // For counter 0, a wPart1Cfg of 8 is left as it is, and any other value ends at 0.
            switch (_channelID)
            {
                case 0:
                    _devHandle.DILineReserved[0] = false;
                    _devHandle.DILineReserved[1] = false;
                    _devHandle.DILineReserved[2] = false;
                    _devHandle.DILineReserved[3] = false;
                    _devHandle.DOLineReserved[0] = false;
                    if (_devHandle.wPart1Cfg == 8)
                        _devHandle.wPart1Cfg = 8;
                    else
                    {
                        if (_devHandle.DOLineReserved[1])
                            _devHandle.wPart1Cfg = 1;
                        _devHandle.wPart1Cfg = 0;
                    }
                    break;
                case 2:
                    _devHandle.DILineReserved[4] = false;
                    _devHandle.DILineReserved[5] = false;
                    _devHandle.DILineReserved[6] = false;
                    _devHandle.DILineReserved[7] = false;
                    _devHandle.DOLineReserved[2] = false;

                    if (_devHandle.wPart2Cfg == 128)
                        _devHandle.wPart2Cfg = 128;
                    else
                    {
                        if (_devHandle.DOLineReserved[3])
                            _devHandle.wPart2Cfg = 16;
                        _devHandle.wPart2Cfg = 0;
                    }
                    break;
                // The constructor accepts only 0 and 2, so this branch has no work to do.
                case 3:     //无法处理
                    break;
            }

            // The lines and the started flag are already released at this point. If this control
            // call fails, the exception reports the error, but the reservations stay cleared.
            var ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 2, 0);
            if (ret < 0)
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");

            // The IntGate reset uses the same condition as Start, so it only undoes a gate that
            // Start could have raised.
            if (Counter.GateSource == CIGateSource.Internal && Mode == CIMode.Counter)
            {
                ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 0, 0);
                if (ret < 0)
                {
                    JYLog.Print(JYLogLevel.ERROR, "UD_GPTC_Control IntGate 0 Error,Code={0}", ret);
                    throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
                }
            }
        }
        /// <summary>
        /// 根据给定参数完成CI通道的IO和工作模式配置。
        /// </summary>
        private void ConfigCI()
        {
            switch (_channelID)
            {
                case 0:
                    // All five lines are checked before any is claimed. A conflict throws with
                    // nothing reserved and the flag still false, so the Stop in Start's catch
                    // returns at once and cannot free lines that belong to another task.
                    if (_devHandle.DILineReserved[0] || _devHandle.DILineReserved[1] || _devHandle.DILineReserved[2] || _devHandle.DILineReserved[3] || _devHandle.DOLineReserved[0])
                        throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "GPIO的引脚已经被占用。");

                    _devHandle.DILineReserved[0] = true;
                    _devHandle.DILineReserved[1] = true;
                    _devHandle.DILineReserved[2] = true;
                    _devHandle.DILineReserved[3] = true;
                    _devHandle.DOLineReserved[0] = true;

                    // A part-1 value of 8 is kept as it is, and anything else becomes 1.
                    if (_devHandle.wPart1Cfg == 8)
                        _devHandle.wPart1Cfg = 8;
                    else
                        _devHandle.wPart1Cfg = 1;
                    break;
                // Counters 1 and 3 are rejected here as well, before any line is reserved.
                case 1:
                case 3:
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "计数器1，3不支持CI操作。");
                case 2:
                    if (_devHandle.DILineReserved[4] || _devHandle.DILineReserved[5] || _devHandle.DILineReserved[6] || _devHandle.DILineReserved[7] || _devHandle.DOLineReserved[2])
                        throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "GPIO的引脚已经被占用。");

                    _devHandle.DILineReserved[4] = true;
                    _devHandle.DILineReserved[5] = true;
                    _devHandle.DILineReserved[6] = true;
                    _devHandle.DILineReserved[7] = true;
                    _devHandle.DOLineReserved[2] = true;

                    // A part-2 value of 128 is kept as it is, and anything else becomes 16.
                    if (_devHandle.wPart2Cfg == 128)
                        _devHandle.wPart2Cfg = 128;
                    else
                        _devHandle.wPart2Cfg = 16;
                    break;
            }
            // The lines are reserved: from here on Stop releases them.
            _ciStarted = true;

            // A part left at 0 gets a default, 2 for part 1 and 32 for part 2. This keeps either
            // part from being passed as 0 to UD_DIO_1902_Config below.
            if (_devHandle.wPart1Cfg == 0)
                _devHandle.wPart1Cfg = 2;
            if (_devHandle.wPart2Cfg == 0)
                _devHandle.wPart2Cfg = 32;

            // In Counter mode, configFlags takes bit 1 for an external clock, bit 2 for an
            // external gate and bit 4 for an external direction. configFlags2 takes bit 1 for a
            // non-rising clock edge, bit 2 for a low-active gate and bit 4 for a low-active
            // direction. For example, an external clock with internal gate, upward count and
            // falling edge gives configFlags 1 and configFlags2 1.
            UInt16 configFlags = 0;
            UInt16 configFlags2 = 0;
            Int16 ret = 0;

            if (this.Mode == CIMode.Measure)
            {
                configFlags |= 0;
                // Measure mode always sets value 2 in configFlags, the same bit that Counter mode
                // uses for an external gate. Only the clock edge reaches configFlags2.
                configFlags |= 2;
                configFlags |= 0;
                if (this.Measure.ClockEdge == CIClockEdge.Rising)
                    configFlags2 |= 0;
                else
                    configFlags2 |= 1;
            }
            else//计数器模式
            {
                if (this.Counter.ClockSource == CIClockSource.Internal)//时钟源
                    configFlags |= 0;
                else
                    configFlags |= 1;

                if (this.Counter.GateSource == CIGateSource.Internal)//门控信号源
                    configFlags |= 0;
                else
                    configFlags |= 2;

                //方向控制信号源
                if (this.Counter.Direction == CountDirection.External)
                    configFlags |= 4;
                else
                    configFlags |= 0;

                if (this.Counter.GatePolarity == CIPolarity.HighActive)//门控信号有效电平
                    configFlags2 |= 0;
                else
                    configFlags2 |= 2;

                if (this.Counter.DirectionPolarity == CIPolarity.HighActive)//方向控制信号有效电平
                    configFlags2 |= 0;
                else
                    configFlags2 |= 4;

                if (this.Counter.ClockEdge == CIClockEdge.Rising)//时钟源边沿
                    configFlags2 |= 0;
                else
                    configFlags2 |= 1;
            }
            // The board's port configuration is written before the counter setup, and a failure
            // throws DIOConfigError. Because _ciStarted is already set, Start's catch then
            // releases the lines through Stop.
            ret = USB61902Import.UD_DIO_1902_Config(_devHandle.CardID, _devHandle.wPart1Cfg, _devHandle.wPart2Cfg);
            if (ret < 0)
                throw new JYDriverException(JYDriverExceptionPublic.DIOConfigError, "Inner Exception");
            if (this.Mode == CIMode.Counter)
            {
                //设置CI应用方式
                ret = USB61902Import.UD_GPTC_Setup_N(_devHandle.CardID, (UInt16)_channelID, 1, configFlags, configFlags2, this.Counter.InitialCount, 0, 0);
            }
            else
            {
                //设置CI应用方式
                ret = USB61902Import.UD_GPTC_Setup_N(_devHandle.CardID, (UInt16)_channelID, (UInt16)this.Measure.Type, configFlags, configFlags2, this.Counter.InitialCount, 0, 0);
            }

            if (ret < 0)
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");

            //配置计数方向
            if (this.Counter.Direction == CountDirection.Down || this.Counter.Direction == CountDirection.Up || this.Mode == CIMode.Measure)
            {
                UInt16 dir = 0;
                if (this.Counter.Direction == CountDirection.Up)
                    dir = 1;

                ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 1, dir);
                if (ret < 0)
                    throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
            }
        }
    }
    #endregion

    #region Counter
    /// <summary>
    /// 表示一个计数器。
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅用于指定计数器的输入方式等。
    /// </remarks>
    public sealed class Counter
    {
        /// <summary>
        /// 初始化一个<see cref="Counter"/>类的新实例。
        /// </summary>
        internal Counter()
        {
            // A new Counter counts upward from 0 on the internal clock's rising edge, with an
            // internal gate and high-active gate and direction signals.
            this.InitialCount = 0;
            this.ClockSource = CIClockSource.Internal;
            this.ClockEdge = CIClockEdge.Rising;
            this.GateSource = CIGateSource.Internal;
            this.GatePolarity = CIPolarity.HighActive;
            this.Direction = CountDirection.Up;
            this.DirectionPolarity = CIPolarity.HighActive;
        }
        /// <summary>
        /// 获取或设置时钟源边沿。
        /// </summary>
        /// <value>
        /// 时钟源边沿。请参考<see cref="CIClockEdge"/>.
        /// </value>
        public CIClockEdge ClockEdge { get; set; }
        /// <summary>
        /// 获取或设置当前计数器的时钟源类型（内部或外部）。
        /// </summary>
        /// <value>
        /// 计数器的时钟源。请参考<see cref="CIClockSource"/>.
        /// </value>
        public CIClockSource ClockSource { get; set; }
        /// <summary>
        /// 获取或设置计数的方向。
        /// </summary>
        /// <value>
        /// 计数的方向。请参考<see cref="CountDirection"/>.
        /// </value>
        public CountDirection Direction { get; set; }
        /// <summary>
        /// 获取或设置方向（Up/Down）控制信号的有效电平。
        /// </summary>
        /// <value>
        /// 方向控制信号的有效电平。
        /// <see cref="CIPolarity"/>.
        /// </value>
        public CIPolarity DirectionPolarity { get; set; }
        /// <summary>
        /// 获取或设置门控信号的有效极性。
        /// </summary>
        /// <value>
        /// 门控信号的有效电平。请参考<see cref="CIPolarity"/>.
        /// </value>
        public CIPolarity GatePolarity { get; set; }
        /// <summary>
        /// 获取或设置门控信号的来源（内部或外部）。
        /// </summary>
        /// <value>
        /// 门控信号的来源。请参考<see cref="CIGateSource"/>.
        /// </value>
        public CIGateSource GateSource { get; set; }
        /// <summary>
        /// 获取或设置计数器的初始计数值。
        /// </summary>
        /// <value>
        /// 表示计数器的初始计数值，范围是0~4294967295。
        /// </value>
        public UInt32 InitialCount { get; set; }
    }
    #endregion

    #region Measure
    /// <summary>
    /// 表示一个测量器。
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅用于指定测量器的输入方式等。
    /// </remarks>
    public sealed class Measure
    {
        /// <summary>
        /// 初始化一个<see cref="Measure"/>类的新实例。
        /// </summary>
        /// <param name="type">设置该测量操作的类型。</param>
        /// <param name="edge">设置该测量操作有效的时钟边沿。</param>
        /// <param name="source">设置该测量操作的时钟源类型（外部时钟或内部时钟）。</param>
        internal Measure(MeasureType type = MeasureType.SinglePeriodMSR, CIClockEdge edge = CIClockEdge.Rising, CIClockSource source = CIClockSource.Internal)
        {
            // ExternalClockRate starts at 0, which ReadMeasure rejects for an external clock until
            // a positive rate is set.
            this.Type = type;
            this.ClockEdge = edge;
            this.ClockSource = source;
            this.ExternalClockRate = 0;
        }
       /// <summary>
        /// 获取或设置测量时钟源的有效边沿。
        /// </summary>
        /// <value>
        /// 时钟源的有效边沿。请参考<see cref="CIClockEdge"/>.
        /// </value>
        public CIClockEdge ClockEdge { get; set; }
        /// <summary>
        /// 获取或设置测量时钟源的类型（内部或外部）。
        /// </summary>
        /// <value>
        /// 计数器的时钟源。请参考<see cref="CIClockSource"/>.
        /// </value>
        public CIClockSource ClockSource { get; set; }
        /// <summary>
        /// 获取或设置外部时钟的频率。
        /// </summary>
        /// <value>
        /// 外部时钟的频率。
        /// </value>
        /// <remarks>
        /// 当时钟源为外部类型时，设置此属性才有效。
        /// </remarks>
        public Double ExternalClockRate { get; set; }
        /// <summary>
        /// 获取或设置测量的类型。
        /// </summary>
        /// <value>
        /// 当前测量的类型。请参考<see cref="MeasureType"/>.
        /// </value>
        public MeasureType Type { get; set; }
    }
    #endregion

    #region COTask
    /// <summary>
    /// 输出计数器的操作类。用于初始化一个输出计数器的任务，调度计数器的输出等。
    /// </summary>
    public sealed class QUAROVIKCOTask
    {
        //输出计数器的工作模式
        private COMode _applicationType;
        //设备操作句柄
        private QUAROVIKDevice _devHandle;
        //输出计数器的通道ID
        private Int32 _channelID;
        //输出计数器是否启动的标记
        private Boolean _coStarted;
        
        /// <summary>
        /// 初始化<see cref="QUAROVIKCOTask"/>类的新实例。
        /// </summary>
        /// <param name="boardNum">Board号。</param>
        /// <param name="chnId">输出计数器的通道ID。</param>
        /// <remarks>
        /// <para>
        /// 关于输出计数器的详情和用法请参考'QUAROVIK_Help.chm'关于<see cref="QUAROVIKCOTask"/>的使用说明。
        /// </para>
        /// <para>
        /// 计数器0可进行CO操作，占用DIO0~DIO3,DO0;计数器1可进行CO操作和PWM操作，占用DO1;计数器2可进行CO操作，占用DI6I7I8I9DO2;计数器3可进行CO操作和PWM操作，占用DO3。
        /// </para>
        /// </remarks>
        public QUAROVIKCOTask(Int32 boardNum, Int32 chnId)
        {
            // Unlike the CI task, the counter number is not checked here. ConfigCO's reservation
            // switch has cases only for 0 to 3, so another number reserves no lines.
            if ((this._devHandle = QUAROVIKDevice.GetInstance((UInt16)boardNum)) == null)
                 throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查board number或硬件连接！");
            
            this._channelID = chnId;
            // The default mode is written straight to the field, so the Mode setter does not run.
            // Pulse.Type therefore stays HighLowTick with 40000 ticks per level, and the gate
            // stays internal, rather than being switched to duty-cycle settings.
            this.Pulse = new COPulse(COPulseType.HighLowTick, 0, 0);
            this.Clock = new COClock();
            this.Gate = new COGate();
            this._applicationType = COMode.ContGatedPulseGenPWM;
        }

        /// <summary>
        /// 获取或设置当前计数器的工作模式。
        /// </summary>
        /// <value>
        /// 当前计数器的工作模式。更多请参看：<see cref="COMode"/>。
        /// </value>
        public COMode Mode
        {
            get { return this._applicationType; }
            set
            {
                // Setting Mode overwrites the clock edge, gate source, gate polarity and pulse
                // type. Set Mode first and adjust those afterwards. Gated and triggered single or
                // continuous modes get an external gate and tick-based pulses. The two PWM modes
                // get an internal gate and duty-cycle and frequency pulses. A value in neither
                // list only stores the mode.
                _applicationType = value;
                switch (value)
                {
                    case COMode.SingleGatedPulseGen:
                    case COMode.SingleTrigPulseGen:
                    case COMode.RetrigSinglePulseGen:
                    case COMode.SingleTrigContPulseGen:
                    case COMode.ContGatedPulseGen:
                    case COMode.MultipleGatedPulseGen:
                        this.Clock.Edge = COSignalEdge.Rising;
                        this.Gate.Source = COGateSource.External;
                        this.Gate.Polarity = COPolarity.HighActive;
                        this.Pulse.Type = COPulseType.HighLowTick;
                        break;
                    case COMode.SingleTrigContPulseGenPWM:
                    case COMode.ContGatedPulseGenPWM:
                        this.Clock.Edge = COSignalEdge.Rising;
                        this.Gate.Source = COGateSource.Internal;
                        this.Gate.Polarity = COPolarity.HighActive;
                        this.Pulse.Type = COPulseType.DutyCycleFrequency;
                        break;
                }
            }
        }
        /// <summary>
        /// 获取当前计数器的时钟参数。
        /// </summary>
        /// <value>
        /// 当前计数器的时钟参数。更多请参看：<see cref="COClock"/>。
        /// </value>
        public COClock Clock { get; set; }
        /// <summary>
        /// 获取当前计数器的门控参数。
        /// </summary>
        /// <value>
        /// 当前计数器的门控参数。更多请参看：<see cref="COGate"/>。
        /// </value>
        public COGate Gate { get; set; }
        /// <summary>
        /// 获取当前计数器的脉冲生成参数。
        /// </summary>
        /// <value>
        /// 当前计数器的脉冲生成参数。更多请参看：<see cref="COPulse"/>。
        /// </value>
        public COPulse Pulse { get; set; }
        /// <summary>
        /// 获取或设置当前计数器空闲状态下的输出信号值。
        /// </summary>
        /// <value>
        /// 当前计数器空闲状态下的输出信号值。更多请参看：<see cref="COSignalLevel"/>。
        /// </value>
        public COSignalLevel IdleState { get; set; }
        /// <summary>
        /// 应用输出计数器配置。
        /// </summary>
        public void ApplyParam()
        {
            // Applying parameters needs a running task. It is done as a full Stop and Start, so
            // the lines are released and reserved again, and ConfigCO runs with false.
            if (!_coStarted)
            {
                JYLog.Print("Task has not been Started...");
                throw new JYDriverException(JYDriverExceptionPublic.CONotStart, "CO启动之后再配置应用参数。");
            }
            Stop();
            Start();
        }
        /// <summary>
        /// 开始输出计数器任务。
        /// </summary>
        public void Start()
        {
            // Unlike the CI task, a second Start on a running CO task is an error, which
            // ApplyParam avoids by calling Stop first.
            if (_coStarted)
            {
                JYLog.Print(JYLogLevel.ERROR, "CO被占用");
                throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "硬件资源已被占用。");
            }

            // ConfigCO with false reserves the lines before any hardware call and then marks the
            // task started, so a failure from there on goes through Stop, which releases them.
            try
            {
                ConfigCO(false);
            }
            catch
            {
                this.Stop();
                throw;
            }

            Int32 ret;
            // Same enable sequence as the CI task. The control call logged as IntENABLE is issued
            // with 0 and then with 1, and any failure stops the task before throwing.
            ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 2, 0);
            if (ret < 0)
            {
                JYLog.Print("UD_GPTC_Control IntENABLE 0 Error,Code={0}", ret);
                this.Stop();
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
            }
            ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 2, 1);
            if (ret < 0)
            {
                JYLog.Print("UD_GPTC_Control IntENABLE 1 Error,Code={0}", ret);
                this.Stop();
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
            }

            // The software gate is raised for an internal gate in every mode, so the PWM modes,
            // which the Mode setter gives an internal gate, start without an external signal.
            if (Gate.Source == COGateSource.Internal)
            {
                ret = USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 0, 1);
                if (ret < 0)
                {
                    JYLog.Print("UD_GPTC_Control IntGate 1 Error,Code={0}", ret);
                    this.Stop();
                    throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
                }
            }

            _coStarted = true;
        }
        /// <summary>
        /// 结束输出计数器任务。
        /// </summary>
        public void Stop()
        {
            // As in the CI task, testing and clearing the flag under the lock lets only one caller
            // release the lines. A redundant Stop is logged at DEBUG level and ignored.
            lock (this)
            {
                if (!_coStarted)
                {
                    JYLog.Print(JYLogLevel.DEBUG, "CO并未启动，Stop被忽略");
                    return;
                }
                else
                    _coStarted = false;
            }

            switch (_channelID)
            {
                case 0:
                    _devHandle.DILineReserved[0] = false;
                    _devHandle.DILineReserved[1] = false;
                    _devHandle.DILineReserved[2] = false;
                    _devHandle.DILineReserved[3] = false;
                    _devHandle.DOLineReserved[0] = false;
                    if (_devHandle.wPart1Cfg == 8)
                        _devHandle.wPart1Cfg = 8;
                    else
                    {
                        if (_devHandle.DOLineReserved[1])
                            _devHandle.wPart1Cfg = 1;
                        _devHandle.wPart1Cfg = 0;
                    }
                    break;
                // Channels 1 and 3 use only one DO line each. When they stop, their part config
                // goes back to the value of channel 0 or 2 if that one still holds its lines, else 0.
                case 1:
                    _devHandle.DOLineReserved[1] = false;
                    _devHandle.wPart1Cfg = _devHandle.DOLineReserved[0] ? (UInt16)1 : (UInt16)0;
                    break;
                case 2:
                    _devHandle.DILineReserved[4] = false;
                    _devHandle.DILineReserved[5] = false;
                    _devHandle.DILineReserved[6] = false;
                    _devHandle.DILineReserved[7] = false;
                    _devHandle.DOLineReserved[2] = false;

                    if (_devHandle.wPart2Cfg == 128)
                        _devHandle.wPart2Cfg = 128;
                    else
                    {
                        if (_devHandle.DOLineReserved[3])
                            _devHandle.wPart2Cfg = 16;
                        _devHandle.wPart2Cfg = 0;
                    }
                    break;
                case 3:
                    _devHandle.DOLineReserved[3] = false;
                    _devHandle.wPart2Cfg = _devHandle.DOLineReserved[2] ? (UInt16)16 : (UInt16)0;
                    break;
            }

            // Only the enable control is reset with 0 here. The releases above have already
            // happened, so a failure here still leaves the lines free.
            if (USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 2, 0) < 0)
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
        }
              
        /// <summary>
        /// 根据给定参数完成输出计数器的IO和工作模式配置。
        /// </summary>
        /// <param name="changeParam">是否只是修改参数标记。true表示只是修改参数，此时跳过I/O配置过程；false表示完整配置。</param>
        private void ConfigCO(bool changeParam)
        {
            // An external clock has no known rate for converting times or frequencies, so only raw
            // tick counts are accepted. The check runs before any line is reserved, so Start's
            // catch finds nothing to release.
            if (this.Clock.Source == COClockSource.External && this.Pulse.Type != COPulseType.HighLowTick)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "外部时钟时，只允许按照Tick配置脉冲参数");
            }

            UInt16 configFlags = 0;
            UInt16 configFlags2 = 0;

            //不变更参数时，占用并配置相应的硬件IO
            if (!changeParam)
            {
                switch (_channelID)
                {
                    case 0:
                        // All five lines are checked before any is claimed, so a conflict leaves
                        // both the reservations and the started flag as they were.
                        if (_devHandle.DILineReserved[0] || _devHandle.DILineReserved[1] || _devHandle.DILineReserved[2] || _devHandle.DILineReserved[3] || _devHandle.DOLineReserved[0])
                            throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "GPIO的引脚已经被占用。");

                        _devHandle.DILineReserved[0] = true;
                        _devHandle.DILineReserved[1] = true;
                        _devHandle.DILineReserved[2] = true;
                        _devHandle.DILineReserved[3] = true;
                        _devHandle.DOLineReserved[0] = true;

                        if (_devHandle.wPart1Cfg == 8)
                            _devHandle.wPart1Cfg = 8;
                        else
                            _devHandle.wPart1Cfg = 1;
                        break;

                    case 1:
                        // Channel 1 needs part 1 in configuration 8. It is refused only when DO
                        // line 1 is reserved and that configuration is already in use.
                        if (_devHandle.DOLineReserved[1] && _devHandle.wPart1Cfg == 8)
                            throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "GPIO的引脚已经被占用。");

                        _devHandle.DOLineReserved[1] = true;
                        // Claiming counter 1 sets part 1 to 8 even if counter 0 had set it to 1.
                        // Counter 0's Stop later keeps that 8.
                        _devHandle.wPart1Cfg = 8;

                        break;

                    case 2:
                        if (_devHandle.DILineReserved[4] || _devHandle.DILineReserved[5] || _devHandle.DILineReserved[6] || _devHandle.DILineReserved[7] || _devHandle.DOLineReserved[2])
                            throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "GPIO的引脚已经被占用。");

                        _devHandle.DILineReserved[4] = true;
                        _devHandle.DILineReserved[5] = true;
                        _devHandle.DILineReserved[6] = true;
                        _devHandle.DILineReserved[7] = true;
                        _devHandle.DOLineReserved[2] = true;

                        // Part 2 keeps 128 if counter 3 set it, and otherwise becomes 16, as in
                        // ConfigCI.
                        _devHandle.wPart2Cfg = (_devHandle.wPart2Cfg == 128) ? (UInt16)128 : (UInt16)16;
                        break;

                    case 3:
                        if (_devHandle.DOLineReserved[3] && _devHandle.wPart2Cfg == 128)
                            throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "GPIO的引脚已经被占用。");

                        _devHandle.DOLineReserved[3] = true;
                        _devHandle.wPart2Cfg = 128;

                        break;
                }
                // A part still at 0 gets the default of 2 or 32 before the port configuration
                // call, matching ConfigCI.
                if (_devHandle.wPart1Cfg == 0)
                    _devHandle.wPart1Cfg = 2;
                if (_devHandle.wPart2Cfg == 0)
                    _devHandle.wPart2Cfg = 32;
                // The lines are reserved: from here on Stop releases them.
                _coStarted = true;
            }

            // configFlags takes bit 1 for an external clock and bit 2 for an external gate.
            // configFlags2 takes bit 2 for a low-active gate and bit 1 for a non-rising edge. For
            // example, an external gate that is low active on the internal clock's rising edge
            // gives configFlags 2 and configFlags2 2.
            if (this.Clock.Source == COClockSource.Internal)
                configFlags |= 0;
            else
                configFlags |= 1;

            if (this.Gate.Source == COGateSource.Internal)
                configFlags |= 0;
            else
                configFlags |= 2;

            if (this.Gate.Polarity == COPolarity.HighActive)
                configFlags2 |= 0;
            else
                configFlags2 |= 2;

            if (this.Clock.Edge == COSignalEdge.Rising)
                configFlags2 |= 0;
            else
                configFlags2 |= 1;

            // The port configuration is rewritten on every call, including calls with changeParam
            // true, which skip the reservation above.
            if (USB61902Import.UD_DIO_1902_Config(_devHandle.CardID, _devHandle.wPart1Cfg, _devHandle.wPart2Cfg) < 0)
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");

            UInt32 highPulseTick = 0;
            UInt32 lowPulseTick = 0;
            UInt32 initPulseDelayTick = 0;
            UInt32 highInitPulseTick = 0;
            // InitialDelay is read as seconds here and truncated to whole ticks of the board
            // clock. The HighLowTick branch below replaces this with the raw InitialDelay, so for
            // that type the delay is already in ticks.
            UInt32 initDelayTick = (UInt32)(this.Pulse.InitialDelay * this._devHandle.BoardClkRate);

            if (this.Pulse.Type == COPulseType.HighLowTime)
            {
                // Both levels must last more than 0 seconds. If the board rate were 1,000,000, the
                // default 0.0005 s for each level would become 500 ticks each.
                if (this.Pulse.Time.Low <= 0 || this.Pulse.Time.High <= 0)
                {
                    JYLog.Print("Param Error,PulseLowTime={0}, PulseHighTime={1}.", this.Pulse.Time.Low, this.Pulse.Time.High);
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "CO输出脉冲高低电平时间应大于0。");
                }

                lowPulseTick = (UInt32)(this.Pulse.Time.Low * this._devHandle.BoardClkRate);
                highPulseTick = (UInt32)(this.Pulse.Time.High * this._devHandle.BoardClkRate);
            }
            else if (this.Pulse.Type == COPulseType.HighLowTick)
            {
                // The Tick values are Double and are truncated by the cast. A value that passes
                // the check, such as 0.5, therefore becomes 0 ticks, and 40000.7 becomes 40000.
                if (this.Pulse.Tick.Low <= 0 || this.Pulse.Tick.High <= 0)
                {
                    JYLog.Print("Param Error,Low={0}, High={1}.", this.Pulse.Tick.Low, this.Pulse.Tick.High);
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "CO输出脉冲高低电平Tick数应大于0。");
                }

                lowPulseTick = (UInt32)this.Pulse.Tick.Low;
                highPulseTick = (UInt32)this.Pulse.Tick.High;
                initDelayTick = (UInt32)this.Pulse.InitialDelay;
            }
            else if (this.Pulse.Type == COPulseType.DutyCycleFrequency)
            {
                // The duty cycle must lie strictly between 0 and 1, and the frequency must be
                // positive. Low ticks are rate × (1 − duty) / frequency and high ticks are rate ×
                // duty / frequency. With a rate of 1,000,000, duty 0.25 and 1000 Hz, that gives
                // low 750 and high 250.
                if (this.Pulse.DutyCycleFrequency.DutyCycle <= 0 || this.Pulse.DutyCycleFrequency.DutyCycle >= 1 || this.Pulse.DutyCycleFrequency.Frequency <= 0)
                {
                    JYLog.Print("Param Error,DutyCycle={0}, Frequency={1}.", this.Pulse.DutyCycleFrequency.DutyCycle, this.Pulse.DutyCycleFrequency.Frequency);
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "CO输出脉冲占空比应在0和1之间频率应大于0。");
                }

                lowPulseTick = (UInt32)(this._devHandle.BoardClkRate * (1 - this.Pulse.DutyCycleFrequency.DutyCycle) / this.Pulse.DutyCycleFrequency.Frequency);
                highPulseTick = (UInt32)(this._devHandle.BoardClkRate * this.Pulse.DutyCycleFrequency.DutyCycle / this.Pulse.DutyCycleFrequency.Frequency);

            }

            // In continuous and PWM modes, the two timing arguments to the setup call are the low
            // and high phase of each period. In single-pulse and gated-burst modes, the first
            // argument is the initial delay instead. Any other mode passes 0 for both.
            if (_applicationType == COMode.SingleTrigContPulseGen || _applicationType == COMode.ContGatedPulseGen || _applicationType == COMode.SingleTrigContPulseGenPWM
                || _applicationType == COMode.ContGatedPulseGenPWM)
            {
                initPulseDelayTick = lowPulseTick;
                highInitPulseTick = highPulseTick;
            }
            else if (_applicationType == COMode.SingleGatedPulseGen || _applicationType == COMode.SingleTrigPulseGen || _applicationType == COMode.MultipleGatedPulseGen || _applicationType == COMode.RetrigSinglePulseGen)
            {
                initPulseDelayTick = initDelayTick;
                highInitPulseTick = highPulseTick;
            }

            UInt32 pulseCount = 0;
            // A pulse count is passed only for MultipleGatedPulseGen, and every other mode passes
            // 0.
            if (_applicationType == COMode.MultipleGatedPulseGen)
            {
                pulseCount = this.Pulse.Count;
            }

            // The COMode value, cast to UInt16, is handed to the driver as its mode number.
            if (USB61902Import.UD_GPTC_Setup_N(_devHandle.CardID, (UInt16)_channelID, (UInt16)_applicationType, configFlags, configFlags2, initPulseDelayTick, highInitPulseTick, pulseCount) < 0)
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");

            // The control code 1 is the one ConfigCI uses to write the count direction. Here it is
            // written with 0, as the last step before Start enables the counter.
            if (USB61902Import.UD_GPTC_Control(_devHandle.CardID, (UInt16)_channelID, 1, 0) < 0)
                throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
        }
    }

    #endregion

    #region CO Classes
    /// <summary>
    /// 表示一个输出计数器的时钟参数。
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅用于指定计数器的输出时钟等。
    /// </remarks>
    public sealed class COClock
    {
        /// <summary>
        /// 初始化一个<see cref="COClock"/>类的新实例。
        /// </summary>
        internal COClock()
        {
            // A new clock uses the internal source and rising edge. The internal source is needed
            // for the time and duty-cycle pulse types, which ConfigCO rejects on an external
            // clock.
            this.Edge = COSignalEdge.Rising;
            this.Source = COClockSource.Internal;
        }
        /// <summary>
        /// 获取或设置时钟源边沿。
        /// </summary>
        /// <value>
        /// 时钟源边沿。请参考<see cref="COSignalEdge"/>.
        /// </value>
        public COSignalEdge Edge { get; set; }
        /// <summary>
        /// 获取或设置当前计数器的时钟源类型（内部或外部）。
        /// </summary>
        /// <value>
        /// 计数器的时钟源。请参考<see cref="COClockSource"/>.
        /// </value>
        public COClockSource Source { get; set; }
    }
    /// <summary>
    /// 表示一个输出计数器的门控参数。
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅用于指定计数器的输出门控信号等。
    /// </remarks>
    public sealed class COGate
    {
        /// <summary>
        /// 初始化一个<see cref="COGate"/>类的新实例。
        /// </summary>
        internal COGate()
        {
            // A new gate is internal and high active, which matches the default PWM mode that
            // QUAROVIKCOTask's constructor stores.
            this.Polarity = COPolarity.HighActive;
            this.Source = COGateSource.Internal;
        }
        /// <summary>
        /// 获取或设置门控信号的极性。
        /// </summary>
        /// <value>
        /// COPolarity.HighActive：门控信号高电平有效。
        /// COPolarity.LowActive：门控信号低电平有效。
        /// <see cref="COPolarity"/>.
        /// </value>
        public COPolarity Polarity { get; set; }
        /// <summary>
        /// 获取或设置当前计数器的门控信号的源类型（内部或外部）。
        /// </summary>
        /// <value>
        /// 计数器的门控信号源。请参考<see cref="COGateSource"/>.
        /// </value>
        public COGateSource Source { get; set; }
    }
    /// <summary>
    /// 表示一个输出计数器的脉冲占空比和频率参数。
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅用于指定计数器的输出脉冲占空比和频率等。
    /// </remarks>
    public sealed class DutyCycleFrequency
    {
        /// <summary>
        /// 初始化一个<see cref="DutyCycleFrequency"/>类的新实例。
        /// </summary>
        internal DutyCycleFrequency()
        {
            // The defaults give a 50 % duty cycle at 1000 Hz, both inside the range that ConfigCO
            // accepts.
            this.DutyCycle = 0.5;
            this.Frequency = 1000;
        }
        /// <summary>
        /// 获取或设置当前计数器输出脉冲高电平占一个脉冲周期的比例，范围是区间(0,1)。
        /// </summary>
        /// <value>
        /// 脉冲波的占空比。
        /// </value>
        public Double DutyCycle { get; set; }
        /// <summary>
        /// 获取或设置当前计数器输出脉冲波的频率，单位Hz。
        /// </summary>
        /// <value>
        /// 脉冲波的频率。
        /// </value>
        public Double Frequency { get; set; }
    }
    /// <summary>
    /// 表示一个输出计数器的脉冲高低电平宽度时间参数。
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅用于指定计数器的输出脉冲高低电平宽度时间等。
    /// </remarks>
    public sealed class Time
    {
        /// <summary>
        /// 初始化一个<see cref="Time"/>类的新实例。
        /// </summary>
        internal Time()
        {
            // The defaults give 0.0005 s high and 0.0005 s low, a 1 ms period or 1000 Hz, the same
            // waveform as the duty-cycle defaults.
            this.High = 0.0005;
            this.Low = 0.0005;
        }
        /// <summary>
        /// 获取或设置当前计数器输脉冲中高电平的持续时间，单位是秒。
        /// </summary>
        /// <value>
        /// 脉冲中高电平的持续时间。
        /// </value>
        public Double High { get; set; }
        /// <summary>
        /// 获取或设置当前计数器输脉冲中低电平的持续时间，单位是秒。
        /// </summary>
        /// <value>
        /// 脉冲中低电平的持续时间。
        /// </value>
        public Double Low { get; set; }
    }
    /// <summary>
    /// 表示一个输出计数器的脉冲高低电平宽度滴答数参数。
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅用于指定计数器的输出脉冲高低电平宽度滴答数等。
    /// </remarks>
    public sealed class Tick
    {
        /// <summary>
        /// 初始化一个<see cref="Tick"/>类的新实例。
        /// </summary>
        internal Tick()
        {
            // The defaults are 40000 ticks for each level. They are used as they are whenever the
            // pulse type is HighLowTick, including the task's default configuration.
            this.High = 40000;
            this.Low = 40000;
        }
        /// <summary>
        /// 获取或设置当前计数器输脉冲高电平的持续计数次数，该属性受内部或外部时钟控制。
        /// </summary>
        /// <value>
        /// 脉冲中高电平的持续计数次数。
        /// </value>
        public Double High { get; set; }
        /// <summary>
        /// 获取或设置当前计数器输脉冲低电平的持续计数次数，该属性受内部或外部时钟控制。
        /// </summary>
        /// <value>
        /// 脉冲中低电平的持续计数次数。
        /// </value>
        public Double Low { get; set; }
    }
    /// <summary>
    /// 表示一个输出计数器的脉冲生成参数。
    /// </summary>
    /// <remarks>
    /// 该类不包含任何方法，仅用于指定计数器的输出的脉冲参数等。
    /// </remarks>
    public sealed class COPulse
    {
        /// <summary>
        /// 初始化一个<see cref="COPulse"/>类的新实例。
        /// </summary>
        /// <param name="type">表示当前计数器的输出脉冲参数类型。</param>
        /// <param name="initialDelay">表示当前计数器的输出脉冲的初始延时。</param>
        /// <param name="count">表示当前计数器的输出脉冲的数量。</param>
        internal COPulse(COPulseType type = COPulseType.HighLowTick, Double initialDelay = 0, UInt32 count = 0)
        {
            // Each pulse owns all three timing objects, but ConfigCO reads only the one that Type
            // selects. InitialDelay counts in seconds for the time and duty-cycle types and in
            // ticks for the tick type.
            this.InitialDelay = initialDelay;
            this.Type = type;
            this.DutyCycleFrequency = new DutyCycleFrequency();
            this.Time = new Time();
            this.Tick = new Tick();
            this.Count = count;
        }
        /// <summary>
        /// 获取或设置当前计数器输出脉冲的初始延时。
        /// </summary>
        /// <value>
        /// 脉冲的初始时间延时。
        /// </value>
        public Double InitialDelay { get; set; }
        /// <summary>
        /// 获取或设置当前计数器的输出脉冲参数类型。
        /// </summary>
        /// <value>
        /// 当前计数器的输出脉冲参数类型。更多请参看：<see cref="COPulseType"/>。
        /// </value>
        public COPulseType Type { get; set; }
        /// <summary>
        /// 获取当前计数器输出脉冲的占空比和频率参数。
        /// </summary>
        /// <value>
        /// 当前计数器输出脉冲的占空比和频率参数。更多请参看：<see cref="DutyCycleFrequency"/>。
        /// </value>
        public DutyCycleFrequency DutyCycleFrequency { get; set; }
        /// <summary>
        /// 获取当前计数器输出脉冲的脉冲高低电平的宽度的时间参数。
        /// </summary>
        /// <value>
        /// 当前计数器输出脉冲的脉冲高低电平的宽度的时间参数。更多请参看：<see cref="Time"/>。
        /// </value>
        public Time Time { get; set; }
        /// <summary>
        /// 获取当前计数器输出脉冲的脉冲高低电平的宽度的滴答数参数。
        /// </summary>
        /// <value>
        /// 当前计数器输出脉冲的脉冲高低电平的宽度的滴答数参数。更多请参看：<see cref="Tick"/>。
        /// </value>
        public Tick Tick { get; set; }
        /// <summary>
        /// 获取或设置当前计数器输出脉冲的数量。
        /// </summary>
        /// <value>
        /// 脉冲的数量。
        /// </value>
        public UInt32 Count { get; set; }
    }
    #endregion
}
