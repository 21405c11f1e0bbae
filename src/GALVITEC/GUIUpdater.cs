/*
 * Animates status text: each GuiUpdater wraps one GuiObject, which draws a message to the console,
 * a DbListView row, a Control, a ToolStripItem or nowhere. Registered objects and queued enabled,
 * visible and position changes are kept in static lists guarded by ClassLock. ProcessSpinners
 * takes event-handler arguments, and each call does four things: it advances a four-step spinner,
 * redraws objects whose NeedsUpdate is set, drops unregistered objects after their last draw, and
 * applies the queued changes. The Updating mutex lets a caller such as GuiIndex.InsertTask hold
 * off those calls while it changes a list view.
 */
#region Using Directives

using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using GALVITEC.Controls;
using DorteVel;
using DorteVel.Exceptions;

#endregion

namespace GALVITEC
{
    // ReSharper disable UseObjectOrCollectionInitializer
    internal class GuiUpdater
    {
        /// <summary>
        /// Shared instance backed by a GuiDummy. Its setters discard values and it is never added
        /// to Items, so reporting through it has no visible effect.
        /// </summary>
        public static readonly GuiUpdater DummyPrinter = new GuiUpdater();

        private static readonly object ClassLock = new object();

        /// <summary>
        /// Objects redrawn by ProcessSpinners; Register and RegisterOnce add each object at most
        /// once.
        /// </summary>
        private static readonly List<GuiObject> Items = new List<GuiObject>();

        /// <summary>
        /// One-shot changes, applied in the order they were queued on the next call that gets the
        /// Updating mutex, then cleared.
        /// </summary>
        private static readonly List<GuiStateChange> ControlChanges = new List<GuiStateChange>();

        /// <summary>
        /// Held by ProcessSpinners for a whole pass and by PauseUpdates until ResumeUpdates.
        /// </summary>
        private static readonly Mutex Updating = new Mutex();

        /// <summary>
        /// Spinner step 0 to 3, shared by all objects, so every spinner shows the same frame.
        /// </summary>
        private static int _spinState;

        private GuiObject _guiObject;

        public GuiUpdater()
        {
            _guiObject = GuiObject.GetInstance();
        }

        /// <summary>
        /// Console-backed updater; it joins Items only when register is true.
        /// </summary>
        public GuiUpdater(string m, AnimationMode md, bool register)
        {
            _guiObject = GuiObject.GetInstance(m, md);
            if (register)
                Register();
        }

        public GuiUpdater(DbListView sw, int i, string m, AnimationMode md, bool register)
        {
            _guiObject = GuiObject.GetInstance(sw, i, m, md);
            if (register)
                Register();
        }

        /// <summary>
        /// Unlike the overload that takes a register flag, this one always registers.
        /// </summary>
        public GuiUpdater(DbListView sw, int i, string m, AnimationMode md)
        {
            _guiObject = GuiObject.GetInstance(sw, i, m, md);
            Register();
        }

        /// <summary>
        /// child must wrap a GuiIndex, because GuiObject.GetInstance casts it. The new row then
        /// forwards its text, mode and percent to the child's row.
        /// </summary>
        public GuiUpdater(DbListView sw, int i, string m, AnimationMode md, GuiUpdater child)
        {
            _guiObject = GuiObject.GetInstance(sw, i, m, md, child._guiObject);
            Register();
        }

        public GuiUpdater(Control c, string m, AnimationMode md, bool spinnerOnly = false)
        {
            _guiObject = GuiObject.GetInstance(c, m, md, spinnerOnly);
            Register();
        }

        /// <summary>
        /// This overload never registers, so nothing is drawn until Register is called.
        /// </summary>
        public GuiUpdater(ToolStripItem t, string m, AnimationMode md)
        {
            _guiObject = GuiObject.GetInstance(t, m, md);
        }

        /// <summary>
        /// Setting Text, Mode or Percent marks the wrapped object for a redraw; the display changes
        /// only on the next ProcessSpinners pass.
        /// </summary>
        public string Text
        {
            get { return _guiObject.Text; }
            set { _guiObject.Text = value; }
        }

        public AnimationMode Mode
        {
            get { return _guiObject.Mode; }
            set { _guiObject.Mode = value; }
        }

        public double Percent
        {
            get { return _guiObject.Percent; }
            set { _guiObject.Percent = value; }
        }

        public static void PauseUpdates()
        {
            Updating.WaitOne();
            // note: WaitOne and ReleaseMutex must be called from the same thread.
        }

        public static void ResumeUpdates()
        {
            Updating.ReleaseMutex();
        }

        /// <summary>
        /// Each call advances the spinner one step. Step 0 draws '/' with one dot, 1 draws '-' with
        /// two, 2 draws '\' with three, 3 draws '|' with four, then it wraps back to 0.
        /// </summary>
        public static void ProcessSpinners(object s, EventArgs args)
        {
            string cycle = "... /", dots = "";
            if (!Updating.WaitOne(10))
                //if busy, just fail, will get done next time, not urgent.
            {
                return;
            }

            // get current state of spinner cycle
            switch (_spinState)
            {
                case 0:
                    cycle = " ... /";
                    dots = ".";
                    break;
                case 1:
                    cycle = " ... -";
                    dots = "..";
                    break;
                case 2:
                    cycle = " ... \\";
                    dots = "...";
                    break;
                case 3:
                    cycle = " ... |";
                    dots = "....";
                    break;
            }
            _spinState++;
            _spinState %= 4; //cycle has four states

            lock (ClassLock)
            {
                // An object is drawn only when NeedsUpdate is set, and removal is checked after
                // drawing, so an unregistered object still gets its final draw in the same pass.
                for (var i = 0; i < Items.Count;) //so we can remove items and keep moving
                {
                    var x = Items[i];
                    if (x.NeedsUpdate)
                        x.Update(cycle, dots);
                    if (!x.Registered)
                        Items.Remove(x);
                    //if item removed, continue with next item; otherwise step to next item;
                    else i++;
                }

                // The changes run while ClassLock is held, so callers queuing new changes wait
                // until the whole batch has been applied and cleared.
                for (var i = 0; i < ControlChanges.Count; i++)
                    ControlChanges[i].Update();
                ControlChanges.Clear();
            }
            Updating.ReleaseMutex();
        }

        /// <summary>
        /// Unregister forces the old object to Static, so the next pass draws its text once and
        /// drops it; the object returned by GuiObject.InsertTask is registered in its place. When
        /// InsertTask returns the same object, as the base class and a three-column GuiIndex do,
        /// Register marks it registered again and it stays in Items.
        /// </summary>
        public void InsertTask(string message)
        {
            Unregister(this);
            _guiObject = _guiObject.InsertTask(message, AnimationMode.Static);
            Register(this);
        }

        /// <summary>
        /// Delete runs Unregister, which forces Static mode, so the mode is saved first. The object
        /// leaves Items at once and is added back after the index change. Restoring the mode also
        /// raises NeedsUpdate, so the next pass draws it at the new index.
        /// </summary>
        public void ChangeIndex(int newIndex)
        {
            var md = _guiObject.Mode;
            Delete(this);
            _guiObject.ChangeIndex(newIndex);
            _guiObject.Mode = md;
            Register(this);
        }

        /// <summary>
        /// These three queue a change under ClassLock instead of touching the control. The change
        /// is applied on the next pass that gets the mutex, in call order.
        /// </summary>
        public static void UpdateEnabledState(Control c, bool enabled)
        {
            var change = new GuiEnabledChange(c, enabled);
            lock (ClassLock)
                ControlChanges.Add(change);
        }

        public static void UpdateVisibleState(Control c, bool enabled)
        {
            var change = new GuiVisibleChange(c, enabled);
            lock (ClassLock)
                ControlChanges.Add(change);
        }

        /// <summary>
        /// Arguments go top first, then left, the same order GuiPositionChange takes.
        /// </summary>
        public static void UpdatePosition(Control c, int top, int left)
        {
            var change = new GuiPositionChange(c, top, left);
            lock (ClassLock)
                ControlChanges.Add(change);
        }

        /// <summary>
        /// Registered is set even when the object is already listed. This keeps an object that was
        /// unregistered, but not yet removed by a pass, in the list.
        /// </summary>
        public static void Register(GuiUpdater p)
        {
            if ((null == p) || (null == p._guiObject))
                return;

            lock (ClassLock)
            {
                if (null != p._guiObject)
                    p._guiObject.Registered = true;

                if (Items.Contains(p._guiObject)) return;
                Items.Add(p._guiObject);
            }
        }

        internal static void RegisterOnce(GuiObject p)
        {
            if (null == p)
                return;
            lock (ClassLock)
            {
                p.Registered = false; //list will continue printing this object until Update is called, can't be deleted now.

                if (Items.Contains(p)) return;
                Items.Add(p);
            }
        }

        /// <summary>
        /// Removes the object at once, without the final static draw that Unregister alone gives.
        /// An object not in Items is left untouched, including its Registered flag.
        /// </summary>
        public static void Delete(GuiUpdater p)
        {
            if ((null == p) || (null == p._guiObject))
                return;
            lock (ClassLock)
            {
                if (!Items.Contains(p._guiObject)) return;
                Unregister(p);
                Items.Remove(p._guiObject);
            }
        }

        /// <summary>
        /// Leaves the object in Items. Setting Static raises NeedsUpdate, so the next pass draws
        /// the plain text and then removes the object.
        /// </summary>
        public static void Unregister(GuiUpdater p)
        {
            if ((null == p) || (null == p._guiObject))
                return;
            lock (ClassLock)
            {
                p._guiObject.Registered = false;
                p.Mode = AnimationMode.Static; //This makes the last printing before delete be static.
            }
        }

        /// <summary>
        /// The thread is returned unstarted, so the caller must Start it. Any exception, including
        /// the CancelledException thrown on cancel, ends the thread without reaching the caller.
        /// </summary>
        public Thread BackgroundPrintWait(int timeout, string message, ManualResetEvent cancel = null)
        {
            var task = new Thread(() =>
            {
                try
                {
                    PrintWaitCountDown(timeout, message, cancel);
                }
                catch
                {
                } //do nothing. have this thread disappear without affecting the application
            });
            return task;
        }

        /// <summary>
        /// Counts down once per second, showing the prefix and remaining time in Static mode. At
        /// the end it leaves only the prefix and restores the previous mode. A timeOut of zero or
        /// less skips the loop. Signalling cancel makes the next step throw CancelledException.
        /// </summary>
        public void PrintWaitCountDown(int timeOut, string message = null, ManualResetEvent cancel = null)
        {
            if (null == message) message = String.Empty;
            // A non-empty message gets ': ' appended, so 'Waiting' with 90 seconds left shows
            // 'Waiting: 1:30'.
            if (message != String.Empty) message = string.Format("{0}: ", message);
            var oldMode = Mode;
            Mode = AnimationMode.Static;
            while (0 < timeOut)
            {
                if ((null != cancel) && (cancel.WaitOne(0, false)))
                    throw new CancelledException("By user.");
                string countText;
                // A minute or more shows minutes and two-digit seconds, so 125 becomes '2:05';
                // below that the plain count is shown, for example '45'.
                if (59 < timeOut)
                    countText = String.Format("{0}:{1:D2}", timeOut/60, (timeOut%60));
                else
                    countText = Convert.ToString(timeOut, CultureSettings.Culture);
                Text = string.Format("{0}{1}", message, countText);
                timeOut--;
                Thread.Sleep(1*1000);
            }
            Text = message;
            Mode = oldMode;
        }

        public void Register()
        {
            Register(this);
        }

        public void Delete()
        {
            Delete(this);
        }

        public void Unregister()
        {
            Unregister(this);
        }
    }

    /// <summary>
    /// Base for queued one-shot changes. Only one of the two targets is set, and subclasses branch
    /// on whether _control is null.
    /// </summary>
    internal abstract class GuiStateChange
    {
        protected Control _control;
        protected ToolStripItem _tsi;

        protected GuiStateChange(Control c)
        {
            _control = c;
            _tsi = null;
        }

        protected GuiStateChange(ToolStripItem t)
        {
            _control = null;
            _tsi = t;
        }

        internal abstract void Update();
    }

    internal class GuiEnabledChange : GuiStateChange
    {
        private readonly bool _enabled;

        internal GuiEnabledChange(Control c, bool e) : base(c)
        {
            _enabled = e;
        }

        internal GuiEnabledChange(ToolStripItem m, bool e) : base(m)
        {
            _enabled = e;
        }

        /// <summary>
        /// Applies to the Control when one was given, otherwise to the ToolStripItem.
        /// </summary>
        internal override void Update()
        {
            if (null != _control)
                _control.SafeSetEnabled(_enabled);
            else
                _tsi.SafeSetEnabled(_enabled);
        }
    }

    internal class GuiVisibleChange : GuiStateChange
    {
        private readonly bool _visible;

        internal GuiVisibleChange(Control c, bool e) : base(c)
        {
            _visible = e;
        }

        internal GuiVisibleChange(ToolStripItem m, bool e) : base(m)
        {
            _visible = e;
        }

        internal override void Update()
        {
            if (null != _control)
                _control.SafeSetVisible(_visible);
            else
                _tsi.SafeSetVisible(_visible);
        }
    }

    internal class GuiPositionChange : GuiStateChange
    {
        private readonly int _left;
        private readonly int _top;

        internal GuiPositionChange(Control c, int top, int left) : base(c)
        {
            _top = top;
            _left = left;
        }

        internal GuiPositionChange(ToolStripItem m, int top, int left) : base(m)
        {
            _top = top;
            _left = left;
        }

        /// <summary>
        /// Only a Control can be moved. A change built with the ToolStripItem constructor throws
        /// NotSupportedException here, inside ProcessSpinners.
        /// </summary>
        internal override void Update()
        {
            if (null != _control)
                _control.SafeSetPosition(_top, _left);
            else
                throw new NotSupportedException("Can only change position of Controls.");
        }
    }

    // ReSharper restore UseObjectOrCollectionInitializer

    internal abstract class GuiObject
    {
        // ReSharper disable InconsistentNaming
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private static readonly object LockObject = new object();

        /// <summary>
        /// These fields are guarded by LockObject, which is static, so one lock is shared by every
        /// GuiObject. NeedsUpdate and Registered have no lock of their own.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private AnimationMode _mode;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _percent;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _text;
        // ReSharper restore InconsistentNaming

        protected GuiObject(AnimationMode pm, string message)
        {
            _mode = pm;
            _text = message;
            _percent = 0;
            Registered = false;
        }

        /// <summary>
        /// Each setter of Mode, Text and Percent raises NeedsUpdate, which is what makes
        /// ProcessSpinners draw the object again.
        /// </summary>
        internal virtual AnimationMode Mode
        {
            get { lock (LockObject) return _mode; }
            set
            {
                lock (LockObject)
                {
                    NeedsUpdate = true;
                    _mode = value;
                }
            }
        }

        internal virtual string Text
        {
            get { lock (LockObject) return _text; }
            set
            {
                lock (LockObject)
                {
                    NeedsUpdate = true;
                    _text = value;
                }
            }
        }

        internal virtual double Percent
        {
            get { lock (LockObject) return _percent; }
            set
            {
                lock (LockObject)
                {
                    NeedsUpdate = true;
                    // Clamped to 0..100: 150 is stored as 100 and -5 as 0.
                    if (value > 100)
                        _percent = 100;
                    else if (value < 0)
                        _percent = 0;
                    else _percent = value;
                }
            }
        }

        internal virtual bool NeedsUpdate { get; set; }

        internal bool Registered { get; set; }

        /// <summary>
        /// -2 marks an object with no list view row; GuiIndex returns its row index.
        /// </summary>
        internal virtual int Index { get { return -2; } }

        internal abstract void Update(string cycle, string dots);

        public override string ToString()
        {
            return "> GuiObject: base";
        }

        /// <summary>
        /// Calls to PrintInfo are compiled only where GUI_DEBUG is defined.
        /// </summary>
        [Conditional("GUI_DEBUG")]
        public virtual void PrintInfo(string message)
        {
            Console.WriteLine("Called base PrintInfo: {0}.", message);
        }

        internal static GuiObject GetInstance()
        {
            return new GuiDummy();
        }

        internal static GuiObject GetInstance(string m, AnimationMode md)
        {
            return new GuiConsole(md, m);
        }

        internal static GuiObject GetInstance(DbListView sw, int i, string m, AnimationMode md)
        {
            return new GuiIndex(sw, i, m, md);
        }

        internal static GuiObject GetInstance(DbListView sw, int i, string m, AnimationMode md, GuiObject child)
        {
            return new GuiIndex(sw, i, m, md, (GuiIndex)child);
        }

        /// <summary>
        /// spinnerOnly replaces md with SpinnerOnly.
        /// </summary>
        internal static GuiObject GetInstance(Control c, string m, AnimationMode md, bool spinnerOnly = false)
        {
            return new GuiControl(c, m, spinnerOnly ? AnimationMode.SpinnerOnly : md);
        }

        internal static GuiObject GetInstance(ToolStripItem t, string m, AnimationMode md)
        {
            return new GuiToolStrip(t, m, md);
        }

        /// <summary>
        /// The default returns this object unchanged; only GuiIndex adds or rewrites a row.
        /// </summary>
        internal virtual GuiObject InsertTask(string message, AnimationMode mode, bool pauseUpdates = true)
        {
            return this;
        }

        internal virtual void ChangeIndex(int newIndex)
        {
        }

        /// <summary>
        /// Spinner, SpinnerOnly and Dots keep NeedsUpdate set, so the object is redrawn on every
        /// pass with the next frame. Static, Percent and unknown modes clear it, so the text is
        /// drawn once until a property changes.
        /// </summary>
        protected string GenerateString(string cycle, string dots)
        {
            switch (Mode)
            {
                case AnimationMode.Static:
                    NeedsUpdate = false;
                    return Text;
                case AnimationMode.Spinner:
                    NeedsUpdate = true;
                    return Text + cycle;
                case AnimationMode.SpinnerOnly:
                    NeedsUpdate = true;
                    // Only the last character of cycle, for example '/' at step 0.
                    return cycle.Substring(cycle.Length - 1, 1);
                case AnimationMode.Dots:
                    NeedsUpdate = true;
                    return Text + dots;
                case AnimationMode.Percent:
                    var colon = ": ";
                    // With Text 'Copy' and Percent 42.5 this gives 'Copy: 42.50% Complete'; with
                    // empty Text it gives '42.50% Complete'. The decimal separator follows the
                    // current culture.
                    if (Text == "")
                        colon = "";
                    NeedsUpdate = false;
                    return string.Format("{0}{1}{2:F2}% Complete", Text, colon, Percent);
                default:
                    NeedsUpdate = false;
                    return "";
            }
        }
    }

    /// <summary>
    /// Setters ignore values and NeedsUpdate always reads false, so even a registered instance is
    /// never drawn. Getters return the base values: Static mode and empty text.
    /// </summary>
    internal class GuiDummy : GuiObject
    {
        internal GuiDummy() : base(AnimationMode.Static, "")
        {
        }

        internal override AnimationMode Mode
        {
            set { }
        }

        internal override double Percent
        {
            set { }
        }

        internal override string Text
        {
            set { }
        }

        internal override bool NeedsUpdate
        {
            get { return false; }
            set { }
        }

        internal override void Update(string cycle, string dots)
        {
        }
    }

    /// <summary>
    /// Logs each creation, property change and draw to the console, tagged with an Id counted from
    /// 0 in creation order.
    /// </summary>
    internal class GuiConsole : GuiObject
    {
        private static int _count = 0;

        internal GuiConsole(AnimationMode mode, string message) : base(mode, message)
        {
            Id = _count;
            _count++;
            Console.WriteLine(@"> Created GuiConsole {0} with mode: {1} message: ""{2}""", Id, mode, message);
        }

        private int Id { get; set; }

        internal override AnimationMode Mode
        {
            set
            {
                Console.WriteLine(@"> GuiConsole {0} Mode set to: {1}", Id, value);
                base.Mode = value;
            }
        }

        internal override double Percent
        {
            set
            {
                Console.WriteLine(@"> GuiConsole {0} Percent set to: {1}", Id, value);
                base.Percent = value;
            }
        }

        internal override string Text
        {
            set
            {
                Console.WriteLine(@"> GuiConsole {0} Text set to: {1}", Id, value);
                base.Text = value;
            }
        }

        public override string ToString()
        {
            return String.Format("> GuiConsole: {0}, registered {1}", Id, Registered);
        }

        internal override void Update(string cycle, string dots)
        {
            Console.WriteLine(@"> GuiConsole: {0}: {1}", Id, GenerateString(cycle, dots));
        }
    }

    /// <summary>
    /// Draws into one row of a DbListView and can forward every change to a child GuiIndex, so the
    /// same status also shows in the child's row.
    /// </summary>
    internal class GuiIndex : GuiObject
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private int _index;

        internal DbListView _statusWindow;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private GuiObject _child;

        internal GuiIndex(DbListView sw, int i, string m, AnimationMode md, GuiIndex child = null) : base(md, m)
        {
            _index = i;
            _statusWindow = sw;
            _child = child;
        }

        internal override string Text
        {
            get { return base.Text; }
            set
            {
                base.Text = value;
                if (_child != null)
                    _child.Text = value;
            }
        }

        internal override AnimationMode Mode
        {
            get { return base.Mode; }
            set
            {
                base.Mode = value;
                if (_child != null)
                    _child.Mode = value;
            }
        }

        internal override double Percent
        {
            get { return base.Percent; }
            set
            {
                base.Percent = value;
                if (_child != null)
                    _child.Percent = value;
            }
        }

        /// <summary>
        /// NeedsUpdate is forwarded too, so when GenerateString clears it here, the child's flag is
        /// cleared as well.
        /// </summary>
        internal override bool NeedsUpdate
        {
            get { return base.NeedsUpdate; }
            set
            {
                base.NeedsUpdate = value;
                if (_child != null)
                    _child.NeedsUpdate = value;
            }
        }

        internal override int Index { get { return _index; } }

        internal GuiObject Child { get { return _child; } set { _child = value; } }

        public override void PrintInfo(string message)
        {
            Console.WriteLine("GuiIndex for form {0} index {1} thread {3}: {2}.",
                _statusWindow.PortName ?? _statusWindow.Parent.Name, _index, message,
                Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Nothing is drawn until the list view has a Parent. The child is drawn with the same
        /// spinner frame right after this row.
        /// </summary>
        internal override void Update(string cycle, string dots)
        {
            if (null != _statusWindow)
                if (null != _statusWindow.Parent)
                {
                    _statusWindow.SetStatus(_index, GenerateString(cycle, dots));
                    if (null != _child)
                        _child.Update(cycle, dots);
                }
        }

        /// <summary>
        /// Takes the Updating mutex unless the caller already holds it, so no pass draws while rows
        /// change. Two-column layout adds a row and returns a new GuiIndex for it with empty text;
        /// three-column layout rewrites this row's task and returns this object. The old child gets
        /// RegisterOnce for one last draw, and its InsertTask result becomes the new child. That
        /// call passes false because the mutex is already held.
        /// </summary>
        internal override GuiObject InsertTask(string message, AnimationMode mode, bool pauseUpdates = true)
        {
            if (null == _statusWindow)
                throw new NullReferenceException("GuiIndex.InsertTask called with null _statusWindow.");
            GuiIndex tmp = null;
            if (pauseUpdates)
                GuiUpdater.PauseUpdates();
            if (DbListView.StatusWindowLayout.TwoColumn == _statusWindow.SwLayout)
            {
                tmp = new GuiIndex(_statusWindow, _statusWindow.InsertTask(message), "", mode);
            }
            else if (DbListView.StatusWindowLayout.ThreeColumn == _statusWindow.SwLayout)
            {
                _statusWindow.UpdateTask(message, _index);
                tmp = this;
            }
            if (_child != null)
            {
                GuiUpdater.RegisterOnce(_child);
                tmp._child = _child.InsertTask(message, mode, false);
            }
            if (pauseUpdates)
                GuiUpdater.ResumeUpdates();
            return tmp;
        }

        internal override void ChangeIndex(int newIndex)
        {
            _index = newIndex;
        }
    }

    /// <summary>
    /// Each draw passes the generated string to the control's SafeSetText extension.
    /// </summary>
    internal class GuiControl : GuiObject
    {
        private readonly Control _control;

        internal GuiControl(Control c, string m, AnimationMode md) : base(md, m)
        {
            _control = c;
        }

        public override string ToString()
        {
            return string.Format("> GuiControl: {0}, registered {1}", _control.Name, Registered);
        }

        public override void PrintInfo(string message)
        {
            Console.WriteLine("GuiControl for control {0}: {1}.", _control.Name, message);
        }

        internal override void Update(string cycle, string dots)
        {
            var message = GenerateString(cycle, dots);
            _control.SafeSetText(message);
        }
    }

    /// <summary>
    /// Each draw passes the generated string to the tool strip item's SafeSetText extension.
    /// </summary>
    internal class GuiToolStrip : GuiObject
    {
        private readonly ToolStripItem _toolStrip;

        internal GuiToolStrip(ToolStripItem s, string m, AnimationMode md) : base(md, m)
        {
            _toolStrip = s;
        }

        public override string ToString()
        {
            return string.Format("> GuiToolStrip: {0}, registered {1}", _toolStrip.Name, Registered);
        }

        public override void PrintInfo(string message)
        {
            Console.WriteLine("GuiToolstrip for toolstrip {0}: {1}.", _toolStrip.Name, message);
        }

        internal override void Update(string cycle, string dots)
        {
            _toolStrip.SafeSetText(GenerateString(cycle, dots));
        }
    }
}
