/*
 * Turns device readings into display items: single readings, fixed-size groups of readings,
 * missing-reading markers that carry an error code, and timestamped events such as alarm start and
 * end, test start and end, sensor change, AC power and door changes. Every class derives from
 * BranoRaItem, so a consumer can hold them in one collection and tell them apart by type, and each
 * overrides ToString for display. The event classes also publish negative short marker constants:
 * one per event kind, and one per channel for the two alarm classes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO.Ports;
using System.Windows.Forms;
using System.Net.Sockets;

namespace BranoRa
{
    public class BranoRaValue : BranoRaItem
    {
        /// <summary>
        /// The raw reading. ToString rounds it to two decimals only for display, so Value keeps
        /// full precision.
        /// </summary>
        private double sample;

        public BranoRaValue(double sample)
        {
            this.sample = sample;
        }

        public double Value
        {
            get { return this.sample; }
            set { this.sample = value; }
        }

        /// <summary>
        /// Formats with the current culture, e.g. 3.14159 gives "3.14" and 2 gives "2.00".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0:0.00}", sample);
        }
    }

    public class BranoRaItem
    {
        /// <summary>
        /// Falls back to object.ToString, which yields the full type name; every subclass in this
        /// file replaces it.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }
    }

    public class BranoRaSample : BranoRaItem, IEnumerable
    {
        /// <summary>
        /// Each reading is wrapped in its own BranoRaValue, so the indexer can replace an element
        /// without touching the caller's array.
        /// </summary>
        private BranoRaValue[] sample;

        public BranoRaSample(double[] sample)
        {
            // On a one-dimensional array GetLength(0) is its Length. The doubles are copied into
            // new objects here, so later changes to the input array don't reach this sample.
            this.sample = new BranoRaValue[sample.GetLength(0)];
            for (int n = 0; n < sample.GetLength(0); n++)
                this.sample[n] = new BranoRaValue(sample[n]);
        }

        public BranoRaValue this[int index]
        {
            get { return sample[index]; }
            set { sample[index] = value; }
        }

        /// <summary>
        /// Yields BranoRaValue objects, not doubles, in index order; an assignment made through the
        /// indexer shows up in later enumerations.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (BranoRaValue value in sample)
            {
                yield return value;
            }

        }


        /// <summary>
        /// BranoRaValue is not IFormattable, so the 0.00 format is ignored here and each element's
        /// own ToString does the rounding; e.g. readings 1.5, 2 and 3.256 give "1.50, 2.00, 3.26".
        /// The last element is appended on its own so no trailing separator is written.
        /// </summary>
        public override string ToString()
        {
            string ret = "";
            for (int n = 0; n < sample.Length - 1; n++)
                ret += string.Format("{0:0.00}", sample[n]) + ", ";
            ret += string.Format("{0:0.00}", sample[sample.Length - 1]);

            return ret;
        }

    }

    public class BranoRaMissingSample : BranoRaItem
    {
        /// <summary>
        /// Error code reported in place of a reading; it is read-only once the object is
        /// constructed.
        /// </summary>
        private int error_code;

        public BranoRaMissingSample(int error_code)
        {
            this.error_code = error_code;
        }

        public int ErrorCode
        {
            get { return this.error_code; }
        }

        public override string ToString()
        {
            return "Missing Sample, error code " + ErrorCode.ToString();
        }
    }

    /// <summary>
    /// Base for timestamped events. Its constructor is protected, so only the subclasses below can
    /// be created.
    /// </summary>
    public class BranoRaAsynchronousEvent : BranoRaItem
    {
        private DateTime time;

        protected BranoRaAsynchronousEvent(DateTime time)
        {
            this.time = time;
        }

        public DateTime Time
        {
            get { return this.time; }
            set { this.time = value; }
        }
    }

    public class BranoRaAlarmStart : BranoRaAsynchronousEvent
    {
        private int channel;
        public int Channel
        {
            get { return this.channel; }
        }
        public BranoRaAlarmStart(DateTime time, int channel)
            : base(time)
        {
            this.channel = channel;
        }

        public override string ToString()
        {
            // DateTime.ToString uses the current culture's general date format, so this text
            // varies with machine settings.
            return Time.ToString() + ": Alarm start on channel " + channel.ToString();
        }

        /// <summary>
        /// Marker values for this event, one per channel. Channel itself is an int supplied by the
        /// caller and isn't checked against them.
        /// </summary>
        public static readonly short channel0 = -32766;
        public static readonly short channel1 = -32765;
    }


    public class BranoRaAlarmEnd : BranoRaAsynchronousEvent
    {
        private int channel;
        public int Channel
        {
            get { return this.channel; }
        }

        public BranoRaAlarmEnd(DateTime time, int channel)
            : base(time)
        {
            this.channel = channel;
        }

        public override string ToString()
        {
            return Time.ToString() + ": Alarm end on channel " + channel.ToString();
        }

        public static readonly short channel0 = -32764;
        public static readonly short channel1 = -32763;
    }

    public class BranoRaTestStart : BranoRaAsynchronousEvent
    {
        public BranoRaTestStart(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": Test start";
        }

        /// <summary>
        /// Marker value for this event kind. Like every other event class here it is a negative
        /// short, and no two event markers in this file share a value.
        /// </summary>
        public static readonly short Alarm = -32768;
    }

    public class BranoRaTestEnd : BranoRaAsynchronousEvent
    {
        public BranoRaTestEnd(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": Test end";
        }

        public static readonly short Alarm = -32767;
    }

    public class BranoRaSensorChange : BranoRaAsynchronousEvent
    {
        public BranoRaSensorChange(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": New sensor";
        }

        public static readonly short Alarm = -32762;
    }

    public class BranoRaLastReview : BranoRaAsynchronousEvent
    {
        public BranoRaLastReview(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": Last Review";
        }

        public static readonly short Alarm = -32761;
    }

    public class BranoRaACOn : BranoRaAsynchronousEvent
    {
        public BranoRaACOn(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": AC On";
        }

        public static readonly short Alarm = -32759;
    }

    public class BranoRaACOff : BranoRaAsynchronousEvent
    {
        public BranoRaACOff(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": AC Off";
        }

        public static readonly short Alarm = -32760;
    }

    public class BranoRaDoorOpen : BranoRaAsynchronousEvent
    {
        public BranoRaDoorOpen(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": Door Opened";
        }

        public static readonly short Alarm = -32758;
    }

    public class BranoRaDoorClosed : BranoRaAsynchronousEvent
    {
        public BranoRaDoorClosed(DateTime time)
            : base(time)
        {
        }

        public override string ToString()
        {
            return Time.ToString() + ": Door Closed";
        }

        public static readonly short Alarm = -32757;
    }
}
