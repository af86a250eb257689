using NUnit.Framework;

namespace PCSetup.Tests
{
    [TestFixture]
    public class CrcTests
    {
        [Test]
        public void BootloaderRepliesCarryTheCrcOfTheirCommandByte()
        {
            // what PIC waits for after an erase (03) and a write (04, escaped as 05 04)
            Assert.AreEqual("63 30", CRC.GetByteHexString(CRC.GetCrc16(new byte[] { 0x03 })));
            Assert.AreEqual("84 40", CRC.GetByteHexString(CRC.GetCrc16(new byte[] { 0x04 })));
            // CRC-16, polynomial 0x1021, initial 0: 0x31C3 over "123456789", low byte first
            CollectionAssert.AreEqual(new byte[] { 0xC3, 0x31 }, CRC.GetCrc16(System.Text.Encoding.ASCII.GetBytes("123456789")));
        }

        [Test]
        public void HexStringsRoundTrip()
        {
            CollectionAssert.AreEqual(new byte[] { 0x0F }, CRC.GetbyteArryFromHexString("0F"));
            byte[] packet = CRC.GetbyteArryFromHexString("04 20 00 00 00 01 FF 3F ");
            Assert.AreEqual(8, packet.Length);
            Assert.AreEqual("04 20 00 00 00 01 FF 3F", CRC.GetByteHexString(packet));
        }
    }
}
