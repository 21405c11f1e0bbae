/*
 * Starts the updater application. It sets up global exception handling and configures Windows
 * Forms rendering, then runs the main updater window with its titles and logo resources until that
 * window closes.
 */
namespace SollaVel
{
    using System;
    using System.Security.Permissions;
    using System.Windows.Forms;

    /// <summary>
    /// Application entry point.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        public static void Main()
        {
            try
            {
                GMExceptionManager.ExceptionManager.InitGlobal();
                Application.EnableVisualStyles();
                // Must run before any window is created, or Windows Forms throws.
                Application.SetCompatibleTextRenderingDefault(false);
                var config = new Updater.UpdaterConfig(
                    "PViQ POU Firmware Updater Tool",
                    "PViQ POU Firmware Updater Tool",
                    OEM_Dalneto.Properties.Resources.dalneto_logo,
                    OEM_Dalneto.Properties.Resources.dalneto);
                // Run blocks until the main window closes.
                Application.Run(new Updater.UpdaterMainWindow(config));
            }
            catch (Exception ex)
            {
                // Exceptions that propagate out of startup or Application.Run end here.
                GMExceptionManager.ExceptionManager.FatalExceptionHandler(ex);
            }
        }
    }
}
