using System;

namespace Alreno.Classes.Media.Fetches.Helper
{
    /// <summary>
    /// A music file of the music list; MusicDuration is in media time (100 ns units).
    /// </summary>
    public class CustomMusic
    {
        private string filePath;
        private string fileDisplayAs;
        private long musicDuration;

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        public string FileDisplayAs
        {
            get { return fileDisplayAs; }
            set { fileDisplayAs = value; }
        }

        public long MusicDuration
        {
            get { return musicDuration; }
            set { musicDuration = value; }
        }
    }
}
