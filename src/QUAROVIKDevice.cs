using System;
using System.Collections.Generic;

namespace QUAROVIK
{
    /// <summary>
    /// One object per board: the card id the driver gave at registration, the card's constants and
    /// the reservation flags that all tasks on the board share.
    /// </summary>
    internal sealed class QUAROVIKDevice
    {
        private static readonly Dictionary<ushort, QUAROVIKDevice> Devices = new Dictionary<ushort, QUAROVIKDevice>();

        private QUAROVIKDevice(ushort cardId)
        {
            CardID = cardId;
        }

        /// <summary>
        /// The same object for the same board number; the card is registered with the driver on the
        /// first call. Null when the registration fails.
        /// </summary>
        public static QUAROVIKDevice GetInstance(ushort boardNum)
        {
            lock (Devices)
            {
                QUAROVIKDevice device;
                if (Devices.TryGetValue(boardNum, out device))
                    return device;
                short cardId = USB61902Import.UD_Register_Card(USB61902Import.USB_1902, boardNum);
                if (cardId < 0)
                {
                    JYLog.Print(JYLogLevel.ERROR, "UD_Register_Card failed, board={0}, code={1}", boardNum, cardId);
                    return null;
                }
                device = new QUAROVIKDevice((ushort)cardId);
                Devices.Add(boardNum, device);
                return device;
            }
        }

        public ushort CardID { get; }

        /// <summary>Timebase, Hz: 320 counts are 4 µs.</summary>
        public double BoardClkRate => 80000000;
        public int SEChannelCount => 16;
        public int DiffChannelCount => 8;
        public int AOChannelCount => 2;
        /// <summary>One multiplexed converter: the rate is shared by the channels.</summary>
        public double MaxSampleRateSingleChannel => 250000;
        public bool IsAISync => false;
        public double MaxUpdateRateSingleChannel => 100 * 1024;
        public bool IsAOSync => true;
        public uint AODBFBlockSize => 512;
        public uint AONDBFBlockSize => 512;
        public uint AIDBFBlockSize => 256;

        public bool AIReserved { get; set; }
        public bool AOReserved { get; set; }
        public bool[] DILineReserved { get; } = new bool[8];
        public bool[] DOLineReserved { get; } = new bool[4];
        public ushort wPart1Cfg { get; set; }
        public ushort wPart2Cfg { get; set; }
    }
}
