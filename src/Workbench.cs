/*
 * Provides the workbench's custom Windows Forms pieces: a single-column auto-sizing row stack, a
 * themed button, a flat progress bar and a per-tool status panel. The stack caps the widths of
 * labels, combo boxes and buttons to its content width on every layout pass. Calls drive the panel
 * in order: Ready and Device show the device card, Begin starts a run, ReportProgress updates it
 * only while running, and Stop, Fail or Complete end it. Complete picks a verdict by searching the
 * tool's report for fixed marker phrases. OnPaint then draws either the device grid or the stage
 * view from the shared Stage, Title, Detail and Percentage.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DriverBox {
    /// <summary>
    /// ComVisible with AutoDispatch exposes the class to COM clients through a late-bound IDispatch
    /// interface.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class WuaCallback {
        /// <summary>
        /// DispId 0 makes Invoke the default dispatch member, so a COM caller that invokes the
        /// object itself reaches this method.
        /// </summary>
        [DispId(0)]
        public void Invoke(object job, object args) { }
    }
    internal sealed class WorkbenchStack : TableLayoutPanel {
        /// <summary>
        /// Re-entrancy guard: resizing children inside OnLayout raises further layout events, and
        /// those nested passes go straight to base layout instead of resizing again.
        /// </summary>
        private bool arranging;
        public WorkbenchStack() {
            ColumnCount = 1;
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Dock = DockStyle.Top;
            Padding = new Padding(6);
            Margin = Padding.Empty;
        }
        public void AddRow(Control control) {
            // RowCount++ yields the old count, so the control lands in the newly added last row.
            int row = RowCount++;
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Labels and panels also anchor right so they stretch across the column, while other
            // controls keep their natural width.
            if (control is Label || control is Panel) control.Anchor |= AnchorStyles.Right;
            control.Margin = new Padding(0, 0, 0, 4);
            Controls.Add(control, 0, row);
        }
        protected override void OnLayout(LayoutEventArgs e) {
            if (arranging) { base.OnLayout(e); return; }
            arranging = true;
            try {
                // The content width is floored at 40, so a collapsed stack still gives children a
                // usable size; for example, ClientSize width 300 with padding 6 per side gives
                // 288.
                int content = Math.Max(40, ClientSize.Width - Padding.Horizontal);
                foreach (Control c in Controls) {
                    Label label = c as Label;
                    // Auto-size labels get a maximum width so they wrap instead of widening the
                    // stack; height 0 leaves their height unlimited. Combo boxes are fixed at the
                    // smaller of 420 and the content width, and buttons are capped at the content
                    // width.
                    if (label != null && label.AutoSize) label.MaximumSize = new Size(Math.Max(40, content - label.Margin.Horizontal), 0);
                    else if (c is ComboBox) c.Width = Math.Min(420, content);
                    else if (c is Button) c.MaximumSize = new Size(content, 0);
                }
                // The base layout runs after the caps are set, so rows are positioned using the
                // new sizes.
                base.OnLayout(e);
            }
            finally { arranging = false; }
        }
    }
    internal sealed class WorkbenchButton : SurfaceButton {
        /// <summary>
        /// Alias for the inherited Destructive property.
        /// </summary>
        public bool Danger {
            get { return Destructive; }
            set { Destructive = value; }
        }
        public WorkbenchButton() {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(8, 2, 8, 2);
            // Keeps short captions at least 72 by 26 even though GrowAndShrink would otherwise
            // shrink the button to its text.
            MinimumSize = new Size(72, 26);
            BackColor = Ui.ButtonBack;
            ForeColor = Ui.DialogFore;
        }
    }
    internal sealed class WorkbenchProgress : ProgressBar {
        public WorkbenchProgress() {
            // UserPaint replaces the native bar drawing with OnPaint, and double buffering avoids
            // flicker on each value change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Ui.HeaderLine);
            // Multiplying before dividing keeps integer math from truncating to zero, and the
            // range check avoids division by zero: width 200, range 0 to 100 and value 25 give 50
            // pixels.
            int width = Maximum > Minimum ? (int)(ClientSize.Width * (Value - Minimum) / (Maximum - Minimum)) : 0;
            if (width > 0) using (SolidBrush fill = new SolidBrush(Ui.Accent)) e.Graphics.FillRectangle(fill, 0, 0, width, ClientSize.Height);
        }
    }
    internal sealed class ToolTestView : Control {
        /// <summary>
        /// Selects the icon drawn on the device card and the report markers that Complete checks.
        /// </summary>
        public WorkbenchTool Kind;
        public int Percentage { get; private set; }
        string deviceName = "Устройство не выбрано";
        /// <summary>
        /// Entries have the form "name|value"; PaintDevice splits them at the first pipe.
        /// </summary>
        string[] deviceValues = new string[0];
        readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// OnPaint, ReportProgress and Complete compare Stage against literal strings (ready,
        /// running, stopped, error, warning, unavailable, complete), so any new stage must use
        /// exactly matching text.
        /// </summary>
        public string Stage { get; private set; } = "ready";
        public string Title { get; private set; } = "Устройство";
        public string Detail { get; private set; } = "Нажмите кнопку запуска.";
        public ToolTestView() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.ListBack;
            ForeColor = Ui.DialogFore;
        }
        /// <summary>
        /// Central state change: a null detail becomes empty, the tooltip mirrors the detail, and
        /// Invalidate forces a repaint; Percentage is left to the callers.
        /// </summary>
        void Set(string stage, string title, string detail) {
            Stage = stage; Title = title; Detail = detail ?? ""; tips.SetToolTip(this, Detail); Invalidate();
        }
        public void Ready(string tool, string detail = "Нажмите кнопку запуска.") { Percentage = 0; Set("ready", tool, detail); }
        public void Device(string name, params string[] values) {
            // Pipes become ": " so assistive technology reads each entry as "name: value".
            deviceName = name; deviceValues = values; AccessibleName = name; AccessibleDescription = string.Join("; ", values).Replace("|", ": ");
            // Stage is not changed here, so the card appears only while the stage is ready.
            tips.SetToolTip(this, name + "\n" + string.Join(" · ", values)); Invalidate();
        }
        void PaintDevice(Graphics g) {
            g.Clear(Ui.DialogPanel);
            int pad = Px(10), icon = Px(18), topMargin = Px(5);
            int titleHeight = Font.Height + Px(4);
            InterfaceIcons.Draw(g, new Rectangle(pad, topMargin, icon, icon), Ui.Accent, Kind.ToString());
            TextRenderer.DrawText(g, deviceName, Font, new Rectangle(pad + icon + Px(8), topMargin, Math.Max(1, Width - 2 * pad - icon - Px(8)), titleHeight),
                Ui.DialogFore, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            int top = topMargin + Math.Max(icon, titleHeight) + Px(4);
            int columns = 3, gap = Px(14);
            // Three equal columns share the width left after the padding and two gaps; at 96 DPI,
            // width 600 gives (600 - 20 - 28) / 3 = 184.
            int columnWidth = Math.Max(1, (Width - 2 * pad - gap * (columns - 1)) / columns);
            int rowHeight = Font.Height + Px(5);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            // The full list is drawn only when the control is tall enough for about three text
            // lines plus 24 logical pixels; otherwise only the first three entries, one row, are
            // drawn.
            int maxRows = Height >= Font.Height * 3 + Px(24) ? deviceValues.Length : Math.Min(3, deviceValues.Length);
            for (int i = 0; i < maxRows; i++) {
                // A split count of 2 keeps any later pipes inside the value, and an entry without
                // a pipe shows a dash as its value.
                string[] pair = deviceValues[i].Split(new[] { '|' }, 2);
                string name = pair[0], value = pair.Length > 1 ? pair[1] : "—";
                // Entries fill rows left to right; index 4 lands in column 1 of row 1.
                Rectangle cell = new Rectangle(pad + (i % columns) * (columnWidth + gap), top + (i / columns) * rowHeight, columnWidth, rowHeight);
                // The label takes its measured width plus 3 pixels but never more than 52% of the
                // cell, so long names get an ellipsis and the value keeps the rest.
                int labelWidth = Math.Min(columnWidth * 52 / 100, TextRenderer.MeasureText(name + ":", Font).Width + Px(3));
                TextRenderer.DrawText(g, name + ":", Font, new Rectangle(cell.X, cell.Y, labelWidth, cell.Height), Ui.DialogMute, flags);
                TextRenderer.DrawText(g, value, Font, new Rectangle(cell.X + labelWidth + Px(4), cell.Y, Math.Max(1, cell.Width - labelWidth - Px(4)), cell.Height), Ui.DialogFore, flags);
            }
        }
        public void Begin(string name) { Percentage = 0; Set("running", "Выполняется", name); }
        public void ReportProgress(int percent, string phase = null) {
            // Progress arriving after Stop, Fail or Complete is ignored, so it cannot overwrite a
            // final verdict.
            if (Stage != "running") return;
            // Clamped to 0..100; for example, 130 becomes 100 and -5 becomes 0.
            Percentage = Math.Max(0, Math.Min(100, percent));
            if (!string.IsNullOrWhiteSpace(phase)) Detail = phase;
            Invalidate();
        }
        public void Stop() { Set("stopped", "Остановлено", "Проверка прервана пользователем."); }
        public void Fail(string reason) { Set("error", "Не завершено", reason); }
        public void Complete(string tool, string report) {
            // A null report is treated as empty so the Contains checks cannot throw. The branches
            // are tried in order: SMART reports "unavailable" before failure markers. CPU, memory
            // and GPU count as complete only when their success phrase is present, and otherwise
            // fall through to the warning branch. Any other kind shows the raw report.
            Percentage = 100; report = report ?? "";
            if (Kind == WorkbenchTool.Smart) {
                if (report.Contains("Данные SMART недоступны")) Set("unavailable", "SMART недоступен", "Контроллер не передал данные.");
                else if (report.IndexOf("ПРОГНОЗИРУЕТСЯ ОТКАЗ", StringComparison.OrdinalIgnoreCase) >= 0 || report.Contains("ПОРОГ ДОСТИГНУТ"))
                    Set("warning", "Есть предупреждение", "Проверьте накопитель. Подробности — в отчёте SMART.");
                else Set("complete", "Отчёт готов", "Подробности — кнопка «Отчёт».");
            } else if (Kind == WorkbenchTool.Cpu && report.Contains("Контрольные вычисления совпали")) Set("complete", "Тест завершён", "Ошибок вычислений нет.");
            else if (Kind == WorkbenchTool.Memory && report.Contains("Ошибок сравнения не найдено")) Set("complete", "Тест завершён", "Ошибок сравнения нет.");
            else if (Kind == WorkbenchTool.Gpu && report.Contains("расхождений и сброса драйвера не обнаружено")) Set("complete", "Тест завершён", "Ошибок вычислений нет.");
            else if (Kind == WorkbenchTool.Disk) {
                // Only the throughput lines are kept; a report with two such lines yields a
                // two-line detail, which OnPaint wraps with WordBreak.
                string[] metrics = Array.FindAll(report.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), line => line.Contains("МиБ/с"));
                Set("complete", "Тест завершён", metrics.Length > 0 ? string.Join("\n", metrics) : "Результат доступен в журнале.");
            } else if (Kind == WorkbenchTool.Repair) Set("complete", "Проверка завершена", "Результат CHKDSK доступен в журнале.");
            else if (Kind == WorkbenchTool.Cpu || Kind == WorkbenchTool.Memory || Kind == WorkbenchTool.Gpu) Set("warning", "Проверьте результат", "Нет подтверждения успешной проверки. Откройте журнал.");
            else Set("complete", "Готово", report);
        }
        /// <summary>
        /// Converts 96-DPI units to device pixels, never returning less than 1; at 144 DPI, Px(10)
        /// gives 15.
        /// </summary>
        int Px(double value) { return Math.Max(1, (int)Math.Round(value * Ui.Dpi(this) / 96.0)); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // The ready stage draws the device card instead of the stage view.
            if (Stage == "ready") { PaintDevice(g); return; }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The brightness test picks a lighter green for "complete" on dark backgrounds so it
            // stays readable.
            bool dark = BackColor.GetBrightness() < .45f;
            Color stateColor = Stage == "error" ? Color.FromArgb(215, 77, 63) :
                Stage == "warning" || Stage == "unavailable" ? Color.FromArgb(212, 133, 30) :
                Stage == "complete" ? (dark ? Color.FromArgb(107, 206, 156) : Color.FromArgb(32, 125, 82)) : Ui.Accent;
            using (Pen line = new Pen(Ui.HeaderLine)) g.DrawRectangle(line, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            // Below 90 logical pixels of height, the margins shrink so the title, detail and bar
            // still fit.
            bool compact = Height < Px(90);
            int pad = Px(12), top = Px(compact ? 6 : 10), mark = Px(20), gap = Px(4);
            using (SolidBrush brush = new SolidBrush(Stage == "ready" ? Ui.DialogMute : stateColor))
                g.FillEllipse(brush, pad, top + Px(3), Px(9), Px(9));
            int titleHeight;
            using (Font titleFont = new Font(Font.FontFamily, Font.Size, FontStyle.Bold)) {
                titleHeight = titleFont.Height + Px(compact ? 1 : 4);
                Rectangle titleRect = new Rectangle(pad + mark, top, Math.Max(1, Width - 2 * pad - mark), titleHeight);
                // While running, the percentage follows the title, as in "Выполняется · 42%".
                string title = Title + (Stage == "running" ? " · " + Percentage + "%" : "");
                TextRenderer.DrawText(g, title, titleFont, titleRect, ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }
            int detailTop = top + titleHeight + Px(2);
            // The bottom is kept at or below detailTop so the text and bar rectangles never get
            // negative height; the track is drawn at this bottom edge, gap pixels tall.
            int detailBottom = Math.Max(detailTop, Height - Px(compact ? 6 : 12));
            TextRenderer.DrawText(g, Detail, Font, new Rectangle(pad, detailTop, Math.Max(1, Width - 2 * pad), Math.Max(1, detailBottom - detailTop - Px(3))), Ui.DialogMute, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            Rectangle bar = new Rectangle(pad, detailBottom, Math.Max(1, Width - 2 * pad), gap);
            using (SolidBrush track = new SolidBrush(Ui.HeaderLine)) g.FillRectangle(track, bar);
            // Stopped and failed runs show an empty track even if Percentage is nonzero; a
            // 300-pixel bar at 42% fills 126 pixels.
            int filled = Stage == "running" || Stage == "complete" ? Percentage : 0;
            if (filled > 0) using (SolidBrush fill = new SolidBrush(stateColor)) g.FillRectangle(fill, bar.X, bar.Y, (int)(bar.Width * filled / 100.0), bar.Height);
        }
        /// <summary>
        /// The ToolTip is a component owned by this control, so it is disposed with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) tips.Dispose(); base.Dispose(disposing); }
    }
}
