/*
 * Defines three event-argument carriers, each holding one System.IO.Ports enum value (a
 * received-data kind, an error kind or a pin change) that is set at construction and read or
 * replaced through EventType. It also defines a handler delegate for the error case.
 */
using System;
using System.IO.Ports;

namespace BranoRa
{
    /// <summary>
    /// These types share their names with the System.IO.Ports event-args classes, so inside
    /// namespace BranoRa the unqualified names resolve to these classes, not the framework ones.
    /// </summary>
    public class SerialDataReceivedEventArgs : EventArgs
    {
        private SerialData _serial_data;

        public SerialDataReceivedEventArgs(SerialData serial_data)
        {
            _serial_data = serial_data;
        }

        /// <summary>
        /// The setter allows the value to change after construction, so any handler holding the
        /// same instance sees whatever value was written last.
        /// </summary>
        public SerialData EventType 
        {
            get 
            {
                return _serial_data;
            }
            set 
            {
                _serial_data = value;
            }
        }
    }

    /// <summary>
    /// The parameter type is the BranoRa class below, so this delegate's signature does not match
    /// handlers written for the framework's error event.
    /// </summary>
    public delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);

    public class SerialErrorReceivedEventArgs : EventArgs
    {
        private SerialError _serial_error;

        public SerialErrorReceivedEventArgs(SerialError serial_error)
        {
            _serial_error = serial_error;
        }

        public SerialError EventType
        {
            get
            {
                return _serial_error;
            }
            set
            {
                _serial_error = value;
            }
        }

    }

    public class SerialPinChangedEventArgs : EventArgs
    {
        private SerialPinChange _serial_pin_change;

        public SerialPinChangedEventArgs(SerialPinChange serial_pin_change)
        {
            _serial_pin_change = serial_pin_change;
        }

        /// <summary>
        /// As with the other two classes, nothing validates the value, so any SerialPinChange,
        /// including an undefined cast integer, is stored as given.
        /// </summary>
        public SerialPinChange EventType
        {
            get
            {
                return _serial_pin_change;
            }
            set
            {
                _serial_pin_change = value;
            }
        }

    }
}
