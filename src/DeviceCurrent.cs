/*
 * Holds a snapshot of live readings from a device: the device clock, a battery state and one value
 * per sensor port and channel. Values sit in a jagged list indexed [port][channel]. SetValue grows
 * it on demand and pads gaps with null, while GetValue, NumPorts and NumChannels treat missing or
 * null entries as absent instead of failing. Both DeviceCurrentValue.Value and Clock throw when
 * read before being set, so readers check ValueKnown or ClockKnown first. ToString prints the
 * clock, the readings, the alarm states and the battery.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoRa
{
    public class DeviceCurrentValue : DeviceDownloadInfo
    {
        private double _value;

        /// <summary>
        /// Set true by the Value setter; reading Value while this is false throws.
        /// </summary>
        public bool ValueKnown;

        // Type of channel (DEVICE_CHANNEL_TYPE_UNKNOWN means unknown type), even for channels
        // we don't have a value for
        public DeviceChannelType ChannelType;


        // Do we have any alarms for this channel
        public AlarmLimit Alarm;

        public Double Value
        {
            get
            {
                if (!ValueKnown)
                    throw new Exception("You're attempting to get a value where none has been set.");

                return _value;
            }

            set
            {
                _value = value;
                ValueKnown = true;
            }
        }

        public DeviceCurrentValue()
        {
            ValueKnown = false;
            ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
            Alarm = AlarmLimit.NEITHER;
        }
    }

    /// <summary>
    /// Contains a snapshot of the latest values of all of the sensors
    /// </summary>
    public class DeviceCurrent : DeviceDownloadInfo
    {
        public enum BatteryState 
        {
            LOW,
            GOOD,
            UNKNOWN
        }
        
        private DateTime _clock;

        public bool ClockKnown;

        // A list of sensor lists
        //
        // Values[Port][channel]
        //
        List<List <DeviceCurrentValue> > Values;
        
        public BatteryState Battery;

        public DateTime Clock
        {
            get
            {
                if(!ClockKnown)
                    throw new Exception("You're attempting to read the clock value where none has been set.");

                return _clock;
            }

            set
            {
                this._clock = value;
                this.ClockKnown = true;
            }
        }

        public int NumPorts()
        {
            if (Values == null) return 0;

            return Values.Count();
        }

        /// <summary>
        /// Returns 0 for a port past the end of the list or one cleared by ResetPort.
        /// </summary>
        public int NumChannels(int port)
        {
            if (Values == null) return 0;
            if (port >= Values.Count()) return 0;
            if (Values[port] == null) return 0;

            return Values[port].Count();
        }

        /// <summary>
        /// Returns null instead of throwing for a port or channel beyond the stored lists, or for a
        /// slot never filled.
        /// </summary>
        public DeviceCurrentValue GetValue(int port, int channel)
        {
            if(Values == null) return null;
            if(Values.Count <= port) return null;
            if(Values[port] == null) return null;
            if(Values[port].Count <= channel)  return null;
            if(Values[port][channel] == null) return null;

            return Values[port][channel];
        }

        /// <summary>
        /// For example, on an empty snapshot SetValue(2, 1, v) leaves Values as [null, null, [null,
        /// v]]; setting a slot that already exists overwrites it.
        /// </summary>
        public void SetValue(int port, int channel, DeviceCurrentValue value)
        {
            if (Values == null) Values = new List<List<DeviceCurrentValue>>();
            while (Values.Count <= port) Values.Add(null);

            if (Values[port] == null) Values[port] = new List<DeviceCurrentValue>();
            while (Values[port].Count <= channel) Values[port].Add(null);


            Values[port][channel] = value;
        }

        public DeviceCurrent()
        {
            this.ClockKnown = false;
            Values = null;
            Battery = BatteryState.UNKNOWN;
        }

        /// <summary>
        /// Clearing keeps the port's slot, so NumPorts still counts it, while NumChannels returns 0
        /// and ToString skips it. A port beyond the list is ignored.
        /// </summary>
        public void ResetPort(int port)
        {
            // Set the port to null
            if (Values != null && Values.Count > port)
                Values[port] = null;
        }

        public override string ToString()
        {
            string output = "";

            // Year 1 is the year of a default DateTime, so a clock left at that value is not
            // printed.
            if (ClockKnown && Clock.Year != 1)
                output = Clock.ToString() + "\n";

            if (Values != null)
            {
                output += "Current:\n";
                for (int port = 0; port < Values.Count; port++)
                {
                    if (Values[port] == null) continue;

                    output += "Sensor " + port.ToString() + ":";

                    for (int channel = 0; channel < Values[port].Count; channel++)
                    {
                        output += " channel " + channel.ToString() + ":";

                        // A channel prints "None" when its slot is null or holds no known value,
                        // which keeps the Value getter from throwing.
                        if (Values[port][channel] != null && Values[port][channel].ValueKnown)
                        {
                            output = output + " " + Values[port][channel].Value.ToString();
                        }

                        else
                            output += " None";
                    }

                    output += "\n";
                }

                output += "Alarms:\n";

                for (int port = 0; port < Values.Count; port++)
                {
                    if (Values[port] == null) continue;

                    output += "Sensor " + port.ToString() + ":";

                    for (int channel = 0; channel < Values[port].Count; channel++)
                    {
                        // Alarm state is printed even when the value is unknown, because it is
                        // kept apart from ValueKnown. Ports are numbered from 0 here.
                        if (Values[port][channel] == null)
                            output += " None";
                        else
                            output = output + " " + Values[port][channel].Alarm.ToString();
                    }

                    output += "\n";

                }
            }

            output = output + "Battery: " + Battery.ToString() + "\n";
            return output;
        }
    }
}
