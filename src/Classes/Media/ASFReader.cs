/*
 * Wraps a native ASF reader handle opened from a file path and registers itself with MediaFactory
 * for ".asf" and Constants.WMV_EXT. It also reports the frame count and frame rate. Read hands
 * decoding to ImageReader.Decode with a decoder that pulls the next image from the handle, so each
 * frame lands in native memory the frame owns. Every instance member checks the handle against
 * IntPtr.Zero first, so after ReleaseResources they return 0, do nothing or report
 * TALMEDOR_NOT_SUPPORTED.
 */
using System;

using Alreno.Classes.Talmedor;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// Reads ASF video through the engine's ASF reader.
    /// </summary>
    public class ASFReader : IMediaReader
    {
        /// <summary>
        /// Native handle from ASF_Create; protected so VideoReader.Create can set it. IntPtr.Zero
        /// before that and after ReleaseResources.
        /// </summary>
        protected IntPtr asfReader = IntPtr.Zero;

        public uint NumFrames
        {
            get { return asfReader == IntPtr.Zero ? 0 : WLibWrapper.ASF_GetNumFrames(asfReader); }
        }

        /// <summary>
        /// Frames per second, from the frame interval in 100 ns units.
        /// </summary>
        public uint FrameRate
        {
            get
            {
                uint interval = asfReader == IntPtr.Zero ? 0 : WLibWrapper.ASF_GetFrameInterval(asfReader);
                // The interval is in 100 ns units: 666666 gives 10000000 / 666666 = 15 fps after
                // integer truncation. A zero interval returns 0 instead of dividing by zero.
                return interval == 0 ? 0 : 10000000 / interval;
            }
        }

        public static void RegisterClass()
        {
            // The indexer assigns into the mapping dictionary, so a later registration of the same
            // extension replaces this one.
            MediaFactory.DefaultMapping[".asf"] = new MediaFactory.CreateReader(Create);
            MediaFactory.DefaultMapping[Constants.WMV_EXT] = new MediaFactory.CreateReader(Create);
        }

        public static IMediaReader Create(string filePath)
        {
            ASFReader reader = new ASFReader();
            // The reader is returned whatever handle comes back, so this Create never returns
            // null.
            reader.asfReader = WLibWrapper.ASF_Create(filePath);
            return reader;
        }

        public void Reset()
        {
            if (asfReader != IntPtr.Zero)
            {
                WLibWrapper.ASF_Reset(asfReader);
            }
        }

        public int Read(out Frame frame, WLibWrapper.TalmedorFrameSize frameSize, WLibWrapper.TalmedorFrameType frameType)
        {
            frame = null;
            if (asfReader == IntPtr.Zero)
            {
                return WLibWrapper.TALMEDOR_NOT_SUPPORTED;
            }

            // The anonymous decoder captures this reader's handle. Decode allocates width * height
            // * 2 bytes and releases them again when ASF_GetImage returns a negative result.
            return ImageReader.Decode(out frame, frameSize, frameType, delegate(ref IntPtr data, ref int stride, ref int strideAlpha,
                ref WLibWrapper.TalmedorFrameSize size, ref WLibWrapper.TalmedorFrameType type)
            {
                return WLibWrapper.ASF_GetImage(asfReader, ref data, ref stride, ref strideAlpha, ref size, ref type);
            });
        }

        public void ReleaseResources()
        {
            if (asfReader != IntPtr.Zero)
            {
                WLibWrapper.ASF_Delete(asfReader);
                // Zeroing the handle turns a second ReleaseResources call, and later reads, into
                // no-ops.
                asfReader = IntPtr.Zero;
            }
        }
    }
}
