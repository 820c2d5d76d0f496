using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections;
using System.Drawing;

using ZedGraph;

namespace BranoRa
{
    public class Curve : IEnumerable
    {
        // VARIABLES

        // chart variable
        ChartData _chart_data;

        // List of BranoRa downloaded items.  The list is parsed when a curve is creating and it converted into a list of drawable curve segments for ZedGraph
        List<CurveSegment> _segments;
        Hashtable  _segment_table;

        // Verticle lines, which indicate BranoRa notes, such as sensor change, etc...
        List<VerticalLine> _labels;
        Hashtable _label_table;

        // the color of the curve.  Individual curve segments which are missing samples change color
        Color _active_color;
        Color _missing_color;
        CurveSegment _labeled_curve;        // curve segment with the curve label

        // data from the device database entry which the curve represents
        int _device_data_id;
        string _name;
        int _port;
        int _channel;
        DeviceSensorInfo _sensor_info;

        bool _start_set;
        DateTime _start;
        DateTime _end;

        // curve is drawn on the secondary (Y2) axis
        bool _IsY2Axis;
        /// <summary>
        /// 0 is the present axis, 1 the past, 2 the next, and so on.
        /// </summary>
        int _YAxisIndex;            // index of the Y axis.  0 - present, 1 - past, 2 - next, etc...

        double _last_good_sample;   // value used to pad when there's a sample gap
        bool _building;             // building the curve.  This occurs when curve is being constructed during curve read


        // CONSTRUCTORS

        // creates an empty curve
        public Curve(
            int tvid, 
            int port, 
            int channel, 
            DeviceSensorInfo sensor_info,
            string name)
        {

            _chart_data = null;

            _segments = new List<CurveSegment>();
            _segment_table = new Hashtable();

            _labels = new List<VerticalLine>();
            _label_table = new Hashtable();

            _active_color = Color.Red;
            _missing_color = Color.Red;
            _labeled_curve = null;

            _device_data_id = tvid;
            this.Name = name;
            _port =  port;
            _channel = channel;

            _sensor_info = sensor_info;

            _start = DateTime.Now;
            _start_set = false;
            _end = _start;

            _IsY2Axis = false;
            _YAxisIndex = 0;

            _last_good_sample = 0;

            _building = true;
        }

        // create a curve from an open XML reader
        public Curve(
            XmlReader reader,
            int version
        )
        {
            _chart_data = null;

            _segments = new List<CurveSegment>();
            _segment_table = new Hashtable();

            _labels = new List<VerticalLine>();
            _label_table = new Hashtable();

            _active_color = Color.Red;
            _missing_color = Color.Red;
            _labeled_curve = null;

            _device_data_id = -1;
            this.Name = "";
            _port = -1;
            _channel = -1;

            _sensor_info = null;

            _start = DateTime.Now;
            _start_set = false;

            _end = _start;

            _IsY2Axis = false;
            _YAxisIndex = 0;

            _last_good_sample = 0;

            _building = true;
 
            try
            {
                // read all the elements, parse the curve sections, then stop on the end element
                bool end_element = false;
                // The loop stops at the first end element that is not consumed by a child reader,
                // which is taken to be the end of this curve.
                while (!end_element && reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:  // the node is element
                            if (reader.Name == "CurveSegment")
                            {
                                try
                                {
                                    // parse the curve segment
                                    CurveSegment segment = new CurveSegment(reader, version);
                                    _segments.Add(segment);

                                    // The last value of the latest good segment seeds the fill
                                    // value for missing samples in later downloads.
                                    if (!segment.MissingSamples)
                                    {
                                        _last_good_sample = segment.Points[segment.Points.Count - 1].Y;
                                    }
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("Unable to parse curve segment\n" + e.Message);
                                }
                            }
                            else if (reader.Name == "VerticalLine")
                            {
                                // A VerticalLine that fails to parse is dropped, and loading
                                // continues without it. A bad segment or sensor info aborts the
                                // whole load.
                                try {
                                    VerticalLine label = new VerticalLine(reader, version);
                                    _labels.Add(label);
                                }
                                catch
                                {
                                    // ignore the exception
                                }
                            }
                            else if (reader.Name == "ActiveColor")
                            {
                                bool end_color = false;
                                // Each simple field reads its text node and stops there. An empty
                                // element stops at its end element and keeps the default value.
                                while (!end_color && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case  XmlNodeType.Text:
                                            _active_color = Color.FromName(reader.ReadContentAsString());
                                            end_color = true;
                                            break;
                                        case  XmlNodeType.EndElement:
                                            end_color = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "MissingColor")
                            {
                                bool end_color = false;
                                while (!end_color && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            _missing_color = Color.FromName(reader.ReadContentAsString());
                                            end_color = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            end_color = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "TVID" || reader.Name == "DeviceID")
                            {
                                bool end_id = false;
                                while (!end_id && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            _device_data_id = reader.ReadContentAsInt();
                                            end_id = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            end_id = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "Name")
                            {
                                bool end_name = false;
                                while (!end_name && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            this.Name = reader.ReadContentAsString();
                                            end_name = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            end_name = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "Port")
                            {
                                bool end_port = false;
                                while (!end_port && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            Port = reader.ReadContentAsInt();
                                            end_port = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            end_port = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "Channel")
                            {
                                bool end_channel = false;
                                while (!end_channel && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            Channel = reader.ReadContentAsInt();
                                            end_channel = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            end_channel = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "SensorInfo")
                            {
                                try
                                {
                                    _sensor_info = new DeviceSensorInfo(reader, version);
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("Unable to parse sensor info.\n" + e.Message);
                                }
                            }
                            else if (reader.Name == "Start")
                            {
                                bool end_start = false;
                                while (!end_start && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            try
                                            {
                                                _start = reader.ReadContentAsDateTime();
                                                _start_set = true;
                                            }
                                            catch (Exception e)
                                            {
                                                throw new Exception("Unable to parse start time " + reader.Value + "\n" + e.Message);
                                            }
                                            end_start = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            end_start = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "End")
                            {
                                bool end_end = false;
                                while (!end_end && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            _end = reader.ReadContentAsDateTime();
                                            end_end = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            end_end = true;
                                            break;
                                    }
                                }
                            }
                            break;

                        case XmlNodeType.EndElement: //wait for the end curve element
                            end_element = true;
                            break;
                    }
                }

                // set the labeled curve segment
                for (int i = 0; i < _segments.Count; i++)
                {
                    if (!_segments[i].MissingSamples)
                    {
                        _labeled_curve = _segments[i];
                        break;
                    }
                }

                // if we still didn't get a non-missing segment, just use the first segment
                if (_labeled_curve == null)
                {
                    if (_segments.Count > 0)
                    {
                        _labeled_curve = _segments[0];
                    }
                }

                _building = false;
            }
            catch (Exception e)
            {
                throw new Exception("Unable to parse Curve\n" + e.Message);
            }

        }

        public void Write(XmlWriter writer, int version)
        {
            // write curve segments and labels
            for (int i = 0; i < _segments.Count; i++)
            {
                writer.WriteStartElement("CurveSegment");
                _segments[i].Write(writer, version);
                writer.WriteEndElement();   // CurveSegment
            }

            for (int i = 0; i < _labels.Count; i++)
            {
                writer.WriteStartElement("VerticalLine");
                _labels[i].Write(writer, version);
                writer.WriteEndElement();   // VerticalLine
            }

            // write misc variables
            writer.WriteStartElement("ActiveColor");
                // The colour's name, such as "Red", which Color.FromName reads back on load.
                writer.WriteString(_active_color.Name);
            writer.WriteEndElement();   // ActiveColor

            writer.WriteStartElement("MissingColor");
                writer.WriteString(_missing_color.Name);
            writer.WriteEndElement();   // MissingColor

            writer.WriteStartElement("DeviceID");
                writer.WriteValue(DeviceDataID); 
            writer.WriteEndElement();   // DeviceID

            writer.WriteStartElement("Name");
                writer.WriteString(Name);
            writer.WriteEndElement();   // Name

            writer.WriteStartElement("Port");
                writer.WriteValue(Port);
            writer.WriteEndElement();   // Port

            writer.WriteStartElement("Channel");
                writer.WriteValue(Channel);
            writer.WriteEndElement();   // Channel

            writer.WriteStartElement("SensorInfo");
            // SensorInfo must be set before writing. The constructor that reads XML leaves it null
            // unless a SensorInfo element was present.
            _sensor_info.Write(writer, version);
            writer.WriteEndElement();   // SensorInfo

            writer.WriteStartElement("Start");
                writer.WriteValue(Start);
            writer.WriteEndElement();   // Start

            writer.WriteStartElement("End");
                writer.WriteValue(End);
            writer.WriteEndElement();   // End
        }

        // Getting the enumerator of the curve allows re-creating downloaded items from samples and labels within the curve
        public IEnumerator GetEnumerator()
        {
            // This yields the curve's contents as download items, merging samples and labels in
            // time order.
            CurveEnumerator e = new CurveEnumerator(this);
            foreach (object o in e)
            {
                yield return o;
            }
        }

        
        // PROPERTIES

        public Int32 NumPoints
        {
            get
            {
                Int32 num = 0;
                if (Segments == null)
                    return num;

                for (int i = 0; i < Segments.Count; i++)
                {
                    num += Segments[i].AllPointCount;
                    // A segment of more than one point that is followed by a segment with a
                    // different missing state shares its last X with the next segment's first
                    // point, so that point is counted once. Example: segments of 5 and 3 points
                    // with different states give 7, not 8.
                    if (Segments[i].AllPointCount > 1 &&
                        i < Segments.Count - 1 &&
                        Segments[i].MissingSamples != Segments[i + 1].MissingSamples
                      )
                    {
                        // if the current segment and the next one have different missing samples states then there will be a single 
                        // duplicated point between the segments.
                        num--;
                    }
                }

                return num; 
            }
        }

        private List<CurveSegment> Segments
        {
            get { return _segments; }
            set { _segments = value; }
        }

        public List<VerticalLine> Labels
        {
            get { return _labels; }
            set { _labels = value; }
        }

        public ChartData Chart
        {
            get { return _chart_data; }
            private set { _chart_data = value; }
        }

        public DeviceSensorInfo SensorInfo
        {
            get { return _sensor_info; }
            set { _sensor_info = value; }
        }

        public DateTime Start
        {
            get { return _start; }
            private set { _start = value; }
        }

        public bool StartSet
        {
            get { return _start_set; }
            private set { _start_set = value; }
        }

        public DateTime End
        {
            get { return _end; }
            private set { _end = value; }
        }

       
        // METHODS

        // This method is called to interpolate values for any segment which is missing samples.  The method is called each time new samples
        // are added to the curve.  The method inteprolates the values of the segment that was just filled.
        private delegate void FixupMissingSegmentDelegate(int segment_index);
        /// <summary>
        /// This replaces the Y values of every missing segment between the nearest non-empty good
        /// segments on either side with a line joining them. It does nothing for a segment that has
        /// samples.
        /// </summary>
        private void FixupMissingSegment(int segment_index)
        {

            // ignore segments which don't contain missing samples
            if (!Segments[segment_index].MissingSamples)
                return;

            // ZedGraph controls must be touched on the UI thread, so calls from other threads are
            // marshalled back through Invoke with the same index.
            if (Chart != null && Chart.InvokeRequired)
            {
                FixupMissingSegmentDelegate d = new FixupMissingSegmentDelegate(FixupMissingSegment);
                Chart.Invoke(d, new object[] { segment_index});
            }
            else
            {

                // search backwards for a non-missing segment...
                int i = segment_index - 1;
                while (i >= 0)
                {
                    if (!Segments[i].MissingSamples && Segments[i].AllPointCount > 0)
                        break;

                    i--;
                }

                // search forward to find a non-missing segment
                int j = segment_index + 1;
                while (j < Segments.Count)
                {
                    if (!Segments[j].MissingSamples && Segments[j].AllPointCount > 0)
                        break;

                    j++;
                }

                // compute the beginning and ending y values we're using for interpolation
                double slope = 0;
                double intercept = 0;

                // handle the case where there is no 'i' segment (where the first segment is missing)
                if (i == -1)
                {
                    // If no good segment comes before the gap, the gap is filled flat at the first
                    // value of the following good segment. If neither side has one, both values
                    // stay 0 and the check below skips the fill.
                    if (j < Segments.Count)
                    {
                        Segments[j].PushNewPoints(Chart);
                        intercept = Segments[j].Points[0].Y;
                        slope = 0;
                    }
                }
                else if (j >= Segments.Count)
                {
                    Segments[i].PushNewPoints(Chart);
                    PointPairList points_i = Segments[i].Points;
                    intercept = points_i[points_i.Count - 1].Y;
                    slope = 0;
                }
                else
                {
                    Segments[i].PushNewPoints(Chart);
                    PointPairList points_i = Segments[i].Points;

                    double beginning_x = points_i[points_i.Count - 1].X;
                    double beginning_y = points_i[points_i.Count - 1].Y;

                    // push the end of segment j
                    Segments[j].PushNewPoints(Chart);

                    double ending_x = Segments[j].Points[0].X;
                    double ending_y = Segments[j].Points[0].Y;

                    // This is a straight line through the last point before the gap and the first
                    // point after it. Example: (100, 20) and (200, 30) give slope 0.1 and
                    // intercept 10, so X=150 gets 25. X values are ticks, and they differ because
                    // the segments follow each other in time.
                    slope = (ending_y - beginning_y) / (ending_x - beginning_x);
                    // The intercept is solved from the ending point, so the line passes exactly
                    // through (ending_x, ending_y).
                    intercept = (-1.0 * slope) * ending_x + ending_y;
                }
                
                // if 'i' is still -1 and 'j' is >= Segments.Count, then all the curve was missing samples - pointless to interpolate
                if (i >= 0 || j < Segments.Count)
                {
                    // interpolate points from 'i' -> 'j'
                    for (int k = i + 1; k < j; k++)
                    {
                        Segments[k].PushNewPoints(Chart);
                        for (int p = 0; p < Segments[k].PointCount; p++)
                        {
                            PointPair point = Segments[k].Points[p];
                            point.Y = (slope * point.X) + intercept;
                        }
                    }

                    // refresh the chart
                    if (Chart != null)
                        Chart.Redraw(false);

                }
            }
        
        }

        // This method is called to retrieve the name of the segment underneath the mouse cursor.  The ZedGraph events return curve items, 
        // not curves.  This method can figure out which segment or label the mouse is over based on those curve items.
        public CurveItemReference CurveItemSegment(CurveItem curve)
        {
            CurveItemReference cr = new CurveItemReference();

            try
            {
                // A missing key gives null, and the cast then throws. The exception is the signal
                // to try the label table next.
                cr.index = ((Integer)_segment_table[curve]).Value;
                cr.type = CurveItemReference.Type.Segment;

                return cr;
            }
            catch {}

            try
            {
                cr.index = ((Integer)_label_table[curve]).Value;
                cr.type = CurveItemReference.Type.Label;

                return cr;
            }
            catch { }

            return null;
        }

        // This method is called when the mouse cursor moves over a point to get the label that should be displayed with a tool tip
        public string GetPointLabel(CurveItemReference s, int point_index, Temperature.Units temp_units)
        {
        
            if(s.type == CurveItemReference.Type.Segment)
            {
                CurveSegment segment = Segments[s.index];
                    
                // At a boundary point shared with the next segment, the label of the next
                // segment's first point is shown, so hovering there describes the data that begins
                // at that time.
                if (point_index == segment.PointCount - 1 &&                            // last point in this segment AND...
                    s.index < Segments.Count - 1 &&                                     // not the last point in the curve AND...
                    Segments[s.index + 1].PointCount > 0 &&                             // not opening an empty segment AND...
                    segment.Points[point_index].X == Segments[s.index + 1].Points[0].X  // ending of this segment, and don't the next 
                )
                {
                    s.index++;
                    return GetPointLabel(s, 0, temp_units); // if the current point is a double point, then we want the next
                }


                PointPair point = segment.Points[point_index];

                // Point X values are DateTime ticks.
                DateTime date_time = new DateTime((long)point.X);
                DeviceChannelType type = SensorInfo.Channels[Channel].ChannelType;
                string sUnits = DeviceChannelTypeConvert.Units(type);

                double value = point.Y;
                // Temperatures are stored in Celsius and converted only for display.
                if (type == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE &&
                    temp_units == Temperature.Units.FAHRENHEIGHT)
                {
                    value = Temperature.CelsiusToFahrenheit(value);
                }

                if (segment.MissingSamples)
                    return Name + " is missing sample for " + date_time.ToString();
                else
                    return Name + " is " + value.ToString("f2") + " " + sUnits + " at " + date_time.ToString();
            }
            else if (s.type == CurveItemReference.Type.Label)
            {
                VerticalLine label = Labels[s.index];
                
                DateTime date_time = new DateTime((long)label.X);
                DeviceChannelType type = SensorInfo.Channels[Channel].ChannelType;

              return Name + " " + label.Name + " at " + date_time.ToString();
            }
            else
                return "";
        }

        // This method is called when a full reload of the curves needs to occur.  This method adds all curve elements to the chart so they are drawn.
        public void AddToChart(ChartData chart)
        {
            Chart = chart;

            for (int i = 0; i < Segments.Count; i++)
            {
                // Missing segments are drawn in the missing color. Only the chosen labeled segment
                // carries the curve name, so the legend lists the curve once.
                Color color = ActiveColor;
                if (Segments[i].MissingSamples)
                {
                    color = MissingColor;
                }

                String label = "";
                if (_labeled_curve == Segments[i])
                    label = Name;

                Segments[i].AddToGraph(Chart, color, label, IsY2Axis, YAxisIndex);
                // The table keeps the position of each line so mouse lookups can find the segment.
                // RemoveFirst keeps these positions in step with the list.
                _segment_table.Add(Segments[i].Line, new Integer(i));
            }

            // Add the labels
            for (int i = 0; i < Labels.Count; i++)
            {
                Color color = MissingColor;

                Labels[i].AddToGraph(Chart, color, "");
                _label_table.Add(Labels[i].Line, new Integer(i));
            }
        }


        // This method is called when the branora device channel is removed from the list views.
        public void RemoveFromChart()
        {
            if (Chart == null)
                return;

            try
            {
                _segment_table.Clear();
            }
            catch { }

            for (int i = 0; i < Segments.Count; i++)
            {
                try
                {
                    Segments[i].RemoveFromChart(Chart);
                }
                catch { }
            }

            try
            {
                _label_table.Clear();
            }
            catch { }

            for (int i = 0; i < Labels.Count; i++)
            {
                try
                {
                    Labels[i].RemoveFromChart(Chart);
                }
                catch { }
            }

            Chart = null;
        }

        private CurveSegment AddSegment(bool is_missing, double x, double y)
        {
            // create a new curve segment
            Segments.Add(new CurveSegment(is_missing));
            CurveSegment segment = Segments[Segments.Count - 1];
            if (Chart != null)
            {

                // add the curve segment to graph
                Color c = ActiveColor;
                if (is_missing)
                   c = MissingColor;

                string label = "";
                // The first good segment becomes the one that carries the curve name in the
                // legend.
                if (!is_missing && _labeled_curve == null)
                {
                    _labeled_curve = segment;
                    label = Name;
                }

                segment.AddToGraph(
                    Chart,
                    c,
                    label,
                    IsY2Axis,
                    YAxisIndex
                );

                _segment_table.Add(segment.Line, new Integer(Segments.Count - 1));

                // if we have more than 1 segment, we have to update the the previous segment end point
                if (Segments.Count > 1)
                {
                    // When the missing state changes, the new point is also appended to the
                    // previous segment so the two lines meet at the same X with no visible gap on
                    // the chart.
                    CurveSegment previous = Segments[Segments.Count - 2];
                    if(previous.MissingSamples != is_missing)
                         previous.AddNewPoint(x, y);

                    // this will allow the points to be drawn connected as a line
                    previous.PushNewPoints(Chart);
                 
                }
            }

            return segment;
        }
        
        
        // returns a segment and a index into that segment.  This is used an an optimization so we don't have 
        // to re-search the whole curve every time we add a point
        private class PointIndex
        {
            public int segment;
            public int point;

            public PointIndex()
            {
            }
        }
        /// <summary>
        /// This finds the segment whose last X is at or past x, then the first point at or past x.
        /// An equal X is kept as it is, with a log line if its value or missing state differs. A
        /// greater X gets the new point inserted in front of it, using the last good value when the
        /// point is missing. If x is past every point, this throws.
        /// </summary>
        private void AddPointIfMissing(bool is_missing, double x, double y, PointIndex index)
        {

            // search for the points in which 'index' to add this point...
            while (index.segment < Segments.Count)
            {
                if (Segments[index.segment].Points.Count > 0 &&
                    Segments[index.segment].Points[Segments[index.segment].Points.Count - 1].X >= x
                )
                {
                    while (index.point < Segments[index.segment].Points.Count)
                    {
                        if (Segments[index.segment].Points[index.point].X == x)
                        {
                            if (is_missing != Segments[index.segment].MissingSamples ||
                                (!is_missing && Segments[index.segment].Points[index.point].Y != y)
                            )
                            {
                                // points don't match this was never supposed to happen.  Perhaps a previous download messed up the timing
                                // of a device....
                                Debug.log("WARNING: Device data has changed at time " + new System.DateTime((long)x).ToString());
                            }

                            // An existing point is reused, and its Y becomes the fill value for
                            // any missing points that follow.
                            _last_good_sample = Segments[index.segment].Points[index.point].Y;
                            // we have an existing point, nothing to do
                            return;
                        }
                        if (Segments[index.segment].Points[index.point].X > x)
                        {
                            // insert a new point
                            if (is_missing)
                                y = _last_good_sample;

                            Segments[index.segment].AddNewPoint(x, y, index.point);
                            return;
                        }

                        index.point++;
                    }
                }
                index.point = 0;
                index.segment++;
            }


            // if we haven't returned yet, then something really weird has happened and we've overlapped.
            throw new Exception("Download data overlap error occurred.");
            
        }

        private VerticalLine AddLabel(double x, String name)
        {
            // add a label...
            Labels.Add(new VerticalLine(x, name));
            VerticalLine label = Labels[Labels.Count-1];

            if (Chart != null)
            {
                Color c = MissingColor;
                label.AddToGraph(Chart, c, "");
                _label_table.Add(label.Line, new Integer(Labels.Count - 1));
            }

            return label;
        }

        // add the label only if it is missing, return the last label seen
        private int AddLabelIfMissing(double x, String name, int start_label_index)
        {
            // search for the labels in which 'index' to add this point...
            bool match_found = false;

            // Labels are sorted by X. The scan starts from the index returned by the previous
            // call, so successive calls move forward only.
            for (; start_label_index < Labels.Count; start_label_index++)
                if (Labels[start_label_index].X >= x)
                    break;

            for (int i = start_label_index; i < Labels.Count; i++)
            {
                if (Labels[i].X > x)
                {
                    break;
                }
                else if (Labels[i].X == x && Labels[i].Name == name)
                {
                    match_found = true;
                    break;
                }
            }

            if(!match_found)
                AddLabel(x, name);

            return start_label_index;
        }
        public void AddDownloadItems(DateTime start, List<BranoRaItem> items)
        {
            int start_item = 0;


            // missing samples occurs when a download contains samples from about the time
            // as exists in the curve currently.  This can occur when downloading multiple
            // channels or downloading the same channel multiple times.  If the download contains
            // samples that overlap samples already in the curve, we need to ignore the samples in
            // the download.  This is acheived by noting the last sample time in the current curve.  
            // Items that fall before that time are only added when they are not already in the curve.
            // if this is the first download, the curve starts and ends at the download start time
            if (!StartSet)
            {
                Start = start;
                StartSet = true;
                End = start;
            }

            // start is before the last sample that's already in the curve
            else if (End > start)
            {
                // find the starting point in the curve...
                int last_label_seen = 0;
                PointIndex point_index = new PointIndex();
                point_index.segment = 0;
                point_index.point = 0;


                // Items whose time is already covered by the curve are merged one by one, adding
                // only points and labels not yet present. Sample and missing items advance start
                // by one store period. Other items are placed at the current time and do not
                // advance it.
                while (End > start)
                {
                    // If the download runs out before reaching the curve's End, nothing new is
                    // appended and End is left unchanged.
                    if (items.Count <= start_item)
                    {
                        Debug.log("Downloaded onto curve without adding any new items.  This might be a bug!");
                        return;
                    }

                    if (items[start_item].GetType() == typeof(BranoRaAlarmEnd))
                    {
                        int channel = ((BranoRaAlarmEnd)items[start_item]).Channel;
                        if (channel == Channel) // for an alarm item, we match the channel...
                            last_label_seen = AddLabelIfMissing(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "alarm end", last_label_seen);
                    }
                    else if (items[start_item].GetType() == typeof(BranoRaAlarmStart))
                    {
                        int channel = ((BranoRaAlarmStart)items[start_item]).Channel;
                        if (channel == Channel)
                            last_label_seen = AddLabelIfMissing(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "alarm start", last_label_seen);
                    }
                    else if (items[start_item].GetType() == typeof(BranoRaSample))
                    {
                        BranoRaSample sample = (BranoRaSample)items[start_item];

                        // PointIndex carries the search position forward, so each overlap lookup
                        // starts where the previous one stopped instead of rescanning the whole
                        // curve.
                        AddPointIfMissing(false, start.Ticks, sample[Channel].Value, point_index);
                        _last_good_sample = sample[Channel].Value;

                        start = start.AddSeconds(SensorInfo.StorePeriod);

                        // The first real sample after a gap has just started a new good segment,
                        // and the segment before it is the missing one. Both ends of the gap are
                        // now known, so it is interpolated here.
                        if (Segments.Count > 1 && Segments[point_index.segment].AllPointCount == 1 && Segments[Segments.Count - 2].MissingSamples)
                            FixupMissingSegment(Segments.Count - 2);
                    }
                    else if (items[start_item].GetType() == typeof(BranoRaMissingSample))
                    {
                        AddPointIfMissing(true, start.Ticks, 0, point_index);

                        start = start.AddSeconds(SensorInfo.StorePeriod);
                    }
                    else if (items[start_item].GetType() == typeof(BranoRaSensorChange))
                        last_label_seen = AddLabelIfMissing(start.Ticks, "new sensor", last_label_seen);
                    else if (items[start_item].GetType() == typeof(BranoRaLastReview))
                        last_label_seen = AddLabelIfMissing(start.Ticks, "last review", last_label_seen); 
                    else if (items[start_item].GetType() == typeof(BranoRaACOn))
                        last_label_seen = AddLabelIfMissing(start.Ticks, "AC power on", last_label_seen);
                    else if (items[start_item].GetType() == typeof(BranoRaACOff))
                        last_label_seen = AddLabelIfMissing(start.Ticks, "AC power off", last_label_seen);
                    else if (items[start_item].GetType() == typeof(BranoRaDoorOpen))
                        last_label_seen = AddLabelIfMissing(start.Ticks, "Door open", last_label_seen);
                    else if (items[start_item].GetType() == typeof(BranoRaDoorClosed))
                        last_label_seen = AddLabelIfMissing(start.Ticks, "Door close", last_label_seen);
                    else if (items[start_item].GetType() == typeof(BranoRaTestEnd))
                        last_label_seen = AddLabelIfMissing(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "test end", last_label_seen);
                    else if (items[start_item].GetType() == typeof(BranoRaTestStart))
                        last_label_seen = AddLabelIfMissing(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "test start", last_label_seen);
                    else if (
                        items[start_item].GetType() != typeof(BranoRaChecksum) &&
                        items[start_item].GetType() != typeof(BranoRaChecksumMismatch) &&
                        items[start_item].GetType() != typeof(BranoRaEndOfBlock) &&
                        items[start_item].GetType() != typeof(BranoRaStartOfBlock) &&
                        items[start_item].GetType() != typeof(BranoRaGarbageByte) &&
                        items[start_item].GetType() != typeof(BranoRaChecksum)
                        )
                    {
                        throw new NotImplementedException("Unknown download type");
                    }

                    start_item++;
                }
            }

            // add all new items from the download...
            for(int i = start_item; i < items.Count; i++)
            {
                if (items[i].GetType() == typeof(BranoRaAlarmEnd))
                {
                    int channel = ((BranoRaAlarmEnd)items[i]).Channel;
                    if (channel == Channel) // for an alarm item, we match the channel...
                        AddLabel(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "alarm end");

                }
                else if (items[i].GetType() == typeof(BranoRaAlarmStart))
                {
                    int channel = ((BranoRaAlarmStart)items[i]).Channel;
                    if (channel == Channel)
                        AddLabel(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "alarm start");
                }
                else if (items[i].GetType() == typeof(BranoRaTestEnd))
                    AddLabel(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "test end");
                else if (items[i].GetType() == typeof(BranoRaTestStart))
                    AddLabel(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "test start");
                else if (items[i].GetType() == typeof(BranoRaSample))
                {
                    BranoRaSample sample = (BranoRaSample)items[i];

                    CurveSegment segment;
                    // A sample opens a new good segment when the curve is empty or the last
                    // segment is a missing run. Otherwise it extends the last segment.
                    if (Segments.Count == 0)
                        segment = AddSegment(false, start.Ticks, sample[Channel].Value);
                    else if (Segments[Segments.Count - 1].MissingSamples)
                        segment = AddSegment(false, start.Ticks, sample[Channel].Value);
                    else
                        segment = Segments[Segments.Count - 1];

                    segment.AddNewPoint(start.Ticks, sample[Channel].Value);
                    _last_good_sample = sample[Channel].Value;

                    start = start.AddSeconds(SensorInfo.StorePeriod);

                    // The first sample of a new good segment after a missing run closes the gap,
                    // so that run is interpolated now that its right-hand value exists.
                    if (Segments.Count > 1 && segment.AllPointCount == 1 && Segments[Segments.Count - 2].MissingSamples)
                        FixupMissingSegment(Segments.Count - 2);
                }
                else if (items[i].GetType() == typeof(BranoRaMissingSample))
                {
                    CurveSegment segment;
                    // A missing sample after good data, or at the very start, opens a new missing
                    // segment. Otherwise it extends the current missing run.
                    if (Segments.Count == 0)
                        segment = AddSegment(true, start.Ticks, _last_good_sample);
                    else if (!Segments[Segments.Count - 1].MissingSamples)
                        segment = AddSegment(true, start.Ticks, _last_good_sample);
                    else
                        segment = Segments[Segments.Count - 1];

                    // A missing sample is plotted at the last good value until FixupMissingSegment
                    // replaces it by interpolation.
                    segment.AddNewPoint(start.Ticks, _last_good_sample);

                    start = start.AddSeconds(SensorInfo.StorePeriod);
                }
                else if (items[i].GetType() == typeof(BranoRaSensorChange))
                    AddLabel(start.Ticks, "new sensor");
                else if (items[i].GetType() == typeof(BranoRaLastReview))
                    AddLabel(start.Ticks, "last review");
                else if(items[i].GetType() == typeof(BranoRaACOn))
                    AddLabel(start.Ticks, "AC power on");
                else if (items[i].GetType() == typeof(BranoRaACOff))
                    AddLabel(start.Ticks, "AC power off");
                else if (items[i].GetType() == typeof(BranoRaDoorOpen))
                    AddLabel(start.Ticks, "Door open");
                else if (items[i].GetType() == typeof(BranoRaDoorClosed))
                    AddLabel(start.Ticks, "Door close");

                else if (items[i].GetType() != typeof(BranoRaChecksum) && 
                    items[i].GetType() != typeof(BranoRaChecksumMismatch) &&
                    items[i].GetType() != typeof(BranoRaEndOfBlock) &&
                    items[i].GetType() != typeof(BranoRaStartOfBlock) && 
				    items[i].GetType() != typeof(BranoRaGarbageByte)
                    )
                {
                    throw new NotImplementedException("Unknown download type");
                }

            }

            // End becomes the time just past the last sample or missing item, which is one store
            // period after its timestamp.
            End = start;

            // redraw chart
            if (Segments.Count > 0)
                Segments[Segments.Count - 1].PushNewPoints(Chart);

            if (Chart != null)
                Chart.Redraw(true);
        }

        public void RemoveFirst(int length)
        {
            while (length > 0)
            {
                // no segments left to remove points from
                if (Segments.Count == 0)
                    throw new Exception("There's aren't enough points in the curve to remove.");

                int remove_length = length;
                int segment_length = Segments[0].AllPointCount;
                // The boundary point shared with the next segment is not a sample, so it is left
                // out of the count of removable samples here, matching the NumPoints rule.
                if (Segments.Count > 1 && Segments[0].MissingSamples != Segments[1].MissingSamples)
                    segment_length--;

                if (remove_length >= segment_length)
                {
                    // when the last sample is removed from the current segment, we always remove the entire segment,
                    // and the rest of the length comes from the segments after it
                    remove_length = segment_length;
                    try
                    {
                        // Segment indices in the table are positional, so after the first segment
                        // is dropped every remaining index moves down by one to stay aligned with
                        // Segments.
                        _segment_table.Remove(Segments[0].Line);
                        foreach (Object o in _segment_table.Keys)
                            ((Integer)_segment_table[o]).Value--;
                    }
                    catch(Exception e)
                    {
                        Debug.log(e.Message + System.Environment.NewLine + e.StackTrace);
                    }

                    Segments[0].RemoveFromChart(Chart);
                    Segments.RemoveAt(0);
                }
                else
                {
                    // when the last sample is NOT removed from the current segment, we remove the first N samples in that segment
                    Segments[0].RemoveFirst(Chart, remove_length);
                }


                // Start moves forward by one store period for each sample removed. Example: a 60 s
                // period and 10 removed samples move Start by 600 s.
                Start = Start.AddSeconds(SensorInfo.StorePeriod * remove_length);
                length -= remove_length;
            }


            // remove labels...
            for (int i = 0; i < Labels.Count; i++)
            {
                // Labels are kept in ascending X order, so the first label at or after the new
                // Start ends the removal.
                if (Labels[i].X >= Start.Ticks)
                {
                    break;
                }

                try
                {
                    _label_table.Remove(Labels[i].Line);
                    // Only indices at or above the removed position move down by one. The loop
                    // then steps i back so the label that moved into slot i is checked next.
                    foreach (Object o in _label_table.Keys)
                        if (((Integer)_label_table[o]).Value >= i)
                            ((Integer)_label_table[o]).Value--;
                }
                catch (Exception e)
                {
                    Debug.log(e.Message + System.Environment.NewLine + e.StackTrace);
                }

                Labels[i].RemoveFromChart(Chart);
                Labels.RemoveAt(i);
                i--;
            }

            if (Chart != null)
                Chart.Redraw(true);
        }

		public Color ActiveColor
        {
            get
            {
                return _active_color;
            }
            set
            {
                _active_color = value;
                for (int i = 0; i < Segments.Count; i++)
                {
                    if(!Segments[i].MissingSamples && Segments[i].Line != null)
                        Segments[i].Line.Color = _active_color;
                }

                if (Chart != null)
                    Chart.Redraw(false);
            }
        }

        public Color MissingColor
        {
            get
            {
                return _missing_color;
            }
            set
            {
                _missing_color = value;
                for (int i = 0; i < Segments.Count; i++)
                {
                    if (Segments[i].MissingSamples && Segments[i].Line != null)
                        Segments[i].Line.Color = _missing_color;
                }

                if (Chart != null)
                    Chart.Redraw(false);
            }
        }

        public int DeviceDataID
        {
            get { return _device_data_id; }
            set { _device_data_id = value; }
        }

        public String Name
        {
            get { return _name;  }
            set { _name = value; }
        }

        public int Port
        {
            get { return _port; }
            private set { _port = value; }
        }

        public int Channel
        {
            get { return _channel; }
            private set { _channel = value; }
        }

        public bool IsY2Axis
        {
            get { return _IsY2Axis; }
            set { _IsY2Axis = value; }
        }

        public int YAxisIndex
        {
            get { return _YAxisIndex; }
            set { _YAxisIndex = value; }
        }

        public bool Building
        {
            get { return _building; }
            set { _building = value; }
        }
    
        // Internal class to get around fact you can't create references to value types (such as int)
        private class Integer
        {
            int _value;

            public Integer(int i)
            {
                Value = i;
            }

            public int Value
            {
                get
                {
                    return _value;
                }

                set
                {
                    _value = value;
                }
            }
        }

        // This class is used to enumerate all the samples in a curve.  It returns BranoRaItems as constructed from
        // samples points affected by the various curve notes.
        public class CurveEnumerator : IEnumerable
        {
            private Curve curve;
            int segment_index;
            int sample_index;
            int label_index;

            public CurveEnumerator(Curve curve)
            {
                this.curve = curve;
                segment_index = 0;
                sample_index = 0;
                label_index = 0;
            }

            public IEnumerator GetEnumerator()
            {
                // search for the next point by looking for two things...
                //  - the next missing sample or device point
                //  - the next label
                while (true)
                {
                    CurveSegment segment = null;
                    PointPair point = null;
                    VerticalLine label = null;

                    // search for a curve point:
                    while (segment_index < curve.Segments.Count)
                    {
                        segment = curve.Segments[segment_index];
                        
                        // A segment whose missing state differs from the next one ends with an
                        // extra point at the same X as the next segment's first point, so that
                        // last point is skipped here to avoid emitting the same sample twice.
                        if(sample_index == segment.AllPointCount - 1 && curve.Segments[segment_index].AllPointCount > 1 &&      // we are at the last sample in the curve segment AND..
                           segment_index < curve.Segments.Count - 1 &&                                      // it's not the last segment in the cure AND...
                           curve.Segments[segment_index].MissingSamples != curve.Segments[segment_index + 1].MissingSamples)    // the current and next segemnt are different types (current=missing, next=not, or current=not, next=missing)
                        {
                            //curve segments end with two points that are identical.  This case is that we're on the last sample, so we
                            // skip it
                        }
                        else if (sample_index < segment.PointCount)
                        {
                            point = segment.Points[sample_index];
                            break;
                        }

                        sample_index = 0;
                        segment_index++;
                    }


                    // search for a label
                    if (label_index < curve.Labels.Count)
                    {
                        label = curve.Labels[label_index];
                    }

                    // check to see if we're done...
                    if (point == null && label == null)
                    {
                        // done enumerating
                        break;
                    }
                    else if(label != null && (point == null || point.X > label.X))
                    {

                        if(label.GetItemType() == typeof(BranoRaSensorChange))
                            yield return new BranoRaSensorChange(new DateTime((long)label.X));
                        else if(label.GetItemType() == typeof(BranoRaLastReview))
                            yield return new BranoRaLastReview(new DateTime((long)label.X));
                        else if (label.GetItemType() == typeof(BranoRaACOn))
                            yield return new BranoRaACOn(new DateTime((long)label.X));
                        else if (label.GetItemType() == typeof(BranoRaACOff))
                            yield return new BranoRaACOff(new DateTime((long)label.X));
                        else if (label.GetItemType() == typeof(BranoRaDoorOpen))
                            yield return new BranoRaDoorOpen(new DateTime((long)label.X));
                        else if (label.GetItemType() == typeof(BranoRaDoorClosed))
                            yield return new BranoRaDoorClosed(new DateTime((long)label.X));
                        else if (label.GetItemType() == typeof(BranoRaAlarmStart))
                            yield return new BranoRaAlarmStart(new DateTime((long)label.X), curve.Channel);
                        else if (label.GetItemType() == typeof(BranoRaAlarmEnd))
                            yield return new BranoRaAlarmEnd(new DateTime((long)label.X), curve.Channel);
                        else if(label.GetItemType() == typeof(BranoRaTestStart))
                            yield return new BranoRaTestStart(new DateTime((long)label.X));
                        else if(label.GetItemType() == typeof(BranoRaTestEnd))
                            yield return new BranoRaTestEnd(new DateTime((long)label.X));
                        

                        label_index++;
                        continue;
                    }
                    else if(point != null)
                    {
                        if (segment.MissingSamples)
                            yield return new BranoRaMissingSample(0);
                        else
                            yield return new BranoRaValue(point.Y);

                        sample_index++;
                        continue;

                    }
                }
                yield break;
            }

        }
    }
}
