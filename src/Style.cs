/*
 * Finds the available styles the first time AvailableStyles is read. It looks for a styles folder
 * in main memory and on each storage card that exists. Each subfolder becomes a Style if it
 * contains an icon, an .msd file and a .wav file. Its display name can be replaced by the first
 * line of a language .ini file that matches the current culture. The resulting list is sorted by
 * name and kept in a static field, so all Style instances share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

using Alreno.Properties;
using Alreno.Classes;
using Alreno.Classes.Media;
using Alreno.Classes.Constraint;
using Alreno.Classes.Configuration;

public class Style: IComparable<Style>
{
    //use static to prevent from reading if not required
    static List<Style> styleList;

    private int id;
    public int Id
    {
        get { return id; }
        set { id = value; }
    }

    private string name;
    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    private string msd;
    public string Msd
    {
        get { return msd; }
        set { msd = value; }
    }

    string folder;
    public string Folder
    {
        get { return folder; }
        set { folder = value; }
    }

    private string icon;
    public string Icon
    {
        get { return icon; }
        set { icon = value; }
    }

    private string musicPath;
    public string MusicPath
    {
        get { return musicPath; }
        set { musicPath = value; }
    }

    private int selectedStyle;
    public int SelectedStyle
    {
        get { return selectedStyle; }
        set { selectedStyle = value; }
    }

    public List<Style> AvailableStyles
    {
        get
        {
            // The list is built only once per process, so styles added or removed on disk
            // afterward are not seen.
            if (styleList == null)
            {
                styleList = new List<Style>();

                string sourceDirAbs = Path.Combine(Constants.MAIN_MEMORY_ROOT, Resources.StylesFolderAbs);
                List<DirectoryInfo> sourceDirInfos = new List<DirectoryInfo>();

                DirectoryInfo mainDirInfo = new DirectoryInfo(sourceDirAbs);
                if (mainDirInfo.Exists)
                {
                    sourceDirInfos.Add(mainDirInfo);
                }

                string styleFolder = Resources.StylesFolderAbs;
                string[] storages = MediaManager.MediaManagerInstance().StorageCards;
                if (storages != null)
                {
                    foreach (string storage in storages)
                    {
                        if (Directory.Exists(storage))
                        {
                            string sourceDirRelative = Path.Combine(storage, styleFolder);
                            DirectoryInfo cardDirInfo = new DirectoryInfo(sourceDirRelative);
                            if (cardDirInfo.Exists)
                            {
                                sourceDirInfos.Add(cardDirInfo);
                            }
                        }
                    }
                }

                // cntId only goes up for accepted styles, so ids are consecutive from 0 in
                // discovery order. The name sort at the end then reorders the list without
                // renumbering, so an id does not match a list position.
                int cntId = 0;
                FileInfo[] files = null;
                foreach (DirectoryInfo sourceDirInfo in sourceDirInfos)
                {
                    if (sourceDirInfo.Exists)
                    {
                        foreach (DirectoryInfo styleDirInfo in sourceDirInfo.GetDirectories())
                        {
                            Style style = new Style();
                            style.id = cntId;
                            style.name = styleDirInfo.Name; //No captialized here - just to make sure case-insensitive works
                            style.folder = styleDirInfo.FullName;

                            // Step 1: try to check if user is using localized style
                            DirectoryInfo localeDir = new DirectoryInfo(Path.Combine(styleDirInfo.FullName, Resources.LanguagesFolder));
                            if (Directory.Exists(localeDir.FullName))
                            {
                                files = localeDir.GetFiles(Constants.DEFAULT_STYLE_LANGUAGE_EXT);
                                foreach (FileInfo file in files)
                                {
                                    // For example, with the culture "en-US" the prefix is "en",
                                    // which matches both en.ini and english.ini.
                                    string filename = Path.GetFileNameWithoutExtension(file.Name).ToLower();
                                    // Every matching .ini file is read, so the last match wins. An
                                    // empty culture name matches every file. An empty file keeps the
                                    // name it had.
                                    if (filename.StartsWith(UserCurrentCulture))     //UserCurrentCulture = "" if App running in C-culture
                                    {
                                        style.name = ReadLocalizedStyleName(file.FullName) ?? style.name;
                                    }
                                }
                            }

                            // Step 2: read icon
                            files = styleDirInfo.GetFiles(Constants.DEFAULT_STYLE_ICON_EXT);
                            // When several files match a mask, whichever one GetFiles lists first
                            // is used.
                            if (files.Length > 0)
                            {
                                style.icon = Path.Combine(styleDirInfo.FullName, files.GetValue(0).ToString());
                            }
                            // Step 3: read MSD
                            files = styleDirInfo.GetFiles(Constants.DEFAULT_STYLE_MSD_EXT);
                            if (files.Length > 0)
                            {
                                style.msd = Path.Combine(styleDirInfo.FullName, files.GetValue(0).ToString());
                            }
                            // Step 4: read music
                            files = styleDirInfo.GetFiles(Constants.DEFAULT_STYLE_MUSIC_EXT);
                            if (files.Length > 0)
                            {
                                style.musicPath = Path.Combine(styleDirInfo.FullName, files.GetValue(0).ToString());
                            }

                            //Make sure all the above fields are filled
                            if (style.icon != null && style.msd != null && style.musicPath != null)
                            {
                                // A folder that is missing any one of the icon, .msd or .wav files
                                // is skipped without an error.
                                styleList.Add(style);
                                cntId++;
                            }
                        }
                    }
                }

                // Sorting
                styleList.Sort();
            }
            return styleList;
        }
    }

    /// <summary>
    /// Only the first line of the file is read. ReadLine returns null for an empty file.
    /// </summary>
    string ReadLocalizedStyleName(string filePath)
    {
        string styleName = String.Empty;

        StreamReader sr = new StreamReader(filePath);
        styleName = sr.ReadLine();
        sr.Close();

        return styleName;
    }

    /// <summary>
    /// Keeps only the language part and lowercases it, so "en-US" becomes "en" and "fr" stays "fr".
    /// </summary>
    string UserCurrentCulture
    {
        get
        {
            string userCulture = CultureInfo.CurrentCulture.Name;

            if (userCulture != null && !userCulture.Equals(String.Empty) && userCulture.IndexOf('-') >= 0)
            {
                userCulture = userCulture.Substring(0, userCulture.IndexOf('-'));
            }

            return userCulture.ToLower();
        }
    }

    int IComparable<Style>.CompareTo(Style other)
    {
        // Compares by name after any localized rename, using the culture-sensitive
        // string.CompareTo.
        return name.CompareTo(other.name);
    }
}
