/*
 * Modal dialog that shows a driver's licence terms from Windows Update and returns OK on accept or
 * Cancel on refusal. Empty terms throw before any control is built. The layout is a three-row
 * table: a caption, a read-only scrolling text box that takes the remaining height, and a
 * right-to-left button row. Size is clamped twice: to the cursor's screen when constructed, and to
 * the form's own screen once shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DriverBox {
    internal sealed class DriverConsentForm : Form {
        public DriverConsentForm(string terms) {
            if (string.IsNullOrWhiteSpace(terms)) throw new IOException("Windows Update не передал текст условий драйвера.");
            Text = "Условия драйвера Windows Update";
            Icon = Ui.LoadAppIcon();
            BackColor = Ui.DialogBack; ForeColor = Ui.DialogFore;
            Font = new Font("Segoe UI", 9.5F); AutoScaleDimensions = new SizeF(96F,96F); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Client size is at most 720×500 and shrinks to the working area minus 80×100, but
            // never below 360×300. On an 800×500 area this gives min(720, 720) × min(500, 400) =
            // 720×400.
            ClientSize = new Size(Math.Min(720, Math.Max(360, wa.Width - 80)), Math.Min(500, Math.Max(300, wa.Height - 100)));
            MinimumSize = new Size(380, 300); Padding = new Padding(14);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var label = new Label { Text = "Условия производителя драйвера", AutoSize = true, ForeColor = Ui.DialogFore, Margin = new Padding(0,0,0,10) };
            // Line endings are first reduced to LF and then expanded to CRLF, because the
            // multiline TextBox breaks lines only on CRLF; this also avoids doubling existing
            // CRLFs.
            var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, WordWrap = true,
                Text = terms.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"), BackColor = Ui.ListBack,
                ForeColor = Ui.ListFore, BorderStyle = BorderStyle.FixedSingle, Margin = Padding.Empty };
            var panel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Margin = new Padding(0,10,0,0) };
            // With right-to-left flow, the first button, accept, lands at the right edge.
            foreach (var item in new[] { Tuple.Create("Принять и установить", DialogResult.OK), Tuple.Create("Отказаться", DialogResult.Cancel) }) {
                var button = new SurfaceButton { Text = item.Item1, DialogResult = item.Item2, AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(100,34),
                    Padding = new Padding(10,5,10,5), FlatStyle = FlatStyle.Flat, BackColor = Ui.ButtonBack, ForeColor = Ui.DialogFore };
                button.FlatAppearance.BorderColor = Ui.EdgeSoft;
                panel.Controls.Add(button);
                // Decline is the CancelButton and takes focus when shown, and no AcceptButton is
                // set, so Enter or Escape alone never accepts the terms.
                if (item.Item2 == DialogResult.Cancel) {
                    CancelButton = button;
                    Shown += delegate { button.Focus(); };
                }
            }
            root.Controls.Add(label, 0, 0); root.Controls.Add(box, 0, 1); root.Controls.Add(panel, 0, 2); Controls.Add(root);
            // Once shown, the maximum size is capped at this screen's working area minus 20 px.
            // The size is cut to that cap, and the window is moved to lie fully inside the area.
            Shown += delegate {
                var area = Screen.FromControl(this).WorkingArea;
                MaximumSize = new Size(Math.Max(MinimumSize.Width, area.Width - 20), Math.Max(MinimumSize.Height, area.Height - 20));
                Size = new Size(Math.Min(Width, MaximumSize.Width), Math.Min(Height, MaximumSize.Height));
                Location = new Point(Math.Max(area.Left, Math.Min(Left, area.Right - Width)), Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
            };
        }
    }
}
