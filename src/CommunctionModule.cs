/*
 * Finds and talks to a programming device over one shared SerialPort. It speaks three protocols: a
 * checksummed binary frame at 19200 baud, an ASCII "AT+VER?" query at 9600 baud with two stop
 * bits, and a PIC version query at 1200 baud. CheckPort probes every port in a background thread
 * and records the port, protocol and version fields in properties. CheckSpcialPort re-probes only
 * the current port with the protocol already chosen. CustomerModule builds on the binary protocol
 * to read and write settings and to send a firmware file in 128-byte frames. Results reach the UI
 * through InfoEvent, ResponseEvent and BootLoadStepEvent, all raised from worker threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.IO;
using System.Diagnostics;

namespace PCSetup
{
    /// <summary>
    /// Every probe and transfer goes through the one SerialPort held in Com, so Com must be
    /// assigned before any method here runs. Each method closes and reopens the port with its own
    /// baud rate and stop bits, so only one operation may use it at a time.
    /// </summary>
    public class ComModule
    {
        public delegate void BootLoadHandler(string Info, int step);
        /// <summary>
        /// flag names the operation, such as "CHECKPORT", "READ_PCSETUP" or "BOOTLOAD_ERROR".
        /// Status-only notices pass a null buffer with markers such as index -1 and Count -1, -2 or
        /// 0 instead of real data.
        /// </summary>
        public delegate void DeviceResponse(string flag, byte[] buffer, int index, int Count);
        public delegate void InfoHandler(string Info);
        public event InfoHandler InfoEvent;
        public event DeviceResponse ResponseEvent;
        public event BootLoadHandler BootLoadStepEvent;
        /// <summary>
        /// 串口名称
        /// </summary>
        public string Portname
        {
            get { return portName; }
            set { portName = value; }
        }
        private string portName;
        /// <summary>
        /// VEPROG型号
        /// </summary>
        public string Module
        {
            get { return module; }
            set { module = value; }
        }
        private string module;
        /// <summary>
        /// 设备固件版本/VEPROG固件版本/保存固件的固件名
        /// </summary>
        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            set { firmwareVersion = value; }
        }
        string firmwareVersion;
        /// <summary>
        /// 版本
        /// </summary>
        public string PCSetupVerion
        {
            get { return version; }
            set { version = value; }
        }
        private string version;
        /// <summary>
        /// MCU芯片完整型号
        /// </summary>
        public string DeviceVersion
        {
            get { return deviceVersion; }
            set { deviceVersion = value; }
        }
        /// <summary>
        /// 通讯协议类型
        /// </summary>
        public ProtocolType ModuleType
        {
            get { return moduleType; }
            set { moduleType = value; }
        }
        /// <summary>
        /// Set by whichever probe succeeds. StartSpecialCheckPort reads it to pick which
        /// single-port probe to repeat.
        /// </summary>
        ProtocolType moduleType;
        string deviceVersion;
        public SerialPort Com
        {
            get { return com; }
            set { com = value; }
        }
        SerialPort com;
        /// <summary>
        /// Resets Portname to "NA" before the search starts. A handler for the "CHECKPORT" response
        /// can then read Portname and treat "NA" as no device found.
        /// </summary>
        public void CheckPort()
        {
            Portname = "NA";
            Thread thdCheckPort = new Thread(new ThreadStart(StartCheckPort));
            // A foreground thread keeps the process alive until the port scan ends, even if the
            // main form closes first.
            thdCheckPort.IsBackground = false;
            thdCheckPort.Start();
        }
        private void StartCheckPort()
        {
            //循环可用串口
            string sPortname = "NA";
            // The protocols are tried in a fixed order: binary (Customer), then AT (PTM), then
            // PIC. A later scan runs only when every port failed the earlier one, so a device
            // answering two protocols is recorded under the first.
            sPortname = CheckCustomerPort();
            if (sPortname == "NA") sPortname = CheckPTMPort();
            if (sPortname == "NA") sPortname = CheckPICPort();
            // Raised whether or not a port was found. The result is carried by Portname and
            // ModuleType, not by the event arguments.
            RaiseResponseEvent("CHECKPORT", null, -1, -1);
        }
        public string CheckCustomerPort()
        {
            string sPortname = "NA";
            int k = 0;
            // The port list is fetched again on every pass. If a port appears or disappears during
            // the scan, the bound and the indexed name both follow the current list.
            while (k < SerialPort.GetPortNames().Length)
            {
                try
                {
                    if (Com.IsOpen) Com.Close();
                    // Any exception on one port, such as a port held by another program, is
                    // swallowed by the empty catch, and the loop goes on to the next port.
                    Com.PortName = SerialPort.GetPortNames()[k];
                    if (ReadDevice())
                    {
                        sPortname = Com.PortName;
                        Portname = Com.PortName;
                        ModuleType = ProtocolType.Customer;
                        Com.Close();
                        break;
                    }
                }
                catch
                {
                }
                k++;
            }
            return sPortname;
        }
        public string CheckPICPort()
        {
            string sPortname = "NA";
            PIC pic = new PIC();
            int k = 0;
            while (k < SerialPort.GetPortNames().Length)
            {
                try
                {
                    if (Com.IsOpen) Com.Close();
                    Com.PortName = SerialPort.GetPortNames()[k];
                    // The PIC protocol needs DTR high, one stop bit and 1200 baud. These settings
                    // stay on Com after the probe.
                    Com.DtrEnable = true;
                    Com.StopBits = StopBits.One;
                    Com.BaudRate = 1200;
                    pic.Com = Com;
                    RaiseInfoEvent("Get version from firmware ... ");
                    string ss = "";
                    // The PIC helper fills ss with the device's reply text. A return value of "NA"
                    // marks no answer.
                    if (pic.GetVersion(Com.PortName, ref ss) != "NA")
                    {
                        // The text after "FW:" is split on underscores. For "FW:A_B_C_D_E", Module
                        // becomes A, PCSetupVerion becomes D, FirmwareVersion becomes E, and
                        // DeviceVersion becomes "A_B_C_D_E.enc".
                        string[] vr = ss.Substring(ss.IndexOf("FW:") + 3).Split("_".ToCharArray());
                        if (vr.Length == 5)
                        {
                            ModuleType = ProtocolType.PIC;
                            Module = vr[0];
                            PCSetupVerion = vr[3];
                            FirmwareVersion = vr[4];
                            DeviceVersion = ss.Substring(ss.IndexOf("FW:") + 3).Trim() + ".enc";
                        }
                        else
                        {
                            Module = "";
                            PCSetupVerion = "";
                            FirmwareVersion = "";
                            // A reply without exactly five parts is not taken as a match. The
                            // fields are cleared, and the loop advances by hand because continue
                            // skips the k++ at the bottom.
                            k++;
                            continue;
                        }
                        sPortname = Com.PortName;
                        Portname = Com.PortName;
                        Com.Close();
                        break;

                    }
                }
                catch
                {
                }
                k++;
            }
            return sPortname;
        }
        public string CheckPTMPort()
        {
            string sPortname = "NA";
            int k = 0;
            while (k < SerialPort.GetPortNames().Length)
            {
                try
                {
                    if (Com.IsOpen) Com.Close();
                    Com.PortName = SerialPort.GetPortNames()[k];
                    if (ReadPTMDevice())
                    {
                        sPortname = Com.PortName;
                        Portname = Com.PortName;
                        ModuleType = ProtocolType.Garvato;
                        Com.Close();
                        break;
                    }
                }
                catch
                {
                }
                k++;

            }
            return sPortname;
        }
        /// <summary>
        /// Reuses Com.PortName, unchanged, as the one port to check. ModuleType must already hold
        /// the protocol from an earlier successful scan.
        /// </summary>
        public void CheckSpcialPort()
        {
            Portname = "NA";
            Thread thdCheckPort = new Thread(new ThreadStart(StartSpecialCheckPort));
            thdCheckPort.IsBackground = false;
            thdCheckPort.Start();
        }
        private void StartSpecialCheckPort()
        {
            string sPortname = "NA";
            RaiseInfoEvent("Get version from firmware ...");
            // Any ModuleType other than Customer or PIC falls to the PTM probe.
            if (ModuleType == ProtocolType.Customer)
            {
                sPortname = CheckSpecialCustomerPort();
            }
            else if (ModuleType == ProtocolType.PIC)
            {
                sPortname = CheckSpecialPICPort();

            }
            else
            {
                sPortname = CheckSpecialPTMPort();
            }
            // As in StartCheckPort, the outcome is read from Portname, which stays "NA" when the
            // probe fails.
            RaiseResponseEvent("CHECKPORT", null, -1, -1);
        }
        public string CheckSpecialCustomerPort()
        {
            string sPortname = "NA";

            try
            {
                // ReadDevice sets its own baud rate and reopens the port, so the port only needs
                // to be closed first.
                if (Com.IsOpen) Com.Close();
                if (ReadDevice())
                {
                    sPortname = Com.PortName;
                    Portname = Com.PortName;
                    ModuleType = ProtocolType.Customer;
                    Com.Close();
                }
            }
            catch
            {
            }
            return sPortname;
        }
        public string CheckSpecialPICPort()
        {
            string sPortname = "NA";
            PIC pic = new PIC();
            try
            {
                if (Com.IsOpen) Com.Close();
                // Returns "NA" on a malformed reply, like CheckPICPort, but this method tries no
                // other port.
                Com.DtrEnable = true;
                Com.StopBits = StopBits.One;
                Com.BaudRate = 1200;
                pic.Com = Com;
                string ss = "";
                if (pic.GetVersion(Com.PortName, ref ss) != "NA")
                {
                    string[] vr = ss.Substring(ss.IndexOf("FW:") + 3).Split("_".ToCharArray());
                    if (vr.Length == 5)
                    {
                        ModuleType = ProtocolType.PIC;
                        Module = vr[0];
                        PCSetupVerion = vr[3];
                        FirmwareVersion = vr[4];
                        DeviceVersion = ss.Substring(ss.IndexOf("FW:") + 3).Trim() + ".enc";
                    }
                    else
                    {
                        Module = "";
                        PCSetupVerion = "";
                        FirmwareVersion = "";
                        return "NA";
                    }
                    sPortname = Com.PortName;
                    Portname = Com.PortName;
                    Com.Close();
                }
            }
            catch
            {
            }
            return sPortname;
        }
        public string CheckSpecialPTMPort()
        {
            string sPortname = "NA";

            try
            {
                if (Com.IsOpen) Com.Close();
                if (ReadPTMDevice())
                {
                    sPortname = Com.PortName;
                    Portname = Com.PortName;
                    ModuleType = ProtocolType.Garvato;
                    Com.Close();
                }
            }
            catch
            {
            }
            return sPortname;
        }
        /// <summary>
        /// Each Raise method invokes its event directly with no null check, so a handler must be
        /// subscribed before any method that raises it runs. Handlers run on the calling worker
        /// thread.
        /// </summary>
        public void RaiseInfoEvent(string Info)
        {
            InfoEvent(Info);
        }
        public void RaiseResponseEvent(string flag, byte[] buffer, int index, int Count)
        {
            ResponseEvent(flag, buffer, index, Count);
        }
        public void RaiseBootLoadStep(string Info, int step)
        {
            BootLoadStepEvent(Info, step);
        }
        /// <summary>
        /// Resets the device by dropping DTR for one second and then raising it. After a 500 ms
        /// settle it sends the 4-byte version request and needs a 16-byte reply within 100 ms. On
        /// success the port is left open for the caller. Failure or any exception returns false.
        /// </summary>
        public bool ReadDevice()
        {
            try
            {
                if (Com.IsOpen) Com.Close();
                Com.BaudRate = 19200;
                Com.Open();
                RaiseInfoEvent("The Module connection...");
                // The DTR low-then-high pulse and the two sleeps give the device time to restart
                // before the request. Shortening them can make the reply miss the 100 ms window.
                Com.DtrEnable = false;
                Thread.Sleep(1000);
                Com.DtrEnable = true;
                RaiseInfoEvent("The Module is resetting...");
                Thread.Sleep(500);

                // The frame is three command bytes followed by the CheckSum of those three bytes.
                byte[] SendBuffer = new byte[4];
                SendBuffer[0] = 0x09;
                SendBuffer[1] = 0x03;
                SendBuffer[2] = 0x81;
                SendBuffer[3] = CheckSum(SendBuffer, 0, 3);
                byte[] receBuffer = new byte[128];
                // Only the first 16 reply bytes are read. Bytes 3 to 12 carry the model name and
                // bytes 13 and 14 the packed version.
                bool rOK = SendData(SendBuffer, 0, 4, ref receBuffer, 16, 100);
                string ss = "";
                string sh = "";
                if (rOK)
                {
                    ss = System.Text.Encoding.ASCII.GetString(receBuffer, 3, 10);
                    // The model name is padded with zero bytes, and these are stripped.
                    Module = ss.Replace("\0", "");
                    // Two bytes make 16 bits, split 5/5/6 into three numbers. For bytes 0x08 and
                    // 0x42 the bits are 0000100001000010, which gives 00001=1, 00001=1 and
                    // 000010=2, so the version is "1.1.2".
                    sh = System.Convert.ToString(receBuffer[13], 2).PadLeft(8, '0') + System.Convert.ToString(receBuffer[14], 2).PadLeft(8, '0');
                    int s1 = System.Convert.ToInt16(sh.Substring(0, 5), 2);
                    int S2 = System.Convert.ToInt16(sh.Substring(5, 5), 2);
                    int s3 = System.Convert.ToInt16(sh.Substring(10, 6), 2);
                    sh = string.Format("{0}.{1}.{2}", s1, S2, s3);
                    // For model "X" and version 1.1.2 the stored file name is "X_1.1.2.ebin".
                    DeviceVersion = string.Format("{0}_{1}.ebin", Module, sh);
                    FirmwareVersion = sh;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Opens at 9600 baud with two stop bits and raises DTR. It then waits 4.5 s for the device
        /// to start before sending "AT+VER?". Success requires a reply containing "VER=" within
        /// 1500 ms whose first comma-separated field splits into exactly five underscore parts.
        /// </summary>
        public bool ReadPTMDevice()
        {
            try
            {
                if (Com.IsOpen) Com.Close();
                Com.StopBits = StopBits.Two;
                Com.BaudRate = 9600;
                Com.Open();
                Com.DtrEnable = true;
                Thread.Sleep(4500);
                RaiseInfoEvent("The Module is resetting...");
                byte[] SendBuffer = System.Text.Encoding.ASCII.GetBytes("AT+VER?\r\n");
                string receBuffer = "";
                // This SendData overload resends the query every 100 ms until the text "\r\n"
                // shows up.
                bool rOK = SendData(SendBuffer, 0, SendBuffer.Length, ref receBuffer, "\r\n", 1500);
                if (rOK)
                {
                    if (receBuffer.IndexOf("VER=") == -1) return false;
                    receBuffer = receBuffer.Replace("VER=", "");
                    // Only the text before the first comma is kept. "VER=A_B_C_D_E,rest" gives
                    // "A_B_C_D_E", and the device version becomes "A_B_C_D_E.enc".
                    string[] S = receBuffer.Split(",".ToCharArray());
                    receBuffer = S[0];
                    // The backing field is written directly, so deviceVersion is set even when the
                    // five-part check below fails.
                    deviceVersion = S[0] + ".enc";
                    S = receBuffer.Split("_".ToCharArray());
                    // Part 0 becomes Module, part 3 PCSetupVerion and part 4 FirmwareVersion.
                    // Parts 1 and 2 are not stored.
                    if (S.Length == 5)
                    {
                        Module = S[0];
                        PCSetupVerion = S[3];
                        firmwareVersion = S[4];
                    }
                    else
                    {
                        Module = "";
                        PCSetupVerion = "";
                        firmwareVersion = "";
                        return false;
                    }

                    return true;
                }
                return false;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(string.Format("{0}:Read:{1}", Com.PortName, ex.Message));
                return false;
            }
        }
        /// <summary>
        /// Adds buffer[index] up to buffer[count - 1] with byte wraparound and returns the two's
        /// complement, so all bytes plus the checksum sum to zero mod 256. Here count is an end
        /// position, not a length. Example: for 0x10 and 0x20 the sum is 0x30, and the result is
        /// 0x100 - 0x30 = 0xD0.
        /// </summary>
        public byte CheckSum(byte[] buffer, int index, int count)
        {
            byte Sum = 0x00;
            for (int i = index; i < count; i++)
            {
                Sum += buffer[i];
            }
            // When the sum is 0, 0x100 - 0 is 256, and the cast back to byte turns it into 0.
            Sum = (byte)(0x100 - Sum);
            return Sum;
        }
        /// <summary>
        /// Writes the frame, then polls every 10 ms until at least ReceLen bytes are buffered or
        /// about ms milliseconds pass. With ms = 100 that is 10 polls. Leftover input is not
        /// discarded beforehand, so stale bytes count toward ReceLen.
        /// </summary>
        public bool SendData(byte[] SendBuffer, int SendIndex, int SendCount, ref byte[] receBuffer, int ReceLen, int ms)
        {
            try
            {
                if (!Com.IsOpen) Com.Open();
                Com.Write(SendBuffer, SendIndex, SendCount);
                for (int i = 0; i < (ms / 10); i++)
                {
                    Thread.Sleep(10);
                    if (Com.BytesToRead >= ReceLen)
                    {
                        break;
                    }
                }
                // Checked again after the loop, so a reply that arrives on the last poll still
                // counts. For ms below 10 the loop never runs, and only this single check happens.
                if (Com.BytesToRead < ReceLen)
                {
                    return false;
                }
                // Exactly ReceLen bytes are copied to the start of receBuffer. Any extra bytes
                // stay in the port buffer for the next read.
                Com.Read(receBuffer, 0, ReceLen);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Clears both port buffers and sends the command once. It then gathers ASCII text in 300
        /// ms steps until sRight appears anywhere in it. With ms = 1500 there are 5 steps.
        /// receBuffer gets the text gathered so far, whether or not the match succeeded.
        /// </summary>
        public bool SendPICData(byte[] SendBuffer, int SendIndex, int SendCount, ref string receBuffer, string sRight, int ms)
        {
            try
            {
                System.Text.StringBuilder sb = new StringBuilder();
                byte[] rece = new byte[128];
                if (!Com.IsOpen) Com.Open();
                // Clearing the input buffer first keeps an earlier reply from matching sRight.
                Com.DiscardInBuffer();
                Com.DiscardOutBuffer();
                Com.Write(SendBuffer, SendIndex, SendCount);
                for (int i = 0; i < (ms / 300); i++)
                {
                    Thread.Sleep(300);
                    if (Com.BytesToRead > 0)
                    {
                        int s = Com.Read(rece, 0, Com.BytesToRead);
                        sb.Append(System.Text.Encoding.ASCII.GetString(rece, 0, s));
                    }
                    if (sb.ToString().IndexOf(sRight) >= 0)
                    {
                        receBuffer = sb.ToString();
                        return true;
                    }
                }
                receBuffer = sb.ToString();
                return false;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(string.Format("{0}:EX:{1}", Com.PortName, ex.Message));
                return false;
            }
        }
        /// <summary>
        /// Works like SendPICData but polls every 100 ms and resends the command after each poll
        /// that found no match. With ms = 1500 the command can be written up to 16 times.
        /// </summary>
        public bool SendData(byte[] SendBuffer, int SendIndex, int SendCount, ref string receBuffer, string sRight, int ms)
        {
            try
            {
                System.Text.StringBuilder sb = new StringBuilder();
                byte[] rece = new byte[128];
                if (!Com.IsOpen) Com.Open();
                Com.DiscardInBuffer();
                Com.DiscardOutBuffer();
                Com.Write(SendBuffer, SendIndex, SendCount);
                for (int i = 0; i < (ms / 100); i++)
                {
                    Thread.Sleep(100);
                    if (Com.BytesToRead > 0)
                    {
                        int s = Com.Read(rece, 0, Com.BytesToRead);
                        sb.Append(System.Text.Encoding.ASCII.GetString(rece, 0, s));
                    }
                    if (sb.ToString().IndexOf(sRight) >= 0)
                    {
                        receBuffer = sb.ToString();
                        return true;
                    }
                    // The resend is what lets a device that was still starting up and missed the
                    // first query answer a later copy.
                    Com.Write(SendBuffer, SendIndex, SendCount);
                }
                receBuffer = sb.ToString();
                return false;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(string.Format("{0}:EX:{1}", Com.PortName, ex.Message));
                return false;
            }
        }
        /// <summary>
        /// Writes the frame, waits a fixed second, and copies whatever has arrived into the start
        /// of receBuffer. It returns true even when no bytes came back, so callers must check the
        /// buffer contents themselves.
        /// </summary>
        public bool SendPTMData(byte[] SendBuffer, int SendIndex, int SendCount, ref byte[] receBuffer, int ReceLen, int ms)
        {
            try
            {
                if (!Com.IsOpen) Com.Open();
                Com.Write(SendBuffer, SendIndex, SendCount);
                Thread.Sleep(1000);
                int iBuffer = Com.BytesToRead;
                if (iBuffer > 0)
                {
                    Com.Read(receBuffer, 0, iBuffer);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Pulses DTR, sends the buffer, and after 20 ms returns every byte already received as
        /// uppercase hex. Bytes 0x0A and 0xFF give "0AFF", and an empty string means nothing
        /// arrived in time. The port must already be open.
        /// </summary>
        public string RecALl(byte[] buffer)
        {
            //Init Device;
            Com.DtrEnable = false;
            Com.DtrEnable = true;
            Com.Write(buffer, 0, buffer.Length);
            Thread.Sleep(20);
            int BufferLen = Com.BytesToRead;
            string s = "";
            if (BufferLen > 0)
            {
                byte[] receBuffer = new byte[BufferLen];
                Com.Read(receBuffer, 0, BufferLen);
                for (int i = 0; i <= receBuffer.GetUpperBound(0); i++)
                {
                    s += Convert.ToString(receBuffer[i], 16).PadLeft(2, '0').ToUpper();
                }

            }
            return s;
        }
        /// <summary>
        /// Send only: success means the write did not throw, not that the device answered.
        /// </summary>
        public bool SendData(byte[] SendBuffer, int SendIndex, int SendCount)
        {
            try
            {
                if (!Com.IsOpen) Com.Open();
                Com.Write(SendBuffer, SendIndex, SendCount);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Cout is the end position, not a count. Bytes index through Cout - 1 become two uppercase
        /// hex digits each, so 0x0A and 0xFF give "0AFF".
        /// </summary>
        public string ConverByteArrayToHexString(byte[] buffer, int index, int Cout)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = index; i < Cout; i++)
            {
                sb.Append(System.Convert.ToString(buffer[i], 16).PadLeft(2, '0').ToUpper());
            }
            return sb.ToString();
        }
        /// <summary>
        /// Reads two characters per byte, so a trailing odd character is ignored: "0AF" gives only
        /// 0x0A. Non-hex pairs throw a FormatException.
        /// </summary>
        public byte[] ConvertHexStringToByteArray(string sHex)
        {
            byte[] buffer = new byte[sHex.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = System.Convert.ToByte(sHex.Substring(i * 2, 2), 16);
            }
            return buffer;
        }
    }

    /// <summary>
    /// Adds the settings read, settings write and firmware load operations for devices that speak
    /// the binary protocol found by ReadDevice.
    /// </summary>
    public class CustomerModule : ComModule
    {
        /// <summary>
        /// Runs the reset and version query, then drops DTR and closes the port whatever the
        /// result.
        /// </summary>
        public bool Handshake()
        {
            bool rOK = false;
            try
            {
                rOK = ReadDevice();
                Com.DtrEnable = false;
                Com.Close();
            }
            catch (Exception)
            {
                rOK = false;
            }
            return rOK;
        }
        /// <summary>
        /// Resets the device, writes the first 25 bytes of SendBuffer no matter what SendIndex and
        /// SendCount say, then reads the settings back. The 25-byte readback is passed to handlers
        /// as "WRITE_PCSETUP".
        /// </summary>
        public bool WriteFeture(byte[] SendBuffer, int SendIndex, int SendCount)
        {
            try
            {
                if (!ReadDevice())
                {
                    return false;
                }
                if (!Com.IsOpen) Com.Open();
                byte[] receBuffer = new byte[128];
                bool rOK = SendData(SendBuffer, 0, 25);
                if (!rOK)
                {
                    return false;
                }
                //检查
                Thread.Sleep(500);
                // The 500 ms pause gives the device time to process the write before the read-back
                // request.
                if (!Com.IsOpen) Com.Open();
                SendBuffer = new byte[4];
                SendBuffer[0] = 0x09;
                SendBuffer[1] = 0x03;
                SendBuffer[2] = 0x82;
                SendBuffer[3] = CheckSum(SendBuffer, 0, 3);
                // The read-back uses the same request frame as ReadPCSetup and allows up to 5 s
                // for the 25-byte reply.
                rOK = SendData(SendBuffer, 0, 4, ref receBuffer, 25, 5000);
                if (!rOK)
                {
                    return false;
                }
                Com.DtrEnable = false;
                Com.Close();
                RaiseResponseEvent("WRITE_PCSETUP", receBuffer, 0, 25);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public void ReadPCSetup()
        {
            Thread th = new Thread(new ThreadStart(StartReadPCSetUp));
            // A background thread does not keep the process alive, so an unfinished read is
            // dropped when the application exits.
            th.IsBackground = true;
            th.Start();
        }
        private void StartReadPCSetUp()
        {
            // When the device does not answer, only an info message is raised, and no
            // ResponseEvent follows.
            if (!ReadDevice())
            {
                RaiseInfoEvent("Check the VEPROG hardware connection and driver...");
                return;
            }
            //检测是否连接
            RaiseResponseEvent("READDEVICE", null, -1, -2);
            // After the "READDEVICE" notice, the settings request expects a 25-byte reply within 3
            // s.
            if (!Com.IsOpen) Com.Open();
            byte[] SendBuffer = new byte[4];
            SendBuffer[0] = 0x09;
            SendBuffer[1] = 0x03;
            SendBuffer[2] = 0x82;
            SendBuffer[3] = CheckSum(SendBuffer, 0, 3);
            byte[] receBuffer = new byte[128];
            bool rOK = SendData(SendBuffer, 0, 4, ref receBuffer, 25, 3000);
            // DTR is dropped and the port closed before the result is reported, so handlers see
            // the port closed.
            Com.DtrEnable = false;
            Com.Close();
            if (!rOK)
            {
                RaiseResponseEvent("READ_PCSETUP_ERROR", receBuffer, 0, 25);
            }
            else
            {
                RaiseResponseEvent("READ_PCSETUP", receBuffer, 0, 25);
                RaiseInfoEvent("Find the Module Please select the Module function or[Firmware Update]");
            }

        }
        /// <summary>
        /// Runs the firmware load on a background thread. Progress arrives through
        /// BootLoadStepEvent, and failure arrives as a "BOOTLOAD_ERROR" response.
        /// </summary>
        public void BootLoad(string FileName)
        {
            Thread th = new Thread(new ParameterizedThreadStart(StartBootLoad));
            th.IsBackground = true;
            th.Start(FileName);

        }
        private void StartBootLoad(object FileName)
        {
            try
            {
                // The whole file is loaded first as one hex string per 128-byte chunk. A 300-byte
                // file gives chunks of 128, 128 and 44 bytes.
                List<string> buffer = new List<string>();
                FileStream tfsm = new FileStream(FileName.ToString(), FileMode.Open);
                byte[] temp = new byte[128];
                int ifsm = tfsm.Read(temp, 0, 128);
                while (ifsm > 0)
                {
                    buffer.Add(ConverByteArrayToHexString(temp, 0, ifsm));
                    ifsm = tfsm.Read(temp, 0, 128);
                }
                tfsm.Close();
                // The reset and version check runs only after the file is read, so a missing file
                // fails before the device is touched.
                if (!ReadDevice())
                {
                    RaiseInfoEvent("Check the VEPROG hardware connection and driver...");
                    RaiseResponseEvent("BOOTLOAD_ERROR", null, -1, 0);
                    return;
                }
                //初始化
                RaiseInfoEvent("Init Communction rom flash initiation request...");
                if (!Com.IsOpen) Com.Open();
                // Five-byte start request with a trailing checksum. Only the arrival of a 4-byte
                // reply within 300 ms is checked, not its contents.
                byte[] sendBuffer = new byte[5];
                sendBuffer[0] = 0x09;
                sendBuffer[1] = 0x04;
                sendBuffer[2] = 0x8C;
                sendBuffer[3] = 0x55;
                sendBuffer[4] = CheckSum(sendBuffer, 0, 4);
                byte[] receBuffer = new byte[128];
                bool rOK = SendData(sendBuffer, 0, 5, ref receBuffer, 4, 300);
                if (!rOK)
                {
                    RaiseInfoEvent("Check the VEPROG hardware connection and driver...");
                    RaiseResponseEvent("BOOTLOAD_ERROR", null, -1, 0);
                    return;
                }
                // One 132-byte frame is reused for every chunk: 3 header bytes, 128 data bytes,
                // then the checksum at position 131.
                sendBuffer = new byte[132];
                RaiseBootLoadStep("", 0);
                RaiseInfoEvent("Start update fireware to device...");
                for (int i = 0; i < buffer.Count; i++)
                {
                    //进度
                    RaiseInfoEvent("Do not interrupt the connection during Module programming...");

                    temp = ConvertHexStringToByteArray(buffer[i]);
                    sendBuffer[0] = 0x09;
                    sendBuffer[1] = 0x83;
                    sendBuffer[2] = 0x3A;
                    for (int j = 0; j < 128; j++)
                    {
                        // All 128 data bytes are rewritten on every pass, so no data from the
                        // previous chunk is left behind. The 44-byte last chunk of a 300-byte file
                        // is padded with 84 bytes of 0xFF.
                        sendBuffer[3 + j] = j < temp.Length ? temp[j] : (byte)0xFF;
                    }
                    sendBuffer[131] = CheckSum(sendBuffer, 0, 131);
                    // Each frame must be answered by 4 bytes within 300 ms. The first missing
                    // answer stops the load.
                    rOK = SendData(sendBuffer, 0, 132, ref receBuffer, 4, 300);
                    if (!rOK)
                    {
                        Com.DtrEnable = false;
                        Com.Close();
                        RaiseInfoEvent("Boot Load error");
                        RaiseResponseEvent("BOOTLOAD_ERROR", null, -1, 0);
                        return;
                    }
                    // Progress is reported after each chunk as i * 100 / count with integer
                    // division. For 3 chunks it reads 0, 33 and 66, and the 100 after the loop
                    // marks completion.
                    RaiseBootLoadStep("BootLoad", i * 100 / buffer.Count);
                }
                Com.DtrEnable = false;
                Com.Close();
                RaiseBootLoadStep("BootLoad", 100);
            }
            catch (Exception ex)
            {
                RaiseInfoEvent(ex.Message);
                RaiseResponseEvent("BOOTLOAD_ERROR", null, -1, 0);
            }
        }
    }
}
