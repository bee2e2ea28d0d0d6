using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ReaderSim;

namespace RFID.Tests
{
    /// <summary>
    /// Readers for the tests: the stand-in reader, and a listener that answers with scripted bytes.
    /// </summary>
    public static class TestReaders
    {
        public const string Loopback = "127.0.0.1";
        /// <summary>
        /// The two EPCs differ only in the last byte, which the tests' mask and filter rely on.
        /// </summary>
        public const string FirstEpc = "300833B2DDD9014000000001";
        public const string SecondEpc = "300833B2DDD9014000000002";

        /// <summary>
        /// Start the stand-in reader on a free port, with tags given as EPC[@ANTENNA].
        /// </summary>
        public static ReaderSimulator StartSimulator(params string[] tags)
        {
            // Each tag is also given its position in the list.
            ReaderSimulator simulator = new ReaderSimulator(tags.Select((tag, i) => SimTag.Parse(tag, (ushort)i)));
            // Port 0 lets the system pick a free port, so tests running at once do not clash.
            simulator.Start(0);
            return simulator;
        }

        /// <summary>
        /// The EPC as the library reports it: hex bytes joined by dashes.
        /// </summary>
        public static string Reported(string epc)
        {
            // For example, "3008…01" becomes "30-08-…-01", in upper case.
            return BitConverter.ToString(Convert.FromHexString(epc));
        }
    }

    /// <summary>
    /// A listener on 127.0.0.1 for one connection: it answers each request frame with the next scripted
    /// reply (null: no reply), keeps the requests, then waits for the connection to close.
    /// </summary>
    public class ScriptedReader : IDisposable
    {
        /// <summary>
        /// Port 0 picks a free port; Port reads back the one chosen.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<byte[]> requests = new List<byte[]>();
        public readonly ManualResetEventSlim closed = new ManualResetEventSlim(false);

        public ScriptedReader(params byte[][] replies)
        {
            this.listener.Start();
            Thread thread = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = this.listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        foreach (byte[] reply in replies)
                        {
                            byte[] request = new byte[4];
                            stream.ReadExactly(request, 0, 4);
                            // Bytes 2 and 3 give the frame's total length, high byte first, header
                            // included. For example 00 0A means 10 bytes, 6 after the header.
                            Array.Resize(ref request, (request[2] << 8) | request[3]);
                            stream.ReadExactly(request, 4, request.Length - 4);
                            // Tests read this list from their own thread.
                            lock (this.requests)
                            {
                                this.requests.Add(request);
                            }
                            // With a null reply the request is taken but never answered.
                            if (reply != null)
                                stream.Write(reply, 0, reply.Length);
                        }
                        // Drains until the client closes its end (Read returns 0), so a test can
                        // wait on closed to see the connection shut.
                        while (stream.Read(new byte[64], 0, 64) > 0)
                        {
                        }
                        this.closed.Set();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped or the connection reset
                }
            });
            // A background thread does not keep the test process alive if no client ever connects.
            thread.IsBackground = true;
            thread.Start();
        }

        public ushort Port
        {
            get { return (ushort)((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            // Stopping the listener ends a pending accept with an exception, which the thread
            // swallows.
            this.listener.Stop();
        }
    }
}
