/*
 * Drives the media selection screen the way a user would and checks what it shows. It covers
 * loading folders and storage cards, stopping and resuming a scan, moving the selection with the
 * arrow keys, ticking, previewing and sorting, and the checks Next makes before the style screen.
 * Open builds a fresh screen on the given folders and waits for loading to finish. Key and Menu
 * then call the screen's own private handlers by name, so each test goes through the same paths as
 * real input. Each test disposes its form or resets all forms at the end, so the next test starts
 * with no open screens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Alreno.Classes.Media;
using Alreno.Classes.Media.Fetches.Helper;
using Alreno.Classes.Talmedor;
using Alreno.Classes.UI;
using Alreno.Controls;
using Alreno.Forms;
using Alreno.Properties;
using Xunit;

namespace Alreno.Tests
{
    public class MediaScreenTests
    {
        /// <summary>
        /// Opens the media screen on the given folders and waits until their pictures are loaded.
        /// </summary>
        private static Ctl_SelectMedia Open(out SelectMedia form, params string[] folders)
        {
            // Resetting first makes GetForm register this new screen rather than return one left
            // by another test.
            UiThread.ResetForms();
            form = (SelectMedia)UIManager.GetForm(new SelectMedia(false, 0));
            Ctl_SelectMedia pbox = (Ctl_SelectMedia)UiThread.Field(form, "pbox");
            pbox.Directory = new List<string>(folders);
            form.Show();
            // Loading is done once the footer exists and no longer reads LoadingMedia; if that
            // never happens, Pump gives false and the assert fails.
            Assert.True(UiThread.Pump(() => UiThread.Field(pbox, "lblFooter") != null && ((Label)UiThread.Field(pbox, "lblFooter")).Text != Resources.LoadingMedia));
            return pbox;
        }

        private static void Key(SelectMedia form, Keys key)
        {
            // Calls the form's KeyDown handler directly with the key, as a key press would.
            UiThread.Call(form, "SelectMedia_KeyDown", form, new KeyEventArgs(key));
        }

        private static void Menu(SelectMedia form, string item)
        {
            // The popup handler runs first because it updates the items, such as the Stop or
            // Refresh text, before one is clicked; DoEvents then runs any work the click posted.
            UiThread.Call(form, "mnuMenu_Popup", form, EventArgs.Empty);
            ((MenuItem)UiThread.Field(form, item)).PerformClick();
            Application.DoEvents();
        }

        private static string[] Names(Ctl_SelectMedia pbox)
        {
            // Returns the file names in the list's current order, which the sort checks compare.
            return pbox.imageLoader.images.Select(i => Path.GetFileName(i.FileName)).ToArray();
        }

        [Fact]
        public void EmptyFolderShowsTheNoMediaLabel()
        {
            string folder = UiThread.NewFolder();
            UiThread.Run(delegate
            {
                SelectMedia form;
                Ctl_SelectMedia pbox = Open(out form, folder);
                Label noMedia = (Label)UiThread.Field(pbox, "lblNoMedia");
                Assert.Equal(Resources.NoMediaFound, noMedia.Text);
                // An empty folder still gets a footer, with a count of zero.
                Assert.Equal("0 " + Resources.FilesFound, ((Label)UiThread.Field(pbox, "lblFooter")).Text);
                form.Dispose();
            });
        }

        [Fact]
        public void StopWhileLoadingThenRefreshLoadsTheRest()
        {
            string folder = UiThread.NewFolder(), card1 = UiThread.NewFolder();
            // Forty large pictures on the card keep the scan busy long enough to stop it part way.
            for (int i = 0; i < 40; i++)
                UiThread.Picture(card1, "p" + i + ".png", System.Drawing.Color.Gray, 800, 600);
            // GALNEVEX_CARDS is read as the list of storage cards; the old value is kept and put
            // back in finally, so other tests see it unchanged.
            string cards = Environment.GetEnvironmentVariable("GALNEVEX_CARDS");
            try
            {
                Environment.SetEnvironmentVariable("GALNEVEX_CARDS", card1);
                UiThread.Run(delegate
                {
                    SelectMedia form;
                    Ctl_SelectMedia pbox = Open(out form, folder);
                    // The progress counter before this load, together with a count of files added
                    // from here on, lets the last assert check that each file is counted once.
                    int steps = (int)UiThread.Field(TalmedorManager.progressManager, "stepsDone"), added = 0;
                    pbox.imageLoader.FinishedAddMediaHandler += delegate { added++; };
                    Menu(form, "mnuStorage");
                    Assert.True(UiThread.Pump(() => pbox.imageLoader.images.Count > 0), "first loaded");
                    // While the scan runs, the popup turns the refresh item into Stop.
                    UiThread.Call(form, "mnuMenu_Popup", form, EventArgs.Empty);
                    MenuItem first = (MenuItem)UiThread.Field(form, "mnuRefresh");
                    Assert.Equal(Resources.Stop, first.Text);
                    first.PerformClick();
                    Assert.True(UiThread.Pump(() => !pbox.imageLoader.IsScanning), "stopped");
                    Application.DoEvents();
                    // Stopping leaves some of the forty pictures loaded, but not all of them.
                    Assert.InRange(pbox.imageLoader.images.Count, 1, 39);

                    // The popup inside Menu sees that the scan has stopped, so the item reads
                    // Refresh again, and clicking it resumes loading the card.
                    Menu(form, "mnuRefresh");
                    Assert.Equal(Resources.Refresh, first.Text);
                    // The wait ends when no scan runs and exactly forty card pictures are listed,
                    // so the rest were added and none was added twice.
                    Assert.True(UiThread.Pump(() => !pbox.imageLoader.IsScanning && pbox.imageLoader.images.Count(i => i.FileName.StartsWith(card1)) == 40), "rest loaded");
                    // Each load and refresh subscribes the progress again, but each file added counts once.
                    Assert.Equal(steps + added, UiThread.Field(TalmedorManager.progressManager, "stepsDone"));
                    form.Dispose();
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("GALNEVEX_CARDS", cards);
            }
        }

        [Fact]
        public void ArrowKeysStopAtTheListEndsAndReturnTicks()
        {
            string folder = UiThread.NewFolder();
            for (int i = 0; i < 8; i++)
                UiThread.Picture(folder, "p" + i + ".png", System.Drawing.Color.Gray);
            UiThread.Run(delegate
            {
                SelectMedia form;
                Ctl_SelectMedia pbox = Open(out form, folder);
                // With eight pictures and three per row, the rows are 0–2, 3–5 and 6–7.
                Assert.Equal(3, pbox.NumBoxesPerRow);
                // Left and Up at the first picture stay on it.
                Key(form, Keys.Left);
                Assert.Equal(0, pbox.selectedImage.ImageId);
                Key(form, Keys.Up);
                Assert.Equal(0, pbox.selectedImage.ImageId);
                // Right steps one picture at a time and runs on from the end of a row to the start
                // of the next: 0, 1, 2, 3.
                Key(form, Keys.Right);
                Key(form, Keys.Right);
                Key(form, Keys.Right);
                Assert.Equal(3, pbox.selectedImage.ImageId);
                // From 3, Right twice reaches 5; Down would reach 8, which does not exist, and the
                // assert expects 6 on the last row.
                Key(form, Keys.Right);
                Key(form, Keys.Right);
                Key(form, Keys.Down);
                Assert.Equal(6, pbox.selectedImage.ImageId);
                // Down on the last row stays put.
                Key(form, Keys.Down);
                Assert.Equal(6, pbox.selectedImage.ImageId);
                // Right stops at the last picture, 7.
                Key(form, Keys.Right);
                Key(form, Keys.Right);
                Assert.Equal(7, pbox.selectedImage.ImageId);
                // Up moves back one row: 7 − 3 = 4.
                Key(form, Keys.Up);
                Assert.Equal(4, pbox.selectedImage.ImageId);
                // Return ticks the selected picture, and a second Return unticks it.
                Key(form, Keys.Return);
                Assert.Equal(new[] { pbox.imageLoader.images[4].FileName }, pbox.SelectedMedia);
                Key(form, Keys.Return);
                Assert.Empty(pbox.SelectedMedia);
                form.Dispose();
            });
        }

        [Fact]
        public void TappingABoxTicksItsPictureAndASecondTapUnticksIt()
        {
            string folder = UiThread.NewFolder();
            string picture = UiThread.Picture(folder, "a.png", System.Drawing.Color.Red);
            UiThread.Run(delegate
            {
                SelectMedia form;
                Ctl_SelectMedia pbox = Open(out form, folder);
                CheckBox box = pbox.imageLoader.images[0].CtlCheckBox;
                // The tap runs twice: after the first the picture must be the whole selection,
                // after the second the selection must be empty.
                foreach (string[] selected in new[] { new[] { picture }, new string[0] })
                {
                    // This host gives the box the focus on mouse down, then its click on release.
                    box.Focus();
                    UiThread.Call(box, "OnClick", EventArgs.Empty);
                    Assert.Equal(selected, pbox.SelectedMedia);
                }
                form.Dispose();
            });
        }

        [Fact]
        public void ClickAndViewPreviewAPictureAndReturnClosesIt()
        {
            string folder = UiThread.NewFolder();
            UiThread.Picture(folder, "a.png", System.Drawing.Color.Red);
            UiThread.Picture(folder, "b.png", System.Drawing.Color.Blue);
            UiThread.Run(delegate
            {
                SelectMedia form;
                Ctl_SelectMedia pbox = Open(out form, folder);
                Label footer = (Label)UiThread.Field(pbox, "lblFooter");
                CustomImage second = pbox.imageLoader.images[1];
                // Clicking a thumbnail opens its preview and makes it the selected image.
                UiThread.Call(pbox, "pbox_Click", second.CtlPictureBox, EventArgs.Empty);
                Assert.True(pbox.PreviewDisplayed);
                Assert.Same(second, pbox.selectedImage);
                // In preview the footer shows the file path, with the folder cut to its first 14
                // characters and followed by ... before the file name.
                Assert.Equal(folder.Substring(0, 14) + "..." + Path.DirectorySeparatorChar + "b.png", footer.Text);
                // Return closes the preview, and the footer goes back to the file count.
                Key(form, Keys.Return);
                Assert.False(pbox.PreviewDisplayed);
                Assert.Equal("2 " + Resources.FilesFound, footer.Text);

                // View previews the selected image, still b.png, so the centre of the preview must
                // be strongly blue and low in red.
                Menu(form, "mnuView");
                Assert.True(pbox.PreviewDisplayed);
                PictureBox preview = (PictureBox)UiThread.Field(pbox, "previewBox");
                System.Drawing.Color centre = ((System.Drawing.Bitmap)preview.Image).GetPixel(preview.Image.Width / 2, preview.Image.Height / 2);
                Assert.True(centre.B > 200 && centre.R < 50);
                UiThread.Call(pbox, "previewBox_Click", preview, EventArgs.Empty);
                Assert.False(pbox.PreviewDisplayed);
                form.Dispose();
            });
        }

        [Fact]
        public void SortByEachKeyAndReverseOnTheCheckedKey()
        {
            string folder = UiThread.NewFolder();
            string big = UiThread.Picture(folder, "b.bmp", System.Drawing.Color.Red, 200, 200);
            string small = UiThread.Picture(folder, "c.png", System.Drawing.Color.Red, 10, 10);
            string middle = UiThread.Picture(folder, "a.jpg", System.Drawing.Color.Red, 100, 100);
            // b.bmp gets the oldest creation time, so the date sort puts it first whatever order
            // the files were written in.
            File.SetCreationTime(big, new DateTime(2020, 1, 1));
            UiThread.Run(delegate
            {
                SelectMedia form;
                Ctl_SelectMedia pbox = Open(out form, folder);
                // The first click on Name sorts ascending, and clicking the same key again
                // reverses the order.
                Menu(form, "mnuName");
                Assert.Equal(new[] { "a.jpg", "b.bmp", "c.png" }, Names(pbox));
                Menu(form, "mnuName");
                Assert.Equal(new[] { "c.png", "b.bmp", "a.jpg" }, Names(pbox));
                // Size orders the pictures from the smallest to the largest.
                Menu(form, "mnuSize");
                Assert.Equal(new[] { "c.png", "a.jpg", "b.bmp" }, Names(pbox));
                // Type sorts by extension (bmp, jpg, png), and a second click on Type reverses it.
                Menu(form, "mnuType");
                Assert.Equal(new[] { "b.bmp", "a.jpg", "c.png" }, Names(pbox));
                Menu(form, "mnuType");
                Assert.Equal(new[] { "c.png", "a.jpg", "b.bmp" }, Names(pbox));
                Menu(form, "mnuDate");
                Assert.Equal("b.bmp", Names(pbox)[0]);
                // After the sort, the ids run 0, 1, 2 in list order, so they follow the new order
                // rather than load order.
                Assert.Equal(new[] { 0, 1, 2 }, pbox.imageLoader.images.Select(i => i.ImageId));
                form.Dispose();
            });
        }

        [Fact]
        public void LoadFromStorageAddsTheCardsPicturesButNotProgramOrShowFolders()
        {
            string folder = UiThread.NewFolder(), card1 = UiThread.NewFolder(), card2 = UiThread.NewFolder();
            UiThread.Picture(folder, "home.png", System.Drawing.Color.Red);
            UiThread.Picture(card1, "one.png", System.Drawing.Color.Red);
            UiThread.Picture(card2, "two.png", System.Drawing.Color.Red);
            // The second card has pictures under Program Files and My Documents\My Talmedors,
            // which a storage load must skip.
            Directory.CreateDirectory(Path.Combine(card2, "Program Files", "x"));
            UiThread.Picture(Path.Combine(card2, "Program Files", "x"), "program.png", System.Drawing.Color.Red);
            Directory.CreateDirectory(Path.Combine(card2, "My Documents", "My Talmedors"));
            UiThread.Picture(Path.Combine(card2, "My Documents", "My Talmedors"), "show.png", System.Drawing.Color.Red);
            string cards = Environment.GetEnvironmentVariable("GALNEVEX_CARDS");
            try
            {
                UiThread.Run(delegate
                {
                    SelectMedia form;
                    Ctl_SelectMedia pbox = Open(out form, folder);
                    // The card list is set after the screen has opened, so only the storage load
                    // reads it; the home folder's picture stays in the list.
                    Environment.SetEnvironmentVariable("GALNEVEX_CARDS", card1);
                    Menu(form, "mnuStorage");
                    Assert.True(UiThread.Pump(() => pbox.imageLoader.images.Count == 2 && !pbox.imageLoader.IsScanning), "one card loaded");
                    Application.DoEvents();
                    Assert.Equal(new[] { "home.png", "one.png" }, Names(pbox).OrderBy(n => n));

                    // Several cards are given in one value, separated by ':'.
                    Environment.SetEnvironmentVariable("GALNEVEX_CARDS", card1 + ":" + card2);
                    // Loading twice with one card already in the list still gives three pictures,
                    // so no card picture is added twice.
                    Menu(form, "mnuStorage");
                    Menu(form, "mnuStorage");
                    Assert.True(UiThread.Pump(() => pbox.imageLoader.images.Count == 3 && !pbox.imageLoader.IsScanning), "cards loaded");
                    Application.DoEvents();
                    Assert.Equal(new[] { "home.png", "one.png", "two.png" }, Names(pbox).OrderBy(n => n));
                    form.Dispose();
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("GALNEVEX_CARDS", cards);
            }
        }

        private static bool StyleScreenShown()
        {
            Form style = UIManager.GetForm("SelectStyle");
            return style != null && style.Visible;
        }

        [Fact]
        public void NextRefusesEachBadSelectionThenOpensTheStyleScreen()
        {
            string folder = UiThread.NewFolder();
            string deleted = UiThread.Picture(folder, "a.png", System.Drawing.Color.Red);
            string held = UiThread.Picture(folder, "b.png", System.Drawing.Color.Red);
            string good = UiThread.Picture(folder, "c.png", System.Drawing.Color.Red);
            UiThread.Run(delegate
            {
                SelectMedia form;
                Ctl_SelectMedia pbox = Open(out form, folder);
                MenuItem next = (MenuItem)UiThread.Field(form, "mnuNext");
                // Finds a picture's entry by its full path.
                Func<string, CustomImage> image = path => pbox.imageLoader.images.First(i => i.FileName == path);

                // Each refusal below leaves one fault in the selection and undoes it afterwards,
                // so every message belongs to the fault being checked; the first is having nothing
                // ticked.
                next.PerformClick();
                Assert.Equal(Resources.NoMediaForTalmedor, UiThread.NextMessage());

                image(deleted).CtlCheckBox.Checked = true;
                // The picture is ticked but deleted from disk.
                File.Delete(deleted);
                next.PerformClick();
                Assert.Equal(Resources.FilesDoNotExist, UiThread.NextMessage());
                image(deleted).CtlCheckBox.Checked = false;

                image(good).CtlCheckBox.Checked = true;
                // A protected picture is refused even though its file exists.
                image(good).IsProtected = true;
                next.PerformClick();
                Assert.Equal(Resources.ProtectedMediaSelected, UiThread.NextMessage());
                image(good).IsProtected = false;

                image(held).CtlCheckBox.Checked = true;
                // Holding the file open through another stream makes Next report it as in use and
                // name its path.
                using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    next.PerformClick();
                    Assert.Equal(Resources.UnableToAdd + " " + held + "." + Resources.FileInUse, UiThread.NextMessage());
                }
                // None of the refusals opened the style screen.
                Assert.False(StyleScreenShown());

                image(held).CtlCheckBox.Checked = false;
                next.PerformClick();
                // With only the good picture ticked, Next opens the style screen and stores the
                // selection in the show's settings.
                Assert.True(UiThread.Pump(StyleScreenShown));
                Assert.Equal(new[] { good }, MediaManager.talmedorSettings.SelectedMedia);
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void NextRefusesMoreThanFiftyPictures()
        {
            string folder = UiThread.NewFolder();
            // Fifty-one small pictures, all ticked below, are refused with MaxPictures.
            for (int i = 0; i < 51; i++)
                UiThread.Picture(folder, "p" + i + ".png", System.Drawing.Color.Red, 8, 8);
            UiThread.Run(delegate
            {
                SelectMedia form;
                Ctl_SelectMedia pbox = Open(out form, folder);
                foreach (CustomImage image in pbox.imageLoader.images)
                    image.CtlCheckBox.Checked = true;
                ((MenuItem)UiThread.Field(form, "mnuNext")).PerformClick();
                Assert.Equal(Resources.MaxPictures, UiThread.NextMessage());
                Assert.False(StyleScreenShown());
                form.Dispose();
            });
        }

        [Fact]
        public void OptionsAndAboutOpenAndGoBackToTheMediaScreen()
        {
            string folder = UiThread.NewFolder();
            UiThread.Run(delegate
            {
                SelectMedia form;
                Open(out form, folder);
                // Options hides the media screen; its Back shows the media screen again and
                // removes the options screen from UIManager.
                Menu(form, "mnuOptions");
                Form options = UIManager.GetForm("SetOptions");
                Assert.True(options.Visible);
                Assert.False(form.Visible);
                ((MenuItem)UiThread.Field(options, "mnuBack")).PerformClick();
                Assert.True(form.Visible);
                Assert.Null(UIManager.GetForm("SetOptions"));

                // After Back, About is hidden but still registered, unlike the options screen.
                Menu(form, "mnuAbout");
                Form about = UIManager.GetForm("About");
                Assert.True(about.Visible);
                Assert.Equal(Resources.TalmedorVersion + " 1.0.0.0\n" + Resources.AboutTalmedor, ((Label)UiThread.Field(about, "lblAbout")).Text);
                ((MenuItem)UiThread.Field(about, "mnuBack")).PerformClick();
                Assert.True(form.Visible);
                Assert.False(about.Visible);

                // Exit closes or hides the media screen, and ResetForms then clears the other
                // screens.
                Menu(form, "mnuExit");
                Assert.True(UiThread.Pump(() => form.IsDisposed || !form.Visible));
                UiThread.ResetForms();
            });
        }
    }
}
