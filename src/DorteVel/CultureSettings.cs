/*
 * Supplies one shared en-US CultureInfo, fetched on first read and cached in the static field for
 * all later reads.
 */
using System.Globalization;

namespace DorteVel
{
    static class CultureSettings
    {
        private static CultureInfo _culture;

        public static CultureInfo Culture
        {
            get
            {
                if (_culture == null)
                    _culture = CultureInfo.GetCultureInfo("EN-us");
                return _culture;
            }
        }
    }
}
