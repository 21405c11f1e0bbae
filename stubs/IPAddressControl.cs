// Stand-in for IPAddressControlLib.IPAddressControl, a third-party Windows Forms IP address box
// that no package serves. Not that control: a plain text box holding the address as dotted text
// ("..." when blank), with only the members Updater/IPEntry uses. AllowInternalTab and AutoHeight
// are kept for IPEntry's designer code; a single text box has no fields to tab between and takes
// its height from its font anyway.
using System;
using System.Windows.Forms;

namespace IPAddressControlLib
{
    internal class IPAddressControl : TextBox
    {
        public bool AllowInternalTab { get; set; }

        public bool AutoHeight { get; set; }

        /// <summary>
        /// The four fields of the dotted text; a blank field is 0. Throws FormatException when the
        /// text is not four dot-separated numbers of 0 to 255.
        /// </summary>
        public byte[] GetAddressBytes()
        {
            string[] fields = Text.Trim().Split('.');
            if (fields.Length != 4)
                throw new FormatException(String.Format("\"{0}\" is not an IP address.", Text));

            var bytes = new byte[4];
            for (int i = 0; i < 4; i++)
                bytes[i] = fields[i].Trim() == "" ? (byte)0 : Byte.Parse(fields[i].Trim());
            return bytes;
        }

        /// <summary>
        /// The address as dotted text, as typed.
        /// </summary>
        public override string ToString()
        {
            return Text.Trim();
        }
    }
}
