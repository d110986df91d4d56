namespace Alreno.Controls
{
    partial class Ctl_ChangeMusic
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlMusic;
        private System.Windows.Forms.TreeView trvMusic;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pnlMusic = new System.Windows.Forms.Panel();
            this.trvMusic = new System.Windows.Forms.TreeView();
            this.pnlMusic.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMusic
            // 
            this.pnlMusic.AutoScroll = true;
            this.pnlMusic.BackColor = System.Drawing.Color.Transparent;
            this.pnlMusic.Controls.Add(this.trvMusic);
            this.pnlMusic.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMusic.Location = new System.Drawing.Point(0, 0);
            this.pnlMusic.Name = "pnlMusic";
            this.pnlMusic.Size = new System.Drawing.Size(150, 150);
            // 
            // trvMusic
            // 
            this.trvMusic.Dock = System.Windows.Forms.DockStyle.Fill;
            this.trvMusic.Location = new System.Drawing.Point(0, 0);
            this.trvMusic.Name = "trvMusic";
            this.trvMusic.Size = new System.Drawing.Size(150, 150);
            this.trvMusic.TabIndex = 0;
            // 
            // Ctl_ChangeMusic
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.pnlMusic);
            this.Name = "MusicListing";
            this.pnlMusic.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
