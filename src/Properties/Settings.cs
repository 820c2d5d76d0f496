/*
 * Holds the program's tunable numbers and switches as read-only, application-scoped values on top
 * of ApplicationSettingsBase. One shared, synchronized instance is reached through Default. Each
 * property reads its value by name through the base indexer and unboxes it to its declared type,
 * so the name string and the type must match the setting.
 */
namespace BranoRa.Properties
{
    /// <summary>
    /// The program's settings. Each has a working default here; the applicationSettings section of
    /// BranoRa_Reader.exe.config overrides it (e.g. DeviceIPv4ClientPort to reach a logger on
    /// another port).
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the new instance so that several threads can read it through one
        /// lock; the field is set once, when the class is first used, and Default hands out that
        /// same wrapper every time.
        /// </summary>
        private static Settings defaultInstance = (Settings)global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        /// <summary>
        /// Application-scoped settings have no setter here and cannot be changed at run time; the
        /// default string is converted to the property's type, so "200" becomes the int 200 when
        /// nothing overrides it.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("200")]
        public int DiagnosticsLineHistory { get { return (int)this["DiagnosticsLineHistory"]; } }

        /// <summary>
        /// The client and server ports are independent values; nothing here checks them against
        /// each other or against the valid port range, so whatever the config gives reaches the
        /// caller unchanged.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        public int DeviceIPv4ClientPort { get { return (int)this["DeviceIPv4ClientPort"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10001")]
        public int DeviceIPv4ServerPort { get { return (int)this["DeviceIPv4ServerPort"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DeviceIPTimeout { get { return (int)this["DeviceIPTimeout"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int DeviceIPDownloadRetries { get { return (int)this["DeviceIPDownloadRetries"]; } }

        /// <summary>
        /// The two scan waits are doubles, unlike the ints around them, so an override may hold a
        /// fraction; the defaults 60 and 10 arrive as 60.0 and 10.0.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public double DeviceIPPortScanThreadWait { get { return (double)this["DeviceIPPortScanThreadWait"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public double DeviceSerialPortScanThreadWait { get { return (double)this["DeviceSerialPortScanThreadWait"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int DeviceLinkLockWaitMilliseconds { get { return (int)this["DeviceLinkLockWaitMilliseconds"]; } }

        /// <summary>
        /// These timeouts are doubles too, and nothing here bounds them, so zero or a negative
        /// override is passed on as given.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public double InfoCacheTimeout { get { return (double)this["InfoCacheTimeout"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public double CurrentTimeout { get { return (double)this["CurrentTimeout"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int EmailAlertRetries { get { return (int)this["EmailAlertRetries"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int EmailAlertQueueLength { get { return (int)this["EmailAlertQueueLength"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int NumLogFiles { get { return (int)this["NumLogFiles"]; } }

        /// <summary>
        /// The three print switches default to the text "True", which the settings converter turns
        /// into the bool true.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChartPrintDrawFilename { get { return (bool)this["ChartPrintDrawFilename"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChartPrintDrawSignature { get { return (bool)this["ChartPrintDrawSignature"]; } }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChartPrintDrawTimestamp { get { return (bool)this["ChartPrintDrawTimestamp"]; } }

        /// <summary>
        /// The (int) cast unboxes the stored object, so it only works while the setting is declared
        /// int; changing one without the other throws InvalidCastException on read.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("300")]
        public int DownloadScheduleInterval { get { return (int)this["DownloadScheduleInterval"]; } }
    }
}
