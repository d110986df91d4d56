/*
 * Final screen after a successful build. It shows the saved file's full path as a link that opens
 * the file through the shell, and offers a return to media selection or an exit. On Load,
 * PlaceControls first positions the controls and stores the path in the link's Tag, then
 * LocalizeScreen fills in the texts and measures the path. If the path is too wide for the form, a
 * space is inserted before its last separator so the label can wrap, and OnResize repeats that
 * check whenever the form changes size.
 */
using System;
using System.Windows.Forms;
using System.IO;

using Alreno.Properties;
using Alreno.Classes.UI;
using Alreno.Classes;
using Alreno.Controls;
using System.Diagnostics;
using System.Drawing;

namespace Alreno.Forms
{
    /// <summary>
    /// Last screen to be shown if the talmedor was actually run the make process and success
    /// </summary>
    public class MakeAnother : Form
    {
        //Absolute file path where talmedor is generated
        private String absFilePath = String.Empty;

        //File path where talmedor is generated (without the talmedor file name)
        private String folderPath = String.Empty;
        //Filename of generate talmedor (without extension)
        private String fileName = String.Empty;

        #region Designer

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MainMenu mnuMain;
        private System.Windows.Forms.MenuItem mnuYes;
        private System.Windows.Forms.MenuItem mnuQuit;
        private System.Windows.Forms.Label lblSuccess;
        private System.Windows.Forms.LinkLabel lnkFolder;
        private System.Windows.Forms.Label lblAnother;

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
            this.mnuMain = new System.Windows.Forms.MainMenu();
            this.mnuYes = new System.Windows.Forms.MenuItem();
            this.mnuQuit = new System.Windows.Forms.MenuItem();
            this.lblSuccess = new System.Windows.Forms.Label();
            this.lnkFolder = new System.Windows.Forms.LinkLabel();
            this.lblAnother = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mnuMain
            // 
            this.mnuMain.MenuItems.Add(this.mnuYes);
            this.mnuMain.MenuItems.Add(this.mnuQuit);
            // 
            // mnuYes
            // 
            this.mnuYes.Text = "";
            this.mnuYes.Click += new System.EventHandler(this.mnuYes_Click);
            // 
            // mnuQuit
            // 
            this.mnuQuit.Text = "";
            this.mnuQuit.Click += new System.EventHandler(this.mnuQuit_Click);
            // 
            // lblSuccess
            // 
            this.lblSuccess.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSuccess.Location = new System.Drawing.Point(0, 0);
            this.lblSuccess.Name = "lblSuccess";
            this.lblSuccess.Size = new System.Drawing.Size(240, 80);
            this.lblSuccess.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lnkFolder
            // 
            this.lnkFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lnkFolder.Location = new System.Drawing.Point(41, 127);
            this.lnkFolder.Name = "lnkFolder";
            this.lnkFolder.Size = new System.Drawing.Size(151, 46);
            this.lnkFolder.TabIndex = 1;
            this.lnkFolder.TabStop = false;
            this.lnkFolder.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.lnkFolder.Click += new System.EventHandler(this.lnkFolder_Click);
            // 
            // lblAnother
            // 
            this.lblAnother.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lblAnother.Location = new System.Drawing.Point(0, 209);
            this.lblAnother.Name = "lblAnother";
            this.lblAnother.Size = new System.Drawing.Size(240, 59);
            // 
            // MakeAnother
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblAnother);
            this.Controls.Add(this.lnkFolder);
            this.Controls.Add(this.lblSuccess);
            this.Menu = this.mnuMain;
            this.Name = "MakeAnother";
            this.Load += new System.EventHandler(this.MakeAnother_Load);
            this.ResumeLayout(false);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The full path is kept for the link text and Tag; the directory and bare name are split
        /// off with Path at construction.
        /// </summary>
        public MakeAnother(String filePath)
        {
            InitializeComponent();
            this.folderPath = Path.GetDirectoryName(filePath);
            this.fileName = Path.GetFileNameWithoutExtension(filePath);
            this.absFilePath = filePath;
        }

        #endregion

        #region Localization

        private void LocalizeScreen()
        {
            this.lblSuccess.Text = Resources.SavedSuccessfully;
            this.lblAnother.Text = Resources.MakeAnother;
            this.mnuYes.Text = Resources.Yes;
            this.mnuQuit.Text = Resources.Exit;
            this.lnkFolder.Text = this.absFilePath;

            // The width is measured after Text is set, against the form width less a 30 px margin,
            // the same test ChangeLayout uses.
            int lnkWidth = (int)UIManager.CalcWidth(this.lnkFolder.Text, this.lnkFolder.Font, this);

            if ( lnkWidth >= this.Bounds.Width - 30 )
            {
                this.lnkFolder.Height = this.lnkFolder.Height * 2;
                // A path made of a directory D and a last part <separator>name becomes D, a space,
                // then <separator>name, which gives the label a break point; the doubled height,
                // 46 to 92 from the designer, leaves room for the second line. This relies on the
                // path containing Constants.SEPARATOR.
                this.lnkFolder.Text = this.absFilePath.Substring(0, this.absFilePath.LastIndexOf(Constants.SEPARATOR)) + " " + this.absFilePath.Substring(this.absFilePath.LastIndexOf(Constants.SEPARATOR));
            }
        }

        #endregion

        protected override void OnResize(EventArgs e)
        {
            this.ChangeLayout();
            base.OnResize(e);
        }

        private void ChangeLayout()
        {
            int lnkWidth = (int)UIManager.CalcWidth(this.lnkFolder.Text, this.lnkFolder.Font, this);

            // Unlike LocalizeScreen this leaves the height alone and rebuilds the text from
            // absFilePath each time, so a wider form turns the split text back into the plain
            // path.
            if ( lnkWidth >= this.Bounds.Width - 30 )
            {
                this.lnkFolder.Text = this.absFilePath.Substring(0, this.absFilePath.LastIndexOf(Constants.SEPARATOR)) + " " + this.absFilePath.Substring(this.absFilePath.LastIndexOf(Constants.SEPARATOR));
            }
            else
            {
                this.lnkFolder.Text = this.absFilePath;
            }
        }

        private void PlaceControls()
        {
            this.lblSuccess.Location = new Point(5, 30);
            this.lblSuccess.Height = 30;
            this.lblSuccess.TextAlign = ContentAlignment.TopCenter;
            this.lblSuccess.Width = this.Width - 30;

            this.lnkFolder.Width = this.Width - 30;
            // The success label's bottom is 30 + 30 = 60, so the link sits 10 px under it at y 70.
            this.lnkFolder.Location = new Point(15, this.lblSuccess.Bottom + 10);
            this.lnkFolder.TextAlign = ContentAlignment.TopCenter;
            this.lnkFolder.TabStop = true;
            // lnkFolder_Click reads the path back from Tag, so the link relies on Load having run
            // PlaceControls.
            this.lnkFolder.Tag = this.absFilePath;

            this.lblAnother.TextAlign = ContentAlignment.TopCenter;
            this.lblAnother.Location = new Point(5, this.lnkFolder.Location.Y + 30);
            this.lblAnother.Font = Helper.DefaultFont;
            this.lblAnother.Height = 20;
            this.lblAnother.Width = this.Width - 10;
            // This later assignment replaces the position set just above, pinning the label 50 px
            // above the form's bottom edge.
            this.lblAnother.Location = new Point(0, this.Height - 50);
        }

        #region Event Listeners

        private void lnkFolder_Click(object sender, EventArgs e)
        {
            LinkLabel lnkLabel = null;

            //the function can be called who owns the LinkLabel control
            if (sender is LinkLabel)
            {
                lnkLabel = (LinkLabel)sender;

                Process process = new Process();

                process.StartInfo.FileName = lnkLabel.Tag.ToString();
                // With UseShellExecute and the Open verb the shell picks the program registered
                // for the file's type; Dispose afterwards releases the Process object, not the
                // launched program.
                process.StartInfo.Verb = "Open";

                process.StartInfo.UseShellExecute = true;
                process.Start();
                process.Dispose();
            }
        }

        private void MakeAnother_Load(object sender, EventArgs e)
        {
            // PlaceControls sets positions and the Tag first; LocalizeScreen then sets the texts
            // and measures the link against the form width.
            this.PlaceControls();
            this.LocalizeScreen();
        }

        private void mnuYes_Click(object sender, EventArgs e)
        {
            // Returns to the registered SelectMedia form with its selection cleared and drops this
            // form from UIManager; if no SelectMedia form is registered, the click does nothing.
            SelectMedia form = (SelectMedia)UIManager.GetForm(Constants.FORM_SELECT_MEDIA);

            if (form != null)
            {
                form.Visible = true;
                form.ClearAllSelection();
                this.Visible = false;

                UIManager.RemoveForm(this);
            }
        }

        private void mnuQuit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        #endregion
    }
}
