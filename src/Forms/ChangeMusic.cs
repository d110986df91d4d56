/*
 * Form where the user previews and picks the background music for the styles. On Load it localises
 * the menu texts and asks the listing control to fill itself. The Play/Stop item's text doubles as
 * the playback state, and both the menu and the Enter key toggle it. Playback drives a native
 * player through the handle mp, and player events come back through a callback marshalled onto the
 * UI thread, where a STOP event tears the player down. Save checks the selected file and writes it
 * to the shared settings, and both Save and Back return to the SelectStyle form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Alreno.Controls;
using Alreno.Classes;
using Alreno.Classes.Talmedor;
using static Alreno.Classes.Talmedor.WLibWrapper;
using Alreno.Classes.Media;
using Alreno.Classes.Media.Fetches.Helper;
using Alreno.Classes.Media.Fetches;
using Alreno.Classes.UI;


namespace Alreno.Forms
{
    public partial class ChangeMusic : Form
    {
        private List<Style> styleList;
        /// <summary>
        /// Kept in a field because Playback hands the native player a function pointer made from
        /// it. The delegate must stay referenced while the player can call it.
        /// </summary>
        private TalmedorPlayerWrapper.GetEventCallBack mp_pfnGetEvent;
        
        public ChangeMusic(List<Style> styleList)
        {
            InitializeComponent();
            this.styleList = styleList;
            mp_pfnGetEvent = new TalmedorPlayerWrapper.GetEventCallBack(GetEventHandler);
        }

        private void ChangeMusic_Load(object sender, EventArgs e) 
        {
            LocalizeScreen();
            musicListing.GetMusicList(styleList);
        }
        
        public void ResetMenu()
        {
            // Called by the listing control when nothing was found. When files are present, the
            // menus are left as they are.
            if (musicListing.NumMusicFile <= 0)
            {
                mnuPlayback.Enabled = false;
                mnuSave.Enabled = false;
            }
        }

        private void LocalizeScreen()
        {
            this.mnuPlayback.Text = Properties.Resources.Play;
            this.mnuMenu.Text = Properties.Resources.Menu;
            this.mnuSave.Text = Properties.Resources.Save;
            this.mnuBack.Text = Properties.Resources.Back;
        }

        private void GetEventHandler_Invoked(int evt, int p1, int p2)
        {
            // Only STOP is handled; other events are ignored.
            if (evt == (int)TalmedorPlayerWrapper.TALMEDOR_EVENT.STOP)
            {
                this.StopMusicPlayback();
                this.mnuPlayback.Text = Properties.Resources.Play;
                this.mnuMenu.Enabled = true;
            }
        }

        private void GetEventHandler(Int32 evt, Int32 p1, Int32 p2)
        {
            if (this.InvokeRequired)//try marshal to main thread if are in any worker thread
            {
                TalmedorPlayerWrapper.GetEventCallBack handler = new TalmedorPlayerWrapper.GetEventCallBack(GetEventHandler_Invoked);
                Object[] args = { evt, p1, p2 };
                this.Invoke(handler, args);
            }
            else//already in main thread
            {
                GetEventHandler_Invoked(evt, p1, p2);
            }
        }
        
        private void mnuPlayback_Click(object sender, EventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            // The item's current text decides the action, so LocalizeScreen, Playback and
            // StopMusicPlayback must keep it in step.
            if (menuItem.Text.Equals(Properties.Resources.Play))
            {
                Playback();
            }
            else if (menuItem.Text.Equals(Properties.Resources.Stop))
            {
                this.StopMusicPlayback();
            }
        }
        
        private void mnuSave_Click(object sender, EventArgs e)
        {
            TreeNode selectedMusic = this.musicListing.SelectedMusic;
            // Assumes a node is selected. The tag is the CustomMusic set by the listing control.
            CustomMusic music = (CustomMusic)selectedMusic.Tag;
            // Checks run in order: valid file name, file present, then duration within the MIN/MAX
            // range. Only the first failure is shown.
            if (!TalmedorClipInfo.IsValidFileName(music.FilePath))
            {
                MessageBox.Show(Properties.Resources.InvalidFileName, Properties.Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
            else if (!System.IO.File.Exists(music.FilePath))
            {
                MessageBox.Show(Properties.Resources.FileNotFound, Properties.Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
            else if ((music.MusicDuration < Constants.MIN_MUSIC_DURATION) || (music.MusicDuration > Constants.MAX_MUSIC_DURATION))
            {
                MessageBox.Show(Properties.Resources.DurationOutOfRange, Properties.Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
            else
            {
                // IsMusicChanged flags the new choice for code that reads the shared settings.
                MediaManager.talmedorSettings.SelectedMusic = music.FilePath;
                MediaManager.talmedorSettings.IsMusicChanged = true;
                MessageBox.Show(Properties.Resources.MusicChangedTo + " "
                        + music.FilePath + " "
                        + Properties.Resources.Successfully, Properties.Resources.ChangeMusic);
                
                this.DisplayForm();
            }
        }

        private void mnuBack_Click(object sender, EventArgs e)
        {
            this.DisplayForm();
        }

        private void DisplayForm()
        {
            // If no SelectStyle form is registered, nothing happens and this form stays shown.
            SelectStyle form = (SelectStyle)UIManager.GetForm(Constants.FORM_SELECT_STYLE);
            if (form != null)
            {
                form.Visible = true;
                this.Visible = false;
                UIManager.RemoveForm(this);
            }
        }

        private void Playback()
        {
            bool playStatus = false;
            TreeNode selectedMusic = this.musicListing.SelectedMusic;
            CustomMusic music = (CustomMusic)selectedMusic.Tag;
            if (!System.IO.File.Exists(music.FilePath))
            {
                MessageBox.Show(Properties.Resources.FileNotFound, Properties.Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                return;
            }

            // Any previous player is cleaned up first, so at most one is alive at a time.
            this.StopMusicPlayback();

            // Each step runs only if the one before succeeded: create, init, load the file, attach
            // the event callback, then start the graph.
            mp = TalmedorPlayerWrapper.MP_Create();
            if (mp != IntPtr.Zero)
            {
                Int32 err;
                err = TalmedorPlayerWrapper.MP_Init(mp);
                if (err >= 0)
                {
                    err = TalmedorPlayerWrapper.MP_PlayMedia(mp, music.FilePath);
                    if (err >= 0)
                    {
                        TalmedorPlayerWrapper.MP_SetEventCallback(mp, Marshal.GetFunctionPointerForDelegate(mp_pfnGetEvent));
                        err = TalmedorPlayerWrapper.MP_StartGraph(mp);
                        if (err >= 0)
                        {
                            playStatus = true;
                        }
                    }
                }
            }
            if (!playStatus)
            {
                // Any failure frees what was created, reports out of memory and closes the
                // application.
                this.StopMusicPlayback();
                MessageBox.Show(Properties.Resources.OutOfMemory, Properties.Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                Application.Exit();
                return;
            }
            this.mnuPlayback.Text = Properties.Resources.Stop;
            // The menu stays disabled during playback, so Save and Back cannot be reached.
            this.mnuMenu.Enabled = false;
        }
        
        private void StopMusicPlayback()
        {
            if (mp != IntPtr.Zero)
            {
                TalmedorPlayerWrapper.MP_Clean(mp);
                // Zeroing the handle makes later calls skip MP_Clean.
                mp = IntPtr.Zero;
            }
            this.mnuPlayback.Text = Properties.Resources.Play;
            this.mnuMenu.Enabled = true;
        }

        private IntPtr mp = IntPtr.Zero;
        private void ChangeMusic_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter mirrors the Play/Stop item, using its text as the state.
            if (e.KeyCode == Keys.Enter)
            {
                if (mnuPlayback.Text.Equals(Properties.Resources.Play))
                {
                    Playback();
                }
                else if (mnuPlayback.Text.Equals(Properties.Resources.Stop))
                {
                    StopMusicPlayback();
                }
            }
        }
    }
}
