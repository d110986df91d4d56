/*
 * Checks the music screen against WAV files written by Wav: the list with names and lengths,
 * playing and stopping, the checks Save makes, and Back. WithMusic puts the files in a folder
 * under \My Documents, which the list scans, and deletes that folder afterwards. Open first opens
 * the style screen, whose style list ChangeMusic takes, and then waits for the list to load. Each
 * test resets its forms at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Alreno.Classes.Media;
using Alreno.Classes.Media.Fetches.Helper;
using Alreno.Classes.UI;
using Alreno.Controls;
using Alreno.Forms;
using Alreno.Properties;
using Xunit;

namespace Alreno.Tests
{
    public class MusicTests
    {
        /// <summary>
        /// A PCM WAV file of silence: 8 kHz, 8-bit, mono.
        /// </summary>
        public static string Wav(string folder, string name, double seconds)
        {
            string path = Path.Combine(folder, name);
            // One byte per sample at 8000 samples a second, so 2.5 s gives 20000 samples and 20000
            // data bytes.
            int samples = (int)(seconds * 8000);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts everything after its own field: the 4-byte WAVE tag, the
                // 24-byte fmt chunk and the 8-byte data header make 36, plus the samples.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples); w.Write(Encoding.ASCII.GetBytes("WAVE"));
                // A 16-byte fmt chunk: format 1 (PCM) and one channel, followed by a rate of 8000,
                // a byte rate of 8000, a block align of 1 and 8 bits per sample.
                w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples);
                // 8-bit PCM is unsigned, so 0x80 is the silent midpoint.
                w.Write(Enumerable.Repeat((byte)0x80, samples).ToArray());
            }
            return path;
        }

        /// <summary>
        /// A folder of the test's own under the default folder, \My Documents, which the music
        /// list scans; removed afterwards.
        /// </summary>
        private static void WithMusic(Action<string> action)
        {
            // The path is rooted at the drive's root, and a Guid in the name keeps leftover or
            // parallel runs from clashing.
            string folder = Path.Combine(Path.DirectorySeparatorChar + "My Documents", "galneVex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The folder is removed with its contents even when the action fails.
            try { action(folder); }
            finally { Directory.Delete(folder, true); }
        }

        private static ChangeMusic Open(out TreeView tree)
        {
            StyleTests.OpenStyles();
            ChangeMusic form = (ChangeMusic)UIManager.GetForm(new ChangeMusic(Ctl_SelectStyle.styleList));
            form.Show();
            Ctl_ChangeMusic listing = (Ctl_ChangeMusic)UiThread.Field(form, "musicListing");
            Label footer = (Label)UiThread.Field(listing, "lblFooter");
            // Loading is over when the footer no longer says LoadingMusic or when the tree is
            // hidden; either one ends the wait.
            Assert.True(UiThread.Pump(() => footer.Text != Resources.LoadingMusic || !((TreeView)UiThread.Field(listing, "trvMusic")).Visible));
            tree = (TreeView)UiThread.Field(listing, "trvMusic");
            return form;
        }

        private static TreeNode Node(TreeView tree, string path)
        {
            // First throws if no node carries that path, which fails the test.
            return tree.Nodes.Cast<TreeNode>().First(n => ((CustomMusic)n.Tag).FilePath == path);
        }

        [Fact]
        public void TheListShowsEachWavWithItsLengthAndSelectsTheChosenMusic()
        {
            WithMusic(delegate(string folder)
            {
                string longName = Wav(folder, "a-rather-long-song-name.wav", 75);
                string chosen = Wav(folder, "chosen.wav", 20);
                File.WriteAllText(Path.Combine(folder, "broken.wav"), "not a wav file");
                UiThread.Run(delegate
                {
                    TreeView tree;
                    ChangeMusic form = Open(out tree);
                    // Long names are cut to 16 characters plus ..., and 75 s appears as [01:15].
                    Assert.Equal("a-rather-long-so... [01:15]", Node(tree, longName).Text);
                    Assert.Equal("chosen.wav [00:20]", Node(tree, chosen).Text);
                    // A file that isn't a valid WAV is left out of the list.
                    Assert.DoesNotContain(tree.Nodes.Cast<TreeNode>(), n => ((CustomMusic)n.Tag).FilePath.EndsWith("broken.wav"));
                    // Neither the chosen music nor the style's is in the list: the first is selected.
                    Assert.Same(tree.Nodes[0], tree.SelectedNode);
                    UiThread.ResetForms();

                    // Once a music is chosen, reopening the screen selects its node instead of the
                    // first one.
                    MediaManager.talmedorSettings.SelectedMusic = chosen;
                    form = (ChangeMusic)UIManager.GetForm(new ChangeMusic(Ctl_SelectStyle.styleList));
                    form.Show();
                    Ctl_ChangeMusic listing = (Ctl_ChangeMusic)UiThread.Field(form, "musicListing");
                    Assert.True(UiThread.Pump(() => ((TreeView)UiThread.Field(listing, "trvMusic")).SelectedNode != null));
                    Assert.Equal(chosen, ((CustomMusic)((TreeView)UiThread.Field(listing, "trvMusic")).SelectedNode.Tag).FilePath);
                    UiThread.ResetForms();
                });
            });
        }

        [Fact]
        public void PlayTurnsTheKeyToStopUntilStoppedOrTheMusicEnds()
        {
            WithMusic(delegate(string folder)
            {
                string song = Wav(folder, "short.wav", 1);
                UiThread.Run(delegate
                {
                    TreeView tree;
                    ChangeMusic form = Open(out tree);
                    MenuItem play = (MenuItem)UiThread.Field(form, "mnuPlayback");
                    MenuItem menu = (MenuItem)UiThread.Field(form, "mnuMenu");
                    tree.SelectedNode = Node(tree, song);

                    // While a song plays, the play item reads Stop and Menu is disabled; clicking
                    // again stops the song and restores both.
                    play.PerformClick();
                    Assert.Equal(Resources.Stop, play.Text);
                    Assert.False(menu.Enabled);
                    play.PerformClick();
                    Assert.Equal(Resources.Play, play.Text);
                    Assert.True(menu.Enabled);

                    // Enter plays the selected song too; the one-second file then ends by itself,
                    // and the item turns back to Play within the bounds checked.
                    UiThread.Call(form, "ChangeMusic_KeyDown", form, new KeyEventArgs(Keys.Enter));
                    Assert.Equal(Resources.Stop, play.Text);
                    DateTime start = DateTime.Now;
                    Assert.True(UiThread.Pump(() => play.Text == Resources.Play, 10000));
                    Assert.InRange((DateTime.Now - start).TotalMilliseconds, 700, 5000);
                    Assert.True(menu.Enabled);
                    UiThread.ResetForms();
                });
            });
        }

        [Fact]
        public void SaveRefusesBadMusicAndOtherwiseMakesItTheShowsMusic()
        {
            WithMusic(delegate(string folder)
            {
                // 14.9 s is refused while 15 s passes below, and 300.5 s is refused as well.
                string tooShort = Wav(folder, "short.wav", 14.9);
                string tooLong = Wav(folder, "long.wav", 300.5);
                string deleted = Wav(folder, "deleted.wav", 20);
                // Fewer than 256 characters, but more than 256 bytes in the native code page.
                string overlong = Wav(folder, new string('\u00fa', 120) + ".wav", 20);
                string good = Wav(folder, "m\u00fasica.wav", 15);
                UiThread.Run(delegate
                {
                    TreeView tree;
                    ChangeMusic form = Open(out tree);
                    MenuItem save = (MenuItem)UiThread.Field(form, "mnuSave");
                    Action<string, string> refused = delegate(string path, string message)
                    {
                        tree.SelectedNode = Node(tree, path);
                        save.PerformClick();
                        Assert.Equal(message, UiThread.NextMessage());
                        Assert.True(form.Visible);
                    };
                    // Each refused save shows its message and leaves the screen open.
                    refused(overlong, Resources.InvalidFileName);
                    refused(tooShort, Resources.DurationOutOfRange);
                    refused(tooLong, Resources.DurationOutOfRange);
                    // The file is deleted after the list loaded, so it is still listed but missing
                    // when saved.
                    File.Delete(deleted);
                    refused(deleted, Resources.FileNotFound);

                    tree.SelectedNode = Node(tree, good);
                    save.PerformClick();
                    // An accepted save reports the change, returns to the style screen, stores the
                    // path and marks the show's music as changed.
                    Assert.StartsWith(Resources.MusicChangedTo, UiThread.NextMessage());
                    Assert.False(form.Visible);
                    Assert.True(UIManager.GetForm("SelectStyle").Visible);
                    Assert.Equal(good, MediaManager.talmedorSettings.SelectedMusic);
                    Assert.True(MediaManager.talmedorSettings.IsMusicChanged);
                    UiThread.ResetForms();
                });
            });
        }

        [Fact]
        public void BackReturnsWithoutAChange()
        {
            UiThread.Run(delegate
            {
                TreeView tree;
                ChangeMusic form = Open(out tree);
                string music = MediaManager.talmedorSettings.SelectedMusic;
                ((MenuItem)UiThread.Field(form, "mnuBack")).PerformClick();
                // Back shows the style screen, removes ChangeMusic and leaves the chosen music as
                // it was.
                Assert.True(UIManager.GetForm("SelectStyle").Visible);
                Assert.Null(UIManager.GetForm("ChangeMusic"));
                Assert.Equal(music, MediaManager.talmedorSettings.SelectedMusic);
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void WavLengthAndSamplesComeFromTheHeader()
        {
            string folder = UiThread.NewFolder();
            AudioReader reader = (AudioReader)AudioReader.Create(Wav(folder, "a.wav", 2.5));
            // 2.5 s at 8000 samples a second is 20000 samples; in 100-ns media time units it is
            // 25,000,000.
            Assert.Equal(20000, reader.Duration[Duration.TIME_FORMAT_SAMPLE]);
            Assert.Equal(25000000, reader.Duration[Duration.TIME_FORMAT_MEDIA_TIME]);
            Assert.Equal(8000, reader.AudioFormat.nSamplesPerSec);
            reader.ReleaseResources();

            File.WriteAllText(Path.Combine(folder, "b.wav"), "RIFF....not a wave");
            // A file that starts with RIFF but is not a WAVE gives null, and so does a missing
            // file.
            Assert.Null(AudioReader.Create(Path.Combine(folder, "b.wav")));
            Assert.Null(AudioReader.Create(Path.Combine(folder, "missing.wav")));
        }
    }
}
