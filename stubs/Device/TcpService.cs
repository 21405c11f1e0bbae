// Stand-in device for running the updater without hardware; not a real device.
// The TCP listener shared by the stand-in's HTTP and FTP servers: accepts connections on the
// unit's address and hands each to the server's own session on a thread of its own.
using System;
using System.Net.Sockets;
using System.Threading;

namespace StandInDevice
{
    internal abstract class TcpService : IDisposable
    {
        protected readonly Unit _unit;
        private readonly TcpListener _listener;
        private volatile bool _stopped;

        protected TcpService(Unit unit, int port, string name)
        {
            _unit = unit;
            _listener = new TcpListener(unit.Address, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = name }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }

        protected abstract void Session(TcpClient client);

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (_stopped)
                    {
                        return;
                    }

                    continue;
                }

                new Thread(() => Session(client)) { IsBackground = true }.Start();
            }
        }
    }
}
