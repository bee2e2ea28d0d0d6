/*
 * Drives continuous tag reads through RFIDReader against a ReaderSimulator, and checks the
 * RFIDReaderComm link on its own. Reports arrive either through a handler given at construction or
 * later, or by polling ReadNextTag. A report whose status is DONE marks the end of a stopped read.
 * After that end, ordinary commands work again. The link tests also check request and reply
 * pairing after a timeout, raw echoed bytes, buffer clearing, and a send on a connection the peer
 * has reset.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ReaderSim;
using RFID.Reader;
using RFID.ReaderComm;
using Xunit;

namespace RFID.Tests
{
    /// <summary>
    /// Continuous reads and the link itself, against the stand-in reader.
    /// </summary>
    public class LinkJobTests
    {
        /// <summary>
        /// Each entry is an EPC followed by "@" and the antenna the simulator reports it on, as the
        /// antenna assertions below show.
        /// </summary>
        private static readonly string[] BothTags = { TestReaders.FirstEpc + "@0", TestReaders.SecondEpc + "@1" };

        /// <summary>
        /// Run a continuous read until the handler has seen both tags, then stop it.
        /// </summary>
        private static void ReadBothTags(RFIDReader reader, ConcurrentQueue<TagReadInfo> seen,
            ManualResetEventSlim done)
        {
            Assert.Equal(RFIDStatus.OK, reader.StartContinuousRead());
            // The result of SpinUntil is not checked. If the tags never arrive within 5000 ms, the
            // Contains assertions below fail instead.
            SpinWait.SpinUntil(() => seen.Select(t => t.EPC).Distinct().Count() == 2, 5000);
            Assert.Equal(RFIDStatus.OK, reader.StopContinuousRead());
            // The handler sets done only when it sees the DONE report, so this waits for the
            // stopped read to finish.
            Assert.True(done.Wait(5000));
            // The receive timeout is reset once the read has ended, before callers send ordinary
            // commands such as GetReaderName.
            Assert.Equal(RFIDStatus.OK, reader.ResetReceiveTimeout());

            Assert.Contains(seen, t => (t.EPC == TestReaders.Reported(TestReaders.FirstEpc)) && (t.antennaNumber == 0));
            Assert.Contains(seen, t => (t.EPC == TestReaders.Reported(TestReaders.SecondEpc)) && (t.antennaNumber == 1));
            // The simulator gives every tag report the same RSSI of -52.0.
            Assert.All(seen, t => Assert.Equal(-52.0, t.RSSI));
        }

        [Fact]
        public void ReadsContinuouslyThroughTheHandler()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator(BothTags))
            {
                ConcurrentQueue<TagReadInfo> seen = new ConcurrentQueue<TagReadInfo>();
                ManualResetEventSlim done = new ManualResetEventSlim(false);
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port, tag =>
                {
                    // The DONE report only ends the read. It is kept out of the queue, so seen
                    // holds real tags only.
                    if (tag.status == RFIDStatus.DONE)
                        done.Set();
                    else
                        seen.Enqueue(tag);
                });
                string name;

                ReadBothTags(reader, seen, done);
                // A normal command right after the read shows the link has left continuous-read
                // mode.
                Assert.Equal(RFIDStatus.OK, reader.GetReaderName(out name));
                reader.Shutdown();
            }
        }

        [Fact]
        public void AHandlerSetLaterReceivesTheTags()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator(BothTags))
            {
                ConcurrentQueue<TagReadInfo> seen = new ConcurrentQueue<TagReadInfo>();
                ManualResetEventSlim done = new ManualResetEventSlim(false);
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);

                // The handler is set after construction, and this shows it gets the same reports
                // as one passed to the constructor.
                reader.SetTagReadCallback(tag =>
                {
                    if (tag.status == RFIDStatus.DONE)
                        done.Set();
                    else
                        seen.Enqueue(tag);
                });
                ReadBothTags(reader, seen, done);
                reader.Shutdown();
            }
        }

        [Fact]
        public void ReadsContinuouslyWithoutAHandler()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator(BothTags))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                TagReadInfo first = new TagReadInfo();
                string epc = "", name;
                double rssi = 0;
                byte antenna = 0;

                reader.StartContinuousRead();
                Assert.Equal(RFIDStatus.OK, reader.ReadNextTag(ref first));
                Assert.Equal(RFIDStatus.OK, reader.ReadNextTag(ref epc, ref rssi, ref antenna));
                Assert.Equal((TestReaders.Reported(TestReaders.FirstEpc), 0), (first.EPC, first.antennaNumber));
                Assert.Equal((TestReaders.Reported(TestReaders.SecondEpc), -52.0, 1), (epc, rssi, antenna));
                // While the continuous read runs, ClearedToSend stays false.
                Assert.False(reader.ClearedToSend());

                reader.StopContinuousRead();
                int reports = 0;
                // This drains any reports still queued until DONE arrives. The cap of 100 keeps a
                // missing DONE from hanging the test.
                while ((reader.ReadNextTag(ref first) != RFIDStatus.DONE) && (reports < 100))
                    reports++;
                Assert.True(reader.ClearedToSend());
                reader.ResetReceiveTimeout();
                Assert.Equal(RFIDStatus.OK, reader.GetReaderName(out name));

                // A reader that goes away ends the read with a failure, not with an empty tag
                simulator.Dispose();
                Assert.Equal(RFIDStatus.FAILED, reader.ReadNextTag(ref first));
                reader.Shutdown();
            }
        }

        [Fact]
        public void ShutdownClosesTheConnection()
        {
            // The 0xA1 reply with 32 data bytes answers the GetReaderName request sent below.
            using (ScriptedReader scripted = new ScriptedReader(ReaderSimulator.Frame(0xB9, 0xA1, new byte[32])))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, scripted.Port);
                string name;

                reader.GetReaderName(out name);
                Assert.True(reader.ClearedToSend());
                reader.Shutdown();
                // closed is signalled once the scripted reader sees the peer close, so Shutdown
                // must drop the TCP connection.
                Assert.True(scripted.closed.Wait(5000));
            }
        }

        [Fact]
        public void SendsAndReceivesThroughTheLink()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReaderComm comm = new RFIDReaderComm(TestReaders.Loopback, (ushort)simulator.Port);
                byte[] response = new byte[1000];

                Assert.Equal(3, comm.SendMessage(ref response, 1000, ReaderSubsystem.RFID_Controller, 0x00));
                Assert.Equal(new byte[] { 1, 2, 0 }, response[..3]);
                comm.SendMessageNoReply(ReaderSubsystem.RFID_Module, 0x02);
                // SendMessageNoReply only sends. DoReceive then takes the reply on its own,
                // matched to the given subsystem and command.
                Assert.Equal(3, comm.DoReceive(ref response, 1000, ReaderSubsystem.RFID_Module, 0x02));
                Assert.Equal(new byte[] { 3, 1, 2 }, response[..3]);

                // A receive that timed out leaves nothing behind to take the next reply
                comm.ReceiveTimeout = 500;
                Assert.Throws<TimeoutException>(() => comm.DoReceive(ref response, 1000, ReaderSubsystem.RFID_Module, 0x02));
                comm.ReceiveTimeout = 2000;
                comm.SendMessageNoReply(ReaderSubsystem.RFID_Module, 0x00);
                Assert.Equal(3, comm.DoReceive(ref response, 1000, ReaderSubsystem.RFID_Module, 0x00));
                Assert.Equal(new byte[] { 1, 0, 3 }, response[..3]);

                // Raw bytes come back as they were sent; what is left is cleared,
                // and the next request gets its own reply
                comm.SendMessageNoReply(ReaderSubsystem.SendRawData, 0, new byte[] { 0x41, 0x42, 0x43 }, 3);
                // DoReceiveByte takes a single byte, so 0x42 and 0x43 stay buffered until
                // ClearBufferedInput drops them.
                Assert.Equal(1, comm.DoReceiveByte(ref response, 1000));
                Assert.Equal(0x41, response[0]);
                comm.ClearStreamTimeout = 1000;
                comm.ClearBufferedInput();
                // If the leftover echo bytes were still buffered, this reply would not parse as
                // {2, 4, 1}.
                Assert.Equal(3, comm.SendMessage(ref response, 1000, ReaderSubsystem.RFID_Controller, 0x02));
                Assert.Equal(new byte[] { 2, 4, 1 }, response[..3]);
                comm.Dispose();
            }

            // A send on a connection that the reader has reset fails
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (RFIDReaderComm comm = new RFIDReaderComm(TestReaders.Loopback, (ushort)((IPEndPoint)listener.LocalEndpoint).Port))
            {
                // This first send goes through because the connection finished in the listener's
                // backlog before any accept.
                comm.SendMessageNoReply(ReaderSubsystem.RFID_Module, 0x8C);
                using (Socket accepted = listener.AcceptSocket())
                {
                    // A linger time of zero makes the close below abortive, so the peer sends a
                    // reset instead of a normal shutdown.
                    accepted.LingerState = new LingerOption(true, 0);
                }
                listener.Stop();
                // Assert.Throws matches the exact type, so the failing send must raise a plain
                // Exception and not a subclass.
                Assert.Throws<Exception>(() => comm.SendMessageNoReply(ReaderSubsystem.RFID_Module, 0x8C));
            }
        }
    }
}
