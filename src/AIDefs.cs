/*
 * Enumerations for the analog input settings: acquisition mode, trigger type and gate, clock
 * source and edge, and analog and digital trigger sources, edges and conditions. Each member has
 * an explicit value, starting at zero.
 */
using System;

namespace QUAROVIK
{
    public enum AIMode
    {
        Single = 0,
        Finite = 1,
        Continuous = 2,
        Record = 3
    }

    public enum AITriggerType
    {
        Digital = 0,
        Analog = 1,
        Immediate = 2
    }

    public enum AITriggerGate
    {
        HighActive = 0,
        LowActive = 1,
        None = 2
    }

    public enum AIClockSource
    {
        Internal = 0,
        External = 1
    }

    public enum AIClockEdge
    {
        Rising = 0,
        Falling = 1
    }

    /// <summary>
    /// Each member's value equals its channel index, so CH5 is 5 and an int index casts straight to
    /// its member.
    /// </summary>
    public enum AIAnalogTriggerSource
    {
        CH0 = 0, CH1 = 1, CH2 = 2, CH3 = 3, CH4 = 4, CH5 = 5, CH6 = 6, CH7 = 7,
        CH8 = 8, CH9 = 9, CH10 = 10, CH11 = 11, CH12 = 12, CH13 = 13, CH14 = 14, CH15 = 15
    }

    public enum AIAnalogTriggerCondition
    {
        AboveLevel = 0,
        BelowLevel = 1
    }

    public enum AIDigitalTriggerSource
    {
        AITG = 0
    }

    public enum AIDigitalTriggerEdge
    {
        Rising = 0,
        Falling = 1
    }
}
