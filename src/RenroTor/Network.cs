namespace RenroTor {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Text;
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;
	using System.Threading;
	using System.Text.RegularExpressions;
	using GALVITEC;
	using DorteVel;
	using DorteVel.Collections.Generic;

	internal class NetworkLocation : IEqualityComparer<NetworkLocation>, IComparable, IComparable<NetworkLocation> {
		#region Delegates
		public delegate void ChangeHostHandler(object sender, string host);
		public delegate void ChangePortHandler(object sender, UInt64 port);
		public delegate void ChangeProtocolHandler(object sender, bool useHttps);
		public delegate void ChangeIgnoreStateHandler(object sender, bool ignorePort);
		#endregion

		#region Events
		public event ChangeHostHandler HostChanged;

		public event ChangePortHandler PortChanged;

		public event ChangeProtocolHandler ProtocolChanged;

		public event ChangeIgnoreStateHandler IgnorePortChanged;
		#endregion

		#region Privates
		private string _host;
		private UInt64 _port;
		private bool _ignorePort;
		private bool _useHttps;
		#endregion

		#region Constructors

		[DebuggerStepThrough]
		public NetworkLocation(string host, UInt64 port, bool useHttps) {
			_host = host;
			_port = port;
			_useHttps = useHttps;
		}

		[DebuggerStepThrough]
		public NetworkLocation(string host, UInt64 port) {
			_host = host;
			_port = port;
			_useHttps = _port == 443;
		}
		[DebuggerStepThrough]
		public NetworkLocation(string host, UInt64 port, bool useHttps, bool ignorePort) {
			_host = host;
			_port = port;
			_useHttps = useHttps;
			_ignorePort = ignorePort;
		}

		[DebuggerStepThrough]
		public NetworkLocation(string host, int port, bool useHttps) {
			if(port < 0) throw new OverflowException(String.Format("Port cannot be negative: {0}", port));

			_host = host;
			_port = (UInt64)port;
			_useHttps = useHttps;
		}

		[DebuggerStepThrough]
		public NetworkLocation(string host, int port) {
			if(port < 0) throw new OverflowException(String.Format("Port cannot be negative: {0}", port));

			_host = host;
			_port = (UInt64)port;
			_useHttps = _port == 443;
		}

		[DebuggerStepThrough]
		public NetworkLocation(string host) {
			_host = host;
			_port = 80;
			_useHttps = false;
		}

		#endregion

		#region Accessors

		public string Host {
			[DebuggerStepThrough]
			get {
				return _host;
			}
			[DebuggerStepThrough]
			set {
				_host = value;
				if(HostChanged != null) HostChanged(this, _host);
			}
		}

		public UInt64 Port64 {
			[DebuggerStepThrough]
			get {
				return _port;
			}
			[DebuggerStepThrough]
			set {
				_port = value;
				if(PortChanged != null) PortChanged(this, _port);
			}
		}

		public int Port {
			[DebuggerStepThrough]
			get {
				if(_port <= Int32.MaxValue)
					return (int)_port;
				throw new OverflowException(String.Format("Port {0} is greater than int.MaxValue", _port));
			}
			[DebuggerStepThrough]
			set {
				if(value < 0) throw new OverflowException(String.Format("Port cannot be negative: {0}", value));

				_port = (UInt64)value;
				if(PortChanged != null) PortChanged(this, _port);
			}
		}
		public bool UseHTTPS {
			[DebuggerStepThrough]
			get {
				return _useHttps;
			}
			[DebuggerStepThrough]
			set {
				_useHttps = value;
				if(ProtocolChanged != null) ProtocolChanged(this, _useHttps);
			}
		}
		public bool IgnorePort {
			[DebuggerStepThrough]
			get {
				return _ignorePort;
			}
			[DebuggerStepThrough]
			set {
				_ignorePort = value;
				if(IgnorePortChanged != null) IgnorePortChanged(this, _ignorePort);
			}
		}
		#endregion

		#region IEqualityComparer
		[DebuggerStepThrough]
		public override string ToString() {
			if(UseHTTPS) {
				if(this.Port64 > Int32.MaxValue) return String.Format("(s) {0}:{1}", Host.ToLowerInvariant(), Port64.ToString("X16"));
				else if(443 == Port) return String.Format("(s) {0}", Host).ToLowerInvariant();
				else return String.Format("(s) {0}:{1}", Host, Port).ToLowerInvariant();
			} else {
				if(this.Port64 > Int32.MaxValue) return String.Format("{0}:{1}", Host.ToLowerInvariant(), Port64.ToString("X16"));
				else if(80 == Port) return Host.ToLowerInvariant();
				else return String.Format("{0}:{1}", Host, Port).ToLowerInvariant();
			}
		}
		[DebuggerStepThrough]
		public override int GetHashCode() { return ToString().GetHashCode(); }
		[DebuggerStepThrough]
		public int GetHashCode(NetworkLocation nl) { return nl.GetHashCode(); }

		[DebuggerStepThrough]
		public override bool Equals(object obj) {
			if(obj.GetType() != typeof(NetworkLocation))
				throw new ArgumentException(String.Format("Invalid comparison of NetworkLocation to {0}.", obj.GetType()), "obj");

			return Equals(this, (NetworkLocation)obj);
		}

		[DebuggerStepThrough]
		public bool Equals(NetworkLocation x, NetworkLocation y) {
			return String.Equals(x.ToString(), y.ToString());
		}
		#endregion

		#region IComparable
		[DebuggerStepThrough]
		public int CompareTo(object obj) {
			if(obj.GetType() != typeof(NetworkLocation))
				throw new ArgumentException(String.Format("Invalid comparison of NetworkLocation to {0}.", obj.GetType()), "obj");

			return CompareTo((NetworkLocation)obj);
		}

		[DebuggerStepThrough]
		public int CompareTo(NetworkLocation other) {
			//try comparing IPs before we compare some strings
			if(Host.ToLowerInvariant() != other.Host.ToLowerInvariant()) {
				IPAddress ip, otherIp;

				//this host is an IP but not other... so we're less than the object being compared
				if(IPAddress.TryParse(this.Host, out ip)) {
					//both is an IP
					if(IPAddress.TryParse(other.Host, out otherIp)) {
						var thisIp = ip.GetAddressBytes();
						var thatIp = otherIp.GetAddressBytes();

						//should never be different, but can't hurt to check
						if(thisIp.Length == thatIp.Length) {
							for(int i = 0; i < thisIp.Length; ++i) {
								if(thisIp[i] != thatIp[i])
									return thisIp[i].CompareTo(thatIp[i]);
							}

							//shouldn't count on the two IP's being the same right here.
							return 0;
						} else {
							return thisIp.Length.CompareTo(thatIp.Length);
						}
					} else {
						return -1;
					}
				} else if(IPAddress.TryParse(other.Host, out otherIp)) {
					return 1;
				}

				return this.Host.ToLowerInvariant().CompareTo(other.Host.ToLowerInvariant());
			}

			if(this.UseHTTPS == other.UseHTTPS) {
				return this.Port64.CompareTo(other.Port64);
			} else {
				return this.UseHTTPS.CompareTo(other.UseHTTPS);
			}
		}
		#endregion
	}

	internal static class IP {
		public static int CompareIPs(byte[] startIP, byte[] endIP) {
			int difference = 0;

			if(startIP == null) throw new ArgumentNullException("startIP", "Null starting IP passed to CompareIPs.");
			if(endIP == null) throw new ArgumentNullException("endIP", "Null ending IP passed to CompareIPs.");

			for(int i = 0; i < startIP.Length && difference == 0; ++i)
				difference = endIP[i] - startIP[i];
			return difference;
		}
	}

	internal static class ICMP {
		public static bool PingUnit(IPHostEntry host, double timeOut, ManualResetEvent cancel = null, GuiUpdater p = null) {
			if(host.AddressList.Length < 1 || host.AddressList[0] == null) {
				throw new ArgumentException("Invalid host passed to PingUnit.");
			}
			return PingUnit(host.AddressList[0], timeOut, cancel, p);
		}

		public static bool PingUnit(IPAddress host, double timeOut, ManualResetEvent cancel = null, GuiUpdater p = null) {
			if(host == null) throw new ArgumentNullException("host", "Null host passed to PingUnit.");

			return PingUnit(host.ToString(), timeOut, cancel, p);
		}

		public static bool PingUnit(NetworkLocation host, double timeOut, ManualResetEvent cancel = null, GuiUpdater p = null) {
			return PingUnit(host.Host, timeOut, cancel, p);
		}

		public static bool PingUnit(string host, double timeOut, ManualResetEvent cancel = null, GuiUpdater p = null) {
			DateTime StartTime;
			DateTime EndTime;
			bool success;

			if(p == null) p = GuiUpdater.DummyPrinter;

			if(String.IsNullOrEmpty(host)) {
				throw new ArgumentException("Null or empty host passed to PingUnit", host);
			}

			StartTime = DateTime.UtcNow;
			EndTime = StartTime.AddSeconds(timeOut);
			var pingSender = new Ping();
			success = true;

			p.Text = "Pinging Unit";

			if(cancel != null && cancel.WaitOne(0, false)) throw new DorteVel.Exceptions.CancelledException();

			try {
				while(pingSender.Send(host, 1000).Status != IPStatus.Success) {
					if(DateTime.UtcNow > EndTime) {
						success = false;
						break;
					}

					if(cancel != null && cancel.WaitOne(0, false)) throw new DorteVel.Exceptions.CancelledException();
				}
			} catch(DorteVel.Exceptions.CancelledException) {
				throw;
			} catch {
				p.Text = "Failed";
				throw;
			} finally {
				p.Mode = AnimationMode.Static;
				pingSender.Dispose();
			}

			if(success) {
				p.Text = "OK";
			} else {
				p.Text = "Failed";
			}

			return success;
		}
	}

	internal static class NetworkExtensions {
		public static IList<string> Hosts(this IList<NetworkLocation> nls) {
			IList<string> hosts = new List<string>(nls.Count);

			hosts.AddRange(nls.Select(t => t.Host));

			return hosts;
		}

		#region NetworkCredential
		#region List<NetworkCredential>
		#region Functions
		[DebuggerStepThrough]
		public static void Add(this IList<NetworkCredential> list, string u, string p) { if(list == null) throw new NullReferenceException("Null NetworkCredential list passed to Add."); list.Add(new NetworkCredential(u, p)); }
		#endregion
		#endregion
		#endregion

		#region IPHostEntry
		#region IPHostEntry
		#region NetworkExtensions
		#region Functions
		public static int CompareFirstIP(this IPHostEntry ip, IPHostEntry other) {
			if(other == null) throw new ArgumentNullException("other", "Null value passed to CompareFirstIP");
			if(ip.AddressList == null || ip.AddressList.Length == 0) throw new ArgumentOutOfRangeException("ip", "Null or empty address passed to CompareFirstIP");
			if(other.AddressList == null || other.AddressList.Length == 0) throw new ArgumentOutOfRangeException("other", "Null or empty address passed to CompareFirstIP");

			byte[] ip1 = ip.AddressList[0].GetAddressBytes();
			byte[] ip2 = other.AddressList[0].GetAddressBytes();
			return ip1.CompareTo(ip2);
		}
		#endregion
		#endregion
		#endregion

		#region List<IPHostEntry>
		#region Functions

		[DebuggerStepThrough]
		public static bool Contains(this IList<IPHostEntry> ips, string ip) {
			if(ips == null) throw new ArgumentNullException("ips", "Null list passed to ListContainsIP.");
			if(String.IsNullOrEmpty(ip)) throw new ArgumentNullException("ips", "Null or empty IP address passed to ListContainsIP.");

			return ips.Any(ipEntry => ipEntry.AddressList[0].ToString() == ip);
		}
		#endregion
		#endregion
		#endregion

		#region Socket
		#region Socket
		#region NetworkExtensions
		#region Functions
		public static void MakeSocketLinger(this Socket sock, int lingerTime) {
			var lingerOption = new LingerOption(true, lingerTime);
			sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
		}
		public static void MakeSocketKeepAlive(this Socket sock) {
			sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
		}
		public static void SetSocketSendTimeout(this Socket sock, int timeout) { sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout * 1000); }
		public static void SetSocketRecvTimeout(this Socket sock, int timeout) { sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout * 1000); }
		public static void SocketKill(this Socket sock) { if(sock != null) sock.Close(); }
		#endregion
		#endregion
		#endregion
		#endregion

		#region NetworkCredential
		#region NetworkCredential
		#region NetworkExtensions
		#region Functions
		[DebuggerStepThrough]
		public static string GenerateCredentialsString(this NetworkCredential credentials) {
			string userpass = String.Format("{0}:{1}", credentials.UserName, credentials.Password);
			return Convert.ToBase64String(Encoding.ASCII.GetBytes(userpass));
		}

		#endregion
		#endregion
		#endregion

		#region List<NetworkCredential>
		#region NetworkExtensions
		#region Functions
		public static void RemoveDuplicates(this IList<NetworkCredential> list) {
			for(int i = 0; i < list.Count; ++i) {
				if(list[i].UserName == "") { list.RemoveAt(i); --i; continue; }

				for(int j = i + 1; j < list.Count; ++j) {
					if(list[i].UserName == list[j].UserName && list[i].Password == list[j].Password) {
						list.RemoveAt(j);
						--j;
					}
				}
			}
		}

		public static int MergeDuplicates(this IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> newUnitIPs) {
			var credentialsByLocation = new Dictionary<NetworkLocation, IList<NetworkCredential>>();

			int amount = newUnitIPs.Count;

			for(int i = 0; i < newUnitIPs.Count; ++i) {
				if(!credentialsByLocation.ContainsKey(newUnitIPs[i].Key)) {
					if(newUnitIPs[i].Value == null) newUnitIPs[i].Value = new List<NetworkCredential>();
					credentialsByLocation.Add(newUnitIPs[i].Key, newUnitIPs[i].Value);
				} else {
					credentialsByLocation[newUnitIPs[i].Key].AddRange(newUnitIPs[i].Value);
					newUnitIPs.RemoveAt(i);
					i--;
					continue;
				}
			}

			foreach(var v in newUnitIPs) {
				RemoveDuplicates(credentialsByLocation[v.Key]);
				v.Value = credentialsByLocation[v.Key];
			}

			return amount - newUnitIPs.Count;
		}

		public static bool ContainsValue(this IEnumerable<NetworkCredential> list, NetworkCredential val) {
			return list.Any(cred => cred.UserName == val.UserName && cred.Password == val.Password);
		}
		#endregion
		#endregion
		#endregion
		#endregion

		#region IList<HTTP.PostVariables>
		#region NetworkExtensions
		#region Functions
		[DebuggerStepThrough]
		public static void Add(this IList<HTTP.PostVariable> list, string n, string v) { if(list == null) throw new NullReferenceException("Null HTTP.PostVariable list passed to Add."); list.Add(new HTTP.PostVariable(n, v)); }
		[DebuggerStepThrough]
		public static string GenerateVarsString(this IList<HTTP.PostVariable> variables) {
			StringBuilder sb = new StringBuilder();

			if(variables == null || variables.Count == 0) return "";

			foreach(var v in variables) {
				sb.AppendFormat("{0}={1}&", Uri.EscapeDataString(v.Name), Uri.EscapeDataString(v.Value));
			}

			if(sb.Length > 0) sb = sb.Remove(sb.Length - 1, 1);

			return sb.ToString();
		}



		#endregion
		#endregion
		#endregion

		#region IList<SettableKeyValuePair<string, IList<NetworkCredentials>>>
		#region NetworkExtensions
		#region Functions
		public static int UpdateAndRemoveDuplicates(this IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> newUnitIPs, IDictionary<NetworkLocation, IList<NetworkCredential>> existingUnits) {
			if(existingUnits == null) existingUnits = new Dictionary<NetworkLocation, IList<NetworkCredential>>(0);

			//arg checks
			if(newUnitIPs == null) throw new ArgumentNullException("newUnitIPs", "Null list passed to GetAndRemoveDuplicates.");

			int amount = newUnitIPs.Count;

			//check for duplicates
			for(int i = 0; i < newUnitIPs.Count; ++i) {
				NetworkLocation nl = newUnitIPs[i].Key;

				if(existingUnits.ContainsKey(nl)) {
					if(existingUnits[nl] == null) existingUnits[nl] = new List<NetworkCredential>();

					existingUnits[nl].AddRange(newUnitIPs[i].Value);
					RemoveDuplicates(existingUnits[nl]);

					//remove from list
					newUnitIPs.RemoveAt(i);
					--i;
				}
			}

			return amount - newUnitIPs.Count;
		}
		#endregion
		#endregion
		#endregion

		#region string
		#region string
		#region NetworkExtensions
		#region Functions
		public static bool IsValidHostName(this string hostName) {
			return Regex.Match(hostName, "^[0-9a-zA-Z]([0-9a-zA-Z-.]*[0-9a-zA-Z])?$").Success;
		}
		#endregion
		#endregion
		#endregion
		#endregion
	}
}
