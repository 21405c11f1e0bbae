using System;
using System.Threading;
using System.Windows.Forms;

namespace DorteVel
{
    /// <summary>
    /// Loads a page in a hidden WebBrowser on a thread of its own (a WebBrowser needs an STA thread
    /// with a message loop) and raises Completed on that thread once the document has loaded.
    /// Dispose ends the loop and the browser.
    /// </summary>
    sealed class WebPagePump : IDisposable
    {
        private readonly Thread _thread;
        private readonly ManualResetEvent _ready = new ManualResetEvent(false);
        private ApplicationContext _context;
        private WebBrowser _browser;

        public event Action<WebBrowser> Completed;

        public WebPagePump()
        {
            _thread = new Thread(() =>
            {
                _browser = new WebBrowser { ScriptErrorsSuppressed = true };
                _browser.CreateControl();
                _browser.DocumentCompleted += (s, e) =>
                {
                    var handler = Completed;
                    if (handler != null)
                        handler(_browser);
                };
                _context = new ApplicationContext();
                _ready.Set();
                Application.Run(_context);
                _browser.Dispose();
            });
            _thread.IsBackground = true;
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            _ready.WaitOne();
        }

        public void Navigate(Uri url)
        {
            _browser.Invoke((MethodInvoker)(() => _browser.Navigate(url)));
        }

        public void Dispose()
        {
            if (_browser != null && _browser.IsHandleCreated)
                _browser.BeginInvoke((MethodInvoker)(() => _context.ExitThread()));
            else if (_context != null)
                _context.ExitThread();
        }
    }
}
