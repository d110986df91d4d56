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

            UiThread.Run(delegate
            {
                UiThread.ResetForms();
                ConfigurationManager.ConfigurationManagerInstance.ReadPreferences();
                ConfigurationManager.personalization.prefMemory.Memory = card;
                MediaManager.talmedorSettings.SelectedMedia = new System.Collections.Generic.List<string> { red, blue };
                MediaManager.talmedorSettings.SelectedStyle = -1;
                MediaManager.talmedorSettings.IsMusicChanged = false;

                SelectStyle style = (SelectStyle)UIManager.GetForm(new SelectStyle());
                style.Show();
                UiThread.Pump(() => false, 300);
                style.mnuNext.PerformClick();
                Form player = null;
                Assert.True(UiThread.Pump(() => (player = UIManager.GetForm("TalmedorPlayer")) != null && player.Visible, 30000), "player shown");
                MenuItem key = (MenuItem)UiThread.Field(player, "mnuPause");
                Assert.True(UiThread.Pump(() => key.Text == Alreno.Properties.Resources.Save && key.Enabled, 30000), "preview ends: " + key.Text);
                key.PerformClick();
                Assert.True(UiThread.Pump(() => UIManager.GetForm("MakeAnother") != null && UIManager.GetForm("MakeAnother").Visible, 60000), "saved");
            });
            // The saved file holds every frame of the 16 s show at the Low quality, 176x144.
            byte[] file = File.ReadAllBytes(Path.Combine(card, "My Documents", "My Talmedors", "talmedor001.wmv"));
            int frames = BitConverter.ToInt32(file, 28), frameBytes = 4 + 176 * 144 * 2;
            Assert.Equal(16000 * 15 / 1000, frames);
            Assert.Equal(176, BitConverter.ToInt32(file, 8));
            Assert.Equal(32 + frames * frameBytes, file.Length);
            Assert.Equal(0xF800, BitConverter.ToUInt16(file, 32 + 4 + (72 * 176 + 88) * 2));
            Assert.Equal(0x001F, BitConverter.ToUInt16(file, 32 + (frames - 1) * frameBytes + 4 + (72 * 176 + 88) * 2));
        }
    }
}
