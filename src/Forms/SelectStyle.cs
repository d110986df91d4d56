/*
 * Lets the user pick a style with the arrow keys and then builds the output on a worker thread,
 * showing progress and offering a Stop action in place of Next. mnuNext_Click checks the media,
 * music and style files, marks the shared callback status STARTED and starts StartMakeTalmedor,
 * which calls the engine steps in order and halts at the first failure or stop request. The status
 * on TalmedorManager.callback is shared between the two threads: Stop and an incoming phone call
 * set it to STOPED, and the worker checks it between steps. A timer polls progress on the UI
 * thread; on success the finished event switches to the player form, and the worker always ends by
 * marshalling MakingTalmedorStopped back to the UI thread to restore the menus.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Status;

using Alreno.Properties;
using Alreno.Classes;
using Alreno.Classes.Media;
using Alreno.Classes.UI;
using Alreno.Classes.Talmedor;
using Alreno.Classes.Error;
using Alreno.Controls;
using System.Threading;
using System.IO;

namespace Alreno.Forms
{
    /// <summary>
    /// The screen where user can select talmedor style.
    /// </summary>
    public class SelectStyle : Form
    {
        //Result code of a successful talmedor call.
        private const int TALMEDOR_SUCCESS = 0;

        //Result code when the engine runs out of memory.
        private const int E_OUTOFMEMORY = unchecked((int)0x8007000E);

        /// <summary>
        /// Working copy of talmedorSettings.SelectedStyle, re-read from the settings at Load and at
        /// each key press before it is moved.
        /// </summary>
        private int selectedIndex;

        //Flag to indicate the talmedor is in progress or not.
        private bool isMaking = false;

        //Register for incoming call.
        private SystemState incomingCall;

        #region Delegates

        /// <summary>
        /// StartMakeTalmedor raises both events from the worker thread, so handlers that touch
        /// controls must marshal to the UI thread.
        /// </summary>
        public delegate void FinishedMakeTalmedorEvent();
        public delegate void StartMakeTalmedorEvent(List<string> selectedMedia);

        #endregion

        #region Events

        public event StartMakeTalmedorEvent StartMakeTalmedorHandler;
        public event FinishedMakeTalmedorEvent FinishedMakeTalmedorHandler;

        #endregion

        #region Designer

        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.MainMenu mnuSelectStyle;
        public System.Windows.Forms.MenuItem mnuNext;
        private System.Windows.Forms.MenuItem mnuMenu;
        private System.Windows.Forms.MenuItem mnuBack;
        private System.Windows.Forms.MenuItem mnuChangeMusic;
        private System.Windows.Forms.MenuItem mnuOptions;
        private System.Windows.Forms.MenuItem mnuAbout;
        private Alreno.Controls.Ctl_SelectStyle selectStyles1;
        private System.Windows.Forms.MenuItem mnuExit;
        private System.Windows.Forms.Timer timerProgress;
        private Alreno.Controls.Ctl_ProgressBar ctl_ProgressBar;
        private System.Windows.Forms.Label lblMake;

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
            this.mnuSelectStyle = new System.Windows.Forms.MainMenu();
            this.mnuNext = new System.Windows.Forms.MenuItem();
            this.mnuMenu = new System.Windows.Forms.MenuItem();
            this.mnuBack = new System.Windows.Forms.MenuItem();
            this.mnuChangeMusic = new System.Windows.Forms.MenuItem();
            this.mnuOptions = new System.Windows.Forms.MenuItem();
            this.mnuAbout = new System.Windows.Forms.MenuItem();
            this.mnuExit = new System.Windows.Forms.MenuItem();
            this.timerProgress = new System.Windows.Forms.Timer();
            this.lblMake = new System.Windows.Forms.Label();
            this.ctl_ProgressBar = new Alreno.Controls.Ctl_ProgressBar();
            this.selectStyles1 = new Alreno.Controls.Ctl_SelectStyle();
            this.SuspendLayout();
            // 
            // mnuSelectStyle
            // 
            this.mnuSelectStyle.MenuItems.Add(this.mnuNext);
            this.mnuSelectStyle.MenuItems.Add(this.mnuMenu);
            // 
            // mnuNext
            // 
            this.mnuNext.Text = "";
            this.mnuNext.Click += new System.EventHandler(this.mnuNext_Click);
            // 
            // mnuMenu
            // 
            this.mnuMenu.MenuItems.Add(this.mnuBack);
            this.mnuMenu.MenuItems.Add(this.mnuChangeMusic);
            this.mnuMenu.MenuItems.Add(this.mnuOptions);
            this.mnuMenu.MenuItems.Add(this.mnuAbout);
            this.mnuMenu.MenuItems.Add(this.mnuExit);
            this.mnuMenu.Text = "";
            // 
            // mnuBack
            // 
            this.mnuBack.Text = "";
            this.mnuBack.Click += new System.EventHandler(this.mnuBack_Click);
            // 
            // mnuChangeMusic
            // 
            this.mnuChangeMusic.Text = "";
            this.mnuChangeMusic.Click += new System.EventHandler(this.mnuChangeMusic_Click);
            // 
            // mnuOptions
            // 
            this.mnuOptions.Text = "";
            this.mnuOptions.Click += new System.EventHandler(this.mnuOptions_Click);
            // 
            // mnuAbout
            // 
            this.mnuAbout.Text = "";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Text = "";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // timerProgress
            // 
            this.timerProgress.Tick += new System.EventHandler(this.timerProgress_Tick);
            // 
            // lblMake
            // 
            this.lblMake.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lblMake.Location = new System.Drawing.Point(0, 252);
            this.lblMake.Name = "lblMake";
            this.lblMake.Size = new System.Drawing.Size(240, 16);
            this.lblMake.Visible = false;
            // 
            // ctl_ProgressBar
            // 
            this.ctl_ProgressBar.BackColor = System.Drawing.Color.White;
            this.ctl_ProgressBar.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ctl_ProgressBar.ForeColor = System.Drawing.Color.White;
            this.ctl_ProgressBar.Location = new System.Drawing.Point(87, 254);
            this.ctl_ProgressBar.Name = "ctl_ProgressBar";
            this.ctl_ProgressBar.Size = new System.Drawing.Size(150, 12);
            this.ctl_ProgressBar.TabIndex = 1;
            this.ctl_ProgressBar.Visible = false;
            // 
            // selectStyles1
            // 
            this.selectStyles1.AutoScroll = true;
            this.selectStyles1.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.selectStyles1.BackColor = System.Drawing.Color.Transparent;
            this.selectStyles1.Location = new System.Drawing.Point(0, 0);
            this.selectStyles1.Name = "selectStyles1";
            this.selectStyles1.Size = new System.Drawing.Size(240, 268);
            this.selectStyles1.TabIndex = 0;
            // 
            // SelectStyle
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.ctl_ProgressBar);
            this.Controls.Add(this.lblMake);
            this.Controls.Add(this.selectStyles1);
            this.KeyPreview = true;
            this.Menu = this.mnuSelectStyle;
            this.Name = "SelectStyle";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmSelectStyle_KeyDown);
            this.Load += new System.EventHandler(this.SelectStyle_Load);
            this.ResumeLayout(false);
        }

        #endregion

        #region Constructor

        public SelectStyle()
        {
            InitializeComponent();

            //Display all the styles.
            this.selectStyles1.GetStyles();

            // Raised when the incoming caller number changes; held in a field so the subscription
            // lasts as long as the form.
            this.incomingCall = new SystemState(SystemProperty.PhoneIncomingCallerNumber);
            this.incomingCall.Changed += new ChangeEventHandler(incomingCall_Changed);

            this.StartMakeTalmedorHandler += TalmedorManager.progressManager.StartMakeTalmedorEvent;
            this.FinishedMakeTalmedorHandler += TalmedorManager.progressManager.FinishedMakeTalmedorEvent;
            // Added after the progress manager's handler, and multicast delegates run in
            // subscription order, so progress is finalized before the switch to the player.
            this.FinishedMakeTalmedorHandler += talmedorManager_FinishedAddMediaHandler;

            // These subscribe to the shared TalmedorManager instance, so each SelectStyle
            // constructed adds another pair of subscriptions.
            TalmedorManager.TalmedorManagerInstance.StartAddMediaHandler += TalmedorManager.progressManager.StartAddMediaEvent;
            TalmedorManager.TalmedorManagerInstance.FinishedAddMediaHandler += TalmedorManager.progressManager.FinishedAddMediaEvent;
        }

        #endregion

        #region Resize Screen

        protected override void OnResize(EventArgs e)
        {
            this.ChangeLayout();
            base.OnResize(e);
        }

        /// <summary>
        /// Change the layout during resized.
        /// </summary>
        private void ChangeLayout()
        {
            this.selectStyles1.Width = this.Width;
            this.selectStyles1.Height = this.Height;

            this.lblMake.Width = this.Width;
            this.lblMake.Location = new System.Drawing.Point(0, this.Height - this.lblMake.Height);

            // The bar starts 10 px right of the label's measured text and ends 3 px before the
            // right edge: for Width 240 and text 100 px wide, Left is 110 and Width is 240 - 110 -
            // 3 = 127.
            int x = (int)UIManager.CalcWidth(this.lblMake.Text, this.lblMake.Font, this);

            this.ctl_ProgressBar.Location = new System.Drawing.Point(x + 10, this.Height - this.ctl_ProgressBar.Height - 2);
            this.ctl_ProgressBar.Width = this.Width - this.ctl_ProgressBar.Left - 3;
        }

        #endregion

        /// <summary>
        /// Incoming call event listener.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void incomingCall_Changed(object sender, Microsoft.WindowsMobile.Status.ChangeEventArgs args)
        {
            // A call during a build only sets the stop flag. The build thread notices it at its
            // next status check, and MakingTalmedorStopped then restores the menu.
            if (isMaking)
            {
                this.BeginStopMakingTalmedor();
                // This undoes the disable in BeginStopMakingTalmedor, so the menu item stays
                // enabled while the stop takes effect.
                this.mnuNext.Enabled = true;
            }
        }

        private void talmedorManager_FinishedAddMediaHandler()
        {
            // Invoke runs DisplayPlayer on the UI thread and blocks the worker until it returns.
            this.Invoke(new EventHandler(this.DisplayPlayer));
        }

        /// <summary>
        /// Switch to Player screen to preview generated talmedor.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayPlayer(object sender, EventArgs e)
        {
            // A stop that arrives after TalmedorMake finished leaves the status STOPED, and the
            // player is then not shown.
            if (TalmedorManager.callback.TalmedorStatus == TalmedorStatus.STARTED)
            {
                // Fills the bar even if the last poll read less, and stops polling before this
                // form is hidden.
                this.ctl_ProgressBar.Value = this.ctl_ProgressBar.Maximum;

                this.timerProgress.Enabled = false;

                // Reuses the registered player form; otherwise a new one is passed to
                // UIManager.GetForm.
                TalmedorPlayer playerForm = (TalmedorPlayer)UIManager.GetForm(Constants.FORM_TALMEDOR_PLAYER);

                if (playerForm == null)
                    playerForm = (TalmedorPlayer)UIManager.GetForm(new TalmedorPlayer());

                // These static flags are reset so the new result counts as neither played nor
                // saved.
                TalmedorPlayer.isPlayed = false;
                TalmedorPlayer.isSaved = false;

                playerForm.Visible = true;
                playerForm.Focus();
                this.Visible = false;
            }
        }

        #region Localization

        private void LocalizeScreen()
        {
            this.mnuNext.Text = Resources.Next;
            this.mnuMenu.Text = Resources.Menu;
            this.mnuOptions.Text = Resources.Options;
            this.mnuAbout.Text = Resources.About;
            this.mnuExit.Text = Resources.Exit;
            this.mnuBack.Text = Resources.Back;
            this.mnuChangeMusic.Text = Resources.ChangeMusic;
            this.lblMake.Text = Resources.MakingTalmedor;
        }

        #endregion

        #region Making Talmedor

        private void BeginStopMakingTalmedor()
        {
            // Stopping is cooperative. StartMakeTalmedor checks this flag between engine calls, so a
            // call already running still finishes.
            TalmedorManager.callback.TalmedorStatus = TalmedorStatus.STOPED;

            // Disabling Next keeps the user from pressing Stop again until MakingTalmedorStopped
            // re-enables it.
            this.mnuNext.Enabled = false;
        }

        private void MakingTalmedorStopped(object sender, EventArgs e)
        {
            // Runs on the UI thread from the worker's finally block after success, failure, stop
            // or exception; on success DisplayPlayer has already hidden this form, and this resets
            // the menus to Next for the next visit.
            this.timerProgress.Enabled = false;

            this.ctl_ProgressBar.Visible = false;
            this.ctl_ProgressBar.Value = this.ctl_ProgressBar.Minimum;

            this.lblMake.Visible = false;
            this.isMaking = false;

            this.mnuNext.Text = Resources.Next;
            this.mnuNext.Enabled = true;
            this.mnuMenu.Enabled = true;
        }

        /// <summary>
        /// Runs on a worker thread. Each engine step runs only while the last result was
        /// TALMEDOR_SUCCESS and no stop was requested, so the first failure skips every later step.
        /// </summary>
        private unsafe void StartMakeTalmedor()
        {
            // Set once TalmedorClose has run in the failure branch, so the catch block does not
            // close the engine a second time.
            bool isClosed = false;
            try
            {
                try
                {
                    if (this.StartMakeTalmedorHandler != null)
                    {
                        // Raised before any engine call, so the progress manager receives the
                        // media list first.
                        this.StartMakeTalmedorHandler(MediaManager.talmedorSettings.SelectedMedia);
                    }

                    int savedIndex = MediaManager.talmedorSettings.SelectedStyle;
                    Style style = MediaManager.MediaManagerInstance().AvailableStyles[savedIndex];
                    this.selectStyles1.Music = style.MusicPath;

                    // This value is always replaced by TalmedorInit before it is read.
                    int hr = Constants.DEFAULT_VALUE;

                    hr = TalmedorManager.TalmedorManagerInstance.TalmedorInit();
                    Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "StartMakeTalmedor()", "TalmedorInit, hr = " + hr);

                    if (hr == TALMEDOR_SUCCESS && TalmedorManager.callback.TalmedorStatus != TalmedorStatus.STOPED)
                    {
                        hr = TalmedorManager.TalmedorManagerInstance.TalmedorAddMediaFileUnicode();
                        Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "StartMakeTalmedor()", "TalmedorAddMediaFileUnicode, hr = " + hr);
                    }

                    // If the style file is missing, this step is skipped with hr still
                    // TALMEDOR_SUCCESS; mnuNext_Click already checked that the file existed.
                    if (hr == TALMEDOR_SUCCESS && TalmedorManager.callback.TalmedorStatus != TalmedorStatus.STOPED && File.Exists(style.Msd))
                    {
                        // The whole file is read into memory and pinned with fixed so the engine
                        // gets a stable pointer plus its byte length; the pointer is valid only
                        // inside the fixed block.
                        FileStream fs = new FileStream(style.Msd, FileMode.Open);
                        Byte[] b = new Byte[fs.Length];
                        fs.Read(b, 0, (int)fs.Length);
                        fs.Close();

                        fixed (Byte* p = b)
                        {
                            hr = TalmedorManager.TalmedorManagerInstance.TalmedorSetStyle(style.Folder, (IntPtr)p, b.Length);
                            Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "StartMakeTalmedor()", "TalmedorSetStyle, hr = " + hr);
                        }
                    }

                    if (hr == TALMEDOR_SUCCESS && TalmedorManager.callback.TalmedorStatus != TalmedorStatus.STOPED)
                    {
                        // The four parameters go in order: output frame height and width, then
                        // input height and width. Each nested call runs only if the previous one
                        // succeeded, so hr ends as the first failing code or as success, and one
                        // log line records it.
                        if ((hr = TalmedorManager.TalmedorManagerInstance.TalmedorSetParam((int)WLibWrapper.TALMEDOR_PARAM_TYPE.TALMEDOR_PARAM_FRAME_HEIGHT, Constants.SIZE_QCIF_HEIGHT)) == TALMEDOR_SUCCESS)
                        {
                            if ((hr = TalmedorManager.TalmedorManagerInstance.TalmedorSetParam((int)WLibWrapper.TALMEDOR_PARAM_TYPE.TALMEDOR_PARAM_FRAME_WIDTH, Constants.SIZE_QCIF_WIDTH)) == TALMEDOR_SUCCESS)
                            {
                                if ((hr = TalmedorManager.TalmedorManagerInstance.TalmedorSetParam((int)WLibWrapper.TALMEDOR_PARAM_TYPE.TALMEDOR_PARAM_INPUT_HEIGHT, Constants.TALMEDOR_MEDIA_HEIGHT)) == TALMEDOR_SUCCESS)
                                {
                                    hr = TalmedorManager.TalmedorManagerInstance.TalmedorSetParam((int)WLibWrapper.TALMEDOR_PARAM_TYPE.TALMEDOR_PARAM_INPUT_WIDTH, Constants.TALMEDOR_MEDIA_WIDTH);
                                }
                            }
                        }

                        Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "StartMakeTalmedor()", "TalmedorSetParam, hr = " + hr);
                    }

                    if (hr == TALMEDOR_SUCCESS && TalmedorManager.callback.TalmedorStatus != TalmedorStatus.STOPED)
                    {
                        hr = TalmedorManager.TalmedorManagerInstance.TalmedorMake();
                        Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "StartMakeTalmedor()", "TalmedorMake, hr = " + hr);
                    }

                    // Reached on an engine failure or on a stop, including a stop set after
                    // TalmedorMake returned.
                    if (hr != TALMEDOR_SUCCESS || TalmedorManager.callback.TalmedorStatus == TalmedorStatus.STOPED)
                    {
                        // E_OUTOFMEMORY ends the application; any other failure shows an error
                        // only when no stop was requested, so a user's stop closes quietly.
                        if (hr == E_OUTOFMEMORY)
                        {
                            MessageBox.Show(Resources.OutOfMemory, Resources.GalneVex);
                            Application.Exit();
                        }
                        else
                        {
                            if (TalmedorManager.callback.TalmedorStatus != TalmedorStatus.STOPED)
                              MessageBox.Show(Resources.ErrorMakeTalmedor, Resources.GalneVex);
                        }

                        // Closes the engine on the failure and stop path; the return still runs
                        // the finally block.
                        TalmedorManager.TalmedorManagerInstance.TalmedorClose();
                        isClosed = true;
                        return;
                    }

                    // On success the engine is not closed here; the finished handlers update
                    // progress and then switch to the player.
                    if (this.FinishedMakeTalmedorHandler != null)
                    {
                        this.FinishedMakeTalmedorHandler();
                    }
                }
                catch (Exception ex)
                {
                    // A NullReferenceException is reported with the out-of-memory message. Both
                    // branches call Application.Exit, after which the engine is closed if the
                    // failure branch had not already done so.
                    if (ex is OutOfMemoryException || ex is System.NullReferenceException)
                    {
                        MessageBox.Show(Resources.OutOfMemory, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        Application.Exit();
                    }
                    else
                    {
                        MessageBox.Show(Resources.GenericErrorMessage, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        Application.Exit();
                    }

                    if (!isClosed)
                    {
                        TalmedorManager.TalmedorManagerInstance.TalmedorClose();
                    }
                }
            }
            finally
            {
                // The finally block restores the UI on every path; Invoke blocks this thread until
                // MakingTalmedorStopped has finished.
                this.Invoke(new EventHandler(this.MakingTalmedorStopped));
            }
        }

        #endregion

        public void ResetHighlighter()
        {
            // -1 means no style has been chosen; the first style is then saved as the choice and
            // highlighted.
            if (MediaManager.talmedorSettings.SelectedStyle == -1)
            {
                MediaManager.talmedorSettings.SelectedStyle = 0;

                this.selectStyles1.Highlight(0);
            }
            else
            {
                this.selectStyles1.Highlight(MediaManager.talmedorSettings.SelectedStyle);
            }
        }

        #region Event Listeners

        private void SelectStyle_Load(object sender, EventArgs e)
        {
            this.LocalizeScreen();

            // Read before ResetHighlighter, so it may still be -1 here; the first key press reads
            // the settings again.
            this.selectedIndex = MediaManager.talmedorSettings.SelectedStyle;

            this.ResetHighlighter();
        }

        /// <summary>
        /// Up and Down reach frmSelectStyle_KeyDown, as on the device, before the desktop's focus
        /// navigation can take them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Up || keyData == Keys.Down)
            {
                // Returning true marks the key handled, so the KeyDown event is not raised for it
                // a second time.
                this.frmSelectStyle_KeyDown(this, new KeyEventArgs(keyData));
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void frmSelectStyle_KeyDown(object sender, KeyEventArgs e)
        {
            // Reading the settings on every key picks up a style chosen elsewhere since the last
            // press.
            this.selectedIndex = MediaManager.talmedorSettings.SelectedStyle;

            if (e.KeyCode == Keys.Up)
            {
                // Moves stay within 0 to MaxStyles - 1: with 5 styles, Down at index 4 stays at 4
                // and Up at 0 stays at 0.
                if (this.selectedIndex > 0)
                {
                    this.selectedIndex--;
                }
            }

            if (e.KeyCode == Keys.Down)
            {
                int maxStyles = this.selectStyles1.MaxStyles;
                if (this.selectedIndex < maxStyles - 1)
                {
                    this.selectedIndex++;
                }
            }

            if (e.KeyCode == Keys.Return)
            {
                // Return saves the index and acts as a press of the Next item, which starts a
                // build or, while one runs, requests a stop.
                MediaManager.talmedorSettings.SelectedStyle = this.selectedIndex;

                this.mnuNext_Click(this.mnuNext, e);
            }

            // Every key, including ones not handled above, re-saves and re-highlights the current
            // style and sets its music.
            MediaManager.talmedorSettings.SelectedStyle = this.selectedIndex;

            this.selectStyles1.Highlight(this.selectedIndex);
            this.selectStyles1.Music = Ctl_SelectStyle.styleList[MediaManager.talmedorSettings.SelectedStyle].MusicPath;
        }

        private void timerProgress_Tick(object sender, EventArgs e)
        {
            // Polled on the UI thread; the value is truncated when assigned, so 99.7 shows as 99.
            double p = TalmedorManager.progressManager.GetProgress();

            if (p < this.ctl_ProgressBar.Maximum)
            {
                this.ctl_ProgressBar.Value = (int)p;
            }
            else if (p >= this.ctl_ProgressBar.Maximum)
            {
                this.ctl_ProgressBar.Value = (int)p;

                // At full progress Stop is disabled, matching mnuNext_Click, which ignores Stop
                // once the bar has reached its maximum.
                if (this.mnuNext.Enabled)
                {
                    this.mnuNext.Enabled = false;
                }
            }
        }

        private void mnuBack_Click(object sender, EventArgs e)
        {
            // If no SelectMedia form is registered, the click does nothing.
            SelectMedia selectMediaForm = (SelectMedia)UIManager.GetForm(Constants.FORM_SELECT_MEDIA);

            if (selectMediaForm != null)
            {
                selectMediaForm.Visible = true;
                this.Visible = false;
            }
        }

        private void mnuNext_Click(object sender, EventArgs e)
        {
            // The handler branches on the menu text, which is toggled between Next and Stop here
            // and in MakingTalmedorStopped; key presses reach it with mnuNext as the sender.
            MenuItem mnu = (MenuItem)sender;

            if (mnu.Text.Equals(Resources.Next))
            {
                // Checks run in order, and each failed one returns before any state changes: media
                // present, music chosen, music file present, style file present.
                MediaManager.talmedorSettings.SelectedMedia = MediaManager.MediaManagerInstance().ValidatedMediaFiles;

                if (MediaManager.talmedorSettings.SelectedMedia.Count == 0)
                {
                    MessageBox.Show(Resources.NoMediaForTalmedor, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    return;
                }

                if (MediaManager.talmedorSettings.SelectedMusic == null || MediaManager.talmedorSettings.SelectedMusic.Equals(String.Empty))
                {
                    MessageBox.Show(Resources.NoMusicSelected, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    return;
                }

                if (!File.Exists(MediaManager.talmedorSettings.SelectedMusic))
                {
                    MessageBox.Show(Resources.NoMusicFound, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    return;
                }

                Style style = MediaManager.MediaManagerInstance().AvailableStyles[MediaManager.talmedorSettings.SelectedStyle];
                if (!File.Exists(style.Msd))
                {
                    MessageBox.Show(Resources.StyleNotFound, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    return;
                }

                // With the menu disabled, Back, Options, About, Change Music and Exit are out of
                // reach until MakingTalmedorStopped re-enables it.
                this.mnuMenu.Enabled = false;

                this.mnuNext.Text = Resources.Stop;
                // Status is set before the thread starts so the worker's first check sees STARTED
                // rather than a stop left over from an earlier run.
                TalmedorManager.callback.TalmedorStatus = TalmedorStatus.STARTED;

                this.lblMake.Visible = true;
                this.lblMake.BringToFront();
                this.ctl_ProgressBar.Visible = true;
                this.ctl_ProgressBar.BringToFront();
                this.isMaking = true;

                // The worker runs StartMakeTalmedor, and the timer is enabled afterwards to poll
                // its progress.
                Thread thread = new Thread(StartMakeTalmedor);
                thread.Start();

                this.timerProgress.Enabled = true;
            }
            else if (mnu.Text.Equals(Resources.Stop))
            {
                // A stop request is ignored once the bar has reached its maximum.
                if (this.ctl_ProgressBar.Value < this.ctl_ProgressBar.Maximum)
                {
                    this.BeginStopMakingTalmedor();
                }
            }
        }

        private void mnuOptions_Click(object sender, EventArgs e)
        {
            SetOptions optionsForm = new SetOptions();

            // Whatever UIManager.GetForm returns is shown, which need not be the instance just
            // created.
            optionsForm = (SetOptions)UIManager.GetForm(optionsForm);

            if (optionsForm != null)
            {
                optionsForm.Visible = true;
                this.Visible = false;
            }
        }

        private void mnuAbout_Click(object sender, EventArgs e)
        {
            About aboutForm = new About();

            aboutForm = (About)UIManager.GetForm(aboutForm);

            if (aboutForm != null)
            {
                aboutForm.Visible = true;
                this.Visible = false;
            }
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void mnuChangeMusic_Click(object sender, EventArgs e)
        {
            // The change-music screen receives the style list held by the selection control.
            ChangeMusic form = new ChangeMusic(this.selectStyles1.StyleList);

            form = (ChangeMusic)UIManager.GetForm(form);

            if (form != null)
            {
                form.Visible = true;
                this.Visible = false;
            }
        }

        #endregion
    }
}
