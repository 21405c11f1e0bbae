/*
 * Static front end that shows errors either as rows in one shared list window or as standalone
 * dialogs, and logs each report through a replaceable logger. Init must run first. It stores a
 * parent Control whose InvokeRequired and Invoke move calls onto its UI thread, and it clears
 * earlier windows. InitGlobal optionally hooks the unhandled exception events; these end in a
 * modal dialog and, for fatal errors, Application.Exit. Dialogs and the list stay in static fields
 * until Reset closes and disposes them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace GMExceptionManager
{
    internal static class ExceptionManager
    {
        /// <summary>
        /// Severity. Fatal makes GenericExceptionHandler exit the application, and Info is the only
        /// type that gets the information icon.
        /// </summary>
        public enum ErrorType
        {
            Info,
            Warning,
            Error,
            Fatal
        }

        public enum DisplayType
        {
            List,
            Form
        }

        /// <summary>
        /// Signature for the logging hook; from the exception handlers, excDetail is
        /// Exception.ToString().
        /// </summary>
        public delegate void ExceptionLogger(ErrorType errType, string excText, string excDetail);

        /// <summary>
        /// Starts as the no-op logger and is called without a null check; SetExceptionLogger keeps
        /// it non-null.
        /// </summary>
        internal static ExceptionLogger LogException = DummyLogger;
        /// <summary>
        /// Set by InitGlobal so a fatal shutdown knows to unhook the handlers.
        /// </summary>
        private static bool _globalInit;
        private static Control _parent;
        private static ExceptionListForm _listForm;
        /// <summary>
        /// Standalone dialogs created by Show with DisplayType.Form; they stay here, hidden after a
        /// user close, until Reset.
        /// </summary>
        private static readonly List<ExceptionForm> _excList = new List<ExceptionForm>();
        /// <summary>
        /// Held while the list form is created and filled.
        /// </summary>
        private static readonly Object _addItemLock = new Object();

        public static void Init(Control parent, ExceptionLogger logger = null)
        {
            // The parent must be stored before Reset, since Reset calls CheckParent.
            _parent = parent;
            Reset();
            SetExceptionLogger(logger);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand,
                        Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
        public static void InitGlobal()
        {
            // UI-thread exceptions go to ThreadException; unhandled exceptions from other threads
            // go to the AppDomain event.
            Application.ThreadException += FatalThreadExceptionHandler;
            // SetUnhandledExceptionMode only succeeds before the first window is created, so
            // InitGlobal belongs at startup.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            AppDomain.CurrentDomain.UnhandledException += FatalNonThreadExceptionHandler;
            _globalInit = true;
        }

        public static void Reset()
        {
            CheckParent();
            // Invoke blocks until the re-entered call finishes on the parent's thread, so the
            // cleanup below runs there.
            if (_parent.InvokeRequired)
            {
                Action act = Reset;
                _parent.Invoke(act);
                return;
            }

            if (_listForm != null)
            {
                _listForm.Close();
                _listForm.Dispose();
                _listForm = null;
            }

            // Each tracked dialog is closed and disposed, then the list is cleared so the next
            // Show starts empty.
            foreach (var exc in _excList)
            {
                exc.Close();
                exc.Dispose();
            }
            _excList.Clear();
        }

        /// <summary>
        /// portName only feeds the title of a standalone dialog or the list's port column; for Form
        /// with no port name, the dialog keeps its designer title.
        /// </summary>
        public static void Show(DisplayType dType, ErrorType errType, string excText, string excDetail, string portName = null)
        {
            switch (dType)
            {
                case DisplayType.List:
                    AddExceptionToListForm(portName, errType, excText, excDetail);
                    break;
                case DisplayType.Form:
                    string title = String.IsNullOrEmpty(portName) ? String.Empty : String.Format("{0} Error", portName);
                    ShowSingleException(title, errType, excText, excDetail);
                    break;
            }
        }

        private static void ShowSingleException(string title, ErrorType errType, string excText, string excDetail)
        {
            CheckParent();
            if (_parent.InvokeRequired)
            {
                Action<string, ErrorType, string, string> act = ShowSingleException;
                _parent.Invoke(act, title, errType, excText, excDetail);
                return;
            }

            // Logs here and passes excLogged true so the constructor does not log a second time.
            LogException(errType, excText, excDetail);
            var exc = new ExceptionForm(title, errType, excText, excDetail, false, excLogged: true);
            _excList.Add(exc);
            exc.Show();
        }

        private static void AddExceptionToListForm(string portName, ErrorType errType, string excText, string excDetail)
        {
            CheckParent();
            if (_parent.InvokeRequired)
            {
                Action<string, ErrorType, string, string> act = AddExceptionToListForm;
                _parent.Invoke(act, portName, errType, excText, excDetail);
                return;
            }

            // Creates and shows the single list form on first use; after Reset disposes it, the
            // next report makes a new one.
            lock(_addItemLock)
            {
                if (_listForm == null)
                {
                    _listForm = new ExceptionListForm();
                    _listForm.Show();
                }
                _listForm.AddExceptionToList(portName, errType, excText, excDetail);
                LogException(errType, excText, excDetail);
            }
        }

        /// <summary>
        /// Returns false when nothing has been added since the last Reset, so there is no list to
        /// show. This check reads the field on the calling thread, before any marshalling.
        /// </summary>
        public static bool DisplayExceptionList()
        {
            if (_listForm == null)
            {
                return false;
            }
            if (_parent.InvokeRequired)
            {
                Func<bool> act = DisplayExceptionList;
                return (bool)_parent.Invoke(act);
            }

            // Show the exception list...
            _listForm.Show();
            return true;
        }

        public static void ShowNonFatalException(Exception e, ErrorType errorType)
        {
            // If user sent in a fatal error...
            if (errorType == ErrorType.Fatal)
            {
                // A Fatal type here would close the application, so it is downgraded to Error and
                // the original is kept as InnerException; the dialog's detail box then lists both
                // stack traces.
                e = new ArgumentException("Fatal error sent to non-fatal exception handler:", "errorType", e);
                errorType = ErrorType.Error;
            }
            GenericExceptionHandler(e, errorType);
        }

        public static void FatalExceptionHandler(Exception e)
        {
            GenericExceptionHandler(e, ErrorType.Fatal);
        }

        /// <summary>
        /// Heading text for ErrorTypeLabel; a value outside the four cases yields an empty string.
        /// </summary>
        internal static string ErrorString(ErrorType errType)
        {
            var result = String.Empty;
            switch (errType)
            {
                case ErrorType.Warning:
                    result = "Warning...";
                    break;
                case ErrorType.Error:
                    result = "Error!";
                    break;
                case ErrorType.Fatal:
                    result = "Fatal Error!!";
                    break;
                case ErrorType.Info:
                    result = "Details:";
                    break;
            }
            return result;
        }

        // ********************
        // *** Helper functions
        // ********************
        public static void SetExceptionLogger(ExceptionLogger logger = null)
        {
            // Null restores the no-op logger, keeping LogException callable.
            if (logger == null)
            {
                logger = DummyLogger;
            }
            LogException = logger;
        }

        internal static void DummyLogger(ErrorType errType, string excText, string excDetail) { }

        private static void CheckParent()
        {
            // Throws when Init has not stored a parent.
            if (_parent == null)
            {
                throw new InvalidOperationException("Attempt to use ExceptionManager class before calling Init().");
            }
        }

        // ***********************
        // *** Exception Handlers
        // ***********************
        private static void FatalThreadExceptionHandler(object sender, ThreadExceptionEventArgs t)
        {
            FatalExceptionHandler(t.Exception);
        }

        private static void FatalNonThreadExceptionHandler(object sender, UnhandledExceptionEventArgs u)
        {
            FatalExceptionHandler((Exception)u.ExceptionObject);
        }

        /// <summary>
        /// Logs, then shows a modal dialog built from the exception. ShowDialog makes the form
        /// Modal, so its FormClosing lets it close, and the using block disposes it.
        /// </summary>
        private static void GenericExceptionHandler(Exception e, ErrorType errorType)
        {
            try
            {
                LogException(errorType, e.Message, e.ToString());

                using (var excForm = new ExceptionForm(DorteVel.AssemblyInfo.AssemblyTitle + " Error", errorType, e))
                {
                    excForm.ShowDialog();
                }
            }
            catch (Exception handlerException)
            {
                // Reached if logging or the dialog itself throws; a plain message box reports that
                // failure instead.
                MessageBox.Show(handlerException.Message + "\n\nStack Trace:\n" + handlerException.StackTrace,
                                DorteVel.AssemblyInfo.AssemblyTitle + " Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            finally
            {
                // If the error was fatal... shut 'er down!
                if (errorType == ErrorType.Fatal)
                {
                    // Unhooking first keeps an exception raised during shutdown from re-entering
                    // this handler.
                    if (_globalInit)
                    {
                        Application.ThreadException -= FatalThreadExceptionHandler;
                        AppDomain.CurrentDomain.UnhandledException -= FatalNonThreadExceptionHandler;
                    }
                    Application.Exit();
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        static extern bool AllocConsole();
    }
}
