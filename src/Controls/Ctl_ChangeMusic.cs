/*
 * User control that lists the music files found by a MusicLoader in a tree view, each labelled
 * with its name and play time, and preselects a track. GetMusicList starts the loader, and the
 * loader's finish callback is marshalled onto the control's thread with Invoke. Only a Completed
 * result builds the list. When nothing is found, the tree is hidden behind a message label and the
 * owning ChangeMusic form is told to disable its menus. The selected node's Tag carries a
 * CustomMusic that the form reads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using Alreno.Classes;
using Alreno.Classes.Media;
using Alreno.Classes.Media.Fetches;
using Alreno.Properties;
using Alreno.Classes.UI;
using Alreno.Classes.Media.Fetches.Helper;
using Alreno.Classes.Talmedor;

namespace Alreno.Controls
{
    public partial class Ctl_ChangeMusic : UserControl
    {
        private MusicLoader musicLoader = new MusicLoader();  // this is for MUSIC control
        private Label lblHeader;
        private Label lblFooter;

        private string musicName = string.Empty;
        /// <summary>
        /// Style list from the form. LoadMusicList reads the entry at the saved SelectedStyle
        /// index, so that index must be valid for this list.
        /// </summary>
        private List<Style> styleList;

        public Ctl_ChangeMusic()
        {
            InitializeComponent();
            this.lblHeader = Helper.AddHeader(Properties.Resources.SelectMusicHeader);
            this.Controls.Add(this.lblHeader);

            this.lblFooter = Helper.AddFooter(Properties.Resources.LoadingMusic);
            this.Controls.Add(this.lblFooter);
        }

        public void GetMusicList(List<Style> styleList)
        {
            this.styleList = styleList;
            musicLoader.FinishedLoadingMediaHandler += new MusicLoader.FinishedLoadingMediaEvent(musicLoader_FinishedLoadingMediaHandler);
            bool ok = musicLoader.Start(Properties.Resources.DefaultFolder);
            // A false return from Start shows the empty state at once, without waiting for a
            // callback.
            if (!ok)
                this.NoMediaFound();
        }

        private void musicLoader_FinishedLoadingMediaHandler(MusicLoader.LoadStatus status)
        {
            MusicLoader.FinishedLoadingMediaEvent handler = new MusicLoader.FinishedLoadingMediaEvent(FinishedLoadingMedia);
            Object[] args = { status };
            // Invoke blocks the loader's calling thread until FinishedLoadingMedia has run on the
            // UI thread.
            this.Invoke(handler, args);
        }

        private void FinishedLoadingMedia(MusicLoader.LoadStatus status)
        {
            // Any other status leaves the footer at its loading text and the tree empty.
            if (status.Equals(Alreno.Classes.Media.Fetches.MusicLoader.LoadStatus.Completed))
            {
                lblFooter.Text = musicLoader.musicList.Count + " " + Properties.Resources.FilesFound;
                LoadMusicList();
            }
        }
        
        private void LoadMusicList()
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                string filename = string.Empty;
                int idx = MediaManager.talmedorSettings.SelectedStyle;
                // i counts only nodes that were actually added, so selIdx stays a valid index into
                // trvMusic.Nodes.
                int i = 0;
                int selIdx = 0;
                TreeNode selectedNode = null;
                foreach (string musicFilename in musicLoader.musicList)
                {
                    filename = System.IO.Path.GetFileName(musicFilename);
                    if (filename.Length > Constants.MAX_MUSICNAME_LENGTH) //USER INTERFACE ENHANCEMENT: long filename will cause the UI to display messy. trim to max. 16chars
                    {
                        filename = filename.Substring(0, Constants.MAX_MUSICNAME_LENGTH) + Constants.ELLIPSIS;
                    }

                    IMediaReader mediaReader = AudioReader.Create(musicFilename);
                    if (mediaReader is AudioReader)
                    {
                        AudioReader audioReader = (AudioReader)mediaReader;
                        // DateTime treats the value as 100-nanosecond ticks, so 1,800,000,000
                        // becomes 03:00 in the mm:ss label.
                        Int64 duration = audioReader.Duration[Duration.TIME_FORMAT_MEDIA_TIME];
                        DateTime dt = new DateTime(duration);

                        filename = filename + " [" + dt.ToString("mm:ss") + "]";
                        TreeNode musicNode = new TreeNode(filename);

                        CustomMusic customMusic = new CustomMusic();
                        customMusic.FilePath = musicFilename;
                        customMusic.FileDisplayAs = filename;
                        customMusic.MusicDuration = duration;
                        musicNode.Tag = customMusic;
                        
                        musicNode.Text = customMusic.FileDisplayAs;
                        trvMusic.Nodes.Add(musicNode);

                        // The saved SelectedMusic takes precedence over the style's MusicPath.
                        // Both comparisons ignore case.
                        if (customMusic.FilePath.ToLower().Equals(MediaManager.talmedorSettings.SelectedMusic.ToLower()))
                        {
                            selectedNode = musicNode;
                        }
                        if (customMusic.FilePath.ToLower().Equals(styleList[idx].MusicPath.ToLower()))
                        {
                            selIdx = i;
                        }
                        i++;
                        mediaReader.ReleaseResources();
                    }
                }

                if (trvMusic.Nodes.Count > 0)
                {
                    // With no saved match, the style's track is chosen, or the first node when
                    // that is absent too.
                    if (selectedNode == null)
                    {
                        selectedNode = trvMusic.Nodes[selIdx];
                    }
                    if (trvMusic.Nodes.Contains(selectedNode))
                    {
                        trvMusic.SelectedNode = selectedNode;
                    }
                }
                else
                {
                    NoMediaFound();
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        public void NoMediaFound()
        {
            trvMusic.Visible = false;
            Label noTracksFound = new Label();
            noTracksFound.Text = Properties.Resources.NoMediaFound;
            noTracksFound.Width = this.Width - 10;
            noTracksFound.Location = new System.Drawing.Point(5, trvMusic.Location.Y + 10);
            pnlMusic.Controls.Add(noTracksFound);

            // The form disables Play and Save only when NumMusicFile is zero.
            Forms.ChangeMusic frm = (Forms.ChangeMusic)UIManager.GetForm(Constants.FORM_CHANGE_MUSIC);
            if (frm != null)
            {
                frm.ResetMenu();
            }
        }
        
        public TreeNode SelectedMusic
        {
            get { return this.trvMusic.SelectedNode; }
        }

        public int NumMusicFile
        {
            // Counts every file the loader found, including any that were not turned into nodes.
            get { return this.musicLoader.musicList.Count; }
        }
    }
}
