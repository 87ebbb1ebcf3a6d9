namespace JalroLor.Properties
{
    /// <summary>
    /// User-scoped choices of the settings screen: "1" when a meal-voucher app is ticked.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string sodexo
        {
            get
            {
                return ((string)(this["sodexo"]));
            }
            set
            {
                this["sodexo"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string multinet
        {
            get
            {
                return ((string)(this["multinet"]));
            }
            set
            {
                this["multinet"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string edenred
        {
            get
            {
                return ((string)(this["edenred"]));
            }
            set
            {
                this["edenred"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string metropol
        {
            get
            {
                return ((string)(this["metropol"]));
            }
            set
            {
                this["metropol"] = value;
            }
        }
    }
}
