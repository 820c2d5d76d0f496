/*
 * Holds one stretch of chart samples in two lists: Points, the list handed to the chart, and
 * NewPoints, a staging list guarded by NewPointsMutex so other threads can append through
 * AddNewPoint. PushNewPoints moves staged samples into Points, first hopping onto the chart's
 * thread through Invoke when the chart reports InvokeRequired; RemoveFirst trims the oldest
 * samples across both lists the same way. A segment is saved as XML elements IsMissing, Count and
 * Points, the last holding base64 BinaryFormatter records, and the XML constructor rebuilds it
 * through the same staging path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZedGraph;
using System.Xml;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace BranoRa
{
    public class CurveSegment
    {
        /// <summary>
        /// Committed samples; only PushNewPoints, RemoveFirst and construction change its contents,
        /// and Write saves only this list.
        /// </summary>
        private PointPairList _points;
        /// <summary>
        /// Samples waiting to be committed; every access to it inside this class takes
        /// _new_points_mutex first.
        /// </summary>
        private PointPairList _new_points;
        private Mutex _new_points_mutex;

        /// <summary>
        /// Set only by the constructors and saved by Write.
        /// </summary>
        private bool _is_missing;

        /// <summary>
        /// The drawn curve returned by the chart; null until AddToGraph and again after
        /// RemoveFromChart.
        /// </summary>
        private LineItem _line;

        public CurveSegment(bool is_missing)
        {
            Points = new PointPairList();
            NewPoints = new PointPairList();
            NewPointsMutex = new Mutex();
            MissingSamples = is_missing;
            Line = null;
        }

        /// <summary>
        /// The reader must sit inside the segment's element; parsing stops at the first end tag the
        /// outer loop meets, which for Write's output is the segment's closing tag because each
        /// known child's own end tag is stepped over. Count must come before Points, since the
        /// points loop reads num_pts records.
        /// </summary>
        public CurveSegment(XmlReader reader, int version)
        {
            Points = new PointPairList();
            NewPoints = new PointPairList();
            NewPointsMutex = new Mutex();
            MissingSamples = false;
            Line = null;

            // Stays 0 unless a Count element is read first, in which case no point records are
            // read.
            int num_pts = 0;

            try
            {
                bool break_out = false;
                while (!break_out && reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "IsMissing")
                            {
                                bool break_out2 = false;
                                while (!break_out2 && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            // ReadContentAsBoolean leaves the reader on the
                                            // child's end tag, which the next outer Read steps
                                            // past.
                                            MissingSamples = reader.ReadContentAsBoolean();
                                            break_out2 = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            break_out2 = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "Count")
                            {
                                bool break_out2 = false;
                                while (!break_out2 && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            num_pts = reader.ReadContentAsInt();
                                            break_out2 = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            break_out2 = true;
                                            break;
                                    }
                                }
                            }
                            else if (reader.Name == "Points")
                            {
                                bool break_out2 = false;
                                while (!break_out2 && reader.Read())
                                {
                                    switch (reader.NodeType)
                                    {
                                        case XmlNodeType.Text:
                                            {
                                                // Held while records are appended to NewPoints; the
                                                // catch releases it before rethrowing so a bad
                                                // record does not leave it owned.
                                                NewPointsMutex.WaitOne();
                                                try
                                                {
                                                    string str = reader.ReadContentAsString();

                                                    // The text has the form length:base64 as produced by
                                                    // Write; with no points it is just "0:".
                                                    int ind_of_col = str.IndexOf(':');

                                                    int buffer_length = Convert.ToInt32(str.Substring(0, ind_of_col));
                                                    byte[] buffer = Convert.FromBase64String(str.Substring(ind_of_col + 1));
                            
                                                    // The stream is limited to the byte count from the
                                                    // prefix, so a longer decoded buffer has its tail
                                                    // ignored and a shorter one makes this constructor
                                                    // call throw.
                                                    MemoryStream stream = new MemoryStream(buffer, 0, buffer_length);
                                                    BinaryFormatter bf = new BinaryFormatter();
                                                    // Routes every type lookup through PointPairBinder,
                                                    // so only PointPair records are accepted.
                                                    bf.Binder = new PointPairBinder();

                                                    // Exactly num_pts records are read; too few bytes
                                                    // end in a deserialization error, surplus bytes are
                                                    // ignored.
                                                    for (int i = 0; i < num_pts; i++)
                                                    {
                                                        PointPair pt = (PointPair)bf.Deserialize(stream);
                                                        NewPoints.Add(pt);
                                                    }
                                                    stream.Close();
                                                }
                                                catch(Exception ex)
                                                {
                                                    NewPointsMutex.ReleaseMutex();
                                                    throw new Exception("Curve segment parse failed." + Environment.NewLine + ex.Message);
                                                }
                                                NewPointsMutex.ReleaseMutex();
                                                // With a null chart this commits the staged points
                                                // at once on the current thread.
                                                PushNewPoints(null);
                                                break_out2 = true;
                                            }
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
            }
            catch(Exception ex)
            {
                // A points failure carries both prefixes: "Unable to parse CurveSegment", a
                // newline, "Curve segment parse failed.", a newline, then the original message.
                throw new Exception("Unable to parse CurveSegment\n" + ex.Message);
            }
        }

        // Only point pairs may be read back from a saved segment.
        private sealed class PointPairBinder : SerializationBinder
        {
            /// <summary>
            /// Matches on the full type name alone and ignores assemblyName; any other name throws
            /// SerializationException, which the points parse then wraps.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(PointPair).FullName)
                    return typeof(PointPair);
                throw new SerializationException("Unexpected type " + typeName);
            }
        }

        /// <summary>
        /// Writes only committed Points, so staged NewPoints are not saved; Count precedes Points
        /// because the reader needs the count first.
        /// </summary>
        public void Write(XmlWriter writer, int version)
        {
            // Read once so the Count element and the number of serialized records use the same
            // value.
            int num_pts = this.PointCount;

            writer.WriteStartElement("IsMissing");
            writer.WriteValue(MissingSamples);
            writer.WriteEndElement();

            writer.WriteStartElement("Count");
            writer.WriteValue(num_pts);
            writer.WriteEndElement();
            
            writer.WriteStartElement("Points");
            MemoryStream stream = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();

            for (int i=0; i<num_pts; i++)
                bf.Serialize(stream, Points[i]);

            byte[] buffer = stream.ToArray();
            // Base64FormattingOptions.None keeps the whole payload on one line.
            writer.WriteString(buffer.Length.ToString() + ":" + Convert.ToBase64String(buffer, 0, buffer.Length, Base64FormattingOptions.None));
            writer.WriteEndElement();
            stream.Close();
        }

        public PointPairList Points
        {
            get { return _points; }
            private set { _points = value; }
        }

        public int PointCount
        {
            get { return Points.Count(); }
        }

        public int NewPointCount
        {
            // Takes the mutex just long enough to read the staged count.
            get
            {
                NewPointsMutex.WaitOne();
                int res = NewPoints.Count();
                NewPointsMutex.ReleaseMutex();
                return res;
            }
        }

        public int AllPointCount
        {
            get { return PointCount + NewPointCount; }
        }

        public PointPairList NewPoints
        {
            get { return _new_points; }
            private set { _new_points = value; }
        }

        public Mutex NewPointsMutex
        {
            get { return _new_points_mutex; }
            private set { _new_points_mutex = value; }
        }

        public bool MissingSamples
        {
            get { return _is_missing; }
            private set { _is_missing = value; }
        }

        public LineItem Line
        {
            get { return _line; }
            private set { _line = value; }
        }

        public void AddNewPoint(double x, double y)
        {
            NewPointsMutex.WaitOne();
            NewPoints.Add(new PointPair(x, y));
            NewPointsMutex.ReleaseMutex();
        }

        /// <summary>
        /// index must lie between 0 and the current NewPointCount inclusive, as List.Insert
        /// requires.
        /// </summary>
        public void AddNewPoint(double x, double y, int index)
        {
            NewPointsMutex.WaitOne();
            NewPoints.Insert(index, new PointPair(x, y));
            NewPointsMutex.ReleaseMutex();
        }

        /// <summary>
        /// Matches PushNewPoints so the method can be re-entered through chart.Invoke.
        /// </summary>
        private delegate void PushNewPointsDelegate(ChartData chart);

        public void PushNewPoints(ChartData chart)
        {
            // Off the chart's thread, Invoke runs this same method there with the same chart and
            // waits; on that pass InvokeRequired is false and the else branch runs.
            if ((chart != null) && chart.InvokeRequired)
            {
                PushNewPointsDelegate dlg = new PushNewPointsDelegate(PushNewPoints);
                chart.Invoke(dlg, new object[] { chart });
            }
            else
            {
                NewPointsMutex.WaitOne();

                // Appends in staging order, after the committed samples, and empties the staging
                // list under the same lock so no sample is moved twice or lost.
                Points.AddRange(NewPoints);
                NewPoints.Clear();

                NewPointsMutex.ReleaseMutex();
            }
        }

        private delegate void RemoveFirstDelegate(ChartData chart, int length);

        /// <summary>
        /// Drops the oldest length samples, counting committed points first and staged ones after.
        /// </summary>
        public void RemoveFirst(ChartData chart, int length)
        {
            if ((chart != null) && chart.InvokeRequired)
            {
                RemoveFirstDelegate dlg = new RemoveFirstDelegate(RemoveFirst);
                chart.Invoke(dlg, new object[] { chart, length });
            }
            else
            {
                // Example: with 3 committed and 4 staged points, length 5 clears the 3 committed
                // ones and removes the first 2 staged ones; length must not exceed the combined
                // count, since RemoveRange rejects a longer range.
                if (Points.Count < length)
                {
                    length -= Points.Count;
                    Points.Clear();
                    NewPointsMutex.WaitOne();
                    NewPoints.RemoveRange(0, length);
                    NewPointsMutex.ReleaseMutex();
                }
                else
                    Points.RemoveRange(0, length);
            }
        }

        public void AddToGraph(ChartData chart, Color color, String name, bool IsY2Axis, int YAxisIndex)
        {
            NewPointsMutex.WaitOne();
            // The returned LineItem is kept so RemoveFromChart can hand the same item back to the
            // chart.
            Line = chart.AddCurveSegment(name, Points, color, SymbolType.None, IsY2Axis, YAxisIndex);
            NewPointsMutex.ReleaseMutex();
        }

        public void RemoveFromChart(ChartData chart)
        {
            NewPointsMutex.WaitOne();
            chart.RemoveCurveSegment(Line);
            Line = null;
            NewPointsMutex.ReleaseMutex();
        }
    }
}
