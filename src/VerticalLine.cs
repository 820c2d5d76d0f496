/*
 * Represents a named marker at an X position, drawn on a chart as a vertical line. The name both
 * labels the marker and decides its event type: GetItemType searches it for each label constant in
 * turn and returns the matching event class. The XML constructor and Write round-trip X and Name,
 * while AddToGraph and RemoveFromChart attach and detach the drawn item held in Line.
 */
using System;
using System.Linq;
using System.Drawing;
using ZedGraph;
using System.Xml;

namespace BranoRa
{
    public class VerticalLine
    {
// it's important for the beginning of these names not to be contained within the others
// because the item is determined from its name when it is recreated after loading
// a settings file, or scrolling in the graph
        public const String alarm_start_label = "alarm start";
        public const String alarm_end_label = "alarm end";
        public const String test_start_label = "test start";
        public const String test_end_label = "test end";
        public const String new_sensor_label = "new sensor";
        public const String last_review_label = "last review";
        public const String ac_on_label = "AC power on";
        public const String ac_off_label = "AC power off";
        public const String door_open_label = "Door open";
        public const String door_close_label = "Door close";

        public Type GetItemType()
        {
            // A case-sensitive substring test tried in the listed order, first hit winning; e.g.
            // "alarm start 2" contains "alarm start" at index 0 and yields BranoRaAlarmStart,
            // while "Alarm start" matches nothing.
            if (Name.IndexOf(alarm_start_label) >= 0) return typeof(BranoRaAlarmStart);
            if (Name.IndexOf(alarm_end_label) >= 0) return typeof(BranoRaAlarmEnd);
            if (Name.IndexOf(test_start_label) >= 0) return typeof(BranoRaTestStart);
            if (Name.IndexOf(test_end_label) >= 0) return typeof(BranoRaTestEnd);
            if (Name.IndexOf(new_sensor_label) >= 0) return typeof(BranoRaSensorChange);
            if (Name.IndexOf(last_review_label) >= 0) return typeof(BranoRaLastReview);
            if (Name.IndexOf(ac_on_label) >= 0) return typeof(BranoRaACOn);
            if (Name.IndexOf(ac_off_label) >= 0) return typeof(BranoRaACOff);
            if (Name.IndexOf(door_open_label) >= 0) return typeof(BranoRaDoorOpen);
            if (Name.IndexOf(door_close_label) >= 0) return typeof(BranoRaDoorClosed);
            // Reached when the name contains none of the labels.
            throw new Exception("Unable to determine download item type from name " + Name);
        }

        public VerticalLine(double x, String name)
        {
            X = x;
            _name = name;
        }

        /// <summary>
        /// Reads X and Name in either order from inside the marker's element, stopping at the first
        /// end tag the outer loop meets.
        /// </summary>
        public VerticalLine(XmlReader reader, int version)
        {
            // -1.0 and null mean "not read"; the checks after the loop rely on them.
            X = -1.0;
            _name = null;
            Line = null;
            try
            {
                bool break_out = false;
                while (!break_out && reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "X")
                            {
                                bool break_out2 = false;
                                while (!break_out2 && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            X = reader.ReadContentAsDouble();
                                            break_out2 = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            break_out2 = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "Name")
                            {
                                bool break_out2 = false;
                                while (!break_out2 && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            Name = reader.ReadContentAsString();
                                            break_out2 = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            break_out2 = true;
                                            break;
                                    }
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            break_out = true;
                            break;
                    }
                }
                // Because -1.0 marks a missing X, any negative X read is also rejected; e.g. X of
                // -2.5 throws "Didn't find X".
                if (X < 0.0) throw new Exception("Didn't find X");
                // An empty Name element has no text node, so _name stays null and is rejected
                // here.
                if (_name == null) throw new Exception("Didn't find Name");
            }
            catch (Exception ex)
            {
                // Wraps both missing-value errors and reader failures with the "Unable to parse
                // VerticalLine" prefix and a newline.
                throw new Exception("Unable to parse VerticalLine\n" + ex.Message);
            }
        }

        public void Write(XmlWriter writer, int version)
        {
            writer.WriteStartElement("X");
            writer.WriteValue(X);
            writer.WriteEndElement();
            writer.WriteStartElement("Name");
            writer.WriteString(Name);
            writer.WriteEndElement();
        }

        private double _x;

        /// <summary>
        /// Null until AddToGraph and again after RemoveFromChart; the (x, name) constructor leaves
        /// it at its default null.
        /// </summary>
        private CurveItem _line;

        public double X
        {
            get { return _x; }
            private set { _x = value; }
        }

        public CurveItem Line
        {
            get { return _line; }
            private set { _line = value; }
        }

        private String _name;
        public String Name
        {
            get { return _name; }
            private set { _name = value; }
        }

        /// <summary>
        /// Passes the name argument, not the Name property, to the chart.
        /// </summary>
        public void AddToGraph(ChartData chart, Color color, String name)
        {
            Line = chart.AddVerticalLine(name, X, color);
        }

        /// <summary>
        /// Uses the same RemoveCurveSegment call as CurveSegment, then drops the reference.
        /// </summary>
        public void RemoveFromChart(ChartData chart)
        {
            chart.RemoveCurveSegment(Line);
            Line = null;
        }
    }
}
