using System;

namespace QUAROVIK
{
    #region AI类
    /// <summary>
    /// 表示一个模拟输入通道，包含通道索引、量程和输入配置方式.
    /// <para>请勿手动构造该类对象。</para>
    /// </summary>
    public sealed class AIChannel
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
        /// 获取通道的输入配置方式。
        /// </summary>
        /// <value>
        /// 通道的输入配置方式。请参考<see cref="AITerminal"/>.
        /// </value>
        public AITerminal Terminal { get; private set; }
        /// <summary>
        /// 初始化一个<see cref="AIChannel"/>的新实例。
        /// </summary>
        /// <param name="channelId">模拟输入通道号。</param>
        /// <param name="rangeLow">表示该通道的最小输入电压。</param>
        /// <param name="rangeHigh">表示该通道的最大输入电压。</param>
        /// <param name="terminal">表示该通道的输入配置方式。</param>
        internal AIChannel(Int32 channelId, Double rangeLow, Double rangeHigh, AITerminal terminal)
        {
            this.ChannelID = channelId;
            this.RangeLow = rangeLow;
            this.RangeHigh = rangeHigh;
            this.Terminal = terminal;
        }
    }
    /// <summary>
    /// 表示一组AI的触发参数。此类无法继承。
    /// </summary>
    public sealed class AITrigger
    {
        /// <summary>
        /// 获取或设置AI的触发类型。
        /// </summary>
        /// <value>
        /// AI的触发类型，请参考<see cref="AITriggerType"/>.
        /// </value>
        public AITriggerType Type { get; set; }
        /// <summary>
        /// 获取或设置AI的可重复触发个数。
        /// </summary>
        /// <value>
        /// AI可重复触发的个数，0表示仅一次触发，-1表示持续重复触发。
        /// </value>
        public Int32 ReTriggerCount { get; set; }
        /// <summary>
        /// 获取或设置触发后AI开始采集相对触发时刻的延迟，单位是微秒。
        /// </summary>
        /// <value>
        /// 触发延迟，单位是微秒，0表示不延迟，负值无效。
        /// </value>
        public Int32 Delay { get; set; }
        /// <summary>
        /// 获取或设置AI模拟触发信号参数。
        /// </summary>
        /// <value>
        /// AI模拟触发信号参数。请参考<see cref="AIAnalogTrigger"/>.
        /// </value>
        public AIAnalogTrigger Analog { get; set; }
        /// <summary>
        /// 获取或设置AI数字触发信号参数。
        /// </summary>
        /// <value>
        /// AI数字触发信号参数。请参考<see cref="AIDigitalTrigger"/>.
        /// </value>
        public AIDigitalTrigger Digital { get; set; }
        /// <summary>
        /// 初始化一个<see cref="AITrigger"/>类的新实例。
        /// </summary>
        /// <param name="type">指定AI的触发类型。</param>
        /// <param name="gate">指定数字触发的门控方式。</param>
        /// <param name="reTriggerCount">表示可重复触发时的重复次数。</param>
        /// <param name="delay">表示触发后的延迟，单位是微秒。</param>
        internal AITrigger(AITriggerType type = AITriggerType.Immediate, AITriggerGate gate = AITriggerGate.None, Int32 reTriggerCount = 0, Int32 delay = 0)
        {
            this.Type = type;
            this.ReTriggerCount = reTriggerCount;
            this.Delay = delay;
            this.Analog = new AIAnalogTrigger();
            this.Digital = new AIDigitalTrigger(AIDigitalTriggerEdge.Rising, gate);
        }
    }
    /// <summary>
    /// 表示一组AI模拟触发参数。此类无法继承。
    /// </summary>
    public sealed class AIAnalogTrigger
    {
        /// <summary>
        /// 获取或设置AI模拟触发的触发源通道。
        /// </summary>
        /// <value>
        /// 模拟触发源。请参考<see cref="AIAnalogTriggerSource"/>.
        /// </value>
        public AIAnalogTriggerSource Source { get; set; }
        /// <summary>
        /// 获取或设置AI模拟触发的触发条件。
        /// </summary>
        /// <value>
        /// 模拟触发条件。请参考<see cref="AIAnalogTriggerCondition"/>.
        /// </value>
        public AIAnalogTriggerCondition Condition { get; set; }
        /// <summary>
        /// 获取或设置AI模拟触发的电平，单位是伏特。
        /// </summary>
        /// <value>
        /// 模拟触发电平。
        /// </value>
        public Double Level { get; set; }
        /// <summary>
        /// 初始化一个<see cref="AIAnalogTrigger"/>类的新实例。
        /// </summary>
        internal AIAnalogTrigger()
        {
            this.Source = AIAnalogTriggerSource.CH0;
            this.Condition = AIAnalogTriggerCondition.AboveLevel;
            this.Level = 0;
        }
    }
    /// <summary>
    /// 表示一组AI数字触发参数。此类无法继承。
    /// </summary>
    public sealed class AIDigitalTrigger
    {
        /// <summary>
        /// 获取AI数字触发信号在卡上绑定的触发源。
        /// </summary>
        /// <value>
        /// AI数字触发信号的触发源。请参考<see cref="AIDigitalTriggerSource"/>.
        /// </value>
        public AIDigitalTriggerSource Source { get; private set; }
        /// <summary>
        /// 获取或设置AI数字触发信号的触发边沿。
        /// </summary>
        /// <value>
        /// AI数字触发信号的触发边沿。请参考<see cref="AIDigitalTriggerEdge"/>.
        /// </value>
        public AIDigitalTriggerEdge Edge { get; set; }
        /// <summary>
        /// 获取或设置AI数字触发的门控方式。
        /// </summary>
        /// <value>
        /// 门控方式。请参考<see cref="AITriggerGate"/>.
        /// </value>
        public AITriggerGate Gate { get; set; }
        /// <summary>
        /// 初始化一个<see cref="AIDigitalTrigger"/>类的新实例。
        /// </summary>
        /// <param name="edge">表示AI数字触发信号的触发边沿。</param>
        /// <param name="gate">表示AI数字触发的门控方式。</param>
        internal AIDigitalTrigger(AIDigitalTriggerEdge edge = AIDigitalTriggerEdge.Rising, AITriggerGate gate = AITriggerGate.None)
        {
            this.Source = AIDigitalTriggerSource.AITG;
            this.Edge = edge;
            this.Gate = gate;
        }
    }
    /// <summary>
    /// 表示流盘参数。此类无法继承。
    /// </summary>
    public sealed class AIRecord
    {
        /// <summary>
        /// 获取或设置流盘文件的路径。
        /// </summary>
        /// <value>
        /// 流盘文件的路径。
        /// </value>
        public String FilePath { get; set; }
        /// <summary>
        /// 获取或设置流盘方式。
        /// </summary>
        /// <value>
        /// 流盘方式。请参考<see cref="RecordMode"/>.
        /// </value>
        public RecordMode Mode { get; set; }
        /// <summary>
        /// 获取或设置有限流盘的长度，单位是秒。
        /// </summary>
        /// <value>
        /// 流盘长度，单位是秒。
        /// </value>
        public Double Length { get; set; }
    }
    /// <summary>
    /// 表示AI的高级配置参数。此类无法继承。
    /// </summary>
    public sealed class AIAdvanced
    {
        /// <summary>
        /// 获取或设置通道间的采样间隔，单位是微秒。
        /// </summary>
        /// <value>
        /// 通道间的采样间隔，0表示自动。
        /// </value>
        public Double SamplingInterval { get; set; }
    }
    #endregion
}
