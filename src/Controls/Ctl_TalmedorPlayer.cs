using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alreno.Controls
{
    /// <summary>
    /// The area the show plays in: a picture box that shows each frame.
    /// </summary>
    public class Ctl_TalmedorPlayer : UserControl
    {
        private PictureBox pboxPlayer;

        public Ctl_TalmedorPlayer()
        {
            this.pboxPlayer = new PictureBox();
            this.pboxPlayer.Name = "pboxPlayer";
            this.pboxPlayer.BackColor = Color.Black;
            this.pboxPlayer.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pboxPlayer.Size = this.Size;
            this.Controls.Add(this.pboxPlayer);
        }

        public PictureBox GetPlayer()
        {
            return this.pboxPlayer;
        }
    }
}
