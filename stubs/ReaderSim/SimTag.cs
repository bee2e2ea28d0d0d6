// Stand-in for the RFID reader device: a Gen2 tag in the field of the stand-in reader.
using System;

namespace ReaderSim
{
    /// <summary>
    /// A Gen2 tag: its four memory banks, the lock state of its memory and the antenna that sees it.
    /// </summary>
    public class SimTag
    {
        #region Constants

        public const byte ReservedBank = 0;
        public const byte EpcBank = 1;
        public const byte TidBank = 2;
        public const byte UserBank = 3;

        // Lock fields, in the order of the Gen2 lock payload
        private const int KillPasswordField = 0;
        private const int AccessPasswordField = 1;
        private const int EpcField = 2;
        private const int TidField = 3;
        private const int UserField = 4;

        #endregion

        #region Instance Variables

        public ushort[][] banks = new ushort[4][];
        public bool[] locked = new bool[5];
        public byte antenna = 0;
        public bool killed = false;

        #endregion

        /// <summary>
        /// Create a tag from its EPC in hex, seen by the given antenna.
        /// </summary>
        public SimTag(string epcHex, byte antenna, ushort serial)
        {
            int epcWords = (epcHex.Length + 3) / 4;
            this.antenna = antenna;
            this.banks[ReservedBank] = new ushort[4];
            this.banks[EpcBank] = new ushort[2 + Math.Max(epcWords, 8)];
            this.banks[TidBank] = new ushort[] { 0xE200, 0x0001, 0x0000, serial };
            this.banks[UserBank] = new ushort[8];

            string padded = epcHex.PadRight(epcWords * 4, '0');
            for (int i = 0; i < epcWords; i++)
                this.banks[EpcBank][2 + i] = Convert.ToUInt16(padded.Substring(i * 4, 4), 16);

            this.banks[EpcBank][1] = (ushort)(epcWords << 11);
            this.UpdateCrc();
        } // End, Public Constructor, SimTag

        /// <summary>
        /// Parse a tag argument in the form EPC[@ANTENNA].
        /// </summary>
        public static SimTag Parse(string argument, ushort serial)
        {
            string[] parts = argument.Split('@');
            byte antenna = (parts.Length > 1) ? Byte.Parse(parts[1]) : (byte)0;
            return new SimTag(parts[0], antenna, serial);
        } // End, Public Method, Parse

        public uint KillPassword
        {
            get { return (uint)((this.banks[ReservedBank][0] << 16) | this.banks[ReservedBank][1]); }
        }

        public uint AccessPassword
        {
            get { return (uint)((this.banks[ReservedBank][2] << 16) | this.banks[ReservedBank][3]); }
        }

        /// <summary>
        /// The number of EPC words that the PC gives, within the bank.
        /// </summary>
        private int EpcWords
        {
            get { return Math.Min(this.banks[EpcBank][1] >> 11, this.banks[EpcBank].Length - 2); }
        }

        /// <summary>
        /// The PC word followed by as many EPC words as the PC gives, as bytes.
        /// </summary>
        public byte[] PcAndEpc()
        {
            ushort[] epcBank = this.banks[EpcBank];
            int words = this.EpcWords;
            byte[] result = new byte[2 + (words * 2)];
            for (int i = 0; i <= words; i++)
            {
                result[i * 2] = (byte)(epcBank[1 + i] >> 8);
                result[(i * 2) + 1] = (byte)(epcBank[1 + i] & 0xFF);
            }
            return result;
        } // End, Public Method, PcAndEpc

        /// <summary>
        /// Whether the bits of a bank from the start bit on equal the mask.
        /// </summary>
        public bool Matches(byte bank, int startBit, int bitLength, byte[] mask)
        {
            if ((bank > UserBank) || (startBit + bitLength > this.banks[bank].Length * 16))
                return false;

            for (int i = 0; i < bitLength; i++)
            {
                int bit = startBit + i;
                int memoryBit = (this.banks[bank][bit / 16] >> (15 - (bit % 16))) & 1;
                int maskBit = (mask[i / 8] >> (7 - (i % 8))) & 1;
                if (memoryBit != maskBit)
                    return false;
            }
            return true;
        } // End, Public Method, Matches

        /// <summary>
        /// Whether a write to the word of a bank is refused without the access password.
        /// </summary>
        public bool IsLocked(byte bank, int word)
        {
            switch (bank)
            {
                case ReservedBank:
                    // In Gen2 a lock on a kill or access password field also bars reading that
                    // password outside the secured state. This stub answers only whether a write
                    // is refused.
                    return this.locked[(word < 2) ? KillPasswordField : AccessPasswordField];
                case EpcBank:
                    return this.locked[EpcField];
                case TidBank:
                    return this.locked[TidField];
                default:
                    return this.locked[UserField];
            }
        } // End, Public Method, IsLocked

        /// <summary>
        /// Apply the 20 bits of a Gen2 lock payload: a mask bit pair and an action bit pair for each field.
        /// </summary>
        public void ApplyLock(uint payload)
        {
            for (int field = 0; field < this.locked.Length; field++)
            {
                // The first bit of each pair is the write lock; the permalock bit is not kept
                if (((payload >> (19 - (field * 2))) & 1) != 0)
                    this.locked[field] = ((payload >> (9 - (field * 2))) & 1) != 0;
            }
        } // End, Public Method, ApplyLock

        /// <summary>
        /// Recompute the stored CRC-16 over the PC and EPC words.
        /// </summary>
        public void UpdateCrc()
        {
            ushort[] epcBank = this.banks[EpcBank];
            int words = this.EpcWords;
            int crc = 0xFFFF;
            for (int i = 1; i <= words + 1; i++)
            {
                for (int bit = 15; bit >= 0; bit--)
                {
                    bool feedback = (((epcBank[i] >> bit) ^ (crc >> 15)) & 1) != 0;
                    crc = (crc << 1) & 0xFFFF;
                    if (feedback)
                        crc ^= 0x1021;
                }
            }
            epcBank[0] = (ushort)(~crc & 0xFFFF);
        } // End, Public Method, UpdateCrc
    }
}
