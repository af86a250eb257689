/*
 * Talks to one FTP server to list directories and download files, reporting download progress
 * through DownLoadStep. Every request URL is built from the server address, the port and the
 * shared RelatePath, so each public method first points RelatePath at a directory. DowLoad then
 * adds the file name to that directory. CheckFtpServer collects the entries under /PCSETUP/ into
 * Modules. CheckApp looks for a newer application package and downloads it. GetModuleNewVersion
 * picks the highest version name in one model directory, using CompareVersion's number-aware
 * ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using System.Windows.Forms;


namespace PCSetup
{
    class FtpHelp
    {
        /// <summary>
        /// current and Len report bytes done out of the total. The pair -1, -1 signals a failed
        /// download, and a handler must be subscribed, because the event is raised with no null
        /// check.
        /// </summary>
        public delegate void DownLoadFileStepHandle(string FilePath, long current, long Len);
        public event DownLoadFileStepHandle DownLoadStep;
        #region 变量
        public List<string> Modules
        {
            get { return modules; }
            set { modules = value; }
        }
        private List<string> modules;
        //Ftp 服务器
        public string ftpServerIP = Properties.Settings.Default.FtpServerIP;
        //Ftp 服务器用户
        public string ftpUserName = "<FTP_USER>";
        //FTP 服务器密码
        public string FtpPassword = "<FTP_PASSWORD>";
        //相对目录，
        public string RelatePath = "";
        /// <summary>
        /// Standard FTP control port. It is placed into every request URL after the server address.
        /// </summary>
        public int FtpPort = 21;
        DownLoadType downLoadType;
        public DownLoadType ftpDownLoadType
        {
            get { return downLoadType; }
            set { downLoadType = value; }
        }
        #endregion   
        #region 构造函数
        public FtpHelp()
        {
            Modules = new List<string>();
        }
        #endregion
        #region 方法
        #region 检测连接FTP
        /// <summary>
        /// Lists /PCSETUP/ and adds each entry with all dots removed, so "A.B" becomes "AB". The
        /// entries "." and ".." become empty and are skipped. Modules is never cleared, so repeated
        /// calls add duplicates.
        /// </summary>
        public bool CheckFtpServer()
        {
            RelatePath = "";
            bool isOK = false;
            //检测VEPROG是否有相应的固件文件
            RelatePath = "/PCSETUP/";
            string[] s = ListDirectory(out isOK);
            if (!isOK)
            {
                return false;
            }
            for (int i = 0; i < s.Length; i++)
            {
                if ((s[i].Replace(".", "") != ""))
                {
                    Modules.Add(s[i].Replace(".", ""));
                }
            }
            return Modules.Count > 0;
        }
        /// <summary>
        /// 检查PCSETUP是否有新版本
        /// </summary>
        /// <param name="AppVersion">当前应用程序版本</param>
        /// <param name="FilePath"></param>
        /// <returns></returns>
        public bool CheckApp(string FilePath, string AppVersion)
        {
            try
            {
                RelatePath = "";
                bool isOK = false;
                // The listing sets the directory that DowLoad later adds the file name to.
                RelatePath = "/APPLICATION/";
                string[] s = ListDirectory(out isOK);

                if (!isOK)
                {
                    return false;
                }
                for (int i = 0; i < s.Length; i++)
                {
                    if ((s[i].Replace(".", "") != ""))
                    {
                        // "PCSetup1.10.zip" becomes "1.10" and is then compared with AppVersion by
                        // number, so it beats "1.9".
                        string temp = s[i].Replace("PCSetup", "").Replace(".zip", "");
                        if (CompareVersion(temp, AppVersion) > 0)
                        {
                            //文件全称
                            string FullPath = FilePath + s[i];
                            ftpDownLoadType = DownLoadType.App;
                            //下载文件
                            DowLoad(FullPath, s[i], out isOK);
                            // The first newer entry in listing order is downloaded, which is not
                            // always the newest one. True is returned once the download has been
                            // attempted, whatever its outcome; failure is reported through
                            // DownLoadStep.
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// 获取固件某个版本号型号最新的版本
        /// </summary>
        /// <param name="MVersion">设备型号</param>
        /// <param name="Version">当前固件版本</param>
        /// <returns></returns>
        public string GetModuleNewVersion(string MVersion, string Version)
        {
            RelatePath = string.Format("/{0}/", MVersion);
            bool isOK = false;
            string[] s = ListDirectory(out isOK);
            if (!isOK)
            {
                return "NA";
            }
            // Starting from an empty string works because any non-empty name compares greater than
            // "". An empty listing leaves "" in place, which then loses to any non-empty Version,
            // giving "NA".
            string temp = "";
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] != "." && s[i] != "..")
                {
                    string str = s[i];
                    if (CompareVersion(str, temp) > 0) temp = str;
                }
                i++;
            }
            // "NA" also results when the newest name only equals Version.
            if (CompareVersion(temp, Version) > 0) return temp;
            else return "NA";
        }
        /// <summary>
        /// 比较两个版本名，其中的数字按数值比较（1.10 比 1.9 新）
        /// </summary>
        private static int CompareVersion(string a, string b)
        {
            // Splitting on a captured digit group keeps the numbers at odd positions. "1.10" gives
            // "", "1", ".", "10", "".
            string[] x = System.Text.RegularExpressions.Regex.Split(a, "([0-9]+)");
            string[] y = System.Text.RegularExpressions.Regex.Split(b, "([0-9]+)");
            for (int i = 0; i < x.Length && i < y.Length; i++)
            {
                // Numeric parts are compared by value and text parts as strings. For "1.10"
                // against "1.9", position 3 compares 10 with 9, so the result is positive.
                int r = i % 2 == 1 ? decimal.Parse(x[i]).CompareTo(decimal.Parse(y[i])) : x[i].CompareTo(y[i]);
                if (r != 0) return r;
            }
            // When one name is a prefix of the other, the one with more parts counts as newer.
            return x.Length.CompareTo(y.Length);
        }
        #endregion
        #region FTP底层操作
        /// <summary>
        /// 列出Ftp上的目录
        /// </summary>
        /// <param name="isOK"></param>
        /// <returns></returns>
        public string[] ListDirectory(out bool isOK)
        {
            try
            {
                // Returns null on any exception with isOK false, so callers check isOK before
                // using the array.
                string Method = WebRequestMethods.Ftp.ListDirectory;
                FtpStatusCode Code = FtpStatusCode.OpeningData;
                FtpWebResponse response = CallFtp(Method);
                return ReadByLine(response, Code, out isOK);
            }
            catch
            {
                isOK = false;
                return null;
            }
        }
        /// <summary>
        /// 获取文件大小
        /// </summary>
        /// <param name="isOk"></param>
        /// <returns></returns>
        public long GetFileSize(out bool isOk)
        {
            try
            {
                string Method = WebRequestMethods.Ftp.GetFileSize;
                FtpStatusCode Code = FtpStatusCode.FileStatus;
                FtpWebResponse response = CallFtp(Method);
                ReadByLine(response, Code, out isOk);
                // The size comes from the response's ContentLength. ReadByLine is used only to
                // check the status code and close the response.
                return response.ContentLength;
            }
            catch
            {
                isOk = false;
                return 0;
            }
        }
        public void DowLoad(string filePath, string FileName, out bool isOk)
        {
            try
            {
                //方法名
                string Method = WebRequestMethods.Ftp.DownloadFile;
                //相对路径
                RelatePath += FileName;
                //得到大小
                long FileSize = GetFileSize(out isOk);
                // A size of 0, which is also what GetFileSize returns on error, is turned into an
                // exception. The catch below then reports -1, -1.
                if (FileSize == 0)
                {
                    throw new Exception();
                }
                FtpStatusCode CodeFlag = FtpStatusCode.OpeningData;
                FtpStatusCode CodeFlag2 = FtpStatusCode.DataAlreadyOpen;
                FtpWebResponse response = CallFtp(Method);
                ReadByByte(filePath, response, CodeFlag, CodeFlag2, out isOk, FileSize);
            }
            catch
            {
                // filePath is the local destination. RelatePath now also holds the file name, so
                // the next call must reset it.
                DownLoadStep(filePath, -1, -1);
                isOk = false;
            }

        }
        private FtpWebResponse CallFtp(string method)
        {
            string path = String.Format("ftp://{0}:{1}{2}", ftpServerIP, FtpPort, RelatePath);
            //连接FTP服务器
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(path);
            request.UseBinary = true;
            request.UsePassive = true;
            request.Credentials = new NetworkCredential(ftpUserName, FtpPassword);
            // Passive binary transfers with no connection reuse: each call opens a fresh control
            // connection.
            request.KeepAlive = false;
            request.Method = method;
            return (FtpWebResponse)request.GetResponse();
        }
        /// <summary>
        /// When the response has the expected status, the body is read line by line until the first
        /// empty or missing line. Otherwise the status is checked again up to 11 times in total
        /// without waiting. The response is closed in both cases.
        /// </summary>
        public string[] ReadByLine(FtpWebResponse response, FtpStatusCode statusCode, out bool isOk)
        {
            List<string> list = new List<string>();
            //尝试10次
            int i = 0;
            while (true)
            {
                if (response.StatusCode == statusCode)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string str = reader.ReadLine();
                        while (!string.IsNullOrEmpty(str))
                        {
                            list.Add(str);
                            str = reader.ReadLine();
                        }
                    }
                    isOk = true;
                    break;
                }
                i++;
                if (i > 10)
                {
                    isOk = false;
                    break;
                }
            }
            response.Close();
            return list.ToArray();
        }
        /// <summary>
        /// 按字节读取，并保存到文件
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="response"></param>
        /// <param name="StatusCode"></param>
        /// <param name="isOK"></param>
        /// <param name="fileSize"></param>
        public void ReadByByte(string FilePath, FtpWebResponse response, FtpStatusCode StatusCode, FtpStatusCode StatusCode2, out bool isOK, long fileSize)
        {
            isOK = false;
            int i = 0;
            long Current = 0;
            // The existing local file is deleted first, so a failed attempt never leaves the old
            // copy in place.
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
            while (true)
            {
                if (response.StatusCode == StatusCode || response.StatusCode == StatusCode2)
                {
                    long Len = response.ContentLength;
                    int intLen = 2048;
                    int count;
                    byte[] buffer = new byte[intLen];
                    using (FileStream stream = new FileStream(FilePath, FileMode.Create))
                    {
                        using (System.IO.Stream ftpStream = response.GetResponseStream())
                        {

                            count = ftpStream.Read(buffer, 0, intLen);

                            Current += count;
                            // Progress is reported as the running byte total minus one. A
                            // 5000-byte file read in 2048-byte blocks reports 2047, 4095, 4999 and
                            // 4999 again on the final empty read, then 5000 of 5000 below.
                            DownLoadStep(FilePath, Current - 1, fileSize);
                            while (count > 0)
                            {
                                stream.Write(buffer, 0, count);
                                count = ftpStream.Read(buffer, 0, intLen);
                                Current += count;
                                DownLoadStep(FilePath, Current - 1, fileSize);
                            }
                            ftpStream.Close();
                        }
                    }
                    // The final report always gives the full size, even when fewer bytes arrived,
                    // because it passes fileSize rather than the count.
                    DownLoadStep(FilePath, fileSize, fileSize);
                    isOK = true;
                    break;
                }
                i++;
                if (i > 10)
                {
                    DownLoadStep(FilePath, -1, -1);
                    isOK = false;
                    break;
                }

                // Unlike ReadByLine, this loop waits 200 ms between status checks, for at most 11
                // checks.
                Thread.Sleep(200);
            }
            response.Close();

        }
        #endregion
        #endregion
    }
}
