using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenvaRex;
using FenvaRex.Devices;
using FenvaRex.Firmware;
using GMExceptionManager;
using GALVITEC;
using GALVITEC.Controls;
using GALVITEC.Forms;
using RenroTor;
using BriveVex;
using DorteVel;
using DorteVel.Collections.Generic;
using DorteVel.Exceptions;
using Updater.Properties;

namespace Updater
{
	/// <summary>
	///  The main viewing window for the Zalbezo Updater App.
	///  <para>Provides methods for adding, removing, and updating devices</para>
	/// </summary>
	internal class UpdaterMainWindow : Form
	{
		#region UpdaterMainWindow ButtonState enum

		/// <summary>
		/// These are window states applied by SetButtonState. Each one fixes which controls are
		/// enabled, the wait cursor, the start button text and the status text.
		/// </summary>
		internal enum ButtonState
		{
			Hidden,
			NoIPs,
			IpPresent,
			UpdatingList,
			PerformingUpdate,
			UpdateComplete,
			LoadingFirmware,
			NoFirmware
		}

		#endregion

		/// <summary>
		///  Object synchronization lock object
		/// </summary>
		private readonly object _unitLock = new object();

		#region Class variables

		/// <summary>
		/// _unitLock guards Units. Rows in sw and entries in Units share the same index.
		/// </summary>
		private readonly UpdaterConfig _config;
		private readonly ManualResetEvent _cancel;
		private readonly ManualResetEvent _done;
		private readonly Mutex _findingFirmware;
		private readonly ThreadPoolWait _processors;
		private readonly GuiUpdater _statusLabelUpdater;
		private readonly System.Windows.Forms.Timer _statusUpdateTimer;
		private readonly ManualResetEvent _unitsFound;
		private readonly ThreadPoolWait _updaters;
		private Semaphore _activeSearches;
		private Semaphore _activeUpdaters;
		private bool _closing;
		private Thread _firmwareUpdateThread;
		private Thread _unitFinderThread;
		/// <summary>
		/// This counts the units ProcessUnit has finished with in the current run. It is reset to 0
		/// by StartButton_Click.
		/// </summary>
		private int _updatesScheduled;

		#endregion

		#region Class Constructor

		/// <summary>
		///  Class constructor for the <c>UpdaterMainWindow</c> class
		/// </summary>
		public UpdaterMainWindow(UpdaterConfig config)
		{
			InitializeComponent();

			//Hamdle user setting updating from upgraded version
			if (Settings.Default.CallUpgrade) {
				// This runs once after an upgrade to copy the previous version's user settings.
				// The flag is then cleared so later starts skip it.
				Settings.Default.Upgrade();
				Settings.Default.CallUpgrade = false;
			}

			if (config == null) {
				throw new ArgumentNullException("config", "null config passed to UpdaterMainWindow");
			}
			_config = config;

			//Update the display values from config
			this.SafeSetText(_config.AppTitle);
			aboutToolStripMenuItem.SafeSetText("About " + _config.AboutMenuTitle);

			Icon = _config.WindowIcon;

			//Initialize the class variables
			Units = new List<SettableKeyValuePair<GDevice, bool>>();
			Firmware = new FirmwareList("");

			_processors = new ThreadPoolWait();
			_updaters = new ThreadPoolWait();

			// Both semaphores start at a count of 0, so every queued ProcessUnit blocks until
			// FindUnits releases them. With MaxUserUpdateThreads = 4 that allows 8 concurrent
			// hardware searches and 4 concurrent firmware updates. A setting of 0 makes the
			// maximum count 0, and the Semaphore constructor throws.
			_activeSearches = new Semaphore(0, (int)Settings.Default.MaxUserUpdateThreads * 2);
			_activeUpdaters = new Semaphore(0, (int)Settings.Default.MaxUserUpdateThreads);

			_findingFirmware = new Mutex();

			_closing = false;

			_updatesScheduled = 0;

			_cancel = new ManualResetEvent(false);
			_done = new ManualResetEvent(false);
			_unitsFound = new ManualResetEvent(false);

			PrevWindowState = ButtonState.Hidden;
			CurrWindowState = ButtonState.Hidden;

			_statusLabelUpdater = new GuiUpdater(statusLabel, "Ready", AnimationMode.Static, false);
			_statusUpdateTimer = new System.Windows.Forms.Timer();

			_firmwareUpdateThread = null;
			_unitFinderThread = null;
		}

		#endregion

		#region Properties

		/// <summary>
		///  An <c>IList</c> of all the units the updater app is currently tracking
		/// </summary>
		internal IList<SettableKeyValuePair<GDevice, bool>> Units { get; private set; }

		/// <summary>
		///  A <c>FirmwareList</c> generated on application load
		/// </summary>
		internal FirmwareList Firmware { get; private set; }

		/// <summary>
		///  The current state of the buttons on the window
		/// </summary>
		internal ButtonState CurrWindowState { get; private set; }

		/// <summary>
		///  The previous state of the buttons on the window
		/// </summary>
		internal ButtonState PrevWindowState { get; private set; }

		#endregion

		#region Methods

		/// <summary>
		/// Updates the enabled or disabled state of application controls based on the desired state and sets appropriate text on the status bar.
		/// <para>Accepts a <span style="font-weight:bold;font-family:Courier New;font-size:12;"><paramref name="state"/></span> of type:
		///  <see cref="UpdaterMainWindow.ButtonState"/> to set the window state</para>
		/// </summary>
		[DebuggerStepThrough]
		internal void SetButtonState(ButtonState state)
		{
			if (startButton.InvokeRequired) {
				//Invoke updates controls on the proper thread *and* it makes them update... synchronously
				IAsyncResult res = startButton.BeginInvoke(new MethodInvoker(() => SetButtonState(state)));
				//Give the window thread time to update please don't block all the other threads like a jackass
				Thread.Sleep(0);
				// BeginInvoke followed by EndInvoke makes the caller wait until the UI thread has
				// applied the state, so a background caller sees the new state when this returns.
				startButton.EndInvoke(res);
				return;
			}

			//set defaults for none of the controls visible
			bool startEnabled = startButton.Enabled;
			bool clearIpsEnabled = clearIPsButton.Enabled;
			bool loadIpsEnabled = loadIPFromsTxtButton.Enabled;
			bool addIpsEnabled = addIPsButton.Enabled;
			bool saveEnabled = saveIPstoTxtButton.Enabled;
			bool reloadEnabled = reloadFirmwareToolStripMenuItem.Enabled;
			bool viewAvailableEnabled = viewAvailableToolStripMenuItem.Enabled;
			bool hourGlassActive = Application.UseWaitCursor;
			string buttonText = startButton.SafeGetText();
			string statusText = _statusLabelUpdater.Text;
			AnimationMode mode = _statusLabelUpdater.Mode;
			bool resetProgress = false;

			switch (state) {
				case ButtonState.Hidden:
					//disable everything but reload, no hourglass
					startEnabled = false;
					clearIpsEnabled = false;
					loadIpsEnabled = false;
					addIpsEnabled = false;
					saveEnabled = false;
					reloadEnabled = true;
					viewAvailableEnabled = false;
					hourGlassActive = false;
					break;
				case ButtonState.LoadingFirmware:
					//disable everything, hourglass
					startEnabled = false;
					clearIpsEnabled = false;
					loadIpsEnabled = false;
					addIpsEnabled = false;
					saveEnabled = false;
					reloadEnabled = false;
					viewAvailableEnabled = false;
					hourGlassActive = true;
					//spinner animation
					mode = AnimationMode.Spinner;
					break;
				case ButtonState.NoIPs:
					//Load/clear/add available/disabled, no hourglass
					startEnabled = false;
					clearIpsEnabled = false;
					loadIpsEnabled = true;
					addIpsEnabled = true;
					saveEnabled = false;
					reloadEnabled = true;
					viewAvailableEnabled = true;
					hourGlassActive = false;
					resetProgress = true;
					statusText = "Load or add IPs to begin.";
					mode = AnimationMode.Static;
					break;
				case ButtonState.IpPresent:
					//all available, no hourglass
					startEnabled = true;
					clearIpsEnabled = true;
					loadIpsEnabled = true;
					addIpsEnabled = true;
					saveEnabled = true;
					reloadEnabled = true;
					viewAvailableEnabled = true;
					hourGlassActive = false;
					statusText = "Click Start to begin.";
					mode = AnimationMode.Static;
					break;
				case ButtonState.UpdatingList:
					//everything disabled, hourglass
					startEnabled = false;
					clearIpsEnabled = false;
					loadIpsEnabled = false;
					addIpsEnabled = false;
					saveEnabled = false;
					reloadEnabled = false;
					viewAvailableEnabled = false;
					hourGlassActive = true;
					break;
				case ButtonState.PerformingUpdate:
					//cancel available, hourglass, dots animation
					startEnabled = true;
					clearIpsEnabled = false;
					loadIpsEnabled = false;
					addIpsEnabled = false;
					saveEnabled = false;
					reloadEnabled = false;
					viewAvailableEnabled = true;
					hourGlassActive = true;
					buttonText = "Cancel";
					statusText = "Updating units.";
					mode = AnimationMode.Dots;
					break;
				case ButtonState.UpdateComplete:
					//everything available, no hourglass, static label
					startEnabled = true;
					clearIpsEnabled = true;
					loadIpsEnabled = true;
					addIpsEnabled = true;
					saveEnabled = true;
					reloadEnabled = true;
					viewAvailableEnabled = true;
					hourGlassActive = false;
					buttonText = "Start";
					statusText = "Update complete.";
					mode = AnimationMode.Static;
					break;
				case ButtonState.NoFirmware:
					//start disabled, load/add available, no hourglass, static label
					startEnabled = false;
					loadIpsEnabled = true;
					addIpsEnabled = true;
					reloadEnabled = true;
					viewAvailableEnabled = false;
					hourGlassActive = false;
					statusText = "No firmware available.  Check settings.";
					mode = AnimationMode.Static;
					break;
			}

			//Update control states
			startButton.SafeSetEnabled(startEnabled);
			clearIPsButton.SafeSetEnabled(clearIpsEnabled);
			loadIPFromsTxtButton.SafeSetEnabled(loadIpsEnabled);
			addIPsButton.SafeSetEnabled(addIpsEnabled);
			saveIPstoTxtButton.SafeSetEnabled(saveEnabled);
			reloadFirmwareToolStripMenuItem.SafeSetEnabled(reloadEnabled);
			viewAvailableToolStripMenuItem.SafeSetEnabled(viewAvailableEnabled);
			// Settings are editable exactly when reloading firmware is allowed.
			settingsToolStripMenuItem.SafeSetEnabled(reloadEnabled);
			//note this uses reloadEnabled because functionally it corresponds
			StatusWindowContextMenu.SafeSetEnabled(reloadEnabled);
			startButton.SafeSetText(buttonText);
			_statusLabelUpdater.Text = statusText;
			_statusLabelUpdater.Mode = mode;
			HourGlass.SetHourGlassState(hourGlassActive);

			if (resetProgress) {
				updateProgressBar.Setup(0, 0, 100, 0, ProgressBarStyle.Continuous);
			}

			//Update states
			PrevWindowState = CurrWindowState;
			CurrWindowState = state;
		}

		/// <summary>
		/// Adds multiple IP addresses to the list of tracked devices and displays them in the <c>DbListView</c>.
		/// <para>Accepts an <c>IList&lt;SettableKeyValuePair&lt;NetworkLocation, IList&lt;NetworkCredential&gt;&gt;&gt;</c>
		/// containing all the ips to add, a <c>ProgressBar</c> to track progress on, and a <c>ManualResetEvent</c>
		/// used to track being cancelled</para>
		/// </summary>
		internal int AddMultipleIPs(IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ips, ProgressBar p, ManualResetEvent cancel)
		{
			// A cancel before any work begins reports that nothing was added.
			if (cancel.WaitOne(0, false)) {
				return 0;
			}

			//ensure units can't be changed while we're updating
			lock (_unitLock) {
				//remove duplicate entries
				p.PerformStep(ips.MergeDuplicates());
				p.PerformStep(ips.UpdateAndRemoveDuplicates(Units.Keys().GetListOfAddresses()));

				//Display all the ips
				IEnumerable<string> addresses = ips.Select(ip => ip.Key.ToString());

				//the number of the ips actually added
				int numAdded = sw.InsertIps(addresses.ToList(), p, cancel);

				//Now create device objects for all the devices and set up their GUI elements
				Units.AddRange(GDevice.Factory.CreateUnknownDeviceList(ips.GetRange(0, numAdded), Units.Count, sw), false);
				return numAdded;
			}
		}

		/// <summary>
		///  Event handler that starts the firmware loading thread
		/// </summary>
		internal void ReloadFirmwareToolStripMenuItem_Click(object sender, EventArgs e)
		{
			StartFirmwareThread();
		}

		/// <summary>
		/// Starts the thread that loads firmware and sets the window
		/// state to <see cref="UpdaterMainWindow.ButtonState.LoadingFirmware"/>
		/// </summary>
		internal void StartFirmwareThread()
		{
			Thread findFirmwareThread = new Thread(FindFirmware);
			findFirmwareThread.Start();
		}

		#endregion

		#region Event handlers

		/// <summary>
		///  Event handler that allows user to add units to the updater via a standard .txt file
		/// </summary>
		private void LoadIPsFromTxtButton_Click(object sender, EventArgs e)
		{
			//Lock everything while we're busy
			SetButtonState(ButtonState.Hidden);
			_unitsFound.Reset();

			//Find units with a list from a text file
			using (OpenFileDialog of = new OpenFileDialog()) {
				of.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
				of.Multiselect = true;
				of.FilterIndex = 0;
				of.AddExtension = true;
				of.DefaultExt = "txt";
				of.CheckFileExists = true;
				of.CheckPathExists = true;

				if (of.ShowDialog() == DialogResult.OK) {
					// Reading runs on a worker thread so the window stays responsive.
					// HandleIpFileList restores the button state when it ends, so this method
					// returns without doing so.
					Thread findIpsFromFiles = new Thread(() => HandleIpFileList(of.FileNames));
					findIpsFromFiles.Start();
					return;
				}
			}

			//Set buttons properly
			SetButtonState(PrevWindowState);
		}

		/// <summary>
		///  Reads the units listed in one or more IP files and adds them to the updater window
		/// </summary>
		private void HandleIpFileList(IEnumerable<string> fileNames)
		{
			if (fileNames == null) {
				throw new ArgumentNullException("fileNames");
			}

			IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ips = new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>();
			string currentFile = "";

			SetButtonState(ButtonState.UpdatingList);
			try {
				foreach (string fileName in fileNames) {
					// Kept outside the loop so the error dialog can name the file that failed.
					currentFile = fileName;
					updateProgressBar.Setup(0, 0, 100, 1, ProgressBarStyle.Marquee);
					IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> fileIps = IPFile.ProcessIPsFile(fileName, updateProgressBar, _cancel);
					updateProgressBar.Setup(0, 0, fileIps.Count, 1, ProgressBarStyle.Continuous);
					ips.AddRange(fileIps);
				}

				AddMultipleIPs(ips, updateProgressBar, _cancel);

				//find units that were given more than one set of credentials
				List<GDevice> multiCredentialUnits = new List<GDevice>();
				lock (_unitLock) {
					multiCredentialUnits.AddRange(Units.Where(t => t.Key.Credentials.Count > 1).Select(t => t.Key));
				}

				if (multiCredentialUnits.Count > 0) {
					string unitText = multiCredentialUnits.Count == 1 ? "unit has" : "units have";
					string message = string.Format("{0} {1} multiple credentials.\nWould you like to fix this issue?", multiCredentialUnits.Count, unitText);
					DialogResult response = MessageBox.Show(message, "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					if (response == DialogResult.No) {
						// Returning here still runs the finally block, which resets the buttons
						// and the progress bar.
						return;
					}

					using (MultiCredentialsForm mcf = new MultiCredentialsForm(multiCredentialUnits, _config)) {
						mcf.ShowDialog();
					}
				}
			} catch (Exception ex) {
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
				string message = string.Format("Error in file {0}: {1}", currentFile, ex.Message);
				MessageBox.Show(message, "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			} finally {
				SetStatusBarState();
				lock (_unitLock) {
					updateProgressBar.Setup(0, 0, Units.Count, 1, ProgressBarStyle.Continuous);
				}
			}
		}

		/// <summary>
		///  Event handler that attempts to connect to devices at the IP's in the updater window
		///  and update their firmware
		/// </summary>
		private void StartButton_Click(object sender, EventArgs e)
		{
			//Force consistent esate
			if (_firmwareUpdateThread == null && _unitFinderThread == null) {
				//cleanup semaphores - jesus this **** is dumb
				_activeSearches?.Close();
				// Fresh semaphores restart at a count of 0, so permits left over from a cancelled
				// run cannot let the new run start before FindUnits releases them.
				_activeUpdaters?.Close();

				//reinitialize semaphores since it'll all be broken if we had a cancel
				_activeSearches = new Semaphore(0, (int)Settings.Default.MaxUserUpdateThreads * 2); //2 semaphore releases per device
				_activeUpdaters = new Semaphore(0, (int)Settings.Default.MaxUserUpdateThreads);  //1 release per device

				SetButtonState(ButtonState.PerformingUpdate);
				lock (_unitLock) {
					// Every path through ProcessUnit steps the bar exactly twice: once in its
					// finally block, plus once from the queued updater's finally, the
					// already-updated branch or one of the catch blocks. So 5 units give a maximum
					// of 10.
					updateProgressBar.Setup(0, 0, Units.Count * 2, 1, ProgressBarStyle.Continuous);
				}
				_updatesScheduled = 0;

				_unitFinderThread = new Thread(FindUnits);
				_unitFinderThread.Start();

				//allow the unit finder thread to get a head start
				Thread.Sleep(0);

				_firmwareUpdateThread = new Thread(UpdateUnitFirmware);
				_firmwareUpdateThread.Start();

				return;
			}
			SetupCancel();
		}

		/// <summary>
		///  Signals the running threads to stop and waits for the status label to report completion
		/// </summary>
		private void SetupCancel()
		{
			// A repeated Cancel click, or a close during a cancel, does nothing because _cancel is
			// already set.
			if (_cancel.WaitOne(0, false)) {
				return;
			}

			_cancel.Set();
			_statusLabelUpdater.Mode = AnimationMode.Dots;
			_statusLabelUpdater.Text = "Waiting for threads to exit";
			// Completion is detected by watching status label changes instead of joining threads,
			// so this UI thread is never blocked waiting on a worker.
			statusLabel.TextChanged += StatusLabel_TextChanged;

			//Yield thread time
			Thread.Sleep(0);
		}

		/// <summary>
		///  Completes a cancellation once all threads have exited
		/// </summary>
		private void FinishCancel()
		{
			Thread.BeginCriticalRegion();
			// Unsubscribe first so the text change below does not re-enter
			// StatusLabel_TextChanged. _cancel is reset so the next run is not cancelled
			// immediately.
			statusLabel.TextChanged -= StatusLabel_TextChanged;
			_statusLabelUpdater.Mode = AnimationMode.Static;
			_statusLabelUpdater.Text = "Update cancelled.";
			_cancel.Reset();
			Thread.EndCriticalRegion();
		}

		/// <summary>
		///  Waits for every unit to be scheduled and updated, then marks the update complete
		/// </summary>
		private void UpdateUnitFirmware()
		{
			try {
				_statusLabelUpdater.Mode = AnimationMode.Spinner;
				// Cleared at the start of each run so a later cancel waits for this run to finish.
				_done.Reset();

				//wait until every unit has been processed
				while (_updatesScheduled < Units.Count) {
					Thread.Sleep(1000);
				}
			} catch (Exception ex) {
				MessageBox.Show(ex.Message, "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			} finally {
				//wait for all the queued updates to finish
				_updaters.WaitOne();

				Thread.BeginCriticalRegion();
				_statusLabelUpdater.Mode = AnimationMode.Static;
				// Cleared before the state change below so the close loop in
				// StatusLabel_TextChanged can see the thread as finished.
				_firmwareUpdateThread = null;
				// _done must be set before SetButtonState below, because that call changes the
				// status label text, which fires StatusLabel_TextChanged during a cancel, and that
				// handler only finishes the cancel or closes the window when _done is already set.
				_done.Set();
				SetButtonState(ButtonState.UpdateComplete);
				Thread.EndCriticalRegion();
			}
		}

		/// <summary>
		///  Queues a processing job for every tracked unit and waits for them all to finish
		/// </summary>
		private void FindUnits()
		{
			int unitCount;
			lock (_unitLock) {
				unitCount = Units.Count;
			}

			for (int i = 0; i < unitCount; i++) {
				try {
					int index = i;
					_processors.QueueUserWorkItem(state => ProcessUnit(index, _cancel));
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}

			//Yield thread time
			Thread.Sleep(0);

			//let the queued searches and updates begin
			_activeSearches.Release((int)Settings.Default.MaxUserUpdateThreads * 2);
			_activeUpdaters.Release((int)Settings.Default.MaxUserUpdateThreads);

			_processors.WaitOne();

			Thread.BeginCriticalRegion();
			// Cleared only after every ProcessUnit job has returned. StartButton_Click and
			// FormClosing treat a non-null value as a run still in progress.
			_unitFinderThread = null;
			Thread.EndCriticalRegion();
		}

		/// <summary>
		///  Determines the hardware type of a single unit and queues its firmware update
		/// </summary>
		private void ProcessUnit(int i, ManualResetEvent cancel)
		{
			SettableKeyValuePair<GDevice, bool> unit;
			lock (_unitLock) {
				// The entry is taken under the lock, but the slow network work below runs outside
				// it. i is the row index captured when FindUnits queued the job. PerformingUpdate
				// disables the list-editing buttons and the context menu, which keeps this index
				// aligned with sw and Units for the whole run.
				unit = Units[i];
			}

			_activeSearches.WaitOne();
			try {
				if (!unit.Value) {
					unit.Key.ActivePrinter.Mode = AnimationMode.Spinner;
					unit.Key.ActivePrinter.Text = "Gathering data";

					if (cancel.WaitOne(0, false)) {
						// This is caught by the general catch below, which writes the message into
						// the unit's status cell.
						throw new CancelledException("Cancelled by user");
					}

					// The typed device returned here replaces the key, so the row update, the
					// firmware match and the queued update all use it.
					unit.Key = GDevice.Factory.DetermineHwType(unit.Key);
					sw.UpdateDeviceIp(unit.Key.StatusInfo, i);
					unit.Key.ActivePrinter.Mode = AnimationMode.Static;
					unit.Key.ActivePrinter.Text = "Waiting...";
					unit.Key.AddFirmware(Firmware.GetAllFirmware(unit.Key));

					_updaters.QueueUserWorkItem(state => {
						try {
							unit.Value = unit.Key.UpdateFirmware(_activeUpdaters, cancel);
						} finally {
							updateProgressBar.PerformStep(1);
						}
					});
				} else {
					//already updated, nothing to do
					updateProgressBar.PerformStep(1);
				}
			} catch (ArgumentNullException ex) {
				unit.Value = false;
				updateProgressBar.PerformStep(1);
				// Only this exception type raises a dialog. Every other failure is shown in the
				// device's own row.
				MessageBox.Show(ex.Message, "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			} catch (Exception ex) {
				unit.Value = false;
				updateProgressBar.PerformStep(1);
				unit.Key.ActivePrinter.Text = ex.Message;
			} finally {
				unit.Key.ActivePrinter.Mode = AnimationMode.Static;
				updateProgressBar.PerformStep(1);
				// Interlocked because ProcessUnit runs on many pool threads at once.
				// UpdateUnitFirmware compares this count against Units.Count to learn when
				// scheduling is complete.
				Interlocked.Increment(ref _updatesScheduled);
				_activeSearches.Release();
			}
		}

		/// <summary>
		///  Loads the firmware images found in the configured firmware directory
		/// </summary>
		private void FindFirmware()
		{
			string firmwareDirectory = "";
			SetButtonState(ButtonState.LoadingFirmware);
			try {
				firmwareDirectory = Settings.Default.UseLocalDirectory ? Application.StartupPath : Settings.Default.UserFirmwareDirectory;
				int searchDepth = Settings.Default.ScanFirmwareSubdirectories ? -1 : 0;
				DirectoryInfo directory = new DirectoryInfo(firmwareDirectory);
				Firmware = FirmwareList.FindFirmware(_statusLabelUpdater, directory, searchDepth, _findingFirmware);
			} catch (DirectoryNotFoundException) {
				// The list is replaced on failure so a failed load does not leave the previous
				// firmware list in use.
				Firmware = new FirmwareList("");
				_statusLabelUpdater.Text = "Error loading firmware.  Check directory and try again.";
				string message = string.Format("Directory \"{0}\" not found.  Check settings and reload firmware.", firmwareDirectory);
				MessageBox.Show(message, "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			} catch (Exception ex) {
				Firmware = new FirmwareList("");
				_statusLabelUpdater.Text = "Error loading firmware.  Check directory and try again.";
				ExceptionManager.ShowNonFatalException(ex, ExceptionManager.ErrorType.Error);
			} finally {
				// Runs on every path, so the LoadingFirmware state set above is always replaced.
				SetStatusBarState();
			}
		}

		/// <summary>
		///  Event handler that clears the list of tracked devices and their IP addresses
		/// </summary>
		private void ClearIPsButton_Click(object sender, EventArgs e)
		{
			ClearIpList();
		}

		/// <summary>
		///  Event handler that clears the list of tracked devices and their IP addresses
		/// </summary>
		private void ClearAllIpsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ClearIpList();
		}

		/// <summary>
		///  Removes every unit from the updater window's list
		/// </summary>
		private void ClearIpList()
		{
			SetButtonState(ButtonState.NoIPs);
			_unitsFound.Reset();

			GuiUpdater.PauseUpdates();
			lock (_unitLock) {
				while (Units.Count > 0) {
					// Always removing row 0 keeps sw and Units aligned until both are empty.
					RemoveUnit(0);
				}
			}
			GuiUpdater.ResumeUpdates();

			GC.Collect();
		}

		/// <summary>
		///  Event handler that closes the updater app, if it is able
		/// </summary>
		private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Application.Exit raises FormClosing, so running updates still prompt before the
			// window closes.
			Application.Exit();
		}

		/// <summary>
		///  Event handler that shows the standard about box
		/// </summary>
		private void AboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			SetButtonState(ButtonState.Hidden);
			using (StandardAboutBox ab = new StandardAboutBox(_config.Logo, _config.WindowIcon, null)) {
				ab.ShowDialog();
			}

			SetButtonState(PrevWindowState);
		}

		/// <summary>
		///  Event handler that checks for a new version of the updater app
		/// </summary>
		private void CheckForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
		{
			AppUpdater.CheckForUpdate(this.SafeGetText());
		}

		/// <summary>
		///  Event handler that allows the user to save all the servers added to the list
		/// </summary>
		private void SaveIPstoTxtButton_Click(object sender, EventArgs e)
		{
			SetButtonState(ButtonState.Hidden);
			using (SaveFileDialog sfd = new SaveFileDialog()) {
				sfd.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
				sfd.FilterIndex = 0;
				sfd.DefaultExt = "txt";
				if (sfd.ShowDialog() != DialogResult.Cancel) {
					string version =
						$"<ASU v{Assembly.GetEntryAssembly().GetName().Version.Major}.{Assembly.GetEntryAssembly().GetName().Version.Minor}>";
					lock (_unitLock) {
						IPFile.WriteIPsFile(sfd.OpenFile(), Units.Keys(), version);
					}
				}
			}

			SetButtonState(PrevWindowState);
		}

		/// <summary>
		///  Event handler that allows the user to manually add a list of IPs in a text box
		/// </summary>
		private void AddIPsButton_Click(object sender, EventArgs e)
		{
			AddIpsClicked();
		}

		/// <summary>
		///  Shows the <c>IPEntry</c> dialog so the user can add IPs by hand
		/// </summary>
		private void AddIpsClicked()
		{
			SetButtonState(ButtonState.Hidden);
			using (IPEntry ipEntry = new IPEntry(_config)) {
				// The dialog calls back into AddMultipleIPs for each batch. It is detached before
				// disposal.
				ipEntry.AddMultipleIPs += AddMultipleIPs;
				ipEntry.ShowDialog();
				ipEntry.AddMultipleIPs -= AddMultipleIPs;
			}

			SetStatusBarState();
		}

		/// <summary>
		///  Event handler that finishes cancelling as necessary on threads
		/// </summary>
		private void StatusLabel_TextChanged(object sender, EventArgs e)
		{
			if (_done.WaitOne(0, false)) {
				//Can happen once a closing pops off the queue and a cancellation is in place
				if (_closing) {
					//make sure all threads are dead, including the GUI updater, or else we get an exception
					while ((_firmwareUpdateThread != null && _firmwareUpdateThread.IsAlive)
						|| (_unitFinderThread != null && _unitFinderThread.IsAlive)) {
						//Yield thread time
						Thread.Sleep(0);
					}

					Close();
					return;
				}
				FinishCancel();
			}
		}

		/// <summary>
		///  Event handler that alerts the customer when the app is being closed to stop the update
		/// </summary>
		private void UpdaterMainWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			// FinishCancel runs only when no worker thread is still registered.
			if (_unitFinderThread != null || _firmwareUpdateThread != null) {
				Console.WriteLine("Closed with thread active");
				return;
			}
			FinishCancel();
		}

		/// <summary>
		///  Event handler that closes the app or cancels as necessary on threads
		/// </summary>
		private void UpdaterMainWindow_FormClosing(object sender, FormClosingEventArgs e)
		{
			//Only happens when cancels don't all have time to pop off the queue or we're not cancelling via cancel button
			//We need to delay closing so we don't get exceptions about touching items on threads that aren't detached
			//from having them delete themselves

			//Cancel if there's still anything running
			//Because completeness guarantees completion, only need to check one item
			if (_unitFinderThread != null || _firmwareUpdateThread != null) {
				// Closing is held off while worker threads still touch the controls.
				// StatusLabel_TextChanged calls Close again once they finish.
				e.Cancel = true;
				_closing = true;

				//Ask user if they are certain
				if (_cancel.WaitOne(0, false)) {
					MessageBox.Show("Please wait for updates in progress to complete.", "Updater Alert", MessageBoxButtons.OK);
					return;
				}

				DialogResult response = MessageBox.Show("Updates are still in progress, really close?", "Updater Alert", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

				//continue normal execution
				if (response == DialogResult.Cancel) {
					_closing = false;
					return;
				}
				SetupCancel();
			}
		}

		/// <summary>
		///  Event handler that shows the app's settings panel
		/// </summary>
		private void SettingsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			using (SettingsPanel sp = new SettingsPanel(_config)) {
				// Changing the firmware directory reloads firmware while the dialog is still open.
				// The handler is detached afterwards so the disposed panel keeps no reference to
				// this window.
				sp.FirmwareDirectoryChanged += StartFirmwareThread;
				sp.ShowDialog();
				sp.FirmwareDirectoryChanged -= StartFirmwareThread;
				// Read again after the dialog closes so a changed setting applies to later device
				// creation.
				GDevice.Factory.AllowPassiveMode = Settings.Default.UsePassiveModeFTP;
			}
		}

		/// <summary>
		///  Event handler that adds devices to the updater from one or more .txt files
		/// </summary>
		private void StatusWindow_DragDrop(object sender, DragEventArgs e)
		{
			string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

			// The extension check ignores case. Files without a .txt extension are dropped
			// silently. An empty result still runs HandleIpFileList, which only resets the
			// controls.
			List<string> textFiles = files.Where(s => s.EndsWith(".TXT", StringComparison.OrdinalIgnoreCase)).ToList();
			files = new string[textFiles.Count];
			textFiles.CopyTo(files);
			Thread dragAndDropIpThread = new Thread(() => HandleIpFileList(files));

			dragAndDropIpThread.Start();
		}

		/// <summary>
		///  Event handler that determines if a drop-and-drop action is valid and changes the cursor to a "no" if not
		/// </summary>
		private void StatusWindow_DragEnter(object sender, DragEventArgs e)
		{
			// Any file drop is accepted here. Filtering by extension happens in
			// StatusWindow_DragDrop.
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				e.Effect = DragDropEffects.Copy;
			} else {
				e.Effect = DragDropEffects.None;
			}
		}

		/// <summary>
		///  Event handler that performs appropriate actions on updater app window load
		/// </summary>
		private void UpdaterMainWindow_Load(object sender, EventArgs e)
		{
			SetButtonState(ButtonState.NoIPs);

			//configure help and updates based on flag
			List<ToolStripItem> turnOffItems = new List<ToolStripItem> {
				checkForUpdatesToolStripMenuItem, helpToolStripSeparator
			};
			AppUpdater.SetUpdateMenuItemState(helpToolStripMenuItem, turnOffItems);

			//Setup impossible in devices dll because of circular dependency
			GDevice.Factory.AllowPassiveMode = Settings.Default.UsePassiveModeFTP;

			//configure timers
			_statusUpdateTimer.Tick += GuiUpdater.ProcessSpinners;
			// The timer drives the spinner and dots animations at 4 frames per second.
			_statusUpdateTimer.Interval = 250;
			_statusUpdateTimer.Start();

			//find default firmware directory and select the first firmware images found therein, if any
			Thread loadFirmwareThread = new Thread(FindFirmware);

			loadFirmwareThread.Start();
		}

		/// <summary>
		///  Allows the user to remove selected units from the list of units in updater
		/// </summary>
		private void RemoveSelectedToolStripMenuItem_Click(object sender, EventArgs e)
		{
			List<int> indices = sw.SelectedIndices.Cast<int>().ToList();
			indices.Sort();
			RemoveUnits(indices);
			SetStatusBarState();
		}

		/// <summary>
		///  Allows the user to remove units that succeeded in updating from the list of units in Updater
		/// </summary>
		private void RemoveSuccessfulToolStripMenuItem_Click(object sender, EventArgs e)
		{
			List<int> indices = new List<int>();

			//lockdown - lost control of Units special case
			lock (_unitLock) {
				for (int i = 0; i < Units.Count; i++) {
					if (Units[i].Value) {
						indices.Add(i);
					}
				}
			}
			RemoveUnits(indices);
			SetStatusBarState();
		}

		/// <summary>
		///  Removes any units with an index in the passed list from the ones displayed in the updater window
		/// </summary>
		private void RemoveUnits(List<int> indicies)
		{
			//Pre sort list of units so elements can't change order while we're deleting via indexes in list
			indicies.Sort();

			GuiUpdater.PauseUpdates();
			lock (_unitLock) { //yep still dumb
				int start = 0;
				int count = 0;
				for (; start < indicies.Count; start++) {
					int current = indicies[start];
					// Indices are ascending, so each earlier removal shifts the later rows down by
					// one. For indices 2, 5 and 7 this removes rows 2, 4 and 5.
					RemoveUnit(current - count);
					//Element offets by one because of the removal
					count++;
				}
			}

			// Renumbers the displayed index after removals shifted positions.
			UpdateUnitIndicies();
			GuiUpdater.ResumeUpdates();
		}

		/// <summary>
		///  Removes a single unit from the updater window's list
		/// </summary>
		private void RemoveUnit(int i)
		{
			//update the windows list of devices
			sw.BeginUpdate();
			// The row and the unit are removed at the same index. sw rows and Units must stay
			// aligned because every handler indexes both the same way.
			sw.Items.RemoveAt(i);
			sw.EndUpdate();

			//lockdown
			lock (_unitLock) {
				//clean up the app unit
				Units[i].Key.ActivePrinter.Delete();

				//remove the unit
				Units.RemoveAt(i);
			}
		}

		/// <summary>
		///  Sets the status bar in the updater window, and the enabled state of the start button depending on content
		/// </summary>
		private void SetStatusBarState()
		{
			//lockdown - Units contains devices
			lock (_unitLock) {
				SetButtonState(Units.Count > 0 ? ButtonState.IpPresent : ButtonState.NoIPs);
			}

			if (Firmware.Empty) {
				// Applied after the IP-based state so that it wins. PrevWindowState then holds
				// IpPresent or NoIPs.
				SetButtonState(ButtonState.NoFirmware);
			}
		}

		/// <summary>
		///  Updates the index shown on the updater window's device display
		/// </summary>
		private void UpdateUnitIndicies()
		{
			//lockdown - Units contains devices
			lock (_unitLock) {
				for (int i = 0; i < Units.Count; i++) {
					Units[i].Key.ActivePrinter.ChangeIndex(i);
				}
			}
		}

		/// <summary>
		///  Removes any units that failed to update from the list of units in updater.
		/// </summary>
		private void RemoveFailedToolStripMenuItem_Click(object sender, EventArgs e)
		{
			List<int> indices = new List<int>();

			//lockdown - lost control of Units special case
			lock (_unitLock) {
				for (int i = 0; i < Units.Count; i++) {
					if (!Units[i].Value) {
						indices.Add(i);
					}
				}
			}
			RemoveUnits(indices);
			SetStatusBarState();
		}

		/// <summary>
		///  Shows the standard <c>IPEntry</c> dialog for adding a single IP address
		/// </summary>
		private void AddIPsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			AddIpsClicked();
		}

		/// <summary>
		///  Handles adding/changing credentials for selected units
		/// </summary>
		private void AddChangeCredentialsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			//Area selection is inclusive, so this *should* work (from my reading)
			//see http://msdn.microsoft.com/en-us/library/system.windows.forms.listview.selectedindexcollection.aspx
			List<int> indices = sw.SelectedIndices.Cast<int>().ToList();
			List<GDevice> devList = new List<GDevice>(indices.Count);

			indices.Sort();

			lock (_unitLock) {
				//Convert indicies to unit plain text
				devList.AddRange(indices.Select(t => Units[t].Key));
			}

			using (MultiCredentialsForm mcf = new MultiCredentialsForm(devList, _config)) {
				mcf.ShowDialog();
			}
		}

		/// <summary>
		///  Enables the context menu items depending on whether units are present and selected
		/// </summary>
		private void StatusWindowContextMenu_Opening(object sender, CancelEventArgs e)
		{
			bool removeAll = true;
			bool removeItem = true;
			bool addChange = true;

			//lockdown - Units displayed in window
			lock (_unitLock) {
				// Remove stays enabled for the Successful, Failed and All items whenever any unit
				// exists, even with nothing selected.
				if (Units.Count == 0) {
					removeAll = false;
				}
			}

			if (sw.SelectedIndices.Count == 0) {
				//none of the items can be available if there is nothing selected

				addChange = false;
				removeItem = false;
			}

			RemoveToolStripMenuItem.SafeSetEnabled(removeAll);
			RemoveSelectedToolStripMenuItem.SafeSetEnabled(removeItem);
			AddChangeCredentialsToolStripMenuItem.SafeSetEnabled(addChange);
		}

		/// <summary>
		///  Allows the user to view the firmware currently known to the updater application
		/// </summary>
		private void viewAvailableToolStripMenuItem_Click(object sender, EventArgs e)
		{
			SetButtonState(ButtonState.Hidden);
			using (GMDevGUI.Forms.FirmwareTreeForm ft = new GMDevGUI.Forms.FirmwareTreeForm(Firmware)) {
				ft.ShowDialog();
			}
			SetButtonState(PrevWindowState);
		}

		#endregion

		#region Windows Form Designer generated code

		private IContainer components;
		private DbProgressBar updateProgressBar;
		private Button loadIPFromsTxtButton;
		private Button clearIPsButton;
		/// <summary>
		/// The designer code sets this column to zero width, which keeps it out of view.
		/// </summary>
		private ColumnHeader columnHeader1;
		private ColumnHeader ipList;
		private ColumnHeader unitType;
		private ColumnHeader unitStatus;
		private Label statusLabel;
		internal DbListView sw;
		private Button startButton;
		private MenuStrip MainMenu;
		private ToolStripMenuItem fileToolStripMenuItem;
		private ToolStripMenuItem helpToolStripMenuItem;
		private ToolStripMenuItem checkForUpdatesToolStripMenuItem;
		private ToolStripMenuItem settingsToolStripMenuItem;
		private ToolStripMenuItem reloadFirmwareToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripMenuItem exitToolStripMenuItem;
		private ToolStripSeparator helpToolStripSeparator;
		private ToolStripMenuItem aboutToolStripMenuItem;
		private Button saveIPstoTxtButton;
		private Button addIPsButton;
		private ContextMenuStrip StatusWindowContextMenu;
		private ToolStripMenuItem RemoveToolStripMenuItem;
		private ToolStripMenuItem RemoveSelectedToolStripMenuItem;
		private ToolStripMenuItem successfulToolStripMenuItem;
		private ToolStripMenuItem failedToolStripMenuItem;
		private ToolStripMenuItem addIpsToolStripMenuItem;
		private ToolStripMenuItem AddChangeCredentialsToolStripMenuItem;
		private ToolStripMenuItem allToolStripMenuItem;
		private ToolStripMenuItem firmwareToolStripMenuItem;
		private ToolStripMenuItem viewAvailableToolStripMenuItem;

		/// <summary>
		///  Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdaterMainWindow));
			StatusWindowContextMenu = new ContextMenuStrip(components);
			addIpsToolStripMenuItem = new ToolStripMenuItem();
			RemoveToolStripMenuItem = new ToolStripMenuItem();
			RemoveSelectedToolStripMenuItem = new ToolStripMenuItem();
			successfulToolStripMenuItem = new ToolStripMenuItem();
			failedToolStripMenuItem = new ToolStripMenuItem();
			allToolStripMenuItem = new ToolStripMenuItem();
			AddChangeCredentialsToolStripMenuItem = new ToolStripMenuItem();
			loadIPFromsTxtButton = new Button();
			clearIPsButton = new Button();
			statusLabel = new Label();
			startButton = new Button();
			MainMenu = new MenuStrip();
			fileToolStripMenuItem = new ToolStripMenuItem();
			settingsToolStripMenuItem = new ToolStripMenuItem();
			toolStripSeparator2 = new ToolStripSeparator();
			exitToolStripMenuItem = new ToolStripMenuItem();
			firmwareToolStripMenuItem = new ToolStripMenuItem();
			reloadFirmwareToolStripMenuItem = new ToolStripMenuItem();
			viewAvailableToolStripMenuItem = new ToolStripMenuItem();
			helpToolStripMenuItem = new ToolStripMenuItem();
			checkForUpdatesToolStripMenuItem = new ToolStripMenuItem();
			helpToolStripSeparator = new ToolStripSeparator();
			aboutToolStripMenuItem = new ToolStripMenuItem();
			saveIPstoTxtButton = new Button();
			addIPsButton = new Button();
			updateProgressBar = new DbProgressBar();
			sw = new DbListView();
			columnHeader1 = new ColumnHeader();
			ipList = new ColumnHeader();
			unitType = new ColumnHeader();
			unitStatus = new ColumnHeader();
			StatusWindowContextMenu.SuspendLayout();
			MainMenu.SuspendLayout();
			SuspendLayout();
			//
			// StatusWindowContextMenu
			//
			StatusWindowContextMenu.Items.AddRange(new ToolStripItem[] {
				addIpsToolStripMenuItem,
				RemoveToolStripMenuItem,
				AddChangeCredentialsToolStripMenuItem});
			StatusWindowContextMenu.Name = "StatusWindowContextMenu";
			StatusWindowContextMenu.Size = new Size(205, 70);
			StatusWindowContextMenu.Opening += StatusWindowContextMenu_Opening;
			//
			// addIpsToolStripMenuItem
			//
			addIpsToolStripMenuItem.Name = "addIpsToolStripMenuItem";
			addIpsToolStripMenuItem.Size = new Size(204, 22);
			addIpsToolStripMenuItem.Text = "Add IPs";
			addIpsToolStripMenuItem.Click += AddIPsToolStripMenuItem_Click;
			//
			// RemoveToolStripMenuItem
			//
			RemoveToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				RemoveSelectedToolStripMenuItem,
				successfulToolStripMenuItem,
				failedToolStripMenuItem,
				allToolStripMenuItem});
			RemoveToolStripMenuItem.Name = "RemoveToolStripMenuItem";
			RemoveToolStripMenuItem.Size = new Size(204, 22);
			RemoveToolStripMenuItem.Text = "Remove";
			//
			// RemoveSelectedToolStripMenuItem
			//
			RemoveSelectedToolStripMenuItem.Name = "RemoveSelectedToolStripMenuItem";
			RemoveSelectedToolStripMenuItem.Size = new Size(129, 22);
			RemoveSelectedToolStripMenuItem.Text = "Selected";
			RemoveSelectedToolStripMenuItem.Click += RemoveSelectedToolStripMenuItem_Click;
			//
			// successfulToolStripMenuItem
			//
			successfulToolStripMenuItem.Name = "successfulToolStripMenuItem";
			successfulToolStripMenuItem.Size = new Size(129, 22);
			successfulToolStripMenuItem.Text = "Successful";
			successfulToolStripMenuItem.Click += RemoveSuccessfulToolStripMenuItem_Click;
			//
			// failedToolStripMenuItem
			//
			failedToolStripMenuItem.Name = "failedToolStripMenuItem";
			failedToolStripMenuItem.Size = new Size(129, 22);
			failedToolStripMenuItem.Text = "Failed";
			failedToolStripMenuItem.Click += RemoveFailedToolStripMenuItem_Click;
			//
			// allToolStripMenuItem
			//
			allToolStripMenuItem.Name = "allToolStripMenuItem";
			allToolStripMenuItem.Size = new Size(129, 22);
			allToolStripMenuItem.Text = "All";
			allToolStripMenuItem.Click += ClearAllIpsToolStripMenuItem_Click;
			//
			// AddChangeCredentialsToolStripMenuItem
			//
			AddChangeCredentialsToolStripMenuItem.Name = "AddChangeCredentialsToolStripMenuItem";
			AddChangeCredentialsToolStripMenuItem.Size = new Size(204, 22);
			AddChangeCredentialsToolStripMenuItem.Text = "Add/Change Credentials";
			AddChangeCredentialsToolStripMenuItem.Click += AddChangeCredentialsToolStripMenuItem_Click;
			//
			// loadIPFromsTxtButton
			//
			loadIPFromsTxtButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			loadIPFromsTxtButton.Font = new Font("Tahoma", 8.25F);
			loadIPFromsTxtButton.Location = new Point(12, 332);
			loadIPFromsTxtButton.Name = "loadIPFromsTxtButton";
			loadIPFromsTxtButton.Size = new Size(75, 23);
			loadIPFromsTxtButton.TabIndex = 2;
			loadIPFromsTxtButton.Text = "Load IPs";
			loadIPFromsTxtButton.UseVisualStyleBackColor = true;
			loadIPFromsTxtButton.Click += LoadIPsFromTxtButton_Click;
			//
			// clearIPsButton
			//
			clearIPsButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			clearIPsButton.Font = new Font("Tahoma", 8.25F);
			clearIPsButton.Location = new Point(94, 362);
			clearIPsButton.Name = "clearIPsButton";
			clearIPsButton.Size = new Size(75, 23);
			clearIPsButton.TabIndex = 3;
			clearIPsButton.Text = "Clear IPs";
			clearIPsButton.UseVisualStyleBackColor = true;
			clearIPsButton.Click += ClearIPsButton_Click;
			//
			// statusLabel
			//
			statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			statusLabel.AutoSize = true;
			statusLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			statusLabel.Location = new Point(12, 301);
			statusLabel.Name = "statusLabel";
			statusLabel.Size = new Size(128, 13);
			statusLabel.TabIndex = 4;
			statusLabel.Text = "Load or add IPs to begin.";
			//
			// startButton
			//
			startButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			startButton.Font = new Font("Tahoma", 8.25F);
			startButton.Location = new Point(482, 362);
			startButton.Name = "startButton";
			startButton.Size = new Size(75, 23);
			startButton.TabIndex = 5;
			startButton.Text = "Start";
			startButton.UseVisualStyleBackColor = true;
			startButton.Click += StartButton_Click;
			//
			// MainMenu
			//
			MainMenu.Items.AddRange(new ToolStripItem[] {
				fileToolStripMenuItem,
				firmwareToolStripMenuItem,
				helpToolStripMenuItem});
			MainMenu.Location = new Point(0, 0);
			MainMenu.Name = "MainMenu";
			MainMenu.Size = new Size(569, 24);
			MainMenu.TabIndex = 6;
			MainMenu.Text = "menuStrip1";
			//
			// fileToolStripMenuItem
			//
			fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				settingsToolStripMenuItem,
				toolStripSeparator2,
				exitToolStripMenuItem});
			fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			fileToolStripMenuItem.Size = new Size(37, 20);
			fileToolStripMenuItem.Text = "File";
			//
			// settingsToolStripMenuItem
			//
			settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
			settingsToolStripMenuItem.Size = new Size(116, 22);
			settingsToolStripMenuItem.Text = "Settings";
			settingsToolStripMenuItem.Click += SettingsToolStripMenuItem_Click;
			//
			// toolStripSeparator2
			//
			toolStripSeparator2.Name = "toolStripSeparator2";
			toolStripSeparator2.Size = new Size(113, 6);
			//
			// exitToolStripMenuItem
			//
			exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			exitToolStripMenuItem.Size = new Size(116, 22);
			exitToolStripMenuItem.Text = "Exit";
			exitToolStripMenuItem.Click += ExitToolStripMenuItem_Click;
			//
			// firmwareToolStripMenuItem
			//
			firmwareToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				reloadFirmwareToolStripMenuItem,
				viewAvailableToolStripMenuItem});
			firmwareToolStripMenuItem.Name = "firmwareToolStripMenuItem";
			firmwareToolStripMenuItem.Size = new Size(68, 20);
			firmwareToolStripMenuItem.Text = "Firmware";
			//
			// reloadFirmwareToolStripMenuItem
			//
			reloadFirmwareToolStripMenuItem.Name = "reloadFirmwareToolStripMenuItem";
			reloadFirmwareToolStripMenuItem.Size = new Size(148, 22);
			reloadFirmwareToolStripMenuItem.Text = "Reload";
			reloadFirmwareToolStripMenuItem.Click += ReloadFirmwareToolStripMenuItem_Click;
			//
			// viewAvailableToolStripMenuItem
			//
			viewAvailableToolStripMenuItem.Name = "viewAvailableToolStripMenuItem";
			viewAvailableToolStripMenuItem.Size = new Size(148, 22);
			viewAvailableToolStripMenuItem.Text = "View available";
			viewAvailableToolStripMenuItem.Click += viewAvailableToolStripMenuItem_Click;
			//
			// helpToolStripMenuItem
			//
			helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				checkForUpdatesToolStripMenuItem,
				helpToolStripSeparator,
				aboutToolStripMenuItem});
			helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			helpToolStripMenuItem.Size = new Size(44, 20);
			helpToolStripMenuItem.Text = "Help";
			//
			// checkForUpdatesToolStripMenuItem
			//
			checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
			checkForUpdatesToolStripMenuItem.Size = new Size(170, 22);
			checkForUpdatesToolStripMenuItem.Text = "Check for updates";
			checkForUpdatesToolStripMenuItem.Click += CheckForUpdatesToolStripMenuItem_Click;
			//
			// helpToolStripSeparator
			//
			helpToolStripSeparator.Name = "helpToolStripSeparator";
			helpToolStripSeparator.Size = new Size(167, 6);
			//
			// aboutToolStripMenuItem
			//
			aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			aboutToolStripMenuItem.Size = new Size(170, 22);
			aboutToolStripMenuItem.Text = "About ASU";
			aboutToolStripMenuItem.Click += AboutToolStripMenuItem_Click;
			//
			// saveIPstoTxtButton
			//
			saveIPstoTxtButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			saveIPstoTxtButton.Font = new Font("Tahoma", 8.25F);
			saveIPstoTxtButton.Location = new Point(12, 362);
			saveIPstoTxtButton.Name = "saveIPstoTxtButton";
			saveIPstoTxtButton.Size = new Size(75, 23);
			saveIPstoTxtButton.TabIndex = 7;
			saveIPstoTxtButton.Text = "Save IPs";
			saveIPstoTxtButton.UseVisualStyleBackColor = true;
			saveIPstoTxtButton.Click += SaveIPstoTxtButton_Click;
			//
			// addIPsButton
			//
			addIPsButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			addIPsButton.Location = new Point(94, 332);
			addIPsButton.Name = "addIPsButton";
			addIPsButton.Size = new Size(75, 23);
			addIPsButton.TabIndex = 8;
			addIPsButton.Text = "Add IPs";
			addIPsButton.UseVisualStyleBackColor = true;
			addIPsButton.Click += AddIPsButton_Click;
			//
			// updateProgressBar
			//
			updateProgressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			updateProgressBar.Location = new Point(250, 362);
			updateProgressBar.Name = "updateProgressBar";
			updateProgressBar.Size = new Size(216, 23);
			updateProgressBar.TabIndex = 1;
			//
			// sw
			//
			sw.AllowDrop = true;
			sw.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			sw.Columns.AddRange(new ColumnHeader[] {
				columnHeader1,
				ipList,
				unitType,
				unitStatus});
			sw.ContextMenuStrip = StatusWindowContextMenu;
			sw.Font = new Font("Tahoma", 8.25F);
			sw.FullRowSelect = true;
			sw.GridLines = true;
			sw.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			sw.Location = new Point(12, 46);
			sw.Name = "sw";
			sw.PortName = null;
			sw.Size = new Size(545, 243);
			sw.TabIndex = 0;
			sw.UseCompatibleStateImageBehavior = false;
			sw.View = View.Details;
			sw.DragDrop += StatusWindow_DragDrop;
			sw.DragEnter += StatusWindow_DragEnter;
			//
			// columnHeader1
			//
			columnHeader1.Width = 0;
			//
			// ipList
			//
			ipList.Text = "Unit";
			ipList.TextAlign = HorizontalAlignment.Center;
			ipList.Width = 131;
			//
			// unitType
			//
			unitType.Text = "Type";
			unitType.TextAlign = HorizontalAlignment.Center;
			unitType.Width = 140;
			//
			// unitStatus
			//
			unitStatus.Text = "Status";
			unitStatus.TextAlign = HorizontalAlignment.Center;
			unitStatus.Width = 269;
			//
			// UpdaterMainWindow
			//
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(569, 391);
			Controls.Add(addIPsButton);
			Controls.Add(saveIPstoTxtButton);
			Controls.Add(startButton);
			Controls.Add(statusLabel);
			Controls.Add(clearIPsButton);
			Controls.Add(loadIPFromsTxtButton);
			Controls.Add(updateProgressBar);
			Controls.Add(sw);
			Controls.Add(MainMenu);
			DoubleBuffered = true;
			Font = new Font("Tahoma", 8.25F);
			Icon = (Icon)resources.GetObject("$this.Icon");
			MainMenuStrip = MainMenu;
			MinimumSize = new Size(577, 418);
			Name = "UpdaterMainWindow";
			Text = "Zalbezo ASU";
			FormClosing += UpdaterMainWindow_FormClosing;
			FormClosed += UpdaterMainWindow_FormClosed;
			Load += UpdaterMainWindow_Load;
			StatusWindowContextMenu.ResumeLayout(false);
			MainMenu.ResumeLayout(false);
			MainMenu.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}

		#endregion
	}
}
