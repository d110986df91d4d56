/*
 * Plays a preview of a composed video through a native media graph and can then encode the same
 * composition to a WMV file. On first focus, StartPlayThread builds the graph in Playback and
 * starts PlayTalmedor on a worker thread. The native source filter pulls each frame through the
 * GetFrame callback, which blocks until the shared video buffer signals a frame or stopSem ends
 * the run. The text of mnuPause holds the form's state (Stop, then Save, then Cancel), and
 * mnuPause_Click dispatches on it. Saving follows the same pattern through SaveToFile, Saving and
 * SaveTalmedor, while timers drive the time readout, the progress bar and the idle-timer reset.
 * Worker threads reach the UI only through BeginInvoke, and they share mp, stopSem and the
 * isStopped and isSaving flags with the UI thread.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;

using Alreno.Controls;
using Alreno.Classes;
using Alreno.Classes.Talmedor;
using Alreno.Classes.Media;
using Alreno.Classes.Buffer;
using Alreno.Classes.UI;
using Alreno.Classes.Configuration;
using Alreno.Classes.Error;
using Alreno.Properties;

using Microsoft.WindowsMobile.Status;

namespace Alreno.Forms
{
    /// <summary>
    /// A single form runs both preview and save, and it keeps only one native graph handle (mp) at
    /// a time, so a play run and a save run must never overlap.
    /// </summary>
    class TalmedorPlayer : Form
    {
        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Menu texts are left empty here and filled by LocalizeScreen on Load. mnuPause starts
        /// disabled and is enabled by EnableStopTalmedor once the play thread runs. KeyPreview
        /// makes the form receive key presses before its child controls, so TalmedorPlayer_KeyDown
        /// sees them.
        /// </summary>
        private void InitializeComponent()
        {
            this.mnuMain = new System.Windows.Forms.MainMenu();
            this.mnuPause = new System.Windows.Forms.MenuItem();
            this.mnuMenu = new System.Windows.Forms.MenuItem();
            this.mnuBack = new System.Windows.Forms.MenuItem();
            this.mnuPlay = new System.Windows.Forms.MenuItem();
            this.mnuOrientation = new System.Windows.Forms.MenuItem();
            this.mnuLine = new System.Windows.Forms.MenuItem();
            this.mnuOptions = new System.Windows.Forms.MenuItem();
            this.mnuAbout = new System.Windows.Forms.MenuItem();
            this.mnuExit = new System.Windows.Forms.MenuItem();
            this.playbackTimer = new System.Windows.Forms.Timer();
            this.pboxBg = new System.Windows.Forms.PictureBox();
            this.timerProgress = new System.Windows.Forms.Timer();
            this.lblSave = new System.Windows.Forms.Label();
            this.ctl_ProgressBar = new Alreno.Controls.Ctl_ProgressBar();
            this.ctl_TalmedorPlayer = new Alreno.Controls.Ctl_TalmedorPlayer();
            this.timerSuspend = new System.Windows.Forms.Timer();
            this.SuspendLayout();
            // 
            // mnuMain
            // 
            this.mnuMain.MenuItems.Add(this.mnuPause);
            this.mnuMain.MenuItems.Add(this.mnuMenu);
            // 
            // mnuPause
            // 
            this.mnuPause.Enabled = false;
            this.mnuPause.Text = "";
            this.mnuPause.Click += new System.EventHandler(this.mnuPause_Click);
            // 
            // mnuMenu
            // 
            this.mnuMenu.MenuItems.Add(this.mnuBack);
            this.mnuMenu.MenuItems.Add(this.mnuPlay);
            this.mnuMenu.MenuItems.Add(this.mnuOrientation);
            this.mnuMenu.MenuItems.Add(this.mnuLine);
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
            // mnuPlay
            // 
            this.mnuPlay.Text = "";
            this.mnuPlay.Click += new System.EventHandler(this.mnuPlay_Click);
            // 
            // mnuOrientation
            // 
            this.mnuOrientation.Text = "";
            this.mnuOrientation.Click += new System.EventHandler(this.mnuOrientation_Click);
            // 
            // mnuLine
            // 
            this.mnuLine.Text = "-";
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
            // playbackTimer
            // 
            this.playbackTimer.Interval = 500;
            this.playbackTimer.Tick += new System.EventHandler(this.playbackTimer_Tick);
            // 
            // pboxBg
            // 
            this.pboxBg.Location = new System.Drawing.Point(0, 0);
            this.pboxBg.Name = "pboxBg";
            this.pboxBg.Size = new System.Drawing.Size(240, 268);
            // 
            // timerProgress
            // 
            this.timerProgress.Tick += new System.EventHandler(this.timerProgress_Tick);
            // 
            // lblSave
            // 
            this.lblSave.BackColor = System.Drawing.Color.Black;
            this.lblSave.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lblSave.Location = new System.Drawing.Point(0, 252);
            this.lblSave.Name = "lblSave";
            this.lblSave.Size = new System.Drawing.Size(240, 16);
            this.lblSave.Visible = false;
            // 
            // ctl_ProgressBar
            // 
            this.ctl_ProgressBar.BackColor = System.Drawing.Color.White;
            this.ctl_ProgressBar.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ctl_ProgressBar.Location = new System.Drawing.Point(87, 254);
            this.ctl_ProgressBar.Maximum = 100;
            this.ctl_ProgressBar.Name = "ctl_ProgressBar";
            this.ctl_ProgressBar.Size = new System.Drawing.Size(150, 12);
            this.ctl_ProgressBar.TabIndex = 2;
            this.ctl_ProgressBar.Visible = false;
            // 
            // ctl_TalmedorPlayer
            // 
            this.ctl_TalmedorPlayer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ctl_TalmedorPlayer.Location = new System.Drawing.Point(27, 51);
            this.ctl_TalmedorPlayer.Name = "ctl_TalmedorPlayer";
            this.ctl_TalmedorPlayer.Size = new System.Drawing.Size(187, 167);
            this.ctl_TalmedorPlayer.TabIndex = 0;
            this.ctl_TalmedorPlayer.TabStop = false;
            // 
            // timerSuspend
            // 
            this.timerSuspend.Interval = 5000;
            this.timerSuspend.Tick += new System.EventHandler(this.timerSuspend_Tick);
            // 
            // TalmedorPlayer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.ctl_ProgressBar);
            this.Controls.Add(this.ctl_TalmedorPlayer);
            this.Controls.Add(this.lblSave);
            this.Controls.Add(this.pboxBg);
            this.KeyPreview = true;
            this.Menu = this.mnuMain;
            this.Name = "TalmedorPlayer";
            this.Click += new System.EventHandler(this.TalmedorPlayer_Click);
            this.GotFocus += new System.EventHandler(this.TalmedorPlayer_GotFocus);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TalmedorPlayer_KeyDown);
            this.Load += new System.EventHandler(this.TalmedorPlayer_Load);
            this.ResumeLayout(false);

        }

        #endregion

        // Member Variables
        private IntPtr mp = IntPtr.Zero;
        private BufferIndexor buffer = new BufferIndexor();
        /// <summary>
        /// This is set from SuggestedFileName in mnuPause_Click, then used as the output path by
        /// Saving, by DeleteFile and by DisplayMakeAnother. While it is empty, DeleteFile does
        /// nothing.
        /// </summary>
        private string saveAsFilePath = string.Empty;
        private string fileExtension = string.Empty;
        private string duration = string.Empty;
        private string playbackTime = string.Empty; 
        private PictureBox pboxPlayer;
        /// <summary>
        /// Changed is handled by incomingCall_Changed, which leaves full screen and stops a running
        /// preview.
        /// </summary>
        private Microsoft.WindowsMobile.Status.SystemState incomingCall;
        /// <summary>
        /// currentBmp and newBmp form a double buffer for pboxBg. UpdateDisplay draws into newBmp
        /// through newGraphics and then swaps both pairs, so each Graphics stays bound to its own
        /// bitmap.
        /// </summary>
        private Bitmap currentBmp;
        private Bitmap newBmp;
        private Graphics currentGraphics;
        private Graphics newGraphics;
        private Font timeFont = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Regular);
        private SolidBrush textBrush = new SolidBrush(Color.Black);
        /// <summary>
        /// UpdateDisplay positions the time text with the size measured on its previous call and
        /// measures again after drawing. On the first call the size is still zero.
        /// </summary>
        private SizeF timeSize = new SizeF();
        private Rectangle rect = new Rectangle();
        /// <summary>
        /// GetFrame waits on this handle together with displaySem. StartPlayThread and SaveToFile
        /// take it with Wait(1) before building a graph, and the worker thread releases it after
        /// TalmedorPlay or TalmedorSave returns, which makes GetFrame return STOP.
        /// </summary>
        private MVSemaphore stopSem = new MVSemaphore(0, 1);
        /// <summary>
        /// The value is in milliseconds, as UpdateDisplay divides it by 1000. PlayTalmedor
        /// multiplies it by 10000 to get 100-nanosecond units, for example 30000 ms becomes
        /// 300000000.
        /// </summary>
        private int talmedorDuration;
        /// <summary>
        /// This is created once in the constructor and kept in a field, so the delegate behind the
        /// pointer handed to MP_SetEventCallback stays reachable while native code may call it.
        /// </summary>
        private TalmedorPlayerWrapper.GetEventCallBack mp_pfnGetEvent;
        private MainMenu mnuMain;
        private MenuItem mnuPause;
        private MenuItem mnuMenu;
        private MenuItem mnuAbout;
        private MenuItem mnuLine;
        private Ctl_TalmedorPlayer ctl_TalmedorPlayer;
        private MenuItem mnuExit;
        private MenuItem mnuOrientation;
        private System.Windows.Forms.Timer playbackTimer;
        private PictureBox pboxBg;
        private Ctl_ProgressBar ctl_ProgressBar;
        private System.Windows.Forms.Timer timerProgress;
        private MenuItem mnuBack;
        private Label lblSave;
        private MenuItem mnuPlay;
        private MenuItem mnuOptions;
        private System.Windows.Forms.Timer timerSuspend;
        private Thread saveThread;
        private Thread playThread;
        /// <summary>
        /// This is reassigned by Playback and Saving before its function pointer goes to
        /// CreateTalmedorSourceFilter. Holding it in a field keeps that delegate alive while the
        /// graph calls GetFrame.
        /// </summary>
        private GetFrameCallBack pfnGetFrame;
        private struct ItemInfo
        {
            public MenuItem mnuItem;
            public int depth;

            public ItemInfo(MenuItem item, int depth)
            {
                mnuItem = item;
                this.depth = depth;
            }
        }

        // Enumerations
        private enum FrameStatus
        {
            /// <summary>
            /// The values are returned to native code as int, so OK is 0, NOT_READY is 1 and STOP
            /// is 2. GetFrame returns only OK or STOP.
            /// </summary>
            OK,
            NOT_READY,      
            STOP
        }

        // Delegates
        public delegate void EnableStopTalmedorEvent();
        public delegate void SetLastFrameEvent();
        public delegate void ResetMenuItemEvent();
        public delegate void UpdateMenuItemEvent();
        /// <summary>
        /// The native source filter calls this signature through a function pointer. The ref
        /// parameters receive the sample pointer and its display time.
        /// </summary>
        public delegate int GetFrameCallBack(ref IntPtr sample, ref long time);
        public delegate void SetPrefPreviewModeEvent();
        public delegate void DisplayMakeAnotherEvent();

        // Public Variables
        public static bool isPlayed = false;
        /// <summary>
        /// Only SaveTalmedor sets this, after a save that finished without being stopped.
        /// </summary>
        public static bool isSaved = false;
        
        // Private Variables
        private bool isSaving = false;
        private bool isStopped = false;
        private bool isFullScreen = false;

        /// <summary>
        /// This counts the frames handed out by GetFrame. Each play or save thread resets it to
        /// zero when it starts.
        /// </summary>
        private int count = 0;

        // Constructor
        public TalmedorPlayer()
        {
            InitializeComponent();

            // This watches the phone's incoming-call state from the moment the form is built, not
            // only while a video plays.
            incomingCall = new Microsoft.WindowsMobile.Status.SystemState(Microsoft.WindowsMobile.Status.SystemProperty.PhoneIncomingCall);
            incomingCall.Changed += new Microsoft.WindowsMobile.Status.ChangeEventHandler(incomingCall_Changed);

            this.mp_pfnGetEvent = new TalmedorPlayerWrapper.GetEventCallBack(GetEventHandler);
        }

        // Private Methods
        private void LocalizeScreen()
        {
            // The menu texts must match the resource strings exactly, because mnuPause_Click
            // compares mnuPause.Text with Resources.Stop, Save and Cancel to decide what to do.
            this.mnuMenu.Text = Resources.Menu;
            this.mnuBack.Text = Resources.Back;
            this.mnuPlay.Text = Resources.Play;
            this.mnuOrientation.Text = Resources.FullScreen;
            this.mnuOptions.Text = Resources.Options;
            this.mnuPause.Text = Resources.Stop;
            this.mnuAbout.Text = Resources.About;
            this.mnuExit.Text = Resources.Exit;
            this.lblSave.Text = Resources.SavingTalmedor;
        }

        private void InitialiseForm()
        {
            ChangeLayout();
        }

        /// <summary>
        /// This runs on Load and on every resize, including the resize caused by switching to or
        /// from full screen. It lays out the controls, rebuilds both background bitmaps at the new
        /// size and finally calls InitPlayer.
        /// </summary>
        private void ChangeLayout()
        {
            pboxBg.Width = Width;
            pboxBg.Height = Height;

            this.ctl_TalmedorPlayer.BackColor = Color.Black;
            this.ctl_TalmedorPlayer.Width = Width;
            this.ctl_TalmedorPlayer.Height = 164;
            this.ctl_TalmedorPlayer.Location = new Point(0, (Height - Constants.SIZE_QCIF_HEIGHT) / 2 - 20);

            this.lblSave.Location = new Point(0, Height - lblSave.Height);
            this.lblSave.Width = Width;

            // The progress bar starts 10 px right of the measured label text and ends 3 px from
            // the right edge. For example, a label 80 px wide on a form 240 px wide gives left 90
            // and width 240 - 90 - 3 = 147.
            int labelWidth = (int)UIManager.CalcWidth(this.lblSave.Text, this.lblSave.Font, this);
            this.ctl_ProgressBar.Location = new Point(labelWidth + 10, Height - ctl_ProgressBar.Height - 2);
            this.ctl_ProgressBar.Width = Width - this.ctl_ProgressBar.Left - 3;

            // The old bitmaps and Graphics are disposed before being replaced, because a new pair
            // is made for every layout change.
            if (this.currentBmp != null)
                this.currentBmp.Dispose();
            if (this.currentGraphics != null)
                this.currentGraphics.Dispose();

            currentBmp = new Bitmap(pboxBg.Width, pboxBg.Height);
            currentGraphics = Graphics.FromImage(currentBmp);
            currentGraphics.DrawImage(ConfigurationManager.ConfigurationManagerInstance.ApplySkin, 0, 0);
            pboxBg.Image = currentBmp;

            if (this.newBmp != null)
                this.newBmp.Dispose();
            if (this.newGraphics != null)
                this.newGraphics.Dispose();

            // The back buffer starts without the skin. UpdateDisplay draws the skin into it on
            // each call before drawing the time text.
            newBmp = new Bitmap(pboxBg.Width, pboxBg.Height);
            newGraphics = Graphics.FromImage(newBmp);

            InitPlayer();
        }

        /// <summary>
        /// ChangeLayout runs before the base handler, so the bitmaps and player size already match
        /// the new form size when resize listeners run.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            ChangeLayout();
            base.OnResize(e);
        }

        /// <summary>
        /// A worker thread calls this through BeginInvoke, so Stop becomes clickable only once the
        /// play thread has started.
        /// </summary>
        private void EnableStopTalmedor()
        {
            this.mnuPause.Enabled = true;
        }

        /// <summary>
        /// This puts the form in its idle state after a run. mnuPause now reads Save, so the next
        /// click saves. Both timers stop, the progress bar and label are hidden, full screen ends,
        /// and the time readout is redrawn. After a stop, isStopped makes UpdateDisplay show 00:00
        /// instead of the full duration.
        /// </summary>
        private void UpdateMenuItem()
        {
            mnuPause.Text = Resources.Save;

            this.mnuMenu.Enabled = true;
            this.mnuBack.Enabled = true;
            this.mnuPause.Enabled = true;
            this.mnuPlay.Enabled = true;
            this.mnuOptions.Enabled = true;
            this.mnuAbout.Enabled = true;

            isPlayed = true;

            // Orientation is disabled while idle, so full screen can only be entered during a run.
            this.mnuOrientation.Enabled = false;

            this.playbackTimer.Enabled = false;
            this.timerProgress.Enabled = false; 
            this.ctl_ProgressBar.Value = this.ctl_ProgressBar.Maximum;
            this.ctl_ProgressBar.Visible = false;
            this.lblSave.Visible = false;
            IsFullScreen = false;

            UpdateDisplay(talmedorDuration);

            if (this.timerSuspend.Enabled)
                this.timerSuspend.Enabled = false;
        }

        /// <summary>
        /// This puts the form in its running state. Only orientation stays usable, and mnuPause,
        /// relabelled Stop, stays disabled until EnableStopTalmedor runs.
        /// </summary>
        private void ResetMenuItem()
        {
            this.mnuPause.Text = Resources.Stop;
            this.mnuOrientation.Enabled = true;

            mnuBack.Enabled = false;
            mnuPlay.Enabled = false;
            mnuPause.Enabled = false;
            mnuOptions.Enabled = false;
            mnuAbout.Enabled = false;
        }

        /// <summary>
        /// This sizes the player picture box. In full screen, or when no player box exists, it
        /// returns at once, so the resizes made while entering full screen do not move it. For QCIF
        /// quality the picture keeps its native size and is centred in the control. For any other
        /// size it is scaled to fit the area under the top margin while keeping the aspect ratio.
        /// </summary>
        private void InitPlayer()
        {
            if (IsFullScreen) { return; }

            if (Player == null) { return; }

            if ((ConfigurationManager.personalization.prefQuality.QualityWidth == Constants.SIZE_QCIF_WIDTH && ConfigurationManager.personalization.prefQuality.QualityHeight == Constants.SIZE_QCIF_HEIGHT))
            {
                Player.Left = 0;
                Player.Top = 0;
                Player.Width = this.ctl_TalmedorPlayer.Width;
                Player.Height = this.ctl_TalmedorPlayer.Height;
                // center the preview pic
                int player_Width = Constants.SIZE_QCIF_WIDTH;
                int player_Height = Constants.SIZE_QCIF_HEIGHT;
                // The picture is centred with a shift of one bit, which halves the spare width or
                // height and drops a half pixel.
                int newPlayer_x = (Player.Width - player_Width) >> 1;
                int newPlayer_y = (Player.Height - player_Height) >> 1;
                Player.Left = newPlayer_x;
                Player.Top = newPlayer_y;
                Player.Width = player_Width;
                Player.Height = player_Height;
            }
            else
            {
                int left = 0;
                int top = 20;  //max area for displaying media object is 240*248
                int width = (pboxBg.Width - left);
                int height = (pboxBg.Height - top);
                // For example, a 240x268 background gives an area of 240x248. For 320x240 quality,
                // pixelRatio is 320/240 = 1.333 and clientRatio is 240/248 = 0.968.
                double pixelRatio = (double)ConfigurationManager.personalization.prefQuality.QualityWidth / width;
                double clientRatio = (double)ConfigurationManager.personalization.prefQuality.QualityHeight / height;
                // The smaller ratio picks the side that fills the area. In the 320x240 example
                // pixelRatio is larger, so the width is 240 and the height is 248 * 0.968 / 1.333
                // + 0.5, which gives 180. The control is then placed at left 0 and top (248 - 180)
                // >> 1 = 34.
                if (pixelRatio < clientRatio)
                {
                    Player.Height = height;
                    Player.Width = (int)(width * pixelRatio / clientRatio + 0.5);
                }
                else
                {
                    Player.Width = width;
                    Player.Height = (int)(height * clientRatio / pixelRatio + 0.5);
                }
                this.ctl_TalmedorPlayer.Width = Player.Width;
                this.ctl_TalmedorPlayer.Height = Player.Height;
                this.ctl_TalmedorPlayer.Left = (width - Player.Width) >> 1;
                this.ctl_TalmedorPlayer.Top = (height - Player.Height) >> 1;
                Player.Left = 0;
                Player.Top = 0;
            }          
        }

        /// <summary>
        /// The sender and e arguments are ignored, and Playback and Saving call this directly with
        /// nulls. When a graph exists, its output window is pointed at the player picture box with
        /// the box's current size.
        /// </summary>
        private void SetPlayer(object sender, EventArgs e)
        {
            InitPlayer();
            //Commit any changes in Display Settings
            if (mp != IntPtr.Zero)
            {
                TalmedorPlayerWrapper.MP_SetWindow(mp, Player.Handle, 0, 0, Player.Width, Player.Height);
            }
        }

        /// <summary>
        /// The picture box is fetched from the player control on first use and cached.
        /// </summary>
        public PictureBox Player
        {
            get
            {
                if (pboxPlayer == null)
                    pboxPlayer = ctl_TalmedorPlayer.GetPlayer();

                return pboxPlayer;
            }
        }

        /// <summary>
        /// The native source filter calls this, so it runs off the UI thread. It blocks until
        /// displaySem or stopSem is signalled and returns OK with the next video frame, or STOP.
        /// </summary>
        private int GetFrame(ref IntPtr pSample, ref long time)
        {
            IntPtr[] handles = {TalmedorManager.callback.displaySem.Semaphore, stopSem.Semaphore};
            while (true)
            {
                // Two handles are waited on, any one of them is enough, and uint.MaxValue means an
                // infinite wait. A return of 0 means the first handle, displaySem. Any other
                // value, including a failure code, ends the stream with STOP.
                uint rc = MVSemaphore.WaitForMultipleObjects(2, handles, false, uint.MaxValue);
                if (rc == 0)
                {
                    BufferSingleton manager = BufferSingleton.CreateSingleton();

                    {
                        // The frame's Sample pointer and DisplayTime are passed back to native
                        // code through the ref parameters.
                        Frame frame = manager[(int)BufferIndexor.Buffer_Type.Video_Type].RemoveFirstFrame();
                        if (frame != null)
                        {
                            ++this.count;
                            time = frame.DisplayTime;
                            pSample = frame.Sample;
                            return (int)FrameStatus.OK;
                        }
                    }                    
                }
                else
                    return (int)FrameStatus.STOP;

                // If displaySem was signalled but the buffer was empty, the thread waits 120 ms
                // and then waits on both handles again.
                Thread.Sleep(120);
            }
        }

        private void SetLastFrame()
        {
            // The black bitmap is made at the current player size, so it covers the whole picture
            // box.
            Bitmap emptyBitmap = new Bitmap(Player.Width, Player.Height);
            Graphics g = Graphics.FromImage(emptyBitmap);
            g.Clear(Color.Black);
            g.Dispose();
            // The picture it replaces, a frame or an earlier last frame, is held by nothing else.
            Image lastImage = Player.Image;
            Player.Image = emptyBitmap;
            if (lastImage != null)
                lastImage.Dispose();
        }

        /// <summary>
        /// Full screen is entered only when the stored preview preference equals the FullScreen
        /// resource string. Otherwise the current mode is left as it is.
        /// </summary>
        private void SetPrefPreviewMode()
        {
            if (ConfigurationManager.personalization.prefPreview.Preview.Equals(Resources.FullScreen))
            {
                IsFullScreen = true;
            }
        }

        /// <summary>
        /// This closes the manager, deletes the native graph and clears mp. The thread references
        /// are dropped without being joined.
        /// </summary>
        private void ResetTalmedorEngine()
        {
            int hr = TalmedorManager.TalmedorManagerInstance.TalmedorClose();
            Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "ResetTalmedorEngine()", "TalmedorManager.TalmedorManagerInstance.TalmedorClose(), hr = " + hr);
            TalmedorPlayerWrapper.MP_Delete(mp);
            mp = IntPtr.Zero;

            if (playThread != null)
            {
                playThread = null;
            }
            if (saveThread != null)
            {
                saveThread = null;
            }
        }

        /// <summary>
        /// Every 5 seconds while playing or saving, the system idle timer is reset so the device
        /// does not go idle mid-run. StartPlayThread and SaveToFile enable this timer, and
        /// UpdateMenuItem disables it.
        /// </summary>
        private void timerSuspend_Tick(object sender, EventArgs e)
        {
           TalmedorPlayerWrapper.SystemIdleTimerReset();
        }
        #region PlayTalmedor

        /// <summary>
        /// This runs on the UI thread for the first play and for each replay. The order matters:
        /// set the menus to running, read the duration, take stopSem, build the graph, and only
        /// then start PlayTalmedor.
        /// </summary>
        private void StartPlayThread()
        {
            try
            {
                ResetMenuItem();
                isStopped = false;
                timerSuspend.Enabled = true;

                // Get Talmedor Video Duration
                talmedorDuration = TalmedorManager.TalmedorManagerInstance.TalmedorGetDuration();
                // -1 is treated as an unknown duration and stored as 0. PlayTalmedor then passes
                // long.MaxValue as the audio duration.
                if (talmedorDuration == -1)
                    talmedorDuration = 0;

                // This takes stopSem so that GetFrame blocks on it until PlayTalmedor releases it
                // after TalmedorPlay. Every path that does not start the thread must release it
                // again, as the else branch does.
                stopSem.Wait(1);

                if (Playback() >= 0)
                {
                    playThread = null;
                    playThread = new Thread(new ThreadStart(PlayTalmedor));
                    playThread.Start();

                    // finishTime is cleared so the readout starts at 00:00 before playbackTimer
                    // begins redrawing it every 500 ms.
                    TalmedorCallbackFunctions.finishTime = 0;
                    UpdateDisplay(TalmedorCallbackFunctions.finishTime);
                    playbackTimer.Enabled = true;
                }
                else
                {
                    stopSem.Release();
                    // When the build fails, the half-built graph is deleted and the form goes
                    // straight back to its idle menu state.
                    TalmedorPlayerWrapper.MP_Delete(mp);
                    mp = IntPtr.Zero;
                    UpdateMenuItem();

                    TalmedorCallbackFunctions.finishTime = 0;
                    UpdateDisplay(TalmedorCallbackFunctions.finishTime);
                }
            }
            catch (Exception ex)
            {
                // Out-of-memory and null-reference errors show the OutOfMemory text, and any other
                // error shows the generic text. Both paths then exit the application.
                if (ex is OutOfMemoryException || ex is NullReferenceException)
                {
                    MessageBox.Show(Resources.OutOfMemory, Resources.GalneVex,
                                     MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    Application.Exit();
                }
                else
                {
                    MessageBox.Show(Resources.GenericErrorMessage, Resources.GalneVex,
                                     MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    Application.Exit();                    
                }

                if (playThread != null)
                {
                    StopPlayback();
                }
                Application.Exit();
            }
        }

        /// <summary>
        /// This is the play worker thread. It marshals its UI changes with BeginInvoke, runs
        /// TalmedorPlay until it returns, waits for the video buffer to drain and stops the graph.
        /// Its finally block always deletes the graph and restores power settings.
        /// </summary>
        private void PlayTalmedor()
        {
            IntPtr requestHandle = IntPtr.Zero;

            try
            {
                count = 0;
                TalmedorManager.callback.TalmedorStatus = 0;
                // Power state D0 is requested with POWER_FORCE | POWER_NAME for the named device.
                // The handle is released in finally, and only when it is non-zero.
                requestHandle = TalmedorPlayerWrapper.SetPowerRequirement("BKL1:", TalmedorPlayerWrapper.CEDEVICE_POWER_STATE.D0,
                                                    TalmedorPlayerWrapper.POWER_FORCE | TalmedorPlayerWrapper.POWER_NAME, IntPtr.Zero, 0);

                this.BeginInvoke(new SetPrefPreviewModeEvent(SetPrefPreviewMode));
                this.BeginInvoke(new EnableStopTalmedorEvent(EnableStopTalmedor));

                // The callback object is given the current graph. DisplayFrameHandler is cleared
                // here, while SaveTalmedor sets it to callback_DisplayFrameHandler.
                TalmedorManager.callback.mp = mp;
                TalmedorManager.callback.DisplayFrameHandler = null;

                // The duration in milliseconds is multiplied by 10000 (as a long, so it does not
                // overflow an int), giving 100-nanosecond units. For example, 45000 ms becomes
                // 450000000.
                if (talmedorDuration > 0)
                {
                    TalmedorPlayerWrapper.MP_SetAudioDuration(mp, talmedorDuration * 10000L);
                }
                else
                {
                    TalmedorPlayerWrapper.MP_SetAudioDuration(mp, long.MaxValue);
                }

                TalmedorManager.TalmedorManagerInstance.TalmedorPlay();
                // The release happens only after TalmedorPlay returns, so GetFrame sees stopSem
                // signalled once play returns. Any frames still queued are drained because
                // displaySem is checked first.
                stopSem.Release();  

                BufferIndexor videoBuffer = BufferSingleton.CreateSingleton()[(int) BufferIndexor.Buffer_Type.Video_Type];

                // This polls every 100 ms until the consumer has emptied the video buffer, and
                // only then stops the graph. StopPlayback sets the field buffer to null, so the
                // loop reads its own reference.
                while (videoBuffer.Count > 0)
                {
                    Thread.Sleep(100);
                }
                int dwProgress = 10000;
                TalmedorPlayerWrapper.MP_StopGraph(mp, -1, ref dwProgress);
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException || ex is NullReferenceException)
                {
                    MessageBox.Show(Resources.OutOfMemory, Resources.GalneVex,
                                     MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    Application.Exit();
                }
                else
                {
                    MessageBox.Show(Resources.GenericErrorMessage, Resources.GalneVex,
                                     MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    Application.Exit();                    
                }
            }
            finally
            {
                // The graph is always deleted here. When StopPlayback ended the run, isStopped is
                // already true and it has done the last-frame and menu updates, so they are
                // skipped.
                TalmedorPlayerWrapper.MP_Delete(mp);
                mp = IntPtr.Zero;

                if (!isStopped)
                {
                    this.BeginInvoke(new SetLastFrameEvent(SetLastFrame));
                    this.BeginInvoke(new UpdateMenuItemEvent(UpdateMenuItem));
                }

                // After the run the system power state is set to "on" and the idle timer is reset,
                // then the power requirement taken at start is released.
                TalmedorPlayerWrapper.SetSystemPowerState("on", 
                                        0x10010000,
                                        TalmedorPlayerWrapper.POWER_FORCE);
                TalmedorPlayerWrapper.SystemIdleTimerReset();

                if (requestHandle != IntPtr.Zero)
                {
                    TalmedorPlayerWrapper.ReleasePowerRequirement(requestHandle);
                }                
            }
        }

        /// <summary>
        /// Builds the preview graph: create, init, source filter fed by GetFrame, preview input
        /// with the selected music, then window, then start. It returns the first negative
        /// HRESULT-style code, or the result of the start. It returns -1 when MP_Create yields zero.
        /// </summary>
        private int Playback()
        {
            // hr starts at -1, so a failure of MP_Create returns a negative code without further
            // calls.
            int hr = -1;
            Alreno.Classes.Error.Logger.LogMem("Before MP_Create: ", true);

            mp = TalmedorPlayerWrapper.MP_Create();

            Alreno.Classes.Error.Logger.LogMem("After MP_Create: ", true, "Diff: ", true);

            // Begin Preview mode
            if (mp != IntPtr.Zero)
            {
                Alreno.Classes.Error.Logger.LogMem("Before MP_Init: ", true, "Diff: ", true);

                hr = TalmedorPlayerWrapper.MP_Init(mp);
                Alreno.Classes.Error.Logger.LogMem("After MP_Init: ", true, "Diff: ", true);

                if (hr >= 0)
                {
                    IntPtr videoFilter = IntPtr.Zero;
                    // The delegate is stored in pfnGetFrame before its pointer is taken, so it is
                    // not collected while the source filter holds the pointer.
                    pfnGetFrame = new GetFrameCallBack(GetFrame);
                    IntPtr callbackptr = Marshal.GetFunctionPointerForDelegate(pfnGetFrame);
                    // The source filter is given the preferred width and height at the 15 fps
                    // interval constant.
                    VIDEOINFO videoInfo = new VIDEOINFO(ConfigurationManager.personalization.prefQuality.QualityWidth,
                                                        ConfigurationManager.personalization.prefQuality.QualityHeight,
                                                        VIDEOINFO.INTERVAL_FPS15);
                    Alreno.Classes.Error.Logger.LogMem("Before CreateTalmedorSourceFilter: ", true, "Diff: ", true);
                    hr = TalmedorPlayerWrapper.CreateTalmedorSourceFilter(ref videoFilter, callbackptr, ref videoInfo);
                    Alreno.Classes.Error.Logger.LogMem("After CreateTalmedorSourceFilter: ", true, "Diff: ", true);
                    if (hr >= 0)
                        hr = TalmedorPlayerWrapper.MP_SetInput_Preview(mp, videoFilter, MediaManager.talmedorSettings.SelectedMusic);
                    Alreno.Classes.Error.Logger.LogMem("After MP_SetInput_Preview: ", true, "Diff: ", true);

                    if (hr >= 0)
                    {
                        // The window is set after the input and before MP_StartGraph, so the graph
                        // already has its target when it starts.
                        SetPlayer(null, null);

                        if (hr >= 0)
                        {
                            hr = TalmedorPlayerWrapper.MP_StartGraph(mp);
                        }

                        Alreno.Classes.Error.Logger.LogMem("After MP_StartGraph: ", false, "Diff: ", true);
                    }
                }
            }

            return hr;
        }

        /// <summary>
        /// This runs on the UI thread from Stop, Exit and an incoming call. isStopped is set before
        /// the play thread is joined, so PlayTalmedor's finally block skips its own last-frame and
        /// menu updates.
        /// </summary>
        private void StopPlayback()
        {
            // Control is a state transition so will only be handled once.
            if (!isStopped)
            {
                this.buffer = null;

                isStopped = true;
                playbackTimer.Enabled = false;

                TalmedorCallbackFunctions.finishTime = 0;
                UpdateDisplay(TalmedorCallbackFunctions.finishTime);
                UpdateMenuItem();

                // The Stopping status is placed on the shared callback object before the join.
                TalmedorManager.callback.TalmedorStatus = (int)TalmedorCallbackFunctions.TalmedorState.Stopping;

                // playThread is null when playback failed to start or Back reset the engine. This
                // Join blocks the UI thread, so the play thread's BeginInvoke calls only run after
                // it returns.
                if (playThread != null)
                    playThread.Join();
                SetLastFrame();
            }
        }

        #endregion
        #region Fullscreen
        /// <summary>
        /// The setter is unsafe because it passes the address of the local rect to
        /// SystemParametersInfo. Setting the current value does nothing. Because isFullScreen
        /// changes before the window is resized, the OnResize that follows runs InitPlayer, which
        /// returns early when entering full screen and lays out the player again when leaving.
        /// </summary>
        public unsafe bool IsFullScreen
        {
            get
            {
                return isFullScreen;
            }
            set
            {
                    if (this.isFullScreen != value)
                    {
                            isFullScreen = value;

                            Alreno.Classes.Media.RECT rect = new Alreno.Classes.Media.RECT();

                            if (isFullScreen)
                            {
                                    this.pboxBg.Hide();
                                    this.ctl_TalmedorPlayer.Hide();
                                    // Removing the menu, hiding the taskbar, input-panel button
                                    // and start icon, and then sizing the window to the work area
                                    // makes the video fill the screen.
                                    this.Menu = null;

                                    TalmedorPlayerWrapper.SHFullScreen(this.Handle, 
                                                                    TalmedorPlayerWrapper.SHFS_HIDETASKBAR |
                                                                    TalmedorPlayerWrapper.SHFS_HIDESIPBUTTON |
                                                                    TalmedorPlayerWrapper.SHFS_HIDESTARTICON );

                                    // If the work area cannot be read, full screen falls back to
                                    // 240x320. The window is sized from the origin to rect.right
                                    // by rect.bottom.
                                    if (TalmedorPlayerWrapper.SystemParametersInfo(TalmedorPlayerWrapper.SPI_GETWORKAREA, 0, new IntPtr(&rect), 0) == 0)
                                    {
                                            rect.left = rect.top = 0;
                                            rect.right = 240;
                                            rect.bottom = 320;
                                    }

                                    TalmedorPlayerWrapper.SetWindowPos(this.Handle, -1, 0, 0, rect.right, rect.bottom, TalmedorPlayerWrapper.SWP_SHOWWINDOW); 
                                    TalmedorPlayerWrapper.MP_SetFullScreen(mp, -1);
                            }
                            else
                            {
                                    // The graph is told to leave full screen only while a graph
                                    // exists. The window then goes back to the work area, or
                                    // 240x268 if it cannot be read, and the menu and controls
                                    // return.
                                    if (mp != IntPtr.Zero)
                                    {
                                                    TalmedorPlayerWrapper.MP_SetFullScreen(mp, 0);
                                    }

                                    TalmedorPlayerWrapper.SHFullScreen(this.Handle, 21);

                                    if (TalmedorPlayerWrapper.SystemParametersInfo(TalmedorPlayerWrapper.SPI_GETWORKAREA, 0, new IntPtr(&rect), 0) == 0)
                                    {
                                        rect.left = rect.top = 0;
                                        rect.right = 240;
                                        rect.bottom = 268;
                                    }

                                    TalmedorPlayerWrapper.SetWindowPos(this.Handle, -2, 0, 0, rect.right - rect.left, rect.bottom - rect.top, TalmedorPlayerWrapper.SWP_SHOWWINDOW); 

                                    this.Menu = this.mnuMain;
                                    this.ctl_TalmedorPlayer.Show();
                                    this.pboxBg.Show();
                            }
                }
             }
        }

        #endregion
        #region Progress Indicator
        // To display playback position
        private void UpdateDisplay(int currTime)
        {
            Bitmap tmp;
            Graphics tmpgraphic;

            long lCurrentTime = (long)Math.Ceiling((double)currTime / 1000);
            // Rounded up as the elapsed time is. For example, 95900 ms shows as 96 s.
            long lDuration = (long)Math.Ceiling((double)talmedorDuration / 1000);
            
            if (isStopped)
            {
                lCurrentTime = 0;
            }

            if (lCurrentTime > lDuration)
            {
                lCurrentTime = lDuration;
            }

            rect.X = (int)(this.Width - timeSize.Width - 10);
            rect.Y = (int)(pboxBg.Height - 20);
            rect.Size = this.timeSize.ToSize();

            newGraphics.DrawImage(ConfigurationManager.ConfigurationManagerInstance.ApplySkin, 0, 0);

            // A count of seconds becomes ticks, and the "mm:ss" format prints minutes and seconds,
            // so 95 s gives "01:35". The format has no hours field, so 3700 s prints as "01:40".
            playbackTime = new DateTime(lCurrentTime * TimeSpan.TicksPerSecond).ToString("mm:ss");
            duration = new DateTime(lDuration * TimeSpan.TicksPerSecond).ToString("mm:ss");
 
            string time = playbackTime + "/" + duration;

            this.timeSize = newGraphics.MeasureString(time, this.timeFont);
            newGraphics.DrawString(time, this.timeFont, this.textBrush, rect);
            
            // Swapping buffers means the bitmap just drawn is shown, and the one that was on
            // screen becomes the next drawing target.
            tmp = this.currentBmp;
            currentBmp = newBmp;
            newBmp = tmp;

            tmpgraphic = this.currentGraphics;
            this.currentGraphics = this.newGraphics;
            this.newGraphics = tmpgraphic;

            pboxBg.Image = currentBmp;
        }

        /// <summary>
        /// Every 500 ms during playback the readout is redrawn from the elapsed time held in
        /// TalmedorCallbackFunctions.finishTime. This is skipped in full screen because the
        /// background is hidden.
        /// </summary>
        private void playbackTimer_Tick(object sender, System.EventArgs e)
        {
            if (!IsFullScreen)
            {
                UpdateDisplay(TalmedorCallbackFunctions.finishTime);
            }
        }
        #endregion
        #region SaveTalmedor

        /// <summary>
        /// Save worker thread. It holds the backlight, routes decoded frames to the UI through
        /// DisplayFrameHandler, runs TalmedorSave to completion, then stops the graph. When stopping
        /// exactly at finishTime-100 reports no progress, it stops immediately instead. On failure
        /// it deletes the partial file.
        /// </summary>
        private void SaveTalmedor()
        {
            // This runs on the save worker thread that SaveToFile starts after Saving has built
            // the graph.
            count = 0; 
            int hr = 0;
            IntPtr requestHandle = IntPtr.Zero;
            
            try
            {
                requestHandle = TalmedorPlayerWrapper.SetPowerRequirement("BKL1:", TalmedorPlayerWrapper.CEDEVICE_POWER_STATE.D0,
                                                    TalmedorPlayerWrapper.POWER_FORCE |
                                                    TalmedorPlayerWrapper.POWER_NAME, IntPtr.Zero, 0);

                TalmedorManager.callback.mp = mp;
                TalmedorManager.callback.DisplayFrameHandler = new TalmedorCallbackFunctions.DisplayFrameEvent(callback_DisplayFrameHandler);
                // Set Talmedor Duration
                int length = 0;
               
                // The duration is read again here, and -1 becomes long.MaxValue. The
                // talmedorDuration field is left unchanged.
                length = TalmedorManager.TalmedorManagerInstance.TalmedorGetDuration();

                if (length != -1)
                {
                    hr = TalmedorPlayerWrapper.MP_SetAudioDuration(mp, length * 10000L);
                }
                else
                {
                    hr = TalmedorPlayerWrapper.MP_SetAudioDuration(mp, long.MaxValue);
                }

                int result = TalmedorManager.TalmedorManagerInstance.TalmedorSave();
                stopSem.Release();

                // If the run was stopped or TalmedorSave failed, the graph is stopped with -1 at
                // once. Otherwise it is stopped at finishTime - 100, so a finishTime of 30000
                // gives 29900. If that reports no progress, it is stopped again with -1.
                if (TalmedorManager.callback.TalmedorStatus == (int) TalmedorCallbackFunctions.TalmedorState.Stopped || result < 0)
                {
                    int dwProgress = 10000;
                    hr = TalmedorPlayerWrapper.MP_StopGraph(mp, -1, ref dwProgress);
                }
                else
                {
                    int dwProgress = 10000;
                    hr = TalmedorPlayerWrapper.MP_StopGraph(mp, TalmedorCallbackFunctions.finishTime - 100, ref dwProgress);

                    if (dwProgress <= 0)
                    {
                        dwProgress = 10000;
                        hr = TalmedorPlayerWrapper.MP_StopGraph(mp, -1, ref dwProgress);
                    }
                }

                // The failure message is shown from this worker thread, and any partial output at
                // saveAsFilePath is deleted.
                if (result < 0)
                {
                    MessageBox.Show(Resources.SaveFailed, Resources.GalneVex,
                                     MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    DeleteFile();
                }

                // Unlike PlayTalmedor, these UI updates are queued whether or not the save was
                // stopped.
                this.BeginInvoke(new SetLastFrameEvent(SetLastFrame));
                this.BeginInvoke(new UpdateMenuItemEvent(UpdateMenuItem));
               
                TalmedorPlayerWrapper.MP_Delete(mp);
                mp = IntPtr.Zero;

                // A save counts only if it was not stopped, TalmedorSave returned exactly 0 and the
                // last stop call succeeded. Only then is MakeAnother shown.
                if (!isStopped && result == 0 && hr >= 0)
                {
                    isSaved = true;
                    this.BeginInvoke(new DisplayMakeAnotherEvent(DisplayMakeAnother));
                }

                isSaving = false;
            }
            finally
            {

                TalmedorPlayerWrapper.SetSystemPowerState(   "on",
                                                          0x10010000,
                                                          TalmedorPlayerWrapper.POWER_FORCE);
                TalmedorPlayerWrapper.SystemIdleTimerReset();

                if (requestHandle != IntPtr.Zero)
                {

                    TalmedorPlayerWrapper.ReleasePowerRequirement(requestHandle);
                }
            }
        }

        /// <summary>
        /// This builds the encoding graph. It works like Playback but writes to saveAsFilePath with
        /// the selected music and a quality chosen by frame size, and it registers the event
        /// callback. It returns the first negative code, or the result of MP_StartGraph, and -1
        /// when MP_Create yields zero.
        /// </summary>
        private int Saving()
        {
            int hr = -1;
            Alreno.Classes.Error.Logger.LogMem("[Saving] Before MP_Create: ", true);

            mp = TalmedorPlayerWrapper.MP_Create();

            Alreno.Classes.Error.Logger.LogMem("After MP_Create: ", true, "Diff: ", true);
            Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "Saving()", "TalmedorPlayerWrapper.MP_Create(), mp = " + mp);

            if (mp != IntPtr.Zero)
            {
                hr = TalmedorPlayerWrapper.MP_Init(mp);
                Alreno.Classes.Error.Logger.LogMem("After MP_Init: ", true, "Diff: ", true);
                Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "Saving()", "TalmedorPlayerWrapper.MP_Init, hr = " + hr);

                if (hr >= 0)
                {
                    IntPtr videoFilter = IntPtr.Zero;
                    pfnGetFrame = new GetFrameCallBack(GetFrame);
                    
                    IntPtr callbackptr = Marshal.GetFunctionPointerForDelegate(pfnGetFrame);

                    // The QCIF saving quality is the default. It is replaced by the QVGA quality
                    // only when both the width and the height match the QVGA constants.
                    int videoQuality = Constants.QCIF_SAVING_QUALITY;
                    VIDEOINFO videoInfo = new VIDEOINFO(ConfigurationManager.personalization.prefQuality.QualityWidth,
                                                        ConfigurationManager.personalization.prefQuality.QualityHeight,
                                                        VIDEOINFO.INTERVAL_FPS15);

                    if (ConfigurationManager.personalization.prefQuality.QualityWidth == Constants.SIZE_QVGA_WIDTH &&
                        ConfigurationManager.personalization.prefQuality.QualityHeight == Constants.SIZE_QVGA_HEIGHT)
                    {
                        videoQuality = Constants.QVGA_SAVING_QUALITY;
                    }

                    hr = TalmedorPlayerWrapper.CreateTalmedorSourceFilter(ref videoFilter, callbackptr, ref videoInfo);
                    
                    if (hr >= 0)
                    {
                        Alreno.Classes.Error.Logger.LogMem("After CreateTalmedorSourceFilter: ", true, "Diff: ", true);
                        Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "Saving()", "TalmedorPlayerWrapper.CreateTalmedorSourceFilter, hr = " + hr);

                        hr = TalmedorPlayerWrapper.MP_SetInput(mp, videoFilter, this.saveAsFilePath, MediaManager.talmedorSettings.SelectedMusic, videoQuality);
                        Alreno.Classes.Error.Logger.LogMem("After MP_SetInput: ", true, "Diff: ", true);

                        Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "Saving()", "MP_SetInput, hr = " + hr + ", quality = " + videoQuality);
                        
                        if (hr >= 0)
                        {
                            // Only the save graph gets the event callback, so GetEventHandler can
                            // stop the graph when it reports STOP.
                            TalmedorPlayerWrapper.MP_SetEventCallback(mp, Marshal.GetFunctionPointerForDelegate(this.mp_pfnGetEvent));
                            Alreno.Classes.Error.Logger.LogMem("After MP_SetEventCallback: ", true, "Diff: ", true);

                            SetPlayer(null, null);
                            hr = TalmedorPlayerWrapper.MP_StartGraph(mp);

                            Alreno.Classes.Error.Logger.LogMem("After MP_StartGraph: ", false, "Diff: ", true);
                            Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "Saving()", "MP_StartGraph, hr = " + hr);
                        }
                    }
                }
            }

            return hr;
        }

        /// <summary>
        /// This runs on the UI thread. It turns mnuPause into Cancel, disables the main menu, takes
        /// stopSem and builds the save graph. On success it starts SaveTalmedor and shows the
        /// saving label and progress bar. On failure it undoes everything and reports SaveFailed.
        /// </summary>
        public void SaveToFile()
        {
            mnuPause.Text = Resources.Cancel;
            mnuMenu.Enabled = false;
            timerSuspend.Enabled = true;
            
            isStopped = false;
            isSaving = true;

            // The Saving status is set before the graph is built and again after the thread
            // starts.
            TalmedorManager.callback.TalmedorStatus = (int)TalmedorCallbackFunctions.TalmedorState.Saving;

            // This is paired with the stopSem release in SaveTalmedor after TalmedorSave. The else
            // branch releases it itself.
            stopSem.Wait(1);
            if (Saving() >= 0)
            {
                saveThread = null;
                saveThread = new Thread(new ThreadStart(SaveTalmedor));
                saveThread.Start();

                TalmedorManager.callback.TalmedorStatus = (int)TalmedorCallbackFunctions.TalmedorState.Saving;
                lblSave.BackColor = Color.AliceBlue;

                lblSave.Visible = true;
                lblSave.BringToFront();

                ctl_ProgressBar.Value = ctl_ProgressBar.Minimum;
                ctl_ProgressBar.Visible = true;
                ctl_ProgressBar.BringToFront();

                // timerProgress moves the progress bar through UpdateProgress until UpdateMenuItem
                // disables it.
                this.timerProgress.Enabled = true;
            }
            else
            {
                stopSem.Release();
                int hrDelete = TalmedorPlayerWrapper.MP_Delete(mp);
                Logger.LogDebug(Constants.DEBUG_LOG, this.GetType().FullName, "SaveToFile()", "MP_Delete, hr = " + hrDelete);
                mp = IntPtr.Zero;
                UpdateMenuItem();
                TalmedorCallbackFunctions.finishTime = 0;
                UpdateDisplay(TalmedorCallbackFunctions.finishTime);

                // CancelSaving clears the frame handler, sets the idle menus, joins any earlier
                // save thread and deletes a partial file at saveAsFilePath. isStopped and isSaving
                // are then set for the failed state.
                CancelSaving(null, null);
                
                isSaving = false;
                isStopped = true;

                MessageBox.Show(Resources.SaveFailed, Resources.GalneVex,
                                 MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// This runs on the UI thread when the user cancels, and when SaveToFile fails. It detaches
        /// frame display first and pauses 100 ms, then marks the run stopped. The join blocks the
        /// UI thread, so SaveTalmedor's queued BeginInvoke calls run only after it returns. The
        /// output file is deleted last, once the worker has finished.
        /// </summary>
        private void CancelSaving(object sender, System.EventArgs e)
        {
            SetLastFrame();
            TalmedorManager.callback.DisplayFrameHandler = null;
            Thread.Sleep(100);
            UpdateMenuItem();
            // Marked before the engine is told, so a save that still ends with success is not
            // counted as done.
            isStopped = true;
            TalmedorManager.callback.TalmedorStatus = (int)TalmedorCallbackFunctions.TalmedorState.Stopping;

            if (saveThread != null)
            {
                saveThread.Join();
            }
            DeleteFile();
        }

        /// <summary>
        /// Decoded frames may arrive on a non-UI thread. In that case they are queued to the UI
        /// thread with BeginInvoke, otherwise they are drawn directly.
        /// </summary>
        private void callback_DisplayFrameHandler(CustomBmp bmp)
        {
            if (this.InvokeRequired)
            {
                TalmedorCallbackFunctions.DisplayFrameEvent del = new TalmedorCallbackFunctions.DisplayFrameEvent(DisplayFrame);
                object[] args = new object[1];
                args[0] = bmp;
                this.BeginInvoke(del, args);
            }
            else
            {
                DisplayFrame(bmp);
            }
        }

        /// <summary>
        /// The frame is converted to a bitmap once and cached on the frame object. The expansion
        /// assumes packed RGB565 data of width*height*2 bytes, for example 176x144 gives 50688
        /// bytes.
        /// </summary>
        public void DisplayFrame(CustomBmp imgFrame)
        {
            // The 16-bit frame data is expanded into a 32bpp bitmap through LockBits, and the bits
            // are unlocked before the bitmap is shown.
            if (imgFrame.bmp == null)
            {
                imgFrame.bmp = new Bitmap(imgFrame.frame.Width, imgFrame.frame.Height);
                System.Drawing.Imaging.BitmapData bmpData = imgFrame.bmp.LockBits(new Rectangle(0, 0, imgFrame.bmp.Width, imgFrame.bmp.Height),
                                                                                 System.Drawing.Imaging.ImageLockMode.WriteOnly, 
                                                                                 System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                
                Frame.ExpandRGB565(imgFrame.frame.Data, bmpData);
                imgFrame.bmp.UnlockBits(bmpData);
            }

            Player.Image = imgFrame.bmp;
        }

        /// <summary>
        /// Native code calls this through mp_pfnGetEvent. Only the STOP event is handled, and every
        /// other event is ignored.
        /// </summary>
        private void GetEventHandler(int evt, int p1, int p2)
        {
            switch (evt)
            {
                // When the graph ends it is stopped immediately.
                case (int)TalmedorPlayerWrapper.TALMEDOR_EVENT.STOP:
                    {
                        int hr;
                        int dw = 10000;
                        hr = TalmedorPlayerWrapper.MP_StopGraph(mp, -1, ref dw);
                    }
                    break;
            }
        }

        private void UpdateProgress()
        {
            // MP_GetProgress is read on each timerProgress tick. Values of 0 or less, or a zero
            // duration, leave the bar unchanged.
            int nProgress = TalmedorPlayerWrapper.MP_GetProgress(mp);

            if (nProgress > 0 && talmedorDuration > 0)
            {
                // Progress is scaled to 0..100 against the duration. For example, 15000 of 30000
                // gives 50. talmedorDuration is only set by StartPlayThread. The bar never moves
                // backwards.
                int barPosition = (nProgress * 100) / talmedorDuration;

                if (barPosition > ctl_ProgressBar.Value)
                {
                    ctl_ProgressBar.Value = barPosition;
                }
            }
        }

        private void timerProgress_Tick(object sender, EventArgs e)
        {
            UpdateProgress();
        }

        

        /// <summary>
        /// Picks the folder on the chosen card, or the root of main memory, and returns the first
        /// free name from talmedor001.wmv to talmedor999.wmv. If the folder cannot be created, it
        /// returns a path under the root with no extension. When all 999 names are taken, it
        /// returns talmedor001.wmv, which the caller then offers to overwrite.
        /// </summary>
        private string SuggestedFileName
        {
            get
            {
                //get the list of storage cards
                DirectoryInfo folderInfo = null;
                List<string> list = new List<string>();

                string mainPath = Constants.MAIN_MEMORY_ROOT;
                string fullFileName = string.Empty;

                // Main memory is used when the memory preference, lowercased, equals
                // Resources.MainMemory. Otherwise mainPath becomes the existing storage card whose
                // name matches the preference, ignoring case, and stays at the main memory root
                // when none matches.
                if (!ConfigurationManager.personalization.prefMemory.Memory.ToLower().Equals(Resources.MainMemory))
                {
                    string[] storageCards = MediaManager.MediaManagerInstance().StorageCards;

                    if (storageCards != null)
                    {
                        foreach (string s in storageCards)
                        {
                            if (Directory.Exists(s))
                            {
                                //if it is the selected storage card
                                if (s.ToLower().Equals(ConfigurationManager.personalization.prefMemory.Memory.ToLower()))
                                {
                                    mainPath = s;
                                }
                            }
                        }
                    }
                }

                fullFileName = Path.Combine(mainPath, Resources.TalmedorFolder);
                string filePath = string.Empty;

                if (!Directory.Exists(fullFileName))
                {
                    try
                    {
                        folderInfo = Directory.CreateDirectory(fullFileName);
                    }
                    catch (Exception)
                    {
                        filePath = Path.Combine(Constants.MAIN_MEMORY_ROOT, Resources.TalmedorFolder);
                        filePath = Path.Combine(filePath, Constants.DEFAULT_FILENAME_PREFIX + "000");

                        return filePath;
                    }
                }

                folderInfo = new DirectoryInfo(fullFileName);
                // Existing names are lowercased before being collected, so the search for a free
                // name ignores case.
                FileInfo[] filesArr = folderInfo.GetFiles(Constants.WMV_EXT_ALL);

                //Iterate through each file in folderInfo, if they have the same file extension add them to the list
                if (filesArr.Length > 0)
                {
                    foreach (FileInfo fi in filesArr)
                    {
                        //turn filename to lowercase before checking
                        if (fi.Name.ToLower().StartsWith(Constants.DEFAULT_FILENAME_PREFIX))
                        {
                            list.Add(fi.Name.ToLower());
                        }
                    }
                }

                string newFileName = string.Empty;

                //Supports 3 character numerical. e.g. talmedor001 to talmedor999
                for (int i = 1; i <= Constants.MAX_POSTFIX_FILENAME; i++)
                {
                    // The number is zero-padded to three digits, so 7 gives "007", 42 gives "042"
                    // and 123 gives "123".
                    if (i < 10)
                    {
                        newFileName = Constants.DEFAULT_FILENAME_PREFIX + "00" + i + Constants.WMV_EXT;
                    }
                    else if (i < 100)
                    {
                        newFileName = Constants.DEFAULT_FILENAME_PREFIX + "0" + i + Constants.WMV_EXT;
                    }
                    else
                    {
                        newFileName = Constants.DEFAULT_FILENAME_PREFIX + i + Constants.WMV_EXT;
                    }

                    if (!list.Contains(newFileName.ToLower()))
                    {
                        newFileName = Path.Combine(fullFileName, newFileName);
                        return newFileName;
                    }
                }

                return Path.Combine(fullFileName, Constants.DEFAULT_FILENAME_PREFIX + Constants.MIN_POSTFIX_FILENAME + Constants.WMV_EXT);
            }
        }

        /// <summary>
        /// An empty path or a file that does not exist is skipped.
        /// </summary>
        private void DeleteFile()
        {
            if (!saveAsFilePath.Equals(string.Empty))
            {
                if (File.Exists(this.saveAsFilePath))
                {
                    File.Delete(this.saveAsFilePath);
                }
            }
        }

        #endregion

        /// <summary>
        /// Texts are localized before the layout is built, because ChangeLayout measures
        /// lblSave.Text to place the progress bar.
        /// </summary>
        private void TalmedorPlayer_Load(object sender, System.EventArgs e)
        {
            LocalizeScreen();
            InitialiseForm();
        }

        /// <summary>
        /// Any change in the incoming-call state leaves full screen and stops a running preview. A
        /// save in progress keeps running.
        /// </summary>
        private void incomingCall_Changed(object sender, ChangeEventArgs args)
        {
            if (IsFullScreen)
            {
                IsFullScreen = false;
            }

            if (!isStopped && !isSaving)
            {
                StopPlayback();
            }
        }

        /// <summary>
        /// The first focus starts playback. isPlayed keeps later focus events, such as returning
        /// from a message box, from starting it again.
        /// </summary>
        private void TalmedorPlayer_GotFocus(object sender, System.EventArgs e)
        {
            // Form loses focus on opening msgbox
            if (!isPlayed)
            {
                ResetMenuItem();
                StartPlayThread();
                isPlayed = true;
            }
        }

        private void TalmedorPlayer_Click(object sender, System.EventArgs e)
        {
            IsFullScreen = false;
        }

        /// <summary>
        /// Arrow keys, Enter and the numeric keypad keys leave full screen. Any other key is
        /// ignored.
        /// </summary>
        private void TalmedorPlayer_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up || 
                e.KeyCode == Keys.Down || 
                e.KeyCode == Keys.Left || 
                e.KeyCode == Keys.Right ||
                e.KeyCode == Keys.Return || 
                // to support alphanumeric keypad only
                (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9))
            {
                if (IsFullScreen)
                {
                    IsFullScreen = false;
                }
            }
        }

        /// <summary>
        /// Returns to the style form only when UIManager supplies it. This form is then hidden and
        /// the engine is closed and its graph deleted.
        /// </summary>
        private void mnuBack_Click(object sender, System.EventArgs e)
        {
            Ctl_ProgressBar.totalLoadTime = 0;

            SelectStyle selectStyle = (SelectStyle)UIManager.GetForm(Constants.FORM_SELECT_STYLE);
            if (selectStyle != null)
            {
                selectStyle.Visible = true;
                this.Visible = false;
                ResetTalmedorEngine();
            }
        }

        /// <summary>
        /// mnuPause acts as a state machine driven by its text. Stop ends playback. Save checks
        /// storage, picks a file name and asks before overwriting. Cancel asks for confirmation
        /// and, if confirmed, aborts the save.
        /// </summary>
        private void mnuPause_Click(object sender, System.EventArgs e)
        {
            if (mnuPause.Text.Equals(Resources.Stop))
            {
                StopPlayback();
                mnuPause.Text = Resources.Save;
            }
            else if (mnuPause.Text.Equals(Resources.Save))
            {
                //prompt user if the file already exists
                if (!MediaManager.MediaManagerInstance().HasSufficientStorage)
                {
                    MessageBox.Show(Resources.InsufficientStorage, Resources.SaveTalmedor);
                    return;
                }

                saveAsFilePath = SuggestedFileName;

                // When the suggested file exists, Yes deletes it and saves. An exception from the
                // delete or from SaveToFile shows UnableToReplaceFile.
                if (System.IO.File.Exists(saveAsFilePath))
                {
                    DialogResult dr = MessageBox.Show(saveAsFilePath + " " + Resources.FileExists, Resources.GalneVex,
                                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

                    if (dr == DialogResult.Yes)
                    {
                        try
                        {
                            File.Delete(saveAsFilePath);
                            SaveToFile();
                        }
                        catch (Exception)
                        {
                            MessageBox.Show(Resources.UnableToReplaceFile, Resources.SaveTalmedor);
                        }
                    }
                }
                else
                {
                    SaveToFile();
                }
            }
            else if (mnuPause.Text.Equals(Resources.Cancel))
            {
                DialogResult dr = MessageBox.Show(Resources.ConfirmCancellation, Resources.SaveTalmedor,
                                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                // mnuPause stays disabled while the cancel is handled. If the user answers No, a
                // cleared frame handler is restored so frames show again.
                mnuPause.Enabled = false;
                if (dr == DialogResult.Yes)
                {
                    CancelSaving(null, null);
                    MessageBox.Show(Resources.SaveCancelled, Resources.SaveTalmedor);
                }
                else
                {
                    if (TalmedorManager.callback.DisplayFrameHandler == null)
                    {
                        TalmedorManager.callback.DisplayFrameHandler = new TalmedorCallbackFunctions.DisplayFrameEvent(callback_DisplayFrameHandler);
                    }
                }
                mnuPause.Enabled = true;
            }
        }

        private void mnuOrientation_Click(object sender, System.EventArgs e)
        {
                IsFullScreen = true;
        }

        /// <summary>
        /// Playback is stopped and joined before the engine is reset and the application exits.
        /// </summary>
        private void mnuExit_Click(object sender, System.EventArgs e)
        {
            StopPlayback();

            if (isStopped)
            {
                ResetTalmedorEngine();
                Application.Exit();
            }
        }

        private void mnuStop_Click(object sender, System.EventArgs e)
        {
            StopPlayback();
        }

        /// <summary>
        /// Replays the composition. It is reachable only after a run, when UpdateMenuItem has
        /// enabled it.
        /// </summary>
        private void mnuPlay_Click(object sender, System.EventArgs e)
        {
            StartPlayThread();
        }

        /// <summary>
        /// The About form is shown only when UIManager returns one, and this form is then hidden.
        /// </summary>
        private void mnuAbout_Click(object sender, System.EventArgs e)
        {
            About aboutForm = new About();
            aboutForm = (About)UIManager.GetForm(aboutForm);
            if (aboutForm != null)
            {
                aboutForm.Visible = true;
                this.Visible = false;
            }
        }

        /// <summary>
        /// The options form is shown only when UIManager returns one, and this form is then hidden.
        /// </summary>
        private void mnuOptions_Click(object sender, EventArgs e)
        {
            SetOptions setOptionsForm = new SetOptions();
            setOptionsForm = (SetOptions)UIManager.GetForm(setOptionsForm);
            if (setOptionsForm != null)
            {
                setOptionsForm.Visible = true;
                this.Visible = false;
            }
        }

        /// <summary>
        /// Queued by SaveTalmedor after a successful save. It passes the saved path to the
        /// MakeAnother form and hides this form.
        /// </summary>
        private void DisplayMakeAnother()
        {
            MakeAnother makeAnotherForm = new MakeAnother(saveAsFilePath);
            makeAnotherForm = (MakeAnother)UIManager.GetForm(makeAnotherForm);
            if (makeAnotherForm != null)
            {
                makeAnotherForm.Visible = true;
                this.Visible = false;
            }
        }
    }
}
