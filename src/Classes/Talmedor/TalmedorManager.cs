/*
 * Wraps a native video-making engine behind one lazily created instance. TalmedorInit allocates a
 * work area and, the first time only, a callback context filled with function pointers taken from
 * the static callback object, then obtains the engine handle. TalmedorAddMediaFileUnicode walks
 * the selected pictures and videos, builds a media-info block for each, and then may add the
 * chosen music. Each file is passed to the engine either with cached analysis from AnalysisManager
 * or with an empty buffer whose result is cached afterwards. Most public methods turn an exception
 * into -1, and Close frees the work area so a later Init can allocate it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using Alreno.Classes.Media;

namespace Alreno.Classes.Talmedor
{
    /// <summary>
    /// Single wrapper around the native video engine handle. Expected order: TalmedorInit, add media,
    /// set style, make, play, close. The handle, callback block and context buffer are static,
    /// shared by the whole process.
    /// </summary>
    public sealed class TalmedorManager
    {
        /// <summary>
        /// Raised with the file's path just before that file is handed to the engine.
        /// </summary>
        public delegate void StartAddMediaEvent(string filePath);
        /// <summary>
        /// Raised after a file was added without the run being stopped; a stop by -1 or the exit
        /// status skips it.
        /// </summary>
        public delegate void FinishedAddMediaEvent();

        #region Class Members
        /// <summary>
        /// Created on the first read of TalmedorManagerInstance and kept for the life of the
        /// process.
        /// </summary>
        private static TalmedorManager talmedorManager = null;
        public event StartAddMediaEvent StartAddMediaHandler;
        public event FinishedAddMediaEvent FinishedAddMediaHandler;

        /// <summary>
        /// Filled by the engine through the ref argument in TalmedorInit and passed to every later
        /// engine call; Close does not reset it.
        /// </summary>
        static IntPtr pHandle = IntPtr.Zero;
        /// <summary>
        /// A non-zero pContext marks that the function pointers were already filled, so a later
        /// TalmedorInit reuses this block as it is.
        /// </summary>
        static WLibWrapper.TalmedorCallback piCallback;
        /// <summary>
        /// Supplies the delegates whose pointers go into piCallback; its TalmedorStatus and the
        /// static currReader are also read while media is being added.
        /// </summary>
        public static TalmedorCallbackFunctions callback = new TalmedorCallbackFunctions();
        /// <summary>
        /// Zero means no work area is held; both the retry loop in TalmedorInit and the reset in
        /// TalmedorClose depend on this.
        /// </summary>
        private IntPtr pWorkArea = IntPtr.Zero;
        /// <summary>
        /// AnalyseAndAddMusic stores the music sample count in its musicSamples field.
        /// </summary>
        public static Alreno.Classes.UI.ProgressManager progressManager = new Alreno.Classes.UI.ProgressManager();

        #endregion

        #region Constructor
        private TalmedorManager()
        {

        }
        #endregion

        #region Public Property
        /// <summary>
        /// The first read builds the instance; every later read returns that same object.
        /// </summary>
        public static TalmedorManager TalmedorManagerInstance
        {
            get
            {
                if (talmedorManager==null)
                {
                    talmedorManager = new TalmedorManager();
                }
                return talmedorManager;
            }
        }
        #endregion

        /// <summary>
        /// Gets the Media Information of a media file
        /// </summary>
        /// <param name="mediaType"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="numFrames"></param>
        /// <param name="nRate"></param>
        /// <param name="nFormat"></param>
        /// <returns></returns>
        public WLibWrapper.TalmedorMediaInfo GetMediaInfo(WLibWrapper.TALMEDOR_MEDIA_TYPE mediaType, int width, int height, int numFrames, int nRate, int nFormat)
        {
            // Returned even when filling fails, holding whatever fields were set before the
            // exception.
            WLibWrapper.TalmedorMediaInfo mediaInfo = new WLibWrapper.TalmedorMediaInfo();

            WLibWrapper.TalmedorMediaTimeStamp ts = new WLibWrapper.TalmedorMediaTimeStamp();

            

            try
            {
                // Builds numbers such as 20240131 and 153045 from the text of the current time,
                // on a 24-hour clock.
                ts.ulMediaDate = Convert.ToUInt32(DateTime.Now.ToString("yyyyMMdd"));
                ts.ulMediaTime = Convert.ToUInt32(DateTime.Now.ToString("HHmmss"));
                
                mediaInfo.iTimeStamp = ts;
                mediaInfo.nMediaType = (int)mediaType;
                // What the three dimensions mean depends on the caller: width, height and frame
                // count for pictures and videos, but duration, sample count and 0 for music.
                mediaInfo.nDim1 = width;
                mediaInfo.nDim2 = height;
                mediaInfo.nDim3 = numFrames;
                mediaInfo.nRate = nRate;
                mediaInfo.nFormat = nFormat;
                                            
                return mediaInfo;
            }
            catch (Exception ex)
            {
                // The failure is only written to the console; the caller still gets a block and
                // cannot tell that it is incomplete.
                System.Console.WriteLine("ERROR in GetMediaInfo(WLibWrapper.TALMEDOR_MEDIA_TYPE MediaType, FileInfo MediaFile): " + ex.Message);
            }

            return mediaInfo;
        }                

        /// <summary>
        /// talmedorInit: Initialize video creation process.
        /// </summary>
        /// <returns></returns>
        public int TalmedorInit()
        {
            // DEFAULT_VALUE is what is left when no engine call has run, distinct from both 0 and -1.
            int returnValue = Constants.DEFAULT_VALUE;
            // Makes up to three attempts and stops at the first non-zero pointer; if an earlier
            // Init ran without a Close, the old area is reused and no attempt is made.
            for (int i = 0; i < 3 && pWorkArea == IntPtr.Zero; i++)
                pWorkArea = WLibWrapper.AllocMem(Constants.SIZE_WORK_AREA);
            // This throw sits outside the try, so the OutOfMemoryException reaches the caller
            // instead of becoming -1.
            if (pWorkArea == IntPtr.Zero)
                throw new OutOfMemoryException("AllocMem failed.");
            try
            {
                if (piCallback.pContext == IntPtr.Zero)
                {
                    piCallback.pContext = IntPtr.Zero;
                    // Uses the same three-attempt pattern for a 1024-byte context, which
                    // TalmedorClose never frees.
                    for (int i = 0; i < 3 && piCallback.pContext == IntPtr.Zero; i++)
                        piCallback.pContext = WLibWrapper.AllocMem(1024);
                    // Unlike the work-area check, this throw is inside the try, so the catch below
                    // turns it into a -1 return.
                    if (piCallback.pContext == IntPtr.Zero)
                        throw new OutOfMemoryException("AllocMem failed.");

                    // Converts each callback delegate into a native pointer that the engine can
                    // call back through.
                    piCallback.pfnCheckStatus = Marshal.GetFunctionPointerForDelegate(callback.pfnCheckStatus);
                    piCallback.pfnRequestInput = Marshal.GetFunctionPointerForDelegate(callback.pfnRequestInput);
                    piCallback.pfnGetFrame = Marshal.GetFunctionPointerForDelegate(callback.pfnGetFrame);
                    piCallback.pfnReturnFrame = Marshal.GetFunctionPointerForDelegate(callback.pfnReturnFrame);
                    piCallback.pfnGetOutputFrame = Marshal.GetFunctionPointerForDelegate(callback.pfnGetOutputFrame);
                    piCallback.pfnDisplayFrame = Marshal.GetFunctionPointerForDelegate(callback.pfnDisplayFrame);
                }

                // The engine receives the work area, its size and the callback block, and writes
                // the handle; its code is returned unchanged.
                returnValue = WLibWrapper.TalmedorInit(ref pHandle, pWorkArea, (int)Constants.SIZE_WORK_AREA, ref piCallback);

                return returnValue;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        /// <summary>
        /// Adds the selected Video / Image files and the Music file
        /// </summary>
        /// <returns></returns>
        public int TalmedorAddMediaFileUnicode()
        {
            FileInfo file = null;
            WLibWrapper.TalmedorMediaInfo mediaInfo;
            // If no listed file exists or has a known extension, this stays DEFAULT_VALUE, and the
            // music step, which needs exactly 0, is skipped.
            int returnValue = Constants.DEFAULT_VALUE;

            try
            {
                // Files are taken in list order; a path that does not exist or matches no format
                // list is skipped without notice.
                List<string> mediaFiles = MediaManager.talmedorSettings.SelectedMedia;

                foreach (string path in mediaFiles)
                {
                    file = new FileInfo(path);
                    if (file.Exists)
                    {
                        // Extension includes its dot and is lower-cased first, so "a.JPG" is
                        // looked up as ".jpg".
                        if (Constants.PICTURE_FORMATS.Contains(file.Extension.ToLower()))
                        {
                            // Pictures get the fixed engine size, one frame, a rate of 0 and
                            // format 1.
                            mediaInfo = GetMediaInfo(WLibWrapper.TALMEDOR_MEDIA_TYPE.TALMEDOR_IMAGE, Constants.TALMEDOR_MEDIA_WIDTH, Constants.TALMEDOR_MEDIA_HEIGHT, 1, 0, 1);

                            if (StartAddMediaHandler != null)
                                StartAddMediaHandler(path);

                            returnValue = AnalyseAndAddImage(path, mediaInfo);

                            // Other non-zero codes let the loop go on, and only the last file's
                            // code is kept: a 5 for the first image followed by a 0 for the second
                            // leaves 0, so music is still added.
                            if (returnValue == -1 || callback.TalmedorStatus == (int)WLibWrapper.TALMEDOR_STATUS.TALMEDOR_STATUS_EXIT)
                            {
                                return returnValue;
                            }

                            if (FinishedAddMediaHandler != null)
                            {
                                FinishedAddMediaHandler();
                            }
                        }
                        else if (Constants.VIDEO_FORMATS.Contains(file.Extension.ToLower()))
                        {
                            // These stay 0 when the current reader is not an ASFReader.
                            int frames = 0;
                            int vFramerate = 0;

                            #region GET VIDEO INFORMATION
                            //get video information
                            string ext = Path.GetExtension(path);

                            //identify the mappings
                            if(MediaFactory.DefaultMapping.IsSupported(ext))
                                TalmedorCallbackFunctions.currReader = MediaFactory.DefaultMapping[ext](path);

                            //if video, type case and get the properties
                            if (TalmedorCallbackFunctions.currReader is ASFReader)
                            {
                                // Frame count and frame rate are truncated to int for the media
                                // block.
                                ASFReader aReader = (ASFReader)TalmedorCallbackFunctions.currReader;
                                frames = (int)aReader.NumFrames;
                                vFramerate = (int)aReader.FrameRate;
                               
                            }
                                #endregion

                            // Videos use the fixed engine size rather than the file's own size,
                            // along with the reader's frame count and rate.
                            mediaInfo = GetMediaInfo(WLibWrapper.TALMEDOR_MEDIA_TYPE.TALMEDOR_VIDEO, Constants.TALMEDOR_MEDIA_WIDTH, Constants.TALMEDOR_MEDIA_HEIGHT, frames, vFramerate, (int)WLibWrapper.TALMEDOR_MEDIA_FORMAT.TALMEDOR_VIDEO_WMV);

                            if (StartAddMediaHandler != null)
                            {
                                StartAddMediaHandler(path);
                            }

                            returnValue = AnalyseAndAddVideo(path, mediaInfo);

                            // Stops as the picture branch does, so a later file cannot overwrite
                            // the failure.
                            if (returnValue == -1 || callback.TalmedorStatus == (int)WLibWrapper.TALMEDOR_STATUS.TALMEDOR_STATUS_EXIT)
                            {
                                return returnValue;
                            }

                            if (FinishedAddMediaHandler != null)
                            {
                                FinishedAddMediaHandler();
                            }
                        }
                    }
                }

               

                //Music
                string musicFile = MediaManager.talmedorSettings.SelectedMusic;

                //we need music for a talmedor
                if (returnValue == 0 && callback.TalmedorStatus != (int)WLibWrapper.TALMEDOR_STATUS.TALMEDOR_STATUS_EXIT && musicFile != null && !musicFile.Equals(string.Empty))
                {
                    // Reached only when the last media call returned exactly 0, the status is not
                    // exit and a music path is set; an unknown audio extension skips music and
                    // leaves 0.
                    file = new FileInfo(musicFile);
                    if (Constants.AUDIO_FORMATS.Contains(file.Extension.ToLower()))
                    {
                        long duration = 0;
                        long numSamples = 0;
                        long nRate = 0;

                        if (StartAddMediaHandler != null)
                        {
                            StartAddMediaHandler(musicFile);
                        }
                        #region GET AUDIO INFORMATION
                        //get audio information
                        string ext = Path.GetExtension(musicFile).ToLower();

                        //identify the mappings
                        if (MediaFactory.DefaultMapping.IsSupported(ext))
                            TalmedorCallbackFunctions.currReader = MediaFactory.DefaultMapping[ext](musicFile);

                        //if audio, type case and get the properties
                        if (TalmedorCallbackFunctions.currReader is AudioReader)
                        {
                            AudioReader wavReader = (AudioReader)TalmedorCallbackFunctions.currReader;
                            // The media-time duration is divided by 10000, so 30,000,000 becomes
                            // 3000.
                            duration = wavReader.Duration[Duration.TIME_FORMAT_MEDIA_TIME] / 10000;
                            numSamples = wavReader.Duration[Duration.TIME_FORMAT_SAMPLE];
                            nRate = wavReader.AudioFormat.nSamplesPerSec;
                        }
                        #endregion

                        // The duration fills the width slot and the sample count the height slot;
                        // the long-to-int casts cannot hold values above int.MaxValue.
                        mediaInfo = GetMediaInfo(WLibWrapper.TALMEDOR_MEDIA_TYPE.TALMEDOR_MUSIC, (int)duration, (int)numSamples, 0, (int)nRate, (int)WLibWrapper.TALMEDOR_MEDIA_FORMAT.TALMEDOR_MUSIC_WAV);

                        // The status is checked again here; if it is exit, returnValue keeps 0,
                        // yet the reader is still released and the finished event is still raised.
                        if (callback.TalmedorStatus != (int)WLibWrapper.TALMEDOR_STATUS.TALMEDOR_STATUS_EXIT)
                        {
                            returnValue = AnalyseAndAddMusic(musicFile, mediaInfo);
                        }

                        // The audio reader is released here whether or not the engine call ran.
                        if (TalmedorCallbackFunctions.currReader is AudioReader)
                        {
                            ((AudioReader)(TalmedorCallbackFunctions.currReader)).ReleaseResources();
                        }

                        if (FinishedAddMediaHandler != null)
                        {
                            FinishedAddMediaHandler();
                        }
                    }
                }

                // This is the code of the last engine call made, or DEFAULT_VALUE if none was
                // made.
                return returnValue;
            }
            catch (Exception e)
            {
                // Any exception becomes -1, possibly after a start event with no matching finished
                // event.
                return -1;
            }
        }

        /// <summary>
        /// Used for image media files
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="mediaInfo"></param>
        /// <returns></returns>
        private int AnalyseAndAddImage(string filePath, WLibWrapper.TalmedorMediaInfo mediaInfo)
        {
            int returnValue = Constants.DEFAULT_VALUE;
            // SIZE_ANALYSIS_DATA is the size of the buffer offered; the engine writes back in
            // anaSize how much it used.
            int anaSize = Constants.SIZE_ANALYSIS_DATA;
            byte[] anaData = null;

            // A null result means no analysis is cached for this path.
            anaData = AnalysisManager.AnalysisManagerInstance.GetAnalysisData(filePath);

            // With no cache, an empty buffer is offered under the MANDATORY tag so that the engine
            // fills it.
            if (anaData == null)
            {
                anaData = new byte[Constants.SIZE_ANALYSIS_DATA];

                unsafe
                {
                    // Pins the array so the pointer stays valid for the length of the native call.
                    fixed (byte* pAnaData = anaData)
                    {
                        returnValue = WLibWrapper.TalmedorAddMediaFileUnicode(pHandle, filePath, ref mediaInfo, (uint)WLibWrapper.TALMEDOR_TAG_TYPE.TALMEDOR_TAG_MANDATORY, (IntPtr)pAnaData, ref anaSize);
                    }
                }

                // Caches only after success and only when the engine reported a used size, passing
                // that size along with the full buffer.
                if (returnValue == 0 && anaSize > 0)
                {
                    AnalysisManager.AnalysisManagerInstance.SaveAnalysisData(filePath, anaData, anaSize);
                }
            }
            else
            {
                // Cached data goes in under the PREANALYZED tag with its own length as the size,
                // and nothing is saved again.
                anaSize = anaData.Length;

                unsafe
                {
                    fixed (byte* pAnaData = anaData)
                    {
                        returnValue = WLibWrapper.TalmedorAddMediaFileUnicode(pHandle, filePath, ref mediaInfo, (uint)WLibWrapper.TALMEDOR_TAG_TYPE.TALMEDOR_TAG_PREANALYZED, (IntPtr)pAnaData, ref anaSize);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Used for Video Analysis
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="mediaInfo"></param>
        /// <returns></returns>
        private int AnalyseAndAddVideo(string filePath, WLibWrapper.TalmedorMediaInfo mediaInfo)
        {
            int returnValue = Constants.DEFAULT_VALUE;
            int anaSize = Constants.SIZE_ANALYSIS_DATA;
            // Follows the same cached-versus-fresh pattern as AnalyseAndAddImage.
            byte[] anaData = AnalysisManager.AnalysisManagerInstance.GetAnalysisData(filePath);

            if (anaData == null)
            {
                anaData = new byte[Constants.SIZE_ANALYSIS_DATA];
                unsafe
                {
                    fixed (byte* pAnaData = anaData)
                    {
                        returnValue = WLibWrapper.TalmedorAddMediaFileUnicode(pHandle, filePath, ref mediaInfo, (uint)WLibWrapper.TALMEDOR_TAG_TYPE.TALMEDOR_TAG_MANDATORY, (IntPtr)pAnaData, ref anaSize);
                    }
                }

                // Only after a fresh analysis is the shared ASF reader reset; the cached path
                // leaves it untouched.
                if (TalmedorCallbackFunctions.currReader is ASFReader)
                { 
                    ((ASFReader)(TalmedorCallbackFunctions.currReader)).Reset();
                }

                if (returnValue == 0 && anaSize > 0)
                {
                    AnalysisManager.AnalysisManagerInstance.SaveAnalysisData(filePath, anaData, anaSize);
                }
            }
            else
            {
                anaSize = anaData.Length;

                unsafe
                {
                    fixed (byte* pAnaData = anaData)
                    {
                        returnValue = WLibWrapper.TalmedorAddMediaFileUnicode(pHandle, filePath, ref mediaInfo, (uint)WLibWrapper.TALMEDOR_TAG_TYPE.TALMEDOR_TAG_PREANALYZED, (IntPtr)pAnaData, ref anaSize);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Used for Music Analysis
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="mediaInfo"></param>
        /// <returns></returns>
        private int AnalyseAndAddMusic(string filePath, WLibWrapper.TalmedorMediaInfo mediaInfo)
        {
            int returnValue = Constants.DEFAULT_VALUE;
            // The sample count is published to the progress manager before the engine call,
            // whether or not that call succeeds.
            progressManager.musicSamples = mediaInfo.nDim2;
            int anaSize = Constants.SIZE_ANALYSIS_DATA;
            byte[] anaData = AnalysisManager.AnalysisManagerInstance.GetAnalysisData(filePath);

            if (anaData == null)
            {
                anaData = new byte[Constants.SIZE_ANALYSIS_DATA];
                unsafe
                {
                    fixed (byte* pAnaData = anaData)
                    {
                        returnValue = WLibWrapper.TalmedorAddMediaFileUnicode(pHandle, filePath, ref mediaInfo, (uint)WLibWrapper.TALMEDOR_TAG_TYPE.TALMEDOR_TAG_MANDATORY, (IntPtr)pAnaData, ref anaSize);
                    }
                }

                if (returnValue == 0 && anaSize > 0)
                {
                    AnalysisManager.AnalysisManagerInstance.SaveAnalysisData(filePath, anaData, anaSize);
                }
            }
            else
            {
                anaSize = anaData.Length;

                unsafe
                {
                    fixed (byte* pAnaData = anaData)
                    {
                        returnValue = WLibWrapper.TalmedorAddMediaFileUnicode(pHandle, filePath, ref mediaInfo, (uint)WLibWrapper.TALMEDOR_TAG_TYPE.TALMEDOR_TAG_PREANALYZED, (IntPtr)pAnaData, ref anaSize);
                    }
                }
            }
            
            return returnValue;
        }

        /// <summary>
        /// Sets the style for the video musicfile manipulation
        /// </summary>
        /// <param name="stylePath"></param>
        /// <param name="styleData"></param>
        /// <param name="styleSize"></param>
        /// <returns></returns>
        public int TalmedorSetStyle(string stylePath, IntPtr styleData, int styleSize)
        {
            int returnValue = Constants.DEFAULT_VALUE;

            try
            {
                // Ensures a trailing backslash, so "\Styles\Pop" becomes "\Styles\Pop\"; a null
                // path throws and yields -1.
                if (!stylePath.EndsWith(@"\"))
                {
                    stylePath += @"\";
                }

                // The style buffer and its size are passed through unchanged, and the caller keeps
                // ownership of that memory.
                returnValue = WLibWrapper.TalmedorSetStyleUnicode(pHandle, stylePath, styleData, styleSize);

                return returnValue;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        public int TalmedorGetDuration()
        {
            int duration = 0;
            
            try
            {
                // Any negative engine code is mapped to -1; otherwise the duration written by the
                // engine is returned.
                if (WLibWrapper.TalmedorGetDuration(pHandle, ref duration) < 0)
                {
                    return -1;
                }

                return duration;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        public int TalmedorSetParam(int nParam, int nValue )
        {
            int returnValue = Constants.DEFAULT_VALUE;

            try
            {
                // Parameter ids and values are passed through without checks.
                returnValue = WLibWrapper.TalmedorSetParam(pHandle, nParam, nValue);

                return returnValue;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        public int TalmedorMake()
        {
            int returnValue = Constants.DEFAULT_VALUE;
            
            try
            {
                int duration=0;
                
                // The shuffled variation is always requested, and the duration the engine writes
                // is discarded.
                returnValue = WLibWrapper.TalmedorMake(pHandle, (int)WLibWrapper.TALMEDOR_PARAM_VARIATION_TYPE.TALMEDOR_PARAM_VARIATION_SHUFFLED, ref duration);

                return returnValue;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        public int TalmedorSave()
        {
            return TalmedorPlay();
        }

        /// <summary>
        /// Sets output height then width from the chosen quality before
        /// starting; their return codes are overwritten, so only the play result comes back.
        /// TalmedorSave performs the same run.
        /// </summary>
        public int TalmedorPlay()
        {
            int returnValue = Constants.DEFAULT_VALUE;

            try
            {
                returnValue = TalmedorSetParam((int)WLibWrapper.TALMEDOR_PARAM_TYPE.TALMEDOR_PARAM_FRAME_HEIGHT, Alreno.Classes.Configuration.ConfigurationManager.personalization.prefQuality.QualityHeight);
                returnValue = TalmedorSetParam((int)WLibWrapper.TALMEDOR_PARAM_TYPE.TALMEDOR_PARAM_FRAME_WIDTH, Alreno.Classes.Configuration.ConfigurationManager.personalization.prefQuality.QualityWidth);
               
                // Play runs with whichever quality was configured at the moment of the call.
                returnValue = WLibWrapper.TalmedorPlay(pHandle);

                return returnValue;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        public int TalmedorClose()
        {
            int returnValue = Constants.DEFAULT_VALUE;

            try
            {
                // If this call throws, the work area is not freed and pWorkArea keeps its old
                // value.
                returnValue = WLibWrapper.TalmedorClose(pHandle);
                WLibWrapper.FreeMem(pWorkArea);
                // Resetting to Zero lets the next TalmedorInit allocate a fresh area instead of
                // reusing the freed one.
                pWorkArea = IntPtr.Zero;
                return returnValue;
            }
            catch (Exception e)
            {
                return -1;
            }
        }
    }
}
