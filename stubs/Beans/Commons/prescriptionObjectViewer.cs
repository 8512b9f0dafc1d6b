// Stand-in for the maker's Beans library: the window (F1 on a row) that shows every field of a queue row.
using System.Windows.Forms;

namespace Beans.Commons
{
    public class prescriptionObjectViewer : Form
    {
        private readonly PropertyGrid grid;

        public prescriptionObjectViewer()
        {
            Width = 600;
            Height = 700;
            StartPosition = FormStartPosition.CenterScreen;
            grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, HelpVisible = false };
            Controls.Add(grid);
        }

        public void ShowPrescription(QueueRow prescription)
        {
            grid.SelectedObject = prescription;
        }
    }
}
