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

        /// <summary>Three records and a short one, which goes filled with FF.</summary>
        static byte[] Firmware(int seed)
        {
            byte[] firmware = new byte[3 * 128 + 50];
            new Random(seed).NextBytes(firmware);
            return firmware;
        }

        static string Records(byte[] firmware)
        {
            return BitConverter.ToString(firmware).Replace("-", "") + new string('F', 2 * 78);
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
            byte[] firmware = Firmware(3);
            string file = server.Add("update.bin", firmware);
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", Found, 30);
                run.Click("btnFirwareUpdate");
                run.ChooseFile(file);
                Flashed(run);
                run.WaitText("lblInfo", Found, 30);
            });
            Assert.AreEqual(Records(firmware), module.Kept("firmware", 5));
        }

        /// <summary>Updates from the file and waits for the error shown and the buttons given back.</summary>
        public static void GivesTheButtonsBack(ProgramRun run, string file, string info)
        {
            run.Click("btnFirwareUpdate");
            run.ChooseFile(file);
            run.WaitText("lblInfo", info, 20);
            run.WaitFor(() => run.Get<Button>("btnFirwareUpdate").Enabled && run.Get<Button>("btnReDetect").Enabled ? "" : null, 10, "the buttons");
        }

        /// <summary>A file held by another program, and one larger than the module's flash.</summary>
        public static void FailedUpdatesGiveTheButtonsBack(ProgramRun run, UpdateServer server, string extension, byte[] tooLarge)
        {
            string file = server.Add("update" + extension, new byte[128]);
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                GivesTheButtonsBack(run, file, "Sharing violation");
            GivesTheButtonsBack(run, server.Add("large" + extension, tooLarge), "Boot Load error");
        }

        [Test]
        public void FailedFirmwareUpdatesGiveTheButtonsBack()
        {
            server.Start();
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", Found, 30);
                // the stand-in's flash holds 4 KB
                FailedUpdatesGiveTheButtonsBack(run, server, ".bin", new byte[0x1000 + 128]);
            });
        }

        static byte[] Ebin(byte[] firmware)
        {
            StringBuilder ebin = new StringBuilder();
            for (int i = 0; i < firmware.Length; i += 100)
            {
                string hex = BitConverter.ToString(firmware, i, Math.Min(100, firmware.Length - i)).Replace("-", "");
                ebin.AppendLine(ProgramRun.Encrypt(hex));
            }
            return Encoding.ASCII.GetBytes(ebin.ToString());
        }

        [Test]
        public void NewerFirmwareIsDownloadedDecryptedAndFlashed()
        {
            byte[] firmware = Firmware(3);
            // 1.10.0 is the newest: its numbers count, not its text
            server.Add("CASECRS/CASECRS_1.9.0.ebin", Ebin(Firmware(4)));
            server.Add("CASECRS/CASECRS_1.10.0.ebin", Ebin(firmware));
            server.Start();
            ProgramRun.Run(run =>
            {
                StringAssert.StartsWith("A new  firmare  version", run.Answer(DialogResult.Yes, 30));
                Flashed(run);
                // the module still tells 1.2.3: No leaves it as it is
                StringAssert.StartsWith("A new  firmare  version", run.Answer(DialogResult.No, 30));
            });
            Assert.AreEqual(Records(firmware), module.Kept("firmware", 5));
            Assert.IsEmpty(Directory.GetFiles(Path.Combine(ProgramRun.Bin, "Firmare"), "CASECRS*"));
        }
    }
}
