/*
 * Enumerations for the analog output settings: generation mode, trigger type, clock source and
 * edge, and digital trigger source and edge, each numbered explicitly from zero.
 */
using System;

namespace QUAROVIK
{
    public enum AOMode
    {
        Single = 0,
        Finite = 1,
        ContinuousNoWrapping = 2,
        ContinuousWrapping = 3
    }

    public enum AOTriggerType
    {
        Immediate = 0,
        Digital = 1
    }

    public enum AOClockSource
    {
        Internal = 0,
        External = 1
    }

    public enum AOClockEdge
    {
        Rising = 0,
        Falling = 1,
    }

    public enum AODigitalTriggerSource
    {
        AOTG = 0
    }
    public enum AODigitalTriggerEdge
    {
        Rising = 0,
        Falling = 1,
    }
}
