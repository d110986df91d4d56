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

        public int Read(out Frame frame, WLibWrapper.TalmedorFrameSize frameSize, WLibWrapper.TalmedorFrameType frameType)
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
            int result = WLibWrapper.GetImage(filePath, ref data, ref stride, ref strideAlpha, ref frame.talmedorFrameSize, ref frame.talmedorFrameType);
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
