/*
 * Draws the stroked line icons and owner-painted controls used by the interface. Action maps a
 * caption to an icon kind, and Draw renders that kind inside any rectangle. SurfaceSelector and
 * SurfaceNumber take over painting of a combo box and of a number box's arrow buttons so both
 * match the rest of the surface. LocalFolderIndex makes sure each folder's indexing callback runs
 * at most once until Reset is called.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace DriverBox {
internal static class InterfaceIcons {
    /// <summary>
    /// The stems are checked in order and the first hit wins, so a caption containing both "обнов"
    /// and "установ" gets "refresh". Null or unmatched text returns null, meaning no icon.
    /// </summary>
    public static string Action(string text) {
        string value = (text ?? "").ToLowerInvariant();
        if (value.Contains("обнов")) return "refresh";
        if (value.Contains("скача")) return "download";
        if (value.Contains("удал")) return "delete";
        if (value.Contains("стоп") || value.Contains("отмен")) return "stop";
        if (value.Contains("журнал") || value.Contains("отчёт")) return "report";
        if (value.Contains("провер") || value.Contains("тест")) return "play";
        if (value.Contains("установ") || value.Contains("записа")) return "download";
        return null;
    }
    /// <summary>
    /// Every shape is written on a 24 by 24 grid and scaled to the box. A 48 by 48 box doubles
    /// every coordinate, and the stroke widens with it. Kind names are case-sensitive: "download"
    /// and "Image" share one arrow, and any other kind, including null, gets the page-with-lines
    /// fallback.
    /// </summary>
    public static void Draw(Graphics g, Rectangle box, Color color, string kind) {
        // Saving the state and restoring it in finally leaves the caller's transform and smoothing
        // mode untouched, even if drawing throws.
        GraphicsState state = g.Save();
        try {
            g.TranslateTransform(box.X, box.Y);
            g.ScaleTransform(box.Width / 24f, box.Height / 24f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(color, 1.7f)) {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                if (kind == "apps") {
                    foreach (int x in new[] { 3, 14 }) foreach (int y in new[] { 3, 14 }) g.DrawRectangle(pen, x, y, 7, 7);
                } else if (kind == "startup") {
                    g.DrawArc(pen, 4, 5, 16, 16, -60, 300);
                    g.DrawLine(pen, 12, 2, 12, 12);
                } else if (kind == "refresh") {
                    g.DrawArc(pen, 4, 4, 16, 16, 45, 290);
                    g.DrawLines(pen, new[] { new Point(16, 3), new Point(20, 5), new Point(19, 10) });
                } else if (kind == "download" || kind == "Image") {
                    g.DrawLine(pen, 12, 3, 12, 15);
                    g.DrawLines(pen, new[] { new Point(7, 10), new Point(12, 15), new Point(17, 10) });
                    g.DrawLines(pen, new[] { new Point(4, 17), new Point(4, 21), new Point(20, 21), new Point(20, 17) });
                } else if (kind == "play") {
                    g.DrawPolygon(pen, new[] { new Point(7, 4), new Point(20, 12), new Point(7, 20) });
                } else if (kind == "stop") {
                    g.DrawRectangle(pen, 5, 5, 14, 14);
                } else if (kind == "delete") {
                    g.DrawLine(pen, 4, 6, 20, 6);
                    g.DrawRectangle(pen, 7, 6, 10, 15);
                    g.DrawLine(pen, 9, 3, 15, 3);
                    g.DrawLine(pen, 10, 10, 10, 17);
                    g.DrawLine(pen, 14, 10, 14, 17);
                } else if (kind == "Format") {
                    g.DrawRectangle(pen, 4, 3, 16, 18);
                    g.DrawLine(pen, 8, 7, 16, 7);
                    g.DrawLines(pen, new[] { new Point(8, 11), new Point(16, 19), new Point(19, 16), new Point(11, 8), new Point(8, 11) });
                } else if (kind == "Memory") {
                    g.DrawRectangle(pen, 2, 6, 20, 12);
                    for (int x = 5; x < 21; x += 5) { g.DrawRectangle(pen, x, 9, 2, 5); g.DrawLine(pen, x, 18, x, 21); }
                } else if (kind == "Cpu") {
                    g.DrawRectangle(pen, 6, 6, 12, 12);
                    g.DrawRectangle(pen, 9, 9, 6, 6);
                    for (int x = 8; x <= 16; x += 4) { g.DrawLine(pen, x, 2, x, 6); g.DrawLine(pen, x, 18, x, 22); g.DrawLine(pen, 2, x, 6, x); g.DrawLine(pen, 18, x, 22, x); }
                } else if (kind == "Gpu") {
                    g.DrawRectangle(pen, 3, 5, 18, 13);
                    g.DrawEllipse(pen, 6, 8, 7, 7);
                    g.DrawLine(pen, 9.5f, 8, 9.5f, 15);
                    g.DrawLine(pen, 6, 11.5f, 13, 11.5f);
                    g.DrawLine(pen, 16, 9, 18, 9);
                    g.DrawLine(pen, 16, 13, 18, 13);
                    g.DrawLine(pen, 6, 20, 16, 20);
                    g.DrawLine(pen, 1, 3, 1, 20);
                } else if (kind == "Disk") {
                    g.DrawRectangle(pen, 4, 2, 16, 20);
                    g.DrawEllipse(pen, 7, 5, 10, 10);
                    g.DrawEllipse(pen, 10, 8, 4, 4);
                    g.DrawLine(pen, 12, 10, 18, 17);
                    g.DrawLine(pen, 7, 19, 10, 19);
                } else if (kind == "Smart") {
                    g.DrawLines(pen, new[] { new Point(12, 2), new Point(21, 6), new Point(20, 14), new Point(17, 19), new Point(12, 22), new Point(7, 19), new Point(4, 14), new Point(3, 6), new Point(12, 2) });
                    g.DrawLines(pen, new[] { new Point(7, 12), new Point(10, 15), new Point(17, 8) });
                } else if (kind == "Repair") {
                    g.DrawLine(pen, 5, 19, 18, 6);
                    g.DrawArc(pen, 12, 2, 10, 10, 0, 260);
                    g.DrawEllipse(pen, 3, 17, 4, 4);
                } else {
                    g.DrawRectangle(pen, 4, 3, 16, 18);
                    g.DrawLine(pen, 7, 8, 17, 8);
                    g.DrawLine(pen, 7, 12, 17, 12);
                    g.DrawLine(pen, 7, 16, 13, 16);
                }
            }
        } finally {
            g.Restore(state);
        }
    }
}

/// <summary>
/// A combo box that paints its own rounded frame, selected item and chevron. It repaints whenever
/// hover, focus, enabled state, selection or drop-down state changes, because the frame colour
/// depends on them.
/// </summary>
internal sealed class SurfaceSelector : ComboBox {
    private bool hover;
    public SurfaceSelector() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
        ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    public override Size GetPreferredSize(Size proposedSize) {
        Size result = base.GetPreferredSize(proposedSize);
        // Keeps the control at least ItemHeight plus 8 pixels tall, so the painted row is not
        // clipped.
        result.Height = Math.Max(result.Height, ItemHeight + 8);
        return result;
    }
    /// <summary>
    /// Scales a size in 96-based units by Ui.Dpi and never returns less than 1. With Ui.Dpi at 144,
    /// Px(6) is 9.
    /// </summary>
    private int Px(int value) { return Math.Max(1, (int)Math.Round(value * Ui.Dpi(this) / 96.0)); }
    /// <summary>
    /// The hover flag only changes on enter and leave, and invalidation runs only when it actually
    /// flips.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { if (!hover) { hover = true; Invalidate(); } base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { if (hover) { hover = false; Invalidate(); } base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); Invalidate(); }
    protected override void OnDropDownClosed(EventArgs e) { base.OnDropDownClosed(e); Invalidate(); }
    /// <summary>
    /// Left empty because OnPaint clears the whole client area itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e) {
        if (Width < 2 || Height < 2) return;
        Graphics g = e.Graphics;
        g.Clear(Ui.SurfaceBack(this));
        // Focus or an open list takes precedence over hover, and a disabled control never gets the
        // Ui.Accent border.
        Color border = Enabled && (Focused || DroppedDown) ? Ui.Accent : (hover ? Ui.DialogMute : Ui.HeaderLine);
        SurfaceDrawing.Fill(g, ClientRectangle, Ui.ListBack, border, Px(6));
        int arrow = Px(30);
        // The text row starts Px(7) in and leaves Px(30) for the chevron plus Px(10) of margin. At
        // a width of 200 and a scale factor of 1, the row is 160 wide.
        Rectangle row = new Rectangle(Px(7), Px(2), Math.Max(1, Width - arrow - Px(10)), Math.Max(1, Height - Px(4)));
        // The selected item goes through the normal DrawItem path with the ComboBoxEdit flag, so
        // owner-draw handlers render the edit area too. With no selection, only the frame and
        // chevron appear.
        if (SelectedIndex >= 0)
            OnDrawItem(new DrawItemEventArgs(g, Font, row, SelectedIndex, DrawItemState.ComboBoxEdit | (Enabled ? DrawItemState.None : DrawItemState.Disabled), Enabled ? Ui.ListFore : Ui.DialogMute, Ui.ListBack));
        using (Pen pen = new Pen(Enabled ? Ui.DialogMute : Ui.HeaderLine, Math.Max(1.3f, Ui.Dpi(this) / 72f))) {
            // The chevron is centred in the reserved strip. At a scale factor of 1, cx is Width
            // minus 15, and the arms reach 3 pixels to each side.
            int cx = Width - arrow / 2, cy = Height / 2, delta = Px(3);
            g.DrawLines(pen, new[] { new Point(cx - delta, cy - 1), new Point(cx, cy + delta - 1), new Point(cx + delta, cy - 1) });
        }
    }
}

/// <summary>
/// A NumericUpDown whose arrow button child is repainted by a subclassing NativeWindow, while its
/// text box keeps its normal look.
/// </summary>
internal sealed class SurfaceNumber : NumericUpDown {
    private readonly ArrowSkin skin = new ArrowSkin();
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // The first child that is not the TextBox is taken as the button part. Any earlier handle
        // is released first, so a recreated control handle can be attached again.
        foreach (Control child in Controls) {
            if (child is TextBox) continue;
            skin.ReleaseHandle(); skin.AssignHandle(child.Handle); break;
        }
    }
    protected override void Dispose(bool disposing) {
        if (disposing) skin.ReleaseHandle();
        base.Dispose(disposing);
    }
    private sealed class ArrowSkin : NativeWindow {
        /// <summary>
        /// The base procedure runs first, and then, only for message 0x0F, the finished child is
        /// painted over.
        /// </summary>
        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            if (m.Msg != 0x0F) return;
            Control owner = Control.FromHandle(Handle);
            // A handle with no Control wrapper is skipped, because its size is needed to place the
            // chevrons.
            if (owner == null) return;
            using (Graphics g = Graphics.FromHwnd(Handle)) {
                g.Clear(Ui.ButtonBack);
                // The up chevron is centred at a quarter of the height and the down one at three
                // quarters. At a height of 20, the tips sit at y 4 and y 16.
                int cx = owner.Width / 2, y = owner.Height / 4;
                using (Pen pen = new Pen(Ui.DialogMute, 1.3f)) {
                    g.DrawLines(pen, new[] { new Point(cx - 3, y + 2), new Point(cx, y - 1), new Point(cx + 3, y + 2) });
                    y = owner.Height * 3 / 4;
                    g.DrawLines(pen, new[] { new Point(cx - 3, y - 2), new Point(cx, y + 1), new Point(cx + 3, y - 2) });
                }
            }
        }
    }
}

/// <summary>
/// Remembers which folders have been indexed, comparing paths case-insensitively.
/// </summary>
internal sealed class LocalFolderIndex {
    private readonly System.Collections.Generic.HashSet<string> indexed = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public void Reset() { indexed.Clear(); }
    public void Ensure(string folder, Action index) {
        // Paths are made absolute and trailing separators are dropped, so "C:\Drivers\" and
        // "c:\drivers" produce one key.
        string key = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (indexed.Contains(key)) return;
        // The key is added only after index returns, so if indexing throws, the next Ensure
        // retries it.
        index();
        indexed.Add(key);
    }
}
}
