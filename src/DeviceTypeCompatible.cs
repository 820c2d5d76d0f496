namespace BranoRa
{
  /// <summary>
  ///  This class can compare the device type the driver knows against the one that a branora device is reporting.
  ///  This allows firmware versions of TV1 and TV2 to be cross-compatible with each other for specific commands.
  /// </summary>
  public class DeviceTypeCompatible
  {
    /// <summary>
    /// Equal types always match, and TV1 and TV2a match each other in either order. Every other
    /// pair is incompatible.
    /// </summary>
    public static bool Test(DeviceType type1, DeviceType type2)
    {
      if (type1 == type2)
        return true;

      if (  type1 == DeviceType.TV1  &&  type2 == DeviceType.TV2a)
        return true;

      if (type1 == DeviceType.TV2a && type2 == DeviceType.TV1)
        return true;

      return false;
    }
  }
}
