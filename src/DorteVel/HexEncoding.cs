using System;
using System.Globalization;
using System.Text;

namespace DorteVel
{
    /// <summary>
    /// Converts between bytes and their two-digit hexadecimal text.
    /// </summary>
    static class HexEncoding
    {
        /// <summary>
        /// Two upper-case digits per byte, no separators: { 0x0A, 0xFF } gives "0AFF".
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Reads one or two hex digits, either case: "3f" gives 0x3F. Anything else throws FormatException.
        /// </summary>
        public static byte HexToByte(string hex)
        {
            if (hex == null || hex.Length < 1 || hex.Length > 2)
                throw new FormatException("Expected one or two hex digits: " + hex);
            return byte.Parse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }
    }
}
