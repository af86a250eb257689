/*
 * Drives a device through the serial port inherited from ComModule. It reads and writes bank items
 * with AT+BANK text commands at 9600 baud and downloads a hex firmware file at 115200 baud. The
 * public entry points each start a background thread, and progress, status text and the result
 * come back only through the RaiseInfoEvent, RaiseResponseEvent and RaiseBootLoadStep callbacks.
 * Reading and writing walk Bank.Banks and their Items in list order, which sets the numbers in
 * each command. A read stores each reply in Item.Value, and a later write sends those values back.
 * Each operation closes the port, reconfigures it and reopens it, so operations are meant to run
 * one at a time.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
namespace PCSetup
{
    public class GarvatoModule : ComModule
    {
        public void ReadPCSetup()
        {
            // READDEVICE is raised on the caller's thread before the worker starts, so listeners
            // hear of it before any serial traffic.
            this.RaiseResponseEvent("READDEVICE", null, -1, -1);
            Thread tTemp = new Thread(StartReadPCSetup);
            // Background threads do not keep the process alive on exit.
            tTemp.IsBackground = true;
            tTemp.Start();
        }

        public void BootLoad(string FileName)
        {
            Thread tTemp = new Thread(StartBootLoad);
            tTemp.IsBackground = true;
            tTemp.Start(FileName);
        }
        private void StartBootLoad(object FileName)
        {
            try
            {
                string HexFile = "";
                // The flag stays true while the file loads and is cleared before the handshake;
                // SendFile loops only while it is false, so setting it true from outside stops the
                // download between packets.
                this.isStopBootLoad = true;
                // The whole file is read as one string of hex text, and SendFile slices records
                // out of it.
                System.IO.StreamReader Reader=new System.IO.StreamReader(FileName.ToString(),true);
                HexFile=Reader.ReadToEnd();
                Reader.Close();
                string HandshakeReply55 = "";
                string HandshakeReply33 = "";
                this.isStopBootLoad = false;
                // Builds the runs "5555555555" and "3333333333"; the device's reply must contain
                // one of them.
                HandshakeReply55 = HandshakeReply55.PadLeft(10, '5');
                HandshakeReply33 = HandshakeReply33.PadLeft(10, '3');
                #region 握手
                // The handshake probe is 51 bytes of 0x55.
                byte[] TempByte = new byte[51];
                for (int i = 0; i < TempByte.Length; i++)
                {
                    TempByte[i] = 0x55;
                }

                if (this.Com.IsOpen)
                    this.Com.Close();
                this.Com.BaudRate = 115200;
                this.Com.StopBits = StopBits.One;
                // The port stays closed for 500 ms before it reopens at the new speed.
                Thread.Sleep(500);
                this.Com.Open();
                int ResendCount = 0;
                bool isSucess = false;
                string Temp = "";
                this.RaiseInfoEvent("Start handshake  to device...");

                DateTime startFirmWare = DateTime.Now;
                while (!isSucess)
                {
                    if (ResendCount > 35535)
                        ResendCount = 1;
                    else
                        ResendCount++;
                    // DTR is dropped and raised again before every probe.
                    this.Com.DtrEnable = false;
                    this.Com.DtrEnable = true;
                    Temp = this.RecALl(TempByte);
                        if (Temp.IndexOf(HandshakeReply55) >= 0 || Temp.IndexOf(HandshakeReply33) >= 0)
                        {
                            this.RaiseResponseEvent("", null, 0, 0);
                            break;
                        }
                    Thread.Sleep(20);
                    // Attempts repeat about every 20 ms, and one minute after the start the
                    // download fails with BOOTLOAD_ERROR.
                    if (startFirmWare.AddMinutes(1) < DateTime.Now)
                    {
                        this.RaiseInfoEvent(" Handshake errory ...");
                        this.RaiseResponseEvent("BOOTLOAD_ERROR", null, -1, -1);
                        return;
                    }
                }

                this.RaiseInfoEvent(" Handshake Completed...");
                #endregion
                // Pauses one second after the handshake before the first record is sent.
                Thread.Sleep(1000);
                SendFile(HexFile);
            }
            catch (Exception e)
            {
                // Any exception, including a missing file or a port that fails to open, is
                // reported as text and then as BOOTLOAD_ERROR.
                this.RaiseInfoEvent(e.Message);
                this.RaiseResponseEvent("BOOTLOAD_ERROR", null, -1, -1);
            }
        }

        public  bool isStopBootLoad
        {
            get;
            set; 
        }
        private void SendFile(string pStr)
        {
            int StartPos = 0;
            int DLen = 0;
            string Str = "";
            int Resend = 0;
            int i = 0;
            #region 固件下载模式
            this.RaiseInfoEvent("Start update fireware to device...");
            try
            {
                while (StartPos < pStr.Length && (!this.isStopBootLoad))
                {
                    // Each record starts with 4 hex characters giving its byte count. For
                    // "0003AABBCC", DLen is 3, Str is those 10 characters (5 bytes on the wire),
                    // and StartPos then moves on by 10.
                    DLen = Convert.ToInt16("0x" + pStr.Substring(StartPos, 4), 16);
                    Str = pStr.Substring(StartPos, 4) + pStr.Substring(StartPos + 4, DLen * 2);
                    byte[] byt = ConvertHexStringToByteArray(Str);
                    byte[] Recb = new byte[1];
                    // Waits for a single reply byte; a reply byte still at 0 counts as a failure
                    // below.
                    bool IsSucess = this.SendData(byt, 0, byt.Length, ref Recb, 1, 100);
                    // 0x11 accepts the record. Progress is the share of characters consumed, so 10
                    // of 200 gives 5.
                    if (Recb[0] == 0x11)
                    {
                        Resend = 0;
                        i = 0;
                        StartPos += 4 + DLen * 2;
                        System.Diagnostics.Debug.WriteLine(string.Format("{0}:Read:{1}-{2}", this.Com.PortName, StartPos, pStr.Length));
                        this.RaiseBootLoadStep("", StartPos * 100 / pStr.Length);
                        this.RaiseInfoEvent("Do not interrupt the connection during Module programming...");
                    }
                    else
                    {
                        // A seventh failed reply for the same record ends the download; Resend
                        // resets after each accepted record.
                        if (Resend > 5)
                        {
                            this.RaiseInfoEvent("Boot Load error");
                            this.RaiseResponseEvent("BOOTLOAD_ERROR", null, 0, 0);
                            return;
                        }
                        if (Recb[0] == 0x33)
                        {
                            // 0x33 clears the stop flag and resends the same record on the next
                            // pass without counting a retry.
                            isStopBootLoad = false;
                        }
                        else if (Recb[0] == 0x22)
                        {
                            // 0x22 counts a retry and resends at once, and the loop then sends the
                            // same record again.
                            Resend++;
                            IsSucess = this.SendData(byt, 0, byt.Length, ref Recb, 1, 100);
                            i--;
                        }
                        else
                        {
                            Resend++;
                        }
                    }
                }
                // This is also reached when isStopBootLoad ended the loop, so 100 here does not
                // alone mean every record was sent.
                this.RaiseBootLoadStep("BootLoad", 100);
            }
            catch (Exception)
            {
                this.RaiseResponseEvent("BOOTLOAD_ERROR", null, 0, 0);
            }
            #endregion

        }

        /// <summary>
        /// Called directly, this runs on the caller's thread and blocks for at least five seconds
        /// of settling delays.
        /// </summary>
        public void StartReadPCSetup()
        {
            this.RaiseInfoEvent("Start Read PC Setup...");
            if (this.Com.IsOpen)
                this.Com.Close();
            this.Com.StopBits = StopBits.One;
            this.Com.BaudRate = 9600;
            this.Com.DtrEnable = true;
            Thread.Sleep(3000);
            if (!this.Com.IsOpen)
                this.Com.Open();
            Thread.Sleep(2000);
            // The item total across all banks is the denominator for progress. With no items the
            // method returns without raising any response.
            int BankItemCount = 0;
            int iCount = 0;
            for (iCount = 0; iCount < Bank.Banks.Count; iCount ++)
            {
                BankItemCount =BankItemCount + Bank.Banks[iCount].Items.Count;
            }
            if (BankItemCount == 0)//如果没有就退出
                return;
            int DItemCount = 0;
            for (iCount = 0; iCount < Bank.Banks.Count; iCount++)
            {
                Bank TmpBank = Bank.Banks[iCount];
                for (int i = 0; i < TmpBank.Items.Count; i++)
                {
                    bool IsSucess = false;
                    DItemCount++;
                    // Each item gets up to three tries, 200 ms apart.
                    for (int t = 0; t < 3; t++)
                    {
                        // The first bank in the list is addressed as BANK2 and items count from 1,
                        // so the third item of the second bank sends "AT+BANK3*3?\r\n".
                        string SendStr = string.Format("AT+BANK{0}*{1}?\r\n",iCount+2, i + 1);
                        byte[] soc = System.Text.Encoding.ASCII.GetBytes(SendStr);
                        string recstr = "";
                        IsSucess = this.SendData(soc, 0, soc.Length, ref recstr, "\r\n", 1000);

                       
                        if (IsSucess)
                        {
                            if (recstr.IndexOf(string.Format("BANK{0}*{1}=", iCount + 2, i + 1)) >= 0)
                            {
                                this.RaiseBootLoadStep("", DItemCount * 100 / BankItemCount);
                                this.RaiseInfoEvent(string.Format(" Read:{0}", TmpBank.Items[i].Text)); 
                                // Text before the echoed prefix is cut off, then the prefix and
                                // line end are removed, so "xxBANK3*3=0A\r\n" stores "0A".
                                recstr = recstr.Substring(recstr.IndexOf(string.Format("BANK{0}*{1}=", iCount + 2, i + 1)));
                                TmpBank.Items[i].Value = recstr.Replace(  string.Format("BANK{0}*{1}=",iCount+2,i+1),"").Replace("\r\n", "");
                                break;
                            }                           
                        }
                        // Cleared after each failed try, so after three failures the check below
                        // sees false; only the break keeps it true.
                        IsSucess = false;
                        Thread.Sleep(200);
                    }
                    if (!IsSucess)
                    {
                        // The first item that fails all three tries aborts the read, and later
                        // items keep their old values.
                        this.RaiseResponseEvent("READ_PCSETUP_ERROR", new byte[1], 0, 0x19);
                        return;
                    }
                }
            }
            this.RaiseResponseEvent("READ_PCSETUP", new byte[1], 0, 0);
            this.RaiseBootLoadStep("READ_PCSETU", 100);
            this.RaiseInfoEvent("Find the Module Please select the Module function or[Firmware Update]");
        }

        public void WritePCSetup()
        {
            Thread tTemp = new Thread(StartWritePCSetup);
            tTemp.IsBackground = true;
            tTemp.Start();
        }
        /// <summary>
        /// The delays are reversed from the read: 2 s before opening and 3 s after.
        /// </summary>
        public void StartWritePCSetup()
        {
            if (this.Com.IsOpen)
                this.Com.Close();
            this.Com.BaudRate = 9600;
            this.Com.StopBits = StopBits.One;
            this.Com.DtrEnable = true;
            Thread.Sleep(2000);
            this.Com.Open();
            Thread.Sleep(3000);
            int BankItemCount = 0;
            int iCount = 0;
            for (iCount = 0; iCount < Bank.Banks.Count; iCount++)
            {
                BankItemCount = BankItemCount + Bank.Banks[iCount].Items.Count;
            }
            if (BankItemCount == 0)//如果没有就退出
                return;
            int DItemCount = 0;
            for (iCount = 0; iCount < Bank.Banks.Count; iCount++)
            {
                Bank TmpBank = Bank.Banks[iCount];
                for (int i = 0; i < TmpBank.Items.Count; i++)
                {
                    bool IsSucess = false;
                    DItemCount++;
                    for (int t = 0; t < 3; t++)
                    {
                        // Sends the stored Item.Value, for example "AT+BANK2*1=06\r\n"; a null
                        // Value sends nothing after "=".
                        string SendStr =string.Format("AT+BANK{0}*{1}={2}\r\n",iCount+2,i+1,TmpBank.Items[i].Value);
                        byte[] soc =System.Text.Encoding.ASCII.GetBytes(SendStr);
                        string recstr = "";
                        IsSucess = this.SendData(soc, 0, soc.Length, ref recstr, "\r\n", 500);
                        if (IsSucess)
                        {
                            // A write counts only when the reply echoes "BANKn*m=" for the same
                            // bank and item.
                            if (recstr.IndexOf(string.Format("BANK{0}*{1}=", iCount + 2, i + 1)) >= 0)
                            {
                                this.RaiseBootLoadStep("", DItemCount * 100 / BankItemCount);
                                this.RaiseInfoEvent(string.Format(" Write:{0}", TmpBank.Items[i].Text));  
                                break;
                            }     
                        }
                        IsSucess = false;
                        Thread.Sleep(200);
                    }
                    if (!IsSucess)
                    {
                        // The first failed item stops the write, and items after it are not sent.
                        this.RaiseResponseEvent("Write_PCSETUP_ERROR", null, 0, 0x19);
                        return;
                    }
                }
            }            
            this.RaiseBootLoadStep("WritePCSetup", 100);
            this.RaiseResponseEvent("WRITE_PCSETUP", null, 0, 0x19);  
        }

        /// <summary>
        /// 检查是提示文件存在
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public bool Check_PCSETUPConfig(string FileName)
        {
            // Only checks that the path exists; it does not open or validate the file.
            return System.IO.File.Exists(FileName);
        }
    }
}
