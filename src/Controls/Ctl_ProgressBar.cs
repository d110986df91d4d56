using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alreno.Controls
{
    /// <summary>
    /// A plain progress bar that paints the part from Minimum to Value.
    /// </summary>
    public class Ctl_ProgressBar : UserControl
    {
        /// <summary>
        /// Time the last make took to load its media; the player screen resets it on Back.
        /// </summary>
        public static int totalLoadTime;

        private int minimum = 0;
        private int maximum = 100;
        private int value = 0;

        public int Minimum
        {
            get { return minimum; }
            set { minimum = value; Invalidate(); }
        }

        public int Maximum
        {
            get { return maximum; }
            set { maximum = value; Invalidate(); }
        }

        public int Value
        {
            get { return value; }
            set { this.value = Math.Max(minimum, Math.Min(maximum, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (maximum > minimum)
            {
                int filled = (int)((long)ClientSize.Width * (value - minimum) / (maximum - minimum));
                using (SolidBrush brush = new SolidBrush(SystemColors.Highlight))
                {
                    e.Graphics.FillRectangle(brush, 0, 0, filled, ClientSize.Height);
                }
            }
        }
    }
}
