/*
 * Paints a two-row text header: a large title at the top left, an optional dimmer model string to
 * its right on the same row, and an optional meta line below. OnPaint measures the title first,
 * because the positions of the other two strings are derived from its measured size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DriverBox
{
    internal sealed class BrandMark : Control
    {
        private string _title = "DriverBox";
        private string _model = "";
        private string _meta = "";
        private readonly Font _titleFont = new Font("Segoe UI Semibold", 18f);
        private readonly Font _modelFont = new Font("Segoe UI", 10f);
        private readonly Font _metaFont = new Font("Segoe UI", 9f);

        /// <summary>
        /// These colours are plain fields, so a change shows only at the next repaint, unlike the
        /// text properties.
        /// </summary>
        public Color TitleColor = Color.White;
        public Color ModelColor = Color.FromArgb(210, 210, 214);
        public Color MetaColor = Color.FromArgb(176, 176, 182);

        public BrandMark()
        {
            // ResizeRedraw repaints the whole control whenever its size changes.
            // SupportsTransparentBackColor must be enabled before BackColor can be set to
            // Transparent.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// A null value is stored as an empty string, so OnPaint never has to check for null. Each
        /// set schedules a repaint.
        /// </summary>
        public string Title { get { return _title; } set { _title = value ?? ""; Invalidate(); } }
        public string Model { get { return _model; } set { _model = value ?? ""; Invalidate(); } }
        public string Meta  { get { return _meta;  } set { _meta  = value ?? ""; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Title (row 1)
            var titleFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                             TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
            // The title is measured against a wide bound so that it stays on one line.
            Size titleSize = TextRenderer.MeasureText(g, _title, _titleFont,
                new Size(4096, 80), titleFlags);
            TextRenderer.DrawText(g, _title, _titleFont, new Point(0, 0), TitleColor, titleFlags);

            // Model (row 1, right of title, dim)
            if (!string.IsNullOrEmpty(_model))
            {
                Size modelSize = TextRenderer.MeasureText(g, _model, _modelFont,
                    new Size(4096, 80), titleFlags);
                // For example, a title 120 wide and 32 tall with a model 18 tall puts the model at
                // x 136, y 7. On a control 100 wide, the width floors at 24 instead of going
                // negative.
                int modelLeft = titleSize.Width + 16;
                int availW = Math.Max(24, Width - modelLeft);
                int modelTop = Math.Max(0, (titleSize.Height - modelSize.Height) / 2);
                TextRenderer.DrawText(g, _model, _modelFont,
                    new Rectangle(modelLeft, modelTop, availW, modelSize.Height + 2),
                    ModelColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
            }

            // Meta (row 2, dimmer)
            if (!string.IsNullOrEmpty(_meta))
            {
                // The meta row starts 6 pixels below the title. Its height is at least 18, even
                // when the control is shorter.
                int metaTop = titleSize.Height + 6;
                int availH = Math.Max(18, Height - metaTop);
                TextRenderer.DrawText(g, _meta, _metaFont,
                    new Rectangle(0, metaTop, Width, availH),
                    MetaColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The control creates these fonts itself, so it releases them when it is disposed.
                _titleFont.Dispose();
                _modelFont.Dispose();
                _metaFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
