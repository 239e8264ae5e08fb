/*
 * Shows the licence text (License.txt beside DriverBox.exe) on the first start and remembers the
 * acceptance in the data folder; declining ends the program.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DriverBox {
    /// <summary>
    /// Gates start-up on the licence. EnsureAccepted returns true at once if the acceptance file
    /// exists; otherwise it reads License.txt and shows the form built by Dialog. On OK it writes a
    /// timestamped acceptance line and returns true. Every other path returns false without writing
    /// the file.
    /// </summary>
    internal static class LicenseAgreement {
        public static bool EnsureAccepted() {
            // Only the file's existence counts; its content is never read.
            if (File.Exists(Paths.LicenseFile)) return true;
            string text;
            // Only IOException is caught here; it is shown to the user and the start is refused.
            try { text = File.ReadAllText(Path.Combine(Paths.AppDir, "License.txt"), Encoding.UTF8); }
            catch (IOException error) {
                MessageBox.Show("Не удалось прочитать лицензионное соглашение: " + error.Message, "DriverBox", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // Decline, Escape and closing the window all leave a result other than OK.
            using (Form form = Dialog(text)) if (form.ShowDialog() != DialogResult.OK) return false;
            // The data folder may not exist yet on first start, so it is created before the file
            // is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.LicenseFile));
            File.WriteAllText(Paths.LicenseFile, "Соглашение принято " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n", Encoding.UTF8);
            return true;
        }
        /// <summary>
        /// The text above, accept and decline below; decline is also the Escape key, and nothing
        /// accepts by default.
        /// </summary>
        private static Form Dialog(string text) {
            var form = new Form { Text = "Лицензионное соглашение DriverBox", Icon = Ui.LoadAppIcon(), BackColor = Ui.DialogBack, ForeColor = Ui.DialogFore,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(640, 460), MinimumSize = new Size(420, 320), Padding = new Padding(14) };
            // Line endings are first reduced to \n and then expanded to \r\n, so mixed or Unix
            // endings show as separate lines in the multiline TextBox.
            var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, WordWrap = true,
                Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), BackColor = Ui.ListBack, ForeColor = Ui.ListFore, BorderStyle = BorderStyle.FixedSingle };
            // Right-to-left flow puts the first added button, accept, at the right edge, with
            // decline to its left.
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
            var accept = new SurfaceButton { Text = "Принимаю", DialogResult = DialogResult.OK, Primary = true, AutoSize = true, MinimumSize = new Size(110, 34) };
            var decline = new SurfaceButton { Text = "Не принимаю", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(110, 34) };
            buttons.Controls.Add(accept); buttons.Controls.Add(decline);
            form.Controls.Add(box); form.Controls.Add(buttons);
            form.CancelButton = decline;
            // Focus is set once the form is shown, so the focused button is decline.
            form.Shown += delegate { decline.Focus(); };
            return form;
        }
    }
}
