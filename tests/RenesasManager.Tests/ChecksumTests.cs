/*
 * Checks how a programmer's checksum reply is parsed into a RenesasChecksum, and how S-record data
 * bytes are summed, both plainly and as a 16-bit two's complement, against a device checksum
 * value. The tests build both the reply text and the S-record file, so every expected number can
 * be traced by hand.
 */
using RenesasManager.Models;
using RenesasManager.Services;

namespace RenesasManager.Tests
{
    public class ChecksumTests
    {
        /// <summary>
        /// Each area line ends in that area's checksum, and the total is their sum: 1A2B + 00FF =
        /// 00001B2A; the reply has no user boot line.
        /// </summary>
        const string FcksReply = "Code Flash 1: 00000000-0003FFFF = 1A2B\r\nData Flash 1: 000F1000-000F1FFF = 00FF\r\nChecksum Total : 00001B2A\r\n";

        [Fact]
        public void FcksReplyGivesAreasAndTotal()
        {
            RenesasChecksum checksum = new();
            RenesasChecksum.GetCodeFlashInfo(FcksReply, checksum);
            RenesasChecksum.GetDataFlashInfo(FcksReply, checksum);
            RenesasChecksum.GetTotalChecksum(FcksReply, checksum);

            Assert.Equal((0, 0x3FFFF, 0x1A2B), (checksum.CodeFlashChecksum.MemoryArea.StartAddress, checksum.CodeFlashChecksum.MemoryArea.EndAddress, checksum.CodeFlashChecksum.Checksum));
            Assert.Equal((0xF1000, 0xF1FFF, 0xFF), (checksum.DataFlashChecksum.MemoryArea.StartAddress, checksum.DataFlashChecksum.MemoryArea.EndAddress, checksum.DataFlashChecksum.Checksum));
            Assert.Equal(0x1B2A, checksum.TotalChecksum);
            // The reply has no user boot line, so that lookup has to throw rather than return
            // empty values.
            Assert.Throws<InvalidOperationException>(() => RenesasChecksum.GetUserBootInfo(FcksReply, checksum));
        }

        [Fact]
        public void FileChecksumSumsSRecordDataPlainAndAsTwosComplement()
        {
            // Data bytes 01 02 03 FF (S1) and 10 20 (S2): 0x135; negated in 16 bits: 0xFECB.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, ["S0030000FC", "S1070000010203FFF3", "S2060F10001020B2", "S9030000FC"]);

            Assert.Equal(0x135u, RenesasService.GetFileChecksum(file, false));
            Assert.Equal(0xFECBu, RenesasService.GetFileChecksum(file, true));

            // RL78: the device's 16-bit negation matches the file's, top bit set or not.
            RenesasChecksumValue device = new();
            device.SetChecksumValue(0x135);
            Assert.True(device.CompareTo(RenesasService.GetFileChecksum(file, true)));
            Assert.Equal(0xFECB, device.GetChecksum(true));
            device.SetChecksumValue(1);
            Assert.Equal(0xFFFF, device.GetChecksum(true));
            File.Delete(file);
        }
    }
}
