using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using GALVITEC;
using DorteVel.Exceptions;
using System.Collections.Generic;

namespace RenroTor
{
  /// <summary>
  /// One control connection on port 21, plus a data connection per transfer. In active mode the
  /// unit connects to a local listener; in passive mode this side connects to the port the unit
  /// names.
  /// </summary>
  internal sealed class FTP: IDisposable
  {
    public class FTPException: MelleVex
    {
      public FTPException(string theMessage): base(theMessage) {}
      public FTPException(string theMessage, Exception innerException): base(theMessage, innerException) {}
    }

    public class FTPConnectionTimeoutException: FTPException
    {
      public FTPConnectionTimeoutException(string theMessage): base(theMessage) {}
    }

    public class FTPNotReadyException: FTPException
    {
      public FTPNotReadyException(string theMessage): base(theMessage) {}
      public FTPNotReadyException(string theMessage, Exception innerException): base(theMessage, innerException) {}
    }

    public class FTPConnectionRefusedException: FTPException
    {
      public FTPConnectionRefusedException(string theMessage): base(theMessage) {}
    }

    /// <summary>
    /// These are regex patterns, not literal text. Each is anchored at the start of the reply and
    /// needs the space after the code.
    /// </summary>
    private const string CodeXferAbort = "^426 ";
    private const string CodeUserOK    = "^331 ";
    private const string CodePassOK    = "^230 ";
    private const string CodeXferClose = "^226 ";
    private const string CodeConnClose = "^221 ";
    private const string CodeConnReady = "^220 ";
    private const string CodeCmdOK     = "^200 ";
    private const string CodeXferOpen  = "^150 ";
    private const string CodePasvOK    = "^227 ";

    private const string MsgUser       = "USER ";
    private const string MsgPass       = "PASS ";
    private const string MsgEOL        = "\r\n";
    private const string MsgTypeI      = "TYPE I\r\n";
    private const string MsgRetrAppDesc = "RETR app_desc\r\n";
    private const string MsgStorImage  = "STOR ";
    private const string MsgQuit       = "QUIT\r\n";
    private const string MsgPasvStr    = "PASV\r\n";

    private const int    TimeoutStandard = 10;
    private const int    TimeoutLong     = 15;
    private static readonly TimeSpan ftpLoginDelay = new TimeSpan(0, 0, 1);

    // Used to pace FTP connection attempts
    private DateTime _lastLoginAttempt = DateTime.UtcNow;
    public DateTime LastLoginAttempt
    {
      get { return _lastLoginAttempt; }
    }

    // Used to indicate if a FTP connection has _ever_ been attempted, pacing should only be
    // enforced if a connection has been made in the past.
    private bool     _loginAttempted = false;
    public bool LoginAttempted
    {
      get { return _loginAttempted; }
    }

    private bool          _passiveMode;
    private Socket        _commSock = null;
    private Socket        _listSock = null;
    private Socket        _sendSock = null;
    private string        _theAddress = null;
    private string        _localIpAddr = null;
    private int           _localPort = -1;
    private int           _remotePort = -1;
    private bool          _active = false;
    private bool          _loggedIn = false;
    private bool          _listening = false;

    public string LocalIPAddr { get { return _localIpAddr; } }
    public int LocalPort { get { return _localPort; } }
    public int RemotePort { get { return _remotePort; } }
    public bool Active { get { return _active; } }
    /// <summary>
    /// Both properties read false once Close clears _active, whatever the other flags hold.
    /// </summary>
    public bool LoggedIn { get { return _active && _loggedIn; } }
    public bool Listening { get { return _active && _loggedIn && _listening; } }

    public FTP()
    {
      // Do our best to cover all bases w/ our reset
      _lastLoginAttempt = DateTime.UtcNow;
      // Starting false means the login throttle is not applied to the first attempt.
      _loginAttempted   = false;
      _passiveMode      = false;
      _commSock         = null;
      _listSock         = null;
      _sendSock         = null;
      _theAddress       = null;
      _localIpAddr      = null;
      _localPort        = -1;
      _remotePort       = -1;
      _active           = false;
      _loggedIn         = false;
      _listening        = false;
    }

    public static void UploadFile(NetworkLocation address, string fileName, byte[] image, IList<NetworkCredential> credentials, bool isDigi, bool usePassiveMode, GuiUpdater p)
    {
      FTP FTPLink = null;
      bool isEMfirmwareImage = false;

      //Don't use Passive mode for Digi units, just in case a Passive transfer would cause issues
      //with the modem connection
      if (isDigi)
      {
        if (usePassiveMode)
        {
          usePassiveMode = false;
        }
      }

      if (!isDigi && fileName.Contains("firmware.img"))
        isEMfirmwareImage = true; //check for EM Unit firmware image

      try
      {
        p.Mode = AnimationMode.Spinner;
        p.Text = "Connecting to unit";

        FTPLink = new FTP();

        DateTime start = DateTime.UtcNow;
        DateTime end = start.AddSeconds(30);

        while (!FTPLink.LoggedIn)
        {
          try
          {
            // LoginWithCredentials already retries timeouts and not-ready replies itself. This
            // outer loop only re-runs it after FTPNotReadyException, with a 500 ms sleep, until 30
            // s have passed. A timeout exception is not caught here.
            if (!FTPLink.LoginWithCredentials(address, credentials, usePassiveMode))
            {
              throw new FTPException("Unable to login to unit: Unauthorized");
            }
          }
          catch (FTPNotReadyException e)
          {
            // Login can take time on the CM.  In this case we need to wait until
            // FTP is ready.
            if (DateTime.UtcNow > end)
            {
              throw new FTPNotReadyException("FTP service not responding.", e);
            }
            Thread.Sleep(500);
          }
        }
        
        FTPLink.UploadImage(image, fileName, isEMfirmwareImage, "", p);
        // On success, Close runs here and again in the finally block. The second call sends no
        // QUIT, because the first one already cleared LoggedIn.
        FTPLink.Close(isEMfirmwareImage);
      }
      catch(System.Net.Sockets.SocketException se)
      {
        // A socket failure is reported with the percentage reached so far, and the original
        // exception is kept as the inner exception.
        string msg = String.Format("Connection lost at {0:F2}%.", p.Percent);
        p.Text = msg;
        throw new FTPException(msg, se);
      }
      catch(Exception xc)
      {
        p.Text = xc.Message;
        throw;
      }
      finally
      {
        if (FTPLink != null)
          FTPLink.Close(isEMfirmwareImage);
        p.Mode = AnimationMode.Static;
      }
    }

    public static string GetBuildTag(NetworkLocation address, IList<NetworkCredential> credentials, bool isDigi, bool usePassiveMode, GuiUpdater p)
    {
      FTP    FTPLink = null;
      string tag     = null;

      try
      {
        FTPLink = new FTP();

        p.Mode = AnimationMode.Spinner;
        p.Text = "Gathering version information";

        try
        {
          if (!FTPLink.LoginWithCredentials(address, credentials, usePassiveMode))
          {
            throw new FTPException("Unable to login to unit: Unauthorized");
          }
        }
        catch (FTPNotReadyException e)
        {
          throw new FTPNotReadyException("FTP service not responding.", e);
        }

        // Passing true means the 226 reply after the tag is always checked here.
        tag = FTPLink.GetTag(true);

        p.Text = "OK";
      }
      catch
      {
        p.Text = "Failed";
        throw;
      }
      finally
      {
        p.Mode = AnimationMode.Static;
        // isDigi is passed as the flag that skips QUIT, so Digi units are closed without it.
        if (FTPLink != null)
          FTPLink.Close(isDigi);
      }

      return tag;
    }

    public void Open(NetworkLocation address, string username, string password, bool usePassiveMode)
    {
      Open(address.Host, username, password, usePassiveMode);
    }

    public void Open(string address, string username, string password, bool usePassiveMode)
    {
      // Don't open a new connection unless the old one is shut down
      Close();

      _theAddress = address;
      _passiveMode = usePassiveMode;

      try
      {
        // Provide protection from making too many login attempts too quickly
        _loginAttempted = true;
        // Each attempt records its time here, so the throttle in LoginWithCredentials spaces
        // consecutive attempts at least one second apart.
        _lastLoginAttempt = DateTime.UtcNow;

        _commSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        // Leave connection linger at 10 seconds
        _commSock.MakeSocketLinger(TimeoutStandard);

        // We want to keep the socket alive during the transfer
        //  a. we want to make sure the remote host doesn't just disappear
        //  b. we want to keep our router from thinking the port should be closed
        _commSock.MakeSocketKeepAlive();

        // Ok, parse out the I.P. address from the URI
        IPAddress address_ = IPAddress.Parse(_theAddress);
        // Build an end point out of it, 0x15 == 21
        IPEndPoint endPnt = new IPEndPoint(address_, 0x15);

        // Open the master connection to the FTP server @ 10 second timeout
        _active = false;
        // Polls the asynchronous connect every millisecond and gives up after TimeoutStandard
        // seconds. The resulting timeout exception is what LoginWithCredentials retries.
        DateTime start = DateTime.UtcNow;
        IAsyncResult result = _commSock.BeginConnect(endPnt, null, null);
        while (!(result.IsCompleted))
        {
          TimeSpan span = DateTime.UtcNow - start;
          if (span.TotalSeconds >= TimeoutStandard)
          {
            throw new FTPConnectionTimeoutException(_theAddress);
          }
          Thread.Sleep(1);
        }
        // _active must be true before Login, because LoggedIn and Listening both depend on it.
        _active = true;

        // Set our base send/recv timeouts @ 10 seconds
        _commSock.SetSocketRecvTimeout(TimeoutStandard);
        _commSock.SetSocketSendTimeout(TimeoutStandard);

        // Verify the connect was ok
        string resultStr;
        RecvMsg(_commSock, out resultStr);
        // Any greeting other than 220 becomes FTPNotReadyException, which the callers retry
        // instead of treating it as a login failure.
        if (!Regex.Match(resultStr, CodeConnReady).Success)
        {
          throw new FTPNotReadyException(_theAddress);
        }

        // Ok, Phase I authentication, we log-in with our username/password
        Login(username, password);

        // Set the transfer to normal
        TypeI();

        // Bind a local socket to OS defined ephemeral port or use PASV to pick the port
        if (!_passiveMode)
          Listen();
      }
      catch(Exception xc)
      {
        // If we failed during the connect phase, let's shut down before we exit
        Close();

        // Mono socket error hunting
        if (xc.Message.StartsWith("A request to send or receive data was disallowed"))
        {
          throw new FTPConnectionRefusedException(_theAddress);
        }

        throw;
      }
    }

    public void Close()
    {
      Close(false);
    }
    public void Close(bool isEMfirmwareImage)
    {
      Logout(isEMfirmwareImage);

      _commSock.SocketKill();
      _listSock.SocketKill();
      _sendSock.SocketKill();

      _active     = false;
      _theAddress = null;
      _localIpAddr= null;
      _localPort  = -1;
      
      _listening  = false;
    }

    public string GetTag(bool isDigi)
    {
      if (_passiveMode)
      {
        Pasv();
      }
      else
      {
        // Check that we're connected
        if (!Listening)
          throw new FTPException("Cannot retrieve tag on closed FTP connection");

        // So let the remote system know where to send it
        Port();
      }

      // Retrieve the application description
      RetrAppDesc();

      // Get our sending socket
      Socket sendSock;
      if (_passiveMode)
        sendSock = _sendSock;
      else
        sendSock = _sendSock = _listSock.Accept();

      sendSock.SetSocketRecvTimeout(TimeoutStandard);

      // Get the data, which may come in several pieces until the unit closes the connection
      byte[] data = new byte[128];
      int received = 0, count;
      sendSock.Blocking = true;
      // Reads until 128 bytes have arrived or the unit closes the data connection (Receive returns
      // 0). A longer tag is cut at 128 bytes.
      while (received < data.Length && (count = sendSock.Receive(data, received, data.Length - received, SocketFlags.None)) > 0)
        received += count;
      string tag = Encoding.ASCII.GetString(data, 0, received);

      // The data socket is closed before the 226 reply is read from the control socket.
      sendSock.SocketKill();

      if (isDigi)
        XferCheck();

      return tag;
    }

    public void UploadImage(byte[] buffer, string fileName, bool isEMfirmwareImage, string message, GuiUpdater p)
    {
      if (_passiveMode)
      {
        Pasv();
      }
      else
      {
        // Check that we're connected
        if (!Listening)
          throw new FTPException("Cannot UploadImage on closed FTP connection");

        // So let the remote system know where to send it
        Port();
      }

      // Now tell the CM what we're sending
      StorImage(fileName);


      // Get our sending socket
      Socket sendSock;
      if (_passiveMode)
        sendSock = _sendSock;
      else
        sendSock = _sendSock = _listSock.Accept();

      // Do this so we can see the actual percentage readout in the UI
      p.Text = message;
      p.Mode = AnimationMode.Percent;
      p.Percent = 0.0;

      // Break up the data in to 0.5k chunks
      int blockCount = buffer.Length / 512;
      int blockRem = buffer.Length - (blockCount * 512);

      // Allow sends to linger until complete
      sendSock.SetSocketSendTimeout(0);

      for (int i = 0; i < blockCount; ++i)
      {
        SendData(sendSock, buffer, 512, i * 512);
        p.Percent = Convert.ToDouble((i + 1) * 512) / Convert.ToDouble(buffer.Length) * 100.0;
      }

      if (blockRem > 0)
      {
        SendData(sendSock, buffer, blockRem, blockCount * 512);
      }

      p.Percent = 100.0;

      // Give it 10 seconds to ensure all has been sent
      Thread.Sleep(10000);

      sendSock.SocketKill();

      // EM firmware images skip the 226 check. Close(true) also skips QUIT for them.
      if (!isEMfirmwareImage)
        XferCheck();
    }

    public bool LoginWithCredentials(NetworkLocation address, IList<NetworkCredential> credentials, bool usePassiveMode)
    {
      return LoginWithCredentials(address, credentials, usePassiveMode, 5);
    }

    public bool LoginWithCredentials(NetworkLocation address, IList<NetworkCredential> credentials, bool usePassiveMode, int retries)
    {
      int retriesSoFar = 0;
      for (int i = 0; i < credentials.Count; ++ i)
      {
        // The order of the catch blocks matters. FTPConnectionTimeoutException and
        // FTPNotReadyException derive from FTPException, so they must be caught before the base
        // handler, which moves on to the next credential.
        try
        {
          // If a login has been attempted before, throttle the login attempts to the CM to one per second
          TimeSpan span = DateTime.UtcNow - LastLoginAttempt;
          // A new FTP has LoginAttempted false, so the first attempt is never delayed.
          if (LoginAttempted && span < ftpLoginDelay)
          {
            Thread.Sleep(ftpLoginDelay - span);
          }

          Open(address, credentials[i].UserName, credentials[i].Password, usePassiveMode);
        }
        catch(FTPConnectionTimeoutException)
        {
          // Decrementing and then continuing retries the same credential. retriesSoFar is shared
          // by timeouts and not-ready replies across all credentials, so with the default of 5,
          // the fifth such failure throws.
          --i; // Decrement "i" to retry the same credientials

          ++retriesSoFar;
          if (retriesSoFar >= retries)
            throw new FTPConnectionTimeoutException("FTP service timed out.");
          else
            continue; // Continue retrying until threshold reached

        }
        catch(FTPNotReadyException)
        {
          --i; // Decrement "i" to retry the same credientials

          ++retriesSoFar;
          if (retriesSoFar >= retries)
            throw new FTPNotReadyException("FTP service unavailable.");
          else
            continue; // Continue retrying until threshold reached
        }
        catch(FTPException)
        {
          // If it is the last credientials we have failed, let this login routine fail,
          // otherwise, continue to login with the next credentials
          if (i >= credentials.Count)
            return false;
          else
            continue;
        }

        // login successful break out of the for loop
        break;
      }

      // This is true only when some Open got through Login. If every credential was rejected, the
      // loop runs out and false is returned.
      return LoggedIn;
    }

    #region Helper routines

    private static void RecvData(Socket sock, out byte[] buffer, int dataSize)
    {
      SocketError error;

      RecvData(sock, out buffer, dataSize, out error);
    }
    private static void RecvData(Socket sock, out byte[] buffer, int dataSize, out SocketError error)
    {
      sock.Blocking = true;

      buffer = new byte[dataSize];
      sock.Receive(buffer, 0, dataSize, SocketFlags.None, out error);
    }

    private static void SendData(Socket sock, byte[] buffer, int dataSize, int offset)
    {
      sock.Blocking = true;

      sock.Send(buffer, offset, dataSize, SocketFlags.None);
    }

    private static void RecvMsg(Socket sock, out string msg)
    {
      byte[] buffer;

      // Assume no data
      msg = "@#$_NO_DATA_$#@";

      // A single receive of at most 64 bytes. The whole buffer is decoded, so unused bytes stay as
      // NUL characters after the reply text.
      RecvData(sock, out buffer, 64);

      // Retrieve the data
      msg = Encoding.ASCII.GetString(buffer);
    }

    private static void SendMsg(Socket sock, string msg)
    {
      byte[] buffer = Encoding.ASCII.GetBytes(msg);

      SendData(sock, buffer, buffer.Length, 0);
    }

    private static void RecvAndTestForCode(Socket sock, string code)
    {
      RecvAndTestForCode(sock, code, false); //false = do not ignore Connection Reset
    }
    private static void RecvAndTestForCode(Socket sock, string code, bool ignoreReset)
    {
      bool isReset = false;
      byte[] buffer;

      SocketError error;
      RecvData(sock, out buffer, 64, out error);
      if (error == SocketError.ConnectionReset)
      {
        isReset = true;
      }

      // A reset is accepted only when the caller asks for it (QUIT). Otherwise, the reply must
      // still match the code.
      if (ignoreReset && isReset) //digi will always get a reset...
      {
        //don't make the app think it failed if this is an acceptable response.
      }
      else if (!Regex.Match(Encoding.ASCII.GetString(buffer), code).Success)
      {
        throw new FTPException(String.Format("Failed test for code '{0}'", code));
      }
    }
    #endregion

    #region FTP Client API

    // Logs in to the remote host, throws on failure
    private void Login(string username, string password)
    {
      // Ok, Phase I authentication, we log-in with our username/password
      try
      {
        SendMsg(_commSock, MsgUser + username + MsgEOL);
        RecvAndTestForCode(_commSock, CodeUserOK);

        SendMsg(_commSock, MsgPass + password + MsgEOL);
        RecvAndTestForCode(_commSock, CodePassOK);

        // Toggle the login flag
        _loggedIn = true;
      }
      catch
      {
        // Every USER/PASS failure, including socket errors, becomes a plain FTPException.
        // LoginWithCredentials therefore moves to the next credential rather than retrying.
        throw new FTPException(String.Format("FTP login failed on {0}", _theAddress));
      }
    }

    // Logs out of the remote host
    // Throws on network error
    private void Logout(bool isEMfirmwareImage)
    {
      try
      {
        if (LoggedIn && !isEMfirmwareImage)
        {
          SendMsg(_commSock, MsgQuit);
          RecvAndTestForCode(_commSock, CodeConnClose, true); //true = check for possible ConnectionReset
        }

        // This is cleared even when QUIT was skipped, so a later Close sends nothing.
        _loggedIn = false;
      }
      catch
      {
        throw new FTPException(String.Format("FTP logout failed on {0}", _theAddress));
      }
    }

    private void TypeI()
    {
      // Set the transfer to normal
      try
      {
        SendMsg(_commSock, MsgTypeI);
        RecvAndTestForCode(_commSock, CodeCmdOK);
      }
      catch
      {
        throw new FTPException(String.Format("FTP Type I failed on {0}", _theAddress));
      }
    }

    // Bind
    private void Listen()
    {
      // Get the local I.P. address of the comm. socket
      try
      {
        // The control socket's local endpoint text looks like "a.b.c.d:port". The data listener
        // binds to that same local IPv4 address, which PORT then advertises.
        Match match = Regex.Match(_commSock.LocalEndPoint.ToString(), "^(\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3})");
        _localIpAddr = match.Groups[1].Value;

        // Bind a local socket to OS defined ephemeral port
        _listSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        // Leave connection linger at 10 seconds
        _listSock.MakeSocketLinger(TimeoutStandard);
        
        // We want to keep the socket alive during the transfer
        //  a. we want to make sure the remote host doesn't just disappear
        //  b. we want to keep our router from thinking the port should be closed
        _listSock.MakeSocketKeepAlive();

        // Ok, parse out the I.P. address from the URI
        IPAddress address_ = IPAddress.Parse(_localIpAddr);

        // Build an end point out of it, 0 == OS will assign an ephermal port
        IPEndPoint endPnt = new IPEndPoint(address_, 0);

        // Bind to the newly created port
        _listSock.Bind(endPnt);

        // Start listening
        _listSock.Listen(0);

        // What port did we get?
        match = Regex.Match(_listSock.LocalEndPoint.ToString(), ":(\\d{1,5})$");

        _localPort = Convert.ToInt32(match.Groups[1].Value);
      }
      catch
      {
        throw new FTPException(String.Format("FTP Listen failed on {0}", _theAddress));
      }

      _listening = true;
    }

    private void Port()
    {
      /*
      The PORT command specifies the data port to be used in data connection.
      There are defaults for both the user and server data ports, and under
      normal circumstances this command and its reply are not needed.  If
      this command is used, the argument is a concatenation of a 32-bit
      internet host address and a 16-bit TCP port address.  This address
      information is broken into 8-bit fields and the value of each field is
      transmitted as a decimal number (in character string representation).
      Fields are separated by commas.  

      A port command would be:
           PORT h1,h2,h3,h4,p1,p2
      where h1 is the high order 8 bits of the internet host address.
      */

      Match match = Regex.Match(this._localIpAddr, "^(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})$");
      

      string localComIPOne = match.Groups[1].Value;
      string localComIPTwo = match.Groups[2].Value;
      string localComIPThree = match.Groups[3].Value;
      string localComIPFour = match.Groups[4].Value;

      // Splits the listening port into the two PORT bytes. For example, 50000 gives high 195 and
      // low 80, since 195 * 256 + 80 = 50000.
      int localPortHigh = this._localPort / 256;
      int localPortLow = this._localPort - (256 * localPortHigh);


      // Create the new command
      string dataPortMsg = "PORT " + localComIPOne + "," + localComIPTwo + "," + localComIPThree +
                           "," + localComIPFour + "," + localPortHigh + "," + localPortLow + MsgEOL;

      try
      {
        // Submit and check for test for confirmation
        SendMsg(_commSock, dataPortMsg);
        RecvAndTestForCode(_commSock, CodeCmdOK);
      }
      catch
      {
        throw new FTPException(String.Format("FTP Port failed on {0}", _theAddress));
      }
    }

    // What is 227 Entering Passive Mode (a1,a2,a3,a4,a5,a6).?  Why with the magical numbers, of course...
    // A PASV command would be
    //      PASV
    private void Pasv()
    {
      try
      {
        // Get our remote end point ready
        SendMsg(_commSock, MsgPasvStr);

        // Get our response
        byte[] response;
        RecvData(_commSock, out response, 64);

        // "227 Entering Passive Mode (172,19,55,48,192,199)"
        string token = Encoding.ASCII.GetString(response);

        Match match = Regex.Match(token, "(\\d{1,3},\\s*){4}(\\d{1,3})\\s*,(\\d{1,3})");
        if (match.Success)
        {
          // The regex's first group repeats, so it keeps only the last host byte; groups 2 and 3
          // are the final two numbers. The port is high * 256 + low, so "(172,19,55,48,192,199)"
          // gives 192 * 256 + 199 = 49351. The host bytes in the reply are not used, because the
          // data socket connects back to _theAddress.
          _remotePort = Convert.ToInt32(match.Groups[2].Value) * 256 + Convert.ToInt32(match.Groups[3].Value);
        }
        else
        {
          throw new FTPException(String.Format("Invalid PASV response: {0}", token));
        }

        // Connect to the newly created end point
        _sendSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        
        // Leave connection linger at 10 seconds
        _sendSock.MakeSocketLinger(TimeoutStandard);
        
        // We want to keep the socket alive during the transfer
        //  a. we want to make sure the remote host doesn't just disappear
        //  b. we want to keep our router from thinking the port should be closed
        _sendSock.MakeSocketKeepAlive();
        
        IPAddress address_ = IPAddress.Parse(_theAddress);
        IPEndPoint endPnt = new IPEndPoint(address_, _remotePort);

        DateTime start = DateTime.UtcNow;
        IAsyncResult result = _sendSock.BeginConnect(endPnt, null, null);
        while (!(result.IsCompleted))
        {
          TimeSpan span = DateTime.UtcNow - start;
          if (span.TotalSeconds >= TimeoutStandard)
          {
            throw new FTPConnectionTimeoutException(_theAddress);
          }
          Thread.Sleep(1);
        }

        // Set our base send/recv timeouts @ 10 seconds
        _sendSock.SetSocketRecvTimeout(TimeoutStandard);
        _sendSock.SetSocketSendTimeout(TimeoutStandard);
      }
      catch (Exception e)
      {
        // Every failure here, including a connect timeout, becomes a plain FTPException, so
        // callers cannot tell them apart.
        throw new FTPException(String.Format("FTP PASV failed on {0} : {1}", _theAddress, e.Message));
      }
    }

    // our Retrieve App Description, Binary, FTP request
    private void RetrAppDesc()
    {
      try
      {
        // Now tell the CM we need it's app descriptailiness
        SendMsg(_commSock, MsgRetrAppDesc);
        RecvAndTestForCode(_commSock, CodeXferOpen);
      }
      catch
      {
        throw new FTPException(String.Format("FTP RetrAppDesc failed on {0}", _theAddress));
      }
    }

    // our Store Image, Binary, FTP request
    private void StorImage(string fileName)
    {
      try
      {
        // Send the command to store a file
        SendMsg(_commSock, MsgStorImage + fileName + MsgEOL);
        RecvAndTestForCode(_commSock, CodeXferOpen);
      }
      catch
      {
        throw new FTPException(String.Format("FTP StorImage failed on {0}", _theAddress));
      }
    }

    private void XferCheck()
    {
      // Verify the file transfer
      _commSock.SetSocketRecvTimeout(TimeoutLong);

      string reply;
      RecvMsg(_commSock, out reply);

      // Test for the transfer flag
      if (!Regex.Match(reply, CodeXferClose).Success)
      {
        throw new FTPException(String.Format("FTP XferCheck failed on {0}", _theAddress));
      }
    }
    #endregion

    #region IDisposable Members

    /// <summary>
    /// Closes the sockets without sending QUIT and leaves the state flags unchanged.
    /// </summary>
    public void Dispose()
    {
      if (_commSock != null)
        _commSock.Close();

      if (_listSock != null)
        _listSock.Close();

      if (_sendSock != null)
        _sendSock.Close();
    }

    #endregion
  }
}
