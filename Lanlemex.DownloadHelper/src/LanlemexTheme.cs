using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Lanlemex.DownloadHelper
{
    /// <summary>The windows' colours and the plain controls the updater window is built from.</summary>
    static class LanlemexTheme
    {
        public static readonly Color Accent = Color.FromArgb(0x2A, 0x6F, 0x78);
        public static readonly Color Ink = Color.FromArgb(28, 36, 40);
        public static readonly Color Muted = Color.FromArgb(102, 112, 116);
        public static readonly Color Label = Color.FromArgb(70, 80, 84);
        public static readonly Color Line = Color.FromArgb(222, 228, 230);

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>Asks Windows 11 for rounded corners; elsewhere (older Windows, mono) the window stays square.</summary>
        public static void RoundCorners(Form form)
        {
            int round = 2; // DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2
            try { DwmSetWindowAttribute(form.Handle, 33, ref round, sizeof(int)); }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
        }
    }

    /// <summary>The borderless window's title bar: caption, a close button and dragging.</summary>
    sealed class TitleStrip : Control
    {
        Point _grab;
        bool _dragging;

        public TitleStrip() { DoubleBuffered = true; BackColor = Color.White; }

        public string Caption { get => Text; set { Text = value; Invalidate(); } }

        /// <summary>Asked before closing; closing is refused while it answers false.</summary>
        public Func<bool> CanClose = () => true;

        Rectangle CloseBox => new Rectangle(Width - Height, 0, Height, Height);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Caption, Font, new Rectangle(20, 0, Width - Height - 20, Height), LanlemexTheme.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            TextRenderer.DrawText(e.Graphics, "✕", Font, CloseBox, CanClose() ? LanlemexTheme.Ink : LanlemexTheme.Line,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            if (CloseBox.Contains(e.Location)) { if (CanClose()) FindForm()?.Close(); return; }
            _dragging = true;
            _grab = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var form = FindForm();
            if (_dragging && form != null) form.Location = new Point(form.Left + e.X - _grab.X, form.Top + e.Y - _grab.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _dragging = false; }
    }

    /// <summary>A thin progress bar; Value runs from 0 to 1.</summary>
    sealed class ProgressStrip : Control
    {
        double _value;

        public ProgressStrip() { DoubleBuffered = true; BackColor = LanlemexTheme.Line; }

        public double Value { get => _value; set { _value = Math.Max(0, Math.Min(1, value)); Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var brush = new SolidBrush(LanlemexTheme.Accent))
                e.Graphics.FillRectangle(brush, 0, 0, (int)(Width * _value), Height);
        }
    }

    /// <summary>A rounded button, filled when primary and outlined otherwise.</summary>
    sealed class PillButton : Button
    {
        public PillButton(bool primary)
        {
            FlatStyle = FlatStyle.Flat;
            // The flat border is a rectangle, which the rounded region would cut down to its top and
            // bottom lines; the outline is drawn along the pill in OnPaint instead.
            FlatAppearance.BorderSize = 0;
            FlatAppearance.BorderColor = primary ? LanlemexTheme.Accent : LanlemexTheme.Line;
            BackColor = primary ? LanlemexTheme.Accent : Color.White;
            ForeColor = primary ? Color.White : LanlemexTheme.Ink;
            Cursor = Cursors.Hand;
        }

        static GraphicsPath Pill(float x, float y, float width, float height)
        {
            var path = new GraphicsPath();
            float d = Math.Max(1, height);
            path.AddArc(x, y, d, d, 90, 180);
            path.AddArc(x + width - d, y, d, d, 270, 180);
            path.CloseFigure();
            return path;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            using (var path = Pill(0, 0, Width, Height))
                Region = new Region(path);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Inset by a pixel so the region does not clip the outline's outer edge.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(FlatAppearance.BorderColor))
            using (var path = Pill(1, 1, Width - 3, Height - 3))
                e.Graphics.DrawPath(pen, path);
        }
    }
}
