namespace OEM_Dalneto.Properties
{
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// The OEM's logo and window icon. The art is not part of the source: both are blank
    /// placeholders embedded from OEM_Dalneto/Resources (a 1x1 transparent logo, a 16x16
    /// transparent icon).
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap dalneto_logo
        {
            get { return new Bitmap(Open("dalneto_logo.png")); }
        }

        internal static Icon dalneto
        {
            get { return new Icon(Open("dalneto.ico")); }
        }

        private static Stream Open(string name)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream("OEM_Dalneto.Properties." + name);
        }
    }
}
