/*
 * Updates this device's firmware, web data and onboard PIC over HTTP, and also handles reboot,
 * restoring defaults, kWh reset and software-type detection. UpdateFirmware sends factory-format
 * images to ConvertFirmware, and ConvertFirmware sends other formats back into the private
 * UpdateFirmware with forceOverride set. Each update path uploads, reboots, rereads unit data,
 * checks the exact version and then updates the PIC if the firmware is new enough. These methods
 * share the ActivePrinter progress display, the Credentials list and the XmlData sensor map, where
 * key -1 holds the main packet attributes and key 0 the onboard device. An optional semaphore
 * limits concurrent updaters. It is released as soon as the uploads succeed, or else in finally.
 */
using System.Collections.Generic;
using FenvaRex.Firmware;
using FenvaRex.Devices.Xml;
using FenvaRex.Network;
using static RenroTor.HTTP;
using System.Threading;
using IO = System.IO;
using Net = System.Net;
using RenroTor;
using DorteVel;
using GALVITEC;
using DorteVel.Exceptions;
using Text = System.Text;
using Threading = System.Threading;
using Math = System.Math;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using System;

namespace FenvaRex.Devices
{
	internal class QuetzalDevice : GDevice
	{
		/// <summary>
		/// A single upload page, passed to the factory-conversion and PIC upload calls.
		/// </summary>
		private static readonly IList<string> MerlinUploadPages = InitUploadPages();
		/// <summary>
		/// UpdatePIC refuses to run below this firmware version, and both firmware paths call
		/// UpdatePIC only when the new firmware is at or above it.
		/// </summary>
		private static readonly VersionNumber MinPicUpdateVersion = new VersionNumber("3.1.10");
		public const string FactoryOEMCode = "FACTORY";
		/// <summary>
		/// When forceOverride is set, these three ASCII bytes are copied over the start of the
		/// firmware image before upload.
		/// </summary>
		private static readonly byte[] OverrideOEMEncoding = new byte[] { (byte)'A', (byte)'L', (byte)'L' };

		private static IList<string> InitUploadPages()
		{
			IList<string> uploadPages = new List<string>(1);
			uploadPages.Add("merlin.html");
			return uploadPages;
		}

		public QuetzalDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater p, bool ha,
			IEnumerable<Net.NetworkCredential> c)
			: base(address, xmlData, p, ha, c)
		{ }

		#region Properties

		/// <summary>
		/// Returns the type of hardware for this device (Solo-eStat, Channel-eStat, ODS-Integra-no-NIC,
		/// Owl-Main, Owl-Remote, Outlet-Strip, Paulownia, UPC, Hummingbird, Quetzal, Merlin)
		/// </summary>
		public override HardwareType HwType
		{
			get
			{
				return HardwareType.Quetzal;
			}
		}

		#endregion

		~QuetzalDevice()
		{
			Dispose(false);
		}

		#region IDevice Overrides

		/// <summary>
		/// Passes forceOverride false and no firmware, so the newest entry in AvailableFirmware is
		/// used.
		/// </summary>
		public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
		{
			return UpdateFirmware(activeUpdaters, cancel, false);
		}

		/// <summary>
		/// Reports failure through the return value rather than by throwing: any exception is
		/// caught, its message is left on ActivePrinter.Text and false is returned. The semaphore
		/// wait happens before anything else. The semaphoreReleased flag stops finally from
		/// releasing a slot that was already released after a successful upload.
		/// </summary>
		private bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel, bool forceOverride, QuetzalFirmware fw = null)
		{
			bool semaphoreReleased = false;
			bool retVal = true;
			if (activeUpdaters != null)
				activeUpdaters.WaitOne();
			ActivePrinter.Text = "Updating firmware";
			ActivePrinter.Mode = AnimationMode.Spinner;
			try
			{
				// The cast throws if the newest available firmware is not a QuetzalFirmware. The
				// catch below turns that into a false return.
				if (fw == null)
				{
					fw = (QuetzalFirmware)FirmwareList.GetNewestFirmware(AvailableFirmware);
				}
				if (fw.FileType == QuetzalFirmware.FileFormat.Factory)
				{
					// A null semaphore is passed because this call already holds a slot.
					// ConvertFirmware calls back here only for non-factory images, so the two
					// methods cannot loop.
					ConvertFirmware(fw, null, cancel);
				}
				else
				{
					if (HttpAlive == false)
						throw new Net.WebException("Unable to update firmware due to bad flash file.");

					IList<string> passwordPages = GDevice.Factory.GetUnitHttpUploadPages(this);
					ActivePrinter.Mode = AnimationMode.Spinner;
					ActivePrinter.Text = "Updating firmware";
					try
					{
						//make sure we are trying to apply firmware for a device we're on
						//subvert checks immediately as there will be a mismatch during every conversion, point being it isn't here
						if (fw.OEM != OEM && !forceOverride)
						{
							// A mismatched OEM is accepted only when OEMConversions maps the
							// unit's current OEM to the firmware's SwType. In that case
							// forceOverride is turned on, so the image start is overwritten and
							// the software type is detected again after reboot.
							if (!QuetzalFirmware.OEMConversions.ContainsKey(OEM) || QuetzalFirmware.OEMConversions[OEM] != fw.SwType)
								throw new FenvaRexException(string.Format("Cannot convert {0} device to {1}", SwType, fw.SwType));
							else
								forceOverride = true;
						}
						byte[] fwImage = fw.GetFirmwareImage();
						if (forceOverride)
						{
							// Works on a fresh array, so the array returned by GetFirmwareImage
							// keeps its own first bytes.
							byte[] newFwImage = new byte[fwImage.Length];
							System.Array.Copy(fwImage, newFwImage, newFwImage.Length); //does a shallow copy
							System.Array.Copy(OverrideOEMEncoding, 0, newFwImage, 0, OverrideOEMEncoding.Length);
							fwImage = newFwImage;
						}

						// A zero-timeout poll: cancellation is checked only here, before the
						// upload starts.
						if (cancel != null && cancel.WaitOne(0, false))
							throw new CancelledException();

						HttpResponseBlock response = HTTPWrapper.UploadFile(fwImage, fw.FirmwareFileName, this,
							"combine_upload", "fw_image", null, null, null, passwordPages);

						// Success is any case-insensitive "succeeded" in the reply. Otherwise the
						// h2 and p texts are pulled out, and when the pattern does not match both
						// are empty and the message reads "Failed: .".
						if (response.Response.ToLowerInvariant().Contains("succeeded") == false)
						{
							Match errorMatch = System.Text.RegularExpressions.Regex.Match(response.Response, "<h2>(.*)</h2><p>(.*)<br>");
							string baseMessage = errorMatch.Groups[1].Value;
							string detailMessage = errorMatch.Groups[2].Value;
							if (baseMessage.Contains("company firmware"))
								detailMessage = baseMessage;

							throw new FenvaRexException(string.Format("Failed: {0}.", detailMessage), Address);
						}
						// Frees the slot right after the upload so other updaters can proceed
						// while this unit reboots.
						if (activeUpdaters != null)
							activeUpdaters.Release();
						semaphoreReleased = true;
					}
					catch (IO::IOException ex)
					{
						throw new IO.IOException("Connection lost while uploading firmware.", ex);
					}

					// Reboot(false) posts no reboot request. It waits the computed reboot time and
					// then pings the unit.
					if (!Reboot(false))
					{
						throw new FenvaRexException("Unit " + Address.Host + " failed to reboot after firmware update.");
					}
					ActivePrinter.Mode = AnimationMode.Spinner;
					ActivePrinter.Text = "Gathering version data";
					// Passing forceOverride makes UpdateUnitData redo the HTTP software-type
					// probe, because the overwritten image start can change the reported OEM.
					UpdateUnitData(forceOverride);
					if (Version.Equals(fw.Version) == false)
					{
						throw new FenvaRexException("Failed version check.", Address);
					}
					if (fw.Version >= MinPicUpdateVersion)
					{
						UpdatePIC(0, false, "~~~~");
					}
					ActivePrinter.Text = string.Format("OK.  New version: {0}.", fw.Version);
				}
			}
			catch (Exception ex)
			{
				ActivePrinter.Text = ex.Message;
				retVal = false;
			}
			finally
			{
				if (!semaphoreReleased && activeUpdaters != null)
				{
					activeUpdaters.Release();
				}
				ActivePrinter.Mode = AnimationMode.Static;
			}
			return retVal;
		}

		/// <summary>
		/// Builds the wait time passed to PrintWaitCountDown and WaitForDevicePresence. It starts
		/// at 90 and becomes 140 for a Pow-Swi or RC device 0, adds 3 per sensor capped at 30 when
		/// there is more than one sensor, and adds 155 per powerDM sensor. For example, an RC unit
		/// with 5 sensors, one of them powerDM, gives 140 + 15 + 155 = 310.
		/// </summary>
		private int GetRebootTime()
		{
			int rebootTime = 90;
			string devType = "";
			if (XmlData.Contains(0))
				devType = XmlData[0].Type;
			if (devType.StartsWith("Pow-Swi") || devType.StartsWith("RC"))
				rebootTime = 140;
			if (XmlData.Count > 1)
				rebootTime += Math.Min(XmlData.Count * 3, 30);
			rebootTime += XmlData.Count(s => (s.Type == "powerDM")) * 155;
			return rebootTime;
		}

        /// <summary>
        /// Updates the unit data and, if the OEM has changed, determines the software type again.
        /// </summary>
        /// <param name="oemChanged">Whether the OEM of the unit may have changed.</param>
        /// <returns>Whether the unit data was updated.</returns>
        private bool UpdateUnitData(bool oemChanged)
        {
            bool retVal = UpdateUnitData();
            if (retVal)
            {               
                if (oemChanged)
                {
                    // The true argument forces DetermineSoftwareType to query the unit over HTTP
                    // even when SwType is already known.
                    DetermineSoftwareType(true);
                }
            }
            return retVal;
        }



		/// <summary>
		/// Unlike UpdateFirmware, this rethrows failures after showing the message. For factory
		/// images it uploads the firmware, reboots, uploads the web data image, waits, rereads unit
		/// data with OEM re-detection, checks the version and may update the PIC.
		/// </summary>
		protected internal override GDevice ConvertFirmware(IFirmware newFirmware,
			Semaphore activeUpdaters, ManualResetEvent cancel)
		{
			bool semaphoreReleased = false;
			QuetzalFirmware fw = (QuetzalFirmware)newFirmware;

			// The original list is kept so finally can restore it. Any passwords fetched below are
			// used only for the length of this conversion.
			IList<Net.NetworkCredential> credentials = Credentials;
			
			if (activeUpdaters != null)
			{
				activeUpdaters.WaitOne();
			}
			try
			{
				// A null list, an empty list or a single entry with a blank user name all count as
				// having no credentials.
				if (credentials == null || credentials.Count == 0 || (credentials.Count == 1 && credentials[0].UserName == ""))
				{
					Credentials = GDevice.Factory.GetUnitHttpPasswords(this);
				}
				if (fw.FileType != QuetzalFirmware.FileFormat.Factory)
				{
					// The semaphore is passed as null because this method already holds a slot. On
					// failure, the message that UpdateFirmware left on ActivePrinter is thrown.
					if (!UpdateFirmware(null, cancel, true, fw))
					{
						throw new FenvaRexException(ActivePrinter.Text);
					}
					return this;
				}
				ActivePrinter.Mode = AnimationMode.Spinner;
				ActivePrinter.Text = "Updating firmware";
				try
				{
					byte[] image = fw.GetFirmwareImage();
					Thread.Sleep(0); //Let the GUI update itself
					if (cancel != null && cancel.WaitOne(0, false))
						throw new CancelledException();
					HttpResponseBlock responseBlock = HTTPWrapper.UploadFile(image, fw.FirmwareFileName, this, "fw_upload", "fw_image",
					null, null, null, MerlinUploadPages);
					if (responseBlock.Response.ToLowerInvariant().Contains("image upload succeeded") == false)
					{
						string[] responseLines = responseBlock.Response.Split('\n');
						int lastIndex = Array.FindLastIndex(responseLines, UtilExtensions.ContainsHTML);
						if (lastIndex < 2) lastIndex = responseLines.Length + 1;
						throw new FenvaRexException(string.Format("Failed: {0}.", responseLines[lastIndex - 2]), Address);
					}
					ActivePrinter.Mode = AnimationMode.Static;
				}
				catch (IO::IOException ex)
				{
					throw new IO.IOException("Connection lost while uploading firmware.", ex);
				}

				// The unit must come back up from the firmware upload before it can take the web
				// data image.
				if (!Reboot(false))
				{
					throw new FenvaRexException(string.Format("Unit {0} failed to reboot after firmware update.", Address.Host), Address);
				}
				try
				{
					ActivePrinter.Text = "Updating flash file";
					ActivePrinter.Mode = AnimationMode.Spinner;
					ActivePrinter.Percent = 0.0;
					byte[] webImage = fw.GetWebdataImage();
					Thread.Sleep(0); //Let the GUI update itself
					HttpResponseBlock responseBlock = HTTPWrapper.UploadFile(
						webImage, fw.FirmwareFileName, this, "ffs_upload", "ffs_image", null, null, null, MerlinUploadPages);
					if (responseBlock.Response.ToLowerInvariant().Contains("succeeded") == false)
					{
						string[] responseLines = responseBlock.Response.Split('\n');
						int lastIndex = Array.FindLastIndex(responseLines, UtilExtensions.ContainsHTML);
						if (lastIndex < 2) lastIndex = responseLines.Length + 1;
						throw new FenvaRexException(string.Format("Failed: {0}.", responseLines[lastIndex - 2]), Address);
					}
					// The slot is freed only after both uploads succeed.
					if (activeUpdaters != null)
						activeUpdaters.Release();
					semaphoreReleased = true;

					//Delay 5 seconds, it seems at least some devices have a penchant for rebooting again
					//soon after upload of webdata
					ActivePrinter.PrintWaitCountDown(5, "Waiting", null);
				}
				catch (IO::IOException ex)
				{
					throw new IO.IOException("Connection lost while uploading webdata.", ex);
				}
				ActivePrinter.Text = "Gathering version data";
				ActivePrinter.Mode = AnimationMode.Spinner;

				Thread.Sleep(1000);
				// True is passed because a factory conversion can change the OEM, so the software
				// type is probed again.
				UpdateUnitData(true);
				if (Version.Equals(fw.Version) == false)
				{
					throw new FenvaRexException("Failed version check.", Address);
				}
				if (fw.Version >= MinPicUpdateVersion)
				{
					UpdatePIC(0, false, "~~~~");
				}
				ActivePrinter.Text = string.Format("OK.  New version: {0}.", fw.Version);
			}
			catch (Exception ex)
			{
				ActivePrinter.Text = ex.Message;
				// Rethrows after showing the message, so callers see the failure as an exception.
				throw;
			}
			finally
			{
				// Runs on success as well, so the unit's original credentials are always put back.
				Credentials = credentials;
				ActivePrinter.Mode = AnimationMode.Static;
				if (!semaphoreReleased && activeUpdaters != null)
					activeUpdaters.Release();
			}
			return this;
		}

		protected internal override void DetermineSoftwareType()
		{
			DetermineSoftwareType(false);
		}

		/// <summary>
		/// Needs a -1 entry with at least one attribute; otherwise it throws
		/// DeviceNotProgrammedException. The HTTP probe runs only when oemChanged is true or SwType
		/// is empty or unknown. A 200 reply to "/" takes the first three letters of the word before
		/// "Embedded Web Server" in the Server header, upper-cases them and translates them through
		/// DevToFwTranslations when listed. Any other reply falls back to checking factory.html.
		/// </summary>
		protected internal void DetermineSoftwareType(bool oemChanged)
		{
			if (XmlData.Contains(-1))
			{
				if (XmlData[-1].Attributes.Count > 0)
				{
					int timeout = 10;
					if (Address.UseHTTPS)
					{
						// A longer timeout value is used over HTTPS.
						timeout = 60;
					}
					if (oemChanged || string.IsNullOrEmpty(SwType) || SwType == UnknownDeviceType || SwType == UnknownOEMCode)
					{
						int credentialsIndex;
						HttpResponseBlock responseBlock = HTTPWrapper.SendGet(this, "/", timeout, out credentialsIndex);
						if (responseBlock.Code == Net.HttpStatusCode.OK)
						{
							Match match = System.Text.RegularExpressions.Regex.Match(responseBlock.Server, @"(\w+) Embedded Web Server");
							if (match.Success)
							{
								string swTypeText = match.Groups[1].Value.Substring(0, 3).ToUpper(CultureSettings.Culture);
								SwType = DeviceUtils.DevToFwTranslations.ContainsKey(swTypeText) ? DeviceUtils.DevToFwTranslations[swTypeText] : swTypeText;
							}
							else
								SwType = UnknownOEMCode;
						}
						else
						{
							responseBlock = HTTPWrapper.SendGet(this, "factory.html", timeout, out credentialsIndex);
							if (responseBlock.Code == Net.HttpStatusCode.OK)
							{
								SwType = FactoryOEMCode;
							}
							else
							{
								SwType = UnknownOEMCode;
							}
						}
						// OEM follows SwType only when the probe ran; otherwise both keep their
						// values.
						OEM = SwType;
					}
					if (XmlData[-1].Attributes.ContainsKey("name"))
						DeviceType = XmlData[-1].Attributes["name"].Value;
					else
						DeviceType = UnknownDeviceType;
					// "product-version" takes precedence over "version", and a fixed string is
					// used when neither is present.
					if (XmlData[-1].Attributes.ContainsKey("product-version"))
					{
						Version = new VersionNumber(XmlData[-1].Attributes["product-version"].Value);
					}
					else if (XmlData[-1].Attributes.ContainsKey("version"))
					{
						Version = new VersionNumber(XmlData[-1].Attributes["version"].Value);
					}
					else
					{
						Version = new VersionNumber("4.x.y");
					}
					return;
				}
			}
			throw new DeviceNotProgrammedException(string.Format("Unable to determine software type for Owl at {0}", Address.Host));
		}

		public override bool Reboot(bool forceReboot)
		{
			return Reboot(forceReboot, false);
		}

		/// <summary>
		/// With forceReboot, a reboot is posted to factory.html. Otherwise the unit is assumed to
		/// be rebooting already, as it is after an upload. skipWait skips the countdown and leaves
		/// only the ping check, and PICUpdateProcessor uses it when the unit reports it is
		/// rebooting. An exception marks the result as failed for the display and is then rethrown.
		/// </summary>
		internal bool Reboot(bool forceReboot, bool skipWait)
		{
			ActivePrinter.Text = "Waiting for reboot";
			ActivePrinter.Mode = AnimationMode.Spinner;
			bool pingSucceeded = true;
			int rebootTime = GetRebootTime();
			try
			{
				if (forceReboot)
				{
					List<PostVariable> postVariables = new List<PostVariable>(1);
					postVariables.Add("reboot", "Reboot");
					HTTPWrapper.SendPost(this, "factory.html", postVariables, 10, false,
						false);
				}
				if (!skipWait)
					ActivePrinter.PrintWaitCountDown(rebootTime, "Waiting for reboot", null);
				ActivePrinter.Text = "Waiting for reboot";
				ActivePrinter.Mode = AnimationMode.Spinner;
				pingSucceeded = PingCheckUnit(60);
			}
			catch
			{
				pingSucceeded = false;
				throw;
			}
			finally
			{
				ActivePrinter.Text = pingSucceeded ? "OK" : "Failed to reboot";
				ActivePrinter.Mode = AnimationMode.Static;
			}
			return pingSucceeded;
		}

		/// <summary>
		/// Posts resetall=defaults to the ODS config page when device 0's type attribute contains
		/// "ODS", and to the admin config page otherwise. "OK" is shown only if the post returns
		/// without throwing.
		/// </summary>
		public override void RestoreDefaults()
		{
			List<PostVariable> postVariables = new List<PostVariable>();
			try
			{
				ActivePrinter.Text = "Executing";
				ActivePrinter.Mode = AnimationMode.Spinner;
				postVariables.Add("resetall", "defaults");
				if (XmlData.Contains(0) && XmlData[0].Attributes.ContainsKey("type"))
				{
					if (XmlData[0].Attributes["type"].Value.ToUpperInvariant().Contains("ODS"))
						HTTPWrapper.SendPost(this, "/dyn_odsconfig.htm", postVariables, 10, true, false);
					else
						HTTPWrapper.SendPost(this, "/dyn_config_admin.htm", postVariables, 10, true, false);
				}
				else
					HTTPWrapper.SendPost(this, "/dyn_config_admin.htm", postVariables, 10, true, false);
			}
			catch
			{
				ActivePrinter.Text = "Failed";
				throw;
			}
			finally
			{
				ActivePrinter.Mode = AnimationMode.Static;
			}
			ActivePrinter.Text = "OK";
		}

		/// <summary>
		/// Only deviceNumber 0 or below gets past the first check, and only Pow-Swi or RC types are
		/// handled. Success needs a 200 status and a reply containing "HTML" in any case.
		/// </summary>
		public override void ResetKWh(int deviceNumber)
		{
			if (deviceNumber > 0)
			{
				throw new NotSupportedException(string.Format("Cannot reset external kWh on {0}-type device.", HwType));
			}
			string devType = "";
			if (XmlData.Contains(0))
				devType = XmlData[0].Type;
			if (devType.StartsWith("Pow-Swi") || devType.StartsWith("RC"))
			{
				List<PostVariable> postVariables = new List<PostVariable>(1);
				postVariables.Add("rcm250_reset_kwh_all", "defaults");
				HttpResponseBlock responseBlock;
				
				responseBlock = HTTPWrapper.SendPost(this, "dyn_control.htm", postVariables, 10, true, false);
				if (responseBlock.Code != Net.HttpStatusCode.OK || responseBlock.Response.ToUpperInvariant().Contains("HTML") == false)
					throw new FenvaRexException(string.Format("Failed to reset kWh on {0} device {1}", this, deviceNumber));
			}
			else
			{
				throw new NotSupportedException(string.Format("Cannot reset internal kWh on {0}.", SwType));
			}
		}

		/// <summary>
		/// Preconditions are firmware at or above MinPicUpdateVersion, deviceNumber 0 or below, and
		/// the device found within the wait. A fileName of "~~~~" picks the newest PIC firmware.
		/// Any other non-empty name loads that file as the candidate, and null or empty throws
		/// ArgumentException.
		/// </summary>
		public override PicUpdateStatus UpdatePIC(int deviceNumber, bool allowOverride = false, string fileName = "~~~~")
		{
			if (Version < MinPicUpdateVersion)
			{
				throw new NotSupportedException(String.Format("{0}-type devices require firmware {1} or newer to program PICs.",
					HwType, MinPicUpdateVersion));
			}
			if (deviceNumber > 0)
			{
				throw new NotSupportedException(String.Format("{0}-type device can only program onboard PIC.", HwType));
			}
			if (!WaitForDevicePresence(deviceNumber, 60, 4, true))
			{
				throw new FenvaRexException(string.Format("Error starting PIC update. Could not find device {0}", deviceNumber));
			}
			PicFirmware f;
			if (fileName == "~~~~") //Just get the latest for this device
			{
				f = FirmwareList.GetNewestPicFirmware(this, 0, allowOverride);
			}
			else if (!String.IsNullOrEmpty(fileName))
			{
				f = FirmwareList.GetNewestPicFirmware(this, 0, allowOverride, PicFirmware.LoadFromFile(fileName));
			}
			else
			{
				throw new ArgumentException("Null or empty fileName passed to UpdatePIC.");
			}
			int originalDeviceNumber = deviceNumber; //To store whether we unify numbers for -2 vs -3, etc.
			if (deviceNumber == 0) //For version number, the base "Main" packet is sensor -1
				deviceNumber = -1;
			VersionNumber oldVersion = null;
			// For -1 only "pversion" is read. Other negative numbers can fall back to "version".
			if (XmlData.Contains(deviceNumber) && XmlData[deviceNumber].Attributes.ContainsKey("pversion"))
			{
				Sensor.AttributeValue pversionAttr = XmlData[deviceNumber].Attributes["pversion"];
				string pversionString = pversionAttr.Value;
				oldVersion = new VersionNumber(pversionString, true);
			}
			else if (deviceNumber != -1 && XmlData.Contains(deviceNumber) && XmlData[deviceNumber].Attributes.ContainsKey("version"))
			{
				Sensor.AttributeValue versionAttr = XmlData[deviceNumber].Attributes["version"];
				string versionString = versionAttr.Value;
				oldVersion = new VersionNumber(versionString, true);
			}
			// No candidate firmware, or no readable old version, means nothing is done.
			if (f == null || oldVersion == null)
			{
				return PicUpdateStatus.NoneAvailable;
			}
			// With allowOverride, a same or older version is still uploaded.
			if (f.Version <= oldVersion && allowOverride == false)
			{
				return PicUpdateStatus.NoneNeeded;
			}
			int tryCount = 0;
			// At most two uploads. An HTTPResponseException, which PICUpdateProcessor throws for
			// bad or unknown replies, leads to one more attempt on the first try and propagates on
			// the second. Passwords are fetched fresh, and the upload uses chunked HTTP/1.1.
			while (tryCount < 2)
			{
				HttpResponseBlock response;
				try
				{
					response = RenroTor.HTTP.UploadFile(f.GetFirmwareImage(), f.SwType, Address, "pic_upload", "pic_image",
						null, null, null, credentials: GDevice.Factory.GetUnitHttpPasswords(this), uploadPages: MerlinUploadPages, 
						p: ActivePrinter, responseProcessor: PICUpdateProcessor, useHttp11: true, sendChunked: true);
					if (response.Code != Net.HttpStatusCode.OK)
						throw new HTTPException("Unable to update PIC: " + response.Response, response.Code);
				}
				catch (HTTPResponseException)
				{
					if (tryCount >= 1)
						throw;
					else
					{
						tryCount++;
						continue;
					}
				}
				break;
			}

			//Wait some time for the hwt to reboot, download new sys.xml data, and verify pic.
			ActivePrinter.PrintWaitCountDown(15, "Gathering version data", null);
			ActivePrinter.Mode = AnimationMode.Spinner;
			VersionNumber newVersion = null;
			tryCount = 0;
			// Two attempts to read the new version. The finally block counts the attempt even when
			// the loop breaks, and the first FenvaRexException is swallowed so the loop runs once
			// more.
			while (tryCount < 2)
			{
				try
				{
					// Waits for the requested device and, when 0 was mapped to -1, also for the -1
					// entry that holds the PIC version.
					if (!WaitForDevicePresence(originalDeviceNumber, GetRebootTime(), 4, true))
					{
						throw new FenvaRexException(string.Format("Error after PIC update. Could not find device {0}", originalDeviceNumber));
					}
					//If the PIC version of the device isn't present yet, wait 10 seconds and update the unit data
					//before reading it.
					if (deviceNumber != originalDeviceNumber && !WaitForDevicePresence(deviceNumber, GetRebootTime(), 4, true))
					{
						throw new FenvaRexException(string.Format("Error after PIC update. Could not find device {0}", deviceNumber));
					}
					// A missing or blank pversion triggers a 10-unit countdown and a refresh of
					// unit data before the read.
					if (!XmlData.Contains(deviceNumber) || !XmlData.Contains(originalDeviceNumber) ||
						!XmlData[deviceNumber].Attributes.ContainsKey("pversion") ||
						String.IsNullOrEmpty(XmlData[deviceNumber].Attributes["pversion"].Value.Trim()))
					{
						ActivePrinter.PrintWaitCountDown(10, string.Format("Gathering PIC version data ({0}/{1})", tryCount + 1, 2), null);
						ActivePrinter.Mode = AnimationMode.Spinner;
						UpdateUnitData();
					}
					Sensor.AttributeValue picVersionValue = XmlData[deviceNumber].Attributes["pversion"];
					string newVersionString = picVersionValue.Value;
					if (String.IsNullOrEmpty(newVersionString))
					{
						throw new FenvaRexException("Unable to get PIC version number.");
					}
					else
					{
						newVersion = new VersionNumber(newVersionString, true);
						break;
					}
				}
				catch (FenvaRexException) //Rethrow unless we're below our safety count
				{
					if (tryCount >= 1)
						throw;
				}
				finally
				{
					tryCount++;
				}
			}
			// The new PIC version must equal the firmware's version exactly.
			if (newVersion == null || newVersion.Equals(f.Version) == false)
			{
				throw new FenvaRexException("Failed PIC update version check.", Address);
			}
			ActivePrinter.Text = string.Format("OK.  New PIC version: {0}.", f.Version);
			ActivePrinter.Mode = AnimationMode.Static;
			return PicUpdateStatus.Ok;
		}

		/// <summary>
		/// Turns one piece of upload reply text into progress text. Listed markup and status lines
		/// update or leave the display, and a text ending in "%" shows as progress: "45%&lt;br&gt;"
		/// is cut at "&lt;br&gt;" to "45%" and shown as "Updating: 45%". A header mismatch and any
		/// unlisted text, including an empty one, throw HTTPResponseException, which UpdatePIC's
		/// upload loop catches for its one retry.
		/// </summary>
		private void PICUpdateProcessor(string response, GuiUpdater p)
		{
			p.Mode = AnimationMode.Spinner;
			string responseTrimmed = response.Trim();
			int index = responseTrimmed.IndexOf("<br>");
			// An index of 0 is not cut, so a text starting with "<br>" is matched whole.
			if (index > 0) //Remove HTML tags but do not continue original processing (these are valid)
			{
				responseTrimmed = responseTrimmed.Substring(0, index).TrimEnd();
			}
			switch (responseTrimmed)
			{
				case "<html>":
				case "<head>":
				case "<title>PIC Update</title>":
				case "<title>PIC Firmware Upload</title>":
				case "</head>":
				case "<body>":
					p.Text = "Starting update";
					return;
				case "Starting image verification...":
					p.Text = "Verifying firmware";
					return;
				case "Invoking Bootloader...":
					p.Text = "Starting bootloader";
					return;
				case "Starting Update...":
					p.Text = "Updating";
					return;
				case "DONE":
					p.Text = "Update finished";
					return;
				case "Rebooting...":
					// The unit restarts itself, so only the ping check is run, with no reboot
					// request or countdown.
					Reboot(false, true);
					return;
				case "Firmware header did not match PIC header":
					throw new HTTPResponseException("Wrong PIC firmware selected.", Net.HttpStatusCode.BadRequest);
				case "Retry:":
				case "Bootloader started!":
				case "Image verified!":
				case "Update completed!":
				case "I AM DONE.":
				case "</body>":
				case "</html>":
				case "<br>":
					return;
				default:
					if (responseTrimmed.EndsWith("%"))
					{
						p.Text = "Updating: " + responseTrimmed;
						return;
					}
					break;
			}
			throw new HTTPResponseException(responseTrimmed, Net.HttpStatusCode.PartialContent);
		}

		/// <summary>
		/// Combines DeviceType and Version, both set by DetermineSoftwareType.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0} {1}", DeviceType, Version);
		}

		#endregion
	}
}
