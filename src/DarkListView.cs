using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DriverBox
{
    internal sealed class DarkListView : ListView
    {
        // Full ownership of every pixel:
        // column headers are drawn in DrawColumnHeader; any area to their right
        // is filled by the header subclass and the list body by the ListView's
        // own WM_ERASEBKGND path.  No stale pixels can survive anywhere.
        private const int LVM_GETHEADER = 0x1000 + 31;
        private const int WM_PAINT = 0x000F;
        private const int WM_ERASEBKGND = 0x0014;

        private bool _fitting;
        private HeaderNative _header;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string app, string id);

        public DarkListView()
        {
            View = View.Details;
            FullRowSelect = true;
            BorderStyle = BorderStyle.None;
            // NonClickable, not None: None hides the header entirely, which
            // leaves big gray rectangles at the top (the "white buttons").
            HeaderStyle = ColumnHeaderStyle.Nonclickable;
            HideSelection = false;
            OwnerDraw = true;
            DoubleBuffered = true;
            BackColor = Ui.ListBack;
            ForeColor = Ui.ListFore;

            DrawColumnHeader += (_, e) => Ui.PaintListHeader(e);
            DrawItem += (_, e) => { e.DrawDefault = true; };
            DrawSubItem += (_, e) => { e.DrawDefault = true; };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Stop the common controls taking over; we paint everything.
            try { SetWindowTheme(Handle, "", ""); } catch { }
            AttachHeader();
            BeginInvoke((Action)FitLastColumn);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitLastColumn();
        }

        protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs e)
        {
            base.OnColumnWidthChanged(e);
            if (e.ColumnIndex != Columns.Count - 1) FitLastColumn();
        }

        private void AttachHeader()
        {
            try
            {
                IntPtr hHeader = SendMessage(Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
                if (hHeader == IntPtr.Zero) return;
                try { SetWindowTheme(hHeader, "", ""); } catch { }
                if (_header != null) { _header.ReleaseHandle(); _header = null; }
                _header = new HeaderNative(this);
                _header.AssignHandle(hHeader);
            }
            catch { }
        }

        // Last column takes whatever width remains - header background must be
        // drawn flush to the right edge, no gray band.
        public void FitLastColumn()
        {
            if (_fitting || Columns.Count == 0 || !IsHandleCreated) return;
            _fitting = true;
            try
            {
                int used = 0;
                for (int i = 0; i < Columns.Count - 1; i++) used += Columns[i].Width;
                int remain = ClientSize.Width - used;
                if (remain < 80) remain = 80;
                if (Columns[Columns.Count - 1].Width != remain)
                    Columns[Columns.Count - 1].Width = remain;
            }
            catch { }
            finally { _fitting = false; }
        }

        // Subclasses the list's header to paint its own background while the
        // common-control header still draws the column buttons on top.
        private sealed class HeaderNative : NativeWindow
        {
            private readonly DarkListView _list;

            [StructLayout(LayoutKind.Sequential)]
            private struct RECT { public int Left, Top, Right, Bottom; }

            [DllImport("user32.dll")]
            private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

            public HeaderNative(DarkListView list) { _list = list; }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_ERASEBKGND)
                {
                    using (Graphics g = Graphics.FromHdc(m.WParam))
                    using (SolidBrush b = new SolidBrush(Ui.HeaderBack))
                    {
                        RECT rc;
                        GetClientRect(Handle, out rc);
                        g.FillRectangle(b, 0, 0, rc.Right, rc.Bottom);
                    }
                    m.Result = (IntPtr)1;
                    return;
                }

                base.WndProc(ref m);

                if (m.Msg == WM_PAINT) PaintRemainder();
            }

            private void PaintRemainder()
            {
                try
                {
                    int used = 0;
                    foreach (ColumnHeader c in _list.Columns) used += c.Width;
                    RECT rc;
                    GetClientRect(Handle, out rc);
                    if (used >= rc.Right) return;

                    using (Graphics g = Graphics.FromHwnd(Handle))
                    using (SolidBrush b = new SolidBrush(Ui.HeaderBack))
                    using (Pen line = new Pen(Ui.HeaderLine))
                    {
                        g.FillRectangle(b, used, 0, rc.Right - used, rc.Bottom);
                        g.DrawLine(line, used, rc.Bottom - 1, rc.Right, rc.Bottom - 1);
                    }
                }
                catch { }
            }
        }
    }
}
