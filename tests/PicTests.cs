using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using NUnit.Framework;

namespace PCSetup.Tests
{
    [TestFixture]
    public class PicTests : ModuleFixture
    {
        const string Status = "Get No Sale Status  Complete";

        public PicTests() : base("pic")
        {
        }

        static Color NoSale(ProgramRun run)
        {
            return (Color)run.Form.Invoke((Func<object>)(() => run.Get<Button>("btnNoSaleStatus").BackColor));
        }

        [Test]
        public void NoSaleIsShownAndCleared()
        {
            server.Start();
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", Status, 60);
                Assert.AreEqual("Module:PROPLME", run.Get<Label>("lblVersion").Text);
                Assert.AreEqual("PROPLME  1", run.Form.Invoke((Func<object>)(() => run.Form.Text)));
                Assert.IsTrue((bool)run.Form.Invoke((Func<object>)(() => run.Get<Button>("btnNoSaleStatus").Visible)));
                Assert.AreEqual(Color.Yellow, NoSale(run));
                run.Click("btnNoSaleStatus");
                run.WaitText("lblInfo", "Clear No Sale Status  Complete", 20);
                Assert.AreEqual(Color.Blue, NoSale(run));
                Assert.AreEqual("clear", module.Kept("nosale", 1));
                // five seconds later the module is detected again
                run.WaitText("lblInfo", "Get No Sale Status ...", 60);
                run.WaitText("lblInfo", Status, 20);
                Assert.AreEqual(Color.White, NoSale(run));
            });
        }

        static readonly byte[] Code = Code128();

        static byte[] Code128()
        {
            byte[] code = new byte[128];
            new Random(5).NextBytes(code);
            return code;
        }

        /// <summary>Intel HEX of Code from word 20h (byte address 40h).</summary>
        static string IntelHex()
        {
            StringBuilder hex = new StringBuilder();
            for (int i = 0; i < Code.Length; i += 16)
            {
                byte[] record = new byte[20];
                record[0] = 16;
                record[1] = (byte)((0x40 + i) >> 8);
                record[2] = (byte)(0x40 + i);
                Array.Copy(Code, i, record, 4, 16);
                int sum = 0;
                foreach (byte b in record) sum += b;
                hex.Append(":" + BitConverter.ToString(record).Replace("-", "") + (-sum & 0xFF).ToString("X2") + "\r\n");
            }
            return hex + ":00000001FF\r\n";
        }

        static void Flashed(ProgramRun run)
        {
            Assert.AreEqual("Firmware Updating Complete", run.Answer(DialogResult.OK, 60));
            run.WaitText("lblInfo", "Get No Sale Status ...", 60);
            run.WaitText("lblInfo", Status, 20);
        }

        [Test]
        public void FirmwareUpdateWritesTheDecryptedHexAndChecksItsCrc()
        {
            server.Start();
            string plain = server.Add("plain.enc", Encoding.ASCII.GetBytes(IntelHex()));
            string file = server.Add("update.enc", Encoding.ASCII.GetBytes(ProgramRun.Encrypt(IntelHex())));
            ProgramRun.Run(run =>
            {
                run.WaitText("lblInfo", Status, 60);
                // a file that is not AES text: the error path gives the buttons back
                CustomerTests.GivesTheButtonsBack(run, plain, "Base-64");
                run.Click("btnFirwareUpdate");
                run.ChooseFile(file);
                Flashed(run);
            });
            Assert.AreEqual(BitConverter.ToString(Code).Replace("-", ""), module.Kept("firmware", 5));
        }

        [Test]
        public void NewerFirmwareIsDownloadedAndFlashed()
        {
            // a chip of version 1.10, later than 1.6, takes its code scrambled
            module.Dispose();
            module = new ModuleStub("pic PROPLME 1_0_1_100 set 1.10");
            server.Add("PROPLME/PROPLME_1_0_1_101.enc", Encoding.ASCII.GetBytes(ProgramRun.Encrypt(IntelHex())));
            server.Start();
            ProgramRun.Run(run =>
            {
                StringAssert.StartsWith("A new  firmare  version", run.Answer(DialogResult.Yes, 60));
                Assert.AreEqual("Firmware Updating Complete", run.Answer(DialogResult.OK, 60));
                // the module still tells 100: No leaves it as it is
                StringAssert.StartsWith("A new  firmare  version", run.Answer(DialogResult.No, 60));
            });
            Assert.AreEqual(BitConverter.ToString(Code).Replace("-", ""), module.Kept("firmware", 5));
        }
    }
}
