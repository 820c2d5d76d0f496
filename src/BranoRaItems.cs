/*
 * Small BranoRaItem subclasses, each naming one kind of item: a block start, a block end, a
 * checksum, a checksum mismatch with the expected value, or a single garbage byte. Each carries at
 * most one value and describes itself through ToString.
 */
using System;

namespace BranoRa
{
    public class BranoRaStartOfBlock : BranoRaItem
    {
        public override String ToString()
        {
            return "Start of block";
        }
    }

    public class BranoRaEndOfBlock : BranoRaItem
    {
        public override String ToString()
        {
            return "End of block";
        }
    }

    public class BranoRaChecksum : BranoRaItem
    {
        /// <summary>
        /// Stored as given; the class performs no calculation or range check.
        /// </summary>
        private int checksum;

        public BranoRaChecksum(int checksum)
        {
            this.checksum = checksum;
        }

        public int CheckSum
        { 
            get
            {
                return checksum;
            }
        }

        public override String ToString()
        {
            return "Checksum " + CheckSum.ToString();
        }
    }

    public class BranoRaChecksumMismatch : BranoRaItem
    {
        /// <summary>
        /// Only the expected value is kept; the received checksum is not stored in this item.
        /// </summary>
        private int expected_checksum;

        public BranoRaChecksumMismatch(int expected_checksum)
        {
            this.expected_checksum = expected_checksum;
        }

        public int ExpectedCheckSum
        {
            get
            {
                return expected_checksum;
            }
        }

        public override String ToString()
        {
            return "Checksum mismatch.  Expected " + ExpectedCheckSum.ToString();
        }
    }

    public class BranoRaGarbageByte : BranoRaItem
    {
        private byte value;

        public BranoRaGarbageByte(byte value)
        {
            this.value = value;
        }

        public byte Value
        {
            get
            {
                return value;
            }
        }

        public override String ToString()
        {
            // The byte is printed in decimal, so a byte 0x41 shows as "Garbage byte 65".
            return "Garbage byte " + Value.ToString();
        }
    }
}
