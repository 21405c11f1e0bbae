// Stand-in device for running the updater without hardware; not a real device.
// A minimal HTTP/1.0-1.1 server (one request per connection) on a unit's address and port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandInDevice
{
    internal sealed class HttpServer : TcpService
    {
        public HttpServer(Unit unit) : base(unit, unit.HttpPort, "http " + unit.HttpPort)
        {
        }

        protected override void Session(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    client.ReceiveTimeout = 60000;
                    client.SendTimeout = 60000;
                    var request = HttpRequest.Read(stream);
                    if (request == null)
                    {
                        return;
                    }

                    HttpResponse response;
                    try
                    {
                        response = _unit.Handle(request);
                    }
                    catch (Exception e)
                    {
                        response = HttpResponse.Text(500, "text/plain", e.Message);
                    }

                    _unit.Log("{0} {1} -> {2}", request.Method, request.Target, response.Status);
                    response.Write(stream, _unit.ServerHeader);
                    client.Client.Shutdown(SocketShutdown.Send);
                }
            }
            catch (Exception e)
            {
                _unit.Log("HTTP connection failed: {0}", e.Message);
            }
        }
    }

    internal sealed class HttpRequest
    {
        private static readonly byte[] HeaderEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
        private List<FormPart> _parts;

        public string Method { get; private set; }
        public string Target { get; private set; }
        public string Path { get; private set; }
        public Dictionary<string, string> Query { get; private set; }
        public Dictionary<string, string> Headers { get; private set; }
        public byte[] Body { get; private set; }

        /// <summary>Reads one request; null if the peer closed before sending one.</summary>
        public static HttpRequest Read(Stream stream)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int headerEnd;
            while ((headerEnd = IndexOf(buffer.GetBuffer(), (int)buffer.Length, HeaderEnd, 0)) < 0)
            {
                int n = stream.Read(chunk, 0, chunk.Length);
                if (n <= 0)
                {
                    return null;
                }

                buffer.Write(chunk, 0, n);
                if (buffer.Length > 1 << 20)
                {
                    throw new InvalidDataException("Request header too long");
                }
            }

            byte[] raw = buffer.ToArray();
            string[] lines = Encoding.ASCII.GetString(raw, 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            var request = new HttpRequest
            {
                Method = first[0].ToUpperInvariant(),
                Target = first.Length > 1 ? first[1] : "/",
                Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                Query = new Dictionary<string, string>()
            };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            string target = request.Target;
            var absolute = Regex.Match(target, @"^https?://[^/]*(/.*)?$");
            if (absolute.Success)
            {
                target = absolute.Groups[1].Success ? absolute.Groups[1].Value : "/";
            }

            int q = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            if (q >= 0)
            {
                foreach (var pair in target.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string key = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                    // Uri.UnescapeDataString leaves '+' as it is, so a+b stays a+b instead of
                    // becoming "a b" as standard form decoding would give.
                    request.Query[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }

            var rest = new MemoryStream();
            rest.Write(raw, headerEnd + 4, raw.Length - headerEnd - 4);
            string value;
            if (request.Headers.TryGetValue("Transfer-Encoding", out value) && value.ToLowerInvariant().Contains("chunked"))
            {
                request.Body = ReadChunked(stream, rest);
            }
            else
            {
                // A Content-Length that is not a number throws from long.Parse, outside the
                // handler's try, so the connection closes without any response, where a standard
                // server answers 400.
                long length = request.Headers.TryGetValue("Content-Length", out value) ? long.Parse(value) : 0;
                while (rest.Length < length)
                {
                    int n = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, length - rest.Length));
                    if (n <= 0)
                    {
                        throw new EndOfStreamException("Request body cut short");
                    }

                    rest.Write(chunk, 0, n);
                }

                request.Body = rest.ToArray();
            }

            return request;
        }

        private static byte[] ReadChunked(Stream stream, MemoryStream start)
        {
            var input = new MemoryStream(start.ToArray());
            var body = new MemoryStream();
            Func<int> next = () =>
            {
                int b = input.ReadByte();
                return b >= 0 ? b : stream.ReadByte();
            };
            Func<string> readLine = () =>
            {
                var sb = new StringBuilder();
                int b;
                while ((b = next()) >= 0 && b != '\n')
                {
                    if (b != '\r')
                    {
                        sb.Append((char)b);
                    }
                }

                return sb.ToString();
            };
            while (true)
            {
                string sizeLine = readLine().Split(';')[0].Trim();
                int size = Convert.ToInt32(sizeLine.Length == 0 ? "0" : sizeLine, 16);
                if (size == 0)
                {
                    while (readLine().Length > 0)
                    {
                    }

                    return body.ToArray();
                }

                for (int i = 0; i < size; i++)
                {
                    int b = next();
                    if (b < 0)
                    {
                        throw new EndOfStreamException("Chunked body cut short");
                    }

                    body.WriteByte((byte)b);
                }

                readLine();
            }
        }

        /// <summary>The part of a multipart/form-data body with this field name, or null.</summary>
        public FormPart FilePart(string field)
        {
            if (_parts == null)
            {
                _parts = ParseMultipart();
            }

            return _parts.Find(p => p.Name == field);
        }

        private List<FormPart> ParseMultipart()
        {
            var parts = new List<FormPart>();
            string contentType;
            if (!Headers.TryGetValue("Content-Type", out contentType))
            {
                return parts;
            }

            Match b = Regex.Match(contentType, @"boundary=""?([^"";]+)""?");
            // StartsWith compares case-sensitively here, so a type written as Multipart/Form-Data
            // yields no parts, although HTTP media types are case-insensitive.
            if (!contentType.StartsWith("multipart/form-data") || !b.Success)
            {
                return parts;
            }

            byte[] delimiter = Encoding.ASCII.GetBytes("--" + b.Groups[1].Value);
            byte[] nextDelimiter = Encoding.ASCII.GetBytes("\r\n--" + b.Groups[1].Value);
            int pos = IndexOf(Body, Body.Length, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (start + 2 > Body.Length || (Body[start] == '-' && Body[start + 1] == '-'))
                {
                    break;
                }

                start += 2;
                int end = IndexOf(Body, Body.Length, nextDelimiter, start);
                int headerEnd = IndexOf(Body, Body.Length, HeaderEnd, start);
                if (end < 0 || headerEnd < 0 || headerEnd > end)
                {
                    break;
                }

                string headers = Encoding.UTF8.GetString(Body, start, headerEnd - start);
                var data = new byte[end - headerEnd - 4];
                Array.Copy(Body, headerEnd + 4, data, 0, data.Length);
                parts.Add(new FormPart
                {
                    Name = Regex.Match(headers, @"[;\s]name=""([^""]*)""").Groups[1].Value,
                    FileName = Regex.Match(headers, @"filename=""([^""]*)""").Groups[1].Value,
                    Data = data
                });
                pos = end + 2;
            }

            return parts;
        }

        private static int IndexOf(byte[] haystack, int length, byte[] needle, int from)
        {
            for (int i = from; i + needle.Length <= length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j])
                {
                    j++;
                }

                if (j == needle.Length)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    internal sealed class FormPart
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }

    internal sealed class HttpResponse
    {
        public int Status { get; private set; }
        public string ContentType { get; private set; }
        public byte[] Body { get; private set; }
        public string Realm { get; private set; }

        public static HttpResponse Text(int status, string contentType, string body)
        {
            return new HttpResponse { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(body) };
        }

        public static HttpResponse Unauthorized(string realm)
        {
            var r = Text(401, "text/html", "<html><body><h1>401 Unauthorized</h1></body></html>");
            r.Realm = realm;
            return r;
        }

        public void Write(Stream stream, string server)
        {
            var head = new StringBuilder();
            // Every response claims HTTP/1.0 and closes the connection, whatever version the
            // request named; a standard HTTP/1.1 server keeps the connection open for further
            // requests unless told otherwise.
            head.AppendFormat("HTTP/1.0 {0} {1}\r\n", Status, Reason(Status));
            head.AppendFormat("Content-Type: {0}\r\n", ContentType);
            head.AppendFormat("Content-Length: {0}\r\n", Body.Length);
            if (server != null)
            {
                head.AppendFormat("Server: {0}\r\n", server);
            }

            if (Realm != null)
            {
                head.AppendFormat("WWW-Authenticate: Basic realm=\"{0}\"\r\n", Realm);
            }

            head.Append("Connection: close\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(Body, 0, Body.Length);
            stream.Flush();
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 401: return "Unauthorized";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                // Any status without its own case, such as 400 or 403, gets this phrase, so the
                // line reads "403 Internal Server Error" where a standard server sends "403
                // Forbidden".
                default: return "Internal Server Error";
            }
        }
    }
}
