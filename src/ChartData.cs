/*
 * Wraps a ZedGraph control as a time chart of sensor curves, where X values are DateTime ticks. It
 * owns the Curve list and the Y and Y2 axes, and it saves and loads metadata and curves as XML.
 * Methods that touch the control first move onto the parent's thread through Invoke, then hold
 * _zgc_mutex while they change the pane. Each channel type gets one axis, found by its title.
 * AddCurve creates that axis, and RemoveCurve drops it along with its last curve. Locked min and
 * max values are reapplied on every invalidation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using ZedGraph;
using System.Drawing;
using System.Threading;

namespace BranoRa
{
    /// <summary>
    /// Raises CurveAdded and CurveRemoved after the curve list changes, and GraphContextMenu so
    /// listeners can add entries to the right-click menu.
    /// </summary>
    public class ChartData
    {
        private ZedGraph.ZedGraphControl _zgc;
        /// <summary>
        /// Guards the graph pane and the Curves list. A Mutex can be re-entered by the thread that
        /// already holds it, and nested calls such as GetAxis into GetYAxisIndex rely on that.
        /// Every WaitOne needs exactly one ReleaseMutex on the same thread.
        /// </summary>
        private Mutex _zgc_mutex;

        private string _title;
        private string _username;
        private DateTime _time_saved;
        private int _file_version;
        private string _filename;

        private bool _is_file_encrypted;
        private bool _is_file_signed;
        private bool _is_signature_valid;

        private List<Curve> _curves;

        /// <summary>
        /// Channel types whose axis maximum or minimum is pinned, with the pinned value. SetMax and
        /// SetMin substitute these values, and _zgc_Invalidated writes them back on each repaint.
        /// </summary>
        private Dictionary<DeviceChannelType, double> _max_locked = new System.Collections.Generic.Dictionary<DeviceChannelType, double>();
        private Dictionary<DeviceChannelType, double> _min_locked = new Dictionary<DeviceChannelType, double>();

        private DateTime _start;
        private bool _start_set;
        private Random _random = new Random();

        /// <summary>
        /// Set by edits to curves, lines and metadata. Cleared at the end of a successful Read or
        /// Write. Print uses it to mark the filename line as having unsaved changes.
        /// </summary>
        private bool _modified;

        public delegate void CurveAddedHandler(ChartData sender);
        public delegate void CurveRemovedHandler(ChartData sender);
        public delegate void GraphContextMenuHandler(ChartData sender, ContextMenuStrip menuStrip);

        public event CurveAddedHandler CurveAdded = null;
        public event CurveRemovedHandler CurveRemoved = null;
        public event GraphContextMenuHandler GraphContextMenu = null;

        public ChartData(string title, int x, int y, int width, int height,
                        bool show_legend, LegendPos position, Color backColor)
        {
            // Created already owned by the constructing thread, so any other thread that waits on
            // the pane blocks until setup finishes and the mutex is released below.
            _zgc_mutex = new Mutex(true);
            Modified = false;
            _zgc = new ZedGraph.ZedGraphControl();
            this.ZedGraph.IsZoomOnMouseCenter = true;
            this.ZedGraph.Location = new System.Drawing.Point(x, y);
            this.ZedGraph.Name = title;
            this.ZedGraph.ScrollGrace = 0;
            this.ZedGraph.ScrollMaxX = 0;
            this.ZedGraph.ScrollMaxY = 0;
            this.ZedGraph.ScrollMaxY2 = 0;
            this.ZedGraph.ScrollMinX = 0;
            this.ZedGraph.ScrollMinY = 0;
            this.ZedGraph.ScrollMinY2 = 0;
            this.ZedGraph.Size = new System.Drawing.Size(width, height);
            this.ZedGraph.BackColor = backColor;

            GraphPane myPane = ZedGraph.GraphPane;
            myPane.Title.Text = "";
            myPane.XAxis.Title.Text = "Time";
            myPane.XAxis.Title.IsOmitMag = true;
            // X values are DateTime ticks, so the scale labels come from myXScaleFormatHandler
            // rather than from plain numbers.
            myPane.XAxis.ScaleFormatEvent += new Axis.ScaleFormatHandler(myXScaleFormatHandler);
            Start = DateTime.Now;
            // Must come after the Start assignment, because the Start setter also sets StartSet to
            // true.
            StartSet = false;
            myPane.XAxis.MajorGrid.IsVisible = true;
            // The first Y axis stays hidden at 0 to 1. Vertical lines drawn from 0 to 1 on it
            // therefore span the whole plot height, whatever the data axes show.
            myPane.YAxis.IsVisible = false;
            myPane.YAxisList[0].Scale.Min = 0;
            myPane.YAxisList[0].Scale.Max = 1;

            myPane.Y2Axis.IsVisible = false;
            myPane.Chart.Fill = new Fill(System.Drawing.Color.White, System.Drawing.Color.LightGray, 45F);
            myPane.Legend.Position = position;
            myPane.Legend.IsVisible = show_legend;
            myPane.Legend.IsHStack = true;

            this.ZedGraph.IsShowHScrollBar = true;
            this.ZedGraph.IsShowVScrollBar = false;
            this.ZedGraph.IsAutoScrollRange = true;
            this.ZedGraph.IsScrollY2 = false;

            this.ZedGraph.IsZoomOnMouseCenter = true;
            this.ZedGraph.Size = new System.Drawing.Size(width, height);


            this.ZedGraph.IsShowPointValues = true;

            // Hovering a point shows the label from MyPointValueHandler, and right-clicking goes
            // through MyContextMenuBuilder.
            this.ZedGraph.PointValueEvent += new ZedGraphControl.PointValueHandler(this.MyPointValueHandler);
            this.ZedGraph.ZoomEvent += new ZedGraphControl.ZoomEventHandler(this.MyZoomEvent);

            this.ZedGraph.AxisChange();
            this.ZedGraph.Invalidate();
            this.ZedGraph.ContextMenuBuilder += new ZedGraphControl.ContextMenuBuilderEventHandler(this.MyContextMenuBuilder);
            // Every invalidation reapplies the locked limits and the fixed range of the first Y
            // axis.
            this.ZedGraph.Invalidated += new InvalidateEventHandler(_zgc_Invalidated);

            _title = title;
            _time_saved = DateTime.Now;
            _username = "";
            _file_version = -1;
            _filename = null;

            _is_file_encrypted = false;
            _is_file_signed = false;
            _is_signature_valid = true;

            Curves = new System.Collections.Generic.List<Curve>();
            // Released only after Curves exists. SetGraphTitle then takes the mutex on its own.
            _zgc_mutex.ReleaseMutex();
            SetGraphTitle();

            // The Temperature singleton's event keeps a reference to this chart. A unit change
            // repaints it so temperature axis labels are formatted again.
            Temperature.Instance.SettingChanged += new Temperature.SettingChangedDelegate(TemperatureChanged);
        }

        public void UpdateLegend(bool show_legend, LegendPos position)
        {
            GraphPane myPane = ZedGraph.GraphPane;

            myPane.Legend.Position = position;
            myPane.Legend.IsVisible = show_legend;
            myPane.Legend.IsHStack = true;

            InvalidateGraph();
        }

        /// <summary>
        /// Only repaints. The values stay in Celsius, and myTemperatureScaleFormatHandler converts
        /// the labels.
        /// </summary>
        private void TemperatureChanged(Temperature sender, Temperature.Units new_setting)
        {
            InvalidateGraph();
        }

        public enum ReadReturnCode
        {
            SUCCESS,
            SUCCESS_WITH_WARNING,
            FAILURE,
        };

        /// <summary>
        /// Replaces the chart's content from a reader placed inside the element that holds the
        /// chart. It resets the metadata, removes every curve, then handles child elements until
        /// the first end tag at this level. Title and Username may be empty elements, while
        /// TimeSaved and FileVersion are read from their text. Curves with no points and no labels
        /// are dropped. Any error is rethrown as a plain Exception.
        /// </summary>
        public ReadReturnCode Read(XmlReader reader)
        {
            ReadReturnCode rc = ReadReturnCode.SUCCESS;

            Title = "";
            Username = "";
            TimeSaved = DateTime.Now;
            FileVersion = -1;

            // RemoveCurve also takes each curve's axis and series off the pane and recolours the
            // rest, not just the list entry.
            while (Curves.Count > 0)
                RemoveCurve(Curves[0]);
            StartSet = false;

            try
            {
                bool quit = false;

                while (!quit && reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "Title")
                            {
                                // An empty <Title/>, as an untitled chart is saved, has no Text or
                                // EndElement child either.
                                if (!reader.IsEmptyElement)
                                {
                                    bool quit2 = false;
                                    while (!quit2 && reader.Read())
                                    {
                                        switch (reader.NodeType)
                                        {
                                            case XmlNodeType.Text:
                                                // ReadContentAsString leaves the reader on Title's
                                                // end tag. The outer loop's next Read steps past it,
                                                // so that end tag is never taken as the end of the
                                                // chart.
                                                Title = reader.ReadContentAsString();
                                                quit2 = true;
                                                break;
                                            case XmlNodeType.EndElement:
                                                quit2 = true;
                                                break;
                                        }
                                    }
                                }
                            }
                            else if (reader.Name == "Username")
                            {
                                if (!reader.IsEmptyElement)
                                {
                                    bool quit2 = false;
                                    while (!quit2 && reader.Read())
                                    {
                                        switch (reader.NodeType)
                                        {
                                            case XmlNodeType.Text:
                                                Username = reader.ReadContentAsString();
                                                quit2 = true;
                                                break;
                                            case XmlNodeType.EndElement:
                                                quit2 = true;
                                                break;
                                        }
                                    }
                                }
                            }
                            else if (reader.Name == "TimeSaved")
                            {
                                // Write always gives TimeSaved and FileVersion content, so these
                                // branches expect a text node followed by an end tag.
                                bool quit2 = false;
                                while (!quit2 && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            // Malformed date or integer text throws here and is
                                            // rewrapped by the catch below.
                                            TimeSaved = reader.ReadContentAsDateTime();
                                            quit2 = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            quit2 = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "FileVersion")
                            {
                                bool quit2 = false;
                                while (!quit2 && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            FileVersion = reader.ReadContentAsInt();
                                            quit2 = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            quit2 = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "Curve")
                            {
                                // The Curve is given the reader at its start tag along with
                                // this.FileVersion. FileVersion must therefore appear before any
                                // Curve element, as Write emits it; otherwise the curve is built
                                // with -1.
                                Curve c = new Curve(reader, this.FileVersion);
                                // Same filter as Write: a curve with neither points nor labels is
                                // not kept.
                                if (c.NumPoints > 0 || c.Labels.Count > 0)
                                    AddCurve(c);
                            }
                            break;
                        // The first end tag met at this level ends the read, leaving the reader on
                        // it for the caller.
                        case XmlNodeType.EndElement:
                            quit = true;
                            break;
                    }
                }
                // Reset last because the Title, Username, TimeSaved and FileVersion setters above,
                // and AddCurve, all mark the chart as modified.
                Modified = false;
            }
            catch (Exception ex)
            {
                // Only the message is carried over; the inner exception object and its stack are
                // not attached.
                throw new Exception("Unable to parse ChartData\n" + ex.Message);
            }

            return rc;
        }

        /// <summary>
        /// Writes the metadata and the non-empty curves as sibling elements into an element the
        /// caller has already opened, in the order Read expects. version is handed to each Curve
        /// and is separate from the FileVersion property.
        /// </summary>
        public void Write(XmlWriter writer, int version)
        {
            // Stamping the save time also rebuilds the axis title and sets Modified, which the
            // last line clears again.
            TimeSaved = DateTime.Now;

            writer.WriteStartElement("Title");
            writer.WriteString(Title);
            writer.WriteEndElement();

            writer.WriteStartElement("Username");
            writer.WriteString(Username);
            writer.WriteEndElement();

            writer.WriteStartElement("TimeSaved");
            writer.WriteValue(TimeSaved);
            writer.WriteEndElement();

            writer.WriteStartElement("FileVersion");
            writer.WriteValue(FileVersion);
            writer.WriteEndElement();


            for (int i = 0; i < Curves.Count; i++)
            {
                // Empty curves are skipped, matching the filter in Read, so they do not survive a
                // save.
                if (Curves[i].NumPoints > 0 || Curves[i].Labels.Count > 0)
                {
                    writer.WriteStartElement("Curve");
                    Curves[i].Write(writer, version);
                    writer.WriteEndElement();
                }
            }

            Modified = false;
        }

        /// <summary>
        /// Runs on each invalidation. Locked limits are written back for every channel type, and
        /// the first Y axis is forced back to 0 to 1 for the vertical lines. The NoInvalidate
        /// setters are used so this handler does not invalidate the control again while it is
        /// handling an invalidation.
        /// </summary>
        private void _zgc_Invalidated(object sender, InvalidateEventArgs e)
        {
            foreach (DeviceChannelType enum_val in System.Enum.GetValues(typeof(DeviceChannelType)))
            {
                if (IsMinLocked(enum_val))
                    SetMinNoInvalidate(enum_val, _min_locked[enum_val]);
                if (IsMaxLocked(enum_val))
                    SetMaxNoInvalidate(enum_val, _max_locked[enum_val]);
            }
            _zgc_mutex.WaitOne();
            try
            {
                ZedGraph.GraphPane.YAxisList[0].Scale.Min = 0;
                ZedGraph.GraphPane.YAxisList[0].Scale.Max = 1;
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
        }

        // Right click event occured.  Give the context menu some custom entries
        private void MyContextMenuBuilder(ZedGraphControl control, ContextMenuStrip menuStrip, Point mousePt, ZedGraphControl.ContextMenuObjectState objState)
        {
            // The menu is passed to listeners unchanged, and they may add items to it.
            if (GraphContextMenu != null)
                GraphContextMenu(this, menuStrip);
        }

        private delegate void InvalidateGraphDelegate();

        /// <summary>
        /// Repaints on the parent's thread when the parent needs marshalling. With no parent, the
        /// call runs on the calling thread.
        /// </summary>
        private void InvalidateGraph()
        {
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired)
            {
                InvalidateGraphDelegate d = new InvalidateGraphDelegate(InvalidateGraph);
                this.ZedGraph.Parent.Invoke(d);
            }
            else
            {
                _zgc_mutex.WaitOne();
                try
                {
                    this.ZedGraph.Invalidate();
                }
                finally
                {
                    _zgc_mutex.ReleaseMutex();
                }
            }
        }

        private delegate void SetGraphTitleDelegate();

        /// <summary>
        /// Puts Title on the pane and builds the X axis title from Username and Filename. With
        /// neither set, it shows "Time". With Username "op1" and a file name, it shows "Username:
        /// op1  Time Saved: " followed by TimeSaved. With only a file name, it shows just the Time
        /// Saved part.
        /// </summary>
        private void SetGraphTitle()
        {
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired)
            {
                SetGraphTitleDelegate d = new SetGraphTitleDelegate(SetGraphTitle);
                this.ZedGraph.Parent.Invoke(d);
            }
            else
            {
                _zgc_mutex.WaitOne();
                try
                {
                    this.ZedGraph.GraphPane.Title.Text = Title;
                    if (Username == "" && Filename is null)
                        this.ZedGraph.GraphPane.XAxis.Title.Text = "Time";
                    else
                    {
                        this.ZedGraph.GraphPane.XAxis.Title.Text = "";
                        if (Username != "")
                            this.ZedGraph.GraphPane.XAxis.Title.Text += "Username: " + Username + "  ";
                        if (Filename != null)
                            this.ZedGraph.GraphPane.XAxis.Title.Text += "Time Saved: " + TimeSaved.ToString();
                    }
                }
                finally
                {
                    _zgc_mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Builds a new enumerator on each access, grouping the curves as they are at the moment of
        /// enumeration.
        /// </summary>
        public ChartDataTVEnumerator TVs
        {
            get
            {
                return new ChartDataTVEnumerator(this);
            }
        }

        /// <summary>
        /// The setter always marks the chart as modified, even when the value is unchanged, unlike
        /// Username and TimeSaved.
        /// </summary>
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                SetGraphTitle();
                Redraw(false);
                Modified = true;
            }
        }

        public bool Modified
        {
            get
            {
                return _modified;
            }
            set
            {
                _modified = value;
            }
        }

        public delegate void RedrawDelegate(bool rescale_axis);

        
        /// <summary>
        /// Sets Start to the earliest start among curves that have one, then repaints. When
        /// rescale_axis is true it also runs AxisChange so auto-scaled axes refit. Does nothing
        /// while the control has no parent, so charts that are not yet placed in a container are
        /// not redrawn.
        /// </summary>
        public void Redraw(bool rescale_axis)
        {
            if (this.ZedGraph.Parent is null)
                return;
            // If a parent container exists, it may be in different thread, so use Invoke
            if (this.ZedGraph.Parent.InvokeRequired)
            {
                RedrawDelegate d = new RedrawDelegate(Redraw);
                this.ZedGraph.Parent.Invoke(d, new object[] { rescale_axis });
                return;
            }
            if (Curves.Count == 0)
            {
                _zgc_mutex.WaitOne();
                try
                {
                    if (rescale_axis)
                    {
                        // With no curves left, the zoom history is discarded and StartSet is
                        // cleared, so the next curve sets Start afresh.
                        this.ZedGraph.GraphPane.ZoomStack.PopAll(this.ZedGraph.GraphPane);
                        StartSet = false;
                        this.ZedGraph.AxisChange();
                    }
                    this.ZedGraph.Invalidate();
                }
                finally
                {
                    _zgc_mutex.ReleaseMutex();
                }
                return;
            }
            else
            {
                // Defaults to now, which is kept when no curve has a start. The assignment also
                // sets StartSet.
                Start = DateTime.Now;
                _zgc_mutex.WaitOne();
                try
                {
                    // Finds first curve with start time to create curvelist and xaxis
                    int i;
                    for (i = 0; i < Curves.Count; i++)
                        if (Curves[i].StartSet)
                        {
                            Start = Curves[i].Start;
                            break;
                        }
                    // Moves past the curve just taken, so the next loop compares only later
                    // curves. When no curve had a start, i ends beyond the list and the loop is
                    // skipped. For example, starts of 10:05, none and 10:00 give a Start of 10:00.
                    i++;

                    // Scans remainder of curvelist and find an earlier absolute starttime
                    for (; i < Curves.Count; i++)
                        if (Curves[i].StartSet && Curves[i].Start < Start)
                        {
                            Start = Curves[i].Start;
                            StartSet = true;
                        }
                    if (rescale_axis)
                        this.ZedGraph.AxisChange();
                    this.ZedGraph.Invalidate();
                }
                finally
                {
                    _zgc_mutex.ReleaseMutex();
                }
            }
        }

        private string GetAxisName(DeviceChannelType type)
        {
            // The channel type's name doubles as the axis title, and it is the key every axis
            // lookup in this class uses.
            return DeviceChannelTypeConvert.Name(type);
        }

        /// <summary>
        /// Returns the position in YAxisList of the axis titled with the type's name. It scans by
        /// reference because the title indexer gives the axis, not its index. Returns -1 when the
        /// lookup throws or no axis matches.
        /// </summary>
        private int GetYAxisIndex(DeviceChannelType type)
        {
            string axis_name = GetAxisName(type);
            _zgc_mutex.WaitOne();
            GraphPane myPane = ZedGraph.GraphPane;
            try
            {
                try
                {
                    YAxis y_axis = myPane.YAxisList[axis_name];
                    for (int i = 0; i < myPane.YAxisList.Count; i++)
                        if (y_axis == myPane.YAxisList[i])
                            return i;
                }
                catch
                {
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return -1;
        }

        /// <summary>
        /// Same lookup as GetYAxisIndex, but against the right-hand Y2AxisList.
        /// </summary>
        private int GetY2AxisIndex(DeviceChannelType type)
        {
            string axis_name = GetAxisName(type);
            _zgc_mutex.WaitOne();
            try
            {
                try
                {
                    GraphPane myPane = ZedGraph.GraphPane;
                    Y2Axis y_axis = myPane.Y2AxisList[axis_name];
                    for (int i = 0; i < myPane.Y2AxisList.Count; i++)
                        if (y_axis == myPane.Y2AxisList[i])
                            return i;
                }
                catch
                {
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return -1;
        }

        /// <summary>
        /// Checks the left axes before the right ones and returns null when neither has an axis for
        /// the type.
        /// </summary>
        public Axis GetAxis(DeviceChannelType type)
        {

            _zgc_mutex.WaitOne();
            try
            {
                GraphPane myPane = ZedGraph.GraphPane;
                int index;

                index = GetYAxisIndex(type);
                if (index >= 0)
                    return myPane.YAxisList[index];

                index = GetY2AxisIndex(type);
                if (index >= 0)
                    return myPane.Y2AxisList[index];

                return null;
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
        }

        private delegate void AddCurveDelegate(Curve curve);

        // Adds a curve to the Curves list, which automatically adds a set of Yaxis or a set of Y2axis
        public void AddCurve(Curve curve)
        {
            // If a parent container exists, it may be in different thread, so use Invoke
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired)
            {
                AddCurveDelegate d = new AddCurveDelegate(AddCurve);
                this.ZedGraph.Parent.Invoke(d, new object[] { curve });
                return;
            }

            Modified = true;

            // The first curve that has a start sets Start. Redraw later replaces it with the
            // earliest start of all curves.
            if (!StartSet && curve.StartSet)
                Start = curve.Start;

            // Colours cycle by the count before adding through tables of eight entries each. The
            // ninth curve (count 8) gets index 8 % 8 = 0, so it is red while active and pink where
            // data is missing.
            curve.ActiveColor = _active_colors[_curves.Count % _active_colors.Count()];
            curve.MissingColor = _missing_colors[_curves.Count % _missing_colors.Count()];

            DeviceChannelType type = curve.SensorInfo.Channels[curve.Channel].ChannelType;
            GraphPane myPane = this.ZedGraph.GraphPane;

            // Reuses an existing axis for the type, checking left axes first, then right. A new
            // axis is made only when neither has one.
            curve.YAxisIndex = GetYAxisIndex(type);
            if (curve.YAxisIndex >= 0)
                curve.IsY2Axis = false;
            else
            {
                curve.YAxisIndex = GetY2AxisIndex(type);
                if (curve.YAxisIndex >= 0)
                    curve.IsY2Axis = true;
                else
                {
                    string axis_name = GetAxisName(type);
                    _zgc_mutex.WaitOne();
                    try
                    {
                        Axis axis;
                        int ai;
                        // Temperature and pressure each get their own left axis, coloured red and
                        // dark magenta. Every other type goes on a blue right axis that carries
                        // the major grid.
                        if (curve.SensorInfo.Channels[curve.Channel].ChannelType == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE)
                        {
                            ai = myPane.YAxisList.Add(axis_name);
                            axis = myPane.YAxisList[ai];
                            axis.Scale.FontSpec.FontColor = Color.Red;
                            axis.Title.FontSpec.FontColor = Color.Red;
                            curve.IsY2Axis = false;
                            // Temperature ticks are converted for display when the user's unit is
                            // Fahrenheit.
                            axis.ScaleFormatEvent += new Axis.ScaleFormatHandler(myTemperatureScaleFormatHandler);
                        }
                        else if (curve.SensorInfo.Channels[curve.Channel].ChannelType == DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE)
                        {
                            ai = myPane.YAxisList.Add(axis_name);
                            axis = myPane.YAxisList[ai];
                            axis.Scale.FontSpec.FontColor = Color.DarkMagenta;
                            axis.Title.FontSpec.FontColor = Color.DarkMagenta;
                            curve.IsY2Axis = false;
                        }
                        else
                        {
                            ai = myPane.Y2AxisList.Add(axis_name);
                            axis = myPane.Y2AxisList[ai];
                            axis.Scale.FontSpec.FontColor = Color.Blue;
                            axis.Title.FontSpec.FontColor = Color.Blue;
                            axis.MajorGrid.IsVisible = true;
                            curve.IsY2Axis = true;
                        }
                        axis.IsVisible = true;
                        axis.MajorTic.IsOpposite = false;
                        axis.MinorTic.IsOpposite = false;
                        axis.MajorGrid.IsZeroLine = false;
                        axis.Scale.Align = AlignP.Inside;
                        // Index of the new axis in whichever list it joined, matching IsY2Axis as
                        // set above.
                        curve.YAxisIndex = ai;
                    }
                    finally
                    {
                        _zgc_mutex.ReleaseMutex();
                    }
                }
            }

            _zgc_mutex.WaitOne();
            try
            {
                // Added to the list before AddToChart and Redraw, so Redraw's start scan already
                // includes this curve.
                Curves.Add(curve);
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }

            curve.AddToChart(this);
            Redraw(true);

            if (CurveAdded != null)
                CurveAdded(this);
        }

        private delegate CurveItem AddVerticalLineDelegate(string name, double x, Color color);

        /// <summary>
        /// Adds a two-point error bar from y 0 to 1 at x on the hidden first Y axis, so it spans
        /// the plot height. The returned item can be passed to RemoveCurveSegment.
        /// </summary>
        public CurveItem AddVerticalLine(string name, double x, Color color)
        {
            // If a parent container exists, it may be in different thread, so use Invoke
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired)
            {
                AddVerticalLineDelegate d = new AddVerticalLineDelegate(AddVerticalLine);
                return (CurveItem)this.ZedGraph.Parent.Invoke(d, new object[] { name, x, color });
            }

            // Not sure how ZedGraph works under the hood and there may be some caching of values. The result is if two vertical lines with the 
            // same x value are added, the second one actually gets the same name as the first, and then attempts to replace the first with the 
            // second.
            // This is an effort to offset the vertical lines slightly (a quarter of a second) if the x value is already used by a line that currently
            // exists

            _zgc_mutex.WaitOne();
            CurveItem ci = null;
            try
            {
                CurveList curvelist = this.ZedGraph.GraphPane.CurveList;
                for (int i = 0; i < curvelist.Count; i++)
                {
                    // Only ErrorBarItems are compared, because that is how vertical lines are
                    // drawn here.
                    if (curvelist[i] is ErrorBarItem)
                        if (curvelist[i].Points[0].X == x)
                        {
                            // 2500*1000 ticks is 2,500,000 ticks, or a quarter second. Setting i
                            // to -1 restarts the scan, so the shifted x is checked against every
                            // line again. Three lines added at the same x end up 0, 0.25 and 0.5
                            // seconds apart.
                            x += 2500*1000;
                            i = -1;
                        }
                }
        
                PointPairList pointlist = new PointPairList(new double[] { x, x }, new double[] { 0, 1 });
                ci = this.ZedGraph.GraphPane.AddErrorBar(name, pointlist, color);

                ci.IsY2Axis = false;
                ci.YAxisIndex = 0;

                Modified = true;
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return ci;
        }

        private delegate LineItem AddCurveSegmentDelegate(string name, PointPairList points, Color color, SymbolType symbol_type, bool IsY2Axis, int YAxisIndex);

        /// <summary>
        /// Adds one drawn series on the given left or right axis index and returns it, so it can
        /// later be passed to RemoveCurveSegment.
        /// </summary>
        public LineItem AddCurveSegment(
            string name,
            PointPairList points,
            Color color,
            SymbolType symbol_type,
            bool IsY2Axis,
            int YAxisIndex)
        {
            // If a parent container exists, it may be in different thread, so use Invoke
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired)
            {
                AddCurveSegmentDelegate d = new AddCurveSegmentDelegate(AddCurveSegment);
                return (LineItem)this.ZedGraph.Parent.Invoke(d, new object[] { name, points, color, symbol_type, IsY2Axis, YAxisIndex });
            }

            LineItem li = null;
            _zgc_mutex.WaitOne();
            try
            {
                li = this.ZedGraph.GraphPane.AddCurve(name, points, color, symbol_type);
                li.IsY2Axis = IsY2Axis;
                li.YAxisIndex = YAxisIndex;
                Modified = true;
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return li;
        }

        private delegate void RemoveCurveSegmentDelegate(CurveItem curve);

        // removes a curve segment from the CurveList, does not remove associated axis
        public void RemoveCurveSegment(CurveItem curve)
        {
            // If a parent container exists, it may be in different thread, so use Invoke
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired)
            {
                RemoveCurveSegmentDelegate d = new RemoveCurveSegmentDelegate(RemoveCurveSegment);
                this.ZedGraph.Parent.Invoke(d, new object[] { curve });
                return;
            }
            _zgc_mutex.WaitOne();
            try
            {
                CurveList curve_list = this.ZedGraph.GraphPane.CurveList;
                // Also locks the CurveList object itself, which keeps out any other code that
                // locks the same list while it is being edited.
                lock (curve_list)
                {
                    for (int i = 0; i < curve_list.Count; i++)
                    {
                        CurveItem ci = curve_list[i];
                        if (ci == curve)
                        {
                            curve_list.RemoveAt(i);
                            break;
                        }
                    }
                }
                Modified = true;
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
        }

        // List of curves (not all of which are drawn)
        public List<Curve> Curves
        {
            get { return _curves; }
            private set
            {
                _curves = value;
            }
        }

        public int CurveCount
        {
            get
            {
                return Curves.Count;
            }
        }

        private delegate void RemoveCurveDelegate(Curve curve);

        /// <summary>
        /// Removes the curve from the list and, if no other curve shares its axis, removes that
        /// axis too. It then takes the curve off the pane, recolours the rest, raises CurveRemoved
        /// and redraws with a rescale.
        /// </summary>
        public void RemoveCurve(Curve curve)
        {
            // If a parent container exists, it may be in different thread, so use Invoke
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired)
            {
                RemoveCurveDelegate d = new RemoveCurveDelegate(RemoveCurve);
                this.ZedGraph.Parent.Invoke(d, new object[] { curve });
                return;
            }

            // Remove the Yaxis/Y2axis if this is the only curve for it
            _zgc_mutex.WaitOne();
            try
            {
                GraphPane myPane = this.ZedGraph.GraphPane;
                bool found_y = false;
                bool found_curve = false;
                // found_y records whether any other curve shares this curve's axis, meaning the
                // same side and the same index.
                for (int i = 0; i < Curves.Count; i++)
                {
                    if (Curves[i] == curve)
                        found_curve = true;
                    else if (Curves[i].IsY2Axis == curve.IsY2Axis &&
                             Curves[i].YAxisIndex == curve.YAxisIndex)
                        found_y = true;
                }
                if (found_curve)
                {
                    if (!found_y)
                    {
                        // Later axes move down one slot, so the indices still match the shortened
                        // list. For curves on left axes 1, 2, 2 and 3, removing the only curve on
                        // 1 turns the others into 1, 1 and 2 before RemoveAt(1).
                        for (int i = 0; i < Curves.Count; i++)
                        {
                            if (Curves[i] == curve)
                                continue;

                            if (Curves[i].IsY2Axis == curve.IsY2Axis &&
                                Curves[i].YAxisIndex > curve.YAxisIndex)
                                Curves[i].YAxisIndex--;
                        }
                        if (curve.IsY2Axis)
                            myPane.Y2AxisList.RemoveAt(curve.YAxisIndex);
                        else
                            myPane.YAxisList.RemoveAt(curve.YAxisIndex);
                    }
                    // When the curve is not in the list, the list and axes are left alone, but the
                    // later steps still run.
                    Curves.Remove(curve);
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }

            // Called outside the mutex. The curve's own segment removal goes through
            // RemoveCurveSegment, which takes it again.
            curve.RemoveFromChart();

            _zgc_mutex.WaitOne();
            try
            {
                // Recolouring by the new position keeps colours in table order with no gaps.
                // Removing the second of three curves turns the third one from green to blue.
                for (int i = 0; i < Curves.Count; i++)
                {
                    Curve c = Curves[i];
                    c.ActiveColor = _active_colors[i % _active_colors.Count()];
                    c.MissingColor = _missing_colors[i % _missing_colors.Count()];
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }

            if (CurveRemoved != null)
                CurveRemoved(this);

            Redraw(true);
            Modified = true;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside Curves, before anything is
        /// removed.
        /// </summary>
        public Curve RemoveCurve(int index)
        {
            Curve curve = Curves[index];
            RemoveCurve(curve);
            return curve;
        }

        /// <summary>
        /// Reports the parent's thread affinity when there is a parent, since that is the control
        /// the Invoke helpers below use.
        /// </summary>
        public bool InvokeRequired
        {
            get
            {
                if (this.ZedGraph is null)
                    return false;
                else if (this.ZedGraph.Parent is null)
                    return this.ZedGraph.InvokeRequired;
                else
                    return this.ZedGraph.Parent.InvokeRequired;
            }
        }

        /// <summary>
        /// Runs the delegate on the parent's thread if there is a parent, otherwise on the
        /// control's own thread, and blocks until it returns.
        /// </summary>
        public object Invoke(Delegate method, params object[] args)
        {
            if (this.ZedGraph.Parent is null)
                return this.ZedGraph.Invoke(method, args);
            else
                return this.ZedGraph.Parent.Invoke(method, args);
        }

        public object Invoke(Delegate method)
        {
            if (this.ZedGraph.Parent is null)
                return this.ZedGraph.Invoke(method);
            else
                return this.ZedGraph.Parent.Invoke(method);
        }

        /// <summary>
        /// Same target choice as Invoke, but queues the delegate without waiting and returns the
        /// IAsyncResult.
        /// </summary>
        public object BeginInvoke(Delegate method, params object[] args)
        {
            if (this.ZedGraph.Parent is null)
                return this.ZedGraph.BeginInvoke(method, args);
            else
                return this.ZedGraph.Parent.BeginInvoke(method, args);
        }

        public object BeginInvoke(Delegate method)
        {
            if (this.ZedGraph.Parent is null)
                return this.ZedGraph.BeginInvoke(method);
            else
                return this.ZedGraph.Parent.BeginInvoke(method);
        }

        private ZedGraph.ZedGraphControl ZedGraph
        {
            get { return _zgc; }
        }

        /// <summary>
        /// Both tables have eight entries, and the same index picks a curve's colour from each of
        /// them.
        /// </summary>
        private static Color[] _active_colors = new Color[]
        {
                            Color.Red,
                            Color.Blue,
                            Color.Green,
                            Color.DarkViolet,
                            Color.Magenta,
                            Color.Cyan,
                            Color.Brown,
                            Color.Purple,
                        };

        private static Color[] _missing_colors = new Color[]
        {
            Color.Pink,
            Color.LightBlue,
            Color.LightGreen,
            Color.Violet,
            Color.LightPink,
            Color.LightCyan,
            Color.Orange,
            Color.MediumPurple,
        };

        /// <summary>
        /// Marks the chart modified only when the value actually changes, then rebuilds the axis
        /// title.
        /// </summary>
        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                if (Username != value)
                    Modified = true;

                _username = value;
                SetGraphTitle();
                Redraw(false);
            }
        }

        /// <summary>
        /// Also changes whenever Write runs, so a saved chart's axis title shows the latest save
        /// time.
        /// </summary>
        public DateTime TimeSaved
        {
            get
            {
                return _time_saved;
            }
            set
            {
                if (_time_saved != value)
                    Modified = true;

                _time_saved = value;
                SetGraphTitle();
                Redraw(false);
            }
        }

        public int FileVersion
        {
            get
            {
                return _file_version;
            }
            set
            {
                if (_file_version != value)
                    Modified = true;

                _file_version = value;
            }
        }

        /// <summary>
        /// A non-null name switches the axis title to show the save time and enables the filename
        /// and signature lines in Print. Setting it does not mark the chart modified.
        /// </summary>
        public string Filename
        {
            get
            {
                return _filename;
            }
            set
            {
                _filename = value;
                SetGraphTitle();
                Redraw(false);
            }
        }

        public bool IsFileEncrypted
        {
            get
            {
                return _is_file_encrypted;
            }
            set
            {
                _is_file_encrypted = value;
            }
        }

        public bool IsFileSigned
        {
            get
            {
                return _is_file_signed;
            }
            set
            {
                _is_file_signed = value;
            }
        }

        public bool IsSignatureValid
        {
            get
            {
                return _is_signature_valid;
            }
            set
            {
                _is_signature_valid = value;
            }
        }

        // general approach for determining time of other curves is to subtract the difference between the two starts
        // in order to do this, we need the start of the oldest curve
        // the oldest curve could be the later of two curves loaded in that are both time offset (if we determined time offsets as each was loaded)
        public DateTime Start
        {
            get
            {
                return _start;
            }
            // Any assignment also sets StartSet, including Redraw's default to the current time.
            private set
            {
                _start = value;
                _start_set = true;
            }
        }

        public bool StartSet
        {
            get
            {
                return _start_set;
            }
            private set
            {
                _start_set = value;
            }
        }


        private delegate void SetSizeDelegate(int x, int y, int width, int height);

        /// <summary>
        /// Checks the control's own InvokeRequired rather than its parent's, unlike the other
        /// marshalled methods.
        /// </summary>
        public void SetSize(int x, int y, int width, int height)
        {
            if (this.ZedGraph.InvokeRequired)
            {
                SetSizeDelegate d = new SetSizeDelegate(SetSize);
                this.ZedGraph.Invoke(d, new object[] { x, y, width, height });
            }
            else
            {
                ZedGraph.Location = new System.Drawing.Point(x, y);
                ZedGraph.Size = new System.Drawing.Size(width, height);
                this.ZedGraph.AxisChange();
                this.ZedGraph.Invalidate();
            }
        }

        public bool IsMaxLocked(DeviceChannelType type)
        {
            if (_max_locked.ContainsKey(type))
                return true;
            return false;
        }

        /// <summary>
        /// Stores the value and applies it at once. Later SetMax calls and every repaint use the
        /// stored value instead of the one requested.
        /// </summary>
        public void LockMax(DeviceChannelType type, double value)
        {
            if (_max_locked.ContainsKey(type))
                _max_locked[type] = value;
            else
                _max_locked.Add(type, value);
            SetMax(type, value);
        }

        /// <summary>
        /// Only forgets the lock. The axis keeps its last maximum with auto-scaling off until
        /// SetMax or SetMaxAuto is called.
        /// </summary>
        public void UnlockMax(DeviceChannelType type)
        {
            if (_max_locked.ContainsKey(type))
                _max_locked.Remove(type);
        }

        public bool IsMinLocked(DeviceChannelType type)
        {
            if (_min_locked.ContainsKey(type))
                return true;
            return false;
        }

        public void LockMin(DeviceChannelType type, double value)
        {
            if (_min_locked.ContainsKey(type))
                _min_locked[type] = value;
            else
                _min_locked.Add(type, value);
            SetMin(type, value);
        }

        public void UnlockMin(DeviceChannelType type)
        {
            if (_min_locked.ContainsKey(type))
                _min_locked.Remove(type);
        }

        /// <summary>
        /// Returns 1 when neither axis list has an axis for the type, and likewise for GetMin.
        /// </summary>
        public double GetMax(DeviceChannelType type)
        {
            string axis_name = GetAxisName(type);

            double ret = 1;
            _zgc_mutex.WaitOne();
            try
            {
                try
                {
                    ZedGraph.YAxis yaxis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    ret = yaxis.Scale.Max;
                }
                catch
                {
                    try
                    {
                        ZedGraph.Y2Axis y2axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        ret = y2axis.Scale.Max;
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return ret;
        }

        public double GetMin(DeviceChannelType type)
        {
            string axis_name = GetAxisName(type);
            _zgc_mutex.WaitOne();
            double ret = 1;
            try
            {
                try
                {
                    YAxis yaxis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    ret = yaxis.Scale.Min;
                }
                catch
                {
                    try
                    {
                        Y2Axis y2axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        ret = y2axis.Scale.Min;
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }

            return ret;
        }

        /// <summary>
        /// Returns false when neither axis list has an axis for the type.
        /// </summary>
        public bool GetMinAuto(DeviceChannelType type)
        {
            string axis_name = GetAxisName(type);
            _zgc_mutex.WaitOne();
            bool ret = false;
            try
            {
                try
                {
                    ZedGraph.YAxis yaxis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    ret = yaxis.Scale.MinAuto;
                }
                catch
                {
                    try
                    {
                        ZedGraph.Y2Axis y2axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        ret = y2axis.Scale.MinAuto;
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }

            return ret;
        }

        public bool GetMaxAuto(DeviceChannelType type)
        {
            string axis_name = GetAxisName(type);

            bool ret = false;
            _zgc_mutex.WaitOne();
            try
            {
                try
                {
                    ZedGraph.YAxis yaxis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    ret = yaxis.Scale.MaxAuto;
                }
                catch
                {
                    try
                    {
                        ZedGraph.Y2Axis y2axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        ret = y2axis.Scale.MaxAuto;
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return ret;
        }

        /// <summary>
        /// A locked type ignores the max argument and uses its stored value. A type with no axis
        /// changes nothing, because both failed lookups are swallowed.
        /// </summary>
        private void SetMaxNoInvalidate(DeviceChannelType type, double max)
        {
            if (IsMaxLocked(type))
                max = _max_locked[type];

            string axis_name = GetAxisName(type);
            _zgc_mutex.WaitOne();
            try
            {
                Axis axis;
                try
                {
                    axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    axis.Scale.Max = max;
                }
                catch
                {
                    try
                    {
                        axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        axis.Scale.Max = max;
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            // Turning auto-scaling off keeps AxisChange from recomputing the maximum just set.
            SetMaxAutoNoInvalidate(type, false);
        }

        public void SetMax(DeviceChannelType type, double max)
        {
            SetMaxNoInvalidate(type, max);
            this.ZedGraph.Invalidate();
        }

        /// <summary>
        /// Mirror of SetMaxNoInvalidate for the lower limit, with the same lock rule and the same
        /// silent skip when there is no axis.
        /// </summary>
        private void SetMinNoInvalidate(DeviceChannelType type, double min)
        {
            if (IsMinLocked(type))
                min = _min_locked[type];

            string axis_name = GetAxisName(type);
            _zgc_mutex.WaitOne();
            try
            {
                Axis axis;
                try
                {
                    axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    axis.Scale.Min = min;
                }
                catch
                {
                    try
                    {
                        axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        axis.Scale.Min = min;
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            SetMinAutoNoInvalidate(type, false);
        }

        public void SetMin(DeviceChannelType type, double min)
        {
            SetMinNoInvalidate(type, min);
            this.ZedGraph.Invalidate();
        }

        /// <summary>
        /// A locked minimum forces auto off whatever was requested. AxisChange runs under the mutex
        /// so the new mode takes effect before the caller repaints.
        /// </summary>
        private void SetMinAutoNoInvalidate(DeviceChannelType type, bool auto)
        {
            if (IsMinLocked(type))
                auto = false;

            string axis_name = GetAxisName(type);
            _zgc_mutex.WaitOne();
            try
            {
                Axis axis;
                try
                {
                    axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    axis.Scale.MinAuto = auto;
                }
                catch
                {
                    try
                    {
                        axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        axis.Scale.MinAuto = auto;
                    }
                    catch
                    {
                    }
                }
                this.ZedGraph.AxisChange();
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
        }

        public void SetMinAuto(DeviceChannelType type, bool auto)
        {
            SetMinAutoNoInvalidate(type, auto);
            this.ZedGraph.Invalidate();
        }

        /// <summary>
        /// Same as SetMinAutoNoInvalidate, for the maximum.
        /// </summary>
        private void SetMaxAutoNoInvalidate(DeviceChannelType type, bool auto)
        {
            if (IsMaxLocked(type))
                auto = false;

            string axis_name = GetAxisName(type);
            _zgc_mutex.WaitOne();
            try
            {
                Axis axis;
                try
                {
                    axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    axis.Scale.MaxAuto = auto;
                }
                catch
                {
                    try
                    {
                        axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        axis.Scale.MaxAuto = auto;
                    }
                    catch
                    {
                    }
                }
                this.ZedGraph.AxisChange();
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
        }

        public void SetMaxAuto(DeviceChannelType type, bool auto)
        {
            SetMaxAutoNoInvalidate(type, auto);
            this.ZedGraph.Invalidate();
        }

        /// <summary>
        /// Reads val as DateTime ticks and gives month/day/year on one line and the culture's long
        /// time on the next. Ticks 0 give "1/1/1". A value outside DateTime's range makes the
        /// constructor throw, and the label becomes "?".
        /// </summary>
        private string myXScaleFormatHandler(GraphPane pane, Axis axis, double val, int index)
        {
            DateTime date_time;
            try
            {
                date_time = new DateTime((long)val);
                return date_time.Month.ToString() + "/" + date_time.Day.ToString() + "/" + date_time.Year.ToString()
                       + "\n" + date_time.ToLongTimeString();
            }
            catch (System.Exception) { return "?"; }
        }

        /// <summary>
        /// Axis values are Celsius. Only the label text is converted, so 0 becomes 32 when the
        /// setting is Fahrenheit.
        /// </summary>
        private string myTemperatureScaleFormatHandler(GraphPane pane, Axis axis, double val, int index)
        {
            if (Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                return Temperature.CelsiusToFahrenheit(val).ToString();
            return val.ToString();
        }

        /// <summary>
        /// Finds the Curve that owns the hovered segment and asks it for the point's label in the
        /// current temperature unit. Items that no Curve owns, such as vertical lines, get an empty
        /// string.
        /// </summary>
        private string MyPointValueHandler(ZedGraphControl control, GraphPane pane, CurveItem curve, int iPt)
        {
            PointPair pt = curve[iPt];
            DateTime date_time = new DateTime((long)pt.X);

            string description = "";
            _zgc_mutex.WaitOne();
            try
            {
                for (int i = 0; i < Curves.Count; i++)
                {
                    CurveItemReference curve_item_ref;

                    if ((curve_item_ref = Curves[i].CurveItemSegment(curve)) != null)
                    {
                        description = Curves[i].GetPointLabel(curve_item_ref, iPt, Temperature.Instance.Setting);
                        break;
                    }
                }
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return description;
        }

        private void MyZoomEvent(ZedGraphControl control, ZoomState oldState, ZoomState newState)
        {
        }

        public List<Curve> GetCurves()
        {
            return this.Curves;
        }

        public List<string> GetCurveNames()
        {
            List<string> curveNames = new List<string>();
            _zgc_mutex.WaitOne();
            try
            {
                for (int i = 0; i < Curves.Count; i++)
                    curveNames.Add(Curves[i].Name);
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return curveNames;
        }

        /// <summary>
        /// Leaves out curves whose Building flag is set.
        /// </summary>
        public List<string> GetCompleteCurveNames()
        {
            List<string> curveNames = new List<string>();
            _zgc_mutex.WaitOne();
            try
            {
                for (int i = 0; i < Curves.Count; i++)
                    if (!Curves[i].Building)
                        curveNames.Add(Curves[i].Name);
            }
            finally
            {
                _zgc_mutex.ReleaseMutex();
            }
            return curveNames;
        }

        /// <summary>
        /// Adding the control to a collection sets its Parent, which the marshalled methods then
        /// use for Invoke.
        /// </summary>
        public void AddToControlCollection(Control.ControlCollection controls)
        {
            controls.Add(this.ZedGraph);
        }

        public void RemoveFromControlCollection(Control.ControlCollection controls)
        {
            controls.Remove(this.ZedGraph);
        }

        /// <summary>
        /// Adds optional text lines to the top left of the page, prints, then removes them so the
        /// on-screen chart is unchanged. Each line sits 10/400 = 0.025 of the pane height below the
        /// previous one: the filename at 0, the signature at 0.025 and the timestamp at 0.05 when
        /// all three are shown.
        /// </summary>
        public void Print()
        {

            double next_offset = 0.0;
            float text_size = 8;
            double next_offset_step = (10 / 400.0);
            TextObj filename = null;
            if (Filename != null && BranoRa.Properties.Settings.Default.ChartPrintDrawFilename)
            {
                string text = Filename;
                if (Modified)
                    text += ", with unsaved changes";
                filename = new TextObj(text, 0.0, next_offset, CoordType.PaneFraction, AlignH.Left, AlignV.Top);
                next_offset += next_offset_step;
                filename.FontSpec.Size = text_size;
                this.ZedGraph.MasterPane.GraphObjList.Add(filename);
            }

            TextObj signature = null;
            // The signature line appears only for a signed file with no unsaved changes. The name
            // printed comes from the current UserInfo, not from the file.
            if (Filename != null && !Modified && IsFileSigned && BranoRa.Properties.Settings.Default.ChartPrintDrawSignature)
            {
                string text;
                if (IsSignatureValid)
                {
                    string username;
                    string userkey;
                    UserInfo.Instance.GetUserInfo(out username, out userkey);

                    text = "Signature from user '" + username + "' verified";
                }
                else
                    text = "Signature not verified";
                signature = new TextObj(text, 0.0, next_offset, CoordType.PaneFraction, AlignH.Left, AlignV.Top);
                next_offset += next_offset_step;
                signature.FontSpec.Size = text_size;
                this.ZedGraph.MasterPane.GraphObjList.Add(signature);
            }

            TextObj timestamp = null;
            if (BranoRa.Properties.Settings.Default.ChartPrintDrawTimestamp)
            {
                timestamp = new TextObj("Printed on " + DateTime.Now.ToString(), 0.0, next_offset, CoordType.PaneFraction, AlignH.Left, AlignV.Top);
                next_offset += next_offset_step;
                timestamp.FontSpec.Size = text_size;
                this.ZedGraph.MasterPane.GraphObjList.Add(timestamp);
            }


            // Repaints before printing so the added text objects are part of what is printed.
            this.ZedGraph.Invalidate();
            this.ZedGraph.DoPrint();

            // Cleanup leftover graph objects
            if (timestamp != null)
                this.ZedGraph.MasterPane.GraphObjList.Remove(timestamp);
            if (signature != null)
                this.ZedGraph.MasterPane.GraphObjList.Remove(signature);
            if (filename != null)
                this.ZedGraph.MasterPane.GraphObjList.Remove(filename);
            this.ZedGraph.Invalidate();
        }
    }
}
