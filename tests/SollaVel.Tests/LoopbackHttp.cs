/*
 * Serves HTTP on a loopback port picked when the object is built, and answers each request with
 * whatever string the handler returns for it. A background thread takes one request at a time from
 * the listener, reads the whole body, calls the handler and writes the reply. Dispose closes the
 * listener, which makes the waiting GetContext throw and ends the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SollaVel.Tests
{
    /// <summary>
    /// A tiny HTTP server on 127.0.0.1 for tests: each request is answered by the handler, which
    /// gets the method, the path and query, and the body.
    /// </summary>
    internal sealed class LoopbackHttp : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackHttp(Func<HttpListenerRequest, string, string> handler)
        {
            // The port is found before the prefix is added, because HttpListener needs a concrete
            // port in its prefix.
            Port = FreePort();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Once Dispose has closed the listener, GetContext throws, and that is the
                    // thread's only way out of the loop.
                    try { ctx = _listener.GetContext(); }
                    catch { return; }
                    string body;
                    // ISO-8859-1 turns each byte into one char of the same value, so binary or
                    // CRLF content in a multipart body reaches the handler unchanged.
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.GetEncoding("ISO-8859-1")))
                        body = r.ReadToEnd();
                    // A null from the handler becomes an empty body.
                    byte[] reply = Encoding.ASCII.GetBytes(handler(ctx.Request, body) ?? "");
                    ctx.Response.ContentType = "text/html";
                    ctx.Response.ContentLength64 = reply.Length;
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped straight away, so
            // only the number is kept.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
