/*
 * Holds the objects that describe a device, its sensors and their channels, and saves and loads
 * the sensor objects as XML. A DeviceSensorInfo element holds Channel elements, read by
 * DeviceSensorChannelInfo, and each of those holds CalibrationPoint elements, read by
 * DeviceSensorCalibrationPoint. Each reading constructor expects the reader on its wrapper's start
 * tag and reads until the first end tag at its own level, normally the wrapper's own, so the
 * parent's loop carries on with the next sibling. Each Write emits only the inner elements and
 * leaves the wrapper to its caller, which is how the parents write Channel and CalibrationPoint.
 * Channel types are stored by enum name, and DeviceChannelTypeConvert maps older names to the
 * current enum and gives each type a display name and units. DeviceInfo and DeviceSensorInfoList
 * share the DeviceDownloadInfo base, DeviceInfo compares by value, and DeviceSensorInfo derives a
 * sample count from its times and store period.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BranoRa
{
  /// <summary>
  ///  The download library wants to provide channel names and units, but devicecom only has an enum! 
  ///  This little kludge converts from the enum to name and units.
  /// </summary>
  public class DeviceChannelTypeConvert
  {
    /// <summary>
    /// Returns a display label with the measured types in square brackets, for example
    /// DEVICE_CHANNEL_TYPE_HUMIDITY gives "[Humidity]". UNKNOWN gives the generic "Units" and NONE
    /// an empty string. A value cast from an integer outside the enum falls to the default and
    /// gives "Invalid".
    /// </summary>
    public static string Name(DeviceChannelType type)
    {
      switch (type)
      {
        case DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN:
          { return "Units"; }

        case DeviceChannelType.DEVICE_CHANNEL_TYPE_NONE:
          { return ""; }

        case DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE:
          { return "[Temperature]"; }

        case DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY:
          { return "[Humidity]"; }

        case DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE:
          { return "[Pressure]"; }

        default:
          { return "Invalid"; }
      }

    }
    /// <summary>
    /// Returns the unit text that goes with Name. UNKNOWN and NONE both give an empty string, so an
    /// empty result does not tell those two apart. A value outside the enum gives "Invalid", as in
    /// Name.
    /// </summary>
    public static string Units(DeviceChannelType type)
    {
      switch (type)
      {
        case DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN:
          { return ""; }

        case DeviceChannelType.DEVICE_CHANNEL_TYPE_NONE:
          { return ""; }

        case DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE:
          { return "Degrees"; }

        case DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY:
          { return "%"; }

        case DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE:
          { return "Inches"; }

        default:
          { return "Invalid"; }
      }
    }

    /// <summary>
    /// Maps each older member to the current one by name, not by numeric value, so the two enums do
    /// not have to keep the same order. The channel reader calls this only when a ChannelType text
    /// fails to parse as a current DeviceChannelType name.
    /// </summary>
    public static DeviceChannelType ObsoleteChannelTypeToDeviceChannelType(ObsoleteChannelType old_type)
    {
      switch (old_type)
      {
        case ObsoleteChannelType.BRANORA_CHANNEL_TYPE_UNKNOWN:
          {
            return DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
          }
        case ObsoleteChannelType.BRANORA_CHANNEL_TYPE_NONE:
          {
            return DeviceChannelType.DEVICE_CHANNEL_TYPE_NONE;
          }
        case ObsoleteChannelType.BRANORA_CHANNEL_TYPE_TEMPERATURE:
          {
            return DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
          }
        case ObsoleteChannelType.BRANORA_CHANNEL_TYPE_HUMIDITY:
          {
            return DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
          }
        case ObsoleteChannelType.BRANORA_CHANNEL_TYPE_PRESSURE:
          {
            return DeviceChannelType.DEVICE_CHANNEL_TYPE_PRESSURE;
          }
        default:
          {
            // Only a value cast from an integer outside ObsoleteChannelType ends up here. When
            // this is called from the channel reader, that reader wraps the exception as a channel
            // parse failure.
            throw(new Exception("Unknown channel type " + old_type.ToString()));
          }
      }

    }

  }

  /// <summary>
  /// Common base of DeviceInfo and DeviceSensorInfoList, so both can be handled as one type. Its
  /// only member is a ToString that defers to object.
  /// </summary>
  public class DeviceDownloadInfo
  {
    public override string ToString()
    {
      return base.ToString();
    }
  }

  /// <summary>
  /// <c>DeviceInfo</c> object is a mirroring of the device_info_t type,
  /// but organized into a class.
  /// </summary>
  public class DeviceInfo : DeviceDownloadInfo, IEquatable<DeviceInfo>
  {
    public DeviceType DeviceType;
    public string FirmwareVersion;
    public string SerialNumber;
    /// <summary>
    /// Left out of ToString, Equals and GetHashCode, so two objects that differ only here compare
    /// equal.
    /// </summary>
    public string AlertEmailAddress;
    /// <summary>
    /// Stays -1 after the default constructor until a caller sets a size.
    /// </summary>
    public int MemorySize;
    public int NumPorts;
    public int NumChannels;

    public DeviceInfo()
    {
      DeviceType = BranoRa.DeviceType.Unknown;
      FirmwareVersion = null;
      SerialNumber = null;
      MemorySize = -1;
      // Ports and channels start at 2 rather than 0, so a default object already describes two of
      // each.
      NumPorts = 2;
      NumChannels = 2;
      AlertEmailAddress = null;
    }

    /// <summary>
    /// Gives one "Label: value" line per field, with no trailing newline, and leaves out
    /// AlertEmailAddress. A null FirmwareVersion or SerialNumber shows as nothing after its label.
    /// </summary>
    public override string ToString()
    {
      return "Device type: " + DeviceType.ToString() + Environment.NewLine +
              "Firmware Version: " + FirmwareVersion + Environment.NewLine +
              "Serial Number: " + SerialNumber + Environment.NewLine +
              "Memory size: " + MemorySize.ToString() + Environment.NewLine +
              "Num ports: " + NumPorts.ToString() + Environment.NewLine +
              "Num channels: " + NumChannels.ToString();

    }

    /// <summary>
    /// Compares every field except AlertEmailAddress and returns false for null. Because of the
    /// GetType check, an instance of a subclass never equals a plain DeviceInfo, even when all
    /// fields match. Strings are compared by value through the string == operator.
    /// </summary>
    public bool Equals(DeviceInfo other)
    {
      if (
        other != null &&
        GetType() == other.GetType() &&
        DeviceType == other.DeviceType &&
        FirmwareVersion == other.FirmwareVersion &&
        SerialNumber == other.SerialNumber &&
        MemorySize == other.MemorySize &&
        NumPorts == other.NumPorts &&
        NumChannels == other.NumChannels
        )
        return true;

      return false;
    }

    /// <summary>
    /// A null argument goes to object.Equals, which is false for null. Any object that is not a
    /// DeviceInfo becomes null through the as cast, so it also compares unequal.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null)
        return base.Equals(obj);

      return Equals(obj as DeviceInfo);
    }

    /// <summary>
    /// Equals cannot be called on a null left operand, so that case goes to object.Equals, which is
    /// true only when the right operand is null too. Otherwise the typed Equals above decides.
    /// </summary>
    public static bool operator ==(DeviceInfo device_info_1, DeviceInfo device_info_2)
    {
      if (ReferenceEquals(device_info_1, null))
        return object.Equals(device_info_1, device_info_2);

      return device_info_1.Equals(device_info_2);
    }

    /// <summary>
    /// Mirrors == with the same null handling and negates the result, so a != b always equals !(a
    /// == b).
    /// </summary>
    public static bool operator !=(DeviceInfo device_info_1, DeviceInfo device_info_2)
    {
      if (ReferenceEquals(device_info_1, null))
        return !object.Equals(device_info_1, device_info_2);

      return !device_info_1.Equals(device_info_2);
    }

    /// <summary>
    /// A FirmwareVersion or SerialNumber that is still null, as after the default constructor,
    /// hashes as an empty one. Equal objects give the same hash, because all three fields also
    /// take part in Equals.
    /// </summary>
    public override int GetHashCode()
    {
      return this.DeviceType.GetHashCode() +
              (FirmwareVersion ?? "").GetHashCode() +
              (SerialNumber ?? "").GetHashCode();
    }
  }

  //
  //  <c>DeviceSensorCalibrationPoint</c> descirbes a point on the scale used to calibrate an individual sensor channel.
  //
  public class DeviceSensorCalibrationPoint
  {
    public double Measured;
    public double Actual;

    public DeviceSensorCalibrationPoint()
    {
      Measured = 0;
      Actual = 0;
    }

    /// <summary>
    /// Expects the reader on a CalibrationPoint start tag, as the channel reader passes it, and
    /// stops at the first end tag at its own level, which leaves the reader past the wrapper's
    /// closing tag. Measured and Actual must both appear, in either order. Any failure, including
    /// text that is not a number, is rethrown as one Exception whose message starts with "Unable to
    /// parse calibration point".
    /// </summary>
    public DeviceSensorCalibrationPoint(XmlReader reader, int version)         // Constructor to fill info from XmlReader
    {
      bool expected_element_found = false;
      bool actual_element_found = false;

      try
      {
        bool end_element = false;
        while (!end_element && reader.Read())
        {
          switch (reader.NodeType)
          {
            case XmlNodeType.Element:
              {
                if (reader.Name == "Measured")
                {
                  bool done = false;

                  // Reads on to the element's text. ReadContentAsDouble leaves the reader on
                  // Measured's end tag, and the outer Read then steps past it, so that end tag
                  // never reaches the outer EndElement case. An element with no text stops at its
                  // own end tag, leaves the flag false and so fails the check below.
                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          // ReadContentAsDouble reads the XML number form, so "1.5" reads the same
                          // in any culture. Text that is not a number throws here and is wrapped
                          // by the catch below.
                          this.Measured = reader.ReadContentAsDouble();
                          expected_element_found = true;
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }

                else if (reader.Name == "Actual")
                {
                  bool done = false;

                  // Same steps as for Measured, setting Actual and its own flag.
                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          this.Actual = reader.ReadContentAsDouble();
                          done = true;
                          actual_element_found = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }
                break;
              }

            // The first end tag at this level closes the calibration point and ends the loop.
            case XmlNodeType.EndElement:
              {
                end_element = true;
                break;
              }
          }
        }

        // These checks sit inside the try, so their messages are wrapped by the catch below too.
        if (!expected_element_found)
          throw(new Exception("Didn't find measured value"));

        if (!actual_element_found)
          throw(new Exception("Didn't find actual value"));
        
      }
      catch (Exception e)
      {
        // Keeps only the inner message and drops the original exception type and stack, for
        // example "Unable to parse calibration point\nDidn't find actual value".
        throw(new Exception("Unable to parse calibration point\n" + e.Message));
      }
    }

    /// <summary>
    /// Writes only the Measured and Actual children; the caller writes the surrounding
    /// CalibrationPoint element that the reading constructor expects to start on. WriteValue emits
    /// the doubles in XML form, which ReadContentAsDouble reads back.
    /// </summary>
    public void Write(XmlWriter writer, int version)
    {
      writer.WriteStartElement("Measured");
      writer.WriteValue(this.Measured);
      writer.WriteEndElement();

      writer.WriteStartElement("Actual");
      writer.WriteValue(this.Actual);
      writer.WriteEndElement();


    }

    /// <summary>
    /// Formats the numbers in the current culture, unlike the XML form that Write uses.
    /// </summary>
    public override string ToString()
    {
      return "Measured: " + Measured.ToString() + Environment.NewLine +
              "Actual: " + Actual.ToString();
    }
  }

  public class DeviceSensorChannelInfo
  {
    public bool CalibrationKnown;
    public List<DeviceSensorCalibrationPoint> CalibrationPoints;
    public DeviceChannelType ChannelType;
    public int Bits;
    public bool Signed;
    public int MinCode;
    public double MinMeasurement;
    public int MaxCode;
    public double MaxMeasurement;
    public string Units;
    public string Filter;

    /// <summary>
    /// Starts CalibrationPoints as an empty list rather than null, so Write and ToString can loop
    /// over it without a check. Signed starts true.
    /// </summary>
    public DeviceSensorChannelInfo()
    {
      CalibrationKnown = false;
      CalibrationPoints = new List<DeviceSensorCalibrationPoint>();
      ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
      Bits = 0;                   // leaving it at 0 makes it obvious that something didn't get properly loaded.
      Signed = true;
      MinCode = 0;
      MinMeasurement = 0;
      MaxCode = 0;
      MaxMeasurement = 0;
      Units = null;
      Filter = null;
    }

    /// <summary>
    /// Expects the reader on a Channel start tag and stops at the first end tag at this level, the
    /// Channel's own. Each known child is read only when it is not self-closing, because a
    /// self-closing element has no end tag and the inner loop would read on into the next element.
    /// Children may come in any order. Missing ones keep the defaults set above, a repeated one
    /// overwrites the earlier value, and each CalibrationPoint appends.
    /// </summary>
    public DeviceSensorChannelInfo(XmlReader reader, int version)         // Constructor to fill info from XmlReader
    {
      CalibrationKnown = false;
      CalibrationPoints = new List<DeviceSensorCalibrationPoint>();
      ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
      Bits = 0;                   // leaving it at 0 makes it obvious that something didn't get properly loaded.
      Signed = true;
      MinCode = 0;
      MinMeasurement = 0;
      MaxCode = 0;
      MaxMeasurement = 0;
      Units = null;
      Filter = null;
      
      try
      {
        bool end_element = false;
        while (!end_element && reader.Read())
        {
          switch (reader.NodeType)
          {
            case XmlNodeType.Element:
              {
                if (reader.Name == "CalibrationKnown" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          // ReadContentAsBoolean accepts the XML boolean forms true, false, 1 and
                          // 0.
                          this.CalibrationKnown = reader.ReadContentAsBoolean();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }

                else if (reader.Name == "CalibrationPoint" && !reader.IsEmptyElement)
                {
                   // The nested constructor reads past the CalibrationPoint end tag itself, so
                   // that tag never reaches the EndElement case below and the channel loop goes
                   // on. A failure there propagates to the catch at the bottom and gets this
                   // class's prefix as well.
                   DeviceSensorCalibrationPoint cp = new DeviceSensorCalibrationPoint(reader,version);
                   this.CalibrationPoints.Add(cp);

                }

                       
                else if (reader.Name == "ChannelType" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          // Tries the current enum names first, then the older names, mapping a
                          // match. For example "BRANORA_CHANNEL_TYPE_HUMIDITY" fails the first
                          // parse and becomes DEVICE_CHANNEL_TYPE_HUMIDITY. Enum.Parse also
                          // accepts numeric text, so "2" gives DEVICE_CHANNEL_TYPE_TEMPERATURE on
                          // the first try.
                          String name = reader.ReadContentAsString();
                          try
                          {
                            ChannelType = (DeviceChannelType)Enum.Parse(typeof(DeviceChannelType), name);

                          }
                          catch (Exception)
                          {

                            try
                            {
                              ChannelType = DeviceChannelTypeConvert.ObsoleteChannelTypeToDeviceChannelType((ObsoleteChannelType)Enum.Parse(typeof(ObsoleteChannelType), name));
                            }
                            catch
                            {
                              // When the text matches neither enum, the second failure leaves
                              // through here and the outer catch wraps it as a channel parse
                              // failure.
                              throw;
                            }

                          }
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }

                else if (reader.Name == "Bits" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          this.Bits = reader.ReadContentAsInt();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }


                else if (reader.Name == "Signed" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          this.Signed = reader.ReadContentAsBoolean();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                 }

                else if (reader.Name == "MinCode" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          this.MinCode = reader.ReadContentAsInt();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }

                else if (reader.Name == "MinMeasurement" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          this.MinMeasurement = reader.ReadContentAsDouble();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
 
                }
                else if (reader.Name == "MaxCode" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          this.MaxCode = reader.ReadContentAsInt();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }

                else if (reader.Name == "MaxMeasurement" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          this.MaxMeasurement = reader.ReadContentAsDouble();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }

                else if (reader.Name == "Units" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          Units = reader.ReadContentAsString();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }

                else if (reader.Name == "Filter" && !reader.IsEmptyElement)
                {
                  bool done = false;

                  while (!done && reader.Read())
                  {
                    switch (reader.NodeType)
                    {
                      case XmlNodeType.Text:
                        {
                          this.Filter = reader.ReadContentAsString();
                          done = true;
                          break;

                        }
                      case XmlNodeType.EndElement:
                        {
                          done = true;
                          break;
                        }
                    }
                  }
                }

                break;
              }

            case XmlNodeType.EndElement:
              {
                end_element = true;
                break;
              }
          }
        }

        // Bits is the only child that must be present. A missing, self-closing or zero Bits
        // element leaves it at 0 and rejects the whole channel.
        if (Bits == 0)
          throw (new Exception("Bits are 0"));

      }
      catch (Exception e)
      {
        // Every failure above, including a bad calibration point or ChannelType, leaves with this
        // prefix, so a bad point reads "Unable to parse sensor channel info\nUnable to parse
        // calibration point\n…".
        throw (new Exception("Unable to parse sensor channel info\n" + e.Message));
      }
    }

    /// <summary>
    /// Writes the children in a fixed order and wraps each point in a CalibrationPoint element; the
    /// caller writes the surrounding Channel element. ChannelType is written by its current enum
    /// name, so files written here always match the first Enum.Parse on load.
    /// </summary>
    public void Write(XmlWriter writer, int version)
    {
      writer.WriteStartElement("CalibrationKnown");
      writer.WriteValue(CalibrationKnown);
      writer.WriteEndElement();
      
      for(int i=0;i<this.CalibrationPoints.Count;++i)
      {
        writer.WriteStartElement("CalibrationPoint");
        this.CalibrationPoints[i].Write(writer,version);
        writer.WriteEndElement();        
      }
      
      writer.WriteStartElement("ChannelType");
      writer.WriteString(ChannelType.ToString());
      writer.WriteEndElement();

      writer.WriteStartElement("Bits");
      writer.WriteValue(Bits);
      writer.WriteEndElement();

      writer.WriteStartElement("Signed");
      writer.WriteValue(Signed);
      writer.WriteEndElement();

      writer.WriteStartElement("MinCode");
      writer.WriteValue(MinCode);
      writer.WriteEndElement();

      writer.WriteStartElement("MinMeasurement");
      writer.WriteValue(MinMeasurement);
      writer.WriteEndElement();

      writer.WriteStartElement("MaxCode");
      writer.WriteValue(MaxCode);
      writer.WriteEndElement();

      writer.WriteStartElement("MaxMeasurement");
      writer.WriteValue(MaxMeasurement);
      writer.WriteEndElement();

      writer.WriteStartElement("Units");
      writer.WriteValue(Units);
      writer.WriteEndElement();

      writer.WriteStartElement("Filter");
      writer.WriteValue(Filter);
      writer.WriteEndElement();
    }

    /// <summary>
    /// Lists the points between the calibration flag and the channel type. It shows the type
    /// through DeviceChannelTypeConvert.Name, for example "[Pressure]", rather than the enum name
    /// that Write stores.
    /// </summary>
    public override string ToString()
    {
      string info =

      "Calibration known: " + CalibrationKnown.ToString() + Environment.NewLine +
          "Points: " + CalibrationPoints.Count.ToString() + Environment.NewLine;

          for(int i=0; i<CalibrationPoints.Count;++i)
            info = info + CalibrationPoints[i].ToString() + Environment.NewLine;

          info = info +  "ChannelType: " + DeviceChannelTypeConvert.Name(ChannelType) + Environment.NewLine +
          "Bits: " + Bits.ToString() + Environment.NewLine +
          "Signed: " + Signed.ToString() + Environment.NewLine +
          "MinCode: " + MinCode.ToString() + Environment.NewLine +
          "MinMeasurement: " + MinMeasurement.ToString() + Environment.NewLine +
          "MaxCode: " + MaxCode.ToString() + Environment.NewLine +
          "MaxMeasurement: " + MaxMeasurement.ToString() + Environment.NewLine +
          "Units: " + Units + Environment.NewLine +
          "Filter: " + Filter + Environment.NewLine;

          return info;
    }


  }

  /// <summary>
  /// <c>DeviceSensorInfo</c> model of SensorInfo type
  /// </summary>
  public class DeviceSensorInfo
  {
    public string Model;
    public string SerialNumber;
    public string SensorName;
    /// <summary>
    /// Besides a real date this holds two markers. Year 9999, the constructors' default, means
    /// calibration is not known, and year 1, set by CalibrationNone, means none was done;
    /// CalibrationIsKnown and CalibrationDone test them.
    /// </summary>
    public DateTime Calibrated;
    public List<DeviceSensorChannelInfo> Channels;
    public int SamplePeriod;
    /// <summary>
    /// Seconds between stored samples, as NumSamples uses it. It is 0 by default, which makes
    /// NumSamples return 0.
    /// </summary>
    public int StorePeriod;
    public DateTime StartTime;
    public DateTime LastTime;
    /// <summary>
    /// Collects text from the Warnings element on load and from NumSamples. It starts empty, and
    /// Write emits it only when it is not empty.
    /// </summary>
    public string Warnings;

    /// <summary>
    /// Model stays null here, so ToString reports no data and IsSensorConnected is false until a
    /// Model is set.
    /// </summary>
    public DeviceSensorInfo()
    {
      Model = null;
      SerialNumber = null;
      SensorName = null;
      Calibrated = new DateTime(9999, 1, 1);
      Channels = new List<DeviceSensorChannelInfo>();
      SamplePeriod = -1;
      StorePeriod = 0;
      StartTime = DateTime.Now;
      LastTime = DateTime.Now;
      Warnings = "";
    }

    /// <summary>
    /// Reads child elements in any order until the first end tag at this level. Only Channel,
    /// StartTime and LastTime failures are wrapped with extra text, so a bad Calibrated,
    /// SamplePeriod or StorePeriod value propagates as the reader's own exception.
    /// </summary>
    public DeviceSensorInfo(XmlReader reader, int version)      // Constructor to fill info from XmlReader
    {
      Model = null;
      SerialNumber = null;
      Calibrated = new DateTime(9999, 1, 1);
      Channels = new List<DeviceSensorChannelInfo>();
      SamplePeriod = -1;
      StorePeriod = 0;
      StartTime = DateTime.Now;
      LastTime = DateTime.Now;
      Warnings = "";

      bool end_element = false;
      while (!end_element && reader.Read())
      {
        switch (reader.NodeType)
        {
          case XmlNodeType.Element:
            {
              if (reader.Name == "Model")
              {
                bool done = false;

                while (!done && reader.Read())
                {
                  switch (reader.NodeType)
                  {
                    case XmlNodeType.Text:
                      {
                        this.Model = reader.ReadContentAsString();
                        done = true;
                        break;

                      }
                    case XmlNodeType.EndElement:
                      {
                        done = true;
                        break;
                      }
                  }
                }
              }

              else if (reader.Name == "SerialNumber")
              {
                bool done = false;

                while (!done && reader.Read())
                {
                  switch (reader.NodeType)
                  {
                    case XmlNodeType.Text:
                      {
                        this.SerialNumber = reader.ReadContentAsString();
                        done = true;
                        break;

                      }
                    case XmlNodeType.EndElement:
                      {
                        done = true;
                        break;
                      }
                  }
                }
              }

              else if (reader.Name == "Calibrated")
              {
                bool done = false;

                while (!done && reader.Read())
                {
                  switch (reader.NodeType)
                  {
                    case XmlNodeType.Text:
                      {
                        // Reads the XML date form that WriteValue(DateTime) produces in Write.
                        this.Calibrated = reader.ReadContentAsDateTime();
                        done = true;
                        break;

                      }
                    case XmlNodeType.EndElement:
                      {
                        done = true;
                        break;
                      }
                  }
                }
              }

              else if (reader.Name == "Channel")
              {
                try
                {
                  // The channel reader reads past the Channel end tag itself, so the loop here
                  // goes on with the next sibling. That reader's message already starts with
                  // "Unable to parse sensor channel info", so this wrap adds the same line a
                  // second time.
                  DeviceSensorChannelInfo ch = new DeviceSensorChannelInfo(reader,version);
                  this.Channels.Add(ch);

                }
                catch (Exception e)
                {
                  throw(new Exception("Unable to parse sensor channel info\n" + e.Message));
                }
              }

              else if (reader.Name == "SamplePeriod")
              {
                bool done = false;

                while (!done && reader.Read())
                {
                  switch (reader.NodeType)
                  {
                    case XmlNodeType.Text:
                      {
                        this.SamplePeriod = reader.ReadContentAsInt();
                        done = true;
                        break;

                      }
                    case XmlNodeType.EndElement:
                      {
                        done = true;
                        break;
                      }
                  }
                }
              }
              else if (reader.Name == "StorePeriod")
              {
                bool done = false;

                while (!done && reader.Read())
                {
                  switch (reader.NodeType)
                  {
                    case XmlNodeType.Text:
                      {
                        this.StorePeriod = reader.ReadContentAsInt();
                        done = true;
                        break;

                      }
                    case XmlNodeType.EndElement:
                      {
                        done = true;
                        break;
                      }
                  }
                }
              }

              else if (reader.Name == "StartTime")
              {
                bool done = false;

                while (!done && reader.Read())
                {
                  switch (reader.NodeType)
                  {
                    case XmlNodeType.Text:
                      {
                        try
                        {
                          // The rethrow adds reader.Value to the message along with the inner
                          // exception's text.
                          this.StartTime = reader.ReadContentAsDateTime();
                        }
                        catch (Exception e)
                        {
                          throw(new Exception("Unable to parse start time from " + reader.Value + "\n" + e.Message));
                        }
                        done = true;
                        break;

                      }
                    case XmlNodeType.EndElement:
                      {
                        done = true;
                        break;
                      }
                  }
                }

              }

              else if (reader.Name == "LastTime")
              {
                bool done = false;

                while (!done && reader.Read())
                {
                  switch (reader.NodeType)
                  {
                    case XmlNodeType.Text:
                      {
                         try
                         { 
                          // Same handling as StartTime, with its own message.
                          this.LastTime = reader.ReadContentAsDateTime();
                        }
                        catch (Exception e)
                        {
                          throw(new Exception("Unable to parse last time from " + reader.Value + "\n" + e.Message));
                        }

                        done = true;
                        break;

                      }
                    case XmlNodeType.EndElement:
                      {
                        done = true;
                        break;
                      }
                  }
                }

              }

              else if (reader.Name == "Warnings")
              {
                bool done = false;

                while (!done && reader.Read())
                {
                  switch (reader.NodeType)
                  {
                    case XmlNodeType.Text:
                      {
                        // Loaded text replaces the empty default, and NumSamples may append to it
                        // later.
                        this.Warnings = reader.ReadContentAsString();
                        done = true;
                        break;

                      }
                    case XmlNodeType.EndElement:
                      {
                        done = true;
                        break;
                      }
                  }
                }
              }

              break;
            }

          // The first end tag at this level ends the read.
          case XmlNodeType.EndElement:
            {
              end_element = true;
              break;
            }
        }
      }

    }

    /// <summary>
    /// Writes the children only; the caller writes the surrounding element. Channels go between
    /// Calibrated and SamplePeriod, each in a Channel element that the channel reader expects to
    /// start on.
    /// </summary>
    public void Write(XmlWriter writer, int version)
    {
      writer.WriteStartElement("Model");
      writer.WriteString(Model);
      writer.WriteEndElement();

      writer.WriteStartElement("SerialNumber");
      writer.WriteString(SerialNumber);
      writer.WriteEndElement();

      writer.WriteStartElement("Calibrated");
      writer.WriteValue(Calibrated);
      writer.WriteEndElement();

      for (int i = 0; i < Channels.Count; ++i)
      {
        writer.WriteStartElement("Channel");
        Channels[i].Write(writer, version);
        writer.WriteEndElement();
      }

      writer.WriteStartElement("SamplePeriod");
      writer.WriteValue(SamplePeriod);
      writer.WriteEndElement();

      writer.WriteStartElement("StorePeriod");
      writer.WriteValue(StorePeriod);
      writer.WriteEndElement();

      writer.WriteStartElement("SerialNumber");
      writer.WriteString(SerialNumber);
      writer.WriteEndElement();

      writer.WriteStartElement("StartTime");
      writer.WriteValue(StartTime);
      writer.WriteEndElement();

      writer.WriteStartElement("LastTime");
      writer.WriteValue(LastTime);
      writer.WriteEndElement();

      // An empty Warnings is left out, and on load the reader keeps its empty default, so the
      // value is the same after a round trip either way.
      if (Warnings != "")
      {
        writer.WriteStartElement("Warnings");
        writer.WriteString(Warnings);
        writer.WriteEndElement();
      }
    }

    /// <summary>
    /// Sets the year-1 marker for a sensor that was never calibrated. After this,
    /// CalibrationIsKnown is true and CalibrationDone is false.
    /// </summary>
    public void CalibrationNone()
    {
      Calibrated = new DateTime(1, 1, 1);
    }

    /// <summary>
    /// Checks only the year, so any date in 9999, not just the default January 1, counts as
    /// unknown.
    /// </summary>
    public bool CalibrationIsKnown()
    {
      if (Calibrated.Year == 9999)
        return false;

      return true;
    }

    /// <summary>
    /// A default object, still at year 9999, counts as done here; only CalibrationIsKnown tells
    /// that case apart.
    /// </summary>
    public bool CalibrationDone()
    {
      if (Calibrated.Year == 1)
        return false;

      return true;
    }

    /// <summary>
    /// Counts stored samples with both ends included: the span from StartTime to LastTime in whole
    /// seconds, divided by StorePeriod, plus one. For example 00:00:00 to 01:00:00 with StorePeriod
    /// 60 gives 3600 / 60 + 1 = 61. Each call that finds a problem appends to Warnings, so repeated
    /// calls repeat the warning.
    /// </summary>
    public int NumSamples()
    {
      // A non-positive StorePeriod would divide by zero or count backwards, and LastTime before
      // StartTime would give a negative span; in both cases the count is 0.
      if (StorePeriod <= 0 || LastTime < StartTime)
        return 0;

      TimeSpan timespan;
      int data_interval;

      try
      {
        timespan = LastTime.Subtract(StartTime);
      }
      catch (Exception e)
      {
        Warnings = Warnings + "Warning: Unable to subtract " + StartTime.ToString() + " from " + LastTime.ToString() + Environment.NewLine + e.ToString();
        return 0;
      }

      data_interval = (int)(timespan.TotalSeconds + 0.5);      // That little plus 0.5 before truncation is a kludge to avoid getting 1078 instead of 1079 slots for a file with 24 hours duration.
      // A span that is not a whole number of periods is cut back to the last full one. For example
      // 3610 seconds with StorePeriod 60 drops the 10, giving 3600 and 61 samples, and adds a
      // warning.
      if ((data_interval % StorePeriod) != 0)
      {
        Warnings = Warnings + "Warning: Timespan is " + data_interval.ToString() + " seconds, which is not a multiple of " + StorePeriod.ToString() + Environment.NewLine;
        data_interval = data_interval - (data_interval % StorePeriod);
      }

      // The division is exact here, because the remainder was removed above.
      return (data_interval / StorePeriod) + 1;
    }

    public override string ToString()
    {
      // Model is null until a Model element is loaded.
      if (string.IsNullOrEmpty(Model))
        return "No data available" + Environment.NewLine;

      // SerialNumber must not be null once Model is set, since ToString is called on it. Each
      // channel's own multi-line text follows, then the periods, the times and any warnings.
      string info =
                    "Model: " + Model.ToString() + Environment.NewLine +
                    "SerialNumber: " + SerialNumber.ToString() + Environment.NewLine +
                    "Calibrated: " + Calibrated.ToString() + Environment.NewLine;

      for(int i=0;i<Channels.Count;++i)
        info = info + Channels[i].ToString() + Environment.NewLine;

      info = info + 
                    "SamplePeriod: " + SamplePeriod.ToString() + Environment.NewLine +
                    "StorePeriod: " + StorePeriod.ToString() + Environment.NewLine +
                    "StartTime: " + StartTime.ToString() + Environment.NewLine +
                    "LastTime: " + LastTime.ToString() + Environment.NewLine;
      
      if(Warnings.Length > 0)
        info = info + Warnings;

      return info;
    }

    /// <summary>
    /// Depends on Model alone; no other field counts.
    /// </summary>
    public bool IsSensorConnected
    {
      get 
      { 
        // A null Model, as an empty Model element loads, counts as not connected too.
        if(string.IsNullOrEmpty(Model))
          return false;
 
        return true;
      }
    }

  }

  //
  //  A <c>DeviceSensorInfoList</c> is just a collections of sensor info blocks.
  //  This is used in preparation or receipt of a command that will ask for the infomation from multiple sensors simultaneously.
  //
  public class  DeviceSensorInfoList : DeviceDownloadInfo, IEnumerable
  {
    /// <summary>
    /// Null until SensorInfo is set. The setter stores the given array itself, so later changes to
    /// that array show through this list.
    /// </summary>
    private DeviceSensorInfo[] _sensor_info;

    /// <summary>
    /// Yields nothing while the array is null instead of failing, so a foreach over a new list runs
    /// zero times. Null entries are yielded as they are.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
      if (_sensor_info != null)
      {
        for (int i = 0; i < _sensor_info.Length; i++)
          yield return _sensor_info[i];
      }
    }

    public DeviceSensorInfoList()
    {
      _sensor_info = null;
    }

    /// <summary>
    /// Unlike the enumerator and Count, the indexer needs the array to be set; on a new list it
    /// throws.
    /// </summary>
    public DeviceSensorInfo this[int index]
    {
      get { return _sensor_info[index]; }
      set { _sensor_info[index] = value; }
    }

    public DeviceSensorInfo[] SensorInfo
    {
      get { return _sensor_info; }
      set { _sensor_info = value; }
    }

    /// <summary>
    /// A method, not a property. It returns 0 while the array is null and otherwise the array
    /// length through LINQ's Count.
    /// </summary>
    public int Count()
    {
      if (_sensor_info == null)
        return 0;

      return _sensor_info.Count();
    }
  }

  /// <summary>
  /// Write stores these by name and the channel reader parses them by name, so renaming a member
  /// makes files saved with the old name fail to load.
  /// </summary>
  public enum DeviceChannelType
  {
    DEVICE_CHANNEL_TYPE_UNKNOWN,
    DEVICE_CHANNEL_TYPE_NONE,
    DEVICE_CHANNEL_TYPE_TEMPERATURE,
    DEVICE_CHANNEL_TYPE_HUMIDITY,
    DEVICE_CHANNEL_TYPE_PRESSURE
  }

  /// <summary>
  /// Channel type names of older saved files; DeviceChannelTypeConvert maps them to DeviceChannelType.
  /// </summary>
  public enum ObsoleteChannelType
  {
    BRANORA_CHANNEL_TYPE_UNKNOWN,
    BRANORA_CHANNEL_TYPE_NONE,
    BRANORA_CHANNEL_TYPE_TEMPERATURE,
    BRANORA_CHANNEL_TYPE_HUMIDITY,
    BRANORA_CHANNEL_TYPE_PRESSURE
  }

  /// <summary>
  /// DeviceInfo starts at Unknown. DeviceTypeCompatible treats TV1 and TV2a as matching each other,
  /// as well as each type matching itself.
  /// </summary>
  public enum DeviceType
  {
    Unknown,
    TV1,
    TV2a
  }

  /// <summary>
  /// Which alarm limit a current reading is beyond, if any.
  /// </summary>
  public enum AlarmLimit
  {
    NEITHER,
    LOW,
    HIGH
  }
}
