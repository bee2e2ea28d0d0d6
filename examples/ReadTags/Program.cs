/*
 * Prints a reader's name, type, firmware and antenna count, then reads tags continuously for two
 * seconds. The callback prints each tag and sets an event on a DONE status, which Main waits on
 * for up to five seconds after stopping before shutting the reader down.
 */
using System;
using System.Threading;
using RFID.Reader;

namespace ReadTags
{
    /// <summary>
    /// Identifies a reader, then prints the tags it reads for about two seconds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ushort port;
            // A missing argument or a port outside 0–65535 prints usage and returns 1.
            if ((args.Length < 2) || !UInt16.TryParse(args[1], out port))
            {
                Console.WriteLine("Usage: ReadTags ADDRESS PORT");
                return 1;
            }

            ManualResetEvent done = new ManualResetEvent(false);
            RFIDReader reader = new RFIDReader(args[0], port, tag =>
            {
                if (tag.status == RFIDStatus.DONE)
                    done.Set();
                else
                    Console.WriteLine("Tag {0}  RSSI {1} dBm  antenna {2}", tag.EPC, tag.RSSI, tag.antennaNumber);
            });

            // firmwareId needs a value because it is passed by ref.
            string name, type, firmwareId = "";
            ReaderConfig config;
            reader.GetReaderName(out name);
            reader.GetReaderType(out type);
            reader.GetFirmwareId(ref firmwareId);
            reader.GetReaderConfiguration(out config);
            Console.WriteLine("Reader {0}, {1}, firmware {2}, {3} antennas",
                name.TrimEnd('\0'), type.TrimEnd('\0'), firmwareId, config.numberOfAntennas);

            reader.StartContinuousRead();
            Thread.Sleep(2000);
            reader.StopContinuousRead();
            // Returns after five seconds even if DONE never arrives.
            done.WaitOne(5000);
            reader.ResetReceiveTimeout();
            reader.Shutdown();
            return 0;
        } // End, Public Method, Main
    }
}
