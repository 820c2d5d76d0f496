/*
 * Represents a serial port by its COMn name and converts between that name and its port number.
 * The constructor parses the address, so a malformed name throws.
 */
using System;
using System.IO.Ports;

namespace BranoRa
{
    public class DeviceSerialPort : DevicePort
    {
        private int _which;

        public static DeviceSerialPort FirstSerialPort { get { return new DeviceSerialPort("COM1"); } }
        public static DeviceSerialPort LastSerialPort { get { return new DeviceSerialPort("COM255"); } }

        public static int AddressToNumber(string address)
        {
            // The prefix check ignores case, so "com7" gives 7. The number itself is not
            // range-checked here, so "COM300" gives 300.
            if (address.ToUpper().Substring(0, 3) != "COM") throw new Exception("Invalid com port address string " + address);
            int port;
            if (!int.TryParse(address.Substring(3), out port)) throw new Exception("Invalid com port address string " + address);
            return port;
        }

        public static string NumberToAddress(int number)
        {
            // Only 1 through 255 are accepted, the same span as FirstSerialPort and
            // LastSerialPort.
            if (number > 0 && number < 256) return "COM" + number.ToString();
            else throw new Exception("Invalid com port number " + number.ToString());
        }

        public DeviceSerialPort(string address)
            : base(ConnectionType.Serial, address)
        {
            _which = AddressToNumber(address);
        }
    }
}
