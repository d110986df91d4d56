/*
 * Declares the managed bindings to WLibWrapper.dll, along with the constants, enums, structs and
 * callback delegate types those entry points exchange. Engine use goes through a handle.
 * TalmedorInit fills it in and receives a TalmedorCallback table of native function pointers. The
 * handle is then given to the calls that set parameters, add or remove media, set a style, make,
 * play, save and walk clip info, until TalmedorClose. The other imports load and draw images, read
 * ASF video through a separate reader pointer, and manage native memory. They also convert between
 * managed strings and multibyte byte buffers, which TalmedorClipInfo uses for its fixed-size file
 * name.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using Alreno.Classes.Configuration;
using Alreno.Classes.Media;

namespace Alreno.Classes.Talmedor
{
    /// <summary>
    /// Holds only constants, nested types and static extern methods; nothing here keeps instance
    /// state.
    /// </summary>
    public class WLibWrapper
    {
        public const int	TALMEDOR_API_VERSION                 = 100;

        public const int	INPUT_BUFFER_1					= 1;
        public const int	INPUT_BUFFER_2					= 2;
        public const int	INPUT_BUFFER_3					= 3;

        /// <summary>
        /// Byte length of the inline file name in TalmedorClipInfo, and the capacity of the
        /// builders that convert it.
        /// </summary>
        public const int	MAX_FILENAME_SIZE				= 256;
	
	    /// <summary>
	    /// Outcome codes: TALMEDOR_OK and the three codes after it are zero or positive, while
	    /// every code from TALMEDOR_ERROR down is negative.
	    /// </summary>
	    public const int    TALMEDOR_OK							=    0;
        public const int    TALMEDOR_CANCEL						=    1;
        public const int    TALMEDOR_SKIP						=    2;
        public const int    TALMEDOR_STOP						=    3;
        public const int    TALMEDOR_ERROR						=   -1;
        public const int    TALMEDOR_INVALID_PARAMETER			=   -2;
        public const int    TALMEDOR_NOT_SUPPORTED				=   -3;
        public const int    TALMEDOR_NOT_FOUND					=   -4;
        public const int    TALMEDOR_INSUFFICIENT_MEMORY		=   -5;
        public const int    TALMEDOR_INSUFFICIENT_MATERIAL		=   -6;	
	
        #region For Win32/PocketPC Wrapper
        /// <summary>
        /// As a C# struct this has sequential layout, so nWidth must stay before nHeight to match
        /// what the native calls read and write through ref.
        /// </summary>
        public struct TalmedorFrameSize
        {
            public Int32 nWidth ;
            public Int32 nHeight;

            public TalmedorFrameSize(int w, int h)
            {
                nWidth  = w;
                nHeight = h;
            }

            public override string ToString()
            {
                return nWidth + ", " + nHeight;
            }
        };

        #region delegate
	    public enum TALMEDOR_FRAME_TYPE : int
	    {
		    TALMEDOR_QVGA_RGB565 = 0,
		    TALMEDOR_QCIF_RGB565 = 1,
		    TALMEDOR_VGA_RGB565  = 2
	    };
	
	    /// <summary>
	    /// What the status callback is asked for while media is added: go on, or stop.
	    /// </summary>
	    public enum TALMEDOR_STATUS : int
	    {
		    TALMEDOR_STATUS_RUN  = 0,
		    TALMEDOR_STATUS_EXIT = 1
	    };
	
	    public enum TALMEDOR_MEDIA_FORMAT : int
	    {
		    TALMEDOR_VIDEO_WMV   = 0,
		    TALMEDOR_IMAGE_JPEG  = 1,
		    TALMEDOR_IMAGE_BMP   = 2,
		    TALMEDOR_IMAGE_PNG   = 3,
		    TALMEDOR_IMAGE_GIF	  = 4,	
		    TALMEDOR_MUSIC_WAV   = 5,	
		    TALMEDOR_MUSIC_MP3	  = 6,
	    };
	
	    public enum TALMEDOR_MEDIA_TYPE : int
	    {
		    TALMEDOR_VIDEO       = 0,
		    TALMEDOR_IMAGE       = 1,
		    TALMEDOR_MUSIC       = 2	
	    };
	
	    public enum TALMEDOR_PARAM_DURATION_TYPE : int
	    {
		    TALMEDOR_PARAM_DURATION_FIT_MUSIC  = 0,
		    TALMEDOR_PARAM_DURATION_AUTO       = 1
	    };

	    public enum TALMEDOR_PARAM_TYPE : int
	    {
		    TALMEDOR_PARAM_TALMEDOR_DURATION		= 0,
		    TALMEDOR_PARAM_FRAME_RATE			= 1,		
		    TALMEDOR_PARAM_FRAME_WIDTH			= 2,		
		    TALMEDOR_PARAM_FRAME_HEIGHT		= 3,
		    TALMEDOR_PARAM_INPUT_WIDTH			= 4,		
		    TALMEDOR_PARAM_INPUT_HEIGHT		= 5
	    } ;
	
	    public enum TALMEDOR_PARAM_VARIATION_TYPE : int
	    {
		    TALMEDOR_PARAM_VARIATION_SHUFFLED = 0,
		    TALMEDOR_PARAM_VARIATION_SEQUENTIAL = -1
	    } ;
	
	    public enum TALMEDOR_TAG_TYPE : int
	    {
		    TALMEDOR_TAG_MANDATORY		= 1,
		    TALMEDOR_TAG_PREANALYZED	= 2
	    };
	
	    /// <summary>
	    /// TALMEDOR_FRAMETYPE_BESTFIT is the zero value, so a default-initialized TalmedorFrameType
	    /// holds it.
	    /// </summary>
	    public enum TalmedorFrameType : int
	    {
		    TALMEDOR_FRAMETYPE_BESTFIT		= 0,
		    TALMEDOR_FRAMETYPE_RGB565_ALPHA8	= 0x41883,
		    TALMEDOR_FRAMETYPE_RGB565		= 0x1082,
		    TALMEDOR_FRAMETYPE_MONO8_ALPHA8	= 0x41081,
		    TALMEDOR_FRAMETYPE_MONO8		= 0x0880,
		    TALMEDOR_FRAMETYPE_PCM8		= 0x01,
		    TALMEDOR_FRAMETYPE_PCM16		= 0x02,
		    TALMEDOR_FRAMETYPE_PCM16_STEREO    = 0x03,
	    };
	    
        /// <summary>
        /// ToString prints both fields in hexadecimal, so a date of 26 and a time of 255 show as
        /// "1A:FF".
        /// </summary>
        public struct TalmedorMediaTimeStamp
        {
            public UInt32 ulMediaDate;
            public UInt32 ulMediaTime;

            public override string ToString()
            {
                return ulMediaDate.ToString("X") + ":" + ulMediaTime.ToString("X");
            }
        };


        /// <summary>
        /// Passed by ref to both AddMediaFile imports. The embedded timestamp comes first, then the
        /// six ints in declaration order, and that order is the native layout.
        /// </summary>
        public struct TalmedorMediaInfo
        {
            public TalmedorMediaTimeStamp iTimeStamp;

	        public Int32   nMediaType;
	        public Int32   nDim1;
	        public Int32   nDim2;
	        public Int32   nDim3;
	        public Int32   nRate;
            public Int32   nFormat;

            public override string ToString()
            {
                return "Time: " + iTimeStamp.ToString()
                    + ", MediaType: " + nMediaType
                    + ", Dim: [" + nDim1 + ", " + nDim2 + ", " + nDim3 + "]"
                    + ", Rate: " + nRate
                    + ", Format: " + nFormat;
            }
        };


	    /// <summary>
	    /// The file name is marshaled inline as a fixed block of MAX_FILENAME_SIZE bytes in
	    /// multibyte form, not as a pointer, matching the C array noted below.
	    /// </summary>
	    public struct TalmedorClipInfo
	    {
            // C: char szFileName[ 256 ];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=WLibWrapper.MAX_FILENAME_SIZE)]
            public byte[] szFileName;

            /// <summary>
            /// Decodes szFileName through the native StringFromMBS. The fixed statement pins the
            /// array, so its address stays valid during the call.
            /// </summary>
            public unsafe string FileName
            {
                get
                {
                    StringBuilder sb = new StringBuilder(MAX_FILENAME_SIZE);
                    fixed (byte* mbsStr = szFileName)
                    {
                        StringFromMBS(sb, mbsStr, sb.Capacity + 1);
                    }
                    return sb.ToString();
                }
            }

            public override string ToString()
            {
                return FileName + ", MediaType: " + nMediaType + ", Frames: " + nStartFrame + "~" + nEndFrame +
                    ", PlayFactor: " + nPlayFactor + ", RepeatFactor: " + nRepeatFactor;
            }

            /// <summary>
            /// Returns false for names of MAX_FILENAME_SIZE characters or more without converting
            /// them. Otherwise the name is encoded to multibyte and decoded back, and the result is
            /// true only if the round trip gives back the same string. A 300-character name fails
            /// the first check at once.
            /// </summary>
            public static unsafe bool IsValidFileName(string fileName)
            {
                if (fileName.Length >= MAX_FILENAME_SIZE)
                {
                    return false;
                }

                byte[] buffer = new byte[MAX_FILENAME_SIZE];
                fixed (byte* mbsStrPtr = buffer)
                {
                    // The whole buffer is offered, as a character may take more than one byte.
                    MBSFromString(mbsStrPtr, fileName, buffer.Length);
                }

                {
                    StringBuilder sb = new StringBuilder(MAX_FILENAME_SIZE);
                    fixed (byte* mbsStr = buffer)
                    {
                        StringFromMBS(sb, mbsStr, sb.Capacity + 1);
                    }
                    return sb.ToString() == fileName;
                }
            }

	        /// <summary>
	        /// Properties and methods take no space in the layout, so the native struct is
	        /// szFileName followed by these five ints in this order.
	        /// </summary>
	        public Int32 nMediaType;
	        public Int32 nStartFrame;
	        public Int32 nEndFrame;
	        public Int32 nPlayFactor;
	        public Int32 nRepeatFactor;
        };


        #endregion
        #region Structs & Classes
	    /// <summary>
	    /// Passed by ref to TalmedorInit; field order is the layout the native side reads. Each pfn
	    /// field shares its name with one of the delegate types below.
	    /// </summary>
	    public struct TalmedorCallback
	    {
		    public System.IntPtr pContext;
		    public System.IntPtr pfnCheckStatus;
		    public System.IntPtr pfnRequestInput;
		    public System.IntPtr pfnGetFrame;
		    public System.IntPtr pfnReturnFrame;
		    public System.IntPtr pfnGetOutputFrame;
		    public System.IntPtr pfnDisplayFrame;
	    };
        #endregion

        #region CALLBACK

        #region Delegate Signature
        public delegate int CheckStatusCallBack(IntPtr pv, ref int pi);
        public delegate int RequestInputCallBack(IntPtr pv, int i,
            ref WLibWrapper.TalmedorClipInfo clipInfo, ref TalmedorFrameSize frameSize,
            ref TalmedorFrameType frameType);
        public delegate int GetFrameCallBack(IntPtr pv, int i, ref IntPtr ppv, ref TalmedorFrameSize frameSize);
        public delegate int ReturnFrameCallBack(IntPtr pv, IntPtr pv2);
        public delegate int GetOutputFrameCallBack(IntPtr pv, ref IntPtr ppv, ref TalmedorFrameSize frameSize);
        public delegate int DisplayFrameCallBack(IntPtr pv, int i, IntPtr pv2, ref TalmedorFrameSize frameSize);
        #endregion

        #endregion
        #region DLL_IMPORT
        /// <summary>
        /// pHandle receives the engine handle, which every later call takes, and TalmedorClose
        /// releases it.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorInit")]
        public static extern int TalmedorInit(
            ref IntPtr pHandle,
            IntPtr pvWorkArea,
            int nSize,
            ref WLibWrapper.TalmedorCallback piCallback
            );

        /// <summary>
        /// Takes the handle that TalmedorInit filled in.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorClose")]
        public static extern int TalmedorClose(
            IntPtr talmedorHandle
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorSetParam")]
        public static extern int TalmedorSetParam(
            IntPtr talmedorHandle,
            int nParam,
            int nValue
            );

        /// <summary>
        /// Declared the same way as TalmedorAddMediaFile; both pass szFilename with the DllImport
        /// default character set, so only the native entry point differs. pnSize is by ref, so the
        /// native side can write a size back alongside pvAnalysisData.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorAddMediaFileUnicode")]
        public static extern int TalmedorAddMediaFileUnicode(
            IntPtr talmedorHandle,
            String szFilename,
            ref WLibWrapper.TalmedorMediaInfo piMediaInfo,
            UInt32 ulInfoFields,
            IntPtr pvAnalysisData,
            ref int pnSize
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorAddMediaFile")]
        public static extern int TalmedorAddMediaFile(
            IntPtr talmedorHandle,
            String szFilename,
            ref WLibWrapper.TalmedorMediaInfo piMediaInfo,
            UInt32 ulInfoFields,
            IntPtr pvAnalysisData,
            ref int pnSize
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorRemoveMediaFile")]
        public static extern int TalmedorRemoveMediaFile(
            IntPtr talmedorHandle,
            String szFilename
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorSetStyleUnicode")]
        public static extern int TalmedorSetStyleUnicode(
            IntPtr talmedorHandle,
            String pcPath,
            IntPtr pvStyleData,
            int nSize
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorSetInternalStyle")]
        public static extern int TalmedorSetInternalStyle(
            IntPtr talmedorHandle,
            int nStyleID
            );

        /// <summary>
        /// duration is by ref, so the native side can write a value back into the caller's
        /// variable.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorMake")]
        public static extern int TalmedorMake(
            IntPtr talmedorHandle,
            int nVariation,
            ref int duration
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorGetDuration")]
        public static extern int TalmedorGetDuration(
            IntPtr talmedorHandle,
            ref int duration
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorPlay")]
        public static extern int TalmedorPlay(
            IntPtr talmedorHandle
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorSave")]
        public static extern int TalmedorSave(
            IntPtr talmedorHandle
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorGetVersion")]
        public static extern int TalmedorGetVersion(
            IntPtr talmedorHandle,
            ref uint pulVersion
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorGetFirstClipInfo")]
        public static extern int TalmedorGetFirstClipInfo(
            IntPtr talmedorHandle,
            ref TalmedorClipInfo piClipInfo
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "TalmedorGetNextClipInfo")]
        public static extern int TalmedorGetNextClipInfo(
            IntPtr talmedorHandle,
            ref TalmedorClipInfo piClipInfo
            );

        /// <summary>
        /// Native memory helpers; sizes are unsigned byte counts, and the pointers are plain IntPtr
        /// values the managed side does not free.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "AllocMem")]
        public static extern IntPtr AllocMem(uint size);

        [DllImport("WLibWrapper.dll", EntryPoint = "FreeMem")]
        public static extern void FreeMem(IntPtr ptr);

        [DllImport("WLibWrapper.dll", EntryPoint = "SetMem")]
        public static extern IntPtr SetMem(IntPtr ptr, int c, uint size);

        [DllImport("WLibWrapper.dll", EntryPoint = "MemCpy")]
        public static extern IntPtr MemCpy(IntPtr dst, IntPtr src, uint size);

        /// <summary>
        /// The managed name GetImage differs from the exported name GetImageFromFile. data and the
        /// stride, size and format arguments are by ref, so the native side can fill them in.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "GetImageFromFile")]
        public static extern int GetImage(
            string fileName,
            ref IntPtr data,
            ref int stride,
            ref int stride_alpha,
            ref TalmedorFrameSize size,
            ref TalmedorFrameType format
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "GetImageFromFileOriginal")]
        public static extern int GetImageFromFileOriginal(
            string fileName,
            ref IntPtr data,
            ref int stride,
            ref int stride_alpha,
            ref TalmedorFrameSize size,
            ref TalmedorFrameType format
            );

        [DllImport("WLibWrapper.dll", EntryPoint = "GetImage_Stretch")]
        public static extern int GetImage_Stretch(
                    string fileName,
                    ref IntPtr data,
                    ref int stride,
                    ref int stride_alpha,
                    ref TalmedorFrameSize size,
                    ref TalmedorFrameType format
                    );

        /// <summary>
        /// Draws the named image file into the device context hdc, within the rectangle passed by
        /// ref.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "MP_DrawImage")]
        public static extern int MP_DrawImage(
                        string fileName,
                        IntPtr hdc,
                        ref RECT rect
                        );

        [DllImport("WLibWrapper.dll", EntryPoint = "MP_DrawImageOriginal")]
        public static extern int MP_DrawImageOriginal(
                        string fileName,
                        IntPtr hdc,
                        ref RECT rect
                        );

        /// <summary>
        /// The int return and the isProtected value written back through ref are separate results.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "FileDrmIsDRM")]
        public static extern int FileDrmIsDRM(string fileName, ref int isProtected);


        /// <summary>
        /// Returns a reader pointer that the other ASF_ calls take, with ASF_Delete as the call
        /// that takes it last.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_Create")]
        public static extern IntPtr ASF_Create(string filePath);

        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_GetImage")]
        public static extern int ASF_GetImage(
                IntPtr asfReader,
                ref IntPtr data,
                ref int stride,
                ref int stride_alpha,
                ref TalmedorFrameSize size,
                ref TalmedorFrameType format
                );

        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_GetWidth")]
        public static extern int ASF_GetWidth(
                        IntPtr asfReader
                        );

        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_GetHeight")]
        public static extern int ASF_GetHeight(
                        IntPtr asfReader
                        );

        /// <summary>
        /// The duration is a 64-bit unsigned value, while the frame count and frame interval below
        /// are 32-bit.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_GetDuration")]
        public static extern UInt64 ASF_GetDuration(
                        IntPtr asfReader
                        );

        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_Delete")]
        public static extern void ASF_Delete(
                IntPtr asfReader
                );

        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_Reset")]
        public static extern void ASF_Reset(
                IntPtr asfReader
                );

        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_GetNumFrames")]
        public static extern System.UInt32 ASF_GetNumFrames(
                IntPtr asfReader
                );

        [DllImport("WLibWrapper.dll", EntryPoint = "ASF_GetFrameInterval")]
        public static extern System.UInt32 ASF_GetFrameInterval(
                IntPtr asfReader
                );

        /// <summary>
        /// The StringBuilder is marshaled as a wide-character buffer that the native side writes
        /// into; strlen gives the size offered for the conversion.
        /// </summary>
        [DllImport("WLibWrapper.dll", EntryPoint = "StringFromMBS")]
        public static extern unsafe void StringFromMBS([MarshalAs(UnmanagedType.LPWStr)] StringBuilder sb, byte* mbs, int strlen);

        [DllImport("WLibWrapper.dll", EntryPoint = "MBSFromString")]
        public static extern unsafe void MBSFromString(byte* mbs, [MarshalAs(UnmanagedType.LPWStr)] string sb, int strlen);

        #endregion

        #endregion
    }
}
