/*
 * Shows an about screen: a logo above a label that is filled on load with the version resource
 * text, the executing assembly's version and the about text. The Back menu item returns to the
 * form held in UIManager.FormBack by showing it and hiding this one.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.ComponentModel;

using Alreno.Classes.UI;
using Alreno.Properties;

namespace Alreno.Forms
{
    public class About : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private MainMenu mnuMenu;
        private PictureBox imgLogo;
        private Label lblAbout;
        private Panel pnlMain;
        private MenuItem mnuBack;

        public About()
        {
            InitializeComponent();
        }

        private void LocalizeScreen()
        {
            mnuBack.Text = Resources.Back;
        }

        private void About_Load(object sender, EventArgs e)
        {
            LocalizeScreen();
            // The assembly version follows after a space, and the newline puts the about text on
            // its own line below it.
            lblAbout.Text = Resources.TalmedorVersion + " ";
            lblAbout.Text += Assembly.GetExecutingAssembly().GetName().Version + "\n";
            lblAbout.Text += Resources.AboutTalmedor;
            lblAbout.TextAlign = ContentAlignment.TopCenter;
        }

        private void mnuBack_Click(object sender, EventArgs e)
        {
            // This form is only hidden, not closed or disposed.
            UIManager.FormBack.Visible = true;
            this.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(About));
            this.mnuMenu = new System.Windows.Forms.MainMenu();
            this.mnuBack = new System.Windows.Forms.MenuItem();
            this.imgLogo = new System.Windows.Forms.PictureBox();
            this.lblAbout = new System.Windows.Forms.Label();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.pnlMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnuMenu
            // 
            this.mnuMenu.MenuItems.Add(this.mnuBack);
            // 
            // mnuBack
            // 
            this.mnuBack.Text = Resources.Back;
            this.mnuBack.Click += new System.EventHandler(this.mnuBack_Click);
            // 
            // imgLogo
            // 
            this.imgLogo.Dock = System.Windows.Forms.DockStyle.Top;
            this.imgLogo.Image = ((System.Drawing.Image)(resources.GetObject("imgLogo.Image")));
            this.imgLogo.Location = new System.Drawing.Point(0, 0);
            this.imgLogo.Name = "imgLogo";
            this.imgLogo.Size = new System.Drawing.Size(240, 87);
            this.imgLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            // 
            // lblAbout
            // 
            this.lblAbout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblAbout.Location = new System.Drawing.Point(0, 0);
            this.lblAbout.Name = "lblAbout";
            this.lblAbout.Size = new System.Drawing.Size(240, 181);
            this.lblAbout.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // pnlMain
            // 
            this.pnlMain.Controls.Add(this.lblAbout);
            this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMain.Location = new System.Drawing.Point(0, 87);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(240, 181);
            // 
            // About
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.imgLogo);
            this.Menu = this.mnuMenu;
            this.Name = "About";
            this.Load += new System.EventHandler(this.About_Load);
            this.pnlMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
