namespace Updater.Properties
{
    /// <summary>
    /// The updater's user settings, read by UpdaterMainWindow and IPEntry and edited in SettingsPanel.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)global::System.Configuration.SettingsBase.Synchronized(new Settings());

        public Settings()
        {
        }

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// True until the settings of a previous version have been copied by Upgrade().
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CallUpgrade
        {
            get
            {
                return ((bool)(this["CallUpgrade"]));
            }
            set
            {
                this["CallUpgrade"] = value;
            }
        }

        /// <summary>
        /// Firmware updates run at once; twice as many units are searched at once.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4")]
        public uint MaxUserUpdateThreads
        {
            get
            {
                return ((uint)(this["MaxUserUpdateThreads"]));
            }
            set
            {
                this["MaxUserUpdateThreads"] = value;
            }
        }

        /// <summary>
        /// True: firmware is looked for in the program's folder; false: in UserFirmwareDirectory.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseLocalDirectory
        {
            get
            {
                return ((bool)(this["UseLocalDirectory"]));
            }
            set
            {
                this["UseLocalDirectory"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UserFirmwareDirectory
        {
            get
            {
                return ((string)(this["UserFirmwareDirectory"]));
            }
            set
            {
                this["UserFirmwareDirectory"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ScanFirmwareSubdirectories
        {
            get
            {
                return ((bool)(this["ScanFirmwareSubdirectories"]));
            }
            set
            {
                this["ScanFirmwareSubdirectories"] = value;
            }
        }

        /// <summary>
        /// Handed to the device factory as AllowPassiveMode: EM units that support passive FTP use it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UsePassiveModeFTP
        {
            get
            {
                return ((bool)(this["UsePassiveModeFTP"]));
            }
            set
            {
                this["UsePassiveModeFTP"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        public int DefaultHTTPPort
        {
            get
            {
                return ((int)(this["DefaultHTTPPort"]));
            }
            set
            {
                this["DefaultHTTPPort"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("443")]
        public int DefaultHTTPSPort
        {
            get
            {
                return ((int)(this["DefaultHTTPSPort"]));
            }
            set
            {
                this["DefaultHTTPSPort"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DefaultUseHTTPS
        {
            get
            {
                return ((bool)(this["DefaultUseHTTPS"]));
            }
            set
            {
                this["DefaultUseHTTPS"] = value;
            }
        }
    }
}
