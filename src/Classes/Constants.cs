/*
 * Holds the shared compile-time settings for the application: buffer counts, image and thumbnail
 * sizes, error codes, file names and extensions, registry names, and limits on media and memory.
 * Other classes look these up by name. For example, the Options and Skin names are the table and
 * column names ConfigurationManager reads from config.xml. The registry names make up the key path
 * that Version reads and writes. The style patterns are the file masks Style searches for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Alreno.Properties;

namespace Alreno.Classes
{
    class Constants
    {
        public const bool IS_TRIAL = true;

        // power parameter used to suspend application
        public const uint POWER_NAME = 0x00000001;
        public const uint POWER_FORCE = 0x00001000;

        //Number of buffers
        public const int OUTPUT_BUFFER = 4;
        public const int DISPLAY_BUFFER = 8;
        public const int USED_BUFFER = 9;

        //Size of image
        public const int TALMEDOR_MEDIA_WIDTH = 320;
        public const int TALMEDOR_MEDIA_HEIGHT = 240;
        // display detail
        public static Size SIZE_QCIF = new Size(SIZE_QCIF_WIDTH, SIZE_QCIF_HEIGHT);
        /// <summary>
        /// Static fields that use the const sizes declared further down. This works because const
        /// values are fixed at compile time, whatever order they are declared in.
        /// </summary>
        public static Size SIZE_QVGA = new Size(SIZE_QVGA_WIDTH, SIZE_QVGA_HEIGHT);
        /// <summary>
        /// 320 * 240 * 2 = 153,600, which is the 320x240 display size times two.
        /// </summary>
        public const int IMAGE_SIZE = 320 * 240 * 2;
        // saving detail
        public const int SIZE_QCIF_WIDTH = 176;
        public const int SIZE_QCIF_HEIGHT = 144;
        public const int SIZE_QVGA_WIDTH = 320;
        public const int SIZE_QVGA_HEIGHT = 240;
        // style's icon dimension
        public const int STYLE_ICON_WIDTH = 32;
        public const int STYLE_ICON_HEIGHT = 32;
        // thumbnail dimension
        public const int IMAGE_THUMBNAIL_WIDTH = 60;
        public const int IMAGE_THUMBNAIL_HEIGHT = 60;
        // thumbnail dimension in Edit mode
        public const int IMAGE_THUMBNAIL_MIN_WIDTH = 30;
        public const int IMAGE_THUMBNAIL_MIN_HEIGHT = 30;
        // checkbox height for drawing check text
        public const int CHECKBOX_HEIGHT = 16;

        // debug file
        public const bool DEBUG_ON = false;
        public const bool ERROR_ON = false;
        public const bool INFO_ON = false;
        public const string DEBUG_LOG = "talmedor-debug.txt";
        public const string ERROR_LOG = "talmedor-error.txt";
        public const string INFO_LOG = "talmedor-info.txt";

        // error codes
        public const int ERR_SAVE_OPTIONS = 100;
        public const int ERR_FILE_EXISTS = 101;
        public const int ERR_EXPIRED = 102;
        public const int ERR_LOAD_LIB = 103;
        public const int ERR_TALMEDOR_INIT = 200;
        public const int ERR_TALMEDOR_PARAM = 201;
        public const int ERR_TALMEDOR_STYLE = 202;
        public const int ERR_TALMEDOR_ADD_IMAGE = 203;
        public const int ERR_TALMEDOR_ADD_AUDIO = 204;
        public const int ERR_TALMEDOR_ANALYSIS_IMAGE = 205;
        public const int ERR_TALMEDOR_ANALYSIS_AUDIO = 206;
        public const int ERR_TALMEDOR_CLOSE = 207;
        public const int ERR_PLAYER_INIT = 300;
        public const int ERR_OUT_OF_MEMORY = 400;
        public const int ERR_INSUFFICIENT_MAIN_MEMORY = 401;
        public const int ERR_INSUFFICIENT_STORAGE_MEMORY = 402;

        // force suspend save if timeout
        public const int STOP_SAVING_TIMEOUT = 10000;

        // miscellaneous
        public const int FAILED = -1;
        public const int SUCCESS = 0;
        /// <summary>
        /// These are the standard COM HRESULTs 0x8007000E (out of memory) and 0x80004005
        /// (unspecified failure), written as signed 32-bit ints.
        /// </summary>
        public const int E_OUTOFMEMORY = -2147024882;
        public const int E_FAIL = -2147467259;
        public const int DEFAULT_VALUE = 99;

        // cannot save too small file
        public const uint SIZE_WORK_AREA = 3 * 1024 * 1024;
        // size of analysis data in bytes
        public const int SIZE_ANALYSIS_DATA = 4096 * 10;
        // framerate
        public const int FRAME_RATE = 15;
        // saving quality
        public const int QCIF_SAVING_QUALITY = 75;
        public const int QVGA_SAVING_QUALITY = 90;

        // root directory
        public const string MAIN_MEMORY_ROOT = "\\";
        // save output
        public const string DEFAULT_FILENAME_PREFIX = "talmedor";
        /// <summary>
        /// Output names use a three-digit suffix from "001" up to MAX_POSTFIX_FILENAME (999).
        /// </summary>
        public const string MIN_POSTFIX_FILENAME = "001";
        public const int MAX_POSTFIX_FILENAME = 999;
        public const string WMV_EXT = ".wmv";
        public const string WMV_EXT_ALL = "*.wmv";

        // forms
        public const string FORM_TALMEDOR_PLAYER = "TalmedorPlayer";
        public const string FORM_CHANGE_MUSIC = "ChangeMusic";
        public const string FORM_SELECT_MEDIA = "SelectMedia";
        public const string FORM_SELECT_STYLE = "SelectStyle";
        public const string FORM_OPTIONS = "Options";
        public const string FORM_ABOUT = "About";
        public const string FORM_TRIAL = "TrialExpired";

        //icon location
        public const string DEFAULT_DRM_ICON = "lock.gif";
        public const string DEFAULT_VIDEO_ICON = "video.gif";

        //Allowed media formats
        public static List<string> PICTURE_FORMATS = new List<string>(new string[]{ ".jpg", ".bmp", ".png", ".gif" });
        public static List<string> AUDIO_FORMATS = new List<string>(new string[] { ".wav" });
        public static List<string> VIDEO_FORMATS = new List<string>(new string[] { "" });

        /// <summary>
        /// Used as the table name and column names of the Output node in config.xml, both when
        /// reading and when writing the options.
        /// </summary>
        public const string OPTIONS_OUTPUT = "Output";
        public const string OPTIONS_MEMORY = "Memory";
        public const string OPTIONS_PREVIEW = "Preview";
        public const string OPTIONS_QUALITY = "Quality";

        // registry
        public const string REGISTRY_SOFTWARE = "Software";
        public const string REGISTRY_COMPANY = "talmedor Technologies";
        public const string REGISTRY_APP_NAME = "galneVex";
        public const string REGISTRY_NUM_TRIES = "Run";
        public const string REGISTRY_VERSION = "Version";
        public const string TRIAL_VERSION = "Trial";
        public const string DEVICE_SALT = "DEVICE_SALT_PLACEHOLDER";
        public const string MD5_SALT = "MD5_SALT_PLACEHOLDER";

        public const int MAX_DISPLAY_COUNT = Int32.MaxValue;

        //Minimum memory settings
        //Minimum operational memory required by app
        public const int MIN_PROGRAM_MEM_APP_START = 8000000;//8MB
        //Minimum storage space required by app
        public const int MIN_STORAGE_MEM_APP_START = 10000; //10kb

        //GUI Settings
        public const int MAX_DISPLAY_FILENAME_FOOTER = 30;
        /// <summary>
        /// 30 - 16 = 14 characters.
        /// </summary>
        public const int LEN_DISPLAY_FILENAME_FOOTER = MAX_DISPLAY_FILENAME_FOOTER - 16;
        public const string ELLIPSIS = "...";
        public const char SEPARATOR = '\\';
        public const int MAX_DISPLAY_FILENAME = 6;
        public const int MAX_DISPLAY_FILENAME_STOP = 3;
        public const int MAX_MUSICNAME_LENGTH = 16;

        // min duration of music = 15 seconds
        public const long MIN_MUSIC_DURATION = 150000000L;
        // max duration of music = 5 minutes
        public const long MAX_MUSIC_DURATION = 3000000000L;
        // max number of images
        public const int MAX_PICTURES = 50;
        // max number of videos
        public const int MAX_VIDEOS = 20;

        // the minimum storage memory needed to save analysis data (in bytes)
        public const long MIN_STORAGE_FOR_ANALYSIS = 10 * 1000 * 1000;
        public const string ANALYSIS_EXT = ".ana";
        /// <summary>
        /// Version.NumTriesLeft only recognizes encoded counts from this value down to 1.
        /// </summary>
        public const int MAX_TRIES = 5;

        // default config file
        public const string DEFAULT_CONFIG_FILENAME = "config.xml";

        // skin
        public const string SKIN_PREFERRED = "PreferredSkin";
        public const string SKIN_BACKGROUND = "SkinBackground";

        // styles
        public const string DEFAULT_STYLE_LANGUAGE_EXT = "*.ini";
        public const string DEFAULT_STYLE_ICON_EXT = "*.bmp";
        public const string DEFAULT_STYLE_MSD_EXT = "*.msd";
        public const string DEFAULT_STYLE_MUSIC_EXT = "*.wav";
    }
}
