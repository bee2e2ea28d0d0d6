/*
 * Tests tag reads, read filters, tag memory access, locking, killing and the reader's error log
 * through RFIDReader against a ReaderSimulator. Filters and masked operations pick a tag by a bit
 * range in a memory bank. Here that is the second tag's last EPC word, set by the constants. Later
 * operations in a test depend on the simulator keeping what earlier ones wrote, such as new EPC
 * words, passwords, locks and a killed tag.
 */
using ReaderSim;
using RFID.Reader;
using Xunit;

namespace RFID.Tests
{
    /// <summary>
    /// Tag reads, tag memory, lock and kill, and the error log, through RFIDReader against the stand-in reader.
    /// </summary>
    public class TagJobTests
    {
        // The second tag's last EPC word: bits 112 to 127 of its EPC bank
        private const byte EpcBank = 1;
        private const ushort LastEpcWordBit = 112;
        /// <summary>
        /// This 16-bit mask matches the last EPC word, 0x0002, that ReadTagData returns for the
        /// second tag below.
        /// </summary>
        private static readonly byte[] SecondTagMask = { 0x00, 0x02 };

        [Fact]
        public void ReadsASingleTag()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator(TestReaders.FirstEpc + "@1", TestReaders.SecondEpc + "@2"))
            using (ReaderSimulator empty = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                RFIDReader emptyReader = new RFIDReader(TestReaders.Loopback, (ushort)empty.Port);
                string epc = "";
                double rssi = 0;
                byte antenna = 0;

                Assert.Equal(RFIDStatus.OK, reader.ReadTag(ref epc, ref rssi, ref antenna));
                Assert.Equal((TestReaders.Reported(TestReaders.FirstEpc), -52.0, 1), (epc, rssi, antenna));
                // A simulator with no tags gives FAILED and sets the EPC string to "No Data".
                Assert.Equal(RFIDStatus.FAILED, emptyReader.ReadTag(ref epc, ref rssi, ref antenna));
                Assert.Equal("No Data", epc);
                reader.Shutdown();
                emptyReader.Shutdown();
            }
        }

        [Fact]
        public void FiltersTheTagsThatReadsReport()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator(TestReaders.FirstEpc + "@0", TestReaders.SecondEpc + "@1"))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                string epc = "";
                double rssi = 0;
                byte antenna = 0;

                // With the filter set, only the second tag is reported, even though the first tag
                // is reported when no filter is set.
                Assert.Equal(RFIDStatus.OK, reader.SetInventoryFilter(EpcBank, LastEpcWordBit, 16, SecondTagMask, false));
                reader.ReadTag(ref epc, ref rssi, ref antenna);
                Assert.Equal((TestReaders.Reported(TestReaders.SecondEpc), 1), (epc, antenna));
                // Once the filter is cleared, ReadTag reports the first tag again.
                Assert.Equal(RFIDStatus.OK, reader.ClearInventoryFilter(false));
                reader.ReadTag(ref epc, ref rssi, ref antenna);
                Assert.Equal((TestReaders.Reported(TestReaders.FirstEpc), 0), (epc, antenna));
                reader.Shutdown();
            }
        }

        [Fact]
        public void ReadsAndWritesTagMemory()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator(TestReaders.FirstEpc, TestReaders.SecondEpc))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                ushort[] data = new ushort[6];
                byte errorCode;
                string epc = "";
                double rssi = 0;
                byte antenna = 0;

                // Reading six words from word 2 of the EPC bank returns the second tag's whole
                // EPC. Its last word is 0x0002, the word the mask matches.
                Assert.Equal(RFIDStatus.OK, reader.ReadTagData(0, EpcBank, LastEpcWordBit, 16, SecondTagMask,
                    EpcBank, 2, 6, ref data, out errorCode));
                Assert.Equal(new ushort[] { 0x3008, 0x33B2, 0xDDD9, 0x0140, 0x0000, 0x0002 }, data);

                // The same mask picks the second tag. Bank 3, word 0, two words are written and
                // then read back below.
                Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0, EpcBank, LastEpcWordBit, 16, SecondTagMask,
                    3, 0, 2, new ushort[] { 0xCAFE, 0xBEEF }, out errorCode));
                Assert.Equal(RFIDStatus.OK, reader.ReadTagData(0, EpcBank, LastEpcWordBit, 16, SecondTagMask,
                    3, 0, 2, ref data, out errorCode));
                Assert.Equal(new ushort[] { 0xCAFE, 0xBEEF }, data[..2]);

                // Without a mask the first tag is written; its new EPC is what reads report
                Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0, 0, 0, 0, null, EpcBank, 7, 1, new ushort[] { 0x0009 },
                    out errorCode));
                reader.ReadTag(ref epc, ref rssi, ref antenna);
                Assert.Equal("30-08-33-B2-DD-D9-01-40-00-00-00-09", epc);
                reader.Shutdown();
            }
        }

        [Fact]
        public void LocksAndKillsATag()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator(TestReaders.FirstEpc, TestReaders.SecondEpc))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                ushort[] newEpcWord = { 0x0009 };
                byte errorCode;
                string epc = "";
                double rssi = 0;
                byte antenna = 0;

                // Kill password 0BADCAFE and access password 12345678 in the reserved bank of the first tag
                Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0, 0, 0, 0, null, 0, 0, 4,
                    new ushort[] { 0x0BAD, 0xCAFE, 0x1234, 0x5678 }, out errorCode));
                // After this lock, bank 0 of the first tag can only be written by passing the
                // access password 0x12345678.
                Assert.Equal(RFIDStatus.OK, reader.LockTagData(0x12345678, 0, 0, 0, null, 0, 0, RFIDLockState.Lock, 0,
                    out errorCode));
                // The same write, without 0x12345678, is refused, and the reply carries tag error
                // code 0x04.
                Assert.Equal(RFIDStatus.FAILED, reader.WriteTagData(0, 0, 0, 0, null, EpcBank, 7, 1, newEpcWord, out errorCode));
                Assert.Equal(0x04, errorCode);
                Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0x12345678, 0, 0, 0, null, EpcBank, 7, 1, newEpcWord,
                    out errorCode));
                // Lock and Unlock set together are refused.
                Assert.Equal(RFIDStatus.FAILED, reader.LockTagData(0x12345678, 0, 0, 0, null, 0, 0,
                    RFIDLockState.Lock | RFIDLockState.Unlock, 0, out errorCode));

                Assert.Equal(RFIDStatus.OK, reader.KillTag(0x0BADCAFE, 0, 0, 0, null, out errorCode));
                reader.ReadTag(ref epc, ref rssi, ref antenna);
                // After the kill, ReadTag reports the second tag, so the killed first tag no
                // longer answers.
                Assert.Equal(TestReaders.Reported(TestReaders.SecondEpc), epc);
                reader.Shutdown();
            }
        }

        [Fact]
        public void KeepsAndClearsTheErrorLog()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator(TestReaders.FirstEpc))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                ushort[] data = new ushort[2];
                byte errorCode;
                uint count = 0;
                uint[] when = new uint[4];
                ushort[] code = new ushort[4];
                short[] commandId = new short[4], bank = new short[4];

                // Both calls fail, and each adds one entry to the reader's error log.
                Assert.Equal(RFIDStatus.FAILED, reader.KillTag(0, 0, 0, 0, null, out errorCode));
                Assert.Equal(RFIDStatus.FAILED, reader.ReadTagData(0, 0, 0, 0, null, 3, 100, 2, ref data, out errorCode));
                // Reading 2 words from word 100 of bank 3 fails with error code 0x03.
                Assert.Equal(0x03, errorCode);

                Assert.Equal(RFIDStatus.OK, reader.GetErrorList(ref count, ref when, ref code, ref commandId, ref bank));
                Assert.Equal(2u, count);
                // Entries are kept in the order the failures happened. The kill comes first with
                // command 0x8A on bank 0, then the read with 0x84 on bank 3.
                Assert.Equal(new ushort[] { 0x0F, 0x03 }, code[..2]);
                Assert.Equal(new short[] { 0x8A, 0x84 }, commandId[..2]);
                Assert.Equal(new short[] { 0, 3 }, bank[..2]);
                // Timestamps do not decrease from the first entry to the second.
                Assert.True(when[0] <= when[1]);

                // After ClearErrorList, the same query reports a count of 0.
                Assert.Equal(RFIDStatus.OK, reader.ClearErrorList());
                reader.GetErrorList(ref count, ref when, ref code, ref commandId, ref bank);
                Assert.Equal(0u, count);
                reader.Shutdown();
            }
        }
    }
}
