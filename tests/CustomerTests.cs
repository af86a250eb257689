using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using NUnit.Framework;

namespace PCSetup.Tests
{
    [TestFixture]
    public class CustomerTests : ModuleFixture
    {
        public const string Found = "Find the Module Please select the Module function or[Firmware Update]";
        const string Zeros = "B2-01=00 B2-02=00 B2-03=00 B3-01=00 B3-02=00";

        public CustomerTests() : base("customer")
        {
        }

        static void Detected(ProgramRun run)
        {
            run.WaitText("lblInfo", Found, 30);
            Assert.AreEqual("Module:CASECRS", run.Get<Label>("lblVersion").Text);
            Assert.AreEqual("Firmare Version:1.2.3", run.Get<Label>("lblFirwareVersion").Text);
            Assert.AreEqual("CASECRS", run.Form.Invoke((Func<object>)(() => run.Form.Text)));
        }

        [Test]
        public void DetectsTheModuleAndReadsItsSetup()
        {
            server.Start();
            ProgramRun.Run(run =>
            {
                Detected(run);
                TabControl tabs = run.Get<TabControl>("tabPcsetup");
                Assert.AreEqual("Bank-2 Bank-3", run.Form.Invoke((Func<object>)(() => tabs.TabPages[0].Text + " " + tabs.TabPages[1].Text)));
                // the module's 21 bytes are all 0: the options tagged 00, not the defaults
                Assert.AreEqual(Zeros, run.Checked());
            });
        }

        [Test]
        public void AcceptWritesTheFeatureBytesAndReDetectReadsThemBack()
        {
            server.Start();
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", Found, 30);
                run.Check("B2", "01", "01");
                run.Check("B2", "02", "02");
                run.Check("B2", "03", "01");
                run.Check("B3", "01", "01");
                run.Click("btnAccept");
                Assert.AreEqual("Module feature set Ok", run.Answer(DialogResult.OK, 20));
                // F01 holds the two B2 items' bits, then F02, F03, F04 one item each
                Assert.AreEqual("03010100" + new string('0', 34), module.Kept("features", 5));
                run.Click("btnReDetect");
                run.WaitText("lblInfo", "The Module is resetting...", 10);
                run.WaitText("lblInfo", Found, 30);
                Assert.AreEqual("B2-01=01 B2-02=02 B2-03=01 B3-01=01 B3-02=00", run.Checked());
            });
        }

        [Test]
        public void ResetToDefaultChecksTheHighestTags()
        {
            server.Start();
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", Found, 30);
                Assert.AreEqual(Zeros, run.Checked());
                run.Click("btnResetToDefault");
                run.WaitFor(() => run.Checked() == Zeros ? null : "", 5, "the defaults");
                Assert.AreEqual("B2-01=01 B2-02=04 B2-03=02 B3-01=01 B3-02=02", run.Checked());
            });
        }

        static byte[] Firmware()
        {
            byte[] firmware = new byte[3 * 128];
            new Random(3).NextBytes(firmware);
            return firmware;
        }

        /// <summary>From "Firmware Updating Complete" until the module is found again.</summary>
        static void Flashed(ProgramRun run)
        {
            Assert.AreEqual("Firmware Updating Complete", run.Answer(DialogResult.OK, 30));
            run.WaitText("lblInfo", "The Module is resetting...", 10);
        }

        [Test]
        public void FirmwareUpdateSendsTheChosenFile()
        {
            server.Start();
            byte[] firmware = Firmware();
            string file = server.Add("update.bin", firmware);
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", Found, 30);
                run.Click("btnFirwareUpdate");
                run.ChooseFile(file);
                Flashed(run);
                run.WaitText("lblInfo", Found, 30);
            });
            Assert.AreEqual(BitConverter.ToString(firmware).Replace("-", ""), module.Kept("firmware", 5));
        }

        [Test]
        public void NewerFirmwareIsDownloadedDecryptedAndFlashed()
        {
            byte[] firmware = Firmware();
            StringBuilder ebin = new StringBuilder();
            for (int i = 0; i < firmware.Length; i += 100)
            {
                string hex = BitConverter.ToString(firmware, i, Math.Min(100, firmware.Length - i)).Replace("-", "");
                ebin.AppendLine(ProgramRun.Encrypt(hex));
            }
            server.Add("CASECRS/CASECRS_1.2.4.ebin", Encoding.ASCII.GetBytes(ebin.ToString()));
            server.Start();
            ProgramRun.Run(run =>
            {
                StringAssert.StartsWith("A new  firmare  version", run.Answer(DialogResult.Yes, 30));
                Flashed(run);
                // the module still tells 1.2.3: No leaves it as it is
                StringAssert.StartsWith("A new  firmare  version", run.Answer(DialogResult.No, 30));
            });
            Assert.AreEqual(BitConverter.ToString(firmware).Replace("-", ""), module.Kept("firmware", 5));
            Assert.IsEmpty(Directory.GetFiles(Path.Combine(ProgramRun.Bin, "Firmare"), "CASECRS*"));
        }
    }
}
