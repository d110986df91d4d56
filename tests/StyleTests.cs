/*
 * Tests the style screen: listing styles from memory cards, moving the highlight by keys and
 * clicks, scrolling, the checks made before a make, stopping a make, the analysis cache, progress
 * and the menu. OpenStyles and Make are shared with the other test classes as the way to reach the
 * player. WithCards points GALNEVEX_CARDS at two new folders and clears the private static style
 * cache by reflection before and after, so styles are read again from those folders. Style builds
 * a style folder from the shipped Classic bitmap and sound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alreno.Classes.Configuration;
using Alreno.Classes.Media;
using Alreno.Classes.Talmedor;
using Alreno.Classes.UI;
using Alreno.Controls;
using Alreno.Forms;
using Alreno.Properties;
using Microsoft.WindowsMobile.Status;
using Xunit;

namespace Alreno.Tests
{
    public class StyleTests
    {
        /// <summary>
        /// Setting this private static field to null makes the style list be built again the next
        /// time it is used.
        /// </summary>
        private static readonly FieldInfo StyleCache = typeof(Style).GetField("styleList", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Settings for a show of the given pictures with the first style and its music.
        /// </summary>
        public static SelectStyle OpenStyles(params string[] pictures)
        {
            UiThread.ResetForms();
            ConfigurationManager.ConfigurationManagerInstance.ReadPreferences();
            // The save location is set to the test card so that saved shows land there.
            ConfigurationManager.personalization.prefMemory.Memory = UiThread.Card();
            MediaManager.talmedorSettings.SelectedMedia = new List<string>(pictures);
            MediaManager.talmedorSettings.SelectedStyle = -1;
            // Music is cleared and marked unchanged so that choosing a style fills in that style's
            // music.
            MediaManager.talmedorSettings.SelectedMusic = string.Empty;
            MediaManager.talmedorSettings.IsMusicChanged = false;
            // Registering a SelectMedia form gives Back a screen to return to.
            UIManager.GetForm(new SelectMedia(false, 0));
            SelectStyle form = (SelectStyle)UIManager.GetForm(new SelectStyle());
            form.Show();
            // Pumping once lets the form's load work finish before the caller uses it.
            Application.DoEvents();
            return form;
        }

        public static bool PlayerShown()
        {
            Form player = UIManager.GetForm("TalmedorPlayer");
            return player != null && player.Visible;
        }

        /// <summary>
        /// Clicks Next and waits until the player opens or the make has stopped.
        /// </summary>
        public static bool Make(SelectStyle form)
        {
            form.mnuNext.PerformClick();
            // Waits up to 30 s for either the player to open or Next to be enabled again with its
            // own text, which marks a make that stopped. A failed make therefore returns false.
            UiThread.Pump(() => PlayerShown() || (form.mnuNext.Text == Resources.Next && form.mnuNext.Enabled), 30000);
            Application.DoEvents();
            return PlayerShown();
        }

        private static string Style(string root, string name, bool complete = true, string localized = null)
        {
            // Each style folder holds a bitmap and an msd file named after the style; the sound is
            // added only when complete is true.
            string folder = Path.Combine(root, "Program Files", "galneVex", "Styles", name);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(Alreno.Controls.Helper.ExecutingAssembly(), "Styles", "Classic", "Classic.bmp"), Path.Combine(folder, name + ".bmp"));
            File.WriteAllText(Path.Combine(folder, name + ".msd"), "style " + name);
            if (complete)
                File.Copy(Path.Combine(Alreno.Controls.Helper.ExecutingAssembly(), "Styles", "Classic", "Classic.wav"), Path.Combine(folder, name + ".wav"));
            if (localized != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "Languages"));
                // The localized name is the first line of en.ini; a de.ini is added alongside it.
                File.WriteAllText(Path.Combine(folder, "Languages", "en.ini"), localized + "\n");
                File.WriteAllText(Path.Combine(folder, "Languages", "de.ini"), "Deutsch\n");
            }
            return folder;
        }

        /// <summary>
        /// Runs the action with the styles of two cards of its own in place of the shipped one.
        /// </summary>
        private static void WithCards(Action<string, string> action)
        {
            string card1 = UiThread.NewFolder(), card2 = UiThread.NewFolder();
            string cards = Environment.GetEnvironmentVariable("GALNEVEX_CARDS");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Environment.SetEnvironmentVariable("GALNEVEX_CARDS", card1 + ":" + card2);
                // Clearing the cache here makes the style list be read from the two new cards.
                StyleCache.SetValue(null, null);
                UiThread.Run(delegate
                {
                    // A fixed en-US culture makes the expected names come from en.ini and not from
                    // de.ini.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                    try { action(card1, card2); }
                    finally { Thread.CurrentThread.CurrentCulture = culture; }
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("GALNEVEX_CARDS", cards);
                StyleCache.SetValue(null, null);
            }
        }

        [Fact]
        public void CompleteStylesOfEveryCardAreListedByTheirLocalizedNameInOrder()
        {
            WithCards(delegate(string card1, string card2)
            {
                Style(card1, "Zeta");
                Style(card1, "NoMusic", false);
                Style(card2, "Alpha", true, "Moon");
                Style(card2, "Beach");
                // An empty language file keeps the folder's name.
                File.WriteAllText(Path.Combine(Style(card1, "Empty", true, "x"), "Languages", "en.ini"), "");
                List<Style> styles = MediaManager.MediaManagerInstance().AvailableStyles;
                // Shipped styles under the Program folder are left out. NoMusic is missing because
                // it has no sound, Alpha appears as Moon, and the names are sorted in the order
                // shown.
                Assert.Equal(new[] { "Beach", "Empty", "Moon", "Zeta" }, styles.Where(s => !s.Folder.StartsWith(Path.DirectorySeparatorChar + "Program")).Select(s => s.Name));
                Assert.All(styles, s => Assert.True(File.Exists(s.Icon) && File.Exists(s.Msd) && File.Exists(s.MusicPath)));
            });
        }

        [Fact]
        public void KeysAndClicksMoveTheHighlightAndTheMusicFollowsUnlessChanged()
        {
            WithCards(delegate(string card1, string card2)
            {
                string one = Style(card1, "One");
                Style(card2, "Two");
                SelectStyle form = OpenStyles();
                List<Style> styles = Ctl_SelectStyle.styleList;
                int two = styles.FindIndex(s => s.Name == "Two");
                // Opening the screen selects the first style, so its music becomes the chosen
                // music.
                Assert.Equal(styles[0].MusicPath, MediaManager.talmedorSettings.SelectedMusic);

                UiThread.Call(form, "frmSelectStyle_KeyDown", form, new KeyEventArgs(Keys.Down));
                UiThread.Call(form, "frmSelectStyle_KeyDown", form, new KeyEventArgs(Keys.Down));
                Assert.Equal(styles.Count - 1, MediaManager.talmedorSettings.SelectedStyle);
                UiThread.Call(form, "frmSelectStyle_KeyDown", form, new KeyEventArgs(Keys.Up));
                Assert.Equal(styles.Count - 2, MediaManager.talmedorSettings.SelectedStyle);
                Assert.Equal(styles[styles.Count - 2].MusicPath, MediaManager.talmedorSettings.SelectedMusic);

                Ctl_SelectStyle list = (Ctl_SelectStyle)UiThread.Field(form, "selectStyles1");
                PictureBox box = ((List<PictureBox>)UiThread.Field(list, "styleListBox"))[two];
                UiThread.Call(list, "styleBox_Click", box, EventArgs.Empty);
                Assert.Equal(two, MediaManager.talmedorSettings.SelectedStyle);
                // The highlighter sits 2 pixels up and to the left of the chosen box.
                Assert.Equal(new System.Drawing.Point(box.Left - 2, box.Top - 2), Ctl_SelectStyle.pHighlighter.Location);
                Assert.Equal(styles[two].MusicPath, MediaManager.talmedorSettings.SelectedMusic);

                // Once the music has been changed by hand, moving between styles must leave it
                // alone.
                MediaManager.talmedorSettings.IsMusicChanged = true;
                MediaManager.talmedorSettings.SelectedMusic = "mine.wav";
                UiThread.Call(form, "frmSelectStyle_KeyDown", form, new KeyEventArgs(Keys.Up));
                Assert.Equal("mine.wav", MediaManager.talmedorSettings.SelectedMusic);

                // A style whose icon has gone gets no box, and the boxes after it still match their styles.
                File.Delete(Path.Combine(one, "One.bmp"));
                form = OpenStyles();
                list = (Ctl_SelectStyle)UiThread.Field(form, "selectStyles1");
                box = ((List<PictureBox>)UiThread.Field(list, "styleListBox")).Last();
                while (MediaManager.talmedorSettings.SelectedStyle < two)
                    UiThread.Call(form, "frmSelectStyle_KeyDown", form, new KeyEventArgs(Keys.Down));
                // The last box must still carry the Two style in its Tag, and the highlight must
                // sit on it.
                Assert.Equal("Two", ((Style)box.Tag).Name);
                Assert.Equal(new System.Drawing.Point(box.Left - 2, box.Top - 2), Ctl_SelectStyle.pHighlighter.Location);
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void TheChosenStyleOfALongListIsScrolledIntoView()
        {
            WithCards(delegate(string card1, string card2)
            {
                // Nineteen extra styles make the list taller than its panel, so moving down has to
                // scroll.
                for (int i = 0; i < 19; i++)
                    Style(card1, "Style" + i.ToString("00"));
                SelectStyle form = OpenStyles();
                Control panel = (Control)UiThread.Field(UiThread.Field(form, "selectStyles1"), "pnlStyles");
                while (MediaManager.talmedorSettings.SelectedStyle < Ctl_SelectStyle.styleList.Count - 1)
                {
                    UiThread.Call(form, "frmSelectStyle_KeyDown", form, new KeyEventArgs(Keys.Down));
                    Application.DoEvents();
                    // After each step the highlighter must lie wholly inside the panel's visible
                    // height.
                    Assert.InRange(Ctl_SelectStyle.pHighlighter.Top, 0, panel.ClientSize.Height - Ctl_SelectStyle.pHighlighter.Height);
                }
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void NextChecksMediaMusicAndStyleBeforeMaking()
        {
            string folder = UiThread.NewFolder();
            string picture = UiThread.Picture(folder, "a.png", System.Drawing.Color.Red);
            WithCards(delegate(string card1, string card2)
            {
                string style = Style(card1, "Only");
                // A picture path that does not exist is the first thing rejected, before any music
                // check.
                SelectStyle form = OpenStyles(Path.Combine(folder, "gone.png"));
                Assert.False(Make(form));
                Assert.Equal(Resources.NoMediaForTalmedor, UiThread.NextMessage());

                MediaManager.talmedorSettings.SelectedMedia = new List<string> { picture };
                string music = MediaManager.talmedorSettings.SelectedMusic;
                // Checks run in order: missing media, no music chosen, music file missing, then a
                // style whose msd file is gone.
                MediaManager.talmedorSettings.SelectedMusic = string.Empty;
                Assert.False(Make(form));
                Assert.Equal(Resources.NoMusicSelected, UiThread.NextMessage());

                MediaManager.talmedorSettings.SelectedMusic = Path.Combine(folder, "gone.wav");
                Assert.False(Make(form));
                Assert.Equal(Resources.NoMusicFound, UiThread.NextMessage());

                MediaManager.talmedorSettings.SelectedMusic = music;
                MediaManager.talmedorSettings.SelectedStyle = Ctl_SelectStyle.styleList.FindIndex(s => s.Name == "Only");
                File.Delete(Path.Combine(style, "Only.msd"));
                Assert.False(Make(form));
                Assert.Equal(Resources.StyleNotFound, UiThread.NextMessage());
                UiThread.ResetForms();
            });
        }

        /// <summary>
        /// Asks for a stop from the UI thread as soon as the engine starts adding the first file.
        /// </summary>
        private static void StopWhenAddingStarts(SelectStyle form, Action stop)
        {
            ManualResetEvent adding = new ManualResetEvent(false), stopped = new ManualResetEvent(false);
            // The handler runs when the engine starts adding a file. It signals the test and then
            // holds the engine for up to 10 s, so the stop is asked for while the engine is
            // adding.
            TalmedorManager.StartAddMediaEvent handler = delegate { adding.Set(); stopped.WaitOne(10000); };
            TalmedorManager.TalmedorManagerInstance.StartAddMediaHandler += handler;
            try
            {
                form.mnuNext.PerformClick();
                Assert.True(UiThread.Pump(() => adding.WaitOne(0)));
                Assert.Equal(Resources.Stop, form.mnuNext.Text);
                stop();
                stopped.Set();
                Assert.True(UiThread.Pump(() => form.mnuNext.Text == Resources.Next && form.mnuNext.Enabled));
                Application.DoEvents();
                Assert.False(PlayerShown());
                // The Enabled state of mnuMenu is read by reflection on whatever type that field
                // holds.
                Assert.True((bool)UiThread.Field(form, "mnuMenu").GetType().GetProperty("Enabled").GetValue(UiThread.Field(form, "mnuMenu")));
                // A stop asked for by the user is expected to show no message.
                Assert.Empty(UiThread.Messages);
            }
            finally
            {
                // Setting stopped again in finally releases the engine even if an assertion above
                // failed.
                stopped.Set();
                TalmedorManager.TalmedorManagerInstance.StartAddMediaHandler -= handler;
            }
        }

        [Fact]
        public void StopAndAnIncomingCallStopTheMakeAndRestoreTheMenu()
        {
            string folder = UiThread.NewFolder();
            string picture = UiThread.Picture(folder, "a.png", System.Drawing.Color.Red);
            UiThread.Run(delegate
            {
                SelectStyle form = OpenStyles(picture);
                StopWhenAddingStarts(form, () => form.mnuNext.PerformClick());
                // The second stop comes from an incoming caller number instead of the Stop item.
                StopWhenAddingStarts(form, () => SystemState.Change(SystemProperty.PhoneIncomingCallerNumber, "5550100"));
                // A full make must still succeed after both stopped makes.
                Assert.True(Make(form));
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void AnalysisIsCachedPerFileAndHandedBackToTheEngine()
        {
            string folder = UiThread.NewFolder();
            // A GUID in the name keeps this picture's cache files apart from any left by earlier
            // runs.
            string name = "cached" + Guid.NewGuid().ToString("N") + ".png";
            string picture = UiThread.Picture(folder, name, System.Drawing.Color.Red);
            string analysis = Path.Combine(Alreno.Controls.Helper.ExecutingAssembly(), "Analysis");
            // Cache files are named after the media file, then a key, then .ana.
            Func<string, string[]> cached = name => Directory.GetFiles(analysis, name + ".*.ana");
            UiThread.Run(delegate
            {
                SelectStyle form = OpenStyles(picture);
                Assert.True(Make(form));
                // The engine is closed before the cache folder is checked.
                TalmedorManager.TalmedorManagerInstance.TalmedorClose();
                Assert.Single(cached(name));
                Assert.NotEmpty(cached(Path.GetFileName(MediaManager.talmedorSettings.SelectedMusic)));

                // The engine is handed the cached data: data it did not write makes it fail.
                File.WriteAllText(cached(name)[0], "not analysis data");
                form = OpenStyles(picture);
                Assert.False(Make(form));
                Assert.Equal(Resources.ErrorMakeTalmedor, UiThread.NextMessage());

                // A changed file gets a new key, so it is analysed afresh.
                File.SetLastWriteTime(picture, DateTime.Now.AddMinutes(5));
                form = OpenStyles(picture);
                Assert.True(Make(form));
                TalmedorManager.TalmedorManagerInstance.TalmedorClose();
                Assert.Equal(2, cached(name).Length);
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void ProgressStaysBelowFullUntilTheMakeFinishes()
        {
            ProgressManager progress = new ProgressManager();
            progress.StartMakeTalmedorEvent(new List<string> { "a.png", "b.png", "c.png" });
            Assert.Equal(0, progress.GetProgress());
            foreach (string file in new[] { "a.png", "b.png", "c.png" })
            {
                progress.StartAddMediaEvent(file);
                progress.FinishedAddMediaEvent();
            }
            double pictures = progress.GetProgress();
            progress.StartAddMediaEvent("music.wav");
            progress.musicSamples = 1000;
            progress.samplesDone = 500;
            double halfMusic = progress.GetProgress();
            // Half the music samples done must move progress at least one point past the pictures
            // alone, but no higher than 98.
            Assert.InRange(halfMusic, pictures + 1, 98);
            progress.FinishedAddMediaEvent();
            // Finishing the music must not reach 100; only the finished-make event brings progress
            // to 100.
            Assert.InRange(progress.GetProgress(), halfMusic, 99.9);
            progress.FinishedMakeTalmedorEvent();
            Assert.Equal(100, progress.GetProgress());
        }

        [Fact]
        public void MenuGoesBackAndOpensChangeMusicOptionsAndAbout()
        {
            UiThread.Run(delegate
            {
                SelectStyle form = OpenStyles();
                // Each item should hide the style screen and show a form whose type name is the
                // item name without mnu, with SetOptions read as Options.
                foreach (string item in new[] { "mnuChangeMusic", "mnuOptions", "mnuAbout" })
                {
                    ((MenuItem)UiThread.Field(form, item)).PerformClick();
                    Application.DoEvents();
                    Assert.False(form.Visible);
                    Form opened = Application.OpenForms.Cast<Form>().Last(f => f.Visible);
                    Assert.Equal(item.Substring(3), opened.GetType().Name.Replace("SetOptions", "Options"));
                    // The style screen is shown again and the opened form hidden before the next
                    // item is tried.
                    form.Show();
                    opened.Hide();
                }
                ((MenuItem)UiThread.Field(form, "mnuBack")).PerformClick();
                // Back should return to the SelectMedia form that OpenStyles registered.
                Assert.True(UIManager.GetForm("SelectMedia").Visible);
                Assert.False(form.Visible);
                UiThread.ResetForms();
            });
        }
    }
}
