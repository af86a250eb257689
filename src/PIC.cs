/*
 * Drives a serial-port device through two kinds of jobs: short queries (version, no-sale clear and
 * no-sale status) and a boot-load that flashes a firmware image. The boot-load decrypts a file of
 * hex records, turns them into 16-byte HexRecord lines, and pads gaps with FF 3F words so that
 * lines come in groups of four. It then erases the device, writes 64-byte packets, and checks a
 * CRC16 that runs over everything written. Each boot-load and no-sale exchange goes through
 * SendCommand. SendCommand writes bytes and polls a shared hex-text receive buffer that
 * Com_DataReceived fills, and the flowtype value set before each send decides how long it waits.
 * Long jobs run on their own threads and report only through the inherited info, step and response
 * events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace PCSetup
{
    /// <summary>
    /// Inherits the port Com, Portname, the module fields and the Raise...Event helpers from
    /// ComModule; every exchange in this class runs on that one port.
    /// </summary>
    public class PIC : ComModule
    {
        /// <summary>
        /// Baud rate applied to Com only at the start of StartBootLoad; GetVersion always uses
        /// 1200.
        /// </summary>
        private int _baudrate = 0;

        public int BaudRate
        {
            get { return _baudrate; }
            set { _baudrate = value; }
        }

        /// <summary>
        /// Current step of the boot-load protocol. SendCommand reads it to choose its round count,
        /// whether to resend and its pause per round, so each call site sets it just before
        /// sending.
        /// </summary>
        private BurnType bt;

        public BurnType flowtype
        {
            get { return bt; }
            set { bt = value; }
        }



        public PIC()
        {

        }

        /// <summary>
        /// Receive buffer holding the bytes read since the last ClearComBuffer as hex text, pairs
        /// joined by spaces. Com_DataReceived writes it, possibly on the port's event thread, and
        /// GetComBuffer reads it, both under a lock on this object.
        /// </summary>
        StringBuilder BufferString = new StringBuilder();

        bool isStop = false;

        #region "get version"
        /// <summary>
        /// Reopens Com on portName at 1200 baud with DTR and RTS raised, waits 3 s, sends the
        /// two-byte query, and splits the reply text from "FW:" on at '_'. Only exactly five fields
        /// count: fields 0, 3 and 4 fill Module, PCSetupVerion and FirmwareVersion, Portname is
        /// set, and the port name is returned. Example: "FW:a_b_c_d_e" gives Module "FW:a" and
        /// versions "d" and "e". Every other outcome, exceptions included, returns "NA"; the fields
        /// are cleared only when "FW:" is found with the wrong count.
        /// </summary>
        public string GetVersion(string portName, ref string sReceString)
        {
            try
            {
                if (Com.IsOpen)
                {
                    Com.Close();
                }
                Com.PortName = portName;
                Com.BaudRate = 1200;
                Com.Open();

                Com.DtrEnable = true;
                Com.RtsEnable = true;
                System.Threading.Thread.Sleep(3000);

                byte[] buffer = new byte[2];
                buffer[0] = 0xBA;
                buffer[1] = 0xB3;
                string sReceive = "";
                 bool Succ = SendPICData(buffer, 0, 2, ref sReceive, " ", 3000);
                if (Succ)
                {
                     if (sReceive.IndexOf("FW:") >= 0)
                     {
                         string[] Value = sReceive.Substring(sReceive.IndexOf("FW:")).Split("_".ToCharArray());
                         if (Value.Length == 5)
                         {
                             ModuleType = ProtocolType.PIC;
                             Module = Value[0]; 
                             PCSetupVerion = Value[3]; 
                             FirmwareVersion = Value[4]; 
                             sReceString = sReceive.Substring(sReceive.IndexOf("FW:"));
                             Portname = portName;
                             return portName;
                         }
                         else
                         {
                             Module = "";
                             PCSetupVerion = "";
                             FirmwareVersion = "";
                             return "NA";
                         }
                     }
                }
                else
                {
                    return "NA";
                }
                return "NA";
            }
            catch (Exception e)
            {
                if (!isStop)
                {
                    Com.Close();
                }
                Com.Close();
                return "NA";
            }
        }

        /// <summary>
        /// Runs StartClearNoSale on a new foreground thread, so the caller returns at once and
        /// learns the outcome only from the raised events.
        /// </summary>
        public void ClearNoSale()
        {
            Thread mythread = new Thread(new ThreadStart(StartClearNoSale));
            mythread.Start();
        }

        /// <summary>
        /// Opens Com if needed, keeping its current port and rate, waits 2 s, sends the six-byte
        /// command and looks for BA B2 in the reply. On success it pulses DTR low for 1.2 s and
        /// raises CLEARE_NOSALE with 1, leaving the port open; otherwise it raises 0. The wait
        /// inside SendCommand depends on whatever flowtype the previous step left.
        /// </summary>
        public void StartClearNoSale()
        {
            try
            {
                if (!Com.IsOpen)
                    Com.Open();
                System.Threading.Thread.Sleep(2000);
                byte[] buffer = new byte[6];
                buffer[0] = 0x4F;
                buffer[1] = 0x4E;
                buffer[2] = 0x53;
                buffer[3] = 0x41;
                buffer[4] = 0x4C;
                buffer[5] = 0x45;

                RaiseInfoEvent("Begin clear no sale.Please wait...");
                string sResponse = SendCommand(buffer, 0, 6, "BA B2");
                if (sResponse.IndexOf("BA B2") >= 0)
                {
                    RaiseInfoEvent("Clear No Sale complete ...");
                    Com.DtrEnable = false;
                    Thread.Sleep(1200);
                    Com.DtrEnable = true;
                    RaiseResponseEvent("CLEARE_NOSALE", null, 1, 1);
                }
                else
                {
                    RaiseInfoEvent("Clear No Sale failed,Please check it ...");
                    RaiseResponseEvent("CLEARE_NOSALE", null, 0, 0);
                }
            }
            catch (Exception e)
            {
                if (!isStop)
                {
                    Com.Close();
                }
                Com.Close();
                RaiseInfoEvent("Clear No Sale failed,Please check it ..." + e.Message);
                RaiseResponseEvent("CLEARE_NOSALE", null, 0, 0);
            }
        }

        /// <summary>
        /// Runs StartGetNoSaleStatus on a new foreground thread; the result arrives only through
        /// the GETNOSALESTATUS response event.
        /// </summary>
        public void GetNoSaleStatus()
        {
            Thread mythread = new Thread(new ThreadStart(StartGetNoSaleStatus));
            mythread.Start();
        }

        /// <summary>
        /// Same pattern with the two-byte status query. A reply whose hex text contains 8D anywhere
        /// raises 1, any other reply raises 0 (the info text says completed either way), and an
        /// exception raises -1. Com is closed at the end on every path.
        /// </summary>
        public void StartGetNoSaleStatus()
        {
            try
            {
                if (!Com.IsOpen)
                {
                    Com.Open();
                }
                Thread.Sleep(2000);
                byte[] buffer = new byte[2];
                buffer[0] = 0xBA;
                buffer[1] = 0xb1;
                RaiseInfoEvent("Begin get No Sale status ...");
                string sResponse = SendCommand(buffer, 0, 2, "BA B1");
                if (sResponse.IndexOf("8D") >= 0)
                {
                    RaiseInfoEvent(" Get No Sale status Completed");
                    RaiseResponseEvent("GETNOSALESTATUS", null, 1, 1);
                }
                else
                {
                    RaiseInfoEvent(" Get No Sale status Completed");
                    RaiseResponseEvent("GETNOSALESTATUS", null, 0, 0);
                }
            }
            catch (Exception e)
            {
                if (!isStop)
                {
                    Com.Close();
                }
                Com.Close();
                RaiseResponseEvent("GETNOSALESTATUS", null, -1, -1);
                RaiseInfoEvent(" Get No Sale status failed [" + e.Message + "]");
            }
            Com.Close();
        }
        #endregion

        #region "Send Command and cheat"
        /// <summary>
        /// Writes the frame once, then polls the receive buffer for up to 6 rounds, or 600 in
        /// HandShake mode. It returns the whole buffer text as soon as that contains sResponse;
        /// otherwise it returns the buffer as it stands after the last round, so callers must test
        /// the match themselves. Passing "NoCheck" skips matching and always waits every round. A
        /// write or read exception yields an empty string.
        /// </summary>
        private string SendCommand(byte[] buffer, int offset, int leng, string sResponse)
        {
            try
            {
                Com.Write(buffer, offset, leng);
                int timeout = 6;
                if (flowtype == BurnType.HandShake)
                {
                    timeout = 600;
                }
                for (int i = 0; i < timeout; i++)
                {
                    // Matching is a substring search over the spaced hex text, so the expected
                    // pattern may begin anywhere among the gathered bytes.
                    if (sResponse != "NoCheck")
                    {
                        if (GetComBuffer().IndexOf(sResponse) >= 0)
                        {
                            return GetComBuffer();
                        }
                    }
                    // In HandShake mode the frame is resent every round, so a one-byte 0F is
                    // repeated until the device's echo shows up.
                    if (flowtype == BurnType.HandShake)
                    {
                        Com.Write(buffer, offset, leng);
                    }
                    // Pause per round: 400 ms for GetVersion and CheckCRC, 20 ms for EraseFlash,
                    // 30 ms for HandShake and 50 ms otherwise. For example, a version query waits
                    // about 6 × 400 = 2.4 s, and a handshake can take up to 600 × 30 = 18 s.
                    if (flowtype == BurnType.GetVersion || flowtype == BurnType.CheckCRC)
                    {
                        System.Threading.Thread.Sleep(400);

                    }
                    else   if (flowtype == BurnType.EraseFlash)
                    {
                        System.Threading.Thread.Sleep(20);
                    }
                    else if (flowtype == BurnType.HandShake)
                    {
                        System.Threading.Thread.Sleep(30);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                }
                return GetComBuffer();
            }
            catch (Exception e)
            {
                return "";
            }
        }
        /// <summary>
        /// Empties the receive buffer; callers do this before each exchange so bytes from an
        /// earlier reply cannot satisfy the next match.
        /// </summary>
        private void ClearComBuffer()
        {
            lock (BufferString)
            {
                if (BufferString.Length > 0)
                {
                    BufferString.Remove(0, BufferString.Length);
                }
            }
        }

        /// <summary>
        /// Builds len spaced "FF 3F" pairs, that is 2 × len bytes in Data format; PadCommand(16) is
        /// 32 bytes, two lines' worth.
        /// </summary>
        private string PadCommand(int len)
        {
            string res = "";
            for (int i = 0; i < len; i++)
            {
                if (res.Length > 0)
                    res += " ";
                res += "FF 3F";
            }
            return res;
        }


        //hexaddress from 0-65535
        private string GetHexAddress(int hexaddress)
        {
            // Renders four hex digits and swaps the halves to put the low byte first: 32 becomes
            // "0020" and then "20 00", and 0x1234 becomes "34 12".
            string d = Convert.ToString(hexaddress, 16).PadLeft(4, '0').ToUpper();
            return d.Substring(2) + " " + d.Substring(0, 2);
        }


        /// <summary>
        /// Calls the receive handler directly before reading, so polling collects pending bytes
        /// even when InitCom has not attached the handler.
        /// </summary>
        private string GetComBuffer()
        {
            try
            {
                Com_DataReceived(Com, null);
                lock (BufferString)
                {
                    return BufferString.ToString();
                }

            }
            catch
            {
                return "";
            }

        }
        /// <summary>
        /// Reads every byte waiting on the port and appends it as hex text, separated from earlier
        /// text by a space. The read and the append happen under the same lock as GetComBuffer and
        /// ClearComBuffer. Exceptions are swallowed.
        /// </summary>
        private void Com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (Com.BytesToRead > 0)
                {
                    lock (BufferString)
                    {
                        byte[] ReadBuffer = new byte[Com.BytesToRead];
                        int nRead = Com.Read(ReadBuffer, 0, ReadBuffer.Length);
                        if (BufferString.Length > 0)
                            BufferString.Append(" ");
                        BufferString.Append(CRC.GetByteHexString(ReadBuffer));
                    }
                }
            }
            catch (Exception ex)
            {
                if (isStop)
                {
                    return;
                }
            }
        }
        #endregion

        #region "Boot load pic code"
        /// <summary>
        /// Builds n unspaced "FF3F" words (2n bytes in Original format), used to fill the gap
        /// before two records are merged.
        /// </summary>
        private string PadOrigin(int n)
        {
            string sValue = "";
            for (int i = 0; i < n; i++)
            {
                sValue += "FF3F";
            }
            return sValue;
        }



        /// <summary>
        /// Runs StartBootLoad on a background thread, so it does not keep the process alive;
        /// results come only through the raised events.
        /// </summary>
        public void BootLoad(string FileName)
        {
            Thread mythread = new Thread(new ParameterizedThreadStart(StartBootLoad));

            mythread.IsBackground = true;
            mythread.Start(FileName);
        }
        /// <summary>
        /// Attaches the receive handler so bytes are also collected as they arrive; SendCommand
        /// still reads them by polling without it.
        /// </summary>
        public void InitCom()
        {
            Com.DataReceived += new SerialDataReceivedEventHandler(Com_DataReceived);
        }

        public void DisCom()
        {
            try
            {
                // Detaching works with a new delegate because delegates with the same target and
                // method compare equal.
                Com.DataReceived -= new SerialDataReceivedEventHandler(Com_DataReceived);
            }
            catch
            {

            }
        }


        /// <summary>
        /// Full flashing run: decode the image, pad it, reopen Com on Portname at BaudRate, query
        /// the device, then erase, write and verify. Portname must already be set, as GetVersion
        /// does. Any thrown exception ends the run with its message as info and a BOOTLOAD_ERROR
        /// response of -1.
        /// </summary>
        public void StartBootLoad(object FilePath)
        {
            try
            {
                string text = "";
                StreamReader stmReader = new StreamReader(FilePath.ToString());
                text = stmReader.ReadToEnd();
                stmReader.Close();
                // The replacements turn CRLF followed by ':' into CR and drop any other ':'.
                // Splitting at CR then leaves one record string per line, such as "10004000…" for
                // 16 bytes at 0x0040.
                string txt = AES.AesDecrypt(text, AES.key);
                txt = txt.Replace("\r\n:", "\r").Replace(":", "");
                string[] records = txt.Split("\r".ToCharArray());
                // Fewer than five pieces is reported only as info, with no response event.
                if (records.Length < 5)
                {
                    RaiseInfoEvent("Boot load file is not correct format");
                    return;
                }
                // Builds byte-addressed lines from address 64 upward; lower records, and short
                // strings that leave Address at 0, are dropped.
                List<HexRecord> listHexRecord = new List<HexRecord>();
                for (int j = 0; j < records.Length; j++)
                {
                    int lastaddress = 0;
                    if (listHexRecord.Count > 0)
                        lastaddress = listHexRecord[listHexRecord.Count - 1].Address;
                    HexRecord hr = new HexRecord(records[j], lastaddress);
                    // Before the first kept record, lines from 64 up to its address are added in
                    // 16-byte steps, filled with FF 3F, so the image starts at 64. For example, a
                    // first record at 0x60 adds lines at 0x40 and 0x50.
                    if (listHexRecord.Count == 0)
                    {
                        if (hr.Address > 64)
                        {
                            for (int i = 64; i < hr.Address; i = i + 16)
                            {
                                if (listHexRecord.Count > 0)
                                    lastaddress = listHexRecord[listHexRecord.Count - 1].Address;
                                HexRecord hr1 = new HexRecord("10" + Convert.ToString(i, 16).ToUpper().PadLeft(4, '0') + "00FF3FFF3FFF3FFF3FFF3FFF3FFF3FFF3FFF3FFF3FFF", lastaddress);
                                listHexRecord.Add(hr1);
                            }
                        }
                    }
                    if (hr.Address >= 64)
                    {
                        // A record that starts after the last kept one but less than 16 bytes past
                        // it is merged. The space after the previous record's length is filled
                        // with FF3F words, the texts are joined, and setData rebuilds Data. For
                        // example, a previous line at 0x40 holding 8 bytes and a next one at 0x48
                        // give a gap of 0, so the halves form one 16-byte line.
                        if (listHexRecord.Count > 0 && hr.Address - listHexRecord[listHexRecord.Count - 1].Address < 16 && hr.Address > listHexRecord[listHexRecord.Count - 1].Address)
                        {
                            int addresslng = hr.Address - listHexRecord[listHexRecord.Count - 1].Address - listHexRecord[listHexRecord.Count - 1].RecordLeng;
                            string substring = listHexRecord[listHexRecord.Count - 1].Original + this.PadOrigin(addresslng / 2) + hr.Original;
                            listHexRecord[listHexRecord.Count - 1].Original = substring;
                            listHexRecord[listHexRecord.Count - 1].setData();
                        }
                        else
                        {
                            // The record is rebuilt from its string with the latest kept address,
                            // because hr was made before any fill lines were added.
                            if (listHexRecord.Count > 0) lastaddress = listHexRecord[listHexRecord.Count - 1].Address;
                            listHexRecord.Add(new HexRecord(records[j], lastaddress));
                        }
                    }
                }
                // From here on, Address counts 16-byte lines instead of bytes: 0x40 becomes 4.
                for (int i = 0; i < listHexRecord.Count; i++)
                {
                    listHexRecord[i].Address = listHexRecord[i].Address / 16;
                }

                // Second pass: where lines are missing, filler lines of FF 3F complete the group
                // of four lines (64 bytes) that the last kept record belongs to.
                List<HexRecord> ListNext = new List<HexRecord>();
                for (int j = 0; j < listHexRecord.Count; j++)
                {
                    int LastHexAddress = 0;
                    int CurrentHexAddress = 0;
                    if (ListNext.Count == 0)
                    {
                        ListNext.Add(listHexRecord[j]);
                    }
                    else
                    {
                        LastHexAddress = ListNext[ListNext.Count - 1].Address;
                        CurrentHexAddress = listHexRecord[j].Address;
                        if (CurrentHexAddress == LastHexAddress + 1)
                        {
                            ListNext.Add(listHexRecord[j]);
                        }
                        else
                        {

                            //Padding
                            int TempAddress = 3 - LastHexAddress % 4;

                            if (LastHexAddress + TempAddress < CurrentHexAddress)
                            {
                                for (int i = 0; i < TempAddress; i++)
                                {
                                    HexRecord NewRecord = new HexRecord();
                                    NewRecord.Address = LastHexAddress + 1;
                                    NewRecord.Data = "FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F";
                                    NewRecord.Original = "FF3FFF3FFF3FFF3FFF3FFF3FFF3FFF3F";
                                    ListNext.Add(NewRecord);
                                    LastHexAddress = LastHexAddress + 1;
                                }
                                TempAddress = CurrentHexAddress % 4;
                                CurrentHexAddress = CurrentHexAddress - TempAddress;
                                for (int i = 0; i < TempAddress; i++)
                                {
                                    HexRecord NewRecord = new HexRecord();
                                    NewRecord.Data = "FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F";
                                    NewRecord.Original = "FF3FFF3FFF3FFF3FFF3FFF3FFF3FFF3F";
                                    NewRecord.Address = CurrentHexAddress + 1;
                                    ListNext.Add(NewRecord);
                                    CurrentHexAddress = CurrentHexAddress + 1;
                                }
                            }
                            else
                            {
                                for (int i = 0; i < TempAddress; i++)
                                {
                                    HexRecord NewRecord = new HexRecord();
                                    NewRecord.Address = LastHexAddress + 1;
                                    NewRecord.Data = "FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F FF 3F";
                                    NewRecord.Original = "FF3FFF3FFF3FFF3FFF3FFF3FFF3FFF3F";
                                    ListNext.Add(NewRecord);
                                    LastHexAddress = LastHexAddress + 1;
                                    if (CurrentHexAddress == LastHexAddress + 1)
                                    {
                                        break;
                                    }
                                }
                            }
                            ListNext.Add(listHexRecord[j]);
                        }
                    }

                }

                // The padded list replaces the original one; later steps read only listHexRecord.
                listHexRecord.Clear();
                for (int j = 0; j < ListNext.Count; j++)
                {
                    listHexRecord.Add(ListNext[j]);
                }
                ListNext.Clear();
                ListNext = null;

                //end padding
                if (Com.IsOpen)
                {
                    Com.Close();
                }
                Com.PortName = Portname;


                Com.BaudRate = BaudRate;



                Com.Handshake = Handshake.None;
                Com.DtrEnable = true;
                Com.RtsEnable = true;
                Com.Open();


                RaiseInfoEvent("get version from device....");
                Byte[] buffer = new byte[128];
                buffer[0] = 0x0f;

                string ReceiveString = "";

                ClearComBuffer();
                // Each stage begins with this handshake: 0F is resent until the device echoes 0F,
                // and no echo aborts the run.
                flowtype = BurnType.HandShake;

                ReceiveString = SendCommand(CRC.GetbyteArryFromHexString("0F"), 0, 1, "0F");
                if (ReceiveString.IndexOf("0F") == -1)
                {
                    throw new Exception("communication fail");
                }

                buffer[0] = 0x00;
                buffer[1] = 0x00;
                buffer[2] = 0x00;
                buffer[4] = 0x04;


                ClearComBuffer();
                flowtype = BurnType.GetVersion;

                // The version query is sent without matching; everything gathered in six 400 ms
                // rounds forms the reply.
                ReceiveString = SendCommand(CRC.GetbyteArryFromHexString("00 00 00 04"), 0, 4, "NoCheck");
                // Undoes the byte stuffing, in which 05 escapes 0F, 04 and 05, so byte positions
                // below index the plain reply.
                ReceiveString = ReceiveString.Replace("05 0F", "0F").Replace("05 04", "04").Replace("05 05", "05");
                byte[] Packet = CRC.GetbyteArryFromHexString(ReceiveString);
                if (Packet.Length < 12)
                {
                    throw new Exception("get version error");
                }
                // Bytes 2 and 3 give the chip version, e.g. 1 and 6 give "1.6". Bytes 6–7 and
                // 10–11 are 16-bit values with the low byte first.
                string ChipVersion = string.Format("{0}.{1}", Packet[2], Packet[3]);
                int DevicePageSize = Packet[7] * 256 + Packet[6];
                int DeviceFlashSize = Packet[11] * 256 + Packet[10];

                RaiseBootLoadStep("erase flash to device....", 10);
                // Erases one frame per step of 128 in DevicePageSize. The address field is
                // DevicePageSize − 32, low byte first, or 32 once fewer than 128 remain. The last
                // field is 04 while more than 128 remain and 03 after that. For example, 256 gives
                // "03 E0 00 00 00 04", then "03 60 00 00 00 03" with 128 left.
                while (DevicePageSize >= 32)
                {
                    string command = Convert.ToString(DevicePageSize - 32, 16).PadLeft(8, '0').ToUpper();
                    if (DevicePageSize < 128)
                    {
                        command = Convert.ToString(32, 16).PadLeft(8, '0').ToUpper();
                    }
                    string erasecommand = "03 " + command.Substring(6, 2) + " " + command.Substring(4, 2) + " " + command.Substring(2, 2) + " " + command.Substring(0, 2);
                    if (DevicePageSize > 128)
                    {
                        erasecommand += " 04";
                        DevicePageSize -= 128;
                    }
                    else
                    {
                        if (DevicePageSize < 128)
                        {
                            erasecommand += " 03";
                        }
                        else
                        {
                            erasecommand += " " + ((DevicePageSize / 32) - 1).ToString().PadLeft(2, '0');
                        }
                        DevicePageSize -= 128;
                    }
                    // The CRC16 is taken over the unstuffed frame and appended before stuffing.
                    // Escaping 05 first keeps the 05s inserted for 04 and 0F from being escaped
                    // again, and the trailing 04 is added afterwards so it stays a plain end
                    // marker.
                    byte[] packbuffer = CRC.GetCrc16(CRC.GetbyteArryFromHexString(erasecommand));
                    erasecommand += " " + CRC.GetByteHexString(packbuffer);
                    erasecommand = erasecommand.Replace("05", "05 05").Replace("04", "05 04").Replace("0F", "05 0F") + " 04";
                    ClearComBuffer();
                    buffer = CRC.GetbyteArryFromHexString(erasecommand);
                    ClearComBuffer();

                    flowtype = BurnType.HandShake;
                    ReceiveString = SendCommand(CRC.GetbyteArryFromHexString("0F"), 0, 1, "0F");
                    if (ReceiveString.IndexOf("0F") == -1)
                    {
                        throw new Exception("communication fail");
                    }
                    flowtype = BurnType.EraseFlash;
                    // Each erase frame must be answered with 03 63 30 04 within six 20 ms rounds,
                    // or the run aborts.
                    ReceiveString = SendCommand(buffer, 0, buffer.Length, "03 63 30 04");
                    if (ReceiveString.IndexOf("03 63 30 04") == -1)
                    {
                        throw new Exception("communication fail");
                    }

                }

                // The erase loop used DevicePageSize up, so it is read again from the version
                // packet.
                DevicePageSize = Packet[7] * 256 + Packet[6];
                int StartPage = 0;
                // HexAddress is the address sent in each packet header; it starts at 32 and
                // normally rises by 32 for every 64 bytes written, so one unit covers two bytes.
                int HexAddress = 32;
                RaiseBootLoadStep("write flash to device....", 50);
                RaiseInfoEvent("write flash to device....");
                // One slot per 32 address units above the first, indexed by HexAddress / 32 − 1.
                // Each slot holds the packet text without its 18-character header ("04 " + "LL HH"
                // + " 00 00 01 ") and feeds the final CRC comparison.
                string[] WriteFlashBuffer = new String[DevicePageSize / 32 - 1];
                while (HexAddress <= DevicePageSize - 64)
                {
                    RaiseInfoEvent("write flash to device....(" + GetHexAddress(HexAddress) + ")");
                    bool isfour = false;
                    StringBuilder sb = new StringBuilder();
                    if (StartPage >= listHexRecord.Count)
                    {
                        break;
                    }



                    // An address on a 32 boundary starts a packet with record StartPage. The six
                    // header bytes are 04, the address with its low byte first, 00 00, then 04
                    // when DeviceFlashSize is 293 and 01 otherwise.
                    if (HexAddress % 32 == 0) //first line
                    {
                        if (DeviceFlashSize == 293)
                        {
                            sb.Append("04 " + GetHexAddress(HexAddress) + " 00 00 04 ");
                        }
                        else
                        {
                            sb.Append("04 " + GetHexAddress(HexAddress) + " 00 00 01 ");
                        }
                        sb.Append(listHexRecord[StartPage].Data + " ");
                    }
                    else  //padding head
                    {
                        // An address off a 32 boundary steps back one record and rounds the
                        // address down to 32. The packet then starts with 32 bytes of FF 3F
                        // followed by two records, so it still carries 64 bytes, and StartPage
                        // later advances by 3 instead of 4.
                        isfour = true;
                        StartPage--;
                        HexAddress = HexAddress - (HexAddress % 32);
                        if (DeviceFlashSize == 293)
                        {
                            sb.Append("04 " + GetHexAddress(HexAddress) + " 00 00 04 ");
                        }
                        else
                        {
                            sb.Append("04 " + GetHexAddress(HexAddress) + " 00 00 01 ");
                        }
                        sb.Append(this.PadCommand(16) + " ");
                        // Relabels the stepped-back record as the line just before the next one,
                        // so the advance at the end of the round measures from it.
                        listHexRecord[StartPage].Address = listHexRecord[StartPage + 1].Address - 1;
                    }

                    // When records run out, FF 3F fills the rest: 24 pairs (48 bytes) after one
                    // record, 16 after two and 8 after three. A packet begun with a record
                    // therefore ends at 64 bytes; it is stored and sent, and the loop ends.
                    if (StartPage + 1 < listHexRecord.Count)
                    {
                        sb.Append(listHexRecord[StartPage + 1].Data + " ");
                    }
                    else //padding tail
                    {

                        sb.Append(this.PadCommand(24) + " ");
                        if (HexAddress / 32 - 1 == 106 && System.Diagnostics.Debugger.IsAttached)
                        {
                            System.Diagnostics.Debugger.Break();
                        }
                        WriteFlashBuffer[HexAddress / 32 - 1] = sb.ToString().Substring(18);
                        BuildWriteFlash(sb, ChipVersion);

                        break;
                    }


                    if (StartPage + 2 < listHexRecord.Count)
                    {
                        sb.Append(listHexRecord[StartPage + 2].Data + " ");
                    }
                    else //padding tail
                    {
                        sb.Append(this.PadCommand(16) + " ");

                        if (HexAddress / 32 - 1 == 106 && System.Diagnostics.Debugger.IsAttached)
                        {
                            System.Diagnostics.Debugger.Break();
                        }
                        WriteFlashBuffer[HexAddress / 32 - 1] = sb.ToString().Substring(18);
                        BuildWriteFlash(sb, ChipVersion);


                        break;
                    }

                    if (!isfour)
                    {
                        if (StartPage + 3 < listHexRecord.Count)
                        {
                            sb.Append(listHexRecord[StartPage + 3].Data + " ");
                        }
                        else
                        {
                            sb.Append(this.PadCommand(8));
                            if (HexAddress / 32 - 1 == 106 && System.Diagnostics.Debugger.IsAttached)
                            {
                                System.Diagnostics.Debugger.Break();
                            }
                            WriteFlashBuffer[HexAddress / 32 - 1] = sb.ToString().Substring(18);
                            BuildWriteFlash(sb, ChipVersion);

                            break;
                        }
                    }
                    // The payload text is stored before BuildWriteFlash rewrites sb, so the CRC
                    // check later uses the bytes before any XOR.
                    WriteFlashBuffer[HexAddress / 32 - 1] = sb.ToString().Substring(18);
                    BuildWriteFlash(sb, ChipVersion);


                    // Addresses are in 16-byte lines, so a line difference times 16 / 2 converts
                    // to header units; four consecutive lines differ by 4 and advance HexAddress
                    // by 32. A difference that is not a multiple of 4 leaves HexAddress off a 32
                    // boundary and sends the next round into the padding-head branch.
                    if (StartPage + 4 < listHexRecord.Count)
                    {
                        HexAddress += (listHexRecord[StartPage + 4].Address - listHexRecord[StartPage].Address) * 16 / 2;
                    }
                    if (!isfour)
                    {
                        StartPage += 4;
                    }
                    else
                    {
                        StartPage += 3;
                    }

                }

                RaiseBootLoadStep("write flash successful,and will check crc.", 90);
                RaiseInfoEvent("write flash successful,and will check crc.");

                ClearComBuffer();
                flowtype = BurnType.HandShake;
                ReceiveString = SendCommand(CRC.GetbyteArryFromHexString("0F"), 0, 1, "0F");
                if (ReceiveString.IndexOf("0F") == -1)
                {
                    throw new Exception("check crc  fail");
                }


                // The device is asked for CRCs over flashsize blocks: DevicePageSize / 32, or / 8
                // when DeviceFlashSize is 293, sent as flashsize − 1 with its low byte first. For
                // example, DevicePageSize 256 gives 8 and the field "07 00".
                int flashsize = DevicePageSize / 32;
                if (DeviceFlashSize == 293)
                {
                    flashsize = DevicePageSize / 8;
                }
                string CrcCommand = "02 20 00 00 00 " + Convert.ToString(flashsize - 1, 16).ToUpper().PadLeft(4, '0').Substring(2, 2) + " " + Convert.ToString(flashsize - 1, 16).ToUpper().PadLeft(4, '0').Substring(0, 2);
                CrcCommand += " " + CRC.GetByteHexString(CRC.GetCrc16(CRC.GetbyteArryFromHexString(CrcCommand))) + " 04";
                buffer = CRC.GetbyteArryFromHexString(CrcCommand);
                flowtype = BurnType.CheckCRC;
                ClearComBuffer();
                ReceiveString = SendCommand(buffer, 0, buffer.Length, "NoCheck");

                string pad = "", pades = "";

                ReceiveString = ReceiveString.Replace("05 0F", "0F").Replace("05 04", "04").Replace("05 05", "05");
                // pades is a running CRC: slot i's CRC16 covers every payload from slot 0 through
                // i joined together, with empty slots counted as 32 FF 3F pairs (64 bytes). The
                // unstuffed reply must contain that whole space-separated sequence, or the run
                // fails.
                for (int i = 0; i < WriteFlashBuffer.Length; i++)
                {
                    if (pad != "")
                        pad += " ";
                    if (WriteFlashBuffer[i] == null)
                    {
                        WriteFlashBuffer[i] = this.PadCommand(32);
                    }
                    pad += WriteFlashBuffer[i].Trim();



                    if (pades != "")
                        pades += " ";
                    pades += CRC.GetByteHexString(CRC.GetCrc16(CRC.GetbyteArryFromHexString(pad)));
                }
                if (ReceiveString.IndexOf(pades) == -1)
                {
                    throw new Exception(" CRC Check Error");
                }

                Com.Close();

                RaiseBootLoadStep("BootLoad", 100);

                RaiseInfoEvent("Boot load successful....");
            }
            catch (Exception e)
            {
                RaiseInfoEvent(e.Message);
                RaiseResponseEvent("BOOTLOAD_ERROR", null, -1, -1);
                if (!isStop)
                {
                    Com.Close();
                }
                Com.Close();
            }
        }

        /// <summary>
        /// Turns the packet text into bytes and, for chip version 1.6 or later, XORs every byte
        /// after the six-byte header with 0x39; versions compare numerically, so "1.10" counts as
        /// later. It appends a CRC16 over the resulting bytes and runs the 0F handshake. It then
        /// sends the stuffed frame ended by 04 and requires 05 04 84 40 04 within six 50 ms rounds,
        /// throwing otherwise. On return, sb holds the unstuffed frame plus CRC.
        /// </summary>
        private void BuildWriteFlash(StringBuilder sb, string ChipVersion)
        {
            byte[] str = CRC.GetbyteArryFromHexString(sb.ToString());
            if (new Version(ChipVersion) >= new Version(1, 6))
            {

                for (int n = 6; n < str.Length; n++)
                {
                    str[n] = Convert.ToByte((str[n] ^ 0x39));
                }
            }
            sb.Length = 0;
            sb.Append(CRC.GetByteHexString(str));
            byte[] packbuffer = CRC.GetCrc16(str);
            sb.Append(" " + CRC.GetByteHexString(packbuffer));
            ClearComBuffer();
            flowtype = BurnType.HandShake;
            string ReceiveString = SendCommand(CRC.GetbyteArryFromHexString("0F"), 0, 1, "0F");
            if (ReceiveString.IndexOf("0F") == -1)
            {
                throw new Exception("communication fail");
            }

            byte[] res = CRC.GetbyteArryFromHexString(sb.ToString().Replace("05", "05 05").Replace("04", "05 04").Replace("0F", "05 0F") + " 04");
            flowtype = BurnType.WriteFlash;
            ReceiveString = SendCommand(res, 0, res.Length, "05 04 84 40 04");
            if (ReceiveString.IndexOf("05 04 84 40 04") == -1)
            {
                throw new Exception("communication fail");
            }
        }
        #endregion
    }

    /// <summary>
    /// One line of the image. Original holds unspaced hex digits, and Data holds the same bytes as
    /// spaced pairs padded with FF 3F to 16 bytes. Address is the start, in bytes while parsing and
    /// in 16-byte lines after StartBootLoad divides it. RecordLeng is the byte count before
    /// padding.
    /// </summary>
    public class HexRecord
    {
        private int recordLeng = 0;

        public int RecordLeng
        {
            get { return recordLeng; }
            set { recordLeng = value; }
        }
        private string original;

        public string Original
        {
            get { return original; }
            set { original = value; }
        }
        private int address = 0;

        public int Address
        {
            get { return address; }
            set { address = value; }
        }
        private string data;

        public string Data
        {
            get { return data; }
            set { data = value; }
        }
        private string _crc;

        public string crc
        {
            get { return _crc; }
            set { _crc = value; }
        }
        //Data FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF FF
        public void setData()
        {
            try
            {
                // Rebuilds Data from Original after a merge. RecordLeng becomes the new byte
                // count, and a short line gains (16 − RecordLeng) / 2 FF 3F words, so 12 bytes
                // become 16. A line longer than 16 bytes gets no padding.
                this.Data = "";
                this.RecordLeng = this.Original.Length / 2;
                for (int i = 0; i < this.Original.Length / 2; i++)
                {
                    if (this.Data.Length > 0)
                        this.Data += " ";
                    this.Data += this.Original.Substring(i * 2, 2);
                }
                if (this.RecordLeng != 16)
                {
                    int padding = 16 - this.RecordLeng;
                    for (int i = 0; i < padding / 2; i++)
                    {

                        this.Data += " FF 3F";
                    }
                }
            }
            catch
            {
                throw new Exception("Build hex data  error");
            }
        }
        /// <summary>
        /// Parses a record string laid out as a two-digit byte count, a four-digit address, two
        /// digits skipped at offset 6, then the data. An address off a 16-byte boundary whose
        /// aligned base differs from LastAddress moves down to that base, with (Address % 16) / 2
        /// FF3F words placed in front. For example, 0x48 after 0x30 becomes 0x40, with 8 bytes
        /// added and RecordLeng grown by 8. Strings under 10 characters leave every field at its
        /// default.
        /// </summary>
        public HexRecord(string str, int LastAddress)
        {
            if (str.Length < 10)
            {
                return;
            }
            try
            {
                this.RecordLeng = Convert.ToInt16(str.Substring(0, 2), 16);
                this.Address = Convert.ToInt32(str.Substring(2, 4), 16);
                this.Original = str.Substring(8, RecordLeng * 2);
                this.Data = "";
                if (this.Address % 16 > 0)
                {
                    if (this.Address - (this.Address % 16) != LastAddress)
                    {
                        for (int i = 0; i < this.Address % 16 / 2; i++)
                        {
                            this.Original = "FF3F" + this.Original;
                        }
                        this.RecordLeng += this.Address % 16;
                        this.Address = this.Address - (this.Address % 16);
                    }
                }
                for (int i = 0; i < this.Original.Length / 2; i++)
                {

                    if (this.Data.Length > 0)
                        this.Data += " ";
                    this.Data += this.Original.Substring(i * 2, 2);
                }
                if (this.RecordLeng != 16)
                {
                    int padding = 16 - this.RecordLeng;
                    for (int i = 0; i < padding / 2; i++)
                    {

                        this.Data += " FF 3F";
                    }
                }
            }
            catch
            {
                throw new Exception("Build hex record error");
            }

        }
        /// <summary>
        /// Used for filler lines, whose fields the caller sets directly.
        /// </summary>
        public HexRecord()
        {

        }
    }

    /// <summary>
    /// Maps keys to text file names, and several keys share one file: CASECRS_1 and CASECRS_2 both
    /// give CASECRS-1.txt.
    /// </summary>
    public static class PCSETUP_Table
    {

        public static Dictionary<string, string> Table = new Dictionary<string, string>();

        /// <summary>
        /// Uses Add, so a second call throws on the first key that is already present.
        /// </summary>
        public static void Init()
        {
            Table.Add("CASECRS_1", "CASECRS-1.txt");
            Table.Add("CASECRS_2", "CASECRS-1.txt");
            Table.Add("CASECRS_3", "CASECRS-2.txt");
            Table.Add("CASECRS_4", "CASECRS-3.txt");
            Table.Add("CASECRS_5", "CASECRS-4.txt");
            Table.Add("CA6x55E_1", "CA6x55E-1.txt");
            Table.Add("CA6x55E_2", "CA6x55E-2.txt");
            Table.Add("CASEC_1", "CASEC-1.txt");
            Table.Add("CASEC_4", "CASEC-2.txt");
            Table.Add("CASEC_5", "CASEC-3.txt");
            Table.Add("CA1055_1", "CA1055-1.txt");
            Table.Add("CA1055_2", "CA1055-2.txt");
            Table.Add("CA1055_3", "CA1055-3.txt");
            Table.Add("CA5055_1", "CA1055-1.txt");
            Table.Add("CA5055_3", "CA1055-2.txt");
            Table.Add("CA5055_4", "CA1055-3.txt");
            Table.Add("CA5055_5", "CA1055-3.txt");
        }
    }
    /// <summary>
    /// Selects SendCommand's timing: HandShake resends every round for up to 600 rounds, and the
    /// other values poll six rounds, each with its own pause.
    /// </summary>
    public enum BurnType
    {
        GetVersion,
        EraseFlash,
        WriteFlash,
        HandShake,
        CheckCRC
    }

    public enum DownLoadType
    {
        Firmare,
        PCSetUp,
        App
    }
}
