using System;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// The video format handed to the player's source filter. The layout matches the native side.
    /// </summary>
    public struct VIDEOINFO
    {
        /// <summary>
        /// Frame interval of 15 frames per second, in 100 ns units.
        /// </summary>
        public const long INTERVAL_FPS15 = 10000000L / Constants.FRAME_RATE;

        public int width;
        public int height;
        public long interval;

        public VIDEOINFO(int width, int height, long interval)
        {
            this.width = width;
            this.height = height;
            this.interval = interval;
        }
    }
}
