namespace Alreno.Forms
{
    partial class ChangeMusic
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MainMenu mnuMusic;
        private Alreno.Controls.Ctl_ChangeMusic musicListing;
        private System.Windows.Forms.MenuItem mnuPlayback;
        private System.Windows.Forms.MenuItem mnuMenu;
        private System.Windows.Forms.MenuItem mnuSave;
        private System.Windows.Forms.MenuItem mnuBack;
        private System.Windows.Forms.MenuItem mnuLine;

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
            this.mnuMusic = new System.Windows.Forms.MainMenu();
            this.mnuPlayback = new System.Windows.Forms.MenuItem();
            this.mnuMenu = new System.Windows.Forms.MenuItem();
            this.mnuSave = new System.Windows.Forms.MenuItem();
            this.mnuLine = new System.Windows.Forms.MenuItem();
            this.mnuBack = new System.Windows.Forms.MenuItem();
            this.musicListing = new Alreno.Controls.Ctl_ChangeMusic();
            this.SuspendLayout();
            // 
            // mnuMusic
            // 
            this.mnuMusic.MenuItems.Add(this.mnuPlayback);
            this.mnuMusic.MenuItems.Add(this.mnuMenu);
            // 
            // mnuPlayback
            // 
            this.mnuPlayback.Text = "";
            this.mnuPlayback.Click += new System.EventHandler(this.mnuPlayback_Click);
            // 
            // mnuMenu
            // 
            this.mnuMenu.MenuItems.Add(this.mnuSave);
            this.mnuMenu.MenuItems.Add(this.mnuLine);
            this.mnuMenu.MenuItems.Add(this.mnuBack);
            this.mnuMenu.Text = "";
            // 
            // mnuSave
            // 
            this.mnuSave.Text = "";
            this.mnuSave.Click += new System.EventHandler(this.mnuSave_Click);
            // 
            // mnuLine
            // 
            this.mnuLine.Text = "-";
            // 
            // mnuBack
            // 
            this.mnuBack.Text = "";
            this.mnuBack.Click += new System.EventHandler(this.mnuBack_Click);
            // 
            // musicListing
            // 
            this.musicListing.AutoScroll = true;
            this.musicListing.BackColor = System.Drawing.Color.White;
            this.musicListing.Dock = System.Windows.Forms.DockStyle.Fill;
            this.musicListing.Location = new System.Drawing.Point(0, 0);
            this.musicListing.Name = "musicListing";
            this.musicListing.Size = new System.Drawing.Size(240, 268);
            this.musicListing.TabIndex = 0;
            // 
            // ChangeMusic
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.musicListing);
            this.KeyPreview = true;
            this.Menu = this.mnuMusic;
            this.Name = "ChangeMusic";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ChangeMusic_KeyDown);
            this.Load += new System.EventHandler(this.ChangeMusic_Load);
            this.ResumeLayout(false);
        }
    }
}
