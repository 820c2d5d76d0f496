using System;
using System.Collections;
using System.Collections.Generic;

namespace BranoRa
{
    // Enumerators for TVItems assembled from a ChartData.

    /// <summary>
    /// Enumerates through all the tviewunits in a chartdata.
    /// </summary>
    public class ChartDataTVEnumerator : IEnumerable
    {
        ChartData _cd;

        public ChartDataTVEnumerator(ChartData cd)
        {
            _cd = cd;
        }

        public ChartData Chart
        {
            get { return _cd; }
        }

        /// <summary>
        /// Yields one ChartDataSensorEnumerator per distinct DeviceDataID, in the order each ID
        /// first appears among the curves. Nothing runs until the first MoveNext, so the list
        /// reflects the curves at that moment. The search is linear, so the cost grows with the
        /// square of the curve count.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            List<int> tv_list = new List<int>();

            for (int i = 0; i < _cd.CurveCount; i++)
            {
                // look for tv
                bool found = false;
                for (int j = 0; j < tv_list.Count; j++)
                {
                    if (_cd.Curves[i].DeviceDataID==tv_list[j])
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    tv_list.Add(_cd.Curves[i].DeviceDataID);
            }

            for (int i = 0; i < tv_list.Count; i++)
                yield return new ChartDataSensorEnumerator(_cd, tv_list[i]);
        }
    }

    /// <summary>
    /// Enumerates the sensors in a ChartData->BranoRaUnit.
    /// </summary>
    public class ChartDataSensorEnumerator : IEnumerable
    {
        ChartData _cd;
        int _tvid;

        public ChartDataSensorEnumerator(ChartData cd,int tvid)
        {
            _cd = cd;
            _tvid = tvid;
        }

        public int TVID
        {
            get { return _tvid; }
        }

        /// <summary>
        /// Same pattern one level down: the distinct Port values among this device's curves, in
        /// first-appearance order. A device with no curves yields nothing.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            List<int> sensor_list = new List<int>();

            for (int i = 0; i < _cd.CurveCount; i++)
            {
                Curve curve = _cd.Curves[i];

                if (curve.DeviceDataID == _tvid)
                {
                    // look for sensor
                    bool found = false;
                    for (int j = 0; j < sensor_list.Count; j++)
                    {
                        if (curve.Port == sensor_list[j])
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        sensor_list.Add(curve.Port);
                }
            }

            for (int i = 0; i < sensor_list.Count; i++)
                yield return new ChartDataCurveEnumerator(_cd, _tvid, sensor_list[i]);
        }
    }

    /// <summary>
    /// Enumerates the different sets of curves in a ChartData->BranoRaUnit->Sensor.
    /// Each set of curves covers a different time period.
    /// </summary>
    public class ChartDataCurveEnumerator
    {
        ChartData _cd;
        int _tvid;
        int _port;

        public ChartDataCurveEnumerator(ChartData cd, int tvid, int port)
        {
            _cd = cd;
            _tvid = tvid;
            _port = port;
        }

        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// Groups the curves of one device and port into sets that share Start, End, channel count,
        /// StorePeriod, StartTime and LastTime. A set holds at most one curve per channel, so its
        /// curves can be merged sample by sample. This class and the one below declare no
        /// IEnumerable; foreach still works through the public GetEnumerator method.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            List<List<Curve>> curves = new List<List<Curve>>();

            for (int i = 0; i < _cd.CurveCount; i++)
            {
                Curve curve = _cd.Curves[i];

                if (curve.DeviceDataID == _tvid && curve.Port == _port)
                {
                    bool found = false;
                    // Searching from the newest set backwards, only the first set with matching
                    // timing is tried. If that set already has this curve's channel, the curve
                    // opens a new set instead of checking older ones. Example: channels 0, 1, 0
                    // with identical timing give sets {0,1} and {0}.
                    for (int j = curves.Count - 1; j >= 0; j--)
                    {
                        if (curve.Start == curves[j][0].Start && 
                            curve.End == curves[j][0].End &&
                            curve.SensorInfo.Channels.Count == curves[j][0].SensorInfo.Channels.Count &&
                            curve.SensorInfo.StorePeriod == curves[j][0].SensorInfo.StorePeriod &&
                            curve.SensorInfo.StartTime == curves[j][0].SensorInfo.StartTime &&
                            curve.SensorInfo.LastTime == curves[j][0].SensorInfo.LastTime)
                        {
                            found = true;
                            // found is set true on a timing match and back to false on a duplicate
                            // channel.
                            for (int k = 0; k < curves[j].Count; k++)
                            {
                                if (curves[j][k].Channel == curve.Channel)
                                {
                                    found = false;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                break;
                            }
                            curves[j].Add(curve);                            
                            break;
                        }
                    }

                    if (!found)
                    {
                        List<Curve> newlist = new List<Curve>();
                        newlist.Add(curve);
                        curves.Add(newlist);
                    }
                }
            }

            for (int i = 0; i < curves.Count; i++)
            {
                yield return new ChartDataCurveSetEnumerator(_cd, curves[i]);
            }
        }
    }

    /// <summary>
    /// Enumerates the actual individual BranoRaItems in a curveset from a 
    /// ChartData->BranoRaUnit->Sensor->CurveSet.
    /// </summary>
    public class ChartDataCurveSetEnumerator
    {
        ChartData _cd;
        List<Curve> _curves;

        /// <summary>
        /// curves must be non-empty. Start, StorePeriod and GetEnumerator read element 0 and throw
        /// on an empty list, while NumPoints returns 0 for it.
        /// </summary>
        public ChartDataCurveSetEnumerator(ChartData cd, List<Curve> curves)
        {
            _cd = cd;
            _curves = curves;
        }

        public DateTime Start
        {
            get { return _curves[0].Start; }
        }

        public int StorePeriod
        {
            get { return _curves[0].SensorInfo.StorePeriod; }
        }

        public int NumCurves
        {
            get { return _curves.Count; }
        }

        public int NumPoints
        {
            get 
            {
                if (_curves == null || _curves.Count < 1)
                    return 0;
                else
                    return _curves[0].NumPoints;
            }
        }

        /// <summary>
        /// Channel is used as a position in the curve's own SensorInfo.Channels list, so it must be
        /// a valid index there.
        /// </summary>
        public DeviceChannelType CurveType(int curve_index)
        {
            return _curves[curve_index].SensorInfo.Channels[_curves[curve_index].Channel].ChannelType;
        }

        /// <summary>
        /// Merges the set into one item stream. The first curve is the reference: its values become
        /// BranoRaSample entries with one slot per curve, and its other items are copied as they are.
        /// Each later curve is then walked in step with the reference. The whole list is built
        /// before the first item is yielded, so every exception below surfaces on the first
        /// MoveNext.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            List<BranoRaItem> items = new List<BranoRaItem>();

            // First add all the curves in the first curve.
            foreach (BranoRaItem item in _curves[0])
            {
                // Types are compared exactly, so a subclass of a known item type is not recognised
                // and reaches the final throw.
                if (item.GetType() == typeof(BranoRaValue))
                {
                    double[] sample = new double[_curves.Count];
                    // Only the first value in the sample is added here...the rest will come later (below)
                    // as we iterate through the other curves
                    sample[0] = (item as BranoRaValue).Value;
                    items.Add(new BranoRaSample(sample));
                }
                else
                    items.Add(item);
            }

            // Now interleave the points from the rest of the curves into this new slew of samples
            for (int i = 1; i < _curves.Count; i++)
            {
                // ref_index is the position in the merged list that matches the current item of
                // curve i. It restarts at 0 for each curve.
                int ref_index = 0;
                // Go through the samples in the curve, and
                // interleave the values found in the curve into the 'ref' samples.
                foreach (BranoRaItem item in _curves[i])
                {
                    // Alarm markers are skipped when lining up, because each curve carries its own
                    // alarms and alarms from earlier curves have already been inserted.
                    if (item.GetType() == typeof(BranoRaValue))
                    {
                        // Find the first sample
                        while (ref_index < items.Count
                            && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while interleaving samples from channel.  Samples ended early.  Please tell ELVORA about this problem.");
                        // Value i of each curve fills slot i of the matching sample; slot 0 came
                        // from the reference.
                        if (items[ref_index].GetType() != typeof(BranoRaSample))
                            throw new Exception("Error while interleaving samples from channel.  Expected sample, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        (items[ref_index++] as BranoRaSample)[i] = item as BranoRaValue; // assign the value as the appropriate element in the sample.
                    }
                    else if (item.GetType() == typeof(BranoRaMissingSample))
                    {
                        // Find the first sample
                        while (ref_index < items.Count
                                    && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while searching for missing sample.  Samples ended early.  Please tell ELVORA about this problem.");
                        // A missing sample must sit at the same position in every curve. It is
                        // only checked here, not copied.
                        if (items[ref_index].GetType() != typeof(BranoRaMissingSample))
                            throw new Exception("Error while searching for missing sample.  Expected missing sample, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else if (item.GetType() == typeof(BranoRaAlarmStart))
                    {
                        while (ref_index < items.Count
                            && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++;
                        // An alarm needs a later non-alarm item to be placed before, so an alarm
                        // as the last item of a non-reference curve throws here.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding alarm start.  Samples ended early.  Please tell ELVORA about this problem.");
                        // Unlike shared markers, alarms are inserted after any alarms already at
                        // this point and before the next sample or marker. Example: reference [S0,
                        // AlarmStart, S1] and curve 1 [V, AlarmStart, V] give [S0, AlarmStart,
                        // AlarmStart, S1], with both values filled in.
                        items.Insert(ref_index++, item);
                    }
                    else if (item.GetType() == typeof(BranoRaAlarmEnd))
                    {
                        while (ref_index < items.Count
                            && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++;
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding alarm end.  Samples ended early.  Please tell ELVORA about this problem.");
                        items.Insert(ref_index++, item);
                    }
                    else if (item.GetType() == typeof(BranoRaTestStart))
                    {
                        while (ref_index < items.Count
                                && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding test start.  Samples ended early.  Please tell ELVORA about this problem.");
                        // Test, sensor change, last review, AC and door markers are shared by all
                        // channels. Each must appear at the same point in every curve; they are
                        // checked and stepped over, never copied.
                        if (items[ref_index].GetType() != typeof(BranoRaTestStart))
                            throw new Exception("Error while adding test start.  Expected test start, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else if (item.GetType() == typeof(BranoRaTestEnd))
                    {
                        while (ref_index < items.Count
                                && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding test end.  Samples ended early.  Please tell ELVORA about this problem.");
                        if (items[ref_index].GetType() != typeof(BranoRaTestEnd))
                            throw new Exception("Error while adding test end.  Expected test end, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else if (item.GetType() == typeof(BranoRaSensorChange))
                    {
                        while (ref_index < items.Count
                                && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding sensor change.  Samples ended early.  Please tell ELVORA about this problem.");
                        if (items[ref_index].GetType() != typeof(BranoRaSensorChange))
                            throw new Exception("Error while sensor change end.  Expected sensor change, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else if (item.GetType() == typeof(BranoRaLastReview))  //"last review" 
                    {
                        while (ref_index < items.Count
                            && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding last review.  Samples ended early.  Please tell ELVORA about this problem.");
                        if (items[ref_index].GetType() != typeof(BranoRaLastReview))
                            throw new Exception("Error while last review end.  Expected last review, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else if (item.GetType() == typeof(BranoRaACOn)) 
                    {
                        while (ref_index < items.Count
                                && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding AC On.  Samples ended early.  Please tell ELVORA about this problem.");
                        if (items[ref_index].GetType() != typeof(BranoRaACOn))
                            throw new Exception("Error while AC On end.  Expected AC On, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else if (item.GetType() == typeof(BranoRaACOff))
                    {
                        while (ref_index < items.Count
                                && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding AC Off.  Samples ended early.  Please tell ELVORA about this problem.");
                        if (items[ref_index].GetType() != typeof(BranoRaACOff))
                            throw new Exception("Error while AC Off end.  Expected AC Off, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else if (item.GetType() == typeof(BranoRaDoorOpen))
                    {
                        while (ref_index < items.Count
                                && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding Door Open.  Samples ended early.  Please tell ELVORA about this problem.");
                        if (items[ref_index].GetType() != typeof(BranoRaDoorOpen))
                            throw new Exception("Error while Door Open end.  Expected Door Open, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else if (item.GetType() == typeof(BranoRaDoorClosed))
                    {
                        while (ref_index < items.Count
                                && (items[ref_index].GetType() == typeof(BranoRaAlarmStart) || items[ref_index].GetType() == typeof(BranoRaAlarmEnd)))
                            ref_index++; // While alarms encountered, skip over them.
                        if (ref_index >= items.Count)
                            throw new Exception("Error while adding Door Closed.  Samples ended early.  Please tell ELVORA about this problem.");
                        if (items[ref_index].GetType() != typeof(BranoRaDoorClosed))
                            throw new Exception("Error while Door Closed end.  Expected Door Closed, got " + items[ref_index].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                        ref_index++; // Go to the next item in the 'ref' sample array
                    }
                    else
                        throw new Exception("Can't deal with curve item " + item.ToString());
                }
            }

            // We've now assembled a full list of items.  pass them back to the iterator.
            foreach (BranoRaItem item in items)
                yield return item;
        }
    }
}
