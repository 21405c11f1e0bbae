/*
 * Provides a modal dialog for editing the network credentials of one or more devices. Each
 * device's credentials are copied into a per-unit working list, and the credentials pane shows a
 * deduplicated union of the lists for the units selected on the left. Add, Remove, Clear, the
 * arrow buttons and username sorting edit only that shared working list and set a pending-change
 * flag, while Merge copies it into each selected unit's list and clears the flag. Switching units,
 * sorting units or saving warn while the flag is set, because unmerged edits are dropped. Save
 * Changes writes each per-unit list back to its device and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using FenvaRex.Devices;
using GALVITEC;
using GALVITEC.Controls;
using RenroTor;
using DorteVel;
using DorteVel.Collections.Generic;
using ControlExtensions = GALVITEC.Controls.ControlExtensions;
using UtilExtensions = DorteVel.UtilExtensions;

namespace Updater
{
    internal class MultiCredentialsForm : Form
    {
        private readonly UpdaterConfig _config;
        /// <summary>
        /// Whether the application wait cursor was on when the dialog was built; the hourglass is
        /// switched off on load and back on at close only in that case.
        /// </summary>
        private readonly bool _initialCursorState;
        /// <summary>
        /// Per-unit working copies of the devices' credentials, index-aligned with _units; devices
        /// are only updated from these on Save.
        /// </summary>
        private readonly IList<IList<NetworkCredential>> _newCreds;
        /// <summary>
        /// Unit rows selected at the last refresh or click, used to restore the selection when the
        /// user declines to drop unsaved edits.
        /// </summary>
        private readonly IList<int> _preSelectedIndicies;
        /// <summary>
        /// Same list object the caller passed in, so sorting the unit pane reorders the caller's
        /// list in place.
        /// </summary>
        private readonly IList<GDevice> _units;
        /// <summary>
        /// Working list shown in the credentials pane; while _changedCreds is false it is rebuilt
        /// from the selected units on every refresh, while true it is kept as edited.
        /// </summary>
        private readonly IList<NetworkCredential> _updateList;
        /// <summary>
        /// True when the working list holds edits not yet merged into any unit.
        /// </summary>
        private bool _changedCreds;
        private SortOrder _currentCredentialsCountSortOrder;
        private SortOrder _currentCredentialsSortOrder;
        private SortOrder _currentUnitSortOrder;
        /// <summary>
        /// The previous and current count-sort orders together decide the next order for the
        /// Credentials column; see UnitList_ColumnClick.
        /// </summary>
        private SortOrder _previousCredentialsCountSortOrder;

        private IContainer components;
        private DbListView UnitList;
        private ColumnHeader UnitSpacer;
        private ColumnHeader CredsCount;
        private DbListView CredentialsList;
        private ColumnHeader spacer;
        private ColumnHeader UserColumn;
        private ColumnHeader PassColumn;
        private ColumnHeader UnitColumn;
        private Button RemoveCreds;
        private Button AddButton;
        private Button UpButton;
        private Button DownButton;
        private Button SaveChangesButton;
        private Button CancelChanges;
        private Button ClearButton;
        private Button MergeButton;
        private Label unitsLabel;
        private Label credentialsLabel;

        internal MultiCredentialsForm(IList<GDevice> devices, UpdaterConfig config = null)
        {
            InitializeComponent();

            _units = devices;
            _config = config;
            _newCreds = new List<IList<NetworkCredential>>(_units.Count);
            _updateList = new List<NetworkCredential>();
            _currentCredentialsSortOrder = SortOrder.Descending;
            _currentUnitSortOrder = SortOrder.Descending;
            _currentCredentialsCountSortOrder = SortOrder.Descending;
            _previousCredentialsCountSortOrder = SortOrder.Ascending;
            _initialCursorState = Application.UseWaitCursor;
            _changedCreds = false;
            _preSelectedIndicies = new List<int>(_units.Count);

            if (_config != null) Icon = config.WindowIcon;

            if (devices.Count == 1) unitsLabel.SafeSetText("Unit");

            // ToList copies each device's credentials, so edits here leave the devices untouched
            // until Save.
            foreach (GDevice device in _units) _newCreds.Add(device.Credentials.ToList());
        }

        private void MultiCredentialsForm_Load(object sender, EventArgs e)
        {
            if (_initialCursorState) HourGlass.SetHourGlassState(false);
            UpdateUnitList(null);
            UpdateCredentialsList(null);
            UnitList.Select();
        }

        private void UpdateUnitList(ICollection<int> selectedItems)
        {
            UnitList.Items.Clear();
            _preSelectedIndicies.Clear();
            for (int i = 0; i < _units.Count; i++)
            {
                // Row i holds the address and working credential count of unit i, so row indices
                // line up with _units and _newCreds.
                UnitList.InsertTask(_units[i].Address.ToString());
                UnitList.SetStatus(i, _newCreds[i].Count.ToString());
            }
            if (_units.Count > 0)
            {
                // With no requested selection the first unit is chosen; requested indices past the
                // end are skipped, and whatever gets selected is recorded in _preSelectedIndicies.
                if (selectedItems == null || selectedItems.Count == 0)
                {
                    UnitList.Items[0].Selected = true; //By default select the first item
                    _preSelectedIndicies.Add(0);
                }
                else
                    foreach (int index in selectedItems.Where(index => index < UnitList.Items.Count))
                    {
                        UnitList.Items[index].Selected = true;
                        _preSelectedIndicies.Add(index);
                    }
            }
        }

        private void UpdateCredentialsList(IList<int> selectedItems)
        {
            if (!_changedCreds) _updateList.Clear();
            CredentialsList.Items.Clear();
            for (int i = 0; i < _units.Count; i++) UnitList.SetStatus(i, _newCreds[i].Count.ToString());
            // Without pending edits the working list becomes the union of the selected units'
            // credentials; with pending edits it is kept, so edits survive a redraw or a change of
            // unit selection.
            if (!_changedCreds) foreach (int i in UnitList.SelectedIndices) _updateList.AddRange(_newCreds[i]);
            // Credentials shared by several selected units appear once.
            _updateList.RemoveDuplicates();
            for (int i = 0; i < _updateList.Count; i++)
            {
                NetworkCredential cred = _updateList[i];
                // Passwords are shown as one bullet per character, so only their length is
                // visible.
                var obfuscator = new StringBuilder(cred.Password.Length);
                for (int x = 0; x < cred.Password.Length; x++) obfuscator.Append('●');
                CredentialsList.InsertTask(cred.UserName);
                CredentialsList.SetStatus(i, obfuscator.ToString());
            }
            // An empty list gets a placeholder row that is not in _updateList, so the pane always
            // has a row 0 to select.
            if (CredentialsList.Items.Count == 0) 
            {
                CredentialsList.InsertTask("< None >");
                CredentialsList.SetStatus(0, "< None >");
            }
            if (selectedItems != null && selectedItems.Count > 0)
            {
                for (int item = 0; item < selectedItems.Count; item++)
                {
                    // Negative indices become 0 and indices past the end are ignored; removing the
                    // only credential passes -1 here, which selects the placeholder.
                    if (selectedItems[item] < 0) selectedItems[item] = 0 ;
                    if (selectedItems[item] < CredentialsList.Items.Count) CredentialsList.Items[selectedItems[item]].Selected = true;
                }
            }
            else CredentialsList.Items[0].Selected = true;
            CredentialsList.Select();
        }

        private void RemoveCreds_Click(object sender, EventArgs e)
        {
            int count = 0;
            var newSelectedIndicies = new List<int>();
            // With only the placeholder showing, the working list is empty and nothing is removed.
            if (_updateList.Count > 0)
            {
                foreach (int i in CredentialsList.SelectedIndices)
                {
                    int x = 0;
                    // Each earlier removal shifts later rows up one, so count converts the
                    // original index to the current one, and x moves the selection to the row
                    // above when the removed row was last. Example: three rows with row 2
                    // selected: 2 equals Count-1, it is removed and row 1 becomes selected.
                    if (i == _updateList.Count - 1) x = 1;
                    _updateList.RemoveAt(i - count);
                    newSelectedIndicies.Add(i - count - x);
                    count++;
                }
                _changedCreds = true;
                UpdateCredentialsList(newSelectedIndicies);
            }
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            var newCreds = new NetworkCredential();
            var addCredsDialog = new CredentialsForm(newCreds, _config);
            // A cancelled dialog or an empty user name adds nothing.
            if (addCredsDialog.ShowDialog() == DialogResult.OK && newCreds.UserName != "")
            {
                int insertIndex = _updateList.Count;
                int baseCount = _updateList.Count;
                // The new credential goes before the topmost selected row, or at the end when no
                // selected row lies within the working list, as when the placeholder is selected.
                foreach (int i in CredentialsList.SelectedIndices) if (i < insertIndex) insertIndex = i;
                _updateList.Insert(insertIndex, newCreds);
                _updateList.RemoveDuplicates();
                // If deduplication brings the count back to its old value the credential was
                // already present and no change is flagged.
                if (_updateList.Count != baseCount) _changedCreds = true;
                UpdateCredentialsList(CredentialsList.SelectedIndices.Cast<int>().ToList());
            }
        }

        private void UpButton_Click(object sender, EventArgs e)
        {
            // Rows are moved in the order SelectedIndices yields them; a row whose upper neighbour
            // is already in this list stays put, so a block at the top stays together. Example:
            // rows 2 and 3 selected move to 1 and 2, while rows 0 and 1 stay at 0 and 1.
            var selectedList = new List<int>();
            foreach (int i in CredentialsList.SelectedIndices)
                if (i > 0 && (!selectedList.Contains(i - 1)))
                {
                    NetworkCredential temp = _updateList[i];
                    _updateList.RemoveAt(i);
                    _updateList.Insert(i - 1, temp);
                    selectedList.Add(i - 1);
                }
                else
                    selectedList.Add(i);
            _changedCreds = true;
            UpdateCredentialsList(selectedList);
        }

        private void DownButton_Click(object sender, EventArgs e)
        {
            var selectedList = new List<int>();
            // Walks the selection from its end so the lowest row moves first and makes room for
            // those above it; the checks mirror UpButton_Click against the last row.
            for (int j = CredentialsList.SelectedIndices.Count - 1; j >= 0; j--)
            {
                int i = CredentialsList.SelectedIndices[j];
                if (i < CredentialsList.Items.Count - 1 && (!selectedList.Contains(i + 1)))
                {
                    NetworkCredential temp = _updateList[i];
                    _updateList.RemoveAt(i);
                    _updateList.Insert(i + 1, temp);
                    selectedList.Add(i + 1);
                }
                else
                    selectedList.Add(i);
            }
            _changedCreds = true;
            UpdateCredentialsList(selectedList);
        }

        private void SaveChangesButton_Click(object sender, EventArgs e)
        {
            // Counted from the per-unit lists before any prompt; the working list itself is never
            // written back.
            int unitsWithMultipleCreds = _newCreds.Count(creds => creds.Count > 1);
            // Confirming drops unmerged edits, since only _newCreds reaches the devices.
            if (_changedCreds)
            {
                DialogResult result = MessageBox.Show("There are unsaved changes. Continue?", "Warning",
                                                      MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                                                      MessageBoxDefaultButton.Button2);
                if (result != DialogResult.OK) return;
                _changedCreds = false;
            }

            if (unitsWithMultipleCreds > 0)
            {
                string possibleUnit = (unitsWithMultipleCreds == 1) ? "unit has" : "units have";
                string msg = $"{unitsWithMultipleCreds} {possibleUnit} multiple credentials.\nWould you like to fix this issue?";
                DialogResult result = MessageBox.Show(msg, "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                // Yes keeps the dialog open so the user can reduce those units to one credential;
                // No saves anyway.
                if (result == DialogResult.Yes) return;
            }
            for (int i = 0; i < _units.Count; i++) _units[i].Credentials = _newCreds[i];
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }

        private void ClearButton_Click(object sender, EventArgs e)
        {
            if (_updateList.Count > 0)
            {
                _updateList.Clear();
                _changedCreds = true;
                UpdateCredentialsList(null);
            }
        }

        private void MergeButton_Click(object sender, EventArgs e)
        {
            if (UnitList.SelectedIndices.Count > 0)
            {
                DialogResult result =
                    MessageBox.Show(
                        "Warning:\nThis is will apply these credentials to all currently selected units.\nClick OK to continue or Cancel to make changes.",
                        "Warning",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.Cancel) return;
                // Each selected unit's own list is cleared and refilled from the working list, so
                // the units end up with equal credentials in separate lists.
                foreach (int i in UnitList.SelectedIndices)
                {
                    _newCreds[i].Clear();
                    _newCreds[i].AddRange(_updateList);
                }
                // With the flag cleared, the refresh rebuilds the working list from the selected
                // units, which now matches what was merged.
                _changedCreds = false;
                UpdateCredentialsList(CredentialsList.SelectedIndices.Cast<int>().ToList());
            }
        }

        private void CredentialsList_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (_updateList.Count < 1) return;
            // Column 0 is a zero-width spacer, so the user name is column 1; clicks on other
            // columns do nothing.
            if (e.Column == 1) // Username
            {
                // Sorting counts as an edit because the order now differs from the units' lists.
                _changedCreds = true;
                // The order starts as Descending, so the first click sorts ascending and later
                // clicks alternate.
                if (_currentCredentialsSortOrder == SortOrder.Descending)
                {
                    _updateList.Sort(
                        (a, b) => a.UserName.CompareTo(b.UserName));
                    _currentCredentialsSortOrder = SortOrder.Ascending;
                }
                else
                {
                    _updateList.Sort(
                        (a, b) => b.UserName.CompareTo(a.UserName));
                    _currentCredentialsSortOrder = SortOrder.Descending;
                }
                UpdateCredentialsList(null);
            }
        }

        private void UnitList_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            IList<SettableKeyValuePair<GDevice, IList<NetworkCredential>>> unitToNewCredList =
                new List<SettableKeyValuePair<GDevice, IList<NetworkCredential>>>(_units.Count);
            // Fewer than two units leaves nothing to reorder.
            if (_units.Count < 2) return;

            if (_changedCreds)
            {
                DialogResult result = MessageBox.Show("There are unsaved changes. Continue?", "Warning",
                                                      MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                                                      MessageBoxDefaultButton.Button2);
                if (result != DialogResult.OK) return;
                _changedCreds = false;
            }

            // Units are paired with their working lists so both move together and stay
            // index-aligned.
            for (int i = 0; i < _units.Count; i++)
                unitToNewCredList.Add(new SettableKeyValuePair<GDevice, IList<NetworkCredential>>(_units[i], _newCreds[i]));
            if (e.Column == 1) //Unit
            {
                // Addresses are always sorted ascending and then reversed when the last Unit sort
                // was ascending, so the first click gives ascending.
                unitToNewCredList.Sort(
                    (a, b) => a.Key.Address.CompareTo(b.Key.Address));
                if (_currentUnitSortOrder == SortOrder.Ascending)
                {
                    unitToNewCredList = unitToNewCredList.Reverse().ToList();
                    _currentUnitSortOrder = SortOrder.Descending;
                }
                else
                    _currentUnitSortOrder = SortOrder.Ascending;
            }
            else
                if (e.Column == 2) //CredentialsCount
                {
                    // The SortedList buckets units by credential count, with keys in ascending
                    // order.
                    var unitsByCredsCount =
                        new SortedList<int, IList<SettableKeyValuePair<GDevice, IList<NetworkCredential>>>>();
                    foreach (SettableKeyValuePair<GDevice, IList<NetworkCredential>> pair in unitToNewCredList)
                    {
                        if (!unitsByCredsCount.ContainsKey(pair.Value.Count))
                            unitsByCredsCount.Add(pair.Value.Count,
                                                  new List<SettableKeyValuePair<GDevice, IList<NetworkCredential>>>());
                        unitsByCredsCount[pair.Value.Count].Add(pair);
                    }
                    var sortedKeys = unitsByCredsCount.Keys.ToList();
                    // From the constructor's starting state with no Unit clicks in between,
                    // successive clicks give count orders asc, desc, desc, asc and repeat, while
                    // the address-order toggle below fires on every other click, so (count,
                    // address) cycles through (asc, asc), (desc, asc), (desc, desc), (asc, desc).
                    if (_previousCredentialsCountSortOrder == SortOrder.Ascending)
                    {
                        _previousCredentialsCountSortOrder = _currentCredentialsCountSortOrder;
                        _currentCredentialsCountSortOrder = SortOrder.Descending;
                    }
                    else
                    {
                        sortedKeys.Reverse();
                        _previousCredentialsCountSortOrder = _currentCredentialsCountSortOrder;
                        _currentCredentialsCountSortOrder = SortOrder.Ascending;
                    }
                    unitToNewCredList.Clear();
                    if (_previousCredentialsCountSortOrder == _currentCredentialsCountSortOrder)
                    {
                        if (_currentUnitSortOrder == SortOrder.Ascending)
                            _currentUnitSortOrder = SortOrder.Descending;
                        else
                            _currentUnitSortOrder = SortOrder.Ascending;
                    }
                    foreach (int sortedKey in sortedKeys)
                    {
                        // Within each count, addresses follow _currentUnitSortOrder.
                        unitsByCredsCount[sortedKey].Sort(
                            (a, b) => a.Key.Address.CompareTo(b.Key.Address));
                        if (_currentUnitSortOrder == SortOrder.Descending)
                            unitsByCredsCount[sortedKey] = unitsByCredsCount[sortedKey].Reverse().ToList();
                        unitToNewCredList.AddRange(unitsByCredsCount[sortedKey]);
                    }
                }
            // Clears and refills the caller's device list and _newCreds in the new order; the unit
            // selection then resets to the first unit.
            _units.Clear();
            _units.AddRange(unitToNewCredList.Keys());
            _newCreds.Clear();
            _newCreds.AddRange(unitToNewCredList.Values());
            UpdateUnitList(null);
            UpdateCredentialsList(null);
        }

        private void MultiCredentialsForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_initialCursorState) HourGlass.SetHourGlassState(true);
        }

        /// <summary>
        /// Sets button states from the credentials selection; runs whenever a credentials row is
        /// selected or deselected.
        /// </summary>
        private void UpdateButtonStates()
        {
            int credCount = CredentialsList.Items.Count;
            int unitsSelected = UnitList.SelectedIndices.Count;
            int selectedCredsCount = CredentialsList.SelectedIndices.Count;
            int maxIndicie = CredentialsList.SelectedIndices.Max();
            int minIndicie = CredentialsList.SelectedIndices.Min();
            bool continuous = CredentialsList.SelectedIndices.IsContinuous();
            bool allItemsSelected = (credCount == selectedCredsCount);
            // The placeholder row counts as no credentials, so Clear and the arrows turn off;
            // Remove can still be enabled but then does nothing.
            if (CredentialsList.Items[0].SubItems[0].Text == "< None >") credCount = 0;
            bool unitsSelectedEnable = unitsSelected > 0;
            bool removeCredsEnable = selectedCredsCount > 0;
            bool clearButtonEnable = credCount > 0;
            // Up is enabled when some selected row can rise: the selection has a gap, or it is one
            // block not starting at row 0. Example with three rows: rows 0 and 2 selected enables
            // it, rows 0 and 1 do not.
            bool upButtonEnable = (credCount > 1) && (!allItemsSelected) && ((maxIndicie > 0 && minIndicie != 0 || !continuous));
            bool downButtonEnable = (credCount > 1) && (!allItemsSelected) && (minIndicie < credCount - 1 && maxIndicie != credCount - 1 || !continuous);
            // Merge is offered only while the working list has edits.
            bool mergeButtonEnable = _changedCreds;

            AddButton.SafeSetEnabled(unitsSelectedEnable);
            RemoveCreds.SafeSetEnabled(removeCredsEnable);
            ClearButton.SafeSetEnabled(clearButtonEnable);
            UpButton.SafeSetEnabled(upButtonEnable);
            DownButton.SafeSetEnabled(downButtonEnable);
            MergeButton.SafeSetEnabled(mergeButtonEnable);
        }

        private void CredentialsList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            UpdateButtonStates();
        }

        private void UnitList_Click(object sender, EventArgs e)
        {
            // Only a selection that did not grow prompts; adding units to the selection keeps the
            // pending working list without asking.
            if (UnitList.SelectedIndices.Count <= _preSelectedIndicies.Count)
            {
                if (_changedCreds)
                {
                    DialogResult result = MessageBox.Show("There are unsaved changes. Continue?", "Warning",
                                                          MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                                                          MessageBoxDefaultButton.Button2);
                    if (result != DialogResult.OK)
                    {
                        // Declining restores the previous unit selection and keeps the flag, so
                        // the refresh below keeps the edited working list.
                        UnitList.SelectedIndices.Clear();
                        foreach (int i in _preSelectedIndicies) UnitList.Items[i].Selected = true;
                    }
                    else
                    {
                        _changedCreds = false;
                    }
                }
            }
            UpdateCredentialsList(null);
            // Selecting units whose lists differ in size from the combined list also counts as a
            // change, which enables Merge. Example: units with one and two distinct credentials
            // give a working list of three, which matches neither.
            _changedCreds |= UnitList.SelectedIndices.Cast<int>().Any(i => !(_updateList.Count == _newCreds[i].Count));
            UnitList.Select();
            _preSelectedIndicies.Clear();
            // Recorded so the next click can restore it.
            _preSelectedIndicies.AddRange(UnitList.SelectedIndices.Cast<int>());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The zero-width first column in each list is why the column handlers test columns 1 and
        /// 2; Cancel closes through CancelButton without writing anything back, and Enter triggers
        /// Save through AcceptButton.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(MultiCredentialsForm));
            RemoveCreds = new Button();
            AddButton = new Button();
            UpButton = new Button();
            DownButton = new Button();
            SaveChangesButton = new Button();
            CancelChanges = new Button();
            ClearButton = new Button();
            CredentialsList = new DbListView();
            spacer = new ColumnHeader();
            UserColumn = new ColumnHeader();
            PassColumn = new ColumnHeader();
            UnitList = new DbListView();
            UnitSpacer = new ColumnHeader();
            UnitColumn = new ColumnHeader();
            CredsCount = new ColumnHeader();
            MergeButton = new Button();
            unitsLabel = new Label();
            credentialsLabel = new Label();
            SuspendLayout();

            // RemoveCreds
            RemoveCreds.Location = new Point(277, 131);
            RemoveCreds.Name = "RemoveCreds";
            RemoveCreds.Size = new Size(75, 23);
            RemoveCreds.TabIndex = 2;
            RemoveCreds.Text = "Remove";
            RemoveCreds.UseVisualStyleBackColor = true;
            RemoveCreds.Click += RemoveCreds_Click;

            // AddButton
            AddButton.Location = new Point(277, 88);
            AddButton.Name = "AddButton";
            AddButton.Size = new Size(75, 23);
            AddButton.TabIndex = 3;
            AddButton.Text = "Add";
            AddButton.UseVisualStyleBackColor = true;
            AddButton.Click += AddButton_Click;

            // UpButton
            UpButton.Location = new Point(532, 123);
            UpButton.Name = "UpButton";
            UpButton.Size = new Size(35, 20);
            UpButton.TabIndex = 4;
            UpButton.Text = "↑";
            UpButton.UseVisualStyleBackColor = true;
            UpButton.Click += UpButton_Click;

            // DownButton
            DownButton.Location = new Point(532, 186);
            DownButton.Name = "DownButton";
            DownButton.Size = new Size(35, 20);
            DownButton.TabIndex = 5;
            DownButton.Text = "↓";
            DownButton.UseVisualStyleBackColor = true;
            DownButton.Click += DownButton_Click;

            // SaveChangesButton
            SaveChangesButton.Location = new Point(467, 317);
            SaveChangesButton.Name = "SaveChangesButton";
            SaveChangesButton.Size = new Size(100, 23);
            SaveChangesButton.TabIndex = 6;
            SaveChangesButton.Text = "Save Changes";
            SaveChangesButton.UseVisualStyleBackColor = true;
            SaveChangesButton.Click += SaveChangesButton_Click;

            // CancelChanges
            CancelChanges.DialogResult = DialogResult.Cancel;
            CancelChanges.Location = new Point(358, 317);
            CancelChanges.Name = "CancelChanges";
            CancelChanges.Size = new Size(100, 23);
            CancelChanges.TabIndex = 7;
            CancelChanges.Text = "Ignore Changes";
            CancelChanges.UseVisualStyleBackColor = true;

            // ClearButton
            ClearButton.Location = new Point(277, 174);
            ClearButton.Name = "ClearButton";
            ClearButton.Size = new Size(75, 23);
            ClearButton.TabIndex = 8;
            ClearButton.Text = "Clear";
            ClearButton.UseVisualStyleBackColor = true;
            ClearButton.Click += ClearButton_Click;

            // CredentialsList
            CredentialsList.Columns.AddRange(new[] { spacer, UserColumn, PassColumn });
            CredentialsList.FullRowSelect = true;
            CredentialsList.GridLines = true;
            CredentialsList.HideSelection = false;
            CredentialsList.Location = new Point(358, 24);
            CredentialsList.Name = "CredentialsList";
            CredentialsList.PortName = null;
            CredentialsList.Size = new Size(168, 281);
            CredentialsList.TabIndex = 1;
            CredentialsList.UseCompatibleStateImageBehavior = false;
            CredentialsList.View = View.Details;
            CredentialsList.ColumnClick += CredentialsList_ColumnClick;
            CredentialsList.ItemSelectionChanged += CredentialsList_ItemSelectionChanged;

            // spacer
            spacer.Text = "";
            spacer.Width = 0;

            // UserColumn
            UserColumn.Text = "Username";
            UserColumn.TextAlign = HorizontalAlignment.Center;
            UserColumn.Width = 82;

            // PassColumn
            PassColumn.Text = "Password";
            PassColumn.TextAlign = HorizontalAlignment.Center;
            PassColumn.Width = 81;

            // UnitList
            UnitList.Columns.AddRange(new[] { UnitSpacer, UnitColumn, CredsCount });
            UnitList.FullRowSelect = true;
            UnitList.GridLines = true;
            UnitList.HideSelection = false;
            UnitList.Location = new Point(12, 24);
            UnitList.Name = "UnitList";
            UnitList.PortName = null;
            UnitList.Size = new Size(206, 281);
            UnitList.TabIndex = 0;
            UnitList.UseCompatibleStateImageBehavior = false;
            UnitList.View = View.Details;
            UnitList.ColumnClick += UnitList_ColumnClick;
            UnitList.Click += UnitList_Click;

            // UnitSpacer
            UnitSpacer.Width = 0;

            // UnitColumn
            UnitColumn.Text = "Unit";
            UnitColumn.TextAlign = HorizontalAlignment.Center;
            UnitColumn.Width = 129;

            // CredsCount
            CredsCount.Text = "Credentials";
            CredsCount.TextAlign = HorizontalAlignment.Center;
            CredsCount.Width = 72;

            // MergeButton
            MergeButton.Location = new Point(277, 217);
            MergeButton.Name = "MergeButton";
            MergeButton.Size = new Size(75, 23);
            MergeButton.TabIndex = 9;
            MergeButton.Text = "Merge";
            MergeButton.UseVisualStyleBackColor = true;
            MergeButton.Click += MergeButton_Click;

            // unitsLabel
            unitsLabel.AutoSize = true;
            unitsLabel.Location = new Point(12, 8);
            unitsLabel.Name = "unitsLabel";
            unitsLabel.Size = new Size(31, 13);
            unitsLabel.TabIndex = 10;
            unitsLabel.Text = "Units";

            // credentialsLabel
            credentialsLabel.AutoSize = true;
            credentialsLabel.Location = new Point(358, 8);
            credentialsLabel.Name = "credentialsLabel";
            credentialsLabel.Size = new Size(61, 13);
            credentialsLabel.TabIndex = 11;
            credentialsLabel.Text = "Credentials";

            // MultiCredentialsForm
            AcceptButton = SaveChangesButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = CancelChanges;
            ClientSize = new Size(581, 352);
            Controls.Add(credentialsLabel);
            Controls.Add(unitsLabel);
            Controls.Add(MergeButton);
            Controls.Add(ClearButton);
            Controls.Add(CancelChanges);
            Controls.Add(SaveChangesButton);
            Controls.Add(DownButton);
            Controls.Add(UpButton);
            Controls.Add(AddButton);
            Controls.Add(RemoveCreds);
            Controls.Add(CredentialsList);
            Controls.Add(UnitList);
            Font = new Font("Tahoma", 8.25F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "MultiCredentialsForm";
            Text = "Add/Change Credentials";
            FormClosed += MultiCredentialsForm_FormClosed;
            Load += MultiCredentialsForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
