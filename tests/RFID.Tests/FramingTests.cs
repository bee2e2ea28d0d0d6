/*
 * Checks the byte frames RFIDReaderComm builds for requests and how it unpacks or refuses replies.
 * ScriptedReader stands on a local port, hands back the given replies in order and keeps each
 * request in its requests list. ReaderSimulator.Frame builds well-formed frames from a header
 * byte, an id byte and data. The theory damages one reply at a time and expects the matching
 * exception type from SendMessage.
 */
using System;
using ReaderSim;
using RFID.ReaderComm;
using Xunit;

namespace RFID.Tests
{
    /// <summary>
    /// The frames that RFIDReaderComm sends, and how it takes each reply apart.
    /// </summary>
    public class FramingTests
    {
        [Fact]
        public void FramesEachRequestAndHandsBackTheReplyData()
        {
            // The two scripted replies answer the two SendMessage calls in order: the 0xA5 one
            // answers the RFID_Module request, and the 0xB9 one answers the RFID_Controller
            // request.
            using (ScriptedReader reader = new ScriptedReader(ReaderSimulator.Frame(0xA5, 0x11, 0x01),
                ReaderSimulator.Frame(0xB9, 0xA1, 0x41, 0x42)))
            using (RFIDReaderComm comm = new RFIDReaderComm(TestReaders.Loopback, reader.Port))
            {
                byte[] response = new byte[1000];

                // The return value counts only the data bytes after the response id. Here the
                // reply carries one data byte, so the call returns 1.
                int length = comm.SendMessage(ref response, 1000, ReaderSubsystem.RFID_Module, 0x10,
                    new byte[] { 0x00, 0x01, 0x07, 0xD0, 0x07, 0xD0 }, 6);
                Assert.Equal(1, length);
                Assert.Equal(0x01, response[0]);

                length = comm.SendMessage(ref response, 1000, ReaderSubsystem.RFID_Controller, 0xA0);
                Assert.Equal(2, length);
                Assert.Equal(new byte[] { 0x41, 0x42 }, response[..2]);

                // Six data bytes give 2 header + 2 length + 1 command + 6 data + 1 checksum + 2
                // trailer = 14, which is 0x0E. The checksum is the XOR of the length, command and
                // data bytes: 0x00^0x0E^0x10^0x00^0x01^0x07^0xD0^0x07^0xD0 = 0x1F. The second
                // frame gives 0x00^0x08^0xA0 = 0xA8.
                Assert.Equal(new byte[] { 0xA5, 0x5A, 0x00, 0x0E, 0x10, 0x00, 0x01, 0x07, 0xD0, 0x07, 0xD0, 0x1F, 0x0D, 0x0A },
                    reader.requests[0]);
                Assert.Equal(new byte[] { 0xB9, 0x9B, 0x00, 0x08, 0xA0, 0xA8, 0x0D, 0x0A }, reader.requests[1]);
            }
        }

        [Theory]
        [InlineData("checksum", typeof(ReaderCommException))]
        [InlineData("header", typeof(ReaderCommException))]
        [InlineData("trailer", typeof(ReaderCommException))]
        [InlineData("response id", typeof(ReaderCommException))]
        [InlineData("unknown command", typeof(BadCommandException))]
        [InlineData("error reply", typeof(ReaderReceivedErrorResponse))]
        [InlineData("no reply", typeof(TimeoutException))]
        public void RefusesAFaultyReply(string fault, Type expected)
        {
            // With three data bytes the reply is 11 bytes long, so index 8 is the checksum and
            // index 10 is the last trailer byte.
            byte[] reply = ReaderSimulator.Frame(0xB9, 0x01, 1, 2, 0);
            switch (fault)
            {
                case "checksum":
                    reply[8] ^= 0xFF;
                    break;
                case "header":
                    reply = ReaderSimulator.Frame(0xA5, 0x01, 1, 2, 0);
                    break;
                case "trailer":
                    reply[10] = 0x0B;
                    break;
                case "response id":
                    reply = ReaderSimulator.Frame(0xB9, 0x03, 1, 2, 0);
                    break;
                case "unknown command":
                    // This hand-written reply and the error reply below both carry id 0xFE. They
                    // differ in the last data byte, 0x20 against 0x21, and that byte decides which
                    // of the two exceptions SendMessage raises.
                    reply = new byte[] { 0xB9, 0x9B, 0x00, 0x0A, 0xFE, 0x00, 0x20, 0xF4, 0x0D, 0x0A };
                    break;
                case "error reply":
                    reply = ReaderSimulator.Frame(0xB9, 0xFE, 0x00, 0x21);
                    break;
                case "no reply":
                    reply = null;
                    break;
            }

            using (ScriptedReader reader = new ScriptedReader(reply))
            using (RFIDReaderComm comm = new RFIDReaderComm(TestReaders.Loopback, reader.Port))
            {
                byte[] response = new byte[1000];
                // ScriptedReader sends nothing back here, so the timeout is shortened to make the
                // TimeoutException arrive quickly.
                if (reply == null)
                    comm.ReceiveTimeout = 500;

                Assert.Throws(expected, () => comm.SendMessage(ref response, 1000, ReaderSubsystem.RFID_Controller, 0x00));
            }
        }
    }
}
