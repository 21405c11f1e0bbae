using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex.Firmware;
using FenvaRex.Network;
using FenvaRex.Devices.Xml;
using GALVITEC;
using RenroTor;
using static RenroTor.HTTP;
using DorteVel;
using DorteVel.Exceptions;

namespace FenvaRex.Devices
{
	/// <summary>
	/// Blackbird unit updated over HTTP. Firmware goes to fwupload.htm, web content goes to
	/// mpfsupload, and the software type is read from entry -1 of the device XML.
	/// </summary>
	internal class BBDevice : GDevice
	{
		/// <summary>
		/// These three bytes overwrite offsets 1 to 3 of a copy of the firmware image to mark it as
		/// an override when converting OEM.
		/// </summary>
		private static readonly byte[] OverrideOEMEncoding = new[] { (byte)'[', (byte)'k', (byte)'x' };
		/// <summary>
		/// A unit below this version gets a two-step update: the firmware image first, then the web
		/// content after the reboot.
		/// </summary>
		private static readonly VersionNumber MinReleaseVersion = new VersionNumber( "1.1.0", false );

		public static readonly List<String> RS2TypeNames = new List<String> { "rpm", "rs2", "powmon" };

		/// <summary>
		/// Constructor that will build the appropriate type of Blackbird based on the xml passed in
		/// </summary>
		/// <param name="address">Address of unit</param>
		/// <param name="xmlData">Xml decription of the device</param>
		/// <param name="p">Our own personal gui updater</param>
		/// <param name="ha">True if this device supports high accuracy readings.</param>
		/// <param name="c">Credentials to use for this device.</param>
		public BBDevice( NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater p, bool ha, IEnumerable<NetworkCredential> c )
			: base( address, xmlData, p, ha, c )
		{
		}

		/// <summary>
		/// Get the HardwareType of this device.
		/// </summary>
		public override HardwareType HwType
		{
			get { return HardwareType.BlackBird; }
		}

		~BBDevice()
		{
			Dispose( false );
		}

		/// <summary>
		/// Determine the type of unit.
		/// 
		/// !!! Be careful not to alter state (not even temporarily) or trigger events in this method.
		/// !!! Write only methods should not call this method.
		/// 
		/// Sets:
		/// OEM
		/// SwType
		/// DeviceType
		/// Version
		/// </summary>
		protected internal override void DetermineSoftwareType()
		{
			DetermineSoftwareType( false );
		}

		/// <summary>
		/// Overload to determine the unit type.  We place this in an overridden
		/// method to allow the call to SendGet to find the type of unit it is.  Sending
		/// a GET doesn't normally trigger other authentication, and the unit shouldn't need
		/// it.
		/// 
		/// Console-ID is used to determine the software type.
		/// </summary>
		/// <param name="oemChanged">True if OEM has changed, and we need to recheck it.</param>
		protected internal void DetermineSoftwareType( bool oemChanged )
		{
			// Entry -1 must exist and have attributes. Otherwise the unit counts as not
			// programmed, and this throws without setting anything.
			if( XmlData.Contains( -1 ) && XmlData[-1].Attributes.Count > 0 )
			{
				Int32 timeoutSeconds = 10;
				// HTTPS units get 60 seconds instead of 10.
				if( Address.UseHTTPS )
					timeoutSeconds = 60;

				// The OEM code costs an extra GET, so it is fetched only when it is unknown or the
				// caller says it changed.
				if( oemChanged || string.IsNullOrEmpty( OEM ) || OEM == UnknownDeviceType || OEM == UnknownOEMCode )
				{
					Int32 credentialsIndex;
                    var resp = Network.HTTPWrapper.SendGet( this, "/fw.bin", timeoutSeconds, out credentialsIndex, null, false );

					if( resp.Code == HttpStatusCode.OK && resp.Response.Length > 0 ) // will be empty if not programmed...
					{
						OEM = resp.Response;
					}
					else
					{
						OEM = UnknownOEMCode;
					}
				}

				if( XmlData[-1].Attributes.ContainsKey( "console-id" ) )
				{
					// Upper-cased so console-id comparisons do not depend on the case the unit
					// reports.
					SwType = XmlData[-1].Attributes["console-id"].Value.ToUpperInvariant();
				}
				else
				{
					SwType = UnknownDeviceType;
				}

				if( XmlData[-1].Attributes.ContainsKey( "name" ) )
				{
					DeviceType = XmlData[-1].Attributes["name"].Value;
				}
				else
				{
					DeviceType = UnknownDeviceType;
				}

				if( XmlData[-1].Attributes.ContainsKey( "version" ) )
				{
					Version = new VersionNumber( XmlData[-1].Attributes["version"].Value, false );
				}
				// 1.0 version of RS2s did not have the version attribute. look at product version
				// seems to be the best bet for this version
				else if( XmlData[-1].Attributes.ContainsKey( "product-version" ) )
				{
					Version = new VersionNumber( XmlData[-1].Attributes["product-version"].Value, false );
				}
				// There are a few 1.x beta releases floating around that don't have versions labelled anywhere,
				// so they will have to do.
				else
				{
					Version = new VersionNumber( "1.x.y", false );
				}
			}
			else
			{
				throw new DeviceNotProgrammedException( String.Format( "Unable to determine software type for {0} at {1}", HwType, Address.Host ) );
			}
		}

		/// <summary>
		/// Convert this device's firmware type (for example, from custom firmware
		/// to standard firmware.)
		/// </summary>
		/// <param name="newFirmware">New firmware to apply for update.</param>
		/// <param name="activeUpdaters">Semaphore to track the number of active updaters. Can
		/// have a value of null.</param>
		/// <param name="cancel">ManualResetEvent to track cancel signals.  Can have a value
		/// of null.</param>
		/// <returns>This device.</returns>
		protected internal override GDevice ConvertFirmware( IFirmware newFirmware, Semaphore activeUpdaters, ManualResetEvent cancel )
		{
			Boolean released = true;
			try
			{
				// The cast throws for any other firmware type. The message is shown and the
				// exception rethrown, unlike UpdateFirmware, which returns false.
				BBFirmware fw = (BBFirmware)newFirmware;

				PerformUpdate( activeUpdaters, cancel, fw, Credentials, true, out released );
			}
			catch( Exception e )
			{
				ActivePrinter.Text = e.Message;
				throw;
			}
			finally
			{
				if( !released && activeUpdaters != null )
					activeUpdaters.Release();

				ActivePrinter.Mode = AnimationMode.Static;
			}

			return this;
		}

		/// <summary>
		/// Perform a firmware update.
		/// </summary>
		/// <param name="activeUpdaters">Semaphore to track the number of updates being completed.</param>
		/// <param name="cancel">ManualResetEvent to track cancel requests.</param>
		/// <returns>True if successful, false otherwise.</returns>
		public override Boolean UpdateFirmware( Semaphore activeUpdaters, ManualResetEvent cancel )
		{
			Boolean released = true;
			try
			{
				BBFirmware fw = (BBFirmware)FirmwareList.GetNewestFirmware( AvailableFirmware );
				// Firmware with OEM "ALL" is applied only through ConvertFirmware.
				if( fw.IsOverride )
					throw new FenvaRexException( "Unable to update using override firmware." );

				PerformUpdate( activeUpdaters, cancel, fw, null, false, out released );
			}
			catch( Exception e )
			{
				ActivePrinter.Text = e.Message;
				return false;
			}
			finally
			{
				if( !released && activeUpdaters != null )
					activeUpdaters.Release();

				ActivePrinter.Mode = AnimationMode.Static;
			}

			return true;
		}

		/// <summary>
		/// Takes one slot of activeUpdaters and must release it exactly once. released records
		/// whether that has happened, so no finally here or in the callers releases it twice.
		/// </summary>
		private void PerformUpdate( Semaphore activeUpdaters, ManualResetEvent cancel, BBFirmware fw, IList<NetworkCredential> originalCredentials, Boolean overrideOEM, out Boolean released )
		{
			Boolean tempCredentialsSet = false;
			released = false;
			if( activeUpdaters != null )
				activeUpdaters.WaitOne();

			try
			{
                // With no usable credentials (null, empty, or a single entry with an empty user
                // name), the factory passwords are used for this call only and put back in the
                // finally.
                if( overrideOEM && (originalCredentials == null || originalCredentials.Count == 0 || (originalCredentials.Count == 1 && originalCredentials[0].UserName == "")) )
				{
					Credentials = GDevice.Factory.GetUnitHttpPasswords( this );
					tempCredentialsSet = true;
				}

				ActivePrinter.Mode = AnimationMode.Spinner;
				ActivePrinter.Text = "Updating firmware";
				Boolean twoStepUpgrade = (Version < MinReleaseVersion);

				try
				{
					// When HTTP is not answering, the web content is uploaded first and the full
					// image follows, so the two-step path is dropped.
					if( !HttpAlive )
					{
						ActivePrinter.Text = "Updating webdata";
						ActivePrinter.Mode = AnimationMode.Spinner;
						UploadWebdata( activeUpdaters, cancel, fw, ref released );
						twoStepUpgrade = false;
					}

					Byte[] fileContents;

					if( twoStepUpgrade )
					{
						fileContents = fw.GetFirmwareImage();
						ActivePrinter.Text = "Updating firmware (1/2)";
					}
					else
					{
						fileContents = fw.GetFullFirmwareImage();
					}

					// The image is copied before marking, so the array returned by fw is not
					// written to. An image shorter than 4 bytes makes Array.Copy throw.
					if( overrideOEM && !fw.IsOverride )
					{
						// mark the image as an override
						Byte[] request = new Byte[fileContents.Length];
						Array.Copy( fileContents, request, request.Length );
						Array.Copy( OverrideOEMEncoding, 0, request, 1, OverrideOEMEncoding.Length );
						fileContents = request;
					}

					// Cancellation is checked only here, before the upload. Once the upload
					// starts, the update runs on to success or failure.
					Thread.Sleep( 0 );

					if( cancel != null && cancel.WaitOne( 0, false ) )
						throw new CancelledException();

					HttpResponseBlock postResponse = Network.HTTPWrapper.UploadFile( fileContents, fw.FirmwareFileName, this, "fwupload.htm", "fw_image", null, null, null, null, true, null, false, false );
					if( !postResponse.Response.ToLowerInvariant().Contains( "succeeded" ) )
					{
						// If the reply has no <h2>, the group is empty and the message reads
						// "Failed: .".
						Match match = Regex.Match( postResponse.Response, "<h2>(.*)</h2>" );
						String errorResponse = match.Groups[1].Value;

						throw new FenvaRexException( String.Format( "Failed: {0}.", errorResponse ), Address );
					}
				}
				catch( IOException e )
				{
					// Only IOException is rewrapped with context; other failures pass through
					// unchanged.
					throw new IOException( "Connection lost while uploading firmware.", e );
				}

				// In a single-step update the slot is freed before the reboot wait, so another
				// unit can start. A two-step update keeps the slot until its web content upload.
				if( !twoStepUpgrade && !released && activeUpdaters != null )
				{
					activeUpdaters.Release();
					released = true;
				}

				// No reboot request is sent here. Reboot(false) only waits for the unit to answer
				// pings after the upload.
				if( !Reboot( false ) )
				{
					throw new FenvaRexException( String.Format( "Unit {0} failed to reboot after firmware update.", Address.Host ), Address );
				}

				if( twoStepUpgrade )
				{
					ActivePrinter.Text = "Updating firmware (2/2)";
					ActivePrinter.Mode = AnimationMode.Spinner;
					UploadWebdata( activeUpdaters, cancel, fw, ref released );
				}

				ActivePrinter.Text = "Gathering version data";
				ActivePrinter.Mode = AnimationMode.Spinner;

				if( !WaitForDevicePresence( 0, 30, 2, true ) )
				{
					throw new FenvaRexException( String.Format( "Device did not reboot after firmware update." ) );
				}

				// The version must match the image exactly. A unit that comes back with any other
				// version fails the update even though the upload was accepted.
				if( !Version.Equals( fw.Version ) )
				{
					throw new FenvaRexException( String.Format( "Failed version check. Device should have {0}, found {1}", fw.Version, Version ), Address );
				}

				ActivePrinter.Text = String.Format( "OK.  New version: {0}.", fw.Version );
			}
			finally
			{
				// Puts back the caller's list, even when that list was null or empty.
				if( tempCredentialsSet )
				{
					Credentials = originalCredentials;
				}

				ActivePrinter.Mode = AnimationMode.Static;

				if( !released && activeUpdaters != null )
				{
					activeUpdaters.Release();
					released = true;
				}
			}
		}

		/// <summary>
		/// Always releases activeUpdaters on exit, on success or failure, and sets released.
		/// Callers must not release the slot again after this.
		/// </summary>
		private void UploadWebdata( Semaphore activeUpdaters, ManualResetEvent cancel, BBFirmware fw, ref Boolean released )
		{
			try
			{
				Byte[] fileContents = PicFirmware.DecodeFirmware( fw.GetWebdataImage(), 77 );

				HttpResponseBlock postResponse = Network.HTTPWrapper.UploadFile( fileContents, fw.FirmwareFileName, this, "mpfsupload", "i", null, null, null, null, true, null, false, false );
				if( !postResponse.Response.Contains( "MPFS Update Successful" ) )
				{
					// The output from the server:
					// <html>
					// <head>
					// <title>Digi Mpfs</title>
					// <link rel="stylesheet" href="style.css">
					// </head>
					// <body>
					// <h1>Remote Monitoring </h1>
					// <br>
					// <b>MPFS Failed: Incompatible images</b>
					// </body>
					// </html>

					Match match = Regex.Match( postResponse.Response, "<b>MPFS (.*)</b>" );
					// Example: for the page shown above the capture is "Failed: Incompatible
					// images", so the message becomes "Failed: Failed: Incompatible images.".
					String errorResponse = match.Groups[1].Value;

					throw new FenvaRexException( String.Format( "Failed: {0}.", errorResponse ), Address );
				}
			}
			catch( IOException e )
			{
				throw new IOException( "Connection lost while uploading webdata.", e );
			}
			finally
			{
				if( activeUpdaters != null )
				{
					activeUpdaters.Release();
					released = true;
				}
			}
		}

		/// <summary>
		/// Reboot this unit.
		/// </summary>
		/// <param name="forceReboot">True if a reboot should be forced.</param>
		/// <returns>True if successful, false otherwise.</returns>
		public override Boolean Reboot( Boolean forceReboot )
		{
			ActivePrinter.Text = "Waiting for reboot";
			ActivePrinter.Mode = AnimationMode.Spinner;

			Boolean bSuccess = true;

			try
			{
				if( forceReboot )
				{
					// Only a forced reboot posts reboot.htm. Otherwise this only waits for the
					// unit to answer pings.
					HTTPWrapper.SendPost( this, "reboot.htm", null, 10, false, false, 0, true );
				}

				bSuccess = PingCheckUnit( 60 );

				if( bSuccess )
				{
					// Waits five more seconds after the first ping before the unit counts as up.
					Thread.Sleep( 5000 );
				}
			}
			catch( Exception )
			{
				// Set so the finally shows "Failed to reboot" before the exception is rethrown.
				bSuccess = false;
				throw;
			}
			finally
			{
				ActivePrinter.Text = bSuccess ? "OK" : "Failed to reboot";
				ActivePrinter.Mode = AnimationMode.Static;
			}

			return bSuccess;
		}

		public override void RestoreDefaults()
		{
			List<PostVariable> post = new List<PostVariable>();

			try
			{
				ActivePrinter.Text = "Executing";
				ActivePrinter.Mode = AnimationMode.Spinner;

				// Both restore fields go in one post, so network/account and system defaults are
				// reset together.
				post.Add( "ip_def", "Restore+Network+and+Account+Default+Values" );
				post.Add( "set_def", "Restore+System+Default+Values" );

				HTTPWrapper.SendPost( this, "/config.htm", post, 10, true, false, 0, true );
			}
			catch( Exception )
			{
				ActivePrinter.Text = "Failed";
				throw;
			}
			finally
			{
				ActivePrinter.Mode = AnimationMode.Static;
			}

			// Reached only when the post did not throw.
			ActivePrinter.Text = "OK";
		}
	}
}
