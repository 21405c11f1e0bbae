using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using FenvaRex.Devices;
using GALVITEC.Controls;
using RenroTor;
using DorteVel;
using DorteVel.Collections.Generic;

using static DorteVel.IO;
using static DorteVel.UtilExtensions;

namespace Updater
{
	class IPFile
	{
		/// <summary>
		/// Read the ASU IP file.
		/// </summary>
		/// <param name="fileName">Name of the IP file.</param>
		/// <param name="p">The ProgressBar</param>
		/// <returns>The ASU IPs to retrieve</returns>
		internal static IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ProcessIPsFile(string fileName, ProgressBar p, ManualResetEvent cancel)
		{
			var IPLocations = new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>();
			IDictionary<string, IList<NetworkCredential>> credentialsByHost = new Dictionary<string, IList<NetworkCredential>>();
			TextReader reader = null;

			if (cancel == null)
				throw new ArgumentNullException(nameof(cancel), "Null ManualResetEvent passed to ProcessIPsFile.");

			try
			{
				reader = new StreamReader(fileName, Encoding.ASCII);

				// Read through the lines until we find an ASU IP.
				string line = reader.ReadNextLine();

				// Check to see if we not really using an ASU file,
				// so maintain backwards compatiblity.
				if (line?.StartsWith("<ASU") == true)
				{
					// The first line already starts with "<ASU", so at least one section is always
					// tried, and cancel is polled without waiting between sections.
					do
					{
						// ProcessIPFileEntry advances line through the ref parameter, so the loop
						// ends once it returns null at end of file.
						var entry = ProcessIPFileEntry(reader, ref line);

						// We don't know if we have a new IP or are just adding a u/p to an existing one,
						// so process as appropriate.

						// Haven't seen this IP address before so just add it to list 
						if (entry != null)
						{
							// Entries are merged by host alone, so a repeated host keeps the port
							// and HTTPS flag of its first section and only adds credentials.
							if (!credentialsByHost.ContainsKey(entry.Key.Host))
							{
								credentialsByHost.Add(entry.Key.Host, new List<NetworkCredential>());
								IPLocations.Add(new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(entry.Key, null));
							}

							// The empty placeholder credential is not stored, so a host listed
							// without a login ends up with an empty list rather than null.
							if (entry.Value != null && entry.Value.UserName != "")
								credentialsByHost[entry.Key.Host].Add(entry.Value);
						}
					} while ((line != null) && !cancel.WaitOne(0, false));

					foreach (var ipCreds in IPLocations)
					{
						// Credentials are attached only after all sections are read, so logins
						// from later sections for the same host are included; this also runs after
						// a cancel.
						ipCreds.Value = credentialsByHost[ipCreds.Key.Host];
					}
				}
				else
				{
					// We have to initialize line in this odd way because turning this into a for loop seems to bypass
					// static code analysis of how many times the variable gets initialized.
					while (!String.IsNullOrEmpty(line) && !cancel.WaitOne(0, false))    // Read the file until either the lines run out or the user cancels
					{
						var l = new NetworkLocation(line);
						IPLocations.Add(l, new List<NetworkCredential>());
						p.PerformStep(1);
						line = reader.ReadNextLine();
					}
				}
				IPLocations.MergeDuplicates();
			}
			catch (ArgumentException e)
			{
				// Every ArgumentException from the try block is reported this way, with the
				// original kept as the inner exception.
				throw new ArgumentException("No file name given", e);
			}
			catch (IOException e)
			{
				throw new IOException("Invalid file name: " + fileName, e);
			}
			finally
			{
				// Close the file anyway
				if (reader != null)
                   reader.Close();
			}
			return IPLocations;
		}

		/// <summary>
		/// Write ASU IPs to a file.
		/// </summary>
		/// <param name="file">The stream to write to.</param>
		/// <param name="units">The units to write.</param>
		/// <param name="header">A header for each file.</param>
		internal static void WriteIPsFile(Stream file, IList<GDevice> units, string header)
		{
			StreamWriter writer = null;

			if (units == null)
				throw new ArgumentNullException(nameof(units), "Null IP address list passed to WriteIPsFile");

			if (file == null)
				throw new ArgumentNullException(nameof(file), "Null file stream passed to WriteIPsFile");

			// We don't have any units so don't write a file. 
			if (units.Count == 0)
				return;

			try
			{
				// http://www.eggheadcafe.com/articles/20010217.asp
				writer = new StreamWriter(file, Encoding.ASCII);

				// Include a header each file.
				writer.WriteLine(header);

				foreach (var unit in units)
				{
					// A unit without credentials gets one empty pair, so its section still has
					// user= and pass= lines; note this changes the unit itself.
					if (unit.Credentials == null)
					{
						unit.Credentials = new List<NetworkCredential>();
						unit.Credentials.Add("","");
					}

					// One section per login: the reader takes one user and password from each
					// section and joins the sections of a host. A unit with no login gets one
					// section without user= and pass=, which reads back as that unit with no login.
					foreach (var cred in unit.Credentials.Count > 0 ? unit.Credentials : new NetworkCredential[] { null })
					{
						writer.WriteLine(); // Make the file more human-readable.
						writer.WriteLine("ip={0}", unit.Address.Host);
						if (unit.Address.UseHTTPS)
							writer.WriteLine("https=true");
						if ((!unit.Address.UseHTTPS && (unit.Address.Port != 80)) ||
							(unit.Address.UseHTTPS && (unit.Address.Port != 443)))
						{
							writer.WriteLine("port={0}", unit.Address.Port);
						}

						if (cred != null)
						{
							writer.WriteLine("user={0}", cred.UserName);
							writer.WriteLine("pass={0}", cred.Password);
						}
					}
				}
			}
			finally
			{
				if (writer != null)
					writer.Close();
			}
		}

		/// <summary>
		/// Process a section in an IP file and associated credentials.
		/// </summary>
		/// <param name="reader">TextReader to read the section from</param>
		/// <param name="line">Start of section in the file.</param>
		/// <returns></returns>
		private static SettableKeyValuePair<NetworkLocation, NetworkCredential> ProcessIPFileEntry(TextReader reader, ref string line)
		{
			string ip = null, user = null, password = null;
			int port = 0;
			bool https = false;
			Match m = null;

			// Parse the current section of the IP file.
			while ((line != null) && !(m = Regex.Match(line, @"ip\s*=(.*)")).Success)
			{
				// Skip to the next ip value
				line = reader.ReadNextLine();
			}

			if (line != null)
			{
				ip = m.Groups[1].Value.Trim();

				// Get the other possible values for this IP.
				line = reader.ReadNextLine();

				// Any line starting with "ip" ends the section, and that same line is then matched
				// by the ip= search on the next call.
				while ((line != null) && !line.StartsWith("ip"))
				{
					m = Regex.Match(line, @"(user|pass|password|port|https)\s*=(.*)");
					try
					{
						if (m.Success)
						{
							switch (m.Groups[1].Value)
							{
								case "user":
									user = m.Groups[2].Value.Trim();
									break;
								case "password":
								case "pass":
									password = m.Groups[2].Value.Trim();
									break;
								case "port":
									// A bad or overflowing port leaves port at 0, which later
									// falls back to the default port.
									port = Convert.ToInt32(m.Groups[2].Value.Trim());
									break;
								case "https":
									https = Convert.ToBoolean(m.Groups[2].Value.Trim());
									break;
								// Ignore unrecognized values.
								default:
									return null;    // Zero out this entry, since we don't know how to handle who knows what value.
							}
						}
					}
					catch (FormatException)		{ }	// Ignore typos in values read from file.
					catch (OverflowException)	{ }
					line = reader.ReadNextLine();
				}
			}


			// For example, "https=true" with no usable port gives 443, and a plain entry gives 80.
			if (port < 1)
				port = https ? 443 : 80;

			// A section with only a user or only a password is dropped.
			if ((ip != null) && (user != null) && (password != null))
			{
				var l = new NetworkLocation(ip, port, https);
				var c = new NetworkCredential(user, password);

				return new SettableKeyValuePair<NetworkLocation, NetworkCredential>(l, c);
			}
			else if ((ip != null) && (user == null) && (password == null))
			{
				var l = new NetworkLocation(ip, port, https);
				var c = new NetworkCredential("", "");	//lookups into a dictionary do not work if key is null so use empty strings as
				// the default key when safe credentials are not given.
				return new SettableKeyValuePair<NetworkLocation, NetworkCredential>(l, c);
			}

			// Cannot process this IP address for some reason, 
			// so zero it out, since we don't have the necessary values.
			return null;
		}
	}
}
