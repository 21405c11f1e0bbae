using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex;
using FenvaRex.Firmware;
using GALVITEC;
using RenroTor;
using DorteVel;
using DorteVel.Exceptions;

namespace FenvaRex.Devices
{
	/// <summary>
	/// A subclass of GDevice for Digi devices
	/// </summary>
	internal class DigiDevice : GDevice
	{
		/// <summary>
		/// Creates a new instance of a Digi device
		/// </summary>
		/// <param name="address">The IP address of the device</param>
		/// <param name="xmlData">The XML data available</param>
		/// <param name="activePrinter">The progress bar for status messages pertaining to this GDevice.</param>
		/// <param name="haTargeting">Passed on to the base device.</param>
		/// <param name="Credentials">An already determined set of FTP credentials.</param>
		public DigiDevice(NetworkLocation address, IndexedList<int, Xml.Sensor> xmlData, GuiUpdater activePrinter, bool haTargeting, IEnumerable<NetworkCredential> Credentials)
			: base(address, xmlData, activePrinter, haTargeting, Credentials)
		{
		}

		/// <summary>
		/// Returns the I/O richness of this GDevice
		/// </summary>
		public override HardwareType HwType
		{
			get
			{
				return HardwareType.Digi;
			}
		}

		/// <summary>
		/// Disposes of the device when it is finalized
		/// </summary>
		~DigiDevice()
		{
			base.Dispose(false);
		}

		/// <summary>
		/// Uploads firmware to the current GDevice using FTP
		/// </summary>
		/// <param name="activeUpdaters">A object which can throttle the number of times this method can be executed at one time.</param>
		/// <param name="cancel">Signals that the update should be cancelled before the upload.</param>
		public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
		{
			// Returns false on any failure. Every exception below is caught and only its message
			// is shown on ActivePrinter.
			bool semaphoreReleased = false;
			bool successful = false;
			if (activeUpdaters != null)
			{
				activeUpdaters.WaitOne();
			}
			try
			{
				FenvaRex.Firmware.DigiFirmware fw = (DigiFirmware)FenvaRex.Firmware.FirmwareList.GetNewestFirmware(AvailableFirmware);

				#region Ensure the firmware we're using can be converted
				// A different target type is allowed only when OEMConversions maps this unit's
				// current type to exactly that type.
				if (fw.SwType != SwType)
				{
					if (!DigiFirmware.OEMConversions.ContainsKey(SwType) ||
						DigiFirmware.OEMConversions[SwType] != fw.SwType)
					{
						throw new FenvaRexException(string.Format("Cannot convert {0} device to {1}", SwType, fw.SwType));
					}
				}
				#endregion Ensure the firmware we're using can be converted

				IList<NetworkCredential> passwords = Credentials;
				// No credentials, or a single entry with a blank or "reset" user name, falls back
				// to the factory FTP passwords.
				if (passwords == null || passwords.Count == 0 ||
					(passwords.Count == 1 && (passwords[0].UserName == "" || passwords[0].UserName == "reset"))
					)
				{
					passwords = Factory.GetUnitFtpPasswords(this);
				}

				ActivePrinter.Mode = AnimationMode.Spinner;
				ActivePrinter.Text = "Updating firmware";
				byte[] data = fw.GetFirmwareImage();
				// Cancellation is checked only here. Once the upload starts, the update runs to
				// the end.
				if (cancel != null && cancel.WaitOne(0, false))
				{
					throw new CancelledException();
				}
				FTP.UploadFile(Address, fw.FirmwareFileName, data, passwords, true, false, ActivePrinter);
				// The slot is given back as soon as the upload ends, so other units can upload
				// while this one reboots.
				if (activeUpdaters != null) activeUpdaters.Release();
				// Marks the semaphore slot as already released, so the finally block does not
				// release it a second time.
				semaphoreReleased = true;
				ActivePrinter.PrintWaitCountDown(15, "Waiting for reboot",
				                                 null);
				if (!Reboot(false))
				{
					throw new FenvaRexException("Unit failed to reboot after firmware update.");
				}
				ActivePrinter.PrintWaitCountDown(30, "Waiting for startup",
												 null);
				ActivePrinter.Mode = AnimationMode.Spinner;

				ActivePrinter.Text = "Gathering version data";
				UpdateUnitData();

				// UpdateUnitData refreshes Version, so this compares what the unit reports after
				// restart with the image it was sent.
				if (!Version.Equals(fw.Version))
					throw new FenvaRexException("Failed version check.", Address);
				successful = true;
				ActivePrinter.Text = string.Format("OK.  New version: {0}.", fw.Version);
			}
			catch (System.Net.Sockets.SocketException)
			{
				ActivePrinter.Text = "Connection lost while uploading image.bin.  Contact support.";
			}
			catch (Exception ex)
			{
				ActivePrinter.Text = ex.Message;
			}
			finally
			{
				ActivePrinter.Mode = AnimationMode.Static;
				if (!semaphoreReleased && activeUpdaters != null)
					activeUpdaters.Release();
			}
			return successful;
		}

		/// <summary>
		/// Determines the software type of the current GDevice and places it in the GDevice.swType property.
		/// </summary>
		protected internal override void DetermineSoftwareType()
		{
			IList<NetworkCredential> passwords = Credentials;
			
			if (passwords == null || passwords.Count == 0 ||
			    (passwords.Count == 1 && (passwords[0].UserName == "" || passwords[0].UserName == "reset"))
				)
			{
				passwords = Factory.GetUnitFtpPasswords(this);
			}
			string buildTag = FTP.GetBuildTag(Address, passwords, true, false, ActivePrinter);
			// A build tag such as "@@@5.10@@@XYZ@@@" gives version "5.10" and type "XYZ". The
			// version needs a digit, a dot and at least two more digits.
			Match match = Regex.Match(buildTag, "@@@(\\d\\.\\d\\d+?\\S{0,})@@@(\\S.+)@@@");
			if (match.Success)
			{
				Version = new VersionNumber(match.Groups[1].Value, false);
				SwType = match.Groups[2].Value;
				// OEM always mirrors the software type read from the build tag.
				OEM = SwType;
				return;
			}
			throw new DeviceNotProgrammedException(string.Format("Unable to determine software type for Digi at {0}", Address.Host));
		}

		/// <summary>
		/// Reboots the current GDevice
		/// </summary>
		/// <returns>Boolean indicating whether or not the GDevice rebooted</returns>
		public override bool Reboot(bool forceReboot)
		{
			ActivePrinter.Mode = AnimationMode.Spinner;
			ActivePrinter.Text = "Waiting for reboot";
			bool success = false;
			try
			{
				success = RenroTor.ICMP.PingUnit(Address, 60.0, null, null);
				if (!success)
				{
					// If the ping gets no answer, a 200 response to a GET of "/" also counts as
					// rebooted. HTTPS gets 60 instead of 10 as its timeout.
					int timeOut = 10;
					if (Address.UseHTTPS)
						timeOut = 60;
					int credentialsIndex;
					RenroTor.HTTP.HttpResponseBlock response = Network.HTTPWrapper.SendGet(this, "/", timeOut, out credentialsIndex, null, false);
					if (response.Code == HttpStatusCode.OK)
						success = true;
				}
			}
			finally
			{
				ActivePrinter.Mode = AnimationMode.Static;
				ActivePrinter.Text = (success) ? "OK" : "Failed to reboot";
			}
			return success;
		}
	}
}
