using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GALVITEC.Controls
{
    /// <summary>
    /// Setters and getters that may be called from any thread. A setter called off the UI thread is
    /// queued on it with BeginInvoke and does not wait, because the UI thread may itself be waiting
    /// for that worker; queued setters run in the order they were made. As in DbListView's Safe*
    /// methods, a control that is disposed, or disposed meanwhile, is left as it is.
    /// </summary>
    internal static class ControlExtensions
    {
        private static void SafeDo(Control c, MethodInvoker action)
        {
            try
            {
                if (c == null || c.IsDisposed)
                    return;
                if (c.InvokeRequired)
                    c.BeginInvoke(action);
                else
                    action();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
                // The handle went away between the check and the call.
            }
        }

        private static void SafeDo(ToolStripItem t, MethodInvoker action)
        {
            SafeDo(t.Owner, action);
            if (t.Owner == null)
                action();
        }

        public static void SafeSetEnabled(this Control c, bool enabled)
        {
            SafeDo(c, () => c.Enabled = enabled);
        }

        public static void SafeSetEnabled(this ToolStripItem t, bool enabled)
        {
            SafeDo(t, () => t.Enabled = enabled);
        }

        public static void SafeSetVisible(this Control c, bool visible)
        {
            SafeDo(c, () => c.Visible = visible);
        }

        public static void SafeSetVisible(this ToolStripItem t, bool visible)
        {
            SafeDo(t, () => t.Visible = visible);
        }

        public static void SafeSetText(this Control c, string text)
        {
            SafeDo(c, () => c.Text = text);
        }

        public static void SafeSetText(this ToolStripItem t, string text)
        {
            SafeDo(t, () => t.Text = text);
        }

        /// <summary>
        /// Reads the text on the UI thread; from another thread this waits for the UI thread.
        /// </summary>
        public static string SafeGetText(this Control c)
        {
            if (c.InvokeRequired)
                return (string)c.Invoke(new Func<string>(() => c.Text));
            return c.Text;
        }

        public static void SafeSetPosition(this Control c, int top, int left)
        {
            SafeDo(c, () => c.Location = new Point(left, top));
        }

        /// <summary>
        /// Advances the bar by the given number of steps, stopping at its maximum. A marquee bar
        /// shows no position, so it is left as it is.
        /// </summary>
        public static void PerformStep(this ProgressBar p, int steps)
        {
            SafeDo(p, () =>
            {
                if (p.Style != ProgressBarStyle.Marquee)
                    p.Value = Math.Max(p.Minimum, Math.Min(p.Maximum, p.Value + steps * p.Step));
            });
        }

        public static void Setup(this ProgressBar p, int value, int minimum, int maximum, int step, ProgressBarStyle style)
        {
            SafeDo(p, () =>
            {
                p.Style = style;
                p.Minimum = minimum;
                p.Maximum = maximum;
                p.Step = step;
                p.Value = value;
            });
        }

        /// <summary>
        /// Shows the text and centres the control across the area.
        /// </summary>
        public static void CenterInRectangle(this Control c, string text, Rectangle area)
        {
            SafeDo(c, () =>
            {
                c.Text = text;
                int width = TextRenderer.MeasureText(text, c.Font).Width;
                c.Left = area.Left + (area.Width - width) / 2;
            });
        }

        /// <summary>
        /// The highest selected index; int.MinValue when none is selected, so no "above" test passes.
        /// </summary>
        public static int Max(this ListView.SelectedIndexCollection indices)
        {
            return indices.Cast<int>().DefaultIfEmpty(int.MinValue).Max();
        }

        /// <summary>
        /// The lowest selected index; int.MaxValue when none is selected, so no "below" test passes.
        /// </summary>
        public static int Min(this ListView.SelectedIndexCollection indices)
        {
            return indices.Cast<int>().DefaultIfEmpty(int.MaxValue).Min();
        }

        /// <summary>
        /// True when the selected rows form one unbroken block (also when none or one is selected).
        /// </summary>
        public static bool IsContinuous(this ListView.SelectedIndexCollection indices)
        {
            return indices.Count == 0 || indices.Max() - indices.Min() + 1 == indices.Count;
        }
    }
}
