using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    /// <summary>
    /// A busy indicator: a turning arc above a message, with an optional border.
    /// </summary>
    internal class KioProgressControl : Control
    {
        readonly Timer _timer = new Timer() { Interval = 100 };
        int _angle;
        string _message = "";

        public Color BorderColor { get; set; }
        public int BorderWidth { get; set; }
        public string Message { get { return _message; } set { _message = value ?? ""; Invalidate(); } }

        public KioProgressControl()
        {
            DoubleBuffered = true;
            _timer.Tick += (s, e) => { _angle = (_angle + 30) % 360; Invalidate(); };
            _timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int d = Math.Max(Math.Min(Width, Height - Font.Height) - 16, 8);
            Rectangle arc = new Rectangle((Width - d) / 2, 4, d, d);
            using (Pen pen = new Pen(ForeColor, 4))
            {
                e.Graphics.DrawArc(pen, arc, _angle, 270);
            }
            TextRenderer.DrawText(e.Graphics, _message, Font, new Rectangle(0, arc.Bottom + 4, Width, Height - arc.Bottom - 4), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            if (BorderWidth > 0)
            {
                ControlPaint.DrawBorder(e.Graphics, ClientRectangle, BorderColor, BorderWidth, ButtonBorderStyle.Solid, BorderColor, BorderWidth, ButtonBorderStyle.Solid, BorderColor, BorderWidth, ButtonBorderStyle.Solid, BorderColor, BorderWidth, ButtonBorderStyle.Solid);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
