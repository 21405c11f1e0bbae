/*
 * Provides a double-buffered ListView that serves as a status window. Its columns follow one of
 * several layouts, and it is filled with rows for IP addresses, port names, devices, tasks and
 * ordered exception entries. ChangeLayout, or InitLayout from designer-defined columns, sets
 * SwLayout, and most insert and update methods check it before building a row whose first cell
 * fills a zero-width hidden column. Work that reaches the control from another thread is
 * marshalled onto the UI thread with BeginInvoke, then awaited with EndInvoke, so callers get
 * results synchronously. Adding, replacing and editing rows go through private helpers that lock
 * _itemLock and wrap the edit in BeginUpdate/EndUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace GALVITEC.Controls
{
    internal class DbListView : ListView
    {
        /// <summary>
        /// Fixed pixel width that CalculateNewSizes gives the first visible column in the
        /// TwoColumnFixed layout.
        /// </summary>
        private const int _portNameColWidth = 75;
        /// <summary>
        /// Serializes the private row-editing helpers. Those helpers run their edits only after
        /// marshalling to the UI thread.
        /// </summary>
        private readonly object _itemLock = new object();

        [DebuggerStepThrough]
        public DbListView()
        {
            // Buffered painting is requested on every system. UserPaint is added only when the
            // check below fails, and OnPaint tests for that style.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // Let windows do double buffering in XP.
            if (!NativeInterop.IsWinXP)
            {
                SetStyle(ControlStyles.UserPaint, true);
            }
        }

        /// <summary>
        /// Assigned only by InitLayout and ChangeLayout. Callers must pick a layout before
        /// inserting rows, or the insert methods throw or return without adding anything.
        /// </summary>
        public StatusWindowLayout SwLayout { get; private set; }

        public string PortName
        {
            get; set;
        }

        /// <summary>
        /// For TwoColumn and ThreeColumn the value equals the total column count, including the
        /// hidden column. InitLayout casts Columns.Count to this enum, and SetStatus and UpdateTask
        /// derive column indexes from the value. For example, ThreeColumn (4) gives status column
        /// 3.
        /// </summary>
        public enum StatusWindowLayout
        {
            None = 0,
            TwoColumn = 3,
            ThreeColumn = 4,
            TwoColumnFixed = 5
        }

        [DebuggerStepThrough]
        public void InsertIp(IPAddress newUnit)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(string.Format("Unable to insert IP address into status window format {0}", SwLayout));
            }

            // The layout is checked here and again in the string overload, so either entry point
            // rejects the wrong layout.
            InsertIp(newUnit.ToString());
        }

        [DebuggerStepThrough]
        public void InsertIp(string newUnit)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(string.Format("Unable to insert IP address into status window format {0}", SwLayout));
            }

            // Cells are hidden column, address, name placeholder and status placeholder, matching
            // the ThreeColumn layout.
            var lvi = new ListViewItem(new[] { "", newUnit, "Unknown", "N/A" });
            InsertNewRow(lvi);
        }

        [DebuggerStepThrough]
        public void InsertPortName(string portName)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(string.Format("Unable to insert Port into status window format {0}", SwLayout));
            }

            var lvi = new ListViewItem(new[] { string.Empty, portName, string.Empty, string.Empty });
            InsertNewRow(lvi);
        }

        /// <summary>
        /// A named delegate is needed so the overloaded InsertIps method group can be passed to
        /// BeginInvoke.
        /// </summary>
        private delegate int InsertIpsCallBack(IList<string> ips, ProgressBar p, ManualResetEvent cancel);

        [DebuggerStepThrough]
        public int InsertIps(IList<string> ips, ProgressBar p, ManualResetEvent cancel)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(string.Format("Unable to insert IP addresses into status window format {0}", SwLayout));
            }

            if (InvokeRequired)
            {
                // The whole loop is re-run on the UI thread. EndInvoke then blocks this thread
                // until it finishes and rethrows any exception raised there.
                var cba = new InsertIpsCallBack(InsertIps);
                IAsyncResult iar = BeginInvoke(cba, ips, p, cancel);

                // on XP, some setting we use to prevent flashing seems to casue the invocation
                // to stall and lock us up forever.
                Thread.Sleep(0);

                return (int)EndInvoke(iar);
            }
            // i lives outside the loop because its final value is the number of rows inserted
            // before cancellation or completion.
            int i;
            for (i = 0; i < ips.Count; i++)
            {
                // A zero timeout only polls the event. Cancellation is therefore noticed between
                // items, never in the middle of an insert.
                if (cancel != null && cancel.WaitOne(0, false))
                {
                    break;
                }

                InsertIp(ips[i]);

                if (p != null)
                {
                    p.PerformStep(1);
                }
            }
            // Example: with 5 addresses and cancel set before the fourth, 3 rows are added and 3
            // is returned.
            return i;
        }

        private delegate int InsertIpHostsCallBack(IEnumerable<IPHostEntry> ips, ProgressBar p, ManualResetEvent cancel);

        [DebuggerStepThrough]
        public int InsertIps(IEnumerable<IPHostEntry> ips, ProgressBar p, ManualResetEvent cancel)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(string.Format("Unable to insert IP addresses into status window format {0}", SwLayout));
            }

            if (InvokeRequired)
            {
                var cba = new InsertIpHostsCallBack(InsertIps);
                IAsyncResult iar = BeginInvoke(cba, ips, p, cancel);

                // on XP, some setting we use to prevent flashing seems to casue the invocation
                // to stall and lock us up forever.
                Thread.Sleep(0);

                return (int)EndInvoke(iar);
            }
            // Host names are gathered first, then inserted through the string overload, which
            // repeats the layout check and handles progress and cancellation.
            var hostnames = new List<string>();

            foreach (IPHostEntry ip in ips)
            {
                if (cancel != null && cancel.WaitOne(0, false))
                {
                    // Cancelling during collection returns 0 without inserting anything. This
                    // differs from the string overload, which returns a partial count.
                    return 0;
                }
                hostnames.Add(ip.HostName);
            }
            return InsertIps(hostnames, p, cancel);
        }

        [DebuggerStepThrough]
        public void InsertDeviceIps(IList<StatusInfo> newUnits)
        {
            if (newUnits == null)
            {
                throw new ArgumentNullException("newUnits", "Null List<GDevice> passed to InsertDeviceIps");
            }

            if (InvokeRequired)
            {
                // The null check above runs on the calling thread before marshalling, so the
                // exception surfaces to the caller directly.
                MethodInvoker mi = delegate { InsertDeviceIps(newUnits); };
                IAsyncResult iar = BeginInvoke(mi);

                // on XP, some setting we use to prevent flashing seems to casue the invocation
                // to stall and lock us up forever.
                Thread.Sleep(0);

                EndInvoke(iar);

                return;
            }
            // Each device is added as its own row through InsertDeviceIp. A failure part way
            // through leaves the earlier rows in place.
            foreach (StatusInfo unit in newUnits)
            {
                InsertDeviceIp(unit);
            }
        }

        [DebuggerStepThrough]
        public void InsertDeviceIp(StatusInfo newUnit)
        {
            if (newUnit == null)
            {
                throw new ArgumentNullException("newUnit", "Null GDevice passed to InsertDeviceIP");
            }

            // This item is always replaced or abandoned by the branches below. The cell set
            // depends on the layout.
            var lvi = new ListViewItem();

            #region NpConfig 2 Col code

            if (SwLayout == StatusWindowLayout.ThreeColumn)
            {
                lvi = new ListViewItem(new[] { "", newUnit.Address, newUnit.Name, "N/A" });
            }
            else if (SwLayout == StatusWindowLayout.TwoColumn)
            {
                // TwoColumn rows carry three cells: hidden, address and credentials count.
                lvi = new ListViewItem(new[] { "", newUnit.Address, newUnit.CredentialsCountString });
            }
            else
            {
                // TwoColumnFixed and None both end up here.
                throw new InvalidOperationException(string.Format("Unable to insert devices into status window format {0}", SwLayout));
            }

            #endregion //NpConfig 2 Col code

            InsertNewRow(lvi);
        }

        [DebuggerStepThrough]
        public void UpdateDeviceIp(StatusInfo unit, int index)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(string.Format("Unable to update device in status window format {0}", SwLayout));
            }

            var lvi = new ListViewItem(new[] { "", unit.Address, unit.Name, "N/A" });
            // The whole row at index is replaced. An index outside the current items throws from
            // the Items indexer on the UI thread.
            ReplaceRow(lvi, index);
        }


        [DebuggerStepThrough]
        public void SetStatus(int index, string message)
        {
            // The status column is the last one in the layout. For example, TwoColumn (3) writes
            // column 2, and ThreeColumn (4) writes column 3. A negative index is ignored by
            // UpdateColumnText.
            UpdateColumnText(message, (int)SwLayout - 1, index);
        }

        [DebuggerStepThrough]
        public int InsertTask(string newTask)
        {
            if (SwLayout != StatusWindowLayout.TwoColumn)
            {
                // Returning -1 instead of throwing lets callers pass the result on to SetStatus.
                // UpdateColumnText skips negative rows, so that call does nothing.
                return -1;
            }

            var lvi = new ListViewItem(new[]
                                           {
                                               string.Empty,
                                               newTask,
                                               string.Empty
                                           });
            // The new task row is scrolled into view, and its index is returned for later status
            // updates.
            return InsertNewRow(lvi, true);
        }

        [DebuggerStepThrough]
        public void UpdateTask(string newTask, int index)
        {
            // Only ThreeColumn is accepted. The task text goes into column 2, and status column 3
            // is cleared.
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                return;
            }
            if (InvokeRequired)
            {
                MethodInvoker mi = delegate { UpdateTask(newTask, index); };
                IAsyncResult iar = BeginInvoke(mi);

                EndInvoke(iar);

                return;
            }
            UpdateColumnText(newTask, (int)SwLayout - 2, index);
            UpdateColumnText(string.Empty, (int)SwLayout - 1, index);
        }

        [DebuggerStepThrough]
        public void InsertException(string id, string portName, string excText)
        {
            // No layout check is made. The port name in cell 1 is the key that InsertNewException
            // sorts on.
            var lvi = new ListViewItem(new[] { id, portName, excText });
            InsertNewOrderedRow(lvi);
        }

        [DebuggerStepThrough]
        public void ChangeLayout(StatusWindowLayout newLayout, IList<string> headings)
        {
            if (InvokeRequired)
            {
                MethodInvoker mi = delegate { ChangeLayout(newLayout, headings); };
                IAsyncResult iar = BeginInvoke(mi);

                EndInvoke(iar);
                return;
            }

            // Items and columns are cleared before the heading count is validated. When the count
            // check throws, the list is left empty.
            Items.Clear();
            Columns.Clear();

            if (newLayout == StatusWindowLayout.None)
            {
                // With None, the list is simply emptied and sizing is skipped.
                return;
            }

            int headingCount = 0;

            switch (newLayout)
            {
                case StatusWindowLayout.TwoColumn:
                    headingCount = 2;
                    break;
                case StatusWindowLayout.ThreeColumn:
                    headingCount = 3;
                    break;
                case StatusWindowLayout.TwoColumnFixed:
                    headingCount = 2;
                    break;
            }

            // TwoColumn and TwoColumnFixed need 2 headings and ThreeColumn needs 3. The extra
            // hidden column is added separately below.
            if (headingCount != headings.Count)
            {
                //ERROR!! INCORRECT NUMBER OF PARAMS PASSED!!
                string msg = string.Format("Mode: {0} requires {1} headings.  Received {2}.", newLayout, headingCount, headings.Count);
                throw new ArgumentOutOfRangeException("headings", msg);
            }

            // Add our hidden image column for storing icon index
            var headerImageColumnCi = new ColumnHeader { Width = 0 };
            Columns.Add(headerImageColumnCi);

            // Add our real columns
            foreach (string headingInfo in headings)
            {
                // Each heading starts 1 pixel wide, so the first CalculateNewSizes sees equal
                // ratios for the visible columns.
                Columns.Add(headingInfo, 1, HorizontalAlignment.Center);
            }

            // SwLayout is set only after the columns exist, because CalculateNewSizes reads both.
            SwLayout = newLayout;

            CalculateNewSizes();
        }

        [DebuggerStepThrough]
        protected override void OnPaint(PaintEventArgs e)
        {
            if (GetStyle(ControlStyles.UserPaint))
            {
                // The device context of the buffered Graphics is passed to the default window
                // procedure in a message so the native control draws into it. GetHdc must be
                // paired with ReleaseHdc before the Graphics is used again by base.OnPaint.
                var m = new Message { HWnd = Handle, Msg = 792, WParam = e.Graphics.GetHdc(), LParam = (IntPtr)4 };
                DefWndProc(ref m);
                e.Graphics.ReleaseHdc(m.WParam);
            }
            base.OnPaint(e);
        }

        [DebuggerStepThrough]
        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Without a layout, neither resizing nor the base layout logic runs.
            if (SwLayout == StatusWindowLayout.None)
            {
                return;
            }
            // Columns are resized only when the bounds changed and there is a non-empty client
            // area to fill.
            if (!ClientSize.IsEmpty && levent.AffectedProperty == "Bounds")
            {
                CalculateNewSizes();
            }
            base.OnLayout(levent);
        }

        [DebuggerStepThrough]
        protected override void InitLayout()
        {
            base.InitLayout();
            // Designer-defined columns decide the starting layout. A total of 3 maps to TwoColumn
            // and 4 maps to ThreeColumn.
            if (Columns.Count == 3 || Columns.Count == 4)
            {
                // Should leave us with 2 or 3 since the control has a blank colum inserted automatically
                SwLayout = (StatusWindowLayout)Columns.Count;
            }
            else
            {
                SwLayout = StatusWindowLayout.None;
            }
        }

        /// <summary>
        /// ensureVisible has a default, but BeginInvoke below passes both arguments explicitly, as
        /// dynamic invocation requires.
        /// </summary>
        private delegate int InsertNewRowCallback(ListViewItem lvi, bool ensureVisible = false);

        [DebuggerStepThrough]
        private int InsertNewRow(ListViewItem lvi, bool ensureVisible = false)
        {
            if (InvokeRequired)
            {
                var cba = new InsertNewRowCallback(InsertNewRow);
                IAsyncResult iar = BeginInvoke(cba, lvi, ensureVisible);

                // on XP, some setting we use to prevent flashing seems to casue the invocation
                // to stall and lock us up forever.
                Thread.Sleep(0);

                // EndInvoke returns the index computed on the UI thread, boxed as object, so it is
                // cast back to int.
                return (int)(EndInvoke(iar));
            }

            Monitor.Enter(_itemLock);
            try
            {
                BeginUpdate();
                Items.Add(lvi);
                if (ensureVisible)
                {
                    EnsureVisible(Items.Count - 1);
                }
                EndUpdate();
                // The new row was appended, so its index is the last one. For example, with 2
                // existing rows it returns 2.
                return Items.Count - 1;
            }
            finally
            {
                Monitor.Exit(_itemLock);
            }
        }

        [DebuggerStepThrough]
        private void ReplaceRow(ListViewItem lvi, int row)
        {
            if (InvokeRequired)
            {
                MethodInvoker mi = delegate { ReplaceRow(lvi, row); };
                IAsyncResult iar = BeginInvoke(mi);

                // on XP, some setting we use to prevent flashing seems to casue the invocation
                // to stall and lock us up forever.
                Thread.Sleep(0);

                EndInvoke(iar);

                return;
            }

            Monitor.Enter(_itemLock);
            try
            {
                BeginUpdate();
                // Assigning through the indexer swaps the item in place. The row count and other
                // indexes stay the same.
                Items[row] = lvi;
                EndUpdate();
            }
            finally
            {
                Monitor.Exit(_itemLock);
            }
        }

        [DebuggerStepThrough]
        private void UpdateColumnText(string text, int col, int row)
        {
            if (InvokeRequired)
            {
                MethodInvoker mi = delegate { UpdateColumnText(text, col, row); };
                IAsyncResult iar = BeginInvoke(mi);

                // on XP, some setting we use to prevent flashing seems to casue the invocation
                // to stall and lock us up forever.
                Thread.Sleep(0);

                EndInvoke(iar);

                return;
            }

            // Negative rows, such as the -1 from InsertTask, are silently ignored. Any other
            // out-of-range row or column throws.
            if (row >= 0)
            {
                Monitor.Enter(_itemLock);
                try
                {
                    BeginUpdate();
                    Items[row].SubItems[col].Text = text;
                    EndUpdate();
                }
                finally
                {
                    Monitor.Exit(_itemLock);
                }
            }
        }

        [DebuggerStepThrough]
        private void InsertNewOrderedRow(ListViewItem lvi)
        {
            if (InvokeRequired)
            {
                // Action<ListViewItem> serves as the marshalling delegate because the method
                // returns nothing.
                var cba = new Action<ListViewItem>(InsertNewOrderedRow);
                IAsyncResult iar = BeginInvoke(cba, lvi);

                // on XP, some setting we use to prevent flashing seems to casue the invocation
                // to stall and lock us up forever.
                Thread.Sleep(0);

                EndInvoke(iar);

                return;
            }

            Monitor.Enter(_itemLock);
            try
            {
                BeginUpdate();
                // The ordered insert runs inside the lock and update block, so no other helper can
                // change the order it scans.
                InsertNewException(lvi);
                EndUpdate();
            }
            finally
            {
                Monitor.Exit(_itemLock);
            }
        }

        [DebuggerStepThrough]
        private void InsertNewException(ListViewItem lvi)
        {
            // An empty list needs no comparison.
            if (Items.Count == 0)
            {
                Items.Add(lvi);
                return;
            }
            for (int i = 0; i < Items.Count; i++)
            {
                ListViewItem temp = Items[i];
                // The new row goes before the first row whose cell 1 compares greater, using the
                // culture-sensitive string.Compare. Equal keys therefore keep arrival order. For
                // example, "COM2" among "COM1" and "COM3" lands at index 1.
                if (string.Compare(lvi.SubItems[1].Text, temp.SubItems[1].Text) < 0)
                {
                    Items.Insert(i, lvi);
                    return;
                }
            }

            // Reached when no existing key is greater, so the row goes at the end.
            Items.Add(lvi);
        }

        [DebuggerStepThrough]
        private void CalculateNewSizes()
        {
            //reserve col 1 for scrollbar
            //also, owner drawn xp style scrollbars are WIDE

            int MaxAvail = 0;

            // The current widths give each visible column's share of the total. That share is kept
            // as the client width changes.
            float TotalColumnWidth = 0;
            for (int i = 0; i < Columns.Count; i++)
            {
                TotalColumnWidth += Columns[i].Width;
            }

            // Column 0 is ignored in the ratios. Columns 1 and 2 exist in every layout that
            // reaches this method.
            float c2Ratio = Columns[1].Width / TotalColumnWidth;
            float c3Ratio = Columns[2].Width / TotalColumnWidth;

            float TotalWidth = TotalColumnWidth;

            if (TotalWidth >= ClientSize.Width)
            {
                // When the columns already fill the client area, 1 pixel is taken from the last
                // column.
                MaxAvail = 1;
            }
            if (SwLayout == StatusWindowLayout.TwoColumn)
            {
                int minWidth2 = 50;
                Columns[0].Width = 0;
                // Example: right after ChangeLayout the widths are 0, 1 and 1. The ratio is 0.5,
                // so a 400-pixel client area gives 200 and 200.
                Columns[1].Width = Math.Max(minWidth2, (int)(c2Ratio * ClientSize.Width));
                Columns[2].Width = ClientSize.Width - Columns[1].Width - MaxAvail;
            }
            else if (SwLayout == StatusWindowLayout.ThreeColumn)
            {
                int minWidth2 = 131;

                Columns[0].Width = 0;
                Columns[1].Width = Math.Max(minWidth2, (int)(c2Ratio * ClientSize.Width));
                // Example for ThreeColumn: starting widths of 0, 1, 1 and 1 give ratios of 1/3. A
                // 600-pixel client area gives max(131, 200) = 200 and max(140, 200) = 200, and the
                // last column gets 600 - 200 - 200 - 0 = 200.
                Columns[2].Width = Math.Max(140, (int)(c3Ratio * ClientSize.Width));
                // The last column absorbs the remainder. Because of the minimums on columns 1 and
                // 2, a narrow client area can push this value below zero.
                Columns[3].Width = ClientSize.Width - Columns[1].Width - Columns[2].Width - MaxAvail;
            }
            else if (StatusWindowLayout.TwoColumnFixed == SwLayout)
            {
                Columns[0].Width = 0;
                // The first visible column ignores its ratio and always gets the fixed width.
                Columns[1].Width = _portNameColWidth;
                Columns[2].Width = ClientSize.Width - Columns[1].Width - MaxAvail;
            }
        }

        [DebuggerStepThrough]
        public void SafeSetFullRowSelect(bool state)
        {
            try
            {
                // A disposed control is skipped before InvokeRequired or BeginInvoke are touched.
                if (IsDisposed)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    MethodInvoker md = delegate { SafeSetFullRowSelect(state); };
                    IAsyncResult iar = BeginInvoke(md);

                    // on XP, some setting we use to prevent flashing seems to casue the invocation
                    // to stall and lock us up forever.
                    Thread.Sleep(0);

                    EndInvoke(iar);

                    return;
                }

                // The critical region tells the runtime host that an abort here could affect more
                // than this thread.
                Thread.BeginCriticalRegion();
                FullRowSelect = state;
                Thread.EndCriticalRegion();
            }
            catch
            {
            }
        }

        [DebuggerStepThrough]
        public void SafeClearItems()
        {
            try
            {
                // Every exception in this method, including one from the marshalled call, is
                // swallowed by the empty catch. The method never fails to its caller.
                if (IsDisposed)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    var md = new MethodInvoker(SafeClearItems);
                    IAsyncResult iar = BeginInvoke(md);

                    // on XP, some setting we use to prevent flashing seems to casue the invocation
                    // to stall and lock us up forever.
                    Thread.Sleep(0);

                    EndInvoke(iar);

                    return;
                }

                Thread.BeginCriticalRegion();
                // Items are cleared without _itemLock and without BeginUpdate, unlike the private
                // row helpers.
                Items.Clear();
                Thread.EndCriticalRegion();
            }
            catch
            {
            }
        }
    }
}
