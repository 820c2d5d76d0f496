using System;
using System.Linq;
using System.IO.Ports;

namespace BranoRa
{
  /// <summary>
  /// The Device Com library throws this exception if the device doesn't answer in time.
  /// </summary>
  public class DeviceComTimeoutException : Exception
  {
    /// <summary>
    /// Thrown when the device does not answer in time, as opposed to answering with text that
    /// cannot be parsed.
    /// </summary>
    public DeviceComTimeoutException(string message) : base(message)
    {
    }
  }

  /// <summary>
  /// The Device Com library throws this exception if it can't parse a string that came from the device.
  /// </summary>
  public class DeviceComParseException : Exception
  {
    /// <summary>
    /// Thrown when the device's text cannot be parsed, which is separate from a timeout.
    /// </summary>
    public DeviceComParseException(string message) : base(message)
    {
    }
  }
}
