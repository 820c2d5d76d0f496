/*
 * Describes a span of COM port numbers, and yields or matches only those ports that currently
 * exist on the machine. The start and end numbers are parsed from the addresses passed to the base
 * class and kept in _start and _end. AddNextAddress can grow the span one port at a time.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Linq;

namespace BranoRa
{
    public class DeviceSerialPortRange : DevicePortRange
    {
        private int _start;
        private int _end;

        public DeviceSerialPortRange(string start_address, string end_address)
            : base(DevicePort.ConnectionType.Serial, start_address, end_address)
        {
            _start = DeviceSerialPort.AddressToNumber(start_address);
            _end = DeviceSerialPort.AddressToNumber(end_address);
        }

        public DeviceSerialPortRange(DeviceSerialPort start, DeviceSerialPort end)
            : base(DevicePort.ConnectionType.Serial, start.Address, end.Address)
        {
            _start = DeviceSerialPort.AddressToNumber(start.Address);
            _end = DeviceSerialPort.AddressToNumber(end.Address);
        }

        public static DeviceSerialPort FirstSerialPort { get { return new DeviceSerialPort("COM1"); } }
        public static DeviceSerialPort LastSerialPort { get { return new DeviceSerialPort("COM255"); } }
        public static DeviceSerialPortRange AllSerialPorts { get { return new DeviceSerialPortRange("COM1", "COM255"); } }

        /// <summary>
        /// Each step calls SerialPort.GetPortNames again, so a range of 1 to 255 queries the system
        /// 255 times and skips absent ports. Nothing is yielded when _start exceeds _end.
        /// </summary>
        public override IEnumerator GetEnumerator()
        {
            for (int i = _start; i <= _end; i++)
            {
                string address = DeviceSerialPort.NumberToAddress(i);
                if (SerialPort.GetPortNames().Contains(address)) yield return new DeviceSerialPort(address);
            }
        }

        public override bool AddNextAddress(string next_address)
        {
            // The span grows only by the port right after its end. With _end 4, COM5 returns true
            // and sets EndAddress to COM5, while COM7 returns false and changes nothing.
            if (DeviceSerialPort.AddressToNumber(next_address) == _end + 1)
            {
                _end++;
                EndAddress = DeviceSerialPort.NumberToAddress(_end);
                return true;
            }
            else return false;
        }

        public override bool ContainsAddress(DevicePort device_port)
        {
            // A port matches only if it has the same connection type, a number inside the span,
            // and a name that GetPortNames lists right now.
            if (device_port.Connection != Connection) return false;
            int port = DeviceSerialPort.AddressToNumber(device_port.Address);
            if (port >= _start && port <= _end && SerialPort.GetPortNames().Contains(device_port.Address)) return true;
            return false;
        }

        public override double SecondsToWait { get { return global::BranoRa.Properties.Settings.Default.DeviceSerialPortScanThreadWait; } }
    }
}
