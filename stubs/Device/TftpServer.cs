// Stand-in device for running the updater without hardware; not a real device.
// A minimal TFTP server for one EM unit: write requests (octet) only, each answered from a new
// port with ACK 0, then every 512-byte DATA block acknowledged until a shorter one ends the file.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInDevice
{
    internal sealed class TftpServer : IDisposable
    {
        private const int OpRead = 1, OpWrite = 2, OpData = 3, OpAck = 4, OpError = 5;
        private readonly Unit _unit;
        private readonly Socket _socket;
        private volatile bool _stopped;

        public TftpServer(Unit unit, int port)
        {
            _unit = unit;
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.Bind(new IPEndPoint(unit.Address, port));
            new Thread(ReceiveLoop) { IsBackground = true, Name = "tftp " + unit.Address }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _socket.Close();
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[1024];
            while (!_stopped)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = _socket.ReceiveFrom(buffer, ref remote);
                }
                catch (Exception)
                {
                    if (_stopped)
                    {
                        return;
                    }

                    continue;
                }

                if (length < 4 || buffer[0] != 0)
                {
                    continue;
                }

                int opcode = buffer[1];
                string[] fields = Encoding.ASCII.GetString(buffer, 2, length - 2).Split('\0');
                var client = (IPEndPoint)remote;
                if (opcode == OpWrite && fields.Length >= 2)
                {
                    new Thread(() => Receive(client, fields[0], fields[1].ToLowerInvariant())) { IsBackground = true }.Start();
                }
                else if (opcode == OpRead)
                {
                    // A read request always gets error 1, File not found, whatever file it names;
                    // a full TFTP server would send the file back in DATA blocks.
                    SendError(_socket, client, 1, "File not found");
                }
            }
        }

        private void Receive(IPEndPoint client, string fileName, string mode)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Bind(new IPEndPoint(_unit.Address, 0));
                    _unit.Log("TFTP WRQ {0} ({1}) from {2}", fileName, mode, client);
                    if (!_unit.TftpAvailable)
                    {
                        SendError(socket, client, 4, "TFTP not available on this firmware");
                        return;
                    }

                    // Only octet transfers are taken; netascii, the other mode TFTP defines, gets
                    // error 0 here instead of being converted.
                    if (mode != "octet")
                    {
                        SendError(socket, client, 0, "Only octet mode is supported");
                        return;
                    }

                    var file = new MemoryStream();
                    var packet = new byte[4 + 512 + 16];
                    ushort lastBlock = 0;
                    int timeouts = 0;
                    SendAck(socket, client, lastBlock);
                    socket.ReceiveTimeout = 1000;
                    while (true)
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int length;
                        try
                        {
                            length = socket.ReceiveFrom(packet, ref from);
                        }
                        catch (SocketException)
                        {
                            if (++timeouts > 10)
                            {
                                _unit.Log("TFTP transfer of {0} timed out after {1} bytes", fileName, file.Length);
                                return;
                            }

                            SendAck(socket, client, lastBlock);
                            continue;
                        }

                        // A packet from any other endpoint is dropped without reply, where TFTP
                        // answers it with error 5 (unknown transfer ID); an ERROR packet from the
                        // client is dropped too, so such a transfer ends only after the timeouts
                        // rather than at once.
                        if (!from.Equals(client) || length < 4 || packet[1] != OpData)
                        {
                            continue;
                        }

                        timeouts = 0;
                        var block = (ushort)(packet[2] << 8 | packet[3]);
                        if (block == (ushort)(lastBlock + 1))
                        {
                            file.Write(packet, 4, length - 4);
                            lastBlock = block;
                            SendAck(socket, client, block);
                            if (length - 4 < 512)
                            {
                                break;
                            }
                        }
                        else if (block == lastBlock)
                        {
                            SendAck(socket, client, block);
                        }
                    }

                    _unit.TftpStore(fileName, file.ToArray());
                }
            }
            catch (Exception e)
            {
                _unit.Log("TFTP transfer of {0} failed: {1}", fileName, e.Message);
            }
        }

        private static void SendAck(Socket socket, IPEndPoint client, ushort block)
        {
            socket.SendTo(new byte[] { 0, OpAck, (byte)(block >> 8), (byte)block }, client);
        }

        private static void SendError(Socket socket, IPEndPoint client, int code, string message)
        {
            var text = Encoding.ASCII.GetBytes(message);
            var packet = new byte[5 + text.Length];
            packet[1] = OpError;
            packet[3] = (byte)code;
            Array.Copy(text, 0, packet, 4, text.Length);
            socket.SendTo(packet, client);
        }
    }
}
