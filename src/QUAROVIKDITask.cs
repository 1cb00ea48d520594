/*
 * Reads the state of up to eight digital input lines on port 0 of one device. AddChannel and
 * RemoveChannel edit a list that holds at most one channel. ReadSinglePoint reserves that
 * channel's lines and writes the configuration through ReserveCfgDI, reads each line through the
 * native call, and releases the lines through UnReserveDI. The reservation flags and the two
 * configuration words are fields of the device object, so they persist between reads. Every
 * failure after the lines are reserved releases them before the exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUAROVIK
{
    public sealed class QUAROVIKDITask
    {
        QUAROVIKDevice _deviceHandle;

        /// <summary>
        /// The board number is cast to ushort, so -1 becomes 65535 before the lookup; a null device
        /// stops construction with InitializeFailed.
        /// </summary>
        public QUAROVIKDITask(int boardNum)
        {
            _deviceHandle = QUAROVIKDevice.GetInstance((ushort)boardNum);
            if (_deviceHandle == null)
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查board number或硬件连接！");

            Channels = new List<DIChannel>();
        }
        public List<DIChannel> Channels { get; private set; }
        /// <summary>
        /// Lines must lie in 0 to 7. A null or empty array replaces any channel with one that holds
        /// all eight lines. Any other array is appended to the existing lines without dropping
        /// duplicates, so {0,1} plus {1,2} gives {0,1,1,2}.
        /// </summary>
        public void AddChannel(int[] lineNum)
        {
            #region 参数检查
            // The port is fixed at 0, so every channel has PortNum 0 and the list never holds more
            // than one.
            int portNum = 0;

            if (null != lineNum && 0 != lineNum.Length)
            {
                if (lineNum.Max() >= 8 || lineNum.Min() < 0)
                {
                    JYLog.Print(JYLogLevel.ERROR, "Error LineNumber, Min lineNum={0}, Max LineNum={1}", lineNum.Min(), lineNum.Max());
                    throw new JYDriverException(JYDriverExceptionPublic.LineNumError, "添加的位号索引不正确,索引范围应为0-7。");
                }
            }
            #endregion
            if (null == lineNum || 0 == lineNum.Length)
            {
                int index = Channels.FindIndex(t => t.PortNum == portNum);
                if (index >= 0)
                    Channels.RemoveAt(index);
                DIChannel chn;
                int[] allNum = new int[8];
                for (int i = 0; i < 8; i++)
                    allNum[i] = i;
                chn = new DIChannel(portNum, allNum);
                Channels.Add(chn);
            }
            else
            {
                int index = Channels.FindIndex(t => t.PortNum == portNum);
                if (index >= 0)
                {
                    DIChannel chn = Channels[index];
                    Channels.RemoveAt(index);
                    List<int> lNum = new List<int>();
                    lNum.AddRange(chn.LineNum);
                    lNum.AddRange(lineNum);
                    chn.LineNum = lNum.ToArray();
                    Channels.Add(chn);
                }
                else
                {
                    DIChannel chn = new DIChannel(portNum, lineNum);
                    Channels.Add(chn);
                }
            }
        }

        /// <summary>
        /// A null or empty array drops the whole channel. Otherwise only the first occurrence of
        /// each listed line is removed, so a duplicated line stays once, and a channel left with no
        /// line is dropped. Nothing happens if no channel exists.
        /// </summary>
        public void RemoveChannel(int[] lineNum)
        {
            int portNum = 0;

            int index = Channels.FindIndex(t => t.PortNum == portNum);
            if (index < 0)
                return;

            if (null == lineNum || 0 == lineNum.Length)
            {
                Channels.RemoveAt(index);
            }
            else
            {
                DIChannel chn = Channels[index];
                List<int> lNum = new List<int>();
                lNum.AddRange(chn.LineNum);
                foreach (int l in lineNum)
                {
                    if (lNum.Contains(l))
                        lNum.Remove(l);
                }
                if (lNum.Count == 0)
                    Channels.RemoveAt(index);
                else
                    Channels[index].LineNum = lNum.ToArray();
            }
        }

        /// <summary>
        /// Fills buf in the channel's line order, with true for a state of 1. A buffer longer than
        /// the line list is allowed, and its extra entries stay untouched. A duplicated line is
        /// read twice and fills two entries.
        /// </summary>
        public void ReadSinglePoint(ref bool[] buf)
        {
            ReserveCfgDI();

            int index = 0;
            DIChannel chn = Channels[0];
            if (buf.Length < chn.LineNum.Length)
            {
                JYLog.Print(JYLogLevel.ERROR, "User buffer error...bit count={0}, user buffer length={1}", chn.LineNum.Length, buf.Length);
                // The lines are already reserved at this point, so they are released before the
                // throw.
                UnReserveDI();
                throw new JYDriverException(JYDriverExceptionPublic.DIBitLenError, "用户缓冲区不足,缓冲区的长度小于通道位号的长度。");
            }

            foreach (int lineNum in chn.LineNum)
            {
                ushort port = (ushort)chn.PortNum;
                ushort line = (ushort)lineNum;

                if (lineNum > 3)
                {
                    port = 1;
                    line = (ushort)(lineNum - 4);
                }

                ushort usLineState = 0;
                // A failed read releases the lines and raises an error instead of reporting false.
                if (USB61902Import.UD_DI_ReadLine(_deviceHandle.CardID, port, line, out usLineState) < 0)
                {
                    UnReserveDI();
                    throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
                }
                buf[index++] = (usLineState == 1);
            }

            UnReserveDI();
        }

        /// <summary>
        /// Checks every line before marking any, so a clash leaves no flag set. It then picks the
        /// configuration words from the range of the lines and sends them to the device.
        /// </summary>
        void ReserveCfgDI()
        {
            if (Channels.Count <= 0)
            {
                JYLog.Print("当前没有添加DI通道");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "没有添加DI通道时不用标志DI占用。");
            }

            DIChannel chn = Channels[0];
            foreach (int lineNum in chn.LineNum)
            {
                if (_deviceHandle.DILineReserved[lineNum])
                {
                    JYLog.Print("DI资源已被占用，DILineNumber={0}", lineNum);
                    throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "DI硬件已经被占用。");
                }
            }

            foreach (int lineNum in chn.LineNum)
                _deviceHandle.DILineReserved[lineNum] = true;


            // Lines only above 3 set wPart2Cfg, lines only up to 3 set wPart1Cfg, and a mix sets
            // both; a word that is not chosen keeps its previous value. For {5,6} only wPart2Cfg
            // becomes 32; for {1,6} both words are written.
            if (chn.LineNum.Max() > 3 && chn.LineNum.Min() > 3)
            {
                _deviceHandle.wPart2Cfg = 32;
            }
            else if (chn.LineNum.Max() > 3 && chn.LineNum.Min() <= 3)
            {
                _deviceHandle.wPart1Cfg = 2;
                _deviceHandle.wPart2Cfg = 32;
            }
            else if (chn.LineNum.Max() <= 3)
            {
                _deviceHandle.wPart1Cfg = 2;
            }

            // A negative result releases the lines and raises an error, so no read follows.
            int errCode = USB61902Import.UD_DIO_1902_Config(_deviceHandle.CardID, _deviceHandle.wPart1Cfg, _deviceHandle.wPart2Cfg);
            //当sts<0，自动释放相应的DI硬件缓冲区。
            if (errCode < 0)
            {
                UnReserveDI();
                throw new JYDriverException(JYDriverExceptionPublic.DIOConfigError, "Inner Exception");
            }
        }

        void UnReserveDI()
        {
            if (Channels.Count <= 0)
            {
                JYLog.Print("当前没有添加DI通道");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "没有添加DI通道时不用标志DI占用");
            }

            DIChannel chn = Channels[0];
            foreach (int lineNum in chn.LineNum)
                _deviceHandle.DILineReserved[lineNum] = false;

            if (chn.LineNum.Contains(0))
                _deviceHandle.wPart1Cfg = 2;
            else if (chn.LineNum.Contains(1))
                _deviceHandle.wPart1Cfg = 1;

            if (chn.LineNum.Contains(2))
                _deviceHandle.wPart2Cfg = 32;
            else if (chn.LineNum.Contains(3))
                _deviceHandle.wPart2Cfg = 16;
        }
    }

    /// <summary>
    /// Holds a port number and the lines that are read, in the order ReadSinglePoint fills its
    /// buffer.
    /// </summary>
    public sealed class DIChannel
    {
        public int PortNum { get; set; }
        public int[] LineNum { get; set; }

        internal DIChannel(int portNum, int[] lineNum)
        {
            this.PortNum = portNum;
            this.LineNum = lineNum;
        }
    }
}
