// Stand-in device for running the updater without hardware; not a real device.
// Starts the units named on the command line (or passed to StandInDevices.Start) and serves
// them over HTTP, FTP and TFTP on loopback addresses until stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace StandInDevice
{
    /// <summary>
    /// A set of running stand-in units. Dispose stops every listener.
    /// </summary>
    public sealed class StandInDevices : IDisposable
    {
        public const int DefaultFtpPort = 21;
        public const int DefaultTftpPort = 69;

        private readonly List<IDisposable> _servers = new List<IDisposable>();

        private StandInDevices(IList<Unit> units)
        {
            Units = units;
        }

        public IList<Unit> Units { get; private set; }

        /// <summary>
        /// Starts one unit per argument, "TYPE:PORT[@ADDRESS][,key=value...]" (see Usage).
        /// FTP and TFTP listen on ftpPort/tftpPort of each address that has a Digi or EM unit.
        /// </summary>
        public static StandInDevices Start(IEnumerable<string> unitArgs, int ftpPort = DefaultFtpPort,
            int tftpPort = DefaultTftpPort, Action<string> log = null)
        {
            if (log == null)
            {
                log = s => Console.WriteLine("{0:HH:mm:ss.fff} {1}", DateTime.Now, s);
            }

            var units = unitArgs.Select(a => Unit.Parse(a, log)).ToList();
            if (units.Count == 0)
            {
                throw new ArgumentException("No units given.");
            }

            var devices = new StandInDevices(units);
            try
            {
                foreach (var unit in units)
                {
                    devices._servers.Add(new HttpServer(unit));
                }

                foreach (var byAddress in units.GroupBy(u => u.Address))
                {
                    var fileUnits = byAddress.Where(u => u.Kind == UnitKind.Digi || u.Kind == UnitKind.EM).ToList();
                    if (fileUnits.Count > 1)
                    {
                        throw new ArgumentException(string.Format(
                            "Only one Digi or EM unit can use FTP/TFTP on {0}.", byAddress.Key));
                    }

                    if (fileUnits.Count == 1)
                    {
                        devices._servers.Add(new FtpServer(fileUnits[0], ftpPort));
                        if (fileUnits[0].Kind == UnitKind.EM)
                        {
                            devices._servers.Add(new TftpServer(fileUnits[0], tftpPort));
                        }
                    }
                }
            }
            catch
            {
                devices.Dispose();
                throw;
            }

            return devices;
        }

        public void Dispose()
        {
            foreach (var server in _servers)
            {
                server.Dispose();
            }

            _servers.Clear();
        }

        public const string Usage =
@"Stand-in device for running the updater without hardware (not a real device).
usage: StandInDevice [--ftp-port=N] [--tftp-port=N] UNIT...
  UNIT = TYPE:PORT[@ADDRESS][,key=value...]
  TYPE = bb | digi | em1 | em2 | owl | qtz     ADDRESS defaults to 127.0.0.1
  keys: ver=VERSION   sw=SWTYPE (bb console-id, digi/em build-tag type, owl/qtz server word)
        oem=OEM (bb)  name=NAME (server name; an EM shows its model there)  mac=MAC
        boot=N (em bootldr-rev)  pver=V (owl/qtz PIC version)  dev0=TYPE (owl/qtz device 0)
        web=0 (GET / answers 404 until web data is uploaded)
        user=USER pass=PASS (required credentials; default: any are accepted)
  e.g. bb:18080 digi:18081@127.0.0.2 em1:18082@127.0.0.3 em2:18083@127.0.0.4 owl:18084 qtz:18085";
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int ftpPort = StandInDevices.DefaultFtpPort;
            int tftpPort = StandInDevices.DefaultTftpPort;
            var unitArgs = new List<string>();
            foreach (var arg in args)
            {
                if (arg.StartsWith("--ftp-port="))
                {
                    ftpPort = int.Parse(arg.Substring("--ftp-port=".Length));
                }
                else if (arg.StartsWith("--tftp-port="))
                {
                    tftpPort = int.Parse(arg.Substring("--tftp-port=".Length));
                }
                else if (arg.StartsWith("-"))
                {
                    Console.Error.WriteLine(StandInDevices.Usage);
                    return arg == "--help" || arg == "-h" ? 0 : 2;
                }
                else
                {
                    unitArgs.Add(arg);
                }
            }

            if (unitArgs.Count == 0)
            {
                Console.Error.WriteLine(StandInDevices.Usage);
                return 2;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var devices = StandInDevices.Start(unitArgs, ftpPort, tftpPort))
            {
                foreach (var unit in devices.Units)
                {
                    Console.WriteLine("stand-in {0}", unit.Describe());
                }

                stop.WaitOne();
            }

            return 0;
        }
    }
}
