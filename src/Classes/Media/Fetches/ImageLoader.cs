/*
 * Scans folder trees on a background thread for picture and video files and turns each new one
 * into a thumbnail bitmap wrapped in a CustomImage. Start seeds a shared queue with the existing
 * root folders and launches ThreadProc, which works from the head of that queue. Folders append
 * their files and subfolders to the tail, and files are checked, thumbnailed and reported through
 * GotThumbNailHandler between StartAddMediaHandler and FinishedAddMediaHandler. BeginStop only
 * sets a flag that the loop reads between items, so the unvisited queue survives and Resume can
 * pick it up. All events are raised on the scanning thread, so UI handlers must marshal to their
 * own thread.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Collections.Generic;
using Alreno.Classes.Media.Fetches.Helper;
using Alreno.Classes.Talmedor;
using static Alreno.Classes.Talmedor.WLibWrapper;
using Alreno.Classes.Media;

namespace Alreno.Classes.Media.Fetches
{
    public class ImageLoader
    {
        /// <summary>
        /// IsLoaded skips any file that matches an entry here by path, ignoring case, and by
        /// creation time.
        /// </summary>
        public List<CustomImage> images = new List<CustomImage>();
        /// <summary>
        /// Folders to scan. Start creates the list if it is null and adds the DefaultFolder
        /// resource when it is empty.
        /// </summary>
        public List<String> root;

        /// <summary>
        /// Holds DirectoryInfo and FileInfo items still to visit. The head item stays queued while
        /// it is processed and is dequeued only afterwards.
        /// </summary>
        Queue pending = new Queue();
        /// <summary>
        /// ThreadProc reads this before each item, so setting it never interrupts a file that is
        /// already being processed.
        /// </summary>
        bool shouldStop;
        private Thread thread;

        public event GotThumbNailEvent GotThumbNailHandler;
        public delegate void GotThumbNailEvent(CustomImage customImage);
        public event FinishedLoadingMediaEvent FinishedLoadingMediaHandler;
        public delegate void FinishedLoadingMediaEvent(LoadStatus status);
        public enum LoadStatus
        {
            UserStopped = 0,
            Resume = 1,
            Completed = 2,
        }

        public event StartAddMediaEvent StartAddMediaHandler;
        public delegate void StartAddMediaEvent(string filePath);

        public event FinishedAddMediaEvent FinishedAddMediaHandler;
        public delegate void FinishedAddMediaEvent();

        private int width = Constants.IMAGE_THUMBNAIL_WIDTH;
        private int height = Constants.IMAGE_THUMBNAIL_HEIGHT;
        private bool isStorage = false;
        private Bitmap videoIcon;

        public bool IsScanning
        {
            // A non-null thread means a scan is running. ThreadProc sets it back to null before
            // raising FinishedLoadingMediaHandler, so the handler already sees IsScanning as false
            // and may call Start or Resume.
            get { return !(this.thread == null); }
        }

        public bool IsComplete
        {
            // Once the queue is drained, this also tells that nothing is left for Resume after a
            // stop.
            get { return this.pending.Count <= 0; }
        }

        public bool IsStorage
        {
            get { return isStorage; }
            set { isStorage = value; }
        }

        public void Start()
        {
            if (this.IsScanning)
            {
                return;
            }

            this.shouldStop = false;

            if (root == null || root.Count <= 0)
            {
                if (root == null)
                {
                    this.root = new List<String>();
                }
                this.root.Add(Alreno.Properties.Resources.DefaultFolder);
            }

            // Clearing drops anything left by a stopped scan, so Start begins afresh from the
            // roots, unlike Resume.
            pending.Clear();

            foreach (string path in root)
            {
                // Empty or missing roots are not queued. If none survive, the thread still starts,
                // finds an empty queue and reports Completed at once.
                if (IsExist(path))
                {
                    pending.Enqueue(new DirectoryInfo(path));
                }
            }

            thread = new Thread(new ThreadStart(ThreadProc));
            thread.Start();
        }

        public void BeginStop()
        {
            this.shouldStop = true;
        }

        public void Resume()
        {
            // Unlike Start, the queue is kept, so scanning continues with the items left after
            // BeginStop. If the queue is empty, the new thread just reports Completed.
            if (thread == null) //only if not scanning, re-start
            {
                shouldStop = false;
                thread = new Thread(new ThreadStart(ThreadProc));
                thread.Start();
            }
        }

        private bool IsExist(String directory)
        {
            // An empty string is rejected before any DirectoryInfo is built from it.
            if (directory.Equals(String.Empty))
            {
                return false;
            }

            DirectoryInfo tmpDir = new DirectoryInfo(directory);
            return tmpDir.Exists;
        }

        private void ThreadProc()
        {
            // This is a breadth-first walk: Proc(DirectoryInfo) appends children to the tail, so
            // every item at one depth comes before the next depth.
            while (this.shouldStop == false && pending.Count > 0)
            {
                Object tmpObj = pending.Peek();

                if (tmpObj is DirectoryInfo)
                {
                    DirectoryInfo dir = (DirectoryInfo)tmpObj;
                    // Skips folders ending in the TalmedorFolder resource and any path containing
                    // the ProgramFilesFolder resource, ignoring case.
                    if (dir.Exists && !dir.FullName.Replace(Path.DirectorySeparatorChar, Constants.SEPARATOR).ToLower().EndsWith(Alreno.Properties.Resources.TalmedorFolder.ToLower()) && dir.FullName.ToLower().IndexOf(Alreno.Properties.Resources.ProgramFilesFolder.ToLower()) < 0)
                    {
                        Proc(dir);
                    }
                }
                else if (tmpObj is FileInfo)
                {
                    FileInfo file = (FileInfo)tmpObj;
                    if (file.Exists)
                    {
                        Proc(file);
                    }
                }
                // The item is removed only after it has been processed, so a stop takes effect
                // with the finished item already gone from the queue.
                pending.Dequeue();
            }

            this.thread = null;

            if (this.FinishedLoadingMediaHandler != null)
            {
                // UserStopped is reported whenever items remain, and Completed when the queue ran
                // dry.
                this.FinishedLoadingMediaHandler(pending.Count > 0 ? LoadStatus.UserStopped : LoadStatus.Completed);
            }
        }

        private void Proc(FileInfo fileInfo)
        {
            // Files that fail TalmedorClipInfo.IsValidFileName are ignored without raising any
            // event.
            if (!TalmedorClipInfo.IsValidFileName(fileInfo.FullName))
            {
                return;
            }

            string imagesPath = System.IO.Path.Combine(Alreno.Controls.Helper.ExecutingAssembly(), Alreno.Properties.Resources.ImagesFolder);
            string drmFile = System.IO.Path.Combine(imagesPath, Constants.DEFAULT_DRM_ICON);

            if (Constants.PICTURE_FORMATS.Contains(fileInfo.Extension.ToLower()) || Constants.VIDEO_FORMATS.Contains(fileInfo.Extension.ToLower()))
            {
                // For files already in images, StartAddMediaHandler is not raised either.
                if (System.IO.File.Exists(fileInfo.FullName) && !IsLoaded(fileInfo))
                {
                    if (StartAddMediaHandler != null)
                    {
                        StartAddMediaHandler(fileInfo.FullName);
                    }

                    Bitmap bmp = null;
                    CustomImage customImage = null;
                    string thumbnailFile = fileInfo.FullName;

                    int isDRMFile = 0;
                    // A negative result from the DRM check marks the file as DRM and points the
                    // thumbnail source at the DRM icon. Otherwise isDRMFile keeps what the call
                    // wrote. Only the picture branch reads thumbnailFile; videos still decode
                    // their own first frame.
                    int err = WLibWrapper.FileDrmIsDRM(fileInfo.FullName, ref isDRMFile);
                    if (err < 0)
                    {
                        isDRMFile = 1;
                        thumbnailFile = drmFile;
                    }

                    try
                    {
                        if (Constants.PICTURE_FORMATS.Contains(fileInfo.Extension.ToLower()))
                        {
                            // Pictures use the adjustable ThumbNailWidth and ThumbNailHeight,
                            // while videos below use the fixed Constants size.
                            bmp = GenerateThumbNail(thumbnailFile, ThumbNailWidth, ThumbNailHeight);
                            if (bmp != null)
                            {
                                customImage = new CustomImage(bmp, fileInfo.FullName, fileInfo.CreationTime, fileInfo.Length, isDRMFile == 1);
                            }
                        }
                        else if (Constants.VIDEO_FORMATS.Contains(fileInfo.Extension.ToLower()))
                        {
                            bmp = MediaManager.MediaManagerInstance().ASFFirstFrame(fileInfo, Constants.IMAGE_THUMBNAIL_WIDTH, Constants.IMAGE_THUMBNAIL_HEIGHT);
                            if (bmp != null)
                            {
                                // The video icon is painted onto the first frame in place before
                                // the frame is wrapped.
                                bmp = OverlayVideoIcon(bmp);
                                customImage = new CustomImage(bmp, fileInfo.FullName, fileInfo.CreationTime, fileInfo.Length, isDRMFile == 1);
                            }
                        }

                        // A null bitmap means decoding failed. No CustomImage is reported, but
                        // FinishedAddMediaHandler below still fires to pair with
                        // StartAddMediaHandler.
                        if (bmp != null && GotThumbNailHandler != null)
                        {
                            GotThumbNailHandler(customImage);
                        }
                    }
                    finally
                    {
                        bmp = null;
                        customImage = null;
                    }

                    if (FinishedAddMediaHandler != null)
                    {
                        FinishedAddMediaHandler();
                    }
                }
            }
        }

        private void Proc(DirectoryInfo dir)
        {
            if (dir.Exists)
            {
                try
                {
                    // Files are queued before subfolders, so a folder's own files are reached
                    // first within its level.
                    FileInfo[] files = dir.GetFiles();

                    foreach (FileInfo fileInfo in files)
                    {
                        if (fileInfo.Exists)
                        {
                            pending.Enqueue(fileInfo);
                        }
                    }

                    DirectoryInfo[] directories = dir.GetDirectories();

                    foreach (DirectoryInfo tmpDir in directories)
                    {
                        if (tmpDir.Exists)
                        {
                            pending.Enqueue(tmpDir);
                        }
                    }
                }
                catch (Exception) //catch for directories such as SUBST and NULL. especially imagestorage drive.
                {
                    // A folder that cannot be listed is skipped, and the scan goes on.
                }
            }
        }


        /// <summary>
        /// Loads the video icon from the Images folder on first use and keeps it in videoIcon for
        /// later calls. The frame passed in is drawn on and returned as the same object.
        /// </summary>
        private Bitmap OverlayVideoIcon(Bitmap bitmap)
        {
            string imagesPath = System.IO.Path.Combine(Alreno.Controls.Helper.ExecutingAssembly(), Alreno.Properties.Resources.ImagesFolder);
            string iconFile = System.IO.Path.Combine(imagesPath, Constants.DEFAULT_VIDEO_ICON);
            if (videoIcon == null)
                videoIcon = new Bitmap(iconFile);
            
            Graphics g = Graphics.FromImage(bitmap);
            g.DrawImage(videoIcon, bitmap.Height - videoIcon.Height - 6, 2);
            g.Dispose();
            return bitmap;
        }

        public int ThumbNailWidth
        {
            get { return width; }
            // Values below the minimum are silently ignored. If the minimum were 40, setting 30
            // would leave the old width in place.
            set { if (value >= Constants.IMAGE_THUMBNAIL_MIN_WIDTH) width = value; }
        }

        public int ThumbNailHeight
        {
            get { return height; }
            // Same rule as ThumbNailWidth, checked against IMAGE_THUMBNAIL_MIN_HEIGHT.
            set { if (value >= Constants.IMAGE_THUMBNAIL_MIN_HEIGHT) height = value; }
        }

        /// <summary>
        /// The native decoder writes 32-bit pixels (BESTFIT) straight into the locked bitmap memory
        /// through Scan0 and stride. Returns null if the file is missing or decoding fails.
        /// </summary>
        public static Bitmap GenerateThumbNail(String filePath, int width, int height)
        {
            // The bitmap is locked first and unlocked on every path. On each failure it is also
            // disposed and null is returned, so callers get either a ready bitmap or null.
            Bitmap bitmap = new Bitmap(width, height);
            BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);

            IntPtr pDest = bmpData.Scan0;
            int stride = bmpData.Stride;
            
            int strideAlpha = 0;
            // sz carries the requested box to the native call, which receives pDest and stride by
            // reference as the target buffer.
            TalmedorFrameSize sz;
            sz.nWidth = width;
            sz.nHeight = height;
            TalmedorFrameType frameType = TalmedorFrameType.TALMEDOR_FRAMETYPE_BESTFIT;



            // The missing-file check comes after locking, so the lock must be released before
            // disposing.
            if (!File.Exists(filePath))
            {
                bitmap.UnlockBits(bmpData);
                bitmap.Dispose();
                return null;
            }

            // get image data
            Int32 retValue = WLibWrapper.GetImage(filePath, ref pDest, ref stride, ref strideAlpha, ref sz, ref frameType);
            if (retValue < 0)
            {
                bitmap.UnlockBits(bmpData);
                bitmap.Dispose();
                bitmap = null;
            }
            else
            {
                bitmap.UnlockBits(bmpData);
            }

            return bitmap;

        }

        public static Bitmap GenerateThumbNail_Stretch(String filePath, int width, int height)
        {
            // Same lock, unlock and dispose contract as GenerateThumbNail, but it goes through
            // GetImage_Stretch and does not check that the file exists first.
            Bitmap bitmap = new Bitmap(width, height);
            BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);

            IntPtr pDest = bmpData.Scan0;
            int stride = bmpData.Stride;
            
            int strideAlpha = 0;
            TalmedorFrameSize sz;
            sz.nWidth = width;
            sz.nHeight = height;
            TalmedorFrameType frameType = TalmedorFrameType.TALMEDOR_FRAMETYPE_BESTFIT;

            int retValue = WLibWrapper.GetImage_Stretch(filePath, ref pDest, ref stride, ref strideAlpha, ref sz, ref frameType);
            if (retValue < 0)
            {
                bitmap.UnlockBits(bmpData);
                bitmap.Dispose();
                bitmap = null;
            }
            else
            {
                bitmap.UnlockBits(bmpData);
            }
            return bitmap;
        }


        private bool IsLoaded(FileInfo fileInfo)
        {
            // Linear scan. A match needs the same path, ignoring case, and the same creation time,
            // so a file replaced at that path with a new creation time is treated as new.
            foreach (CustomImage customImage in this.images)
            {
                if (customImage.FileName.ToLower().Equals(fileInfo.FullName.ToLower()))
                {
                    if (customImage.CreationTime.Equals(fileInfo.CreationTime))
                        return true;
                }
            }

            return false;
        }
    }
}
