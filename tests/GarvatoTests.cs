using System;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;

namespace PCSetup.Tests
{
    [TestFixture]
    public class GarvatoTests : ModuleFixture
    {
        const string Zeros = "B2-01=0 B2-02=0 B3-01=0 B3-02=0";
        static readonly string Tables = Path.Combine(ProgramRun.Bin, "CA_table");
        /// <summary>The table the update-server stand-in offers for its PTM100 module.</summary>
        static readonly string StubTable = Path.Combine(ProgramRun.Bin, "../../stubs/ftp/PCSETUP/PTM100_1.txt");

        public GarvatoTests() : base("garvato")
        {
        }

        public override void StartStandIns()
        {
            DeleteTables();
            base.StartStandIns();
        }

        public override void StopStandIns()
        {
            base.StopStandIns();
            DeleteTables();
        }

        static void DeleteTables()
        {
            foreach (string table in Directory.GetFiles(Tables, "PTM100_*")) File.Delete(table);
        }

        void ServeTable()
        {
            server.Add("PCSETUP/PTM100_1.txt", File.ReadAllBytes(StubTable));
        }

        [Test]
        public void SetupTableIsDownloadedThenTheItemsAreRead()
        {
            ServeTable();
            server.Start();
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", CustomerTests.Found, 60);
                Assert.AreEqual("Module:PTM100", run.Get<Label>("lblVersion").Text);
                Assert.AreEqual("PTM100", run.Form.Invoke((Func<object>)(() => run.Form.Text)));
                TabControl tabs = run.Get<TabControl>("tabPcsetup");
                Assert.AreEqual("Bank-2 Bank-3", run.Form.Invoke((Func<object>)(() => tabs.TabPages[0].Text + " " + tabs.TabPages[1].Text)));
                Assert.AreEqual(Zeros, run.Checked());
            });
            Assert.IsTrue(File.Exists(Path.Combine(Tables, "PTM100_1.txt")));
        }

        [Test]
        public void FailedDownloadFallsBackToAnOlderTable()
        {
            server.Start();
            ProgramRun.Run(run =>
            {
                Assert.AreEqual("Sorry, the corresponding app configuration item could not be found", run.Answer(DialogResult.OK, 30));
            });
            File.Copy(StubTable, Path.Combine(Tables, "PTM100_0.txt"));
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", CustomerTests.Found, 60);
                Assert.AreEqual(Zeros, run.Checked());
            });
        }

        static void ReadAgain(ProgramRun run)
        {
            run.WaitText("lblInfo", "Start Read PC Setup...", 30);
            run.WaitText("lblInfo", CustomerTests.Found, 30);
        }

        [Test]
        public void AcceptWritesEachItemAndReDetectReadsThemBack()
        {
            ServeTable();
            server.Start();
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", CustomerTests.Found, 60);
                run.Check("B2", "02", "2");
                run.Check("B3", "01", "1");
                run.Click("btnAccept");
                run.WaitText("lblInfo", "Module feature set OK", 30);
                Assert.AreEqual("3*2=0", module.Kept("bank", 1));
                run.Click("btnReDetect");
                ReadAgain(run);
                Assert.AreEqual("B2-01=0 B2-02=2 B3-01=1 B3-02=0", run.Checked());
            });
        }

        [Test]
        public void ResetToDefaultChecksTheFirstOptions()
        {
            ServeTable();
            server.Start();
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", CustomerTests.Found, 60);
                run.Check("B2", "01", "1");
                run.Check("B3", "02", "1");
                run.WaitFor(() => run.Checked() == Zeros ? null : "", 5, "the checks");
                run.Click("btnResetToDefault");
                run.WaitFor(() => run.Checked() == Zeros ? "" : null, 5, "the defaults");
            });
        }

        const string Records = "0010" + "00112233445566778899AABBCCDDEEFF" + "0004" + "55111355" + "0008" + "0123456789ABCDEF";
        const string Flashed = "00112233445566778899AABBCCDDEEFF" + "55111355" + "0123456789ABCDEF";

        [Test]
        public void FirmwareUpdateSendsTheChosenRecords()
        {
            ServeTable();
            server.Start();
            string file = server.Add("update.enc", System.Text.Encoding.ASCII.GetBytes(Records));
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", CustomerTests.Found, 60);
                run.Click("btnFirwareUpdate");
                run.ChooseFile(file);
                Assert.AreEqual("Firmware Updating Complete", run.Answer(DialogResult.OK, 60));
                ReadAgain(run);
            });
            Assert.AreEqual(Flashed, module.Kept("firmware", 5));
        }

        [Test]
        public void FailedFirmwareUpdatesGiveTheButtonsBack()
        {
            ServeTable();
            server.Start();
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", CustomerTests.Found, 60);
                // one record a byte larger than the stand-in's 4 KB flash
                string tooLarge = "1001" + new string('0', 2 * 0x1001);
                CustomerTests.FailedUpdatesGiveTheButtonsBack(run, server, ".enc", System.Text.Encoding.ASCII.GetBytes(tooLarge));
            });
        }

        [Test]
        public void NewerFirmwareIsDownloadedAndFlashed()
        {
            server.Add("PTM100/PTM100_1_0_1_101.enc", System.Text.Encoding.ASCII.GetBytes(Records));
            server.Start();
            ProgramRun.Run(run =>
            {
                StringAssert.StartsWith("A new  firmare  version", run.Answer(DialogResult.Yes, 30));
                Assert.AreEqual("Firmware Updating Complete", run.Answer(DialogResult.OK, 60));
                // the module still tells 100: No leaves it as it is
                StringAssert.StartsWith("A new  firmare  version", run.Answer(DialogResult.No, 30));
            });
            Assert.AreEqual(Flashed, module.Kept("firmware", 5));
        }
    }
}
