/*
 * Holds the samples downloaded from one sensor port, with the port, start time and requested
 * sample count fixed at construction. Items starts empty and can be filled in place or replaced
 * whole through its setter.
 */
using System;
using System.Collections.Generic;

namespace BranoRa
{
    public class DeviceSensorData : DeviceDownloadInfo
    {
        int port;

        DateTime start;

        int num_samples;

        List<BranoRaItem> items;

        public DeviceSensorData(int port, DateTime start, int num_samples)
        {
            this.port = port;
            this.start = start;
            this.num_samples = num_samples;

            this.items = new List<BranoRaItem>();
        }

        public Int32 Port { get { return port; } }
        public DateTime Start { get { return start; } }
        public Int32 NumSamples { get { { return num_samples; } } }

        public List<BranoRaItem> Items
        {
            get { return items; }
            set { items = value; }
        }

    }
}
