/*
 * Keeps one program-wide display unit in a singleton, raises SettingChanged whenever it is set,
 * and offers static conversions between the two units.
 */
namespace BranoRa
{
    /// <summary>
    /// The unit temperatures are shown in. Values are always kept in Celsius and converted for
    /// display only.
    /// </summary>
    public class Temperature
    {
        public enum Units { CELSIUS, FAHRENHEIGHT }

        public delegate void SettingChangedDelegate(Temperature sender, Units new_setting);
        public event SettingChangedDelegate SettingChanged;

        private static readonly Temperature instance = new Temperature();
        private Units _setting = Units.CELSIUS;

        private Temperature()
        {
        }

        public static Temperature Instance { get { return instance; } }

        public Units Setting
        {
            get { return _setting; }
            // Raised on every set, even when the value does not change, and runs its handlers on
            // the setting thread.
            set
            {
                _setting = value;
                if (SettingChanged != null)
                    SettingChanged(this, value);
            }
        }

        public static double CelsiusToFahrenheit(double celsius)
        {
            // Example: 100 °C gives 100 * 9 / 5 + 32 = 212 °F; FahrenheitToCelsius reverses it.
            return celsius * 9.0 / 5.0 + 32.0;
        }

        public static double FahrenheitToCelsius(double fahrenheit)
        {
            return (fahrenheit - 32.0) * 5.0 / 9.0;
        }
    }
}
