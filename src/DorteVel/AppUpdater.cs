/*
 * Checks a ClickOnce deployment for a newer version and, when the user agrees or the update is
 * mandatory, installs it and restarts the program. Every outcome is reported in a message box
 * captioned with the given application name. When the program was not network deployed, the check
 * only reports that, and SetUpdateMenuItemState takes the update entries out of a menu.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace DorteVel
{
    internal static class AppUpdater
    {
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Catch all exceptions and operations")]
        public static void CheckForUpdate( String appName )
        {
            if ( ApplicationDeployment.IsNetworkDeployed )
            {
                var deploy = ApplicationDeployment.CurrentDeployment;
                UpdateCheckInfo info;

                // Each of the three caught failures shows its reason and returns, so the user sees
                // a message instead of an exception; any other exception type from the check
                // reaches the caller.
                try
                {
                    info = deploy.CheckForDetailedUpdate();
                }

                catch ( DeploymentDownloadException dde )
                {
                    MessageBox.Show("The new version of the application cannot be downloaded at this time. \r\n\r\nPlease check your network connection, or try again later. Error: " + dde.Message, appName );
                    return;
                }
                catch ( InvalidDeploymentException ide )
                {
                    MessageBox.Show(@"Cannot check for a new version of the application. The ClickOnce deployment is corrupt. Please redeploy the application and try again. Error: " + ide.Message, appName );
                    return;
                }
                catch ( InvalidOperationException ioe )
                {
                    MessageBox.Show(@"This application cannot be updated. It is likely not a ClickOnce application. Error: " + ioe.Message, appName );
                    return;
                }

                // Iff the user approves the update, apply it and restart.

                if ( info.UpdateAvailable )
                {
                    var doUpdate = true;

                    // An optional update needs the user's OK; any other answer, including closing
                    // the box, leaves doUpdate false and nothing is installed.
                    if ( !info.IsUpdateRequired )
                    {
                        DialogResult dr = MessageBox.Show(@"An update is available. Would you like to update the application now?", @"Update Available", MessageBoxButtons.OKCancel );

                        if ( DialogResult.OK != dr )
                        {
                            doUpdate = false;
                        }
                    }
                    else
                    {
                        // Display a message that the app MUST reboot. Display the minimum required version.
                        string message = string.Format(@"This application has detected a mandatory update from your current version to version {0}. The application will now install the update and restart.", info.MinimumRequiredVersion );
                        // A mandatory update is only announced: the box has just an OK button, so
                        // doUpdate stays true and the install follows.
                        MessageBox.Show(message, @"Update Available", MessageBoxButtons.OK, MessageBoxIcon.Information );
                    }

                    if ( doUpdate )
                    {
                        try
                        {
                            // Update downloads and installs the new version; only a download
                            // failure is caught here, and any other exception from it reaches the
                            // caller.
                            deploy.Update();
                            MessageBox.Show(@"The application has been upgraded and will now restart.", appName );
                            // Starts a fresh process from the same executable path and ends this
                            // one with exit code 0, so nothing after these lines runs when the
                            // update succeeds.
                            System.Diagnostics.Process.Start( Application.ExecutablePath );
                            Environment.Exit( 0 );
                        }
                        catch ( DeploymentDownloadException dde )
                        {
                            MessageBox.Show("Cannot install the latest version of the application. \r\n\r\nPlease check your network connection, or try again later. Error: " + dde, appName );
                        }
                    }
                }
                else
                {
                    MessageBox.Show(@"No updates are available at this time.", appName );
                }
            }
            else
            {
                MessageBox.Show(@"Cannot check for updates because application is not network deployed.", appName );
            }
        }

        /// <summary>
        /// When the program is not network deployed, each item in updateItems is removed from
        /// menuItem's drop-down list; when it is, the menu is left unchanged.
        /// </summary>
        public static void SetUpdateMenuItemState( ToolStripMenuItem menuItem, IEnumerable<ToolStripItem> updateItems )
        {
            // If not ClickOnce deployed, remove items from the Help collection

            if ( !ApplicationDeployment.IsNetworkDeployed )
            {
                foreach ( ToolStripItem tsi in updateItems )
                {
                    menuItem.DropDownItems.Remove( tsi );
                }
            }
        }
    }
}
