/*
 * Gathers device-level media services for the show maker behind one lazily created instance. It
 * extracts a still first frame from an ASF file, lists storage cards through native calls, and
 * decides whether main memory or a card has enough free space. HasStorageCards,
 * HasSufficientStorage and HasMinStorage each query StorageCards afresh. The two space checks then
 * pick a root folder and ask GetDiskFreeSpaceEx for its free bytes. ValidatedMediaFiles and
 * AvailableStyles work on the static talmedorSettings and style objects.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using Alreno.Classes.Talmedor;
using Alreno.Classes.Configuration;
using Alreno.Controls;
using Alreno.Properties;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// Shared media helper for the show maker. talmedorSettings and style are static, so every caller
    /// of the single instance sees the same selection and styles.
    /// </summary>
    public sealed class MediaManager
    {
        public static TalmedorSettings talmedorSettings = new TalmedorSettings();
        public static Style style = new Style();
        /// <summary>
        /// Created by the first MediaManagerInstance call and never reset here. Because the
        /// constructor is private, that call is the only way to get an instance.
        /// </summary>
        private static MediaManager mediaManager = null;

        #region Interop methods and structs

        /// <summary>
        /// Both imports load from coredll.dll, the Windows CE system library, so these calls
        /// resolve only on that platform.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern void GlobalMemoryStatus(ref MEMORYSTATUS status);

        [DllImport("coredll.dll")]
        public static extern int GetDiskFreeSpaceEx(string lpDirectoryName, 
                                                    out ulong lpFreeBytesAvailableToCaller,
                                                    out ulong lpTotalNumberOfBytes,
                                                    out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Passed by ref to GlobalMemoryStatus, which fills it in place, so the fields must stay in
        /// their declared order.
        /// </summary>
        public struct MEMORYSTATUS
        {
            public uint dwLength; // sizeof(MEMORYSTATUS)
            public uint dwMemoryLoad; // percent of memory in use
            public uint dwTotalPhys; // bytes of physical memory
            public uint dwAvailPhys; // free physical memory bytes
            public uint dwTotalPageFile; // bytes of paging file
            public uint dwAvailPageFile; // free bytes of paging file
            public uint dwTotalVirtual; // user bytes of address space
            public uint dwAvailVirtual; // free user bytes			


            #region Overridden operators, properties and ToString

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("dwAvailVirtual: " + dwAvailVirtual);
                sb.Append("\tdwAvailPhys: " + dwAvailPhys);
                return sb.ToString();
            }

            /// <summary>
            /// Each field is subtracted as uint and then cast to int, so a drop shows up as a
            /// negative number in an unchecked context. For example, m1.dwAvailPhys 1000 minus
            /// m2.dwAvailPhys 1500 wraps to 4294966796, and the cast turns that into -500. dwLength
            /// is not carried into the result.
            /// </summary>
            public static MEMORY_DIFF operator -(MEMORYSTATUS m1, MEMORYSTATUS m2)
            {
                MEMORY_DIFF diff = new MEMORY_DIFF();
                diff.dwMemoryLoad = (int)(m1.dwMemoryLoad - m2.dwMemoryLoad);
                diff.dwTotalPhys = (int)(m1.dwTotalPhys - m2.dwTotalPhys);
                diff.dwAvailPhys = (int)(m1.dwAvailPhys - m2.dwAvailPhys);
                diff.dwTotalPageFile = (int)(m1.dwTotalPageFile - m2.dwTotalPageFile);
                diff.dwAvailPageFile = (int)(m1.dwAvailPageFile - m2.dwAvailPageFile);
                diff.dwTotalVirtual = (int)(m1.dwTotalVirtual - m2.dwTotalVirtual);
                diff.dwAvailVirtual = (int)(m1.dwAvailVirtual - m2.dwAvailVirtual);
                return diff;
            }

            #endregion
        }

        public struct MEMORY_DIFF
        {
            public int dwMemoryLoad;
            public int dwTotalPhys;
            public int dwAvailPhys;
            public int dwTotalPageFile;
            public int dwAvailPageFile;
            public int dwTotalVirtual;
            public int dwAvailVirtual;

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("dwAvailVirtual: " + dwAvailVirtual);
                sb.Append("\tdwAvailPhys: " + dwAvailPhys);
                return sb.ToString();
            }
        }

        #endregion

        #region Ctr

        private MediaManager()
        {

        }

        #endregion

        #region Singleton

        /// <summary>
        ///  Create MediaManager singleton
        /// </summary>
        public static MediaManager MediaManagerInstance()
        {
            // The first caller creates the instance, and every later call returns that same
            // object.
            if (mediaManager == null)
            {
                mediaManager = new MediaManager();
            }
            return mediaManager;
        }

        #endregion

        #region Public properties

        /// <summary>
        ///  Get a list of available styles
        /// </summary>
        public List<Style> AvailableStyles
        {
            get
            {
                return style.AvailableStyles;
            }
        }

        /// <summary>
        ///  Get a list of media items that still exist
        /// </summary>
        public List<string> ValidatedMediaFiles
        {
            get
            {
                // Keeps only paths whose file still exists, in their original order and with
                // duplicates kept. It then writes that list back to
                // talmedorSettings.SelectedMedia, so reading this property permanently removes
                // missing files from the shared selection for every other caller.
                List<string> validatedMediaFiles =  new List<string>();
                FileInfo fi;
                foreach (string filename in talmedorSettings.SelectedMedia)
                {
                    fi = new FileInfo(filename);
                    if (fi.Exists)
                    {
                        validatedMediaFiles.Add(filename);
                    }
                }
                talmedorSettings.SelectedMedia = validatedMediaFiles;
                return talmedorSettings.SelectedMedia;
            }
        }
        #endregion

        #region Internal methods

        /// <summary>
        ///  Get a bitmap from the first frame of an asf file
        /// </summary>
        /// <param name="fileInfo">The file of the media to try to open</param>
        /// <param name="frameWidth">The width of the frame we want</param>
        /// <param name="frameHeight">The height of the frame we want</param>
        /// <returns>Bitmap representing the first frame of the asf file or null if the asf file doesn't exist or if an error occured</returns>
        public Bitmap ASFFirstFrame(FileInfo fileInfo, int frameWidth, int frameHeight)
        {
            #region File checks

            // A missing file returns null before any reader is made. The reader is created outside
            // the try, so an exception from MediaFactory.Create reaches the caller instead of
            // becoming null.
            if (File.Exists(fileInfo.FullName))
            {
                MediaFactory mMediaFactory = MediaFactory.DefaultMapping;
                IMediaReader reader = mMediaFactory.Create(fileInfo.FullName);


                #endregion

                try
                {
                    int result = -1;

                    Frame frame;
                    WLibWrapper.TalmedorFrameSize frameSize;
                    frameSize.nWidth = frameWidth;
                    frameSize.nHeight = frameHeight;
                    // Created inside the try, so if the Bitmap constructor throws, for example on
                    // a width or height of zero, the catch returns null.
                    Bitmap bitmap = new Bitmap(frameSize.nWidth, frameSize.nHeight);

                    if (reader != null)
                    {
                        // Asks for RGB565, which is expanded into a Format32bppRgb bitmap.
                        result = reader.Read(out frame, frameSize, WLibWrapper.TalmedorFrameType.TALMEDOR_FRAMETYPE_RGB565);

                        // A negative result from Read means no usable frame, so the bitmap is
                        // disposed and null is returned.
                        if (result < 0)
                        {
                            bitmap.Dispose();
                            return null;
                        }

                        // The lock spans the whole bitmap as Format32bppRgb. UnlockBits must run
                        // before the bitmap is returned or drawn, because GDI+ keeps it locked
                        // until then.
                        System.Drawing.Imaging.BitmapData lockedBitmap = bitmap.LockBits(
                            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                            System.Drawing.Imaging.ImageLockMode.WriteOnly,
                            System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                        // Reads width * height * 2 bytes, because RGB565 uses 2 bytes per pixel.
                        // For example, 176 x 144 gives 50688 bytes. The copy assumes frame.data
                        // holds at least that many bytes.
                        Frame.ExpandRGB565(frame.data, lockedBitmap);

                        bitmap.UnlockBits(lockedBitmap);

                        return bitmap;
                    }
                    else
                    {
                        bitmap.Dispose();
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    // Runs on every exit from the try, whether success, a null return or a caught
                    // exception, so the reader's resources are released once per call.
                    if (reader != null)
                    {
                        reader.ReleaseResources();
                        reader = null;
                    }
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        ///  Get the length of a zero terminated byte array
        /// </summary>
        public int GetLength(byte[] value)
        {
            // Counts bytes up to the first zero or the end of the array, whichever comes first.
            // For example, {65, 66, 0, 67} gives 2, an array with no zero gives its full length,
            // and an empty array gives 0.
            int length = 0;
            while (length < value.Length && value[length] != 0)
            {
                length++;
            }
            return length;
        }

        /// <summary>
        ///  Get all storage cards on device
        /// </summary>
        public unsafe string[] StorageCards
        {
            get
            {
                // FindFlashCards returns the card count. The code reads strLen as one int length
                // per card, and strBuffer as one byte pointer per card that points at that card's
                // path text.
                IntPtr strBuffer;
                IntPtr strLen;
                int cards = TalmedorPlayerWrapper.FindFlashCards(out strBuffer, out strLen);
                
                string[] existingCards = null;

                if (cards > 0)
                {
                    existingCards = new string[cards];

                    int* ptrStrLen = (int*)strLen;

                    byte** ptrStrBuffer = (byte **)strBuffer;

                    for (int i = 0; i < existingCards.Length; i++)
                    {
                        // Each length is shifted left by one to turn a count of UTF-16 characters
                        // into bytes, so a length of 12 gives 24 bytes. The copied bytes are then
                        // decoded with Encoding.Unicode.
                        byte[] content = new byte[ptrStrLen[i] << 1];

                        for (int j = 0; j < content.Length; j++)
                        {
                            content[j] = ptrStrBuffer[i][j];
                        }
                        
                        existingCards[i] = Encoding.Unicode.GetString(content, 0, content.Length);
                    }

                }
                // Called whether or not any card was found, with the count passed as a
                // pointer-sized value. The strings were already copied into managed memory, so
                // they stay valid after the native buffers are handed back.
                TalmedorPlayerWrapper.FreeCardsInfo(strBuffer, strLen, (IntPtr)cards);

                // Returns null rather than an empty array when no cards are reported, which is why
                // every caller here tests for null before looping.
                return existingCards;
            }
        }

        /// <summary>
        ///  Check if there are any storage cards on the device
        /// </summary>
        public bool HasStorageCards
        {
            get
            {
                // True as soon as one reported card path exists as a directory. A null result, or
                // paths that all fail Directory.Exists, give false.
                string[] storageMem = StorageCards;
                if (storageMem != null)
                {
                    foreach (string storageCard in storageMem)
                    {
                        if (Directory.Exists(storageCard))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        ///  Check if there is sufficient storage on the device / storagecard
        /// </summary>
        public bool HasSufficientStorage
        {
            get
            {
                // Starts from main memory. It switches to a card only when the preferred memory
                // setting differs from Resources.MainMemory and an existing card path matches that
                // setting, ignoring case. In any other case, such as a card that is no longer
                // present, it stays on the main memory root.
                string rootStorageDevice = Constants.MAIN_MEMORY_ROOT;

                if (!ConfigurationManager.personalization.prefMemory.Memory.Equals(Resources.MainMemory))
                {
                    string[] existingMem = MediaManager.MediaManagerInstance().StorageCards;
                    if (existingMem != null)
                    {
                        foreach (string storageCard in existingMem)
                        {
                            if (Directory.Exists(storageCard))
                            {
                                if (storageCard.ToLower().Equals(ConfigurationManager.personalization.prefMemory.Memory.ToLower()))
                                {
                                    rootStorageDevice = storageCard;
                                }
                            }
                        }
                    }
                }

                // The check below compares TotalNumberOfFreeBytes, not FreeBytesAvailableToCaller.
                ulong FreeBytesAvailableToCaller, TotalNumberOfBytes, TotalNumberOfFreeBytes;
                GetDiskFreeSpaceEx(rootStorageDevice,
                            out FreeBytesAvailableToCaller,
                            out TotalNumberOfBytes,
                            out TotalNumberOfFreeBytes);

                // The threshold is the duration from TalmedorManager divided by 1000 and
                // multiplied by 100000, so a duration of 60000 gives 60 * 100000 = 6000000 bytes.
                // The comparison is strict, so free space exactly equal to the threshold returns
                // false.
                ulong minimumStorage = (ulong)((TalmedorManager.TalmedorManagerInstance.TalmedorGetDuration() / 1000) * 100000);
                if (TotalNumberOfFreeBytes > minimumStorage)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        ///  Check if there is minimum storage on the device / storagecard the program runs from
        /// </summary>
        public bool HasMinStorage
        {
            get
            {
                // Picks the card whose path prefixes the executing assembly's path, ignoring case,
                // so the check measures the volume the program runs from. With no match it stays
                // on main memory.
                string rootStorageDevice = Constants.MAIN_MEMORY_ROOT;

                string[] existingMem = MediaManager.MediaManagerInstance().StorageCards;

                if (existingMem != null)
                {
                    foreach (string storageCard in existingMem)
                    {
                        if (Directory.Exists(storageCard))
                        {
                            if (Helper.ExecutingAssembly().ToLower().StartsWith(storageCard.ToLower()))
                            {
                                rootStorageDevice = storageCard;
                            }
                        }
                    }
                }

                ulong FreeBytesAvailableToCaller, TotalNumberOfBytes, TotalNumberOfFreeBytes;
                GetDiskFreeSpaceEx(rootStorageDevice,
                            out FreeBytesAvailableToCaller,
                            out TotalNumberOfBytes,
                            out TotalNumberOfFreeBytes);

                // Unlike HasSufficientStorage, this threshold is the fixed
                // Constants.MIN_STORAGE_MEM_APP_START and does not depend on the show's duration.
                // Free bytes must again be strictly greater than it.
                ulong minimumStorage = Constants.MIN_STORAGE_MEM_APP_START;

                if (TotalNumberOfFreeBytes > minimumStorage)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        #endregion
    }
}
