/*
 * Turns on double buffering so the grid repaints with less flicker.
 */
using System.Windows.Forms;

namespace ContextMenuManager.UI
{
    internal sealed class BufferedDataGridView : DataGridView
    {
        public BufferedDataGridView()
        {
            DoubleBuffered = true;
        }
    }
}
