/*
 * Holds the user's four output preferences: skin, memory location, preview mode and quality. The
 * quality value is turned into frame sizes here. ConfigurationManager builds one Personalization
 * from the config file and later changes its fields in place when new options are saved. The
 * static isDirty flag is shared by every instance, and both the constructor and the config writer
 * set it to true.
 */
using System.IO;
using System.Collections.Generic;
using Alreno.Classes.Media;
using Alreno.Properties;

namespace Alreno.Classes.Configuration
{
    public class Personalization
    {
        public PreferredSkin prefSkin;
        public PreferredMemory prefMemory;
        public PreferredPreview prefPreview;
        public PreferredQuality prefQuality;

        /// <summary>
        /// Static, so it is one flag for the whole application and not one per object; setting it
        /// on any instance sets it for all of them.
        /// </summary>
        public static bool isDirty;

        /*
         * Input parameter: prefSkin = skin path
         *          prefMemory =  directory where output is stored
         *          prefPreview =  preview options
         *          prefQuality =  quality options       
         */
        public Personalization(string prefSkin, string prefMemory, string prefPreview, string prefQuality)
        {
            // The constructor stores the skin path directly, so a missing or empty file is kept
            // here even though the SkinPath setter would reject it.
            this.prefSkin = new PreferredSkin(prefSkin);
            this.prefMemory = new PreferredMemory(prefMemory);
            this.prefPreview = new PreferredPreview(prefPreview);
            this.prefQuality = new PreferredQuality(prefQuality);
            
            isDirty = true;     //A flag to tell app to update config file when model state changes
        }
    }

    public class PreferredSkin
    {
        private string skinPath = string.Empty;

        public PreferredSkin(string skinPath)
        {
            this.skinPath = skinPath;
        }

        public string SkinPath
        {
            get { return skinPath; }
            // An empty string or a path to a file that does not exist is ignored, and the previous
            // path is kept.
            set
            {
                // user is updating the skin field
                if (!value.Equals(string.Empty))
                {
                    // check on validity; if not valid => ignore input
                    if (File.Exists(value)) skinPath = value;
                }
            }
        }
    }

    public class PreferredMemory
    {
        private string memory = string.Empty;

        public PreferredMemory(string memory)
        {
            this.memory = memory;
        }

        public string Memory
        {
            get { return memory; }
            set { memory = value; }
        }

        /// <summary>
        /// The list always starts with the main memory entry. After it come each storage card that
        /// currently exists, in the order MediaManager reports them. When no cards are reported,
        /// the list has exactly one entry.
        /// </summary>
        public List<string> MemoryOptions()
        {
            List<string> memoryOptions = new List<string>();
            memoryOptions.Add(Resources.MainMemory);

            string[] storageCards = MediaManager.MediaManagerInstance().StorageCards;
            if (storageCards != null)
            {
                foreach (string card in storageCards)
                {
                    if (Directory.Exists(card))
                    {
                        memoryOptions.Add(card);
                    }
                }
            }
            return memoryOptions;
        }

        public override string ToString()
        {
            return this.memory;
        }
    }

    public class PreferredPreview
    {
        private string preview = string.Empty;

        public PreferredPreview(string preview)
        {
            this.preview = preview;
        }

        public string Preview
        {
            get { return preview; }
            set { preview = value; }
        }

        /// <summary>
        /// A new array is built on each call. The two entries are the localized Window and
        /// FullScreen strings.
        /// </summary>
        public string[] PreviewOptions()
        {
            return new string[]{ Resources.Window, Resources.FullScreen };
        }

        public override string ToString()
        {
            return this.preview;
        }
    }

    public class PreferredQuality
    {
        private string quality = string.Empty;

        public PreferredQuality(string quality)
        {
            this.quality = quality;
        }

        /// <summary>
        /// A null quality, which SetPersonalization allows, is kept as empty, so the sizes fall
        /// back to QCIF.
        /// </summary>
        public string Quality
        {
            get { return quality; }
            set { quality = value ?? string.Empty; }
        }

        /// <summary>
        /// QualityHeight and QualityWidth compare against these same localized Low and High
        /// strings, ignoring case.
        /// </summary>
        public string[] QualityOptions()
        {
            return new string[] { Resources.Low, Resources.High };
        }

        /// <summary>
        /// Low gives QCIF (176x144), high gives QVGA (320x240), and anything else falls back to
        /// QCIF. The comparison ignores case.
        /// </summary>
        public int QualityHeight
        {
            get
            {
                if (quality.ToLower().Equals(Resources.Low.ToLower()))
                {
                    return Constants.SIZE_QCIF_HEIGHT;
                }
                else if (quality.ToLower().Equals(Resources.High.ToLower()))
                {
                    return Constants.SIZE_QVGA_HEIGHT;
                }
                return Constants.SIZE_QCIF_HEIGHT;
            }
        }

        /// <summary>
        /// Follows the same rules as QualityHeight. For example, "HIGH" gives 320 and "medium"
        /// falls back to 176.
        /// </summary>
        public int QualityWidth
        {
            get
            {
                if (quality.ToLower().Equals(Resources.Low.ToLower()))
                {
                    return Constants.SIZE_QCIF_WIDTH;
                }
                else if (quality.ToLower().Equals(Resources.High.ToLower()))
                {
                    return Constants.SIZE_QVGA_WIDTH;
                }
                return Constants.SIZE_QCIF_WIDTH;
            }
        }

        public override string ToString()
        {
            return this.quality;
        }
    }
}
