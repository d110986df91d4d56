/*
 * Runs a show end to end: two solid-colour pictures and 2 s of music go through the style screen,
 * the preview and the save. The written file's header and pixel data are then read directly. The
 * UI steps run inside UiThread.Run, and the file checks run afterwards using the path captured in
 * saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Alreno.Classes.Configuration;
using Alreno.Classes.Media;
using Alreno.Classes.UI;
using Alreno.Forms;
using Xunit;

namespace Alreno.Tests
{
    public class ShowTests
    {
        [Fact]
        public void MakePreviewAndSaveAShow()
        {
            string pictures = UiThread.NewFolder();
            string red = UiThread.Picture(pictures, "red.png", System.Drawing.Color.Red);
            string blue = UiThread.Picture(pictures, "blue.png", System.Drawing.Color.Blue);
            string card = UiThread.Card();
            string saved = null;

            UiThread.Run(delegate
            {
                UiThread.ResetForms();
                ConfigurationManager.ConfigurationManagerInstance.ReadPreferences();
                ConfigurationManager.personalization.prefMemory.Memory = card;
                // High quality makes the expected frame size 320x240.
                ConfigurationManager.personalization.prefQuality.Quality = Alreno.Properties.Resources.High;
                MediaManager.talmedorSettings.SelectedMedia = new System.Collections.Generic.List<string> { red, blue };
                MediaManager.talmedorSettings.SelectedStyle = -1;

                SelectStyle style = (SelectStyle)UIManager.GetForm(new SelectStyle());
                MediaManager.talmedorSettings.SelectedMusic = MusicTests.Wav(pictures, "two-seconds.wav", 2);
                MediaManager.talmedorSettings.IsMusicChanged = true;
                style.Show();
                // A predicate that stays false just lets the UI run for 300 ms before Next is
                // clicked.
                UiThread.Pump(() => false, 300);
                style.mnuNext.PerformClick();
                Form player = null;
                Assert.True(UiThread.Pump(() => (player = UIManager.GetForm("TalmedorPlayer")) != null && player.Visible, 30000), "player shown");
                MenuItem key = (MenuItem)UiThread.Field(player, "mnuPause");
                Assert.True(UiThread.Pump(() => key.Text == Alreno.Properties.Resources.Save && key.Enabled, 30000), "preview ends: " + key.Text);
                Assert.Equal("00:02", UiThread.Field(player, "playbackTime"));
                Assert.Equal("00:02", UiThread.Field(player, "duration"));
                key.PerformClick();
                Assert.True(UiThread.Pump(() => UIManager.GetForm("MakeAnother") != null && UIManager.GetForm("MakeAnother").Visible, 60000), "saved");
                saved = (string)UiThread.Field(UIManager.GetForm("MakeAnother"), "absFilePath");
                UiThread.ResetForms();
            });
            // The saved file holds every frame of the 2 s show at the High quality, 320x240.
            Assert.StartsWith(card, saved);
            byte[] file = File.ReadAllBytes(saved);
            // The frame count is read at offset 28. Each frame is 4 bytes plus 320 * 240 pixels of
            // 2 bytes each, so 4 + 153600 = 153604 bytes.
            int frames = BitConverter.ToInt32(file, 28), frameBytes = 4 + 320 * 240 * 2;
            // Worked example: 2000 ms at 15 frames a second gives 30 frames.
            Assert.Equal(2000 * 15 / 1000, frames);
            Assert.Equal(new[] { 320, 240 }, new[] { BitConverter.ToInt32(file, 8), BitConverter.ToInt32(file, 12) });
            Assert.Equal(90, BitConverter.ToInt32(file, 24));
            // The file is a 32-byte header plus the frames: 32 + 30 * 153604 = 4608152 bytes.
            Assert.Equal(32 + frames * frameBytes, file.Length);
            // The centre pixel (160, 120) sits after a frame's 4-byte prefix; 0xF800 is full red
            // in 5-6-5 colour, so the first frame shows the red picture.
            Assert.Equal(0xF800, BitConverter.ToUInt16(file, 32 + 4 + (120 * 320 + 160) * 2));
            // 0x001F is full blue in 5-6-5 colour, so the last frame shows the blue picture.
            Assert.Equal(0x001F, BitConverter.ToUInt16(file, 32 + (frames - 1) * frameBytes + 4 + (120 * 320 + 160) * 2));
        }
    }
}
