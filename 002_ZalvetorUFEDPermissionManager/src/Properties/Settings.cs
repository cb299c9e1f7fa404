using System.Configuration;

namespace Zalvetor.UFEDPermissionManager.Properties
{
    /// <summary>
    /// The library's application settings; the host's configuration file may override the
    /// defaults given here.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default => _default;

        /// <summary>
        /// Data Source must come first, as DataProvider.GetDatabaseFilename expects.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("Data Source=Permissions.db;Version=3;")]
        public string ConnectionString => (string)this["ConnectionString"];
    }
}
