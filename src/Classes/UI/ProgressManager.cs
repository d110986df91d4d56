using System;
using System.Collections.Generic;
using System.IO;

namespace Alreno.Classes.UI
{
    /// <summary>
    /// Progress of making a show, from 0 to 100: one step for each media file and one for the
    /// music, the music step refined by the samples the engine reports as analysed.
    /// </summary>
    public class ProgressManager
    {
        #region Class Members

        /// <summary>
        /// Samples of the music being added, and how many of them the engine has analysed.
        /// </summary>
        public int musicSamples;
        public int samplesDone;

        private int totalSteps;
        private int stepsDone;
        private bool addingMusic;
        private bool finished;

        #endregion

        public void StartMakeTalmedorEvent(List<string> selectedMedia)
        {
            totalSteps = selectedMedia.Count + 1;
            stepsDone = 0;
            musicSamples = 0;
            samplesDone = 0;
            addingMusic = false;
            finished = false;
        }

        public void StartAddMediaEvent(string filePath)
        {
            addingMusic = Constants.AUDIO_FORMATS.Contains(Path.GetExtension(filePath).ToLower());
        }

        public void FinishedAddMediaEvent()
        {
            stepsDone++;
            addingMusic = false;
        }

        public void FinishedMakeTalmedorEvent()
        {
            finished = true;
        }

        /// <summary>
        /// Stays below 100 until the make has finished.
        /// </summary>
        public double GetProgress()
        {
            if (finished)
            {
                return 100;
            }
            if (totalSteps <= 0)
            {
                return 0;
            }

            double steps = Math.Min(stepsDone, totalSteps);
            if (addingMusic && musicSamples > 0)
            {
                steps += Math.Min(1.0, (double)samplesDone / musicSamples);
            }
            return Math.Min(99.0, steps * 99.0 / totalSteps);
        }
    }
}
