using System;

namespace GALVITEC.Controls
{
    /// <summary>
    /// Which Windows the program runs on. Both are false on other systems.
    /// </summary>
    internal static class NativeInterop
    {
        /// <summary>Windows XP (5.1) or later.</summary>
        public static bool IsWinXP
        {
            get { return IsWindowsAtLeast(new Version(5, 1)); }
        }

        /// <summary>Windows Vista (6.0) or later.</summary>
        public static bool IsWinVista
        {
            get { return IsWindowsAtLeast(new Version(6, 0)); }
        }

        private static bool IsWindowsAtLeast(Version version)
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= version;
        }
    }
}
