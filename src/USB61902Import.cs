/*
 * Declares the native USB61902 library's entry points for P/Invoke, each returning a short status.
 * Every call after registration takes as its card number the id that UD_Register_Card returned.
 * QUAROVIKDevice keeps that id per board and treats a negative one as a failed registration. No
 * calling convention or charset is set, so the platform defaults apply.
 */
using System;
using System.Runtime.InteropServices;

namespace QUAROVIK
{
    /// <summary>
    /// Declarations of the card's native driver library, in the form the tasks call them.
    /// </summary>
    internal static class USB61902Import
    {
        /// <summary>
        /// DllImport resolves this bare name through the platform's library search, adding the
        /// usual extension, such as .dll on Windows.
        /// </summary>
        public const string DriverLibrary = "USB61902";

        /// <summary>The card type passed to UD_Register_Card for the 1902 card.</summary>
        public const ushort USB_1902 = 1902;

        /// <summary>
        /// QUAROVIKDevice.GetInstance calls this once per board number and caches the result.
        /// </summary>
        [DllImport(DriverLibrary)]
        public static extern short UD_Register_Card(ushort cardType, ushort cardNum);

        #region AI
        [DllImport(DriverLibrary)]
        public static extern short UD_AI_1902_Config(ushort cardNumber, ushort configCtrl, ushort trigCtrl, uint trigLevel, uint reTriggerCount, uint delayCount);

        [DllImport(DriverLibrary)]
        public static extern short UD_AI_1902_CounterInterval(ushort cardNumber, uint scanIntrv, uint sampIntrv);

        /// <summary>
        /// Managed arrays passed here are pinned only for the length of the call.
        /// </summary>
        [DllImport(DriverLibrary)]
        public static extern short UD_AI_ReadMultiChannels(ushort cardNumber, ushort numChans, ushort[] chans, ushort[] adRanges, ushort[] buffer);

        [DllImport(DriverLibrary)]
        public static extern short UD_AI_VoltScale(ushort cardNumber, ushort adRange, ushort reading, out double voltage);

        /// <summary>
        /// The buffer is an IntPtr, so the marshaller neither pins nor copies it: the caller owns
        /// the memory and must keep it valid for as long as the driver may write to it.
        /// </summary>
        [DllImport(DriverLibrary)]
        public static extern short UD_AI_ContReadMultiChannels(ushort cardNumber, ushort numChans, ushort[] chans, ushort[] adRanges, IntPtr buffer, uint readCount, double sampleRate, ushort syncMode);

        [DllImport(DriverLibrary)]
        public static extern short UD_AI_AsyncCheck(ushort cardNumber, out byte stopped, out ulong accessCnt);

        /// <summary>
        /// EntryPoint binds this overload to the same native function as the one above. They differ
        /// only in the accessCnt type, ulong there and uint here, and C# picks one by the type of
        /// the out variable passed.
        /// </summary>
        [DllImport(DriverLibrary, EntryPoint = "UD_AI_AsyncCheck")]
        public static extern short UD_AI_AsyncCheck(ushort cardNumber, out byte stopped, out uint accessCnt);

        [DllImport(DriverLibrary)]
        public static extern short UD_AI_AsyncClear(ushort cardNumber, out uint accessCnt);

        /// <summary>
        /// A bool parameter marshals by default as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DriverLibrary)]
        public static extern short UD_AI_AsyncDblBufferMode(ushort cardNumber, bool enable);

        [DllImport(DriverLibrary)]
        public static extern short UD_AI_AsyncDblBufferHalfReady(ushort cardNumber, out byte halfReady, out byte stopFlag);

        [DllImport(DriverLibrary)]
        public static extern short UD_AI_AsyncDblBufferTransfer(ushort cardNumber, IntPtr buffer);

        [DllImport(DriverLibrary)]
        public static extern short UD_AI_AsyncReTrigNextReady(ushort cardNumber, out byte ready, out byte stopFlag, out uint count);

        [DllImport(DriverLibrary)]
        public static extern short UD_AI_AsyncBufferTransfer(ushort cardNumber, IntPtr buffer, uint startPos, uint count);
        #endregion

        #region AO
        [DllImport(DriverLibrary)]
        public static extern short UD_AO_1902_Config(ushort cardNumber, ushort configCtrl, ushort trigCtrl, uint reTrgCnt, uint delayCount, uint breakDelay);

        [DllImport(DriverLibrary)]
        public static extern short UD_AO_VWriteChannel(ushort cardNumber, ushort channel, double voltage);

        /// <summary>
        /// The sample buffer here is short[], while the double-buffer transfer below takes
        /// ushort[].
        /// </summary>
        [DllImport(DriverLibrary)]
        public static extern short UD_AO_ContWriteMultiChannels(ushort cardNumber, ushort numChans, ushort[] chans, short[] buffer, uint writeCount, uint iterations, uint chui, ushort finiteUpdate, ushort syncMode);

        [DllImport(DriverLibrary)]
        public static extern short UD_AO_AsyncCheck(ushort cardNumber, out byte stopped, out uint accessCnt);

        [DllImport(DriverLibrary)]
        public static extern short UD_AO_AsyncClear(ushort cardNumber, out uint accessCnt, ushort stopMode);

        [DllImport(DriverLibrary)]
        public static extern short UD_AO_AsyncDblBufferMode(ushort cardNumber, bool enable, bool reTrigger);

        [DllImport(DriverLibrary)]
        public static extern short UD_AO_AsyncDblBufferHalfReady(ushort cardNumber, out byte halfReady);

        [DllImport(DriverLibrary)]
        public static extern short UD_AO_AsyncDblBufferTransfer(ushort cardNumber, ushort bufferId, ushort[] buffer);
        #endregion

        #region DIO
        /// <summary>
        /// QUAROVIKDevice holds a wPart1Cfg and a wPart2Cfg per board, shared by all its tasks,
        /// matching the two values this call takes.
        /// </summary>
        [DllImport(DriverLibrary)]
        public static extern short UD_DIO_1902_Config(ushort cardNumber, ushort part1Cfg, ushort part2Cfg);

        [DllImport(DriverLibrary)]
        public static extern short UD_DI_ReadLine(ushort cardNumber, ushort port, ushort line, out ushort state);

        [DllImport(DriverLibrary)]
        public static extern short UD_DO_WriteLine(ushort cardNumber, ushort port, ushort line, ushort state);
        #endregion

        #region GPTC
        [DllImport(DriverLibrary)]
        public static extern short UD_GPTC_Setup_N(ushort cardNumber, ushort counter, ushort mode, ushort srcCtrl, ushort polCtrl, uint lReg1, uint lReg2, uint pulseCount);

        [DllImport(DriverLibrary)]
        public static extern short UD_GPTC_Control(ushort cardNumber, ushort counter, ushort paramId, ushort value);

        [DllImport(DriverLibrary)]
        public static extern short UD_GPTC_Read(ushort cardNumber, ushort counter, out uint value);
        #endregion
    }
}
