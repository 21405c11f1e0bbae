using System;
using System.Drawing;
using System.Windows.Forms;

namespace GALVITEC.Controls
{
    internal class DbProgressBar : ProgressBar
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressBar">ProgressBar</see> class using the default values.
        /// </summary>
        public DbProgressBar()
        {
            // Buffering is always on; UserPaint is added only before Vista.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // Vista prior, we need to do all our own painting because the taskdialog overlay stuff screws up the
            // painting on these systems.  Let windows do double buffering on native systems.
            if (!NativeInterop.IsWinVista)
            {
                SetStyle(ControlStyles.UserPaint, true);
            }
        }

        #endregion Constructors

        protected override void OnPaint(PaintEventArgs e)
        {
            if (GetStyle(ControlStyles.UserPaint))
            {
                // The default window procedure draws into the Graphics' HDC, which must be
                // released before base.OnPaint uses the same Graphics.
                var m = new Message { HWnd = Handle, Msg = 792, WParam = e.Graphics.GetHdc(), LParam = (IntPtr)4 };
                DefWndProc(ref m);
                e.Graphics.ReleaseHdc(m.WParam);
            }
            base.OnPaint(e);
        }
    }
}
