/*
 * Registers an ASF-backed creator for each extension in Constants.VIDEO_FORMATS. Reading, frame
 * rate and release all come from ASFReader.
 */
using System;

using Alreno.Classes.Talmedor;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// Reads the video formats of Constants.VIDEO_FORMATS through the engine's ASF reader.
    /// </summary>
    public class VideoReader : ASFReader
    {
        public static new void RegisterClass()
        {
            foreach (string extension in Constants.VIDEO_FORMATS)
            {
                MediaFactory.DefaultMapping[extension] = new MediaFactory.CreateReader(Create);
            }
        }

        /// <summary>
        /// Like ASFReader.Create, this never returns null.
        /// </summary>
        public static new IMediaReader Create(string filePath)
        {
            VideoReader reader = new VideoReader();
            reader.asfReader = WLibWrapper.ASF_Create(filePath);
            return reader;
        }
    }
}
