/*
 * Holds a device's alarm settings (an AC alarm flag, plus each sensor's relay duration and
 * per-channel low and high limits with hold times) and renders them as readable text. A
 * DeviceAlarmInfo owns a list of SensorData, and each SensorData owns a list of ChannelData.
 * Callers set a sensor's state first, then its relay length and channels, because every state
 * setter zeroes the relay length and replaces the channel list. ToString walks this tree,
 * numbering sensors and channels from 1 and converting temperature limits to the user's chosen
 * unit.
 */
using System;
using System.Collections.Generic;

namespace BranoRa
{
    public class DeviceAlarmInfo : DeviceDownloadInfo
    {
        /// <summary>
        /// When false, ToString ignores every other field and reports the settings as unknown, so
        /// it must be set true for the text to show them.
        /// </summary>
        public bool Known;
        private bool ac_enabled;
        private List<SensorData> sensor_data;

        public DeviceAlarmInfo()
        {
            Known = false;

            ac_enabled = false;

            sensor_data = new List<SensorData>();
        }

        public bool AC_Enabled
        {
            get { return ac_enabled; }
            set { ac_enabled = value; }
        }

        /// <summary>
        /// Sensors are appended in order, and a sensor's position in the list plus one becomes its
        /// sensor number in ToString.
        /// </summary>
        public void AddSensor(SensorData data)
        {
            sensor_data.Add(data);
        }

        public List<SensorData> SensorDataList { get { return sensor_data; } }

        /// <summary>
        /// One alarm channel of a sensor: a lower and an upper limit, each with the number of
        /// seconds the value must stay past it, printed as "&lt; min for hh:mm:ss" and "&gt; max
        /// for hh:mm:ss". Values change only through SetData, and a new instance has unknown type
        /// and all zeros.
        /// </summary>
        public class ChannelData
        {
            
            private DeviceChannelType channel_type;
            
            private float min_limit;
            private uint min_seconds;
            
            private float max_limit;
            private uint max_seconds;

            public ChannelData()
            {
                channel_type = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;

                min_limit = 0.0f;
                min_seconds = 0;

                max_limit = 0.0f;
                max_seconds = 0;
            }

            public DeviceChannelType ChannelType { get { return channel_type; } }


            public float MinLimit { get { return min_limit; } }
            public uint MinTimeout { get { return min_seconds; } }

            public float MaxLimit { get { return max_limit; } }
            public uint MaxTimeout { get { return max_seconds; } }

            /// <summary>
            /// Temperature limits are read as Celsius: ToString prints them as they are with "C",
            /// or converts them when Fahrenheit is selected.
            /// </summary>
            public void SetData(DeviceChannelType channel_type, float min_limit, uint min_timeout, float max_limit, uint max_timeout)
            {
                this.channel_type = channel_type;
                this.min_limit = min_limit;
                this.min_seconds = min_timeout;
                this.max_limit = max_limit;
                this.max_seconds = max_timeout;
            }
        }


        /// <summary>
        /// One sensor's alarm state, which is one of three: no data (Data false), disabled (Data
        /// true, Enabled false) or enabled (both true). ToString prints the relay length and
        /// channels only in the enabled state.
        /// </summary>
        public class SensorData
        {
            private bool data;
            private bool enabled;
            private UInt32 relay_length;

            List<ChannelData> channel_data;

            public SensorData()
            {
                data = false;
                enabled = false;

                relay_length = 0;

                channel_data = new List<ChannelData>();
            }

            public bool Data { get { return data; } }

            public bool Enabled { get { return enabled; } }


            public uint RelayLength
            { 
                get { return relay_length; } 
                set { relay_length = value; } 
            }

            /// <summary>
            /// The returned list is the live one, so channels are added through it. A later
            /// SetNoData, SetEnabled or SetDisabled swaps in a new empty list and drops them.
            /// </summary>
            public List<ChannelData> ChannelDataList { get { return channel_data; } }


            public void SetNoData()
            {
                data = false;
                enabled = false;

                relay_length = 0;

                channel_data = new List<ChannelData>();
            }

            /// <summary>
            /// Also resets the relay length to 0, so RelayLength must be set after this call.
            /// </summary>
            public void SetEnabled()
            {
                data = true;
                enabled = true;

                relay_length = 0;

                channel_data = new List<ChannelData>();
            }

            public void SetDisabled()
            {
                data = true;
                enabled = false;

                relay_length = 0;

                channel_data = new List<ChannelData>();
            }
        }

        /// <summary>
        /// Splits a count of seconds into zero-padded hours, minutes and seconds. For example, 3725
        /// gives 1 hour with 125 left over, then 2 minutes and 5 seconds, so "01:02:05". Hours are
        /// padded to at least two digits only, so 360000 seconds prints as "100:00:00".
        /// </summary>
        public static string SecondsToString(uint seconds)
        {
            uint hours = (uint)Math.Floor((double)seconds / (3600));
            seconds %= 3600;

            uint minutes = seconds / 60;
            seconds %= 60;

            return hours.ToString("D2") + ":" + minutes.ToString("D2") + ":" + seconds.ToString("D2");
        }


        public override string ToString()
        {
            if (!Known) return "Unknown alarm settings";

            string info = "";

            if (AC_Enabled)
                info += "AC alarm enabled" + Environment.NewLine;
            else
                info += "AC alarm disabled" + Environment.NewLine;

            
            int counter=1;
            // Every sensor takes a number, even one with no data or a disabled alarm, so the
            // printed numbers follow list positions.
            foreach (SensorData sensor_data in SensorDataList)
            {
                info += "Sensor " + counter.ToString() + ": ";
                counter++;

                if (!sensor_data.Data)
                {
                    info += "no data" + Environment.NewLine;
                    continue;
                }

                if (!sensor_data.Enabled)
                {
                    info += "alarm disabled" + Environment.NewLine;
                    continue;
                }

                info += "close relay for " + DeviceAlarmInfo.SecondsToString(sensor_data.RelayLength) + Environment.NewLine;

                int sub_counter = 1;
                foreach (ChannelData channel_data in sensor_data.ChannelDataList)
                {
                    // Null entries are skipped without advancing sub_counter, so the printed
                    // channel numbers count only non-null channels.
                    if (channel_data == null) continue;

                    float min_limit = channel_data.MinLimit;
                    float max_limit = channel_data.MaxLimit;

                    string min, max;

                    // Temperature limits are converted when the global Temperature setting is
                    // Fahrenheit; every other channel type prints the raw number with no unit.
                    if (channel_data.ChannelType == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE)
                    {
                        if (Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                        {
                            min = Temperature.CelsiusToFahrenheit(channel_data.MinLimit) + "F";
                            max = Temperature.CelsiusToFahrenheit(channel_data.MaxLimit) + "F";
                        }
                        else
                        {
                            min = channel_data.MinLimit + "C";
                            max = channel_data.MaxLimit + "C";
                        }

                    }
                    else if (channel_data.ChannelType == DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE)
                    {
                        // Pressure currently doesn't have unit type settings
                        min = channel_data.MinLimit.ToString();
                        max = channel_data.MaxLimit.ToString();
                    }
                    else
                    {
                        min = channel_data.MinLimit.ToString();
                        max = channel_data.MaxLimit.ToString();
                    }

                    info += "  Channel " + sub_counter.ToString() + ": " + Environment.NewLine;

                    info += "    " + DeviceChannelTypeConvert.Name(channel_data.ChannelType) + " < " + min +
                            " for " + SecondsToString(channel_data.MinTimeout) + Environment.NewLine;

                    info += "    " + DeviceChannelTypeConvert.Name(channel_data.ChannelType) + " > " + max +
                            " for " + SecondsToString(channel_data.MaxTimeout) + Environment.NewLine;

                    sub_counter++;
                }
            }
            
            return info;
        }
    }
}
