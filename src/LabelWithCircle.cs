/*
 * A Label that paints a 2-pixel anti-aliased circle centred in its client area and then lets the
 * base class draw the centred text inside it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TelraLin.OutlookPlugin
{
    /// <summary>A label that draws its text inside a circle in the fore colour.</summary>
    internal class LabelWithCircle : Label
    {
        public LabelWithCircle()
        {
            TextAlign = ContentAlignment.MiddleCenter;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The 2 is subtracted so the 2-pixel pen stays inside the client area. For example, a
            // 30×20 client gives size 18, drawn at (6,1). A side of 2 pixels or less draws no
            // circle.
            int size = System.Math.Min(ClientSize.Width, ClientSize.Height) - 2;
            if (size > 0)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var pen = new Pen(ForeColor, 2))
                {
                    e.Graphics.DrawEllipse(pen, (ClientSize.Width - size) / 2, (ClientSize.Height - size) / 2, size, size);
                }
            }
            base.OnPaint(e);
        }
    }
}
