using System;
using System.IO.Ports;
using RFID.Properties;

namespace RFID.Reader
{
    /// <summary>
    /// Result of each RFIDReader request; DONE ends a continuous read.
    /// </summary>
    public enum RFIDStatus
    {
        OK,
        FAILED,
        DONE
    }

    /// <summary>
    /// Lock action for one memory region of a tag.
    /// </summary>
    [Flags]
    public enum RFIDLockState
    {
        /// <summary>
        /// Each action has its own bit, so values can be combined under Flags. A new action needs
        /// an unused power of two.
        /// </summary>
        Lock = 0x01,
        Unlock = 0x02
    }

    /// <summary>
    /// Receives each tag reported during a continuous read.
    /// </summary>
    public delegate void TagReadHandler(TagReadInfo tagReadInfo);

    /// <summary>
    /// Holds one tag report. Clear resets every field to the values the initialisers give, so one
    /// instance can be reused between reads.
    /// </summary>
    public class TagReadInfo
    {
        public RFIDStatus status = RFIDStatus.OK;
        public byte antennaNumber = 0;
        public byte epcLength = 0;
        public string EPC = "";
        public double RSSI = 0;
        public ushort PC = 0;
        public byte XPC1 = 0x00;
        public byte XPC2 = 0x00;

        public TagReadInfo()
        {
            this.Clear();
        }
        public void Clear()
        {
            this.status = RFIDStatus.OK;
            this.antennaNumber = 0;
            this.epcLength = 0;
            this.EPC = "";
            this.RSSI = 0;
            this.PC = 0;
            this.XPC1 = 0x00;
            this.XPC2 = 0x00;
        }
    }
    public class ReaderConfig
    {
        public byte numberOfAntennas = 0;
        public byte numberOfEthernetPorts = 0;
        public byte numberOfGPIs = 0;
        public byte numberOfGPOs = 0;
        public Boolean hasDCInput = false;

        public ReaderConfig()
        { }
    }
}
