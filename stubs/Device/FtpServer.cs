// Stand-in device for running the updater without hardware; not a real device.
// A minimal FTP server for one unit (Digi or EM). Every reply is one short line sent with one
// write, because the updater reads each reply with a single 64-byte receive.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInDevice
{
    internal sealed class FtpServer : TcpService
    {
        private const int DataTimeoutMs = 60000;

        public FtpServer(Unit unit, int port) : base(unit, port, "ftp " + unit.Address)
        {
        }

        protected override void Session(TcpClient client)
        {
            TcpListener passive = null;
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    client.ReceiveTimeout = 120000;
                    if (!_unit.FtpAvailable)
                    {
                        Reply(stream, "421 Service not available");
                        return;
                    }

                    Reply(stream, "220 Stand-in FTP ready");
                    string user = null;
                    bool loggedIn = false;
                    IPEndPoint activeEndPoint = null;
                    string line;
                    while ((line = ReadLine(stream)) != null)
                    {
                        int space = line.IndexOf(' ');
                        string command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                        string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
                        _unit.Log("FTP {0}", command == "PASS" ? "PASS ****" : line);
                        switch (command)
                        {
                            case "USER":
                                user = argument;
                                loggedIn = false;
                                Reply(stream, "331 Password required");
                                break;
                            case "PASS":
                                loggedIn = user != null && (_unit.User == null || (user == _unit.User && argument == _unit.Password));
                                Reply(stream, loggedIn ? "230 Logged in" : "530 Login incorrect");
                                break;
                            case "TYPE":
                                // Any argument is accepted and nothing about the transfer changes,
                                // since RETR and STOR move the bytes as they are; a standard FTP
                                // server rejects an unknown type and converts line endings in
                                // ASCII type.
                                Reply(stream, "200 Type set to " + argument);
                                break;
                            case "PORT":
                                // An argument that is not six comma-separated numbers throws here
                                // and ends the session through the outer catch with no reply,
                                // where a standard server answers 501 and keeps the session open.
                                var n = argument.Split(',').Select(s => int.Parse(s.Trim())).ToArray();
                                activeEndPoint = new IPEndPoint(IPAddress.Parse(string.Join(".", n.Take(4))), n[4] * 256 + n[5]);
                                Reply(stream, "200 PORT command successful");
                                break;
                            case "PASV":
                                if (passive != null)
                                {
                                    passive.Stop();
                                }

                                passive = new TcpListener(_unit.Address, 0);
                                passive.Start();
                                int port = ((IPEndPoint)passive.LocalEndpoint).Port;
                                Reply(stream, string.Format("227 Entering Passive Mode ({0},{1},{2})",
                                    string.Join(",", _unit.Address.GetAddressBytes()), port / 256, port % 256));
                                break;
                            case "STOR":
                            case "RETR":
                                if (!loggedIn)
                                {
                                    Reply(stream, "530 Not logged in");
                                    break;
                                }

                                byte[] content = null;
                                if (command == "RETR" && (content = _unit.FtpRetrieve(argument)) == null)
                                {
                                    Reply(stream, "550 No such file");
                                    break;
                                }

                                Reply(stream, "150 Opening data connection");
                                TcpClient data;
                                try
                                {
                                    data = OpenData(passive, activeEndPoint);
                                }
                                catch (Exception e)
                                {
                                    _unit.Log("FTP data connection failed: {0}", e.Message);
                                    Reply(stream, "425 Cannot open data connection");
                                    break;
                                }
                                finally
                                {
                                    if (passive != null)
                                    {
                                        passive.Stop();
                                        passive = null;
                                    }
                                }

                                string result;
                                using (data)
                                {
                                    var dataStream = data.GetStream();
                                    data.ReceiveTimeout = DataTimeoutMs;
                                    if (command == "STOR")
                                    {
                                        var received = new MemoryStream();
                                        dataStream.CopyTo(received);
                                        result = _unit.FtpStore(argument, received.ToArray());
                                    }
                                    else
                                    {
                                        dataStream.Write(content, 0, content.Length);
                                        data.Client.Shutdown(SocketShutdown.Send);
                                        // Wait until the client has closed its side, so that the 226
                                        // reaches it after the 150 was read on its own.
                                        dataStream.CopyTo(Stream.Null);
                                        result = "226 Transfer complete";
                                    }
                                }

                                Reply(stream, result);
                                break;
                            case "QUIT":
                                Reply(stream, "221 Goodbye");
                                return;
                            default:
                                // Every command not listed above, NOOP included, gets 502, where a
                                // standard FTP server accepts NOOP and more.
                                Reply(stream, "502 Command not implemented");
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _unit.Log("FTP session ended: {0}", e.Message);
            }
            finally
            {
                if (passive != null)
                {
                    passive.Stop();
                }
            }
        }

        private static TcpClient OpenData(TcpListener passive, IPEndPoint activeEndPoint)
        {
            if (passive != null)
            {
                if (!passive.Server.Poll(DataTimeoutMs * 1000, SelectMode.SelectRead))
                {
                    throw new TimeoutException("No passive data connection");
                }

                return passive.AcceptTcpClient();
            }

            if (activeEndPoint == null)
            {
                throw new InvalidOperationException("No PORT or PASV given");
            }

            var client = new TcpClient(AddressFamily.InterNetwork);
            if (!client.ConnectAsync(activeEndPoint.Address, activeEndPoint.Port).Wait(DataTimeoutMs))
            {
                client.Close();
                throw new TimeoutException("Active data connection timed out");
            }

            return client;
        }

        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    return sb.ToString().TrimEnd('\r');
                }

                sb.Append((char)b);
            }

            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>One reply line in one write, kept within the client's 64-byte receive.</summary>
        private void Reply(Stream stream, string line)
        {
            // A longer reply loses everything past 62 characters, where a standard FTP server
            // always sends the whole line.
            if (line.Length > 62)
            {
                line = line.Substring(0, 62);
            }

            _unit.Log("FTP reply {0}", line);
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
