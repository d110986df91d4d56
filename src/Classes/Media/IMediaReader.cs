using System;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// Reads frames of one media file. Read returns a negative value on failure.
    /// </summary>
    public interface IMediaReader
    {
        int Read(out Frame frame, Talmedor.WLibWrapper.TalmedorFrameSize frameSize, Talmedor.WLibWrapper.TalmedorFrameType frameType);
        void ReleaseResources();
    }
}
