using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NUnit.Framework;

namespace PCSetup.Tests
{
    [TestFixture]
    public class StartTests
    {
        public const string NoModule = "Check the VEPROG hardware connection and driver...";
        UpdateServer server;

        [SetUp]
        public void FillServer()
        {
            server = new UpdateServer();
        }

        [TearDown]
        public void StopServer()
        {
            server.Dispose();
            File.Delete(Path.Combine(ProgramRun.Bin, "PCSetup.zip"));
        }

        [Test]
        public void StartWithServerChecksAppAndScansPorts()
        {
            server.Add("APPLICATION/PCSetup1.0.0.1.zip", new byte[100]);
            server.Start();
            ProgramRun.Run(run =>
            {
                Assert.AreEqual(new Size(942, 81), run.Get<PictureBox>("pictureBox1").Image.Size);
                Assert.IsNotNull(run.Form.Icon);
                Assert.AreEqual("AP Version: 1.0.0.1", run.Get<Label>("lblAppVersion").Text);
                // a warning would hold the scan back until it is answered
                run.WaitText("lblInfo", NoModule, 30);
            });
            Assert.IsFalse(File.Exists(Path.Combine(ProgramRun.Bin, "PCSetup1.0.0.1.zip")));
        }

        [Test]
        public void StartWithoutServerWarnsThenScansPorts()
        {
            ProgramRun.Run(run =>
            {
                Assert.AreEqual("Computer is not connected to the network may not be up to date", run.Answer(DialogResult.OK, 10));
                run.WaitText("lblInfo", NoModule, 30);
            });
        }

        static void DownLoadStep(string path, long current, long length)
        {
        }

        [Test]
        public void AppVersionsCompareByTheirNumbers()
        {
            // the label's version once it has grown a digit: 1.0.0.10 is newer, though it sorts first as text
            server.Add("APPLICATION/PCSetup1.0.0.10.zip", new byte[100]);
            server.Start();
            System.Type type = typeof(frmPcSetup).Assembly.GetType("PCSetup.FtpHelp");
            object ftp = System.Activator.CreateInstance(type);
            type.GetField("ftpServerIP").SetValue(ftp, "127.0.0.1");
            EventInfo step = type.GetEvent("DownLoadStep");
            step.AddEventHandler(ftp, System.Delegate.CreateDelegate(step.EventHandlerType, typeof(StartTests).GetMethod("DownLoadStep", BindingFlags.NonPublic | BindingFlags.Static)));
            Assert.IsTrue((bool)type.GetMethod("CheckApp").Invoke(ftp, new object[] { server.Root + "/", "1.0.0.9" }));
            Assert.IsTrue(File.Exists(Path.Combine(server.Root, "PCSetup1.0.0.10.zip")));
        }

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int open(string path, int flags, int mode);

        [Test]
        public void NewerAppIsDownloadedAndHandedToTheUpdater()
        {
            // smaller than one read of the download, which once made it complete twice
            byte[] zip = new byte[1000];
            new System.Random(2).NextBytes(zip);
            server.Add("APPLICATION/PCSetup1.0.0.2.zip", zip);
            server.Start();
            // the updater writes to the process's standard output: catch it in a file
            string log = Path.Combine(server.Root, "updater.log");
            int saved = dup(1), file = open(log, 577, 420);
            dup2(file, 1);
            close(file);
            try
            {
                ProgramRun.Run(run =>
                {
                    run.WaitText("lblInfo", "Dowload the new app complete from ftp server...", 30);
                    run.WaitFor(() => File.ReadAllText(log).Contains("PCSetup.zip, 1000 bytes") ? log : null, 10, "the updater");
                });
            }
            finally
            {
                dup2(saved, 1);
                close(saved);
            }
            CollectionAssert.AreEqual(zip, File.ReadAllBytes(Path.Combine(ProgramRun.Bin, "PCSetup.zip")));
            Assert.IsFalse(File.Exists(Path.Combine(ProgramRun.Bin, "PCSetup1.0.0.2.zip")));
        }
    }
}
