// Stand-in device for running the updater without hardware; not a real device.
// One unit's state (type, version, software type, OEM, ...) and what it makes of the images
// uploaded to it. Every answer is built from this state; an accepted image changes the state at
// once, as a unit reports after its reboot.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace StandInDevice
{
    public enum UnitKind
    {
        BlackBird,
        Digi,
        EM,
        Owl,
        Quetzal
    }

    /// <summary>
    /// One file as the unit received it.
    /// </summary>
    public sealed class Upload
    {
        public string Via { get; internal set; }
        public string Target { get; internal set; }
        public string FileName { get; internal set; }
        public byte[] Data { get; internal set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} ({3} bytes)", Via, Target, FileName, Data.Length);
        }
    }

    public sealed class Unit
    {
        private static readonly byte[] FlashMarker = { 0xDE, 0xAD, 0xFA, 0xCE };
        private const string BlackBirdBoundary = "\r\n----ROSAS--\r\n";
        private const string BlackBirdOverrideMarker = "[kx";
        private const string OverrideTag = "ALL";
        private const int TagLocationLimit = 1024;

        private readonly object _lock = new object();
        private readonly Action<string> _log;
        private readonly List<Upload> _uploads = new List<Upload>();
        private readonly Dictionary<string, string> _config = new Dictionary<string, string>
        {
            { "13", "" }, { "14", "" }, { "18", "" }, { "15", "" }
        };

        private string _version;
        private string _swType;
        private string _firmwareType;
        private string _oem;
        private string _name;
        private string _mac;
        private int _bootloaderRev;
        private bool _v2Loader;
        private string _picVersion;
        private string _device0Type;
        private string _buildDate = "";
        private bool _webPresent = true;

        private Unit(UnitKind kind, string typeName, IPAddress address, int httpPort, Action<string> log)
        {
            Kind = kind;
            TypeName = typeName;
            Address = address;
            HttpPort = httpPort;
            _log = log;
        }

        public UnitKind Kind { get; private set; }
        public string TypeName { get; private set; }
        public IPAddress Address { get; private set; }
        public int HttpPort { get; private set; }

        /// <summary>Credentials the unit requires; null accepts any.</summary>
        public string User { get; private set; }
        public string Password { get; private set; }

        public string Version { get { lock (_lock) return _version; } }
        public string SwType { get { lock (_lock) return _swType; } }
        public string Oem { get { lock (_lock) return _oem; } }
        public int BootloaderRev { get { lock (_lock) return _bootloaderRev; } }
        public bool WebPresent { get { lock (_lock) return _webPresent; } }
        public string BuildDate { get { lock (_lock) return _buildDate; } }

        /// <summary>Every file received, oldest first (a copy).</summary>
        public IList<Upload> Uploads { get { lock (_lock) return _uploads.ToList(); } }

        /// <summary>
        /// "TYPE:PORT[@ADDRESS][,key=value...]", e.g. "em2:18083@127.0.0.4,ver=2.10,boot=0".
        /// </summary>
        public static Unit Parse(string arg, Action<string> log)
        {
            var pieces = arg.Split(',');
            var m = Regex.Match(pieces[0], @"^(bb|digi|em1|em2|owl|qtz):(\d+)(?:@(.+))?$");
            if (!m.Success)
            {
                throw new ArgumentException("Bad unit argument: " + arg);
            }

            string type = m.Groups[1].Value;
            var address = m.Groups[3].Success ? IPAddress.Parse(m.Groups[3].Value) : IPAddress.Loopback;
            var options = new Dictionary<string, string>();
            foreach (var option in pieces.Skip(1))
            {
                int eq = option.IndexOf('=');
                if (eq <= 0)
                {
                    throw new ArgumentException("Bad unit option: " + option);
                }

                options[option.Substring(0, eq)] = option.Substring(eq + 1);
            }

            Func<string, string, string> opt = (key, dflt) =>
            {
                string v;
                return options.TryGetValue(key, out v) ? v : dflt;
            };

            var kind = type == "bb" ? UnitKind.BlackBird : type == "digi" ? UnitKind.Digi
                : type.StartsWith("em") ? UnitKind.EM : type == "owl" ? UnitKind.Owl : UnitKind.Quetzal;
            var unit = new Unit(kind, type, address, int.Parse(m.Groups[2].Value), log);
            byte[] ip = address.GetAddressBytes();
            unit._mac = opt("mac", string.Format("02:{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}",
                ip[1], ip[2], ip[3], unit.HttpPort >> 8, unit.HttpPort & 0xFF));
            unit._name = opt("name", "Stand-in " + type);
            unit._webPresent = opt("web", "1") != "0";
            unit.User = opt("user", null);
            unit.Password = opt("pass", unit.User == null ? null : "");
            switch (kind)
            {
                case UnitKind.BlackBird:
                    unit._version = opt("ver", "1.2.3");
                    unit._swType = opt("sw", "bb100").ToLowerInvariant();
                    unit._oem = opt("oem", "GM");
                    break;
                case UnitKind.Digi:
                    unit._version = opt("ver", "1.22");
                    unit._swType = opt("sw", "RSM_DPS");
                    break;
                case UnitKind.EM:
                    unit._v2Loader = type == "em2";
                    unit._version = opt("ver", unit._v2Loader ? "2.12" : "1.48");
                    unit._swType = opt("sw", "EM8/GM1");
                    unit._bootloaderRev = int.Parse(opt("boot", unit._v2Loader ? "1" : "0"));
                    break;
                default:
                    unit._version = opt("ver", kind == UnitKind.Owl ? "3.0.5" : "4.0.1");
                    unit._swType = opt("sw", "ODS");
                    unit._picVersion = opt("pver", "1.0.0");
                    unit._device0Type = opt("dev0", "ODS");
                    if (unit._swType.Length < 3)
                    {
                        throw new ArgumentException("Owl/Quetzal sw (server word) needs at least 3 letters: " + arg);
                    }

                    break;
            }

            unit._firmwareType = unit._swType;
            return unit;
        }

        public string Describe()
        {
            lock (_lock)
            {
                return string.Format("{0} http://{1}:{2}/ version={3} sw={4}{5}{6}", TypeName, Address, HttpPort,
                    _version, _swType, Kind == UnitKind.BlackBird ? " oem=" + _oem : "",
                    Kind == UnitKind.EM ? string.Format(" bootldr-rev={0} ftp={1} tftp={2}", _bootloaderRev, !_v2Loader, _v2Loader) : "");
            }
        }

        internal void Log(string format, params object[] args)
        {
            _log(string.Format("[{0} {1}:{2}] ", TypeName, Address, HttpPort) + string.Format(format, args));
        }

        private void Record(string via, string target, string fileName, byte[] data)
        {
            _uploads.Add(new Upload { Via = via, Target = target, FileName = fileName, Data = data });
            Log("received {0} {1} {2} ({3} bytes)", via, target, fileName, data.Length);
        }

        #region data.xml and pages

        public string DataXml()
        {
            lock (_lock)
            {
                var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<server");
                switch (Kind)
                {
                    case UnitKind.BlackBird:
                        Attr(sb, "name", _name);
                        Attr(sb, "console-id", _swType);
                        Attr(sb, "version", _version);
                        Attr(sb, "mac-address", _mac);
                        sb.Append("><devices>");
                        Device(sb, _swType.ToUpperInvariant(), "Main");
                        sb.Append("</devices></server>");
                        break;
                    case UnitKind.Digi:
                        Attr(sb, "name", _name);
                        Attr(sb, "console-id", "wxg");
                        Attr(sb, "mac-address", _mac);
                        sb.Append("/>");
                        break;
                    case UnitKind.EM:
                        Attr(sb, "name", _swType);
                        Attr(sb, "console-id", _v2Loader ? "em2" : "emx");
                        Attr(sb, "version", _version);
                        if (_v2Loader)
                        {
                            Attr(sb, "bootldr-rev", _bootloaderRev.ToString());
                        }

                        Attr(sb, "mac-address", _mac);
                        sb.Append("/>");
                        break;
                    default:
                        Attr(sb, "name", _name);
                        Attr(sb, "console-id", Kind == UnitKind.Owl ? "chh" : "qtz");
                        Attr(sb, "product-version", _version);
                        Attr(sb, "pversion", _picVersion);
                        Attr(sb, "mac-address", _mac);
                        sb.Append("><devices>");
                        Device(sb, _device0Type, _device0Type);
                        sb.Append("</devices></server>");
                        break;
                }

                return sb.Append("\r\n").ToString();
            }
        }

        private static void Attr(StringBuilder sb, string name, string value)
        {
            sb.AppendFormat(" {0}=\"{1}\"", name, SecurityElement.Escape(value));
        }

        private static void Device(StringBuilder sb, string type, string name)
        {
            sb.Append("<device index=\"0\" available=\"1\"");
            Attr(sb, "type", type);
            Attr(sb, "name", name);
            sb.Append("></device>");
        }

        /// <summary>The Server header an Owl or Quetzal sends ("WORD Embedded Web Server"); null for others.</summary>
        internal string ServerHeader
        {
            get
            {
                lock (_lock)
                {
                    return Kind == UnitKind.Owl || Kind == UnitKind.Quetzal ? _swType + " Embedded Web Server" : null;
                }
            }
        }

        internal bool Authorized(HttpRequest req)
        {
            if (User == null)
            {
                return true;
            }

            string auth;
            // The scheme must read exactly "Basic " with that case, while HTTP treats
            // authentication scheme names case-insensitively, so a header beginning "basic " is
            // refused here.
            if (!req.Headers.TryGetValue("Authorization", out auth) || !auth.StartsWith("Basic "))
            {
                return false;
            }

            try
            {
                string pair = Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                return pair == User + ":" + Password;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        internal HttpResponse Handle(HttpRequest req)
        {
            string path = req.Path.TrimStart('/').ToLowerInvariant();
            if (req.Method == "GET" && path == "data.xml")
            {
                return HttpResponse.Text(200, "text/xml", DataXml());
            }

            lock (_lock)
            {
                if (req.Method == "GET" && Kind == UnitKind.BlackBird && path == "fw.bin")
                {
                    return HttpResponse.Text(200, "text/plain", _oem);
                }

                if (!Authorized(req))
                {
                    return HttpResponse.Unauthorized(_name);
                }

                if (req.Method == "GET")
                {
                    return HandleGet(path, req);
                }

                if (req.Method == "POST")
                {
                    return HandlePost(path, req);
                }

                return HttpResponse.Text(405, "text/plain", "Method not allowed");
            }
        }

        private HttpResponse HandleGet(string path, HttpRequest req)
        {
            bool owlLike = Kind == UnitKind.Owl || Kind == UnitKind.Quetzal;
            if (owlLike && path == "merlin.html")
            {
                return Page(string.Format("<h1>{0}</h1><form action=\"/combine_upload\" method=\"post\" enctype=\"multipart/form-data\">" +
                    "<input type=\"file\" name=\"fw_image\"><input type=\"submit\" value=\"Upload\"></form>", Enc(_name)));
            }

            if (owlLike && path == "merlin.htm")
            {
                return Page(string.Format("<p>Firmware {0} built {1}</p><p>{2} files in the flash file system</p>",
                    Enc(_version), Enc(_buildDate), _webPresent ? 1 : 0));
            }

            if (!_webPresent)
            {
                return HttpResponse.Text(404, "text/html", "<html><body><h1>404 Not Found</h1><p>No web pages loaded</p></body></html>");
            }

            if (path == "" || path == "index.htm" || path == "index.html")
            {
                return Page(string.Format("<h1>{0}</h1><p>{1} firmware {2} ({3})</p>", Enc(_name), TypeName, Enc(_version), Enc(_swType)));
            }

            if (Kind == UnitKind.EM && !_v2Loader && (path == "config.htm" || path == "2"))
            {
                if (path == "2" && req.Query.ContainsKey("05"))
                {
                    foreach (var key in _config.Keys.ToList())
                    {
                        string value;
                        if (req.Query.TryGetValue(key, out value))
                        {
                            _config[key] = value;
                        }
                    }

                    Log("configuration saved: {0}", string.Join(" ", _config.Select(kv => kv.Key + "=" + kv.Value)));
                }

                var form = new StringBuilder("<form action=\"/2\" method=\"get\">");
                foreach (var kv in _config)
                {
                    form.AppendFormat("<input type=text name={0} value=\"{1}\">", kv.Key, Enc(kv.Value));
                }

                return Page(form.Append("<input type=submit name=05 value=\"Save Changes\"></form>").ToString());
            }

            return HttpResponse.Text(404, "text/html", "<html><body><h1>404 Not Found</h1></body></html>");
        }

        private HttpResponse HandlePost(string path, HttpRequest req)
        {
            switch (Kind)
            {
                case UnitKind.BlackBird:
                    if (path == "fwupload.htm")
                    {
                        return BlackBirdFirmware(req, path);
                    }

                    if (path == "mpfsupload")
                    {
                        return Mpfs(req, path, "i");
                    }

                    break;
                case UnitKind.EM:
                    if (_v2Loader && path == "mpfsupload")
                    {
                        return Mpfs(req, path, "file");
                    }

                    if (_v2Loader && path == "oemup.htm")
                    {
                        return OemData(req, path);
                    }

                    break;
                case UnitKind.Owl:
                case UnitKind.Quetzal:
                    if (path == "combine_upload")
                    {
                        return OwlFirmware(req, path);
                    }

                    if (path == "fw_upload")
                    {
                        return OwlFactoryImage(req, path);
                    }

                    if (path == "ffs_upload")
                    {
                        return OwlFlashFile(req, path);
                    }

                    break;
            }

            return HttpResponse.Text(404, "text/html", "<html><body><h1>404 Not Found</h1></body></html>");
        }

        private static HttpResponse Page(string body)
        {
            return HttpResponse.Text(200, "text/html", "<html><body>" + body + "</body></html>");
        }

        private static string Enc(string s)
        {
            return SecurityElement.Escape(s ?? "");
        }

        /// <summary>The file sent in the named multipart field, recorded; null when missing or empty.</summary>
        private byte[] Received(HttpRequest req, string path, string field)
        {
            var part = req.FilePart(field);
            if (part == null || part.Data.Length == 0)
            {
                Log("POST /{0}: no file in field \"{1}\"", path, field);
                return null;
            }

            Record("http", "/" + path + " " + field, part.FileName, part.Data);
            return part.Data;
        }

        #endregion

        #region uploads over HTTP

        private HttpResponse BlackBirdFirmware(HttpRequest req, string path)
        {
            byte[] data = Received(req, path, "fw_image");
            if (data == null)
            {
                return Page("<h2>No firmware image received</h2>");
            }

            // Text header as BBFirmware reads it: ";OEM-count", ";version", ";type", then ':' records.
            // An image that does not start with ';' is stored encoded; this stand-in reads plain images only.
            string head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 512));
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (data[0] != ';' || lines.Length < 4)
            {
                return Page("<h2>Unreadable firmware header</h2>");
            }

            string imageOem = null;
            if (head.Substring(1, Math.Min(3, head.Length - 1)) != BlackBirdOverrideMarker)
            {
                Match first = Regex.Match(lines[0], @"^;\s?(\w+)[-\s](\d+)");
                if (!first.Success)
                {
                    return Page("<h2>Unreadable firmware header</h2>");
                }

                imageOem = first.Groups[1].Value;
            }

            string version = lines[1].TrimStart(';');
            string type = lines[2].TrimStart(';');
            if (!Regex.IsMatch(version, @"^\d+\.\d+") || type.Length == 0)
            {
                return Page("<h2>Unreadable firmware header</h2>");
            }

            if (imageOem != null && imageOem != OverrideTag && imageOem != _oem)
            {
                return Page(string.Format("<h2>Firmware for {0} cannot be loaded on a {1} unit</h2>", Enc(imageOem), Enc(_oem)));
            }

            // A full image carries its web data after the first boundary marker.
            int boundary = Encoding.ASCII.GetString(data).IndexOf(BlackBirdBoundary, StringComparison.Ordinal);
            if (boundary >= 0 && data.Length > boundary + BlackBirdBoundary.Length)
            {
                _webPresent = true;
            }

            _version = version;
            _swType = type.ToLowerInvariant();
            Log("rebooting with firmware {0} {1}{2}", type, version, imageOem == null ? " (override image)" : "");
            return Page(string.Format("<h2>Firmware upload succeeded</h2><p>{0} {1}, restarting</p>", Enc(type), Enc(version)));
        }

        private HttpResponse Mpfs(HttpRequest req, string path, string field)
        {
            byte[] data = Received(req, path, field);
            if (data == null || data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "MPFS")
            {
                return Page("<h1>Remote Monitoring</h1><br><b>MPFS Failed: Incompatible images</b>");
            }

            _webPresent = true;
            return Page("<h1>Remote Monitoring</h1><br><b>MPFS Update Successful</b>");
        }

        private HttpResponse OemData(HttpRequest req, string path)
        {
            byte[] data = Received(req, path, "file");
            string model = data == null ? null : FindModelName(data);
            if (model == null)
            {
                return Page("<p>Firmware Update Error: OEM data not recognised</p>");
            }

            // The running firmware is either for one model ("EM8/GM1") or for a whole OEM ("GM").
            bool fits = _firmwareType.Contains("/")
                ? model == _firmwareType
                : Regex.Match(model, @"/([A-Za-z]+)").Groups[1].Value == _firmwareType;
            if (!fits)
            {
                return Page(string.Format("<p>Firmware Update Error: OEM data for another firmware ({0})</p>",
                    Enc(_firmwareType)));
            }

            _swType = model;
            Log("OEM data loaded for {0}", model);
            return Page(string.Format("<p>OEM data loaded: {0}</p>", Enc(model)));
        }

        /// <summary>
        /// oemdata.bin (MeterLayout.GetEMBinary) starts "OEM" 00 01 and holds the model name in a
        /// 26-byte field followed by its XML form (lower case, '-' and '/' as '_').
        /// </summary>
        private static string FindModelName(byte[] data)
        {
            if (data.Length < 7 || Encoding.ASCII.GetString(data, 0, 3) != "OEM" || data[3] != 0 || data[4] != 1)
            {
                return null;
            }

            for (int i = 5; i + 52 <= data.Length; i++)
            {
                string name = Field(data, i);
                if (name.Length > 0 && name.All(c => c > ' ' && c < 127)
                    && Field(data, i + 26) == name.Replace('-', '_').Replace('/', '_').ToLower())
                {
                    return name;
                }
            }

            return null;
        }

        private static string Field(byte[] data, int offset)
        {
            int end = offset;
            while (end < offset + 26 && data[end] != 0)
            {
                end++;
            }

            return Encoding.ASCII.GetString(data, offset, end - offset);
        }

        private HttpResponse OwlFirmware(HttpRequest req, string path)
        {
            byte[] data = Received(req, path, "fw_image");
            if (data == null || data.Length < 66 || !HasMarker(data, 3))
            {
                return Page("<h2>Upload failed</h2><p>Not a firmware package<br></p>");
            }

            // Bytes 0-2: the build tag (the firmware's type) or "ALL" on an override image; 35-65: build date.
            string tag = Encoding.ASCII.GetString(data, 0, 3);
            if (tag != OverrideTag && tag.ToUpperInvariant() != _swType.Substring(0, 3).ToUpperInvariant())
            {
                return Page(string.Format("<h2>Wrong company firmware</h2><p>{0} firmware cannot be loaded on a {1} unit<br></p>",
                    Enc(tag), Enc(_swType)));
            }

            string version = FindVersionText(data);
            if (version == null)
            {
                return Page("<h2>Upload failed</h2><p>No \"Version x.y.z\" text in the image<br></p>");
            }

            _version = version;
            _buildDate = Encoding.ASCII.GetString(data, 35, 31).Trim('\0');
            if (tag != OverrideTag)
            {
                _swType = tag;
            }

            Log("rebooting with firmware {0} {1} built {2}", tag, version, _buildDate);
            return Page(string.Format("<h2>Firmware upload succeeded</h2><p>{0} {1}, restarting<br></p>", Enc(tag), Enc(version)));
        }

        private HttpResponse OwlFactoryImage(HttpRequest req, string path)
        {
            byte[] data = Received(req, path, "fw_image");
            string version = null;
            if (data != null && data.Length >= 10 && Encoding.ASCII.GetString(data, 0, 10) == "OWL_MAJICK")
            {
                version = FindVersionText(data);
            }

            if (version == null)
            {
                return Page("<p>Image upload failed: not a factory image with \"Version x.y.z\" text</p>");
            }

            _version = version;
            Log("rebooting with factory image {0}", version);
            return Page(string.Format("<p>Image upload succeeded: {0}</p>", Enc(version)));
        }

        private HttpResponse OwlFlashFile(HttpRequest req, string path)
        {
            byte[] data = Received(req, path, "ffs_image");
            if (data == null || data.Length < 63 || !HasMarker(data, 0))
            {
                return Page("<p>Flash file upload failed: not a flash file</p>");
            }

            _buildDate = Encoding.ASCII.GetString(data, 32, 31).Trim('\0');
            _webPresent = true;
            Log("flash file built {0} loaded", _buildDate);
            return Page(string.Format("<p>Flash file upload succeeded: built {0}</p>", Enc(_buildDate)));
        }

        private static bool HasMarker(byte[] data, int offset)
        {
            return FlashMarker.Select((b, i) => data[offset + i] == b).All(x => x);
        }

        /// <summary>
        /// Owl and Quetzal images carry no version in their header (the package's readme.txt has it),
        /// so the stand-in looks for the readme's "Version x.y.z" text inside the image.
        /// </summary>
        private static string FindVersionText(byte[] data)
        {
            Match m = Regex.Match(Encoding.ASCII.GetString(data), @"Version\s+(\d\.\d+\.\d+\w*)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        #endregion

        #region FTP and TFTP

        /// <summary>Build tag "@@@version@@@swtype@@@" in the first 1024 bytes, read as DigiFirmware reads it.</summary>
        private static Match BuildTag(byte[] data)
        {
            string s = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, TagLocationLimit));
            return Regex.Match(s, @"@@@(\d\.\d\d+?\S{0,})@@@(\S.+)@@@");
        }

        private void ApplyBuildTag(Match tag)
        {
            _version = tag.Groups[1].Value;
            _firmwareType = tag.Groups[2].Value;
            if (Kind == UnitKind.Digi || _firmwareType.Contains("/"))
            {
                _swType = _firmwareType;
            }

            if (Kind == UnitKind.EM && !_version.StartsWith("1."))
            {
                _v2Loader = true;
            }

            Log("rebooting with firmware {0} {1}", _firmwareType, _version);
        }

        /// <summary>Digi, and an EM until it runs the v2 loader, answer FTP; others refuse it.</summary>
        internal bool FtpAvailable
        {
            get { lock (_lock) return Kind == UnitKind.Digi || (Kind == UnitKind.EM && !_v2Loader); }
        }

        /// <summary>Content of a file the unit gives out over FTP, or null.</summary>
        internal byte[] FtpRetrieve(string name)
        {
            lock (_lock)
            {
                return name == "app_desc" ? Encoding.ASCII.GetBytes("@@@" + _version + "@@@" + _swType + "@@@") : null;
            }
        }

        /// <summary>Takes a file stored over FTP; returns the reply line that ends the transfer.</summary>
        internal string FtpStore(string name, byte[] data)
        {
            lock (_lock)
            {
                Record("ftp", "STOR", name, data);
                Match tag = BuildTag(data);
                if (Kind == UnitKind.Digi)
                {
                    if (!tag.Success)
                    {
                        return "550 No build tag in image";
                    }

                    ApplyBuildTag(tag);
                    return "226 Transfer complete";
                }

                if (name.Contains("firmware.img"))
                {
                    if (tag.Success)
                    {
                        ApplyBuildTag(tag);
                    }
                    else
                    {
                        // A firmware.img with no build tag is the v1 to v2 migration code: the unit
                        // then runs the v2 loader with the new bootloader (TFTP, no FTP).
                        _v2Loader = true;
                        _bootloaderRev = 1;
                        Log("rebooting into the v2 loader (migration code)");
                    }

                    return "226 Transfer complete";
                }

                if (name.Contains("webdata"))
                {
                    if (data.Length == 0)
                    {
                        return "550 Empty web data";
                    }

                    _webPresent = true;
                }

                return "226 Transfer complete";
            }
        }

        internal bool TftpAvailable
        {
            get { lock (_lock) return Kind == UnitKind.EM && _v2Loader; }
        }

        /// <summary>Takes a file written over TFTP.</summary>
        internal void TftpStore(string name, byte[] data)
        {
            lock (_lock)
            {
                Record("tftp", "WRQ", name, data);
                Match tag = BuildTag(data);
                if (tag.Success)
                {
                    ApplyBuildTag(tag);
                }
                else if (name == "firmware.img")
                {
                    // The boot updater is sent as firmware.img and carries no build tag.
                    _bootloaderRev = 1;
                    Log("bootloader updated (bootldr-rev 1)");
                }
            }
        }

        #endregion
    }
}
