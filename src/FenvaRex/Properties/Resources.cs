/*
 * Exposes each embedded binary image as a byte array by reading the manifest resource whose name
 * is the fixed prefix plus the property's own name. Every property read goes through GetBytes, so
 * each access reads the resource again and returns a new array; nothing is cached between calls.
 */
using System.IO;

namespace FenvaRex.Properties
{
    /// <summary>
    /// The binary resources the program carries: PIC images for plug-in modules and the EM
    /// migration and boot updater images. Each is an embedded file (src/FenvaRex/Resources)
    /// named FenvaRex.Resources.&lt;member name&gt;.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] EM_Migration_Code { get { return GetBytes("EM_Migration_Code"); } }
        internal static byte[] EM_Boot_Updater_v1 { get { return GetBytes("EM_Boot_Updater_v1"); } }
        internal static byte[] PIC_RSE_V603 { get { return GetBytes("PIC_RSE_V603"); } }
        internal static byte[] PIC_RSO_V103 { get { return GetBytes("PIC_RSO_V103"); } }
        internal static byte[] PIC_DM_V301 { get { return GetBytes("PIC_DM_V301"); } }
        internal static byte[] PIC_OWT_V100 { get { return GetBytes("PIC_OWT_V100"); } }
        internal static byte[] PIC_IOE_V111 { get { return GetBytes("PIC_IOE_V111"); } }
        internal static byte[] PIC_EC_HOST_V500_SN { get { return GetBytes("PIC_EC_HOST_V500_SN"); } }
        internal static byte[] PIC_EC_FAN_V300 { get { return GetBytes("PIC_EC_FAN_V300"); } }
        internal static byte[] PIC_RCM_DELTA_V504 { get { return GetBytes("PIC_RCM_DELTA_V504"); } }
        internal static byte[] PIC_RCM_DELTA_V604 { get { return GetBytes("PIC_RCM_DELTA_V604"); } }

        private static byte[] GetBytes(string name)
        {
            // The name must match the embedded file exactly; an unknown name gives a null stream,
            // so CopyTo then throws NullReferenceException instead of returning an empty array.
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("FenvaRex.Resources." + name))
            using (var bytes = new MemoryStream())
            {
                // Copying through a MemoryStream takes the whole resource whatever its length,
                // since a single Read on the stream need not return it all.
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
