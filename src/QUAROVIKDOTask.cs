/*
 * Writes the state of four digital output lines on port 0 of one device. AddChannel and
 * RemoveChannel keep at most one channel in the list, since port 0 is the only port used.
 * WriteSinglePoint checks the buffer, then reserves the lines and configures the device through
 * ReserveCfgDO. It writes each line through the native call and releases the lines through
 * UnReserveDO. The reservation flags and configuration words are fields of the device object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace QUAROVIK
{
    public sealed class QUAROVIKDOTask
    {
        QUAROVIKDevice _deviceHandle;

        /// <summary>
        /// As in the DI task, the board number is cast to ushort before the lookup, and a null
        /// device raises InitializeFailed.
        /// </summary>
        public QUAROVIKDOTask(int boardNum)
        {
            _deviceHandle = QUAROVIKDevice.GetInstance((ushort)boardNum);
            if (_deviceHandle == null)
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查board number或硬件连接！");

            Channels = new List<DOChannel>();
        }

        public List<DOChannel> Channels { get; private set; }
        /// <summary>
        /// Lines must lie in 0 to 3. A null or empty array replaces the channel with all four
        /// lines; any other array is appended to the existing lines, duplicates included.
        /// </summary>
        public void AddChannel(int[] lineNum)
        {
            #region 参数检查
            if (null != lineNum && 0 != lineNum.Length)
            {
                if (lineNum.Max() >= 4 || lineNum.Min() < 0)
                {
                    JYLog.Print(JYLogLevel.ERROR, "Error LineNumber, Min lineNum={0}, Max LineNum={1}", lineNum.Min(), lineNum.Max());
                    throw new JYDriverException(JYDriverExceptionPublic.DOLineNumError, " 添加通道时，位号取值0-3。");
                }
            }
            #endregion
            if (null == lineNum || 0 == lineNum.Length)
            {
                int index = Channels.FindIndex(t => t.PortNum == 0);
                if (index >= 0)
                    Channels.RemoveAt(index);

                DOChannel chn;
                int[] allNum = new int[4];
                for (int i = 0; i < 4; i++)
                    allNum[i] = i;
                chn = new DOChannel(0, allNum);
                Channels.Add(chn);
            }
            else
            {
                int index = Channels.FindIndex(t => t.PortNum == 0);
                if (index >= 0)
                {
                    DOChannel chn = Channels[index];
                    Channels.RemoveAt(index);
                    List<int> lNum = new List<int>();
                    lNum.AddRange(chn.LineNum);
                    lNum.AddRange(lineNum);
                    chn.LineNum = lNum.ToArray();
                    Channels.Add(chn);

                }
                else
                {
                    DOChannel chn = new DOChannel(0, lineNum);
                    Channels.Add(chn);
                }
            }
        }

        /// <summary>
        /// A null or empty array removes the channel; otherwise the first occurrence of each listed
        /// line is removed. Removing every line keeps the channel with an empty line list, so a
        /// later write configures the device but writes no line.
        /// </summary>
        public void RemoveChannel(int[] lineNum)
        {
            int index = Channels.FindIndex(t => t.PortNum == 0);
            if (index >= 0)
            {
                if (null == lineNum || 0 == lineNum.Length)
                {
                    Channels.RemoveAt(index);
                }
                else
                {
                    DOChannel chn = Channels[index];
                    List<int> lNum = new List<int>();
                    lNum.AddRange(chn.LineNum);
                    foreach (int l in lineNum)
                    {
                        if (lNum.Contains(l))
                            lNum.Remove(l);
                    }
                    Channels[index].LineNum = lNum.ToArray();
                }
            }
        }

        /// <summary>
        /// The buffer length is checked before any reservation, so a short buffer throws with
        /// nothing to release. Entries map to lines in list order, with false written as 0 and true
        /// as 1.
        /// </summary>
        public void WriteSinglePoint(bool[] buf)
        {

            int index = 0;
            DOChannel chn = Channels[0];
            if (buf.Length < chn.LineNum.Length)
            {
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "用户缓冲区错误，缓冲区长度应大于写入数据的长度。");
            }
            ReserveCfgDO();

            foreach (int lineNum in chn.LineNum)
            {
                ushort port = (ushort)chn.PortNum;
                ushort line = (ushort)lineNum;
                if (lineNum > 1)
                {
                    port = 1;
                    line = (ushort)(lineNum - 2);
                }

                ushort lineState = (ushort)(buf[index++] == false ? 0 : 1);

                int errCode = USB61902Import.UD_DO_WriteLine(_deviceHandle.CardID, port, line, lineState);

                // The lines are released before the throw, so a failed write leaves none reserved.
                if (errCode < 0)
                {
                    UnReserveDO();
                    throw new JYDriverException(JYDriverExceptionPublic.fenveviaErr, "Inner Exception!");
                }
            }
            UnReserveDO();
        }


        /// <summary>
        /// All lines are checked before any is marked, so a clash sets no flag.
        /// </summary>
        void ReserveCfgDO()
        {
            if (Channels.Count <= 0)
            {
                JYLog.Print("当前没有添加DO通道");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "没有添加DO通道时不用解除DO占用标志。");
            }

            DOChannel chn = Channels[0];
            foreach (int lineNum in chn.LineNum)
            {
                if (_deviceHandle.DOLineReserved[lineNum])
                {
                    JYLog.Print("DO资源已被占用，DILineNumber={0}", lineNum);
                    throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "DO资源已被占用。");
                }
            }

            foreach (int lineNum in chn.LineNum)
                _deviceHandle.DOLineReserved[lineNum] = true;


            if (chn.LineNum.Contains(0))
                _deviceHandle.wPart1Cfg = 2;
            else if (chn.LineNum.Contains(1))
                _deviceHandle.wPart1Cfg = 1;

            if (chn.LineNum.Contains(2))
                _deviceHandle.wPart2Cfg = 32;
            else if (chn.LineNum.Contains(3))
                _deviceHandle.wPart2Cfg = 16;

            // A negative result releases the lines and raises an error, so no write follows.
            int errCode = USB61902Import.UD_DIO_1902_Config(_deviceHandle.CardID, _deviceHandle.wPart1Cfg, _deviceHandle.wPart2Cfg);
            //当sts<0，自动释放相应的DO硬件缓冲区。
            if (errCode < 0)
            {
                UnReserveDO();
                throw new JYDriverException(JYDriverExceptionPublic.DIOConfigError, "Inner Exception");
            }
        }

        /// <summary>
        /// Clears only the reservation flags; unlike UnReserveDI, it leaves the configuration words
        /// as ReserveCfgDO set them.
        /// </summary>
        void UnReserveDO()
        {
            if (Channels.Count <= 0)
            {
                JYLog.Print("当前没有添加DI通道");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "没有添加DO通道时不用解除DO占用标志。");
            }

            DOChannel chn = Channels[0];
            for (int i = 0; i < chn.LineNum.Length; i++)
                _deviceHandle.DOLineReserved[chn.LineNum[i]] = false;
        }

    }
    /// <summary>
    /// Port number and output lines, whose order decides which buffer entry goes to which line;
    /// unlike DIChannel, its constructor is public.
    /// </summary>
    public sealed class DOChannel
    {
        public int PortNum { get; set; }
        public int[] LineNum { get; set; }

        public DOChannel(int portNum, int[] lineNum)
        {
            this.PortNum = portNum;
            this.LineNum = lineNum;
        }
    }
}
