/*
 * Start-up checks. With the licence cleared, the first screen to open is expected to be
 * TrialExpired, and a second process started under mono must exit while the first instance is
 * still running. The media screen must scan a folder tree and make thumbnails only of the pictures
 * it finds.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Alreno.Classes.Media.Fetches;
using Alreno.Controls;
using Alreno.Forms;
using Xunit;

namespace Alreno.Tests
{
    public class StartTests
    {
        [Fact]
        public void FreshInstallOpensTheKeyScreenAndASecondInstanceExitsAtOnce()
        {
            UiThread.ClearLicence();
            string opened = null;
            UiThread.Run(delegate { opened = UiThread.Start(); });
            Assert.Equal("TrialExpired", opened);

            // A second start while this one holds the single-instance mutex exits at once.
            System.Diagnostics.ProcessStartInfo second = new System.Diagnostics.ProcessStartInfo("mono", "galneVex.exe");
            second.WorkingDirectory = Alreno.Controls.Helper.ExecutingAssembly();
            second.UseShellExecute = false;
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(second))
            {
                // A second process still running after 15 s is killed so it does not outlive the
                // test, and the assertion then fails.
                bool exited = process.WaitForExit(15000);
                if (!exited) process.Kill();
                Assert.True(exited);
            }
        }

        [Fact]
        public void MediaScreenShowsThumbnailsOfThePictures()
        {
            string folder = UiThread.NewFolder();
            UiThread.Picture(folder, "red.png", System.Drawing.Color.Red);
            UiThread.Picture(folder, "green.jpg", System.Drawing.Color.Green);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // A name with characters of two bytes in the native code page is still valid.
            UiThread.Picture(Path.Combine(folder, "sub"), "bl\u00e9u.bmp", System.Drawing.Color.Blue);
            // A text file sits among the pictures and must not be counted.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a picture");

            UiThread.Run(delegate
            {
                UiThread.ResetForms();
                SelectMedia form = new SelectMedia(false, 0);
                Ctl_SelectMedia pbox = (Ctl_SelectMedia)UiThread.Field(form, "pbox");
                pbox.Directory = new System.Collections.Generic.List<string> { folder };
                form.Show();
                // Three images means the picture in sub is found and the text file is skipped; the
                // loader must also have finished scanning.
                Assert.True(UiThread.Pump(() => pbox.imageLoader.images.Count == 3 && !pbox.imageLoader.IsScanning));
                Label footer = (Label)UiThread.Field(pbox, "lblFooter");
                // The footer must report the same count as the loader.
                Assert.True(UiThread.Pump(() => footer.Text == "3 " + Alreno.Properties.Resources.FilesFound));
                // Every thumbnail is scaled to 60 pixels wide.
                Assert.All(pbox.imageLoader.images, image => Assert.Equal(60, image.Picture.Width));
                System.Drawing.Color centre = ((System.Drawing.Bitmap)pbox.imageLoader.images.First(i => i.FileName.EndsWith("red.png")).Picture).GetPixel(30, 30);
                // Pixel (30, 30) lies at the middle of a 60-pixel-wide thumbnail, so the red
                // picture must still read as strongly red there.
                Assert.True(centre.R > 200 && centre.G < 50);
                form.Dispose();
            });
        }
    }
}
