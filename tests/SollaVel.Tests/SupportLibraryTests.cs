/*
 * Tests the support library's network clients, collection helpers, threading helpers, version
 * ordering and file helpers. The HTTP tests run against LoopbackHttp. The FTP and TFTP tests run
 * against hand-written servers on loopback sockets, each running as a task beside the client call.
 * Those tasks answer in a fixed order, so the client must send its commands in the order the
 * script expects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BriveVex;
using DorteVel;
using DorteVel.CheckSum;
using DorteVel.Collections.Generic;
using GALVITEC;
using RenroTor;
using Xunit;

namespace SollaVel.Tests
{
    using Units = List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>;

    public class SupportLibraryTests
    {
        /// <summary>
        /// Takes the strings as user and password pairs in order, so Unit("h", "a", "1", "b", "2")
        /// gives credentials a/1 and b/2; the port is always 80.
        /// </summary>
        private static SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>> Unit(string host, params string[] userPass)
        {
            var creds = new List<NetworkCredential>();
            for (int i = 0; i < userPass.Length; i += 2)
                creds.Add(new NetworkCredential(userPass[i], userPass[i + 1]));
            return new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(new NetworkLocation(host, 80), creds);
        }

        [Fact]
        public void HttpGetSendsQueryAndCredentialsAndReturnsTheBody()
        {
            string seenAuth = null, seenQuery = null;
            using (var server = new LoopbackHttp((req, body) =>
            {
                seenAuth = req.Headers["Authorization"];
                seenQuery = req.Url.Query;
                // With no Authorization header the reply body is empty, so the console-id assert
                // shows that the credentials were sent.
                return seenAuth == null ? null : "<server console-id=\"bb100\"/>";
            }))
            {
                int index;
                var vars = new List<HTTP.PostVariable> { new HTTP.PostVariable("a", "1 2") };
                var reply = HTTP.SendGet(new NetworkLocation("127.0.0.1", (ulong)server.Port), "data.xml", 10,
                    new List<NetworkCredential> { new NetworkCredential("admin", "pw") }, out index, null, vars);

                Assert.Equal(HttpStatusCode.OK, reply.Code);
                Assert.Contains("console-id=\"bb100\"", reply.Response);
                // The space in "1 2" must go out as %20 and not as '+'.
                Assert.Equal("?a=1%202", seenQuery);
            }
        }

        [Fact]
        public void HttpMultipartUploadCarriesTheFileAndTheFields()
        {
            string seenBody = null, seenType = null, seenPath = null;
            using (var server = new LoopbackHttp((req, body) =>
            {
                seenBody = body;
                seenType = req.ContentType;
                seenPath = req.Url.AbsolutePath;
                return "Upload succeeded";
            }))
            {
                // The image holds CR LF pairs, and they must show up in the received body byte for
                // byte.
                byte[] image = Encoding.ASCII.GetBytes(";GM-1\r\n;2.10.3\r\n");
                var reply = HTTP.UploadFile(image, "firmware.bb1", new NetworkLocation("127.0.0.1", (ulong)server.Port),
                    "fwupload.htm", "fw_image", null, new List<HTTP.PostVariable> { new HTTP.PostVariable("mode", "1") });

                Assert.Equal(HttpStatusCode.OK, reply.Code);
                Assert.Contains("succeeded", reply.Response);
                Assert.Equal("/fwupload.htm", seenPath);
                Assert.StartsWith("multipart/form-data", seenType);
                Assert.Contains("name=\"fw_image\"; filename=\"firmware.bb1\"", seenBody);
                Assert.Contains(";GM-1\r\n;2.10.3\r\n", seenBody);
                Assert.Contains("name=\"mode\"", seenBody);
            }
        }

        [Fact]
        public void HttpReportsATimeoutAsACodeInsteadOfThrowing()
        {
            // The listener is started but never accepts. The connection sits in the backlog and no
            // reply ever comes, so SendGet must return RequestTimeout instead of throwing.
            var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                int index;
                var reply = HTTP.SendGet(new NetworkLocation("127.0.0.1", (ulong)((IPEndPoint)silent.LocalEndpoint).Port),
                    "data.xml", 1, null, out index);
                Assert.Equal(HttpStatusCode.RequestTimeout, reply.Code);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public async Task FtpBuildTagIsTheWholeTagEvenWhenItArrivesInPieces()
        {
            // The FTP control port is fixed at 21, so the server takes a loopback address of its
            // own to bind 21 without clashing with other listeners.
            var address = IPAddress.Parse("127.0.54.21");
            var control = new TcpListener(address, 21);
            control.Start();
            var unit = Task.Factory.StartNew(() =>
            {
                using (var client = control.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var commands = new StreamReader(stream, Encoding.ASCII);
                    Action<string> reply = line => { var b = Encoding.ASCII.GetBytes(line + "\r\n"); stream.Write(b, 0, b.Length); };
                    reply("220 ready");
                    // Each command line read gets the next scripted reply, whatever the command
                    // says. The client must send its login and binary-type commands in this order.
                    foreach (var answer in new[] { "331 password", "230 logged in", "200 binary" })
                    {
                        commands.ReadLine();
                        reply(answer);
                    }

                    commands.ReadLine();
                    var listener = new TcpListener(address, 0);
                    listener.Start();
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    // The data port is sent as a high byte and a low byte. For example, port 50000
                    // goes out as 195,80, because 195*256+80 = 50000.
                    reply(string.Format("227 Entering Passive Mode (127,0,54,21,{0},{1})", port / 256, port % 256));
                    using (var data = listener.AcceptTcpClient())
                    {
                        commands.ReadLine();
                        reply("150 sending");
                        // The tag comes in two writes 300 ms apart. The client must keep reading
                        // until the data connection closes, or it would return only "@@@1.48@@@".
                        foreach (var piece in new[] { "@@@1.48@@@", "em_std@@@" })
                        {
                            data.GetStream().Write(Encoding.ASCII.GetBytes(piece), 0, piece.Length);
                            Thread.Sleep(300);
                        }
                    }

                    listener.Stop();
                    reply("226 done");
                    // ReadLine returns null once the client has closed the control connection, and
                    // then no goodbye is sent.
                    if (commands.ReadLine() != null) reply("221 bye");
                }
            }, TaskCreationOptions.LongRunning);
            try
            {
                var tag = FTP.GetBuildTag(new NetworkLocation("127.0.54.21", 80),
                    new List<NetworkCredential> { new NetworkCredential("admin", "admin") }, false, true, new GuiUpdater());
                Assert.Equal("@@@1.48@@@em_std@@@", tag);
            }
            finally
            {
                control.Stop();
                // The wait is capped at 5 s so that a stuck server task cannot hang the test.
                // Stopping the control listener first ends an accept that never got a connection.
                await Task.WhenAny(unit, Task.Delay(5000));
            }
        }

        [Fact]
        public async Task TftpKeepsOneCopyOfABlockTheUnitSendsAgainAndFailsAnUploadWhoseLastBlockIsRefused()
        {
            using (var unit = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var tftp = new TFTP("127.0.0.1", ((IPEndPoint)unit.Client.LocalEndPoint).Port);
                var from = new IPEndPoint(IPAddress.Any, 0);
                // This is a DATA packet: opcode 3 in bytes 0–1, block 1 in bytes 2–3, then 512
                // data bytes. A full block tells the client that more will follow.
                var block1 = new byte[516];
                block1[1] = 3;
                block1[3] = 1;
                var download = Task.Factory.StartNew(() =>
                {
                    // The first receive takes the read request. Each later receive takes the
                    // client's acknowledgement, and `from` stays set to the client's endpoint.
                    unit.Receive(ref from);
                    // Block 1 goes out twice, and then block 2 carries only 2 data bytes, which
                    // ends the transfer. The expected 514 = 512 + 2 shows the repeated block was
                    // kept once.
                    foreach (var packet in new[] { block1, block1, new byte[] { 0, 3, 0, 2, 9, 9 } })
                    {
                        unit.Send(packet, packet.Length, from);
                        unit.Receive(ref from);
                    }
                }, TaskCreationOptions.LongRunning);
                Assert.Equal(514, tftp.Get("app_desc").Length);
                await download;

                var upload = Task.Factory.StartNew(() =>
                {
                    unit.Receive(ref from);
                    // An acknowledgement of block 0 accepts the write request. The 100-byte block
                    // that follows is the last one, and the unit answers it with an ERROR packet
                    // (opcode 5, error code 3, text "F"), so Put must throw.
                    unit.Send(new byte[] { 0, 4, 0, 0 }, 4, from);
                    unit.Receive(ref from);
                    unit.Send(new byte[] { 0, 5, 0, 3, (byte)'F', 0 }, 6, from);
                }, TaskCreationOptions.LongRunning);
                Assert.Throws<TFTP.TFTPException>(() => tftp.Put("firmware.img", new byte[100], new GuiUpdater()));
                await upload;
            }
        }

        [Fact]
        public void MergeDuplicatesJoinsTheCredentialsOfAHostListedTwice()
        {
            var ips = new Units { Unit("10.0.0.1", "a", "1"), Unit("10.0.0.2"), Unit("10.0.0.1", "b", "2", "a", "1", "", "x") };

            int merged = ips.MergeDuplicates();

            // One duplicate entry is removed. The first entry keeps its place and gains only b, so
            // the repeated a and the empty user name are not added.
            Assert.Equal(1, merged);
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, ips.Select(u => u.Key.Host));
            Assert.Equal(new[] { "a", "b" }, ips[0].Value.Select(c => c.UserName));
        }

        [Fact]
        public void UpdateAndRemoveDuplicatesMovesCredentialsOfListedUnitsToTheExistingOnes()
        {
            var existing = new Dictionary<NetworkLocation, IList<NetworkCredential>>
            {
                { new NetworkLocation("10.0.0.1", 80), new List<NetworkCredential> { new NetworkCredential("a", "1") } }
            };
            var ips = new Units { Unit("10.0.0.1", "b", "2", "a", "1"), Unit("10.0.0.3", "c", "3") };

            int removed = ips.UpdateAndRemoveDuplicates(existing);

            Assert.Equal(1, removed);
            Assert.Equal("10.0.0.3", ips.Single().Key.Host);
            // A new NetworkLocation is used as the lookup key, so the dictionary finds the entry
            // only if locations compare equal by host and port.
            Assert.Equal(new[] { "a", "b" }, existing[new NetworkLocation("10.0.0.1", 80)].Select(c => c.UserName));
        }

        [Fact]
        public void ThreadPoolWaitWaitsForEveryItemEvenOneThatThrows()
        {
            var wait = new ThreadPoolWait();
            // With nothing queued, the wait is already signalled and returns at once.
            Assert.True(wait.WaitOne(TimeSpan.Zero, false));

            int finished = 0;
            var release = new ManualResetEvent(false);
            for (int i = 0; i < 4; i++)
            {
                int n = i;
                wait.QueueUserWorkItem(_ =>
                {
                    release.WaitOne();
                    Interlocked.Increment(ref finished);
                    if (n == 0)
                        throw new InvalidOperationException("item fails");
                });
            }

            // All four items are blocked on release, so the wait must still be unsignalled after
            // 200 ms.
            Assert.False(wait.WaitOne(TimeSpan.FromMilliseconds(200), false));
            release.Set();
            // Item 0 throws after counting itself, but the wait must still end, and with all four
            // items counted.
            Assert.True(wait.WaitOne(TimeSpan.FromSeconds(10), false));
            Assert.Equal(4, finished);

            // Reusable: a new item makes it wait again.
            var second = new ManualResetEvent(false);
            wait.QueueUserWorkItem(_ => second.WaitOne());
            Assert.False(wait.WaitOne(TimeSpan.FromMilliseconds(100), false));
            second.Set();
            Assert.True(wait.WaitOne());
        }

        [Fact]
        public void ThreadSynchReleasesEveryThreadOnceTheLastArrives()
        {
            const int context = 1301;
            // The object is built for three threads and the same context value is passed to each
            // Wait. Each thread must return true within 10 s, which the test expects only once all
            // three have arrived.
            var synch = new ThreadSynch(3, context);
            var results = new bool[3];
            var threads = Enumerable.Range(0, 3).Select(i => new Thread(() => results[i] = synch.Wait(context)) { IsBackground = true }).ToList();
            threads.ForEach(t => t.Start());

            Assert.All(threads, t => Assert.True(t.Join(TimeSpan.FromSeconds(10))));
            Assert.Equal(new[] { true, true, true }, results);
        }

        [Fact]
        public void VersionNumbersOrderByPartsThenTag()
        {
            // Parts compare as numbers and not as text: 1.4.2 < 1.4.12 < 1.48, because 2 < 12 and
            // 4 < 48, and 2.9.10 < 2.10.3. With equal parts, the "b" tag sorts after no tag.
            // ToString adds a leading "v".
            var sorted = new[] { "2.10.3", "1.4.12", "2.9.10", "1.48", "2.10.3b", "1.4.2" }
                .Select(v => new VersionNumber(v)).OrderBy(v => v).Select(v => v.ToString());

            Assert.Equal(new[] { "v1.4.2", "v1.4.12", "v1.48", "v2.9.10", "v2.10.3", "v2.10.3b" }, sorted);
            Assert.True(new VersionNumber("2.12") > new VersionNumber("2.11"));
            // When the second constructor argument is true, the untagged version ranks above the
            // tagged one.
            Assert.True(new VersionNumber("1.2.3", true) > new VersionNumber("1.2.3b", true));
        }

        [Fact]
        public void VersionNumberWithoutARevisionRanksBelowOneWithItBothWays()
        {
            // Both operator directions are checked so that "1.2" ranks below "1.2.3" whichever
            // side it is on.
            Assert.True(new VersionNumber("1.2") < new VersionNumber("1.2.3"));
            Assert.True(new VersionNumber("1.2.3") > new VersionNumber("1.2"));
        }

        [Fact]
        public void VersionNumbersThatCompareEqualAreOneKeyInASet()
        {
            // Leading zeros and the case of the tag are ignored. The hash code must agree with
            // that equality, or the set would keep two entries.
            Assert.Single(new HashSet<VersionNumber> { new VersionNumber("1.02.3b"), new VersionNumber("1.2.3B") });
        }

        [Fact]
        public void BitArrayGetBytesBigEndianReversesTheByteOrder()
        {
            // The bytes 0x01, 0x80 come back as 0x80, 0x01.
            Assert.Equal(new byte[] { 0x80, 0x01 }, new BitArray(new byte[] { 0x01, 0x80 }).GetBytes(Endianness.Big));
        }

        [Fact]
        public void WriteFromAnIndexPadsTheFieldToTheFullCount()
        {
            var ms = new MemoryStream();
            using (var bw = new BinaryWriter(ms))
                bw.Write(new byte[] { 1, 2, 3, 4 }, 2, 5, (byte)0xFF);
            Assert.Equal(new byte[] { 3, 4, 0xFF, 0xFF, 0xFF }, ms.ToArray());
        }

        [Fact]
        public void DeserializeXmlFileReadsAFileInARelativeDirectory()
        {
            // The folder name is relative, so it lives under the current directory. The GUID keeps
            // runs apart, and the finally block deletes the folder with its contents.
            string dir = "xmltest-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "s.xsd"), "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"string\" type=\"xs:string\"/></xs:schema>");
                File.WriteAllText(Path.Combine(dir, "v.xml"), "<string xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"s.xsd\">2.10.3</string>");
                Assert.Equal("2.10.3", Xml.DeserializeXmlFile<string>("v.xml", dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CheckSummedStreamReaderOpensAFileThatIsOpenForReading()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The header line names MD5, and the reader must report that as its Algorithm.
                File.WriteAllText(path, "GHash 1.00: MD5 x\r\nline\r\n");
                // A read handle with FileShare.Read stays open, so the reader's open succeeds only
                // if it asks for read access and allows read sharing.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new CheckSummedStreamReader(path))
                    Assert.Equal(CheckSumUtils.HashType.MD5, reader.Algorithm);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
