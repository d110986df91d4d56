using System;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// The length of a media file, read in media time (100 ns units) or in samples.
    /// </summary>
    public class Duration
    {
        public const int TIME_FORMAT_MEDIA_TIME = 0;
        public const int TIME_FORMAT_SAMPLE = 1;

        private long samples;
        private int samplesPerSec;

        public Duration(long samples, int samplesPerSec)
        {
            this.samples = samples;
            this.samplesPerSec = samplesPerSec;
        }

        public long this[int timeFormat]
        {
            get
            {
                if (timeFormat == TIME_FORMAT_SAMPLE)
                {
                    return samples;
                }
                return samplesPerSec > 0 ? samples * 10000000L / samplesPerSec : 0;
            }
        }
    }
}
