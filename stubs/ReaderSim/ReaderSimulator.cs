// Stand-in for the RFID reader device: it answers, over TCP, the framed requests that RFID.Reader.RFIDReader
// sends through RFID.ReaderComm.RFIDReaderComm, with replies in the layout that each RFIDReader method parses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ReaderSim
{
    /// <summary>
    /// A reader on TCP: its controller (frames B9 9B), its RFID module (frames A5 5A) and the tags in its field.
    /// All connections share one device state.
    /// </summary>
    public class ReaderSimulator : IDisposable
    {
        #region Constants

        private const byte ModuleHeader = 0xA5;
        private const byte ControllerHeader = 0xB9;
        private const int ReportPause = 50;         // ms between two rounds of continuous read reports
        private const int ErrorLogSize = 32;
        private const short TagRssi = -520;         // -52.0 dBm
        private const short EnvironmentRssi = -750; // -75.0 dBm
        private const short ModuleTemperature = 3550; // 35.50 C
        private const ushort ReturnLossWithTag = 16;
        private const ushort ReturnLossNoTag = 65535;
        private const byte Region = 8;              // FCC
        private const byte ReaderConfiguration = 1; // four antennas
        private const string ReaderType = "UHF Gen2 RFID Reader";
        private const string SerialNumber = "RS-0001234";

        // Gen2 error codes
        private const byte MemoryOverrun = 0x03;
        private const byte MemoryLocked = 0x04;
        private const byte NonSpecificError = 0x0F;

        private static readonly byte[] HardwareId = { 1, 2, 0 };
        private static readonly byte[] FirmwareId = { 2, 4, 1 };
        private static readonly byte[] ModuleHardwareId = { 1, 0, 3 };
        private static readonly byte[] ModuleFirmwareId = { 3, 1, 2 };
        private static readonly byte[] ModuleReaderId = { 0x00, 0x12, 0xD6, 0x87 };
        private static readonly byte[] UnknownCommandReply = { 0xB9, 0x9B, 0x00, 0x0A, 0xFE, 0x00, 0x20, 0xF4, 0x0D, 0x0A };

        #endregion

        #region Instance Variables

        private readonly object deviceLock = new object();
        private readonly List<SimTag> tags;
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<Socket> connections = new List<Socket>();
        private readonly List<byte[]> errorLog = new List<byte[]>();
        private readonly Stopwatch uptime = Stopwatch.StartNew();
        private DeviceSettings defaultSettings;
        private DeviceSettings savedSettings;
        private DeviceSettings settings;

        #endregion

        /// <summary>
        /// One connection: its stream, and the thread that sends continuous read reports on it.
        /// </summary>
        private class Session
        {
            public NetworkStream stream;
            public object sendLock = new object();
            public Thread reporter = null;
            public volatile bool reporting = false;
        }

        public ReaderSimulator(IEnumerable<SimTag> tagsInField)
        {
            this.tags = tagsInField.ToList();
        } // End, Public Constructor, ReaderSimulator

        /// <summary>
        /// The port the reader first listened on.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Listen on the port, on IPv6 any with dual mode; port 0 takes a free one.
        /// </summary>
        public void Start(int port)
        {
            this.Port = this.Listen(port);
            this.defaultSettings = new DeviceSettings((ushort)this.Port);
            this.savedSettings = this.defaultSettings.Copy();
            this.settings = this.defaultSettings.Copy();
        } // End, Public Method, Start

        public void Dispose()
        {
            lock (this.deviceLock)
            {
                foreach (TcpListener listener in this.listeners)
                    listener.Stop();
                foreach (Socket socket in this.connections)
                    socket.Close();
            }
        } // End, Public Method, Dispose

        #region Connections

        private int Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.IPv6Any, port);
            listener.Server.DualMode = true;
            listener.Start();
            lock (this.deviceLock)
            {
                this.listeners.Add(listener);
            }

            Thread acceptor = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket socket = listener.AcceptSocket();
                        lock (this.deviceLock)
                        {
                            this.connections.Add(socket);
                        }
                        new Thread(() => this.Serve(socket)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped
                }
                catch (InvalidOperationException)
                {
                    // The listener was stopped before it accepted
                }
            });
            acceptor.IsBackground = true;
            acceptor.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        } // End, Private Method, Listen

        /// <summary>
        /// Read frames and answer them until the connection closes; bytes that begin no frame are echoed.
        /// </summary>
        private void Serve(Socket socket)
        {
            Session session = new Session();
            try
            {
                session.stream = new NetworkStream(socket);
                while (true)
                {
                    int first = session.stream.ReadByte();
                    if (first < 0)
                        break;
                    if ((first != ModuleHeader) && (first != ControllerHeader))
                    {
                        this.Write(session, new byte[] { (byte)first });
                        continue;
                    }

                    int second = session.stream.ReadByte();
                    if (second < 0)
                        break;
                    if (second != (first == ModuleHeader ? 0x5A : 0x9B))
                    {
                        this.Write(session, new byte[] { (byte)first, (byte)second });
                        continue;
                    }

                    byte[] length = new byte[2];
                    session.stream.ReadExactly(length, 0, 2);
                    byte[] rest = new byte[((length[0] << 8) | length[1]) - 4];
                    session.stream.ReadExactly(rest, 0, rest.Length);
                    byte[] data = new byte[rest.Length - 4];
                    Array.Copy(rest, 1, data, 0, data.Length);

                    if (!this.Handle(session, (byte)first, rest[0], data))
                        break;
                }
            }
            catch (IOException)
            {
                // The connection was closed
            }
            catch (ObjectDisposedException)
            {
                // The reader was disposed
            }
            finally
            {
                this.StopReports(session);
                lock (this.deviceLock)
                {
                    this.connections.Remove(socket);
                }
                socket.Close();
            }
        } // End, Private Method, Serve

        private void Write(Session session, byte[] bytes)
        {
            lock (session.sendLock)
            {
                session.stream.Write(bytes, 0, bytes.Length);
            }
        } // End, Private Method, Write

        /// <summary>
        /// A frame: header, length of the whole frame, id, data, XOR checksum, 0D 0A.
        /// </summary>
        public static byte[] Frame(byte header, byte id, params byte[] data)
        {
            byte[] frame = new byte[data.Length + 8];
            frame[0] = header;
            frame[1] = (byte)((header == ModuleHeader) ? 0x5A : 0x9B);
            frame[2] = (byte)(frame.Length >> 8);
            frame[3] = (byte)(frame.Length & 0xFF);
            frame[4] = id;
            Array.Copy(data, 0, frame, 5, data.Length);
            for (int i = 2; i < data.Length + 5; i++)
                frame[data.Length + 5] ^= frame[i];
            frame[data.Length + 6] = 0x0D;
            frame[data.Length + 7] = 0x0A;
            return frame;
        } // End, Public Method, Frame

        private void Reply(Session session, byte header, byte id, byte[] data)
        {
            this.Write(session, Frame(header, id, data));
        } // End, Private Method, Reply

        /// <summary>
        /// Answer one request; false when the connection is to close.
        /// </summary>
        private bool Handle(Session session, byte header, byte id, byte[] data)
        {
            if (header == ModuleHeader)
            {
                if (id == 0x82)         // CONTINUOUS_TAG_READ: reports, no reply
                {
                    this.StopReports(session);
                    session.reporting = true;
                    session.reporter = new Thread(() => this.SendReports(session)) { IsBackground = true };
                    session.reporter.Start();
                    return true;
                }
                if (id == 0x8C)         // STOP_CONTINUOUS_READ: the reports end before the reply
                {
                    this.StopReports(session);
                    this.Reply(session, header, 0x8D, new byte[] { 1 });
                    return true;
                }
            }
            else if (id == 0xF0)        // REBOOT_DEVICE: no reply, back with the saved settings
            {
                lock (this.deviceLock)
                {
                    this.settings = this.savedSettings.Copy();
                }
                return false;
            }

            byte[] reply;
            lock (this.deviceLock)
            {
                reply = (header == ModuleHeader) ? this.ModuleCommand(id, data) : this.ControllerCommand(id, data);
            }

            if (reply == null)
                this.Write(session, UnknownCommandReply);
            else
                this.Reply(session, header, (byte)(id + 1), reply);
            return true;
        } // End, Private Method, Handle

        #endregion

        #region Controller Commands

        private byte[] ControllerCommand(byte id, byte[] data)
        {
            DeviceSettings s = this.settings;
            switch (id)
            {
                case 0x00:  // GET_HARDWARE_ID
                    return HardwareId;
                case 0x02:  // GET_FIRMWARE_ID
                    return FirmwareId;
                case 0x06:  // GET_DEVICE_LOCATOR_STATE
                    return new byte[] { s.locatorState };
                case 0x08:  // SET_DEVICE_LOCATOR_STATE
                    s.locatorState = data[0];
                    return Ok();
                case 0x0A:  // GET_SERIAL_NUMBER
                    return Padded(SerialNumber, 16);
                case 0x10:  // GET_IPV4_CONFIG
                    return s.ipv4Config;
                case 0x12:  // SET_IPV4_CONFIG: a new port is listened on as well
                    int port = (data[17] << 8) | data[18];
                    if (!this.listeners.Any(l => ((IPEndPoint)l.LocalEndpoint).Port == port))
                        this.Listen(port);
                    s.ipv4Config = data;
                    return Ok();
                case 0x14:  // GET_HEARTBEAT_CONFIG
                    return s.heartbeatConfig;
                case 0x16:  // SET_HEARTBEAT_CONFIG
                    s.heartbeatConfig = data;
                    return Ok();
                case 0x1A:  // RESET_TO_DEFAULT_CONFIG
                    this.settings = this.defaultSettings.Copy();
                    return Ok();
                case 0x1C:  // RESTORE_SAVED_CONFIG
                    this.settings = this.savedSettings.Copy();
                    return Ok();
                case 0x1E:  // SAVE_CURRENT_CONFIG
                    this.savedSettings = s.Copy();
                    return Ok();
                case 0x20:  // GET_24V_OUTPUT_STATE
                    return s.outputs24V;
                case 0x22:  // SET_24V_OUTPUT_STATE
                    s.outputs24V = data;
                    return Ok();
                case 0x60:  // GET_ANT_READ_GAP_TIMES
                    return s.readGapTimes;
                case 0x62:  // SET_ANT_READ_GAP_TIMES
                    s.readGapTimes = data;
                    return Ok();
                case 0x64:  // GET_ANT_READ_SEQUENCE
                    return s.readSequence;
                case 0x66:  // SET_ANT_READ_SEQUENCE
                    s.readSequence = data;
                    return Ok();
                case 0x68:  // GET_ANT_POWER_LEVELS
                    return new byte[] { 1, 0 }.Concat(s.modulePower).ToArray();
                case 0x6A:  // SET_ANT_POWER_LEVELS
                    s.modulePower = data.Skip(2).ToArray();
                    return Ok();
                case 0x70:  // GET_TEMP_NOTIFICATION_SETUP
                    return s.tempNotification;
                case 0x72:  // SET_TEMP_NOTIFICATION_SETUP
                    s.tempNotification = data;
                    return Ok();
                case 0xE0:  // GET_ERROR_LIST
                    return new byte[] { (byte)this.errorLog.Count }.Concat(this.errorLog.SelectMany(e => e)).ToArray();
                case 0xE2:  // CLEAR_ERROR_LIST
                    this.errorLog.Clear();
                    return Ok();
                case 0xA0:  // GET_READER_NAME
                    return s.readerName;
                case 0xA2:  // SET_READER_NAME
                case 0xE4:  // depSET_READER_NAME
                    s.readerName = new byte[32];
                    Array.Copy(data, s.readerName, Math.Min(data.Length, 32));
                    return Ok();
                case 0xA4:  // GET_READER_TYPE
                    return Padded(ReaderType, 64);
                case 0xA8:  // GET_READER_CONFIG
                    return new byte[] { ReaderConfiguration };
                default:
                    return null;
            }
        } // End, Private Method, ControllerCommand

        #endregion

        #region Module Commands

        private byte[] ModuleCommand(byte id, byte[] data)
        {
            DeviceSettings s = this.settings;
            switch (id)
            {
                case 0x00:  // GET_MODULE_HW_ID
                    return ModuleHardwareId;
                case 0x02:  // GET_MODULE_FW_ID
                    return ModuleFirmwareId;
                case 0x04:  // GET_READER_ID
                    return ModuleReaderId;
                case 0x10:  // SET_ANTENNA_POWER: antenna, read power, write power
                    if (data[1] > 3)
                        return new byte[] { 0 };
                    Array.Copy(data, 2, s.antennaPower, (data[1] * 5) + 1, 4);
                    return Ok();
                case 0x12:  // GET_ANTENNA_POWER
                    return new byte[] { 1 }.Concat(s.antennaPower).ToArray();
                case 0x20:  // SET_GEN2_PARAMS
                    s.gen2Params = data;
                    return Ok();
                case 0x22:  // GET_GEN2_PARAMS
                    return s.gen2Params;
                case 0x28:  // SET_ACTIVE_ANTENNA
                    s.activeAntenna = data[2];
                    return Ok();
                case 0x2A:  // GET_ACTIVE_ANTENNA
                    return new byte[] { 1, s.activeAntenna };
                case 0x2E:  // GET_REGION_SETTING
                    return new byte[] { 1, Region };
                case 0x32:  // GET_PORT_RETURN_LOSS: low where the active antenna sees a tag
                    bool seesTag = this.tags.Any(t => !t.killed && (((1 << t.antenna) & s.activeAntenna) != 0));
                    return new byte[] { 1 }.Concat(Word(seesTag ? ReturnLossWithTag : ReturnLossNoTag)).ToArray();
                case 0x34:  // GET_MODULE_TEMP
                    return new byte[] { 1 }.Concat(Word((ushort)ModuleTemperature)).ToArray();
                case 0x3A:  // GET_TEMP_PROTECT
                    return new byte[] { 1 };
                case 0x46:  // SET_GPIO
                    s.generalPurposeOutputs = data[1];
                    return Ok();
                case 0x48:  // GET_GPIO: inputs, outputs
                    return new byte[] { 1, 0, s.generalPurposeOutputs };
                case 0x52:  // SET_LINK_PARAMS
                    s.linkParams = data[2];
                    return Ok();
                case 0x54:  // GET_LINK_PARAMS
                    return new byte[] { 1, 0, s.linkParams };
                case 0x64:  // GET_ENV_RSSI
                    return new byte[] { 1 }.Concat(Word(unchecked((ushort)EnvironmentRssi))).ToArray();
                case 0x6A:  // SET_SEARCH_MODE
                    s.searchMode = data[1];
                    return Ok();
                case 0x6C:  // GET_SEARCH_MODE
                    return new byte[] { 1, s.searchMode };
                case 0x6E:  // SET_INVENTORY_FILTER
                    s.inventoryFilter = data;
                    return Ok();
                case 0x80:  // READ_SINGLE_TAG
                    SimTag first = this.InventoryTags().FirstOrDefault();
                    return (first == null) ? new byte[0] : TagReport(first);
                case 0x84:  // READ_TAG_DATA
                case 0x86:  // WRITE_TAG_DATA
                case 0x88:  // LOCK_TAG_DATA
                case 0x8A:  // KILL_TAG
                    return this.TagCommand(id, data);
                default:
                    return null;
            }
        } // End, Private Method, ModuleCommand

        #endregion

        #region Tags

        /// <summary>
        /// The tags in the field that pass the inventory filter.
        /// </summary>
        private List<SimTag> InventoryTags()
        {
            byte[] filter = this.settings.inventoryFilter;
            return this.tags.Where(t => !t.killed && ((filter[1] == 0) ||
                t.Matches(filter[1], (filter[2] << 8) | filter[3], (filter[4] << 8) | filter[5], filter.Skip(6).ToArray()))).ToList();
        } // End, Private Method, InventoryTags

        private static byte[] TagReport(SimTag tag)
        {
            return tag.PcAndEpc().Concat(Word(unchecked((ushort)TagRssi))).Concat(new byte[] { tag.antenna }).ToArray();
        } // End, Private Method, TagReport

        /// <summary>
        /// Report each tag that passes the filter in turn, over and over, until the reports are stopped.
        /// </summary>
        private void SendReports(Session session)
        {
            try
            {
                while (session.reporting)
                {
                    List<SimTag> seen;
                    lock (this.deviceLock)
                    {
                        seen = this.InventoryTags();
                    }
                    foreach (SimTag tag in seen)
                    {
                        if (!session.reporting)
                            return;
                        this.Reply(session, ModuleHeader, 0x83, TagReport(tag));
                    }
                    Thread.Sleep(ReportPause);
                }
            }
            catch (IOException)
            {
                // The connection was closed
            }
            catch (ObjectDisposedException)
            {
                // The connection was closed
            }
        } // End, Private Method, SendReports

        private void StopReports(Session session)
        {
            session.reporting = false;
            if ((session.reporter != null) && (session.reporter != Thread.CurrentThread))
                session.reporter.Join();
            session.reporter = null;
        } // End, Private Method, StopReports

        /// <summary>
        /// Read, write, lock or kill the first tag that the request's mask selects.
        /// Request: password (4), mask bank, mask start bit (2), mask bit length (2), mask, then the command's own part.
        /// </summary>
        private byte[] TagCommand(byte id, byte[] data)
        {
            uint password = (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]);
            byte maskBank = data[4];
            int maskLength = (data[7] << 8) | data[8];
            int offset = 9;
            byte[] mask = new byte[0];
            if (maskBank != 0)
            {
                mask = data.Skip(offset).Take((maskLength + 7) / 8).ToArray();
                offset += mask.Length;
            }

            SimTag tag = this.tags.FirstOrDefault(t => !t.killed &&
                ((maskBank == 0) || t.Matches(maskBank, (data[5] << 8) | data[6], maskLength, mask)));
            if (tag == null)
                return this.TagError(id, 0, NonSpecificError);

            if (id == 0x88)         // LOCK_TAG_DATA: 20-bit payload, with the access password
            {
                if (password != tag.AccessPassword)
                    return this.TagError(id, 0, NonSpecificError);
                tag.ApplyLock((uint)((data[offset] << 16) | (data[offset + 1] << 8) | data[offset + 2]));
                return Ok(0);
            }
            if (id == 0x8A)         // KILL_TAG: with the non-zero kill password
            {
                if ((password == 0) || (password != tag.KillPassword))
                    return this.TagError(id, 0, NonSpecificError);
                tag.killed = true;
                return Ok(0);
            }

            // READ_TAG_DATA, WRITE_TAG_DATA: data bank, start word (2), word count (2), words to write
            byte bank = data[offset];
            int start = (data[offset + 1] << 8) | data[offset + 2];
            int count = (data[offset + 3] << 8) | data[offset + 4];
            if ((bank > SimTag.UserBank) || (start + count > tag.banks[bank].Length))
                return this.TagError(id, bank, MemoryOverrun);

            if (id == 0x84)
            {
                byte[] reply = new byte[4 + (count * 2)];
                reply[0] = 1;
                reply[3] = (byte)count;
                for (int i = 0; i < count; i++)
                    Array.Copy(Word(tag.banks[bank][start + i]), 0, reply, 4 + (i * 2), 2);
                return reply;
            }

            bool secured = (tag.AccessPassword != 0) && (password == tag.AccessPassword);
            for (int i = 0; i < count; i++)
            {
                if (tag.IsLocked(bank, start + i) && !secured)
                    return this.TagError(id, bank, MemoryLocked);
            }
            for (int i = 0; i < count; i++)
                tag.banks[bank][start + i] = (ushort)((data[offset + 5 + (i * 2)] << 8) | data[offset + 6 + (i * 2)]);
            if (bank == SimTag.EpcBank)
                tag.UpdateCrc();
            return Ok(0);
        } // End, Private Method, TagCommand

        /// <summary>
        /// Log a failed tag command (ms since start, error code, command id, bank) and give its reply.
        /// </summary>
        private byte[] TagError(byte id, byte bank, byte errorCode)
        {
            uint when = (uint)this.uptime.ElapsedMilliseconds;
            if (this.errorLog.Count == ErrorLogSize)
                this.errorLog.RemoveAt(0);
            this.errorLog.Add(new byte[] { (byte)(when >> 24), (byte)(when >> 16), (byte)(when >> 8), (byte)when,
                0, errorCode, 0, id, 0, bank });
            return new byte[] { 0, errorCode };
        } // End, Private Method, TagError

        #endregion

        #region Helpers

        private static byte[] Ok(params byte[] more)
        {
            return new byte[] { 1 }.Concat(more).ToArray();
        }

        private static byte[] Word(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)(value & 0xFF) };
        }

        private static byte[] Padded(string text, int length)
        {
            byte[] result = new byte[length];
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Array.Copy(bytes, result, Math.Min(bytes.Length, length));
            return result;
        }

        #endregion
    }
}
