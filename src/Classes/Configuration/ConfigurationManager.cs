using System;
using System.Xml;
using System.Data;
using System.IO;

using Alreno.Controls;
using Alreno.Properties;
using Microsoft.WindowsMobile.Status;

using Alreno.Classes.Media;
using System.Drawing;
using Alreno.Classes.Media.Fetches;

namespace Alreno.Classes.Configuration
{
    /// <summary>
    /// Static fields hold the loaded preferences and skin image, so every instance shares the same
    /// state.
    /// </summary>
    public sealed class ConfigurationManager
    {
        public static Personalization personalization = null;
        public static Image imgSkin = null;

        static int numCreated = -1;
        static readonly ConfigurationManager configurationManager = null;
        static ConfigurationManager()
        {
        }

        private ConfigurationManager()
        {
        }

        public static ConfigurationManager ConfigurationManagerInstance
        {
            get
            {
                // configurationManager is readonly and never assigned, so each read of this
                // property builds a new instance.
                if (configurationManager == null)
                {
                    return new ConfigurationManager();
                }
                return configurationManager;
            }
        }

        /*
         * input parameter (string quality) = null or "low" or "high" 
         * input parameter (string preview) = null to use default (Window) or "fullscreen"
         * input parameter (string memory) = null to use default or directory path where talmedor will work in
         */
        public bool SetPersonalization(string quality, string preview, string memory)
        {
            return WriteToConfigFile(quality, preview, memory);
        }

        // called everytime the app is opened
        // validates whether the current skin path is valid => if so -> apply the skin
        // also reads the "output" node in the config file and updates the "personalization" class attribute
        public void ReadPreferences()
        {
            // The config file is found relative to the executable's folder, not the working
            // directory.
            string executingAssembly = Helper.ExecutingAssembly();
            string configPath = Path.Combine(Path.Combine(executingAssembly, Resources.ConfigFolder), Constants.DEFAULT_CONFIG_FILENAME);
            string skinFolder = Path.Combine(executingAssembly, Resources.SkinsFolder);

            string skinBackground = String.Empty;

            string memory,
                   preview,
                   quality = String.Empty;

            DataSet configFileDataSet = new DataSet();

            // Every section read below must hold at least one row, or Rows[0] throws.
            XmlTextReader reader = new XmlTextReader(configPath);
            configFileDataSet.ReadXml(reader);

            skinBackground = configFileDataSet.Tables[Constants.SKIN_PREFERRED].Rows[0][Constants.SKIN_BACKGROUND].ToString();
            memory = configFileDataSet.Tables[Constants.OPTIONS_OUTPUT].Rows[0][Constants.OPTIONS_MEMORY].ToString();
            preview = configFileDataSet.Tables[Constants.OPTIONS_OUTPUT].Rows[0][Constants.OPTIONS_PREVIEW].ToString();
            quality = configFileDataSet.Tables[Constants.OPTIONS_OUTPUT].Rows[0][Constants.OPTIONS_QUALITY].ToString();
            // The reader is closed only after all values are read; an exception above leaves it
            // open.
            reader.Close();

            // The stored skin name is relative to the skins folder; it becomes absolute here
            // before validation and loading.
            skinBackground = Path.Combine(skinFolder, skinBackground);    // add an absolute path to the skin image

            // Replaces any earlier Personalization, which also sets isDirty again.
            personalization = new Personalization(skinBackground, memory, preview, quality);

            imgSkin = this.GenerateSkinImage(skinBackground);
        }

        /// <summary>
        /// Rewrites the whole config file and then mirrors the values into the in-memory
        /// personalization. ReadPreferences must have run first, or personalization is null.
        /// </summary>
        private bool WriteToConfigFile(string quality, string preview, string memory)
        {
            string executingAssembly = Helper.ExecutingAssembly();
            string configPath = Path.Combine(Path.Combine(executingAssembly, Resources.ConfigFolder), Constants.DEFAULT_CONFIG_FILENAME);

            DataSet configFileDataSet = new DataSet();
            configFileDataSet.ReadXml(configPath);
            foreach (DataTable node in configFileDataSet.Tables)
            {
                if (node.TableName.Equals(Constants.OPTIONS_OUTPUT))
                {
                    // Every row in the output section gets the same values, not just the first.
                    foreach (DataRow row in node.Rows)
                    {
                        row[Constants.OPTIONS_QUALITY] = quality;
                        row[Constants.OPTIONS_PREVIEW] = preview;
                        row[Constants.OPTIONS_MEMORY] = memory;
                    }
                }
            }
            // The file is written before memory is updated, so a write failure leaves the
            // in-memory values unchanged.
            configFileDataSet.WriteXml(configPath);

            // update the quality, memory, preview of the "Personalization" class attribute
            personalization.prefQuality.Quality = quality;
            personalization.prefPreview.Preview = preview;
            personalization.prefMemory.Memory = memory;

            // mark the personalization attribute dirty
            Personalization.isDirty = true;

            return true;
        }

        /*
        * A property to ensure that the skin image is loaded when the application is started.
        * If the preferences have not been read yet, they are read first, which loads the skin. 
        */

        public Image ApplySkin
        {
            get 
            {
                if (personalization == null)
                {
                    ReadPreferences();
                }
                return imgSkin;
            }
        }

        /// <summary>
        /// Loads the skin stretched to 320x320. If the file is missing, the previously loaded
        /// imgSkin is returned unchanged.
        /// </summary>
        private Image GenerateSkinImage(string skinPath)
        {
            FileInfo skinFile = null;
            if (!skinPath.Equals(String.Empty))
            {
                skinFile = new FileInfo(skinPath);
            }
            // make sure skin exists
            if (skinFile.Exists)
            {
                // stretch skin to fit
                imgSkin = ImageLoader.GenerateThumbNail_Stretch(skinPath, 320, 320);     // load skin to show
            }
            return imgSkin;
        }
    }
}
