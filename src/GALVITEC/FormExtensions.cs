using System.Drawing;
using System.Windows.Forms;

namespace GALVITEC
{
    internal static class FormExtensions
    {
        /// <summary>
        /// Centres the form over its owner, else over its parent, else on the screen it is on.
        /// </summary>
        public static void CenterOwnerOrParent(this Form f)
        {
            Control over = f.Owner ?? f.Parent;
            Rectangle area = over != null ? over.Bounds : Screen.FromControl(f).WorkingArea;
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(area.Left + (area.Width - f.Width) / 2, area.Top + (area.Height - f.Height) / 2);
        }
    }
}
