using System.Windows.Forms;

namespace GALVITEC
{
    /// <summary>
    /// Shows or hides the wait cursor on every window of the application.
    /// </summary>
    internal static class HourGlass
    {
        public static void SetHourGlassState(bool active)
        {
            Application.UseWaitCursor = active;
        }
    }
}
