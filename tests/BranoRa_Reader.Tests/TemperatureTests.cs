/*
 * Checks both Celsius and Fahrenheit conversions, including the −40 point where the scales meet,
 * and that changing the shared unit setting raises its event.
 */
using Xunit;

namespace BranoRa.Tests
{
    public class TemperatureTests
    {
        [Fact]
        public void ConvertsBothWaysAndAnnouncesTheUnit()
        {
            Assert.Equal(212.0, Temperature.CelsiusToFahrenheit(100.0), 6);
            Assert.Equal(-40.0, Temperature.CelsiusToFahrenheit(-40.0), 6);
            Assert.Equal(37.0, Temperature.FahrenheitToCelsius(Temperature.CelsiusToFahrenheit(37.0)), 6);

            // Starting at CELSIUS makes the change to FAHRENHEIGHT visible in seen.
            Temperature.Units seen = Temperature.Units.CELSIUS;
            Temperature.SettingChangedDelegate handler = (sender, setting) => seen = setting;
            Temperature.Instance.SettingChanged += handler;
            try
            {
                Temperature.Instance.Setting = Temperature.Units.FAHRENHEIGHT;
                // This passes only if the setter raises SettingChanged before it returns.
                Assert.Equal(Temperature.Units.FAHRENHEIGHT, seen);
            }
            finally
            {
                // The instance is shared, so the handler and unit are restored for later tests.
                Temperature.Instance.SettingChanged -= handler;
                Temperature.Instance.Setting = Temperature.Units.CELSIUS;
            }
        }
    }
}
