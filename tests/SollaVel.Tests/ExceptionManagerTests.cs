/*
 * Checks ExceptionManager's dialogs when they are driven from worker threads while a window runs
 * its message loop on another thread, started by UpdaterTests.ShowOnItsOwnThread. The first test
 * shows a non-fatal error from a worker, closes the dialog and checks that the window is enabled
 * again. The second shows the error list, hides it and has a worker display it again. Window state
 * is read only through Invoke, because the controls belong to their UI thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GMExceptionManager;
using Xunit;

namespace SollaVel.Tests
{
    public class ExceptionManagerTests
    {
        [Fact]
        public void ClosingTheErrorDialogOfAWorkerThreadEnablesTheWindowAgain()
        {
            Form window = null;
            var ui = UpdaterTests.ShowOnItsOwnThread(() => window = new Form());

            // As FindFirmware reports a package it cannot read: from its own thread, while the window runs.
            var worker = new Thread(() => ExceptionManager.ShowNonFatalException(new Exception("Unreadable package"), ExceptionManager.ErrorType.Error));
            worker.Start();
            Form dialog = null;
            // Polls up to 100 times at 100 ms, about 10 s, until the dialog exists and is visible;
            // the assert after the loop fails if it never appears.
            for (int i = 0; i < 100 && (dialog == null || !dialog.Visible); i++)
            {
                Thread.Sleep(100);
                dialog = Application.OpenForms.OfType<ExceptionForm>().FirstOrDefault();
            }
            Assert.NotNull(dialog);
            // The click is posted onto the dialog's own thread; the worker's call returns only
            // once the dialog closes, which Join then checks.
            dialog.BeginInvoke(new Action(() => ((Button)dialog.Controls.Find("CloseButton", true).Single()).PerformClick()));
            Assert.True(worker.Join(10000));

            Assert.True((bool)window.Invoke(new Func<bool>(() => window.Enabled)));
            window.Invoke(new Action(window.Close));
            ui.Join(10000);
        }

        [Fact]
        public void TheErrorListShowsAgainWhenAWorkerThreadAsksForIt()
        {
            Form window = null;
            UpdaterTests.ShowOnItsOwnThread(() => window = new Form());
            // Init must come before Show; the finally block calls Reset so that later tests do not
            // inherit this window or the list.
            ExceptionManager.Init(window);
            try
            {
                // A port's error comes from its worker thread; the user then hides the list.
                ExceptionManager.Show(ExceptionManager.DisplayType.List, ExceptionManager.ErrorType.Error, "No answer", "Timed out", "COM1");
                var list = Application.OpenForms.OfType<ExceptionListForm>().Single();
                // Hiding goes through Invoke on the list's thread, because the list was created
                // from the test thread's Show call.
                list.Invoke(new Action(list.Hide));

                bool shown = false;
                var worker = new Thread(() => shown = ExceptionManager.DisplayExceptionList()) { IsBackground = true };
                worker.Start();
                Assert.True(worker.Join(10000));
                // DisplayExceptionList must report true and actually make the hidden list visible
                // again.
                Assert.True(shown);
                Assert.True((bool)list.Invoke(new Func<bool>(() => list.Visible)));
            }
            finally
            {
                ExceptionManager.Reset();
                window.Invoke(new Action(window.Close));
            }
        }
    }
}
