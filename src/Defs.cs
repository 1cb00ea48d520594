/*
 * Enumerations for analog input terminal layout, record mode, counter measurement type, file
 * format and log level, plus a callback delegate with no arguments and the error codes passed with
 * a message to JYDriverException. The DI and DO task classes raise several of these codes when
 * they throw.
 */
namespace QUAROVIK
{
    public enum AITerminal
    {
        RSE = 0,
        NRSE = 1,
        Pseudodifferential = 2
    }

    public enum RecordMode
    {
        Finite = 0,
        Infinite = 1
    }

    /// <summary>
    /// The values are sparse (2, 3 and 9) and start above zero, so default(MeasureType), which is
    /// 0, names no member.
    /// </summary>
    public enum MeasureType
    {
        SinglePeriodMSR = 2,
        SinglePulseWidthMSR = 3,
        EdgeSeparationMSR = 9,
    }

    public enum FileFormat
    {
        Bin = 0
    }

    internal delegate void CallbackDelegate();

    public enum JYLogLevel
    {
        DEBUG = 0,
        INFO = 1,
        WARN = 2,
        ERROR = 3,
        FATAL = 4
    }

    /// <summary>
    /// Apart from UnKnown at 0, the codes run from -10000 down to -10040 in steps of one, so each
    /// name maps to its own negative number.
    /// </summary>
    public enum JYDriverExceptionPublic
    {
        UnKnown = 0,
        InitializeFailed = -10000,
        TimeOut = -10001,
        ErrorParam = -10002,
        IncorrectCallOrder = -10003,
        CannotCall = -10004,
        UserBufferError = -10005,
        BufferOverflow = -10006,
        BufferDownflow = -10007,
        HardwareResourceReserved = -10008,
        aiIsStart = -10009,
        RangeError = -10010,
        terminalCfgError = -10011,
        AddChnIdError = -10012,
        AddChnIdsError = -10013,
        IncorrectModeChoose = -10014,
        RawDataLenError = -10015,
        ErrorSamplesperChannel = -10016,
        UserBufferLenError = -10017,
        fenveviaErr = -10018,
        ConfigDoubleBufferError = -10019,
        samplesPerChannelError = -10020,
        SampleOver = -10021,
        AOIncorrectCallOrder = -10022,
        AOIsStart = -10023,
        ErrorSampleToUpdate = -10024,
        AOUserBufferError = -10025,
        IncorrectWriteCallOrder = -10026,
        IncorrectWriteUseBuff = -10027,
        CountChanlIdError = -10028,
        CINotStart = -10029,
        CannotCallReadMeasure = -10030,
        ExternalClockRateError = -10031,
        DIOConfigError = -10032,
        CONotStart = -10033,
        LineNumError = -10034,
        DIBitLenError = -10035,
        DOLineNumError = -10036,
        NoError = -10037,
        ConfigContAcqError = -10038,
        InterError = -10039,
        CallError = -10040
    }

}
