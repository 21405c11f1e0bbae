/*
 * Transfers files to and from a TFTP server over UDP. Get sends a read request, stores each new
 * 512-byte data block in a memory stream and acknowledges it until a short block arrives; Put
 * sends a write request, then one data block per acknowledgement until the short last block is
 * acknowledged. Both switch to the port the server answered from for the rest of the transfer. The
 * static DownloadFile and UploadFile wrap these calls in a retry loop and report progress and
 * countdowns through a GuiUpdater; failures surface as TFTPException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GALVITEC;
using DorteVel.Exceptions;

namespace RenroTor
{
    internal class TFTP : IDisposable
    {
        /// <summary>
        /// Raised for failed transfers; ErrorCode holds the code read from the packet buffer, or -1
        /// when the retry loop gives up.
        /// </summary>
        public class TFTPException : MelleVex
        {
            private readonly string _errorMsg = "";

            public TFTPException(int errCode, string errMsg)
            {
                ErrorCode = errCode;
                _errorMsg = errMsg;
            }

            /// <summary>
            /// Message returns the text passed to the constructor, so ToString and callers see that
            /// text rather than a base message.
            /// </summary>
            [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
            public override string Message
            {
                get { return _errorMsg; }
            }

            /// <summary>
            /// The constructor always overwrites the -1 initializer.
            /// </summary>
            public int ErrorCode { get; set; } = -1;

            public override string ToString()
            {
                return string.Format("TFTPException: ErrorCode: {0} Message: {1}", ErrorCode, Message);
            }
        }

        /// <summary>
        /// The lowercased member name is what goes on the wire as the mode string, so OCTET becomes
        /// "octet".
        /// </summary>
        public enum Modes
        {
            UNKNOWN     = 0,
            NETASCII    = 1,
            OCTET       = 2,
            MAIL        = 3
        }

        /// <summary>
        /// Values match the opcode byte the packets carry at index 1, with the high byte at index 0
        /// always 0.
        /// </summary>
        public enum Opcodes
        {
            UNKNOWN = 0,
            READ    = 1,
            WRITE   = 2,
            DATA    = 3,
            ACK     = 4,
            ERROR   = 5
        }

        private bool _disposed;
        private int _tftpPort;
        private string _tftpServer = "";

        public TFTP(string server)
        {
            Server = server;
            // 69 is the well-known TFTP port; only the request goes there, because later packets
            // follow the port the server answers from.
            Port = 69;
        }

        public TFTP(string server, int port)
        {
            Server = server;
            Port = port;
        }

        public int Port
        {
            get { return _tftpPort; }
            private set { _tftpPort = value; }
        }

        public string Server
        {
            get { return _tftpServer; }
            private set { _tftpServer = value; }
        }

        /// <summary>
        /// Dispose holds no socket or stream, since Get and Put close their own, so it only marks
        /// the object and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                GC.SuppressFinalize( this );
                _disposed = true;
            }
        }

        public static byte[] DownloadFile( NetworkLocation address,
                                                        string fileName,
                                                        int maxRetries,
                                                        GuiUpdater p )
        {
            TFTP tftp = null;
            byte[] rVal = null;

            // At least two attempts are made: a maxRetries of 0 or 1 becomes 2.
            if ( maxRetries < 2 ) maxRetries = 2;

            // Perform xfer

            try
            {
                tftp = new TFTP( address.Host );

                for ( int retry = 1; retry <= maxRetries; retry++ )
                {
                    // Set on every attempt, so the spinner comes back after a retry countdown.
                    p.Text = "Downloading";
                    p.Mode = AnimationMode.Spinner;

                    try
                    {
                        rVal = tftp.Get( fileName );

                        // Done.  Get out of retry loop.
                        break;
                    }
                    catch
                    {
                        // Any exception from Get is caught; earlier attempts run a countdown of 10
                        // and retry, and the last one replaces the exception with a TFTPException
                        // of code -1 naming the file.
                        if ( retry == maxRetries )
                            throw new TFTPException( -1, string.Format( "Download of {0} failed.", fileName ) );

                        p.PrintWaitCountDown( 10, "Error during download.  Retrying", null );
                    }
                }
            }
            catch(SocketException e)
            {
                throw new WebException(string.Format("Connection lost at while downloading {0}.", fileName), e);
            }
            finally
            {
                // The display is put back to a static "OK" whether the download succeeded or
                // threw.
                p.Mode = AnimationMode.Static;
                p.Text = "OK";

                if (tftp != null) tftp.Dispose();
            }

            // Don't ever return null. Use default, empty array if we failed to download anything.
            if (rVal == null) rVal = new byte[ 0 ];

            return rVal;
        }

        public static void UploadFile( NetworkLocation address,
                                                string fileName,
                                                byte[] image,
                                                int maxRetries,
                                                GuiUpdater p )
        {
            TFTP tftp = null;

            // Same rule as the download: at least two attempts.
            if ( maxRetries < 2 ) maxRetries = 2;

            // Perform xfer

            try
            {
                tftp = new TFTP( address.Host );

                for ( int retry = 1; retry <= maxRetries; retry++ )
                {
                    try
                    {
                        tftp.Put( fileName, image, p );

                        // Done.  Get out of retry loop.
                        break;
                    }
                    catch
                    {
                        // The failure text includes the progress of the last attempt with two
                        // decimals, for example 37.5 shown as 37.50%.
                        if ( retry == maxRetries )
                            throw new TFTPException( -1, string.Format( "Upload of {0} failed at {1:F2}%.", fileName, p.Percent ) );

                        p.PrintWaitCountDown( 10, "Error during upload.  Retrying.", null );
                    }
                }
            }
            catch(SocketException e)
            {
                throw new WebException(string.Format("Connection lost at {0:F2}%.", p.Percent), e);
            }
            finally
            {
                if (tftp != null) tftp.Dispose();
            }
        }

        public byte[] Get( string fileName )
        {
            // Downloads in octet mode, the binary transfer mode.
            return Get( fileName, Modes.OCTET );
        }

        public byte[] Get( string fileName, Modes tftpMode )
        {
            var    rVal              = new byte[ 0 ];
            Socket sock              = null;
            Stream fileStream        = null;

            try
            {
                int waitCount  = 0;
                int oldWaitCnt = 0;
                int lastBlock  = 0;
                int recvLen    = 0;
                var sendData = CreateRequestPacket( Opcodes.READ, fileName, tftpMode );
                // Sized for one full packet: a 4-byte header (opcode and block number) plus 512
                // data bytes, so 516 received bytes mean more blocks follow.
                var recvData = new byte[ 4 + 512 ];

                // create file stream to store file
                fileStream = new MemoryStream( );

                // setup endpoint for transaction
                var svrs  = Dns.GetHostAddresses( _tftpServer );
                // Only the first address returned by DNS is used.
                var ep    = new IPEndPoint( svrs[ 0 ], _tftpPort );
                EndPoint recvEp = ep;

                // create tx socket
                sock = new Socket( ep.Address.AddressFamily,
                                             SocketType.Dgram,
                                             ProtocolType.Udp );

                // File Transfer

                int numRetry;

                // Each pass of the outer loop takes one packet; the transfer ends after a packet
                // shorter than 516 bytes, which in TFTP marks the last block.
                do
                {
                    numRetry = 0;

                    do
                    {
                        try
                        {
                            recvLen = 0;

                            // send request (get or put)

                            if ( lastBlock == 0 ) sock.SendTo( sendData, sendData.Length, SocketFlags.None, ep );

                            // get response

                            sock.ReceiveTimeout = 1000;
                            // ReceiveFrom waits up to the 1000 ms ReceiveTimeout set above; recvEp
                            // then holds the sender, whose port becomes the destination for every
                            // later send.
                            recvLen = sock.ReceiveFrom( recvData, ref recvEp );
                            ep.Port = ((IPEndPoint)recvEp).Port;

                            /* DEBUG */
                            Console.WriteLine( "Received {0} bytes from port {1}.", recvLen, ((IPEndPoint)recvEp).Port );
                        }

                        catch // time out
                        {
                            // First timeout: wait a second, resend sendData (the request or the
                            // latest ACK), then loop again because recvLen is still 0; a second
                            // timeout for the same packet throws.
                            numRetry++;

                            if ( numRetry < 2 )
                            {
                                Thread.Sleep( 1000 );
                                sock.SendTo( sendData, sendData.Length, SocketFlags.None, ep );
                                continue;
                            }

                            var eCode = (recvData[ 2 ] << 8 & 0xFF00 | recvData[ 3 ] );
                            var eMsg   = System.Text.Encoding.ASCII.GetString( recvData, 4, recvData.Length - 5 );

                            throw new TFTPException( eCode, eMsg.Trim( new char[] { '\0' } ) );
                        }
                    } while ( recvLen == 0 );

                    // notify any exceptions

                    if ( recvData[ 1 ] == (int)Opcodes.ERROR )
                    {
                        // Error packets carry a 16-bit big-endian code in bytes 2 and 3 and a
                        // NUL-terminated message from byte 4; bytes 0x01 0x02 give code 258, and
                        // Trim strips the NUL padding.
                        var eCode = (recvData[ 2 ] << 8 & 0xFF00 | recvData[ 3 ] );
                        var eMsg   = System.Text.Encoding.ASCII.GetString( recvData, 4, recvData.Length - 5 );

                        throw new TFTPException( eCode, eMsg.Trim( new char[] { '\0' } ) );
                    }

                    // read data xfer & send ACK

                    lastBlock = (recvData[ 2 ] << 8 & 0xFF00 | recvData[ 3 ] );

                    if ( recvData[ 1 ] == (int)Opcodes.DATA )
                    {
                        // Only a block number above the highest stored so far is written, so a
                        // resent block is not stored twice but is still acknowledged below.
                        if ( lastBlock > waitCount )
                        {
                            fileStream.Write( recvData, 4, recvLen - 4 );
                            waitCount = lastBlock;
                            oldWaitCnt = 0;
                        }
                        else
                        {
                            // Counts repeats in a row; the eleventh throws.
                            oldWaitCnt++;
                        }

                        if ( oldWaitCnt > 10 )
                        {
                            var eCode = (recvData[ 2 ] << 8 & 0xFF00 | recvData[ 3 ] );
                            var eMsg   = System.Text.Encoding.ASCII.GetString( recvData, 4, recvData.Length - 5 );

                            throw new TFTPException( eCode, eMsg.Trim( new char[] { '\0' } ) );
                        }

                        // sendData now holds this ACK, so a later timeout resends it instead of
                        // the request; the request is only sent again while lastBlock is 0.
                        sendData = CreateAckPacket( lastBlock );
                        sock.SendTo( sendData, sendData.Length, SocketFlags.None, ep );

                        Thread.Sleep( 100 );
                    }
                } while ( recvLen == 516 );
            }
            finally
            {
                // cleanup & return
                if ( sock != null ) sock.Close( );
                if ( fileStream != null )
                {
                    // The finally copies whatever the memory stream holds into rVal; it is
                    // returned only when no exception is leaving the method.
                    fileStream.Position = 0;
                    rVal = new byte[ fileStream.Length ];
                    fileStream.Read( rVal, 0, (int)fileStream.Length );

                    fileStream.Close( );
                }
                else rVal = new byte[ 0 ];
            }

            return rVal;
        }

        public void Put( string fileName, byte[] imageFile, GuiUpdater p )
        {
            Put( fileName, imageFile, Modes.OCTET, p );
        }

        public void Put( string fileName, byte[] imageFile, Modes tftpMode, GuiUpdater p )
        {
            BinaryReader br   = null;
            Socket sock       = null;

            // The spinner with "Connecting" covers the request; the display switches to a
            // percentage once the server first answers.
            p.Mode = AnimationMode.Spinner;
            p.Text = "Connecting";

            try
            {
                int tCount    = 0;
                int oldTCnt   = 0;
                int oldCount  = 0;
                int waitCount = 0;
                // imgLen divides the progress; tCount counts payload bytes sent so far, and
                // waitCount is the block whose ACK is expected. For an empty image the float
                // division gives NaN until the final 100.
                int imgLen    = imageFile.Length;
                var sendData = CreateRequestPacket( Opcodes.WRITE, fileName, tftpMode );
                var recvData = new byte[ 4 + 512 ];

                // create file stream to store file
                Stream msImage = new MemoryStream( imageFile );

                br = new BinaryReader( msImage );

                // setup endpoint for transaction
                var svrs  = Dns.GetHostAddresses( _tftpServer );
                var ep    = new IPEndPoint( svrs[ 0 ], _tftpPort );
                EndPoint recvEp = ep;

                // create tx socket
                sock = new Socket( ep.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp );

                // File Transfer

                // send request
                sock.SendTo( sendData, sendData.Length, SocketFlags.None, ep );

                // get initial response (the one from designated TFTP port 69)
                sock.ReceiveTimeout = 1000;

                try
                {
                    // The first answer is awaited for one second; after one timeout the request is
                    // sent again, and a second timeout throws out of Put.
                    sock.ReceiveFrom( recvData, ref recvEp );
                }

                catch   // lost message, retry one time only
                {
                    sock.SendTo( sendData, sendData.Length, SocketFlags.None, ep );
                    sock.ReceiveTimeout = 1000;
                    sock.ReceiveFrom( recvData, ref recvEp );
                }
                ep.Port = ((IPEndPoint)recvEp).Port; // redirect to target ephemeral transaction port

                p.Mode = AnimationMode.Percent;
                p.Text = "";
                p.Percent = 0;

                while ( true )
                {
                    // notify any exceptions

                    if ( recvData[ 1 ] == (int)Opcodes.ERROR )
                    {
                        br.Close( );
                        sock.Close( );
                        var eCode = (recvData[ 2 ] << 8 & 0xFF00 | recvData[ 3 ] );
                        var eMsg   = System.Text.Encoding.ASCII.GetString( recvData, 4, recvData.Length - 5 );

                        throw new TFTPException( eCode, eMsg.Trim( new char[] { '\0' } ) );
                    }

                    // read data in ACK or timeout and send data requests

                    if ( IsAckOf( recvData, waitCount ) )
                    {
                        // An ACK of waitCount (0 for the write request itself) sends the next
                        // block; ReadBytes returns fewer than 512 bytes at the end of the image
                        // and none once it is used up, which makes the short last packet.
                        sendData = CreateDataPacket( ++waitCount, br.ReadBytes( 512 ) );
                        tCount += sendData.Length - 4;

                        // An image that is an exact multiple of 512 shows whole steps. A 2048-byte
                        // image shows 25, 50, 75 and 100, and its empty last block stays at 100.
                        p.Percent = (float)tCount / (float)imgLen * 100;

                        sock.SendTo( sendData, sendData.Length, SocketFlags.None, ep );
                    }

                    // wait for response

                    try
                    {
                        // The last block is shorter than 516 bytes, so its ACK ends the loop. An
                        // error or a stale ACK goes round again, where an error throws. An image
                        // that is an exact multiple of 512 ends with an empty 4-byte block.
                        sock.ReceiveFrom( recvData, ref recvEp );

                        // if last packet ends
                        //
                        if ( sendData.Length < 516 && IsAckOf( recvData, waitCount ) ) break;
                    }

                    // lost ACK
                    catch
                    {
                        // A timeout resends the last data packet. oldTCnt counts timeouts with no
                        // progress: after block 3 is sent (tCount 1536), the first timeout only
                        // records oldCount = 1536, each later one with no new ACK adds one, and
                        // the twelfth in a row throws.
                        sock.SendTo( sendData, sendData.Length, SocketFlags.None, ep );

                        if ( oldCount == tCount ) oldTCnt++;
                        else oldTCnt = 0;

                        if ( oldTCnt > 10 )
                        {
                            // timeout, distination unreachable
                            var eCode = (recvData[ 2 ] << 8 & 0xFF00 | recvData[ 3 ] );
                            var eMsg   = System.Text.Encoding.ASCII.GetString( recvData, 4, recvData.Length - 5 );
                            throw new TFTPException( eCode, eMsg.Trim( new char[] { '\0' } ) );
                        }

                        oldCount = tCount;
                    }
                }

                // Reached only after the final block's ACK, so 100 marks a finished upload.
                p.Percent = 100;
            }
            finally
            {
                // cleanup & return
                if ( sock != null ) sock.Close( );
                if ( br != null ) br.Close( );
            }
        }

        private static byte[] CreateRequestPacket( Opcodes opCode, string fileName, Modes tftpMode )
        {
            int idx = 0;
            var modeStr = tftpMode.ToString( ).ToLowerInvariant( );

            // Two opcode bytes plus two NUL terminators: "a.bin" in octet mode gives 5 + 5 + 4 =
            // 14 bytes, 00 01 a.bin 00 octet 00. ASCII writes one byte per character, which this
            // length relies on.
            var sendData = new byte[ modeStr.Length + fileName.Length + 4 ];
            sendData[ idx++ ] = 0;
            sendData[ idx++ ] = (byte)opCode;
            idx += System.Text.Encoding.ASCII.GetBytes( fileName, 0, fileName.Length, sendData, idx );
            sendData[ idx++ ] = 0;
            idx += System.Text.Encoding.ASCII.GetBytes( modeStr, 0, modeStr.Length, sendData, idx );
            sendData[ idx ] = 0;

            return sendData;
        }

        private static byte[] CreateDataPacket( int blockNum, byte[] data )
        {
            var packet = new byte[ 4 + data.Length ];

            packet[ 0 ] = 0;
            packet[ 1 ] = (int)Opcodes.DATA;
            // The block number is stored big-endian in bytes 2 and 3, keeping only its low 16
            // bits: block 300 gives 0x01 0x2C.
            packet[ 2 ] = (byte)( ( blockNum >> 8 ) & 0xFF );
            packet[ 3 ] = (byte)( blockNum & 0xFF );

            // An empty data array yields a 4-byte packet, which ends a transfer whose size is a
            // multiple of 512.
            Array.Copy( data, 0, packet, 4, data.Length );

            return packet;
        }

        private static byte[] CreateAckPacket( int blockNum )
        {
            var packet = new byte[ 4 ];

            packet[ 0 ] = 0;
            // ACK packets are only the header: opcode 4 and the block number in the same
            // big-endian form.
            packet[ 1 ] = (int)Opcodes.ACK;
            packet[ 2 ] = (byte)( ( blockNum >> 8 ) & 0xFF );
            packet[ 3 ] = (byte)( blockNum & 0xFF );

            return packet;
        }

        /// <summary>
        /// True for the ACK of block blockNum. Block numbers on the wire are 16 bits, so they
        /// are compared modulo 65536.
        /// </summary>
        private static bool IsAckOf( byte[] packet, int blockNum )
        {
            // Block 65536 thus matches an ACK carrying 0.
            return packet[ 1 ] == (int)Opcodes.ACK &&
                   ( packet[ 2 ] << 8 & 0xFF00 | packet[ 3 ] ) == ( blockNum & 0xFFFF );
        }
    }
}
