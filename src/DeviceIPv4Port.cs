/*
 * Parses a dotted IPv4 pattern in which any octet may be the wildcard "*", stored as 256 next to
 * real values. contains tests whether a concrete address fits the pattern, and enumeration expands
 * the pattern into each concrete DeviceIPv4Port it covers, skipping the blocks listed in
 * is_reserved.
 */
using System;
using System.Collections.Generic;

namespace BranoRa
{
    public class DeviceIPv4Port : DevicePort, System.Collections.IEnumerable
    {
        // short[] to allow us to represent the 'wildcard'
        short[] _address;

        /// <summary>
        /// Returns true when the address lies in one of the fixed blocks skipped by enumeration.
        /// Masks test prefixes: (address[1] &amp; 192) == 64 accepts second octets 64 to 127, and
        /// (address[0] &amp; 240) == 224 accepts first octets 224 to 239.
        /// </summary>
        private bool is_reserved(short[] address)
        {
            if (address[0] == 0) return true;

            if (address[0] == 100 && (address[1] & 192) == 64) return true;

            if (address[0] == 192 && address[1] == 0 && address[2] == 0 && (address[3] & 248) == 0) return true;

            if (address[0] == 192 && address[1] == 0 && address[2] == 2) return true;

            if (address[0] == 192 && address[1] == 88 && address[2] == 99) return true;

            if (address[0] == 198 && (address[1] & 254) == 18) return true;

            if (address[0] == 198 && address[1] == 51 && address[2] == 100) return true;

            if (address[0] == 203 && address[1] == 0 && address[2] == 113) return true;

            if ((address[0] & 240) == 224) return true;

            if ((address[0] & 240) == 240) return true;

            if (address[0] == 255 && address[1] == 255 && address[2] == 255 && address[3] == 255) return true;

            return false;
        }

        
        public DeviceIPv4Port(string address)
            : base(ConnectionType.IP, address)
        {
            _address = new short[4];
            _address[0] = -1;
            _address[1] = -1;
            _address[2] = -1;
            _address[3] = -1;

            int index = 0;
            string[] address_bytes = address.Trim().Split('.');
            foreach (string address_byte in address_bytes)
            {
                // A failed TryParse leaves 0 in the slot, and the wildcard branch then overwrites
                // it with 256. A fifth part fails the index check before any parse, and fewer than
                // four parts fail the check after the loop.
                if (index > 3)
                    throw new FormatException("Invalid IPv4 address: " + address);
                else if (Int16.TryParse(address_byte, out _address[index]))
                    index++;
                else if (address_byte == "*")
                    _address[index++] = 256;
                else
                    throw new FormatException("Invalid IPv4 address: " + address);
            }

            if (index < 4)
                throw new FormatException("Invalid IPv4 address: " + address);
        }

        public bool contains(DeviceIPv4Port other_port)
        {
            for (int i = 0; i < 4; i++)
            {
                if (_address[i] != 256 && !(other_port._address[i] == _address[i]))
                    return false;
            }
            return true;
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            short[] next_address = new short[4];
            for (int i = 0; i < 4; i++)
            {
                if (_address[i] < 0 || _address[i] > 256)
                    throw new Exception("Invalid address in position " + i + ": " + _address[i]);

                if (_address[i] == 256)
                    next_address[i] = 0;
                else
                    next_address[i] = _address[i];
            }

            int index = 3;
            while (true)
            {
                if( !is_reserved(next_address) )
                    yield return new DeviceIPv4Port(
                        next_address[0] + "." + next_address[1] + "." + next_address[2] + "." + next_address[3]);

                index = 3;
                while (index >= 0)
                {
                    if (_address[index] == 256)
                    {
                        next_address[index]++;
                        if (next_address[index] != 256)
                            break;
                        next_address[index] = 0;
                    }
                    index--;
                }

                if (index < 0)
                    break;
            }
        }
    }
}
