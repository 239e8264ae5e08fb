/*
 * Fixed-size dialog that reports installed and failed driver counts using the shared summary text.
 * If any failed, an extra button sets FindArchives and closes with OK; otherwise only Close
 * remains, which returns Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DriverBox {
    internal sealed class DriverInstallResultForm : Form {
        /// <summary>
        /// True only when the user asked to look for archives; read it after the dialog has closed.
        /// </summary>
        public bool FindArchives { get; private set; }
        public DriverInstallResultForm(int installed, int failed, string title) {
            Icon = Ui.LoadAppIcon();
            Text = title;
            Font = new Font("Segoe UI", 10); StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(430,160); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; BackColor = Ui.DialogBack; ForeColor = Ui.DialogFore;
            AutoScaleMode = AutoScaleMode.Dpi;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = DriverArchiveSuggestions.Summary(installed, failed), AutoSize = true }, 0,0);
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            if (failed > 0) {
                var find = new SurfaceButton { Text = "Найти архивы", AutoSize = true };
                find.Click += delegate { FindArchives = true; DialogResult = DialogResult.OK; Close(); };
                buttons.Controls.Add(find);
            }
            var close = new SurfaceButton { Text = "Закрыть", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(close); root.Controls.Add(buttons, 0,1); Controls.Add(root);
            // Close serves as both the Accept and Cancel button, so neither Enter nor Escape
            // starts the archive search.
            AcceptButton = close; CancelButton = close;
        }
    }
}
