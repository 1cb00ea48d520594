/*
 * Interop declarations: a packed 4-byte device structure of two UInt16 fields, and counter control
 * flags whose nonzero members each use a separate bit, so they can be combined with OR.
 */
using System;
using System.Runtime.InteropServices;
namespace QUAROVIK
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USBDAQ_DEVICE
    { // USB DAQ 设别结构
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 wModuleType;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 wCardID;
    }
    internal enum USB_7250_7230_CTR
    {
        //filter 
        UD_CTR_Filter_Disable = 0x00,
        UD_CTR_Filter_Enable = 0x01,
        //Counter Control Mode
        UD_CTR_Reset_Rising_Edge_Counter = 0x02,
        UD_CTR_Reset_Frequency_Counter = 0x04,
        //Polarity
        UD_CTR_Polarity_Positive = 0x00,
        UD_CTR_Polarity_Negative = 0x08
    }
}
