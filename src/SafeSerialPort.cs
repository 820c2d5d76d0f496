using System;
using System.IO.Ports;

namespace BranoRa
{
    /// <summary>
    /// The framework's serial port, raising its errors with BranoRa's own event args so that
    /// BranoRaComPortStream does not depend on the System.IO.Ports event types.
    /// </summary>
    public class SafeSerialPort : SerialPort
    {
        public new event SerialErrorReceivedEventHandler ErrorReceived;

        public SafeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
            base.ErrorReceived += delegate(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
            {
                SerialErrorReceivedEventHandler handler = ErrorReceived;
                if (handler != null)
                    handler(this, new SerialErrorReceivedEventArgs(e.EventType));
            };
        }
    }
}
