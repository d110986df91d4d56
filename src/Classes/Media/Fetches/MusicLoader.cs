/*
 * Collects the full paths of audio files under a folder tree, breadth first, on a new thread. When
 * the tree is done, it raises FinishedLoadingMediaHandler with Completed on that same thread.
 * Start clears musicList and records the root before the thread starts. The thread adds to
 * musicList without locking, so the list is complete only once the event fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Alreno.Classes.Media.Fetches
{
    /// <summary>
    /// Scans a folder tree on a worker thread for music files. The finished event is raised on
    /// that worker thread.
    /// </summary>
    public class MusicLoader
    {
        public List<string> musicList = new List<string>();

        public event FinishedLoadingMediaEvent FinishedLoadingMediaHandler;
        public delegate void FinishedLoadingMediaEvent(LoadStatus status);
        public enum LoadStatus
        {
            /// <summary>
            /// Completed is the only status ever raised.
            /// </summary>
            Completed = 2,
        }

        private string root;

        /// <summary>
        /// Starts the scan; false when the folder does not exist.
        /// </summary>
        public bool Start(string folder)
        {
            // A missing folder leaves musicList and any scan already running untouched.
            if (!Directory.Exists(folder))
            {
                return false;
            }

            musicList.Clear();
            root = folder;
            new Thread(new ThreadStart(ThreadProc)).Start();
            return true;
        }

        private void ThreadProc()
        {
            Queue<DirectoryInfo> pending = new Queue<DirectoryInfo>();
            pending.Enqueue(new DirectoryInfo(root));

            while (pending.Count > 0)
            {
                DirectoryInfo dir = pending.Dequeue();
                // An exception while listing a folder ends that folder's turn, and none of its
                // subfolders join the queue; the rest of the queue is still scanned.
                try
                {
                    foreach (FileInfo file in dir.GetFiles())
                    {
                        // The extension is lower-cased before the lookup in
                        // Constants.AUDIO_FORMATS.
                        if (Constants.AUDIO_FORMATS.Contains(file.Extension.ToLower()))
                        {
                            musicList.Add(file.FullName);
                        }
                    }
                    foreach (DirectoryInfo subDir in dir.GetDirectories())
                    {
                        // Subfolders queue behind the folders already pending, so shallower
                        // folders are listed first.
                        pending.Enqueue(subDir);
                    }
                }
                catch (Exception)
                {
                }
            }

            // With no subscriber the scan ends without notice.
            if (FinishedLoadingMediaHandler != null)
            {
                FinishedLoadingMediaHandler(LoadStatus.Completed);
            }
        }
    }
}
