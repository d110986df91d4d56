/*
 * Checks the options screen against the stored preferences file. Opened from the style screen, it
 * should show the saved values, and Save should write changes back so that a fresh read returns
 * them. The last test checks that quality names map to an output size. The first test works on the
 * real config file, so it keeps the file's text beforehand and writes it back in finally, whatever
 * the assertions do. UI work runs inside UiThread.Run, with forms reset at the start and end so
 * later tests find none left open.
 */
using System;
using System.IO;
using System.Linq;
using Alreno.Classes.Media;
using System.Windows.Forms;
using Alreno.Classes.Configuration;
using Alreno.Classes.UI;
using Alreno.Controls;
using Alreno.Forms;
using Alreno.Properties;
using Xunit;

namespace Alreno.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Both this test and ReadPreferences use the same file, found beside the executing
        /// assembly under Config.
        /// </summary>
        private static string ConfigFile
        {
            get { return Path.Combine(Helper.ExecutingAssembly(), "Config", "config.xml"); }
        }

        [Fact]
        public void OptionsShowTheSavedSettingsAndSaveWritesThemBack()
        {
            // The snapshot is taken before any UI step so the finally block can restore it even if
            // an assertion throws part way through.
            string saved = File.ReadAllText(ConfigFile);
            try
            {
                UiThread.Run(delegate
                {
                    UiThread.ResetForms();
                    // Reading from disk first means the expected Low, Window and MainMemory values
                    // come from the file and not from whatever an earlier test left in memory.
                    ConfigurationManager.ConfigurationManagerInstance.ReadPreferences();
                    SelectStyle back = StyleTests.OpenStyles();
                    ((MenuItem)UiThread.Field(back, "mnuOptions")).PerformClick();
                    Form options = UIManager.GetForm("SetOptions");
                    Ctl_SetOptions control = (Ctl_SetOptions)UiThread.Field(options, "ctlOptions");
                    ComboBox quality = (ComboBox)UiThread.Field(control, "cboQuality");
                    ComboBox preview = (ComboBox)UiThread.Field(control, "cboPreview");
                    ComboBox memory = (ComboBox)UiThread.Field(control, "cboMemory");
                    Assert.Equal(Resources.Low, quality.SelectedItem);
                    Assert.Equal(Resources.Window, preview.SelectedItem);
                    Assert.Equal(Resources.MainMemory, memory.SelectedItem);
                    // The memory list is expected to hold exactly two entries, main memory first
                    // and the card path second.
                    Assert.Equal(new object[] { Resources.MainMemory, UiThread.Card() }, memory.Items.Cast<object>());

                    quality.SelectedItem = Resources.High;
                    preview.SelectedItem = Resources.FullScreen;
                    memory.SelectedItem = UiThread.Card();
                    ((MenuItem)UiThread.Field(options, "mnuSave")).PerformClick();
                    // Save is expected to report success as a message, return to the style screen
                    // and hide the options form.
                    Assert.Equal(Resources.OptionsSavedSuccessfully, UiThread.NextMessage());
                    Assert.True(back.Visible);
                    Assert.False(options.Visible);
                    // The High choice is already applied in memory, as a width of 320, before any
                    // re-read.
                    Assert.Equal(320, ConfigurationManager.personalization.prefQuality.QualityWidth);
                    Assert.Equal(Resources.FullScreen, ConfigurationManager.personalization.prefPreview.Preview);

                    // Reading the file again shows that the values reached disk and were not only
                    // kept in memory.
                    ConfigurationManager.ConfigurationManagerInstance.ReadPreferences();
                    Assert.Equal(Resources.High, ConfigurationManager.personalization.prefQuality.Quality);
                    Assert.Equal(UiThread.Card(), ConfigurationManager.personalization.prefMemory.Memory);
                    Assert.EndsWith(Path.Combine("Skins", "Default.png"), ConfigurationManager.personalization.prefSkin.SkinPath);

                    // No quality given: the output falls back to the smaller size.
                    Assert.True(ConfigurationManager.ConfigurationManagerInstance.SetPersonalization(null, Resources.Window, Resources.MainMemory));
                    // A null quality gives 176x144, the same size Low gives in
                    // QualityGivesTheOutputSize.
                    Assert.Equal(new[] { 176, 144 }, new[] { ConfigurationManager.personalization.prefQuality.QualityWidth, ConfigurationManager.personalization.prefQuality.QualityHeight });
                    UiThread.ResetForms();
                });
            }
            finally
            {
                File.WriteAllText(ConfigFile, saved);
            }
        }

        [Fact]
        public void TheFullScreenSettingStartsThePreviewFullScreen()
        {
            UiThread.Run(delegate
            {
                string folder = UiThread.NewFolder();
                SelectStyle style = StyleTests.OpenStyles(UiThread.Picture(folder, "a.png", System.Drawing.Color.Red));
                MediaManager.talmedorSettings.SelectedMusic = MusicTests.Wav(folder, "music.wav", 2);
                MediaManager.talmedorSettings.IsMusicChanged = true;
                // Set only in memory after OpenStyles has re-read preferences, so the file itself
                // is not touched.
                ConfigurationManager.personalization.prefPreview.Preview = Resources.FullScreen;
                Assert.True(StyleTests.Make(style));
                Form player = UIManager.GetForm("TalmedorPlayer");
                // The menu must first disappear and then come back within 10 s; requiring the null
                // state first shows the preview began full screen, rather than just ending with
                // its menu.
                Assert.True(UiThread.Pump(() => player.Menu == null));
                Assert.True(UiThread.Pump(() => player.Menu != null, 10000));
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void QualityGivesTheOutputSize()
        {
            // Low gives 176x144.
            Assert.Equal(new[] { 176, 144 }, new[] { new PreferredQuality("Low").QualityWidth, new PreferredQuality("Low").QualityHeight });
            // Names are matched ignoring case, so "HIGH" and "high" both give 320x240.
            Assert.Equal(new[] { 320, 240 }, new[] { new PreferredQuality("HIGH").QualityWidth, new PreferredQuality("high").QualityHeight });
            // An unknown name and an empty string both fall back to the Low size.
            Assert.Equal(new[] { 176, 144 }, new[] { new PreferredQuality("Best").QualityWidth, new PreferredQuality("").QualityHeight });
        }
    }
}
