using System;

using Alreno.Classes.Talmedor;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// Reads a picture as one frame, decoded by the engine into native memory the frame owns.
    /// </summary>
    public class ImageReader : IMediaReader
    {
        private string filePath;

        public static void RegisterClass()
        {
            foreach (string extension in Constants.PICTURE_FORMATS)
            {
                MediaFactory.DefaultMapping[extension] = new MediaFactory.CreateReader(Create);
            }
        }

        public static IMediaReader Create(string filePath)
        {
            ImageReader reader = new ImageReader();
            reader.filePath = filePath;
            return reader;
        }

        /// <summary>
        /// A native decoder that writes a frame into the memory at data.
        /// </summary>
        internal delegate int Decoder(ref IntPtr data, ref int stride, ref int strideAlpha,
            ref WLibWrapper.TalmedorFrameSize frameSize, ref WLibWrapper.TalmedorFrameType frameType);

        public int Read(out Frame frame, WLibWrapper.TalmedorFrameSize frameSize, WLibWrapper.TalmedorFrameType frameType)
        {
            return Decode(out frame, frameSize, frameType, delegate(ref IntPtr data, ref int stride, ref int strideAlpha,
                ref WLibWrapper.TalmedorFrameSize size, ref WLibWrapper.TalmedorFrameType type)
            {
                return WLibWrapper.GetImage(filePath, ref data, ref stride, ref strideAlpha, ref size, ref type);
            });
        }

        /// <summary>
        /// Decodes one RGB565 frame into native memory that the frame owns; the memory is freed
        /// again when decoding fails.
        /// </summary>
        internal static int Decode(out Frame frame, WLibWrapper.TalmedorFrameSize frameSize, WLibWrapper.TalmedorFrameType frameType, Decoder decoder)
        {
            frame = new Frame();
            frame.TalmedorFrameSize = frameSize;
            frame.TalmedorFrameType = frameType;
            frame.Data = WLibWrapper.AllocMem((uint)(frameSize.nWidth * frameSize.nHeight * 2));
            if (frame.Data == IntPtr.Zero)
            {
                return WLibWrapper.TALMEDOR_INSUFFICIENT_MEMORY;
            }
            frame.needRelease = true;

            int stride = frameSize.nWidth * 2;
            int strideAlpha = 0;
            IntPtr data = frame.Data;
            int result = decoder(ref data, ref stride, ref strideAlpha, ref frame.talmedorFrameSize, ref frame.talmedorFrameType);
            if (result < 0)
            {
                frame.Release();
            }
            return result;
        }

        public void ReleaseResources()
        {
        }
    }
}
