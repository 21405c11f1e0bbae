using System.Windows.Forms;

namespace GALVITEC.Controls
{
    /// <summary>
    /// A double-buffered TreeView, like DbListView.
    /// </summary>
    internal class DbTreeView : TreeView
    {
        public DbTreeView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
