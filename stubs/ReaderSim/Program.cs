// Stand-in for the RFID reader device: starts the stand-in reader on a port, with the tags in its field.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ReaderSim
{
    public static class Program
    {
        /// <summary>
        /// ReaderSim PORT [EPC[@ANTENNA] ...]: the EPC in hex, and the antenna that sees it (0 when not given).
        /// </summary>
        public static int Main(string[] args)
        {
            int port;
            if ((args.Length < 1) || !Int32.TryParse(args[0], out port))
            {
                Console.WriteLine("Usage: ReaderSim PORT [EPC[@ANTENNA] ...]");
                return 1;
            }

            List<SimTag> tags = new List<SimTag>();
            for (int i = 1; i < args.Length; i++)
                tags.Add(SimTag.Parse(args[i], (ushort)i));

            ReaderSimulator reader = new ReaderSimulator(tags);
            reader.Start(port);
            Console.WriteLine("Reader stand-in listening on port {0} with {1} tag(s)", reader.Port, tags.Count);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        } // End, Public Method, Main
    }
}
