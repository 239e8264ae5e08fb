/*
 * The main window: the tools workbench filling the form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DriverBox {
    internal sealed class MainForm : Form {
        public MainForm() {
            Text = "DriverBox";
            Icon = Ui.LoadAppIcon();
            BackColor = Ui.DialogBack; ForeColor = Ui.DialogFore;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 680); MinimumSize = new Size(760, 520);
            // Only one panel lives in this window, so nothing else is ever busy.
            Controls.Add(new ToolsPanel(Ui.DialogBack, Ui.DialogFore, Ui.Accent, delegate { }, () => false) { Dock = DockStyle.Fill });
        }
    }
}
