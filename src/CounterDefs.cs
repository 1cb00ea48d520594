/*
 * Enumerations for counter input and counter output: counting mode and direction, clock and gate
 * sources, edges, polarities, pulse description and output mode.
 */
namespace QUAROVIK
{
    public enum CIMode
    {
        Counter = 0,
        Measure = 1
    }

    public enum CountDirection
    {
        Up = 0,
        Down = 1,
        External = 2
    }

    public enum CIClockSource
    {
        Internal = 0,
        External = 1,
    }

    public enum CIClockEdge
    {
        Rising = 0,
        Falling = 1,
    }
    public enum CIGateSource
    {
        Internal = 0,
        External = 1,
    }

    /// <summary>
    /// Here LowActive is 0 and HighActive is 1, the reverse of the order in AITriggerGate.
    /// </summary>
    public enum CIPolarity
    {
        LowActive = 0, HighActive = 1
    }

    public enum COPulseType
    {
        DutyCycleFrequency = 0,
        HighLowTime = 1,
        HighLowTick = 2
    }

    /// <summary>
    /// The values are not contiguous (4 to 8, then 10, 11 and 17), so a cast from int must use
    /// exactly these numbers; a value in a gap, such as 9, names no member.
    /// </summary>
    public enum COMode
    {
        SingleGatedPulseGen = 4,
        SingleTrigPulseGen = 5,
        RetrigSinglePulseGen = 6,
        SingleTrigContPulseGen = 7,
        ContGatedPulseGen = 8,
        SingleTrigContPulseGenPWM = 10,
        ContGatedPulseGenPWM = 11,
        MultipleGatedPulseGen = 17,
    }

    public enum COClockSource
    {
        Internal = 0,
        External = 1
    }

    public enum COGateSource
    {
        Internal = 0,
        External = 1
    }

    public enum COPolarity
    {
        LowActive = 0,
        HighActive = 1
    }
    public enum COSignalLevel
    {
        Low = 0,
        High = 1
    }
    public enum COSignalEdge
    {
        Rising = 0,
        Falling = 1
    }
}
