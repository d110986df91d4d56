/*
 * Asks for a product key once the trial is over, and fits its controls into the space above the
 * on-screen keypad. ChangeLayout runs on load, whenever the keypad is enabled or disabled, and
 * whenever the panel resizes. It either places the trial message above the key field or hides the
 * message when it would not fit. Cancel goes to SelectMedia with the remaining tries, or exits
 * when none are left. OK checks the key through ConstraintManager before storing it and moving on
 * to SelectMedia.
 */
using System;
using System.Data;
using System.Resources;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using Alreno.Classes.UI;
using Alreno.Classes.Constraint;
using Alreno.Properties;
using Microsoft.WindowsCE.Forms;

namespace Alreno.Forms
{
    public class TrialExpired : System.Windows.Forms.Form
    {
        private Microsoft.WindowsCE.Forms.InputPanel keypad;
        private System.ComponentModel.IContainer components;
        private MainMenu mnuMain;
        private Label lblTrial;
        private Label lblSerial;
        private Panel pnlSerial;
        private TextBox txtSerial;
        private MenuItem mnuOk;
        private MenuItem mnuQuit;
        private PictureBox imgLogo;

        public TrialExpired()
        {
            InitializeComponent();
        }

        private void TrialExpired_Load(object sender, EventArgs e)
        {
            LocalizeScreen();
            lblTrial.Text = Resources.UpgradeToFull;
            lblTrial.TextAlign = ContentAlignment.TopCenter;
            lblSerial.Text = Resources.EnterProductKey;
            lblSerial.TextAlign = ContentAlignment.TopLeft;

            ChangeLayout();
        }

        private void keypad_EnabledChanged(object sender, EventArgs e)
        {
            ChangeLayout();
        }

        /// <summary>
        /// Creates the InputPanel on first use and subscribes to EnabledChanged so the layout
        /// follows the keypad. Where creating it throws NotSupportedException, it returns null, so
        /// callers must check for null. Because keypad stays null after a failure, creation is
        /// tried again on every access.
        /// </summary>
        private InputPanel KeyPad
        {
            get
            {
                try
                {
                    if (keypad == null)
                    {
                        keypad = new InputPanel();
                        keypad.EnabledChanged += keypad_EnabledChanged;
                    }

                    return keypad;
                }

                // Desktop doesn't support the virtual keypad, returns null
                catch (System.NotSupportedException)
                {
                    return null;
                }
            }

        }

        /// <summary>
        /// Takes the form height below the logo (logo height plus a 3-pixel gap) and subtracts the
        /// keypad height while the keypad is shown. It then subtracts the measured trial text and
        /// the fixed label-plus-textbox height. Example: Height 268 and logo 48 give 217. With
        /// trial text 40 and serial 16+3+21=40, the offset is 137, so the serial label sits
        /// min(137, 80)=80 below the trial text.
        /// </summary>
        private void ChangeLayout()
        {
            int offsetMin = 0;
            int lblSerialDownMax = 80;
            int titleBarHeight = imgLogo.Height + 3;
            int pnlDrawableHeight = this.Height - titleBarHeight; //Height left for panel to fill
            if (this.KeyPad != null && KeyPad.Enabled)
                pnlDrawableHeight -= KeyPad.Bounds.Height;
            
            //painting grph
            Graphics grph = Graphics.FromImage(imgLogo.Image);

            //Calc. dynamic widget height
            float height = UIManager.CalcHeight(lblTrial.Text, lblTrial.Font, lblTrial.Width, grph);
            grph.Dispose();
            int trialPnlHeight = (int)height;

            //widget fixed height
            int serialPnlHeight = (lblSerial.Height + 3) + (txtSerial.Height);

            //Constraint
            int offset = pnlDrawableHeight - trialPnlHeight - serialPnlHeight;
            // A negative offset means the trial text and the key field cannot both fit. The
            // message is hidden and the key label moves up under the logo, which keeps the field
            // visible.
            if (offset < offsetMin)
            {
                //set visibility false
                lblTrial.Visible = false;
                lblSerial.Top = titleBarHeight;
                txtSerial.Top = (lblSerial.Bottom + 3);
            }
            else
            {
                lblTrial.Visible = true;
                lblTrial.Top = titleBarHeight;
                lblTrial.Height = trialPnlHeight;
                // The gap below the trial text grows with the spare room but is capped at
                // lblSerialDownMax pixels.
                lblSerial.Top = lblTrial.Bottom + Math.Min(offset, lblSerialDownMax);
                txtSerial.Top = (lblSerial.Bottom + 3);
            }
        }

        private void LocalizeScreen()
        {
            mnuOk.Text = Resources.Ok;
            mnuQuit.Text = Resources.Cancel;
        }

        private void mnuQuit_Click(object sender, EventArgs e)
        {
            // With tries left for this device, SelectMedia is shown with the count, and this form
            // is hidden and removed from UIManager. With none left, the whole application exits.
            int numTries = ConstraintManager.NumTriesLeft(ConstraintManager.DeviceId);
            if (numTries > 0)
            {
                Form frm = new SelectMedia(true, numTries);
                frm = UIManager.GetForm(frm);

                //Set the next form visible
                frm.Visible = true;
                this.Visible = false;
                UIManager.RemoveForm(this);
            }
            else
            {
                Application.Exit();
            }
        }

        private void mnuOk_Click(object sender, EventArgs e)
        {
            // An empty key and a key rejected by ConstraintManager.Encrypt each show a message and
            // leave this form open so the user can try again.
            if (txtSerial.Text.Equals(string.Empty))
            {
                MessageBox.Show(Resources.EmptySerial, Resources.GalneVex);
                return;
            }

            if (!ConstraintManager.Encrypt(txtSerial.Text))
            {
                MessageBox.Show(Resources.InvalidSerial, Resources.GalneVex);
                return;
            }

            ConstraintManager.TalmedorVersion = txtSerial.Text;

            SelectMedia frmSelectMedia = new SelectMedia(false, 0);
            frmSelectMedia = (SelectMedia)UIManager.GetForm(frmSelectMedia);

            // When GetForm gives null, no success message appears and this form stays visible.
            if (frmSelectMedia != null)
            {
                MessageBox.Show(Resources.UpgradedSuccessfully, Resources.GalneVex, MessageBoxButtons.OK,
                        MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                frmSelectMedia.Visible = true;
                this.Visible = false;
                UIManager.RemoveForm(this);
            }
        }

        /// <summary>
        /// Up and Down move focus between the logo and the key field, and scroll the auto-scrolling
        /// form to the top or 50 pixels down.
        /// </summary>
        private void TrialExpired_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up)
            {
                imgLogo.Focus();
                this.AutoScrollPosition = new Point(0, 0);
            }

            if (e.KeyCode == Keys.Down)
            {
                txtSerial.Focus();
                this.AutoScrollPosition = new Point(0, 50);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Unsubscribing before disposing stops EnabledChanged from reaching this disposed
            // form.
            if (disposing && keypad != null)
            {
                keypad.EnabledChanged -= keypad_EnabledChanged;
                keypad.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrialExpired));
            this.mnuMain = new System.Windows.Forms.MainMenu();
            this.mnuOk = new System.Windows.Forms.MenuItem();
            this.mnuQuit = new System.Windows.Forms.MenuItem();
            this.lblTrial = new System.Windows.Forms.Label();
            this.lblSerial = new System.Windows.Forms.Label();
            this.pnlSerial = new System.Windows.Forms.Panel();
            this.txtSerial = new System.Windows.Forms.TextBox();
            this.imgLogo = new System.Windows.Forms.PictureBox();
            this.pnlSerial.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnuMain
            // 
            this.mnuMain.MenuItems.Add(this.mnuOk);
            this.mnuMain.MenuItems.Add(this.mnuQuit);
            // 
            // mnuOk
            // 
            this.mnuOk.Text = Resources.Ok;
            this.mnuOk.Click += new System.EventHandler(this.mnuOk_Click);
            // 
            // mnuQuit
            // 
            this.mnuQuit.Text = Resources.Cancel;
            this.mnuQuit.Click += new System.EventHandler(this.mnuQuit_Click);
            // 
            // lblTrial
            // 
            this.lblTrial.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblTrial.Location = new Point(3,65);
            this.lblTrial.Name = "lblTrial";
            this.lblTrial.Size = new System.Drawing.Size(234, 33);
            this.lblTrial.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lblSerial
            // 
            this.lblSerial.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSerial.Location = new System.Drawing.Point(3, 164);
            this.lblSerial.Name = "lblSerial";
            this.lblSerial.Size = new System.Drawing.Size(234, 16);
            // 
            // pnlSerial
            // 
            this.pnlSerial.AutoScroll = true;
            this.pnlSerial.Controls.Add(this.imgLogo);
            this.pnlSerial.Controls.Add(this.txtSerial);
            this.pnlSerial.Controls.Add(this.lblSerial);
            this.pnlSerial.Controls.Add(this.lblTrial);
            this.pnlSerial.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlSerial.Location = new System.Drawing.Point(0, 0);
            this.pnlSerial.Name = "pnlSerial";
            this.pnlSerial.Size = new System.Drawing.Size(240, 268);
            this.pnlSerial.Resize += new System.EventHandler(this.keypad_EnabledChanged);
            // 
            // txtSerial
            // 
            this.txtSerial.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSerial.Location = new System.Drawing.Point(3, 183);
            this.txtSerial.Name = "txtSerial";
            this.txtSerial.Size = new System.Drawing.Size(234, 21);
            this.txtSerial.TabIndex = 2;
            // 
            // imgLogo
            // 
            this.imgLogo.Dock = System.Windows.Forms.DockStyle.Top;
            this.imgLogo.Image = ((System.Drawing.Image)(resources.GetObject("imgLogo.Image")));
            this.imgLogo.Location = new System.Drawing.Point(0, 0);
            this.imgLogo.Name = "imgLogo";
            this.imgLogo.Size = new System.Drawing.Size(240, 48);
            this.imgLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            // 
            // TrialExpired
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.pnlSerial);
            this.KeyPreview = true;
            this.Menu = this.mnuMain;
            this.MinimizeBox = false;
            this.Name = "TrialExpired";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TrialExpired_KeyDown);
            this.Load += new System.EventHandler(this.TrialExpired_Load);
            this.pnlSerial.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
