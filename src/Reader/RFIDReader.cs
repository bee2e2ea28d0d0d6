#define DEBUG

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using RFID.ReaderComm;

namespace RFID.Reader
{

    /// <summary>
    /// Provides support for accessing and controlling RFID readers.
    /// </summary>
    public class RFIDReader
    {
        #region Enumerations and Constants

        /// <summary>
        /// Opcodes to execute low level commands on the various modules.
        /// </summary>
        private enum ModuleCommands
        {
            /// <summary>
            /// Sent with ReaderSubsystem.RFID_Module. The values are wire opcodes and must not be
            /// renumbered.
            /// </summary>
            GET_MODULE_HW_ID    = 0x00,
            GET_MODULE_FW_ID    = 0x02,
            GET_READER_ID       = 0x04,
            SET_ANTENNA_POWER   = 0x10,
            GET_ANTENNA_POWER   = 0x12,
            SET_GEN2_PARAMS     = 0x20,
            GET_GEN2_PARAMS     = 0x22,
            SET_ACTIVE_ANTENNA  = 0x28,
            GET_ACTIVE_ANTENNA  = 0x2A,
            GET_REGION_SETTING  = 0x2E,
            GET_PORT_RETURN_LOSS= 0x32,
            GET_MODULE_TEMP     = 0x34,
            SET_TEMP_PROTECT    = 0x38,
            GET_TEMP_PROTECT    = 0x3A,
            SET_GPIO            = 0x46,
            GET_GPIO            = 0x48,
            SET_LINK_PARAMS     = 0x52,
            GET_LINK_PARAMS     = 0x54,
            GET_ENV_RSSI        = 0x64,
            SET_SEARCH_MODE     = 0x6A,
            GET_SEARCH_MODE     = 0x6C,
            SET_INVENTORY_FILTER= 0x6E,
            READ_SINGLE_TAG     = 0x80,
            CONTINUOUS_TAG_READ = 0x82,
            READ_TAG_DATA       = 0x84,
            WRITE_TAG_DATA      = 0x86,
            LOCK_TAG_DATA       = 0x88,
            KILL_TAG            = 0x8A,
            STOP_CONTINUOUS_READ= 0x8C,
        }

        /// <summary>
        /// Opcodes to execute low level commands on the various sensors.
        /// </summary>
        private enum SensorCommands
        {
            /// <summary>
            /// Sent with ReaderSubsystem.RFID_Controller. The values are wire opcodes and must not
            /// be renumbered.
            /// </summary>
            GET_HARDWARE_ID     = 0x00,
            GET_FIRMWARE_ID     = 0x02,
            GET_DEVICE_LOCATOR_STATE    = 0x06,
            SET_DEVICE_LOCATOR_STATE    = 0x08,
            GET_SERIAL_NUMBER   = 0x0A,
            GET_IPV4_CONFIG     = 0x10,
            SET_IPV4_CONFIG     = 0x12,
            GET_HEARTBEAT_CONFIG= 0x14,
            SET_HEARTBEAT_CONFIG= 0x16,
            RESET_TO_DEFAULT_CONFIG = 0x1A,
            RESTORE_SAVED_CONFIG = 0x1C,
            SAVE_CURRENT_CONFIG = 0x1E,
            GET_24V_OUTPUT_STATE= 0x20,
            SET_24V_OUTPUT_STATE= 0x22,
            GET_ANT_READ_GAP_TIMES= 0x60,
            SET_ANT_READ_GAP_TIMES= 0x62,
            GET_ANT_READ_SEQUENCE = 0x64,
            SET_ANT_READ_SEQUENCE = 0x66,
            GET_ANT_POWER_LEVELS = 0x68,
            SET_ANT_POWER_LEVELS = 0x6A,
            GET_TEMP_NOTIFICATION_SETUP = 0x70,
            SET_TEMP_NOTIFICATION_SETUP = 0x72,
            GET_ERROR_LIST      = 0xE0,
            CLEAR_ERROR_LIST    = 0xE2,
            GET_READER_NAME      = 0xA0,
            SET_READER_NAME      = 0xA2,
            GET_READER_TYPE      = 0xA4,
            GET_READER_CONFIG    = 0xA8,
            depSET_READER_NAME   = 0xE4,
            REBOOT_DEVICE       = 0xF0,

        }

        /// <summary>
        /// ReaderConfigurations, as defined by the SENSOR_CMD_GET_READER_CONFIG sensor command. GetReaderConfiguration()
        /// will translate these into ReaderConfig, which is what the user will deal with.
        /// </summary>
        private enum ReaderConfigurations
        {
            /// <summary>
            /// Codes found in byte 0 of the GET_READER_CONFIG reply.
            /// </summary>
            HW_CONFIG_331 = 1,
            HW_CONFIG_200 = 2
        }

        /// <summary>
        /// The size of responseBuffer and the receive limit passed with every command.
        /// </summary>
        protected const int maxResponseSize = 1000;

        /// <summary>
        /// Values passed to SetSearchMode and returned by GetSearchMode.
        /// </summary>
        public const byte SearchModeDual = 0;
        public const byte SearchModeSingle = 1;

        #endregion

        #region Instance Variables (Protected)

        /// <summary>
        /// Set to null only by Shutdown. Every method dereferences it, so none may be called after
        /// Shutdown.
        /// </summary>
        protected RFID.ReaderComm.RFIDReaderComm client = null;
        /// <summary>
        /// One buffer serves every command and the continuous read. Each call overwrites it, so a
        /// reply must be consumed before the next command, and only one exchange may be in flight
        /// at a time.
        /// </summary>
        protected byte[] responseBuffer = new Byte[maxResponseSize];
        /// <summary>
        /// Holds the receive timeout in force before StartContinuousRead; zero means nothing is
        /// saved.
        /// </summary>
        private int savedReceiveTimeout;

        #endregion

        #region Instance Variables (Private)

        private TagReadHandler continuousReadCallback = null;
        private BackgroundWorker continuousReadWorker = null;
        /// <summary>
        /// Starts unset, so the worker blocks until StartContinuousRead. Being manual-reset, it
        /// stays set until the worker clears it after waking.
        /// </summary>
        private ManualResetEvent continuousReadSignal = new ManualResetEvent(false);

        #endregion


        /// <summary>
        /// Create a new RFID Reader instance and specify a call-back for reading tags
        /// asynchrously.
        /// </summary>
        public RFIDReader(string sIpAddress, ushort iPortNumber, TagReadHandler continuousTagReadHandler) {

            client = new RFIDReaderComm(sIpAddress, iPortNumber);
            savedReceiveTimeout = 0;

            // The #define DEBUG at the top of this file keeps the Debug.Assert below compiled in
            // every build configuration.
            continuousReadCallback = continuousTagReadHandler;

            // From UI setup, tags are read continuously by default, and there's a callback to forward tag data
            Debug.Assert(continuousTagReadHandler != null);
            continuousReadWorker = new BackgroundWorker();

            // Create a background thread call 'continuousReadWorker' that sits waiting for a signal from the DoWork handler
            continuousReadWorker.WorkerSupportsCancellation = true;
            continuousReadWorker.DoWork += new DoWorkEventHandler(ReadContinuous_DoWork);
            // Starting here leaves the worker waiting on continuousReadSignal. A null handler
            // would make it exit at once.
            continuousReadWorker.RunWorkerAsync();

        } // End, Public Constructor, RFIDReader

        /// <summary>
        /// Create a new RFID Reader instance.  You need to explictly start continuous reading of
        /// tags and handle the responses yourself.
        /// </summary>
        /// <param name="sIpAddress">An IP address, that will be in the form of a.b.c.d for IPv4</param>
        /// <param name="iPortNumber">A port number, in the range 0-65535</param>
        public RFIDReader(String sIpAddress, ushort iPortNumber) {

            client = new RFIDReaderComm(sIpAddress, iPortNumber);
            savedReceiveTimeout = 0;

            continuousReadCallback = null;

            // Create the object, but don't start it
            continuousReadWorker = new BackgroundWorker();
            continuousReadWorker.WorkerSupportsCancellation = true;
            // Wired but not started; SetTagReadCallback starts it.
            continuousReadWorker.DoWork += new DoWorkEventHandler(ReadContinuous_DoWork);

        } // End, Public Constructor, RFIDReader

        /// <summary>
        /// (Re)set the IPv4 comm link.
        /// </summary>
        /// <param name="sIPv4Address">An IP address, that will be in the form of a.b.c.d for IPv4</param>
        /// <param name="portNumber">A port number, in the range 0-65535</param>
        public void SetIPv4CommLink(String sIPv4Address, ushort portNumber)
        {
            client.SetIPv4CommLink(sIPv4Address, portNumber);
        } // End, Public Method, SetIPv4CommLink

        /// <summary>
        /// Set a callback for receipt of tag read events.
        /// </summary>
        /// <param name="continuousTagReadHandler"></param>
        public void SetTagReadCallback(TagReadHandler continuousTagReadHandler)
        {
            continuousReadCallback = continuousTagReadHandler;
            // IsBusy guards against calling RunWorkerAsync on a running worker, which throws
            // InvalidOperationException. A callback replaced on a running worker takes effect at
            // its next report.
            if (!continuousReadWorker.IsBusy)
                continuousReadWorker.RunWorkerAsync();
        } // End, Public Method, SetTagReadCallback

        /// <summary>
        /// Free any system resources when you are about done with a reader.  The RFIDReader object
        /// will not be valid for use after this method is called.
        /// </summary>
        public void Shutdown()
        {
            // Terminate continuous reading
            try
            {
                // The link is closed first. Then the signal wakes a worker blocked in WaitOne so
                // it can reach its cancellation and null-callback checks. Exceptions are printed
                // rather than thrown, so a second Shutdown, which meets a null client, only logs.
                client.Shutdown();
                client = null;
                savedReceiveTimeout = 0;

                if (continuousReadCallback != null)
                    continuousReadSignal.Set();
                continuousReadWorker.CancelAsync();
                continuousReadCallback = null;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }
        } // End, Public Method, Shutdown

        /// <summary>
        /// Resets the internal comm stack to communicate using IPv6.
        /// </summary>
        /// <param name="sIPv6Address"></param>
        public void SetIPv6Address(string sIPv6Address)
        {
            client.SetIPv6Address(sIPv6Address);
        }

        /// <summary>
        /// Reports whether the comm link is clear to send another request.
        /// </summary>
        public bool ClearedToSend()
        {
            return client.clearedToSend;
        }



        #region SENSOR_CMD_GET_READER_CONFIG

        /// <summary>
        /// Get information about the reader hardware.
        /// </summary>
        /// <param name="readerConfig">The ReaderConfig object to populate.</param>
        public RFIDStatus GetReaderConfiguration(out ReaderConfig readerConfig)
        {
            // Byte 0 of the reply holds a ReaderConfigurations code. Any code other than 1 or 2
            // returns FAILED, with readerConfig still the fresh, unfilled instance.
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                ReaderSubsystem.RFID_Controller, (byte)SensorCommands.GET_READER_CONFIG);

            readerConfig = new ReaderConfig();
            switch ((ReaderConfigurations)responseBuffer[0])
            {
                case ReaderConfigurations.HW_CONFIG_331:
                    readerConfig.numberOfAntennas           = 4;
                    readerConfig.numberOfEthernetPorts      = 4;
                    readerConfig.numberOfGPIs               = 4;
                    readerConfig.numberOfGPOs               = 4;
                    readerConfig.hasDCInput                 = true;
                    break;
                case ReaderConfigurations.HW_CONFIG_200:
                    readerConfig.numberOfAntennas           = 1;
                    readerConfig.numberOfEthernetPorts      = 2;
                    readerConfig.numberOfGPIs               = 0;
                    readerConfig.numberOfGPOs               = 0;
                    readerConfig.hasDCInput                 = false;
                    break;
                default:
                    return RFIDStatus.FAILED;
            }
            return RFIDStatus.OK;

        } // End, Public Method, GetReaderConfiguration

        #endregion

        #region SENSOR_CMD_GET_READER_NAME

        /// <summary>
        /// Gets the user assigned Reader name as a string.
        /// </summary>
        /// <param name="readerName">Response string containing the Reader name</param>
        /// <returns></returns>
        public RFIDStatus GetReaderName(out string readerName)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
            ReaderSubsystem.RFID_Controller, (byte)SensorCommands.GET_READER_NAME);

            // Always decodes the first 32 bytes, so any zero padding after the name stays in the
            // string as '\0' characters.
            readerName = Encoding.UTF8.GetString(responseBuffer, 0, 32);

            return RFIDStatus.OK;
        }

        #endregion

        #region SENSOR_CMD_GET_READER_TYPE

        /// <summary>
        /// Gets the the Reader type as a string.
        /// </summary>
        /// <param name="readerType">Response string containing the Reader type</param>
        /// <returns></returns>
        public RFIDStatus GetReaderType(out string readerType)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
            ReaderSubsystem.RFID_Controller, (byte)SensorCommands.GET_READER_TYPE);

            // Always decodes the first 64 bytes; any zero padding stays in the string.
            readerType = Encoding.UTF8.GetString(responseBuffer, 0, 64);

            return RFIDStatus.OK;
        }

        #endregion

        #region Hardware ID Commands

        public RFIDStatus GetHardwareId(ref string hardwareId)
        {
            int cb = client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_HARDWARE_ID);

            // Three version bytes become text; 1, 2 and 3 give "V1.2.3".
            hardwareId = String.Format("V{0}.{1}.{2}", responseBuffer[0], responseBuffer[1],
                responseBuffer[2]);
            return RFIDStatus.OK;
        }

        public RFIDStatus GetModuleHardwareId(ref string moduleHWId)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                ReaderSubsystem.RFID_Module, (byte)ModuleCommands.GET_MODULE_HW_ID);

            moduleHWId = String.Format("V{0}.{1}.{2}", responseBuffer[0], responseBuffer[1],
                responseBuffer[2]);
            return RFIDStatus.OK;
        }

        #endregion

        #region Firmware ID Commands

        public RFIDStatus GetFirmwareId(ref string firmwareId)
        {
            int cb = client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_FIRMWARE_ID);

            firmwareId = String.Format("V{0}.{1}.{2}", responseBuffer[0], responseBuffer[1],
                responseBuffer[2]);
            return RFIDStatus.OK;
        }

        public RFIDStatus GetModuleFirmwareId(ref string moduleFWId)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_MODULE_FW_ID);

            moduleFWId = String.Format("V{0}.{1}.{2}", responseBuffer[0], responseBuffer[1],
                responseBuffer[2]);
            return RFIDStatus.OK;
        }

        #endregion

        #region Module Reader ID Commands

        /// <summary>
        /// Get the 4 byte reader ID, which is a unique hardware address.  The address
        /// is returned as a string containing 4 unsigned numbers representing the 4 bytes.
        /// </summary>
        /// <param name="readerId"></param>
        /// <returns></returns>
        public RFIDStatus GetModuleReaderId(ref string readerId)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                ReaderSubsystem.RFID_Module, (byte)ModuleCommands.GET_READER_ID);

            // Big-endian: bytes 01 02 03 04 give 0x01020304, shown in decimal as 16909060.
            uint id = (((uint)responseBuffer[0] * 256 + responseBuffer[1]) * 256 +
                responseBuffer[2]) * 256 + responseBuffer[3];

            readerId = id.ToString();
            return RFIDStatus.OK;
        }

        #endregion

        #region Module Power Commands

        public RFIDStatus SetModulePowerSetting(double readPower, double writePower)
        {
            // Power travels in hundredths, high byte first: 27.5 becomes 2750, sent as 0x0A 0xBE.
            // The cast truncates, so 27.555 sends 2755.
            int iReadPower = (int)(readPower * 100.0);
            int iWritePower = (int)(writePower * 100.0);
            byte[] requestData = new byte[6];

            requestData[0] = 0x00;
            requestData[1] = 0x00;
            requestData[2] = (byte)(iReadPower / 256);
            requestData[3] = (byte)(iReadPower % 256);
            requestData[4] = (byte)(iWritePower / 256);
            requestData[5] = (byte)(iWritePower % 256);

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                ReaderSubsystem.RFID_Controller, (byte)SensorCommands.SET_ANT_POWER_LEVELS, requestData, 6);

            // A first reply byte of 1 means success; most commands below follow the same
            // convention.
            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        public RFIDStatus SetAntennaPowerSetting(UInt32 antennaId, double readPower, double writePower)
        {
            RFIDStatus retVal = RFIDStatus.OK;
            int iReadPower = (int)(readPower * 100.0);
            int iWritePower = (int)(writePower * 100.0);
            byte[] requestData = new byte[6];

            requestData[0] = 0x00;
            // Only the low byte of antennaId is sent.
            requestData[1] = (byte)(antennaId);
            requestData[2] = (byte)(iReadPower / 256);
            requestData[3] = (byte)(iReadPower % 256);
            requestData[4] = (byte)(iWritePower / 256);
            requestData[5] = (byte)(iWritePower % 256);

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                ReaderSubsystem.RFID_Module, (byte)ModuleCommands.SET_ANTENNA_POWER, requestData, 6);

            if (responseBuffer[0] == 1)
            {
                retVal = RFIDStatus.OK;
            }
            else
            {
                retVal = RFIDStatus.FAILED;
            }

            return (retVal);
        }

        public RFIDStatus GetModulePowerSetting(ref double readPower, ref double writePower)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, 
                               ReaderSubsystem.RFID_Controller, (byte)SensorCommands.GET_ANT_POWER_LEVELS);

            // The reply carries signed hundredths, in bytes 2-3 for read power and 4-5 for write
            // power. 0x0A 0xBE reads back as 27.5.
            int iReadPower = ToSignedInt(responseBuffer[2], responseBuffer[3]);
            
            readPower = iReadPower / 100.0;

            int iWritePower = ToSignedInt(responseBuffer[4], responseBuffer[5]);

            
            writePower = iWritePower / 100.0;

            return (RFID.Reader.RFIDStatus.OK);
        }

        public RFIDStatus GetPowerSetting(ref double[] readPower, ref double[] writePower)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, 
                          ReaderSubsystem.RFID_Module, (byte)ModuleCommands.GET_ANTENNA_POWER);

            // Always reads four 5-byte records at offsets 2 + 5i, so both arrays need at least
            // four entries whatever the reader reports.
            for (int ii = 0; ii < 4; ii++)
            {
                int iReadPower = ToSignedInt(responseBuffer[2 + (ii * 5)], responseBuffer[3 + (ii * 5)]);

                readPower[ii] = iReadPower / 100.0;

                int iWritePower = ToSignedInt(responseBuffer[4 + (ii * 5)], responseBuffer[5 + (ii * 5)]);

                writePower[ii] = iWritePower / 100.0;
            }

            return (RFID.Reader.RFIDStatus.OK);
        }

        public RFIDStatus GetPowerSetting(out int numberOfAntennas, ref double[] readPower, ref double[] writePower)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                          ReaderSubsystem.RFID_Module, (byte)ModuleCommands.GET_ANTENNA_POWER);

            // The count comes from the reply size: one leading byte plus 5 bytes per antenna. So
            // 21 bytes means 4 antennas and 6 means 1, and both arrays must be at least that long.
            numberOfAntennas = (bytesRead - 1) / 5;
            for (int ii = 0; ii < numberOfAntennas; ii++)
            {
                int iReadPower = ToSignedInt(responseBuffer[2 + (ii * 5)], responseBuffer[3 + (ii * 5)]);

                readPower[ii] = iReadPower / 100.0;

                int iWritePower = ToSignedInt(responseBuffer[4 + (ii * 5)], responseBuffer[5 + (ii * 5)]);

                writePower[ii] = iWritePower / 100.0;
            }

            return (RFID.Reader.RFIDStatus.OK);
        }


        #endregion

        #region Antenna Port Commands

        public RFIDStatus SetActiveAntenna(UInt32 antennaId)
        {
            byte[] requestData = new byte[3];
            requestData[0] = 0x00;
            requestData[1] = 0x00;
            // One-hot: antenna 0 becomes 0x01 and antenna 3 becomes 0x08. Only ids 0 to 7 fit the
            // byte; a larger id sends 0.
            requestData[2] = (byte)(1 << (int)antennaId);
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                ReaderSubsystem.RFID_Module, (byte)ModuleCommands.SET_ACTIVE_ANTENNA, requestData, 3);

            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        public RFIDStatus GetActiveAntenna(ref UInt32 activeAntenna)
        {
            RFIDStatus retVal = RFIDStatus.OK;
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                ReaderSubsystem.RFID_Module, (byte)ModuleCommands.GET_ACTIVE_ANTENNA);

            // Reverses the one-hot mask from byte 1. Any other value, including several bits set,
            // yields 0xFFFFFFFF and FAILED.
            switch (responseBuffer[1])
            {
                case 0x00000001:
                    activeAntenna = 0x00;
                    break;
                case 0x00000002:
                    activeAntenna = 0x01;
                    break;
                case 0x00000004:
                    activeAntenna = 0x02;
                    break;
                case 0x00000008:
                    activeAntenna = 0x03;
                    break;
                default:
                    activeAntenna = 0xFFFFFFFF;
                    retVal = RFIDStatus.FAILED;
                    break;
            }

            return (retVal);
        }

        #endregion

        #region Module Temperature Commands

        public RFIDStatus GetTemperatureProtect(ref Boolean tempProtectOn)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_TEMP_PROTECT);

            tempProtectOn = (responseBuffer[0] == 0x01);

            return RFIDStatus.OK;

        }

        public RFIDStatus GetModuleTemperature(ref double moduleTemperature)
        {
            RFIDStatus retVal = RFIDStatus.OK;
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_MODULE_TEMP);

            if (responseBuffer[0] == 1)
            {
                // Signed hundredths: 0x09 0xC4 is 2500, reported as 25.0.
                int iTemperature = ToSignedInt(responseBuffer[1], responseBuffer[2]);

                moduleTemperature = iTemperature / 100.0;
                retVal = RFIDStatus.OK;
            }
            else
            {
                // -600 marks a failed read. No 16-bit reply can produce it, since the valid range
                // is -327.68 to 327.67.
                moduleTemperature = -600;
                retVal = RFIDStatus.FAILED;
            }

            return (retVal);
        }

        #endregion

        #region GEN2 Parameter Commands

        public RFIDStatus GetGen2Params(ref byte[] gen2Params)
        {
            RFIDStatus retVal = RFIDStatus.OK;

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_GEN2_PARAMS);

            // Exactly 8 bytes are required, and the caller's array must hold at least 8.
            if (bytesRead == 8)     // expecting to receive 8 bytes
            {
                for (int ii = 0; ii < 8; ii++)
                {
                    gen2Params[ii] = responseBuffer[ii];
                }
            }
            else
            {
                retVal = RFIDStatus.FAILED;
            }

            return (retVal);
        }

        public RFIDStatus SetGen2Params(byte[] gen2Params)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.SET_GEN2_PARAMS, gen2Params, gen2Params.Length);

            return ((bytesRead == 1 && responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        public RFIDStatus SetSessionParameter(byte sessionParam)
        {
            byte[] gen2Params = new byte[8];
            RFIDStatus result;

            // Read-modify-write: all eight parameters are fetched so that only the session bits
            // change when they are written back.
            result = this.GetGen2Params(ref gen2Params);
            if (result != RFIDStatus.OK)
                return result;
            byte mask = 0xCF;       // Mask for the Query command's Session Bits
            gen2Params[3] = (byte)(gen2Params[3] & mask);

            // The sessionNum is in bits 5-4.
            byte sessionNum = (byte)(sessionParam << 4);

            // Add the passed in session parameter to byte (without altering its other bits)
            gen2Params[3] = (byte)(gen2Params[3] | sessionNum);

            // sessionParam must be 0 to 3, which shifted into bits 5-4 gives, for example, 0x20
            // for 2. Larger values would reach bits 6 and 7.
            return (this.SetGen2Params(gen2Params));
        } // End, Public, SetSessionParameter

        #endregion

        #region Search Mode Commands

        public RFIDStatus GetSearchMode(out byte searchMode)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_SEARCH_MODE);

            // Byte 0 is the status flag and byte 1 the mode, SearchModeDual or SearchModeSingle.
            searchMode = responseBuffer[1];
            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        public RFIDStatus SetSearchMode(byte searchMode)
        {
            byte[] args = new byte[2];
            args[0] = 0x01; args[1] = searchMode;
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.SET_SEARCH_MODE, args, 2);

            // Success needs a reply of exactly one byte holding 1.
            return ((bytesRead == 1 && responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        #endregion

        #region Link Params Commands

        public RFIDStatus GetLinkParams(ref byte linkParams)
        {
            RFIDStatus retVal = RFIDStatus.FAILED;
            byte[] args = new byte[2];
            args[0]=0x00;
            args[1]=0x00;

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_LINK_PARAMS, args, 2);

            // Needs exactly 3 reply bytes; on any other length linkParams is left unchanged and
            // FAILED returned.
            if (bytesRead == 3)
            {
                linkParams = responseBuffer[2];
                retVal = ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
            }

            return retVal;

        }

        public RFIDStatus SetLinkParams(byte linkParams, Boolean save)
        {
            byte[] args = new byte[3];
            args[0] = 0x00;
            // Byte 1 is 1 when the setting is to be saved.
            args[1] = (byte)(save ? 0x01 : 0x00);
            args[2] = linkParams;
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.SET_LINK_PARAMS, args, 3);

            return ((bytesRead == 1 && responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        #endregion

        #region Region Setting Commands

        public RFIDStatus GetRegionSetting(out byte regionSetting)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_REGION_SETTING);

            // regionSetting is 0 whenever the reply is not exactly 2 bytes.
            if (bytesRead == 2)
                regionSetting = responseBuffer[1];
            else
                regionSetting = 0;

            return ((bytesRead == 2 && responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        public RFIDStatus GetRegionSetting(out string regionSetting)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_REGION_SETTING);

            // Region codes are single bits. Any code outside this table, such as 3, is reported as
            // a failure.
            Dictionary<int, string> regionNames = new Dictionary<int, string>()
            {
                { 1, "China (1)" },
                { 2, "China (2)" },
                { 4, "ETSI" },
                { 8, "FCC" },
                { 16, "Korea" },
                { 32, "Japan" }
            };

            regionSetting = "Unknown";

            if (bytesRead == 2)
            {
                // An unknown region code is reported as a failure
                if (!regionNames.TryGetValue(responseBuffer[1], out regionSetting))
                {
                    // TryGetValue sets the out value to null on a miss, so "Unknown" is restored
                    // here. Zeroing bytesRead then makes the return below FAILED.
                    regionSetting = "Unknown";
                    bytesRead = 0;
                }
            }

            return ((bytesRead == 2 && responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        #endregion

        #region SENSOR_CMD_GET_ANT_READ_GAP_TIMES

        /// <summary>
        /// Get the gap time, and read time
        /// </summary>
        /// <param name="readTime">Time in milliseconds an antenna will read</param>
        /// <param name="gapTime">Length of the dead period between antenna reads</param>
        /// <returns></returns>
        public RFIDStatus GetReadGapTimes(ref UInt16 readTime, ref UInt16 gapTime)
        {
            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_ANT_READ_GAP_TIMES);

            // Both times arrive big-endian: 0x01 0xF4 is 500.
            readTime = (UInt16)((responseBuffer[0] << 8) | (responseBuffer[1]));
            gapTime  = (UInt16)((responseBuffer[2] << 8) | (responseBuffer[3]));

            return RFIDStatus.OK;
        }

        #endregion

        #region SENSOR_CMD_SET_ANT_READ_GAP_TIMES

        /// <param name="readTime">Time in milliseconds an antenna will read</param>
        /// <param name="gapTime">Length of the dead period between antenna reads</param>
        public RFIDStatus SetReadGapTimes(UInt16 readTime, UInt16 gapTime)
        {
            byte[] args = new byte[4];

            // Sent big-endian, the layout GetReadGapTimes decodes.
            args[0] = (byte)(readTime >> 8);
            args[1] = (byte)(readTime & 0xFF);
            args[2] = (byte)(gapTime >> 8);
            args[3] = (byte)(gapTime & 0xFF);

            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.SET_ANT_READ_GAP_TIMES, args, 4);

            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        #endregion

        #region SENSOR_CMD_GET_ANT_READ_SEQUENCE

        /// <param name="antennaSequence"></param>
        /// <param name="sequenceLength"></param>
        /// <returns></returns>
        public RFIDStatus GetReadSequence(ref byte[] antennaSequence, ref byte sequenceLength)
        {
            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                 (byte)SensorCommands.GET_ANT_READ_SEQUENCE);

            sequenceLength = responseBuffer[0];

            // Copies antennaSequence.Length bytes from reply byte 1 onward, independent of
            // sequenceLength.
            for (int i = 0; i < antennaSequence.Length; i++)
                antennaSequence[i] = responseBuffer[i + 1];

            return RFIDStatus.OK;
        }

        #endregion

        #region SENSOR_CMD_SET_ANT_READ_SEQUENCE

        /// <summary>
        /// Set antenna sequence for the reader.        
        /// </summary>
        /// <param name="antennaSequence">indeces in this array represent antenna numbers.  Values in this array dictate the absolute index of the sequence as a whole.</param>
        /// <param name="sequenceLength">length of the antenna sequence being used</param>
        /// <returns>RFID_OK</returns>

        public RFIDStatus SetReadSequence(byte[] antennaSequence, byte sequenceLength)
        {
            // Fixed 17-byte payload: a length byte plus 16 slots, with unused slots zeroed.
            // Lengths over 16 fail before anything is sent, and antennaSequence needs at least
            // sequenceLength entries.
            byte[] args = new byte[17];
            if (sequenceLength > 16)
                return RFIDStatus.FAILED;

            args[0] = sequenceLength;

            for (int i = 0; i < 16; i++)
            {
                if (i < sequenceLength)
                {
                    args[i + 1] = antennaSequence[i];
                }
                else
                {
                    args[i + 1] = 0x00;
                }
            }

            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                                    (byte)SensorCommands.SET_ANT_READ_SEQUENCE, args, 17);

            return (responseBuffer[0] == 1 ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        #endregion

        #region SENSOR_CMD_GET_ENV_RSSI

        public RFIDStatus GetRSSI(ref double envRSSI)
        {
            RFIDStatus retVal = RFIDStatus.OK;
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_ENV_RSSI);

            if (responseBuffer[0] == 1)
            {
                // Signed tenths: 0xFC 0x18 is -1000, reported as -100.0.
                int iRSSI = ToSignedInt(responseBuffer[1], responseBuffer[2]);

                envRSSI = iRSSI / 10.0;
                retVal = RFIDStatus.OK;
            }
            else
            {
                // -900 marks a failed read, matching the -900.0 ReadNextTag gives for a missing
                // RSSI.
                envRSSI = -900;
                retVal = RFIDStatus.FAILED;
            }

            return (retVal);
        }

        #endregion

        #region GET_PORT_RETURN_LOSS

        public RFIDStatus GetPortReturnLoss(ref double returnLoss, uint antennaNumber)
        {
            RFIDStatus retVal = RFIDStatus.FAILED;

            // Ascending raw thresholds. A raw value in [returnLosses[i], returnLosses[i+1]) maps
            // to -25 + i.
            ushort[] returnLosses = {0, 0, 0, 1, 2, 5, 7, 8, 16, 278, 285, 294, 305, 318, 588,
                           608, 884, 1163, 1445, 1731, 2278, 2559, 3071, 3839, 
                           4351, 5375, 6143, 7423, 8703, 9983, 11775, 13567, 
                           15615, 18175, 20735, 24063, 27391, 31487, 35839,
                           40703, 46335, 52479, 59391, 65535};

            // The antenna is selected before the query so the reading belongs to antennaNumber.
            // That antenna stays active afterwards.
            retVal = this.SetActiveAntenna(antennaNumber);
            if (retVal != RFIDStatus.OK)
                return retVal;

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_PORT_RETURN_LOSS);

            // -999.9 remains when the status byte is not 1 or no bracket matches.
            returnLoss = -999.9;

            if (responseBuffer[0] == 1)
            {
                retVal = RFIDStatus.OK;
                ushort actualReturnLoss = (ushort)((responseBuffer[1] << 8) | responseBuffer[2]);

                // 65535 is the last table entry, which no bracket covers, so it is handled on its
                // own.
                if (actualReturnLoss == 65535)
                {
                    // No point in continuing, its above our range so just make it 18
                    returnLoss = 18.0;
                }
                else
                {
                   // Raw 300 lies between 294 (index 11) and 305 (index 12), giving -25 + 11 =
                   // -14. Because of the three leading zeros, raw 0 first matches at index 2,
                   // giving -23.
                   for (int i = 0; i < returnLosses.Length - 1; i++)
                   {
                        if (returnLosses[i] <= actualReturnLoss && actualReturnLoss < returnLosses[i+1])
                        {
                            returnLoss = -25 + i;
                            break;
                        }
                   }

                }

            }

            return (retVal);

        }

        #endregion

        #region GET_CONNECTED_ANTENNAS

        public RFIDStatus GetConnectedAntennas(out Int32 AntennaCount, out Boolean [] AntennaIsConnected)
        {
            RFIDStatus retVal = RFIDStatus.FAILED;
            ReaderConfig readerConfig = null;

            AntennaCount = 0;
            AntennaIsConnected = new Boolean[0];

            retVal = this.GetReaderConfiguration(out readerConfig);
            if (retVal == RFIDStatus.OK)
            {
                AntennaCount = readerConfig.numberOfAntennas;
                AntennaIsConnected = new Boolean[AntennaCount];

                // Stops at the first failed port; that entry and all later ones stay false. Each
                // pass also changes the active antenna.
                for (int i = 0; i < AntennaCount && retVal == RFIDStatus.OK; i++)
                {
                    double returnLoss = -999;
                    retVal = this.GetPortReturnLoss(ref returnLoss, (uint)i);
                    if (retVal == RFIDStatus.OK)
                    {
                        // Below 17.0 counts as connected. The 18.0 given for a 65535 reading
                        // counts as not connected.
                        AntennaIsConnected[i] = (returnLoss < 17.0);
                    }
                }
            }

            return (retVal);

        }

        #endregion

        #region SENSOR_CMD_GET_READER_SERIAL_NUMBER

        public RFIDStatus GetSerialNumber(ref string SerialNumber)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, 
                                ReaderSubsystem.RFID_Controller, (byte)SensorCommands.GET_SERIAL_NUMBER);

            // Count the zero bytes in the report and leave them out of the string length.
            int numBadChars = 0;
            // Zeros are counted anywhere in the reply but removed from the end, so the result is
            // right when they all trail the text. Twelve bytes with 4 trailing zeros give an
            // 8-byte string.
            for (int ii = 0; ii < bytesRead; ii++)
            {
                if (responseBuffer[ii] == 0x00)
                    numBadChars++;
            }

            SerialNumber = Encoding.UTF8.GetString(responseBuffer, 0, bytesRead - numBadChars);

            return RFIDStatus.OK;
        }

        #endregion

        #region SENSOR_CMD_SET_READER_NAME

        public RFIDStatus SetReaderName(string readerName)
        {

            // Despite efforts, name can't be longer than 31 characters
            if (readerName.Length > 31)
                return RFIDStatus.FAILED;

            // The 31 limit counts characters. The terminating zero added below makes the payload
            // one byte longer than the UTF-8 name.
            byte[] nameVal = Encoding.UTF8.GetBytes(readerName);
            int strSize = nameVal.Length + 1;
            byte[] aName = new byte[strSize];
            bool oldVersion = false;


            for (int i = 0; i < nameVal.Length; i++)
                aName[i] = nameVal[i];

            aName[nameVal.Length] = 0x00;


            // See if newer variant works; if not, try original
            try
            {
                // A BadCommandException for SET_READER_NAME triggers one retry with
                // depSET_READER_NAME; any other exception propagates.
                this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                                        (byte)SensorCommands.SET_READER_NAME, aName, strSize);
            }
            catch (RFID.ReaderComm.BadCommandException)
            {
                oldVersion = true;
            }

            if (oldVersion == true)
            {
                this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                                        (byte)SensorCommands.depSET_READER_NAME, aName, strSize);
            }

            // The status is byte 0 of whichever reply arrived last.
            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        } // End, Public, SetReaderName

        #endregion

        #region SENSOR_CMD_GET_IPV4_CONFIG

        public RFIDStatus GetIpV4Info(ref Boolean usingDHCP, ref byte[] IPv4Address, ref byte[] ipv4Netmask,
            ref byte[] ipv4Gateway, ref byte[] ipv4DNSServer, ref UInt16 sensorPort)
        {
            // Earlier firmware versions may send back less.
            // If fewer than 16 bytes came back, clear the addresses and turn off DHCP
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_IPV4_CONFIG);

            // Replies under 16 bytes zero all four addresses and clear usingDHCP; sensorPort is
            // left unchanged.
            if (bytesRead < 16)
            {
                for (int i = 0; i < 4; i++)
                {
                    IPv4Address[i] = 0;
                    ipv4Netmask[i] = 0;
                    ipv4Gateway[i] = 0;
                    ipv4DNSServer[i] = 0;
                }

                usingDHCP = false;
            }   // if bytesRead < 16
            else
            {
                // Address, netmask, gateway and DNS server take four bytes each. A DHCP flag
                // follows at byte 16, then a big-endian port at 17-18. All four arrays need at
                // least 4 entries.
                for (int i=0; i<4; i++)
                {
                    IPv4Address[i] = responseBuffer[i];
                    ipv4Netmask[i] = responseBuffer[i + 4];
                    ipv4Gateway[i] = responseBuffer[i + 8];
                    ipv4DNSServer[i] = responseBuffer[i + 12];
                }

                // With exactly 16 bytes, usingDHCP keeps its incoming value. The port is read only
                // from a 19-byte reply.
                if (bytesRead >= 17)
                    usingDHCP = (responseBuffer[16] == 0x01);

                if (bytesRead == 19)
                    sensorPort = (ushort)((responseBuffer[17] << 8) | (responseBuffer[18]));
            } // if bytesRead >=16

            return RFIDStatus.OK;
        }

        #endregion

        #region SENSOR_CMD_SET_IPV4_CONFIG

        public RFIDStatus SetIpV4Info(Boolean useDHCP, string ipAddress, string netmask, string gateway, string dnsServer,
            UInt16 sensorPort)
        {
            // The same 19-byte layout GetIpV4Info decodes.
            byte[] args = new byte[19];

            // Load the string-form addresses into native format, then get the byte-form of the data
            System.Net.IPAddress IPv4 = System.Net.IPAddress.Parse(ipAddress);
            // IPAddress.Parse throws FormatException for text that is not an address, before
            // anything is sent. Only the first four bytes of each address are copied, so each must
            // be IPv4.
            byte[] IPv4Address = IPv4.GetAddressBytes();
            
            System.Net.IPAddress Mask = System.Net.IPAddress.Parse(netmask);
            byte[] NetMask = Mask.GetAddressBytes();

            System.Net.IPAddress Gateway = System.Net.IPAddress.Parse(gateway);
            byte[] GatewayIP = Gateway.GetAddressBytes();

            System.Net.IPAddress DNSServer = System.Net.IPAddress.Parse(dnsServer);
            byte[] DNSServerIP = DNSServer.GetAddressBytes();


            // Load the byte-form of the addresses into the transaction buffer
            for (int i = 0; i < 4; i++)
            {
                args[i]      = IPv4Address[i];
                args[i + 4]  = NetMask[i];
                args[i + 8]  = GatewayIP[i];
                args[i + 12] = DNSServerIP[i];
            }

            // Handle the DHCP setting and the port
            args[16] = (byte)(useDHCP ? 0x01 : 0x00);
            // Port high byte first: 5000 becomes 0x13 0x88.
            args[17] = (byte) ((sensorPort >> 8) & 0xff);
            args[18] = (byte) ((sensorPort ) & 0xff);

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.SET_IPV4_CONFIG, args, 19);

            // If the IP address or port changed, we need to reset this object so any future 
            // calls go to the right place
            if (bytesRead > 0 && responseBuffer[0] == 1)
            {
                // Shutdown comes before SetIPv4CommLink, so the old link is closed before the new
                // one is set up.
                this.client.Shutdown();
                this.SetIPv4CommLink(ipAddress, sensorPort);
                return RFIDStatus.OK;
            }

            return RFIDStatus.FAILED;

        }   // End, Public Method, SetIPv4Info

        #endregion

        #region SENSOR_CMD_GET_HEARTBEAT_CONFIG

        public RFIDStatus GetHeartbeatConfig(ref byte[] IPv4Address, ref UInt32 portNumber,
            ref UInt32 interval, ref UInt32 count)
        {
            RFIDStatus retVal = RFIDStatus.OK;
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_HEARTBEAT_CONFIG);

            // If fewer than 12 bytes came back, clear everything.  Earlier firmware versions send no count.
            if (bytesRead < 12)
            {
                // Short replies zero the address, port and interval, set count to 0xFFFFFFFF and
                // return FAILED.
                for (int i = 0; i < 4; i++)
                {
                    IPv4Address[i] = 0;
                    portNumber = 0;
                    interval = 0;
                    count = 0xFFFFFFFF;
                    retVal = RFIDStatus.FAILED;
                } // End, for
            }   // End, if bytesRead < 12
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    IPv4Address[i] = responseBuffer[i];
                }
                // Port and interval are 4-byte big-endian fields at offsets 4 and 8. Count at 12
                // is read only from a 16-byte reply; with 12 to 15 bytes it is left unchanged.
                portNumber = ToUnsignedInt(responseBuffer, 4);
                interval = ToUnsignedInt(responseBuffer, 8);

                if (bytesRead == 16)
                    count = ToUnsignedInt(responseBuffer, 12);
            }   // End, else, bytesRead >= 12

            return retVal;

        }   // End, Public Method, GetHeartbeatConfig

        #endregion

        #region SENSOR_CMD_SET_HEARTBEAT_CONFIG

        public RFIDStatus SetHeartbeatConfig(byte[] IPv4Address, UInt16 portNumber, UInt32 interval, UInt32 hbCount)
        {
            byte[] args = new byte[16];

            for (int i=0; i<4; i++)
            {
                args[i] = IPv4Address[i];
                // Each value goes out as 4 big-endian bytes. The 16-bit port fills only the last
                // two, so 5000 becomes 00 00 13 88.
                args[i + 4] = (byte)((portNumber >> (3-i) * 8) & 0xff);
                args[i + 8] = (byte)((interval   >> (3-i) * 8) & 0xff);
                args[i + 12]= (byte)((hbCount    >> (3-i) * 8) & 0xff);
            }

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.SET_HEARTBEAT_CONFIG, args, 16);

            return ((bytesRead == 1 && responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        } // End, Public Method, SetHeartbeatConfig

        #endregion

        #region SENSOR_CMD_GET_DEVICE_LOCATOR_STATE

        // Get the current state of the locator signal (flashing lights)
        public RFIDStatus GetLocatorSignalStatus(ref Boolean LocatorSignalActive)
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_DEVICE_LOCATOR_STATE);

            // A byte 0 of 1 means active; any other value reads as inactive.
            LocatorSignalActive = (responseBuffer[0] == 1) ? true : false;

            return RFIDStatus.OK;
        } // End, Public Method, GetLocatorSignalStatus

        #endregion

        #region SENSOR_CMD_SET_DEVICE_LOCATOR_STATE

        // Turn on or off the locator signal 
        public RFIDStatus SetLocatorSignalStatus(Boolean newSignalStatus)
        {
            byte[] args = new byte[1];
            args[0] = (byte)(newSignalStatus ? 0x01 : 0x00);

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.SET_DEVICE_LOCATOR_STATE, args, 1);
            
            // The reply is not examined; OK is returned whatever the reader answers.
            return RFIDStatus.OK;
        } // End, Public Method, SetLocatorSignalStatus

        #endregion


        #region SENSOR_CMD_GET_TEMP_NOTIFICATION_SETUP

        public RFIDStatus GetTempNotificationSetup(ref UInt16 notificationInterval, ref UInt16 alertInterval, 
            ref double warningThreshold, ref double alertThreshold)
        {
            RFIDStatus retVal = RFIDStatus.OK;
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_TEMP_NOTIFICATION_SETUP);

            // Exactly 8 bytes are required; otherwise every output is zeroed and FAILED returned.
            if (bytesRead == 8)
            {
                notificationInterval = (UInt16)(responseBuffer[0] << 8 | responseBuffer[1]);
                alertInterval = (UInt16)(responseBuffer[2] << 8 | responseBuffer[3]);
                // Thresholds are unsigned hundredths: 0x11 0xC6 is 4550, reported as 45.5.
                warningThreshold = ((UInt16)(responseBuffer[4] << 8 | responseBuffer[5])) / 100.0;
                alertThreshold = ((UInt16)(responseBuffer[6] << 8 | responseBuffer[7])) / 100.0;
            }
            else
            {
                notificationInterval = 0;
                alertInterval = 0;
                warningThreshold = 0;
                alertThreshold = 0;
                retVal = RFIDStatus.FAILED;
            }
            return retVal;

        } // End, Public Method, GetTempNotificationSetup

        #endregion

        #region SENSOR_CMD_SET_TEMP_NOTIFICATION_SETUP

        public RFIDStatus SetTempNotificationSetup(UInt16 notificationInterval, UInt16 alertInterval, 
            double warningThreshold, double alertThreshold)
        {
            int offset = 0;
            byte[] args = new byte[8];

            args[offset++] = (byte)((notificationInterval >> 8) & 0xff);
            args[offset++] = (byte)((notificationInterval) & 0xff);
            
            args[offset++] = (byte)((alertInterval >> 8) & 0xff);
            args[offset++] = (byte)((alertInterval) & 0xff);

            // The same hundredths scale, truncated by the cast: 45.5 becomes 4550. Only 0 to
            // 655.35 fit the ushort.
            ushort tempThreshold = (ushort)(warningThreshold * 100);
            args[offset++] = (byte)((tempThreshold >> 8) & 0xff);
            args[offset++] = (byte)((tempThreshold) & 0xff);

            tempThreshold = (ushort)(alertThreshold * 100);
            args[offset++] = (byte)((tempThreshold >> 8) & 0xff);
            args[offset++] = (byte)((tempThreshold) & 0xff);

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.SET_TEMP_NOTIFICATION_SETUP, args, 8);

            return ((bytesRead == 1 && responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        } // End, Public Method, SetTempNotificationSetup

        #endregion

        #region SENSOR_CMD_SAVE_CONFIGURATION

        public RFIDStatus SaveCurrentConfiguration()
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.SAVE_CURRENT_CONFIG);

            return ((bytesRead == 1 && responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        #endregion

        #region SENSOR_CMD_RESTORE_SAVED_CONFIGURATION

        public RFIDStatus RestoreSavedConfiguration()
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.RESTORE_SAVED_CONFIG);

            if (bytesRead > 0 && responseBuffer[0] == 1)
            {
                // The client stays allocated after Shutdown, so SetIPv4CommLink can rebuild the
                // link, as SetIpV4Info does.
                this.client.Shutdown();
                return RFIDStatus.OK;
            }

            return RFIDStatus.FAILED;
        } // End, Public Method, RestoreSavedConfiguration

        #endregion

        #region SENSOR_CMD_RESET_TO_DEFAULT_CONFIG

        public RFIDStatus ResetToDefaultConfiguration()
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.RESET_TO_DEFAULT_CONFIG);

            if (bytesRead > 0 && responseBuffer[0] == 1)
            {
                // As in RestoreSavedConfiguration, the link is closed only on a successful reply.
                this.client.Shutdown();
                return RFIDStatus.OK;
            }

            return RFIDStatus.FAILED;
        } // End, Public Method, ResetToDefaultConfiguration

        #endregion


        #region SENSOR_CMD_REBOOT_DEVICE

        public RFIDStatus Reboot()
        {
            // No reply is awaited, and the link is closed straight away.
            this.client.SendMessageNoReply(ReaderSubsystem.RFID_Controller, (byte)SensorCommands.REBOOT_DEVICE, null, 0);

            // Force a shutdown
            this.client.Shutdown();
            return RFIDStatus.OK;
        }

        #endregion



        #region GPIO Commands

        public RFIDStatus GetGPIOSetup(ref byte gpioSetup)
        {
            byte[] args = new byte[1];
            args[0] = 0xFF;

            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.GET_GPIO, args, 1);

            // Byte 0 is the status flag; the setup value is in byte 2.
            gpioSetup = responseBuffer[2];
            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);

        } // End, Public, GetGPIOSetup

        public RFIDStatus SetGeneralPurposeOutputs(byte newGPOs)
        {
            byte[] args = new byte[2];
            args[0] = 0x0F;
            args[1] = newGPOs;

            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.SET_GPIO, args, 2);

            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        } // End, Public, SetGeneralPurposeOutputs

        #endregion

        #region 24V Output Commands

        #region SENSOR_CMD_GET_24V_STATUS

        /// <summary>
        /// Get the current and startup state of the 24V output port
        /// </summary>
        /// <param name="b24VState">Current state of the 24V output port</param>
        /// <param name="b24VStateOnStartup">State of the 24V output port on next startup</param>
        /// <returns></returns>
        public RFIDStatus Get24VStatus(ref Boolean b24VState, ref Boolean b24VStateOnStartup)
        {
            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_24V_OUTPUT_STATE);

            // Byte 0 is the current state and byte 1 the startup state. No status byte is checked,
            // so OK is always returned.
            b24VState = responseBuffer[0] == 1 ? true : false;
            b24VStateOnStartup = responseBuffer[1] == 1 ? true : false;

            return RFIDStatus.OK;
        }

        #endregion

        #region SENSOR_CMD_SET_24V_STATUS

        /// <summary>
        /// Set the current and/or startup state of the 24V output port.
        /// </summary>
        /// <param name="b24VActive">New current state of the 24v outpt port</param>
        /// <param name="b24VActiveOnStartup">New state of the 24V outpt port on startup.  
        ///     Specify true to activate it on the next reader reboot.</param>
        public RFIDStatus Set24VStatus(Boolean b24VActive, Boolean b24VActiveOnStartup)
        {
            byte[] args = new byte[2];

            args[0] = (byte)(b24VActive ? 0x01 : 0x00);
            args[1] = (byte)(b24VActiveOnStartup ? 0x01 : 0x00);

            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.SET_24V_OUTPUT_STATE, args, 2);
            
            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        #endregion

        #endregion


        #region Inventory Filter Commands

        public RFIDStatus SetInventoryFilter(byte maskBank, UInt16 maskStartBitAddress,
            UInt16 maskBitLength, byte[] mask, Boolean makePersistent)
        {
            // The mask length is in bits, rounded up to whole bytes. 12 bits need 2 bytes, making
            // an 8-byte payload, and mask must hold that many bytes.
            int numMaskBytes = (maskBitLength + 7) / 8;
            int bufferSize = numMaskBytes + 6;
            byte[] args = new byte[bufferSize];
            args[0] = (byte)(makePersistent ? 0x01 : 0x00);
            args[1] = maskBank;
            args[2] = (byte)((maskStartBitAddress >> 8) & 0xFF);
            args[3] = (byte)((maskStartBitAddress) & 0xFF);
            args[4] = (byte)((maskBitLength >> 8) & 0xFF);
            args[5] = (byte)((maskBitLength) & 0xFF);

            for (int i = 0; i < numMaskBytes; i++)
            {
                args[i + 6] = mask[i];
            }

            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.SET_INVENTORY_FILTER, args, bufferSize);

            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        public RFIDStatus ClearInventoryFilter(Boolean makePersistent)
        {
            // With length 0 no mask bytes are read, so the null mask is never touched.
            return (this.SetInventoryFilter(0, 0, 0, null, makePersistent));
        }

        #endregion


        #region Tag Reading Commands

        /// <summary>
        /// Asynchronously read tags.  Tags are returning through the callback for tag data.
        /// </summary>
        public RFIDStatus StartContinuousRead()
        {
            // Setting the signal wakes the worker, which then drains replies through ReadNextTag.
            // Without a callback, the caller must call ReadNextTag itself until it returns DONE.
            byte[] args = new byte[2];

            // Release any background worker that might be waiting on a signal
            if (this.continuousReadCallback != null)
                continuousReadSignal.Set();

            args[0] = 0x00;
            args[1] = 0x00;

            // Squirrel away the receive timeout and turn it into an indefintie wait.
            // In case no background thread is reading, our next send won't be able to receive 
            // the IAV byte necessary to complete
            this.savedReceiveTimeout = this.client.ReceiveTimeout;
            // Infinite, so a quiet stretch between tag reports does not end the receive.
            // ResetReceiveTimeout restores the saved value once reading has stopped.
            this.client.ReceiveTimeout = System.Threading.Timeout.Infinite;

            // No reply is awaited here; tag reports are collected afterwards through ReadNextTag.
            this.client.SendMessageNoReply(ReaderSubsystem.RFID_Module, (byte)ModuleCommands.CONTINUOUS_TAG_READ, args, 2);


            return RFIDStatus.OK;

        } // End, Public Method, StartContinuousRead

        /// <summary>
        /// Background worker thread to perform continuous reading.  This thread is kicked off when a continuous
        /// reading callback is established.  It's responsible for posting tag response messages to the appropriate
        /// callback.  Once suspended by the Windows environment (while awaiting more tages), it is awaked when
        /// ReadNextTag receivesn the IAV that comes from a STOP_CONTINUOUS command.
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">Unused</param>
        private void ReadContinuous_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker ends at once when no callback is set. SetTagReadCallback starts it again,
            // since IsBusy is then false.
            if (continuousReadCallback == null)
            {
                System.Console.WriteLine("crb == null");
                return;
            }

            while (true)
            {
                // Start out waiting for a client to request a continuous tag read.
                // Once we get the OK, clear the signal for next time
                continuousReadSignal.WaitOne();
                // Reset right after waking, so once this session ends with DONE the worker blocks
                // again until the next StartContinuousRead.
                continuousReadSignal.Reset();

                TagReadInfo tri = new TagReadInfo();

                // Loops until DONE arrives. OK and FAILED reports both go to the callback, and
                // reading continues after either.
                while (tri.status != RFIDStatus.DONE)
                {
                    // Checked before every receive, so CancelAsync from Shutdown stops the loop
                    // between reports, not during a blocking receive.
                    if (continuousReadWorker.CancellationPending == true)
                    {
                        e.Cancel = true;
                        return;
                    }

                    tri = new TagReadInfo();
                    tri.status = this.ReadNextTag(ref tri);

                    // Copied to a local so that a null stored by Shutdown between the check and
                    // the call is never invoked. A null ends the worker.
                    TagReadHandler handler = continuousReadCallback;
                    if (handler == null)
                        return;
                    // Locking on the delegate instance serializes delivery with any other code
                    // that locks the same instance.
                    lock (handler)
                    {
                        handler(tri);
                    }


                } // End, while tri.status != done
            }
        }

        /// <summary>
        /// Read the next tag reported.  If the reader is currently performing a continuous tag
        /// read, tag read events are being sent as they are received during the inventory.  It's up to the
        /// user to call ReadNextTag to process these events.  Tag reads should not occur while continuous
        /// reading.
        /// </summary>
        /// <param name="readInfo">Receives the tag's EPC, PC, RSSI and the reporting antenna number.</param>
        /// <returns></returns>
        public RFIDStatus ReadNextTag(ref TagReadInfo readInfo)
        {
            RFIDStatus result = RFIDStatus.OK;

            try
            {
                // DoReceive is given both the tag-report opcode and STOP_CONTINUOUS_READ, so the
                // same call returns tag reports and the closing reply.
                int bytesRead = this.client.DoReceive(ref responseBuffer, maxResponseSize,
                    ReaderSubsystem.RFID_Module, (byte)ModuleCommands.CONTINUOUS_TAG_READ, 
                    (byte)ModuleCommands.STOP_CONTINUOUS_READ);

                // No Data means no tag was found.
                if (bytesRead == 0)
                {
                    // An empty receive returns OK, not FAILED. The EPC reads "No Data", and RSSI
                    // and antenna keep whatever the caller passed in.
                    readInfo.EPC = "No Data";
                    return result;
                }
                else
                {

                    // A single IAV byte ends the continuous read.
                    if (bytesRead == 1 && responseBuffer[0] == 0xAB)
                    {
                        // A lone 0xAB ends the stream. Setting clearedToSend here lets
                        // ClearedToSend report true again, so the next request can go out.
                        this.client.clearedToSend = true;
                        return RFIDStatus.DONE;
                    }

                    // If we don't have 1 byte, we should have five.  5 = 2 bytes PC + 2 bytes RSSI + 1 byte antenna port number
                    if (bytesRead > 5)
                    {
                        readInfo.PC = (UInt16)((responseBuffer[0] << 8) + responseBuffer[1]);
                        // The EPC sits between the 2-byte PC and the 3-byte RSSI-plus-antenna
                        // tail, so its length is bytesRead - 5. A 17-byte report gives a 12-byte
                        // EPC. BitConverter.ToString renders it as uppercase hex pairs joined by
                        // hyphens.
                        readInfo.EPC = BitConverter.ToString(responseBuffer, 2, bytesRead - 5);
                    }
                    else
                    {
                        // A 1-byte report other than 0xAB, or one of 2 to 5 bytes, is malformed.
                        // Processing goes on, so RSSI and antenna are still filled where the
                        // length allows.
                        readInfo.EPC = "Bad Response";
                        result = RFIDStatus.FAILED;
                    }
                }
                // -9000 stays when the report is too short to hold an RSSI. After the divide by
                // ten it gives -900.0, the same floor GetRSSI reports on failure.
                int iRSSI = -9000;
                    
                // The RSSI sits just before the antenna number at the end of the report.
                if (bytesRead > 3)
                    iRSSI = ToSignedInt(responseBuffer[bytesRead - 3], responseBuffer[bytesRead - 2]);
                else
                {   
                    readInfo.EPC = "Bad Response";
                    result = RFIDStatus.FAILED; 
                }

                // RSSI arrives in signed tenths: a raw 0xFE 0x0C is -500, reported as -50.0.
                readInfo.RSSI = iRSSI / 10.0;

                // Get the antenna ID
                if (bytesRead > 0)
                    readInfo.antennaNumber = responseBuffer[bytesRead - 1];
                else
                {
                    readInfo.EPC = "Bad Response";
                    result = RFIDStatus.FAILED;
                }

                
                } catch (RFID.ReaderComm.InvalidResponseException e)
                {
                    Console.WriteLine("ReadNextTag failed: " + e.Message);
                    // Both exception paths print and return FAILED instead of throwing, so the
                    // worker loop keeps running and passes the failure to the callback.
                    result = RFIDStatus.FAILED;
                }
                catch (Exception e)
                {
                    Console.WriteLine("ReadNextTag failed: " + e.Message);
                    result = RFIDStatus.FAILED;
                }

                return result;
        }

        public RFIDStatus ReadNextTag(ref string epc, ref double rssi, ref byte antennaNumber)
        {
            // Only EPC, RSSI and antenna are copied out; the PC is dropped.
            TagReadInfo readInfo = new TagReadInfo();
            RFIDStatus result = this.ReadNextTag(ref readInfo);

            epc = readInfo.EPC;
            rssi = readInfo.RSSI;
            antennaNumber = readInfo.antennaNumber;

            return (result);

        } // End, Public Method, ReadNextTag

        public RFIDStatus StopContinuousRead()
        {

            // No reply is awaited. The closing 0xAB arrives through ReadNextTag, which then
            // returns DONE.
            this.client.SendMessageNoReply(ReaderSubsystem.RFID_Module, (byte)ModuleCommands.STOP_CONTINUOUS_READ, null, 0);

            return RFIDStatus.OK;
        } // End, Public Method, StopContinuousRead

        /// <summary>
        /// Restore the receive timeout saved when continuous reading was started.
        /// </summary>
        /// <returns></returns>
        public RFIDStatus ResetReceiveTimeout()
        {
            // Call once the continuous read has finished. A second call sets the timeout to 0,
            // because the saved value is cleared here.
            this.client.ReceiveTimeout = this.savedReceiveTimeout;
            this.savedReceiveTimeout = 0;

            return RFIDStatus.OK;
        } // End, ResetReceiveTimeout

        /// <summary>
        /// Perform a synchronous read of tags.
        /// </summary>
        /// <param name="epc">A string containing the tag's EPC value</param>
        /// <param name="rssi">A double containing the receiving antenna's seen RSSI value</param>
        /// <param name="antennaNumber">The antenna number reporting the tag read</param>
        /// <returns></returns>
        public RFIDStatus ReadTag(ref string epc, ref double rssi, ref byte antennaNumber)
        {
            RFIDStatus result = RFIDStatus.OK;

            // force the duty cycle to single mode for a synchronous read; so args are 0, 100
            byte[] args = new byte[2];
            args[0] = 0x00;
            args[1] = 0x64;
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize,
                ReaderSubsystem.RFID_Module, (byte)ModuleCommands.READ_SINGLE_TAG, args, 2);

            // No Data means no tag was found
            if (bytesRead == 0)
            {
                epc = "No Data";
                result = RFIDStatus.FAILED;
            }
            else if (bytesRead > 3)
            {
                // 2 bytes PC, 2 bytes RSSI value, 1 byte antenna number.
                if (bytesRead > 5)
                    epc = BitConverter.ToString(responseBuffer, 2, bytesRead - 5);

                // The tail is laid out as in ReadNextTag: RSSI in bytes n-3 and n-2, antenna in
                // n-1. A 4- or 5-byte reply sets rssi and antennaNumber but leaves epc unchanged.
                int iRSSI = ToSignedInt(responseBuffer[bytesRead - 3], responseBuffer[bytesRead - 2]);

                // the data field for RSSI is 0.1XXXX for n - XXX
                rssi = iRSSI / 10.0;
                antennaNumber = responseBuffer[bytesRead - 1];
            } // End else, bytesRead > 3
            else
            {
                epc = "Bad Response";
                result = RFIDStatus.FAILED;
            }

            return result;

        } // End, ReadTag

        // Read tag data
      
        public RFIDStatus ReadTagData(UInt32 accessPassword, byte maskBank, UInt16 maskStartBit,
            UInt16 maskBitLength, byte[] mask, byte dataBank, UInt16 dataStartWord,
            UInt16 dataWordLength, ref ushort[] data, out byte errorCode)
        {
            // 14 fixed bytes: 4 password, 1 mask bank, 2 start bit, 2 bit length, 1 data bank, 2
            // start word, 2 word length. The mask bytes come on top, so a 20-bit mask adds 3 for
            // 17 in all.
            int bufferSize = 14 + ((maskBitLength + 7) / 8);
            byte[] args = new byte[bufferSize];
            // The password goes out big-endian: 0x12345678 becomes 12 34 56 78.
            int offset = 0;

            // Load in the access password
            for (; offset < 4; offset++)
                args[offset] = (byte)((accessPassword >> ((3 - offset) * 8)) & 0xFF);

            // Load in the mask region
            args[offset++] = maskBank;

            // Bank 0 sends a zero address and length and skips the mask bytes.
            if (maskBank == 0x00)
            {
                args[offset++] = (byte)(0x00);
                args[offset++] = (byte)(0x00);
                args[offset++] = (byte)(0x00);
                args[offset++] = (byte)(0x00);
            }
            else
            {
                args[offset++] = (byte)((maskStartBit >> 8) & 0xFF);
                args[offset++] = (byte)((maskStartBit) & 0xFF);
                args[offset++] = (byte)((maskBitLength >> 8) & 0xFF);
                args[offset++] = (byte)((maskBitLength) & 0xFF);

                for (int i = 0; i < ((maskBitLength + 7) / 8); i++)
                    args[offset++] = mask[i];
            }

            // Load in the data region
            args[offset++] = dataBank;  
            args[offset++] = (byte)(dataStartWord >> 8);
            args[offset++] = (byte)(dataStartWord & 0xFF);
            args[offset++] = (byte)(dataWordLength >> 8);
            args[offset++] = (byte)(dataWordLength & 0xFF);

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.READ_TAG_DATA, args, bufferSize);

            // Byte 1 carries the reader's error code even when byte 0 reports failure.
            errorCode = responseBuffer[1];

            if (responseBuffer[0] != 0x00)
            {
                // Words start at reply byte 4, high byte first, and data must hold dataWordLength
                // entries. Any nonzero status copies them, but only 1 returns OK.
                for (offset = 0; offset < dataWordLength; offset++)
                {
                    data[offset] = (UInt16)((responseBuffer[4 + (offset * 2)] << 8) | (responseBuffer[5 + (offset * 2)]));
                }
            }

            return (responseBuffer[0] == 0x01 ? RFIDStatus.OK : RFIDStatus.FAILED);
        } // End, Public, ReadTagData

        // Write tag data

        public RFIDStatus WriteTagData(UInt32 accessPassword, byte maskBank, UInt16 maskAddress,
            UInt16 maskLength, byte[] mask, byte dataBank, UInt16 dataAddress, UInt16 dataLength,
            UInt16[] data, out byte errorCode)
        {
            // The same header as ReadTagData plus two bytes per word. A 32-bit mask with 2 words
            // gives 14 + 4 + 4 = 22.
            int bufferSize = 14 + ((maskLength + 7) / 8) + (dataLength * 2);
            byte[] args = new byte[bufferSize];
            int offset = 0;

            // Load in the access password
            for (; offset < 4; offset++)
                args[offset] = (byte)((accessPassword >> ((3 - offset) * 8)) & 0xFF);

            // Load in the mask region
            args[offset++] = maskBank;

            // Load in the mask
            if (maskBank == 0x00)
            {
                args[offset++] = (byte)(0x00);       // Bit address
                args[offset++] = (byte)(0x00);
                args[offset++] = (byte)(0x00);       // Bit length
                args[offset++] = (byte)(0x00);
            }
            else
            {
                args[offset++] = (byte)((maskAddress >> 8) & 0xFF);       // Bit address
                args[offset++] = (byte)((maskAddress) & 0xFF);
                args[offset++] = (byte)((maskLength >> 8) & 0xFF);        // Bit length
                args[offset++] = (byte)((maskLength) & 0xFF);

                for (int i = 0; i < ((maskLength + 7) / 8); i++)
                    args[offset++] = mask[i];
            }

            // Load in the data region
            args[offset++] = dataBank;  
            args[offset++] = (byte)(dataAddress >> 8);
            args[offset++] = (byte)(dataAddress & 0xFF);
            args[offset++] = (byte)(dataLength >> 8);
            args[offset++] = (byte)(dataLength & 0xFF);

            for (int i = 0; i < dataLength; i++)
            {
                // data must hold dataLength entries, each sent high byte first.
                args[offset++] = (byte)((data[i] >> 8) & 0xFF);
                args[offset++] = (byte)((data[i]) & 0xFF);
            }

            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.WRITE_TAG_DATA, args, bufferSize);

            errorCode = responseBuffer[1];

            return (responseBuffer[0] == 1 ? RFIDStatus.OK : RFIDStatus.FAILED);
        } // End, Public, WriteTagData
       
        // Lock tag data

        public RFIDStatus LockTagData(UInt32 accessPassword, byte maskBank, UInt16 maskAddress,
            UInt16 maskLength, byte[] mask, RFIDLockState killPwdLock, RFIDLockState accessPwdLock ,
            RFIDLockState epcLock, RFIDLockState userDataLock, out byte errorCode)
        {

            // 12 fixed bytes, plus the bytes of the mask.
            int bufferSize = 12 + ((maskLength + 7) / 8);
            byte[] args = new byte[bufferSize];
            // Stays 0 when conflicting Lock and Unlock flags return FAILED before anything is
            // sent.
            errorCode = 0x00;
            int offset = 0;

            // Load in the access password
            for (; offset < 4; offset++)
                args[offset] = (byte)((accessPassword >> ((3 - offset) * 8)) & 0xFF);

            // Load in the mask region
            args[offset++] = maskBank;                    

            if (maskBank == 0x00)
            {
                args[offset++] = (byte)(0x00);       // Bit address
                args[offset++] = (byte)(0x00);
                args[offset++] = (byte)(0x00);       // Bit length
                args[offset++] = (byte)(0x00);
            }
            else
            {
                args[offset++] = (byte)((maskAddress >> 8) & 0xFF);       // Bit address
                args[offset++] = (byte)((maskAddress) & 0xFF);
                args[offset++] = (byte)((maskLength >> 8) & 0xFF);        // Bit length
                args[offset++] = (byte)((maskLength) & 0xFF);

                for (int i = 0; i < ((maskLength + 7) / 8); i++)
                    args[offset++] = mask[i];
            }

            // Lock kill password
            UInt32 lockSettings = 0;
			
            // Any lock state given means this region takes part in the lock
            if (killPwdLock != 0)
            {
                // Both lock states can't be specified; must choose one or the other
                if ((killPwdLock & (RFIDLockState.Lock | RFIDLockState.Unlock)) == (RFIDLockState.Lock | RFIDLockState.Unlock))
                    return RFIDStatus.FAILED;

                // Set the mask bits, plus the action bit when locking
                if ((killPwdLock & RFIDLockState.Lock) > 0)
                    lockSettings = lockSettings | 0xC0200u;
                else if ((killPwdLock & RFIDLockState.Unlock) > 0)
                    lockSettings = lockSettings | 0xC0000u;
            }

            // Each region adds two mask bits in the upper ten bits of a 20-bit value, plus one
            // action bit in the lower ten when locking. Kill password uses mask bits 19-18
            // (0xC0000) with action bit 9 (0x200); access password uses 17-16 with action bit 7.
            if (accessPwdLock != 0)
            {
                // Both lock states can't be specified; must choose one or the other
                if ((accessPwdLock & (RFIDLockState.Lock | RFIDLockState.Unlock)) == (RFIDLockState.Lock | RFIDLockState.Unlock))
                    return RFIDStatus.FAILED;

                // Set the mask bits, plus the action bit when locking
                if ((accessPwdLock & RFIDLockState.Lock) > 0)
                    lockSettings = lockSettings | 0x30080u;
                else if ((accessPwdLock & RFIDLockState.Unlock) > 0)
                    lockSettings = lockSettings | 0x30000u;
            }

            // EPC bank: mask bits 15-14, action bit 5.
            if (epcLock != 0)
            {
                // Both lock states can't be specified; must choose one or the other
                if ((epcLock & (RFIDLockState.Lock | RFIDLockState.Unlock)) == (RFIDLockState.Lock | RFIDLockState.Unlock))
                    return RFIDStatus.FAILED;

                // Set the mask bits, plus the action bit when locking
                if ((epcLock & RFIDLockState.Lock) > 0)
                    lockSettings = lockSettings | 0x0C020u;
                else if ((epcLock & RFIDLockState.Unlock) > 0)
                    lockSettings = lockSettings | 0x0C000u;
            }

            // User data: mask bits 11-10, action bit 1. A lock state of 0 leaves a region out of
            // the value entirely.
            if (userDataLock != 0)
            {
                // Both lock states can't be specified; must choose one or the other
                if ((userDataLock & (RFIDLockState.Lock | RFIDLockState.Unlock)) == (RFIDLockState.Lock | RFIDLockState.Unlock))
                    return RFIDStatus.FAILED;

                // Set the mask bits, plus the action bit when locking
                if ((userDataLock & RFIDLockState.Lock) > 0)
                    lockSettings = lockSettings | 0x00C02u;
                else if ((userDataLock & RFIDLockState.Unlock) > 0)
                    lockSettings = lockSettings | 0x00C00u;
            }

            // The 20 bits go out as 3 big-endian bytes. Kill lock plus EPC unlock is 0xC0200 |
            // 0x0C000 = 0xCC200, sent as 0C C2 00.
            args[offset++] = (byte)((lockSettings >> 16) & 0xFF);
            args[offset++] = (byte)((lockSettings >> 8) & 0xFF);
            args[offset++] = (byte)((lockSettings) & 0xFF);
            
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.LOCK_TAG_DATA, args, bufferSize);

            errorCode = responseBuffer[1];

            return (responseBuffer[0] == 1 ? RFIDStatus.OK : RFIDStatus.FAILED);
        } // End, Public, LockTagData methods


        public RFIDStatus KillTag(UInt32 killPassword, byte maskBank, UInt16 maskAddress,
            UInt16 maskLength, byte[] mask, out byte errorCode)
        {
            // 9 fixed bytes, plus the bytes of the mask.
            int bufferSize = 9 + ((maskLength + 7) / 8);
            // The 9 fixed bytes are the 4-byte password, the bank and the 4-byte mask address and
            // length.
            byte[] args = new byte[bufferSize];
            int offset = 0;

            // Load in the kill password
            for (; offset < 4; offset++)
                args[offset] = (byte)((killPassword >> ((3 - offset) * 8)) & 0xFF);

            // Load in the mask region
            args[offset++] = maskBank;           
    
            if (maskBank == 0x00)
            {
                args[offset++] = (byte)(0x00);       // Bit address
                args[offset++] = (byte)(0x00);
                args[offset++] = (byte)(0x00);       // Bit length
                args[offset++] = (byte)(0x00);
            }
            else
            {
                args[offset++] = (byte)((maskAddress >> 8) & 0xFF);       // Bit address
                args[offset++] = (byte)((maskAddress) & 0xFF);
                args[offset++] = (byte)((maskLength >> 8) & 0xFF);        // Bit length
                args[offset++] = (byte)((maskLength) & 0xFF);

                for (int i = 0; i < ((maskLength + 7) / 8); i++)
                    args[offset++] = mask[i];
            }
            
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Module,
                (byte)ModuleCommands.KILL_TAG, args, bufferSize);

            errorCode = responseBuffer[1];

            return (responseBuffer[0] == 1 ? RFIDStatus.OK : RFIDStatus.FAILED);
        } // End, Public Method, KillTag

        #endregion

        #region Error Report Commands

        #region SENSOR_CMD_GET_ERROR_LIST

        /// <summary>
        /// Get the list of errors currently listed by the reader.  The UI class defines the size
        /// of the arrays into which we're reporting the data.  I wrote this way instead of using
        /// direct arrays so that this class and the UI could work with chunks of an arbitrary size.
        /// </summary>
        /// <param name="numberOfErrors">Number of errors reported in the log</param>
        /// <param name="when">Array of milliseconds since startup that this error occurred</param>
        /// <param name="code">A faultCode returned based on an enumeration of errors</param>
        /// <param name="data1">Context data for this fault</param>
        /// <param name="data2">Context data for this fault</param>
        public RFIDStatus GetErrorList(ref uint numberOfErrors, ref UInt32[] when, 
            ref UInt16[] code, ref Int16[] data1, ref Int16[] data2)
        {
            this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.GET_ERROR_LIST);

            // A count byte is followed by 10-byte records: 4-byte time, 2-byte code and two signed
            // 2-byte values. Up to 255 records can come back, and every array must hold
            // numberOfErrors entries.
            numberOfErrors = this.responseBuffer[0];

            for (int ii = 0; ii < numberOfErrors; ii++)
            {
                // Record ii starts at 1 + 10*ii, so the third record's time is bytes 21-24.
                when[ii] = (UInt32)((responseBuffer[1 + (ii * 10)] << 24) +
                    (responseBuffer[2 + (ii * 10)] << 16) +
                    (responseBuffer[3 + (ii * 10)] << 8) +
                    (responseBuffer[4 + (ii * 10)]));

                code[ii] = (UInt16)((responseBuffer[5 + (ii * 10)] << 8) +
                    (responseBuffer[6 + (ii * 10)]));

                data1[ii] = (Int16)ToSignedInt(responseBuffer[7 + (ii * 10)],
                    responseBuffer[8 + (ii * 10)]);

                data2[ii] = (Int16)ToSignedInt(responseBuffer[9 + (ii * 10)],
                    responseBuffer[10 + (ii * 10)]);
            }

            return (RFIDStatus.OK);
        }

        #endregion

        #region SENSOR_CMD_CLEAR_ERROR_LIST

        public RFIDStatus ClearErrorList()
        {
            int bytesRead = this.client.SendMessage(ref responseBuffer, maxResponseSize, ReaderSubsystem.RFID_Controller,
                (byte)SensorCommands.CLEAR_ERROR_LIST);

            return ((responseBuffer[0] == 1) ? RFIDStatus.OK : RFIDStatus.FAILED);
        }

        #endregion

        #endregion

        #region LOW-LEVEL HELPERS

        private static int ToSignedInt(byte b1, byte b2)
        {
            // Sign-extends a big-endian 16-bit value: 0xFF 0x38 is 0xFF38, which becomes -200.
            int result = (b1 << 8) | b2;

            bool isNegative = ((result & 0x8000) != 0);
            if (isNegative)
            {
                result = result | unchecked((int)0xffff0000);
            }
            return result;
        } // End, Public Method, ToSignedInt

        private static UInt32 ToUnsignedInt(byte[] buf, int startLoc)
        {
            // Big-endian 32 bits; buf must hold at least startLoc + 4 bytes.
            return (UInt32)((buf[startLoc] << 24) | (buf[startLoc + 1] << 16) | (buf[startLoc + 2] << 8) | buf[startLoc + 3]);
        }

        #endregion

    }
}
