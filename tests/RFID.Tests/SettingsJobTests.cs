/*
 * Reads and changes the reader's identity and settings through RFIDReader. Most tests run against
 * a ReaderSimulator that keeps state between commands, so a setter is checked by the matching
 * getter. Some tests use a ScriptedReader instead, to feed exact replies and inspect the exact
 * requests sent. These show how RFIDReader refuses unknown reply values, skips a write when the
 * read it depends on fails, falls back to an older command, and moves to a new port after changing
 * its network settings. Every test ends with Shutdown.
 */
using System;
using System.Text;
using ReaderSim;
using RFID.Reader;
using Xunit;

namespace RFID.Tests
{
    /// <summary>
    /// The reader's identity and settings, through RFIDReader against the stand-in reader.
    /// </summary>
    public class SettingsJobTests
    {
        [Fact]
        public void IdentifiesTheReader()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                ReaderConfig config;
                string name, type, hardwareId = "", firmwareId = "", moduleHardwareId = "", moduleFirmwareId = "";
                string readerId = "", serialNumber = "";

                Assert.Equal(RFIDStatus.OK, reader.GetReaderConfiguration(out config));
                // The simulator reports four antennas, matching the four-entry power arrays used
                // in SetsAndReadsRFPower.
                Assert.Equal(4, config.numberOfAntennas);
                Assert.Equal(RFIDStatus.OK, reader.GetReaderName(out name));
                // Names come back padded with NUL characters, so they are trimmed before
                // comparing.
                Assert.Equal("RFID Reader", name.TrimEnd('\0'));
                Assert.Equal(RFIDStatus.OK, reader.GetReaderType(out type));
                Assert.Equal("UHF Gen2 RFID Reader", type.TrimEnd('\0'));
                reader.GetHardwareId(ref hardwareId);
                reader.GetFirmwareId(ref firmwareId);
                reader.GetModuleHardwareId(ref moduleHardwareId);
                reader.GetModuleFirmwareId(ref moduleFirmwareId);
                reader.GetModuleReaderId(ref readerId);
                reader.GetSerialNumber(ref serialNumber);
                // These strings are the fixed identity values the simulator answers with.
                Assert.Equal(new[] { "V1.2.0", "V2.4.1", "V1.0.3", "V3.1.2", "1234567", "RS-0001234" },
                    new[] { hardwareId, firmwareId, moduleHardwareId, moduleFirmwareId, readerId, serialNumber });
                reader.Shutdown();
            }
        }

        [Fact]
        public void RefusesAnUnknownConfigurationOrRegionAndAShortGen2Reply()
        {
            // The replies answer, in order, the configuration query, the region query, and the
            // Gen2 parameter read that SetSessionParameter sends first. The fourth reply would
            // answer a Gen2 write that never gets sent.
            using (ScriptedReader scripted = new ScriptedReader(ReaderSimulator.Frame(0xB9, 0xA9, 7),
                ReaderSimulator.Frame(0xA5, 0x2F, 1, 3), ReaderSimulator.Frame(0xA5, 0x23, 1, 2, 3, 4),
                ReaderSimulator.Frame(0xA5, 0x21, 1)))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, scripted.Port);
                ReaderConfig config;
                string region;

                // A configuration value of 7 is not one RFIDReader accepts, so the call reports
                // FAILED.
                Assert.Equal(RFIDStatus.FAILED, reader.GetReaderConfiguration(out config));
                Assert.Equal(RFIDStatus.FAILED, reader.GetRegionSetting(out region));
                // An unrecognised region still fills the out string with "Unknown", not null.
                Assert.Equal("Unknown", region);

                // Gen2 parameters that could not be read are not written back
                Assert.Equal(RFIDStatus.FAILED, reader.SetSessionParameter(2));
                // The Gen2 reply has 4 data bytes where 8 are expected, as in SetsTheAirInterface.
                // The read-modify-write stops there, so only three requests ever reach the reader.
                Assert.Equal(3, scripted.requests.Count);
                reader.Shutdown();
            }
        }

        [Fact]
        public void NamesTheReader()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                string name;

                Assert.Equal(RFIDStatus.OK, reader.SetReaderName("Dock door 1"));
                // A 32-character name is refused. The read below shows the refused call left "Dock
                // door 1" in place.
                Assert.Equal(RFIDStatus.FAILED, reader.SetReaderName(new string('x', 32)));
                reader.GetReaderName(out name);
                Assert.Equal("Dock door 1", name.TrimEnd('\0'));
                reader.Shutdown();
            }
        }

        [Fact]
        public void NamesTheReaderWithTheOlderCommandWhenTheNewOneIsRefused()
        {
            // This is the reply that FramingTests shows turns into BadCommandException. RFIDReader
            // takes it as the signal to retry with the older command.
            byte[] refused = { 0xB9, 0x9B, 0x00, 0x0A, 0xFE, 0x00, 0x20, 0xF4, 0x0D, 0x0A };
            using (ScriptedReader scripted = new ScriptedReader(refused, ReaderSimulator.Frame(0xB9, 0xE5, 1)))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, scripted.Port);

                Assert.Equal(RFIDStatus.OK, reader.SetReaderName("Gate"));
                // The retry uses command 0xE4 and sends the name as UTF-8 followed by one NUL
                // byte. Its 0xE5 reply makes SetReaderName report OK.
                Assert.Equal(ReaderSimulator.Frame(0xB9, 0xE4, Encoding.UTF8.GetBytes("Gate\0")), scripted.requests[1]);
                reader.Shutdown();
            }
        }

        [Fact]
        public void SetsAndReadsRFPower()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                double readPower = 0, writePower = 0;
                double[] readPowers = new double[4], writePowers = new double[4];
                int antennas;

                Assert.Equal(RFIDStatus.OK, reader.SetModulePowerSetting(27.5, 25.0));
                reader.GetModulePowerSetting(ref readPower, ref writePower);
                Assert.Equal((27.5, 25.0), (readPower, writePower));

                // Only antennas 1 and 3 are set. Antennas 0 and 2 keep the simulator's 30.0 in the
                // results below.
                Assert.Equal(RFIDStatus.OK, reader.SetAntennaPowerSetting(1, 20.0, 18.5));
                Assert.Equal(RFIDStatus.OK, reader.SetAntennaPowerSetting(3, 22.25, 21.0));
                reader.GetPowerSetting(ref readPowers, ref writePowers);
                Assert.Equal(new[] { 30.0, 20.0, 30.0, 22.25 }, readPowers);
                // The array is cleared first, so the second overload must fill every entry itself.
                readPowers = new double[4];
                reader.GetPowerSetting(out antennas, ref readPowers, ref writePowers);
                Assert.Equal(4, antennas);
                Assert.Equal(new[] { 30.0, 20.0, 30.0, 22.25 }, readPowers);
                Assert.Equal(new[] { 30.0, 18.5, 30.0, 21.0 }, writePowers);
                reader.Shutdown();
            }
        }

        [Fact]
        public void FindsTheAntennasThatSeeTags()
        {
            // Tags sit on antennas 0 and 2. Antennas 1 and 3 have none.
            using (ReaderSimulator simulator = TestReaders.StartSimulator(TestReaders.FirstEpc + "@0", TestReaders.SecondEpc + "@2"))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                uint active = 0;
                double returnLoss = 0;
                int count;
                bool[] connected;

                Assert.Equal(RFIDStatus.OK, reader.SetActiveAntenna(3));
                reader.GetActiveAntenna(ref active);
                Assert.Equal(3u, active);
                Assert.Equal(RFIDStatus.OK, reader.GetPortReturnLoss(ref returnLoss, 2));
                // Port 2 carries a tag and reports a return loss below 17.0. Port 1 has no tag and
                // reports 18.0.
                Assert.True(returnLoss < 17.0);
                Assert.Equal(RFIDStatus.OK, reader.GetPortReturnLoss(ref returnLoss, 1));
                Assert.Equal(18.0, returnLoss);
                Assert.Equal(RFIDStatus.OK, reader.GetConnectedAntennas(out count, out connected));
                // Only antennas 0 and 2, the two with tags, count as connected. count is not
                // checked.
                Assert.Equal(new[] { true, false, true, false }, connected);
                reader.Shutdown();
            }
        }

        [Fact]
        public void SetsTheAntennaReadCycle()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                ushort readTime = 0, gapTime = 0;
                byte[] sequence = new byte[16];
                byte length = 0;

                Assert.Equal(RFIDStatus.OK, reader.SetReadGapTimes(300, 20));
                reader.GetReadGapTimes(ref readTime, ref gapTime);
                Assert.Equal((300, 20), (readTime, gapTime));

                Assert.Equal(RFIDStatus.OK, reader.SetReadSequence(new byte[] { 2, 0, 3 }, 3));
                // Seventeen entries are refused. The length of 3 read below shows the earlier
                // three-entry sequence survived.
                Assert.Equal(RFIDStatus.FAILED, reader.SetReadSequence(new byte[17], 17));
                reader.GetReadSequence(ref sequence, ref length);
                Assert.Equal(3, length);
                // The fourth entry stays 0, so nothing beyond the reported length is written into
                // the buffer.
                Assert.Equal(new byte[] { 2, 0, 3, 0 }, sequence[..4]);
                reader.Shutdown();
            }
        }

        [Fact]
        public void SetsTheAirInterface()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                byte[] gen2Params = new byte[8];
                byte searchMode, linkParams = 0, regionCode;
                string region;

                Assert.Equal(RFIDStatus.OK, reader.SetGen2Params(new byte[] { 1, 2, 3, 0xC5, 5, 6, 7, 8 }));
                // SetSessionParameter reads the eight Gen2 bytes, changes byte 3 and writes them
                // back.
                Assert.Equal(RFIDStatus.OK, reader.SetSessionParameter(2));
                Assert.Equal(RFIDStatus.OK, reader.GetGen2Params(ref gen2Params));
                // 0xC5 has 00 in bits 5 and 4, and 0xE5 has 10 there, which is the session value
                // 2. Every other bit and byte is unchanged.
                Assert.Equal(new byte[] { 1, 2, 3, 0xE5, 5, 6, 7, 8 }, gen2Params);

                Assert.Equal(RFIDStatus.OK, reader.SetSearchMode(RFIDReader.SearchModeSingle));
                Assert.Equal(RFIDStatus.OK, reader.GetSearchMode(out searchMode));
                Assert.Equal(RFIDReader.SearchModeSingle, searchMode);
                Assert.Equal(RFIDStatus.OK, reader.SetLinkParams(3, false));
                Assert.Equal(RFIDStatus.OK, reader.GetLinkParams(ref linkParams));
                Assert.Equal(3, linkParams);

                Assert.Equal(RFIDStatus.OK, reader.GetRegionSetting(out regionCode));
                Assert.Equal(RFIDStatus.OK, reader.GetRegionSetting(out region));
                // Both overloads read the same setting: region code 8 maps to the name "FCC".
                Assert.Equal((8, "FCC"), (regionCode, region));
                reader.Shutdown();
            }
        }

        [Fact]
        public void TakesReadings()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                double rssi = 0, temperature = 0, warning = 0, alert = 0;
                bool protect = false;
                ushort notificationInterval = 0, alertInterval = 0;

                Assert.Equal(RFIDStatus.OK, reader.GetRSSI(ref rssi));
                Assert.Equal(RFIDStatus.OK, reader.GetModuleTemperature(ref temperature));
                reader.GetTemperatureProtect(ref protect);
                // These are the simulator's fixed RSSI, module temperature and protection values.
                Assert.Equal((-75.0, 35.5, true), (rssi, temperature, protect));

                Assert.Equal(RFIDStatus.OK, reader.SetTempNotificationSetup(120, 15, 55.5, 65.25));
                Assert.Equal(RFIDStatus.OK, reader.GetTempNotificationSetup(ref notificationInterval, ref alertInterval,
                    ref warning, ref alert));
                Assert.Equal((120, 15, 55.5, 65.25), (notificationInterval, alertInterval, warning, alert));
                reader.Shutdown();
            }
        }

        [Fact]
        public void ChangesTheNetworkSettingsAndFollowsTheNewPort()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            using (ScriptedReader scripted = new ScriptedReader(ReaderSimulator.Frame(0xB9, 0x13, 1)))
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, scripted.Port);
                bool dhcp = true;
                byte[] address = new byte[4], netmask = new byte[4], gateway = new byte[4], dns = new byte[4];
                ushort port = 0;

                // The old address takes the request; the stand-in on the new port answers from then on
                Assert.Equal(RFIDStatus.OK, reader.SetIpV4Info(false, "127.0.0.1", "255.255.0.0", "127.0.0.2", "127.0.0.3",
                    (ushort)simulator.Port));
                // The request data starts at byte 5, after 2 header, 2 length and 1 command byte.
                // It holds address, netmask, gateway and DNS (four bytes each), then 0 for DHCP
                // off, then the port high byte first. For example, port 50000 would go out as 0xC3
                // 0x50.
                Assert.Equal(new byte[] { 127, 0, 0, 1, 255, 255, 0, 0, 127, 0, 0, 2, 127, 0, 0, 3, 0,
                    (byte)(simulator.Port >> 8), (byte)simulator.Port }, scripted.requests[0][5..24]);
                // This query reaches the simulator, so SetIpV4Info must have switched the reader
                // to the port it was given.
                Assert.Equal(RFIDStatus.OK, reader.GetIpV4Info(ref dhcp, ref address, ref netmask, ref gateway, ref dns, ref port));
                Assert.Equal((false, simulator.Port), (dhcp, (int)port));
                Assert.Equal(new byte[] { 127, 0, 0, 1 }, address);
                reader.Shutdown();
            }
        }

        [Fact]
        public void ReachesTheReaderOverIPv6AndReadsTheHeartbeat()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                // Port 1 is only a starting value here. The call below replaces it with the
                // simulator's port.
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, 1);
                byte[] address = new byte[4];
                uint port = 0, interval = 0, count = 0;

                // Only SetIPv4CommLink points the reader at the stand-in's port
                reader.SetIPv4CommLink(TestReaders.Loopback, (ushort)simulator.Port);
                reader.SetIPv6Address("::1");
                // The heartbeat settings round-trip unchanged through the simulator.
                Assert.Equal(RFIDStatus.OK, reader.SetHeartbeatConfig(new byte[] { 127, 0, 0, 1 }, 9000, 30, 5));
                Assert.Equal(RFIDStatus.OK, reader.GetHeartbeatConfig(ref address, ref port, ref interval, ref count));
                Assert.Equal(new byte[] { 127, 0, 0, 1 }, address);
                Assert.Equal((9000u, 30u, 5u), (port, interval, count));
                reader.Shutdown();
            }
        }

        [Fact]
        public void SwitchesTheLocatorSignal()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                bool active = false;

                reader.SetLocatorSignalStatus(true);
                reader.GetLocatorSignalStatus(ref active);
                Assert.True(active);
                reader.SetLocatorSignalStatus(false);
                reader.GetLocatorSignalStatus(ref active);
                Assert.False(active);
                reader.Shutdown();
            }
        }

        [Fact]
        public void SavesRestoresAndResetsTheConfiguration()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                string name;

                reader.SetReaderName("Saved");
                Assert.Equal(RFIDStatus.OK, reader.SaveCurrentConfiguration());
                reader.SetReaderName("Changed");
                // Restoring brings back the name saved before "Changed" was set.
                Assert.Equal(RFIDStatus.OK, reader.RestoreSavedConfiguration());
                reader.GetReaderName(out name);
                Assert.Equal("Saved", name.TrimEnd('\0'));

                reader.SetReaderName("Not saved");
                // An unsaved name does not survive Reboot, which falls back to the saved
                // configuration.
                Assert.Equal(RFIDStatus.OK, reader.Reboot());
                reader.GetReaderName(out name);
                Assert.Equal("Saved", name.TrimEnd('\0'));

                // Resetting to defaults replaces even the saved name with the simulator's default,
                // "RFID Reader".
                Assert.Equal(RFIDStatus.OK, reader.ResetToDefaultConfiguration());
                reader.GetReaderName(out name);
                Assert.Equal("RFID Reader", name.TrimEnd('\0'));
                reader.Shutdown();
            }
        }

        [Fact]
        public void SetsTheOutputs()
        {
            using (ReaderSimulator simulator = TestReaders.StartSimulator())
            {
                RFIDReader reader = new RFIDReader(TestReaders.Loopback, (ushort)simulator.Port);
                byte outputs = 0;
                bool state = false, stateOnStartup = true;

                Assert.Equal(RFIDStatus.OK, reader.SetGeneralPurposeOutputs(0x05));
                Assert.Equal(RFIDStatus.OK, reader.GetGPIOSetup(ref outputs));
                Assert.Equal(0x05, outputs);
                // The current 24 V state and its state on startup are set independently. The two
                // calls swap them and each is read back separately.
                Assert.Equal(RFIDStatus.OK, reader.Set24VStatus(true, false));
                reader.Get24VStatus(ref state, ref stateOnStartup);
                Assert.Equal((true, false), (state, stateOnStartup));
                Assert.Equal(RFIDStatus.OK, reader.Set24VStatus(false, true));
                reader.Get24VStatus(ref state, ref stateOnStartup);
                Assert.Equal((false, true), (state, stateOnStartup));
                reader.Shutdown();
            }
        }
    }
}
