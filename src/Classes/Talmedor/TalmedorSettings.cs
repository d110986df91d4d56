/*
 * Holds the user's current choices for one production: the chosen style, the music and whether it
 * was changed, the media file list, and the output format. These are plain get/set properties with
 * no checks.
 */
using System;
using System.Collections.Generic;

namespace Alreno.Classes.Talmedor
{
    public class TalmedorSettings
    {

        private bool isMusicChanged;

        /// <summary>
        /// Starts at -1, which is outside the ids Style assigns counting up from 0.
        /// </summary>
        private int selectedStyle = -1;
        public int SelectedStyle
        {
            get { return selectedStyle; }
            set { selectedStyle = value; }
        }

        public bool IsMusicChanged
        {
            get { return isMusicChanged; }
            set { isMusicChanged = value; }
        }

        // music
        private string selectedMusic = String.Empty;
        public string SelectedMusic
        {
            get { return selectedMusic; }
            set { selectedMusic = value; }
        }

        // media list
        private List<string> selectedMedia = new List<string>();
        /// <summary>
        /// The setter replaces the list object itself, so anyone still holding the old list no
        /// longer sees the current selection.
        /// </summary>
        public List<string> SelectedMedia
        {
            get { return selectedMedia; }
            set { selectedMedia = value; }
        }

        int selectedOutputFormat;
        public int SelectedOutputFormat
        {
            get { return selectedOutputFormat; }
            set { selectedOutputFormat = value; }
        }
    }
}
