/*
 * Drives the slideshow player through preview, stop, full screen, an incoming call, save, cancel,
 * naming and Back, and adds two lower-level checks of frame hand-over and buffer creation. Most
 * tests start with Preview, which builds a two-picture show through the style screen. They then
 * watch the mnuPause item, whose text (Stop, Save or Cancel) shows the player's state. Private
 * fields and handlers are reached through UiThread.Field and UiThread.Call. The cancel tests hold
 * the video frame buffer's monitor from another thread, keeping the save engine at a chosen point
 * and then letting it go in steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Alreno.Classes.Buffer;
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
    public class PlayerTests
    {
        /// <summary>
        /// Makes a show of two pictures to music of the given length and waits until its preview
        /// has started.
        /// </summary>
        private static Form Preview(double seconds, out MenuItem key)
        {
            string folder = UiThread.NewFolder();
            SelectStyle style = StyleTests.OpenStyles(UiThread.Picture(folder, "a.png", System.Drawing.Color.Red),
                UiThread.Picture(folder, "b.png", System.Drawing.Color.Blue));
            MediaManager.talmedorSettings.SelectedMusic = MusicTests.Wav(folder, "music.wav", seconds);
            MediaManager.talmedorSettings.IsMusicChanged = true;
            Assert.True(StyleTests.Make(style));
            Form player = UIManager.GetForm("TalmedorPlayer");
            MenuItem pause = key = (MenuItem)UiThread.Field(player, "mnuPause");
            // The preview counts as running only when the key is enabled, reads Stop, and
            // finishTime has been set above zero.
            Assert.True(UiThread.Pump(() => pause.Enabled && pause.Text == Resources.Stop && TalmedorCallbackFunctions.finishTime > 0));
            return player;
        }

        private static bool Ended(MenuItem key)
        {
            // The key reading Save and enabled again marks the end of the preview; up to 30 s is
            // allowed.
            return UiThread.Pump(() => key.Text == Resources.Save && key.Enabled, 30000);
        }

        [Fact]
        public void StopEndsThePreviewAndPlayPlaysItAgain()
        {
            UiThread.Run(delegate
            {
                MenuItem key;
                Form player = Preview(3, out key);
                DateTime start = DateTime.Now;
                key.PerformClick();
                Assert.Equal(Resources.Save, key.Text);
                Assert.True((bool)UiThread.Field(player, "isStopped"));
                Assert.Equal("00:00", UiThread.Field(player, "playbackTime"));
                // Stop must take effect within 2 s, well before the 3 s of music would have ended
                // by itself.
                Assert.True((DateTime.Now - start).TotalSeconds < 2);

                ((MenuItem)UiThread.Field(player, "mnuPlay")).PerformClick();
                Assert.Equal(Resources.Stop, key.Text);
                start = DateTime.Now;
                Assert.True(Ended(key));
                // A replay of 3 s of music must take at least 2.5 s, which rules out a replay that
                // ends at once, and less than 10 s.
                Assert.InRange((DateTime.Now - start).TotalSeconds, 2.5, 10);
                Assert.Equal("00:03", UiThread.Field(player, "playbackTime"));
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void FullScreenHidesSkinAndMenuUntilAClickOrKey()
        {
            UiThread.Run(delegate
            {
                MenuItem key;
                Form player = Preview(3, out key);
                Control skin = (Control)UiThread.Field(player, "pboxBg");
                ((MenuItem)UiThread.Field(player, "mnuOrientation")).PerformClick();
                Assert.Null(player.Menu);
                Assert.False(skin.Visible);
                // The click handler is called directly, standing in for a tap on the form.
                UiThread.Call(player, "TalmedorPlayer_Click", player, EventArgs.Empty);
                Assert.NotNull(player.Menu);
                Assert.True(skin.Visible);

                ((MenuItem)UiThread.Field(player, "mnuOrientation")).PerformClick();
                // The Return key is expected to bring the menu back while the preview carries on
                // to its end.
                UiThread.Call(player, "TalmedorPlayer_KeyDown", player, new KeyEventArgs(Keys.Return));
                Assert.NotNull(player.Menu);
                Assert.True(Ended(key));
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void AnIncomingCallStopsThePreview()
        {
            UiThread.Run(delegate
            {
                MenuItem key;
                Form player = Preview(3, out key);
                // isStopped is checked straight after the property change with no pumping, so the
                // stop is expected to happen during the change notification itself.
                SystemState.Change(SystemProperty.PhoneIncomingCall, "5550100");
                Assert.True((bool)UiThread.Field(player, "isStopped"));
                Assert.Equal(Resources.Save, key.Text);
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void CancelInTheMiddleOfASaveDeletesThePartialFile()
        {
            UiThread.Run(delegate
            {
                MenuItem key;
                // Sixty seconds of music makes the save long enough to cancel part way through.
                Form player = Preview(60, out key);
                key.PerformClick();
                Assert.Equal(Resources.Save, key.Text);

                BufferIndexor video = BufferSingleton.CreateSingleton()[(int)BufferIndexor.Buffer_Type.Video_Type];
                PictureBox screen = (PictureBox)UiThread.Field(player, "pboxPlayer");
                // Clearing the image lets the test see when the save puts its first frame on
                // screen.
                screen.Image = null;
                // Holding the frame queue holds the save still: it is let go a moment at a time
                // until a frame shows, and for good once the cancel has asked the engine to stop.
                bool step = false;
                ManualResetEvent held = new ManualResetEvent(false);
                // This thread takes the monitor, waits until the engine reports Saving, and then,
                // until it reports Stopping, lets go for a moment only when the UI side has set
                // step. Frames therefore advance only while the pump predicates below are polling.
                Thread holder = new Thread(delegate()
                {
                    Monitor.Enter(video);
                    held.Set();
                    while (TalmedorManager.callback.TalmedorStatus != (int)TalmedorCallbackFunctions.TalmedorState.Saving)
                        Thread.Sleep(5);
                    while (TalmedorManager.callback.TalmedorStatus != (int)TalmedorCallbackFunctions.TalmedorState.Stopping)
                    {
                        if (step) { step = false; Monitor.Exit(video); Thread.Sleep(1); Monitor.Enter(video); }
                        Thread.Sleep(5);
                    }
                    Monitor.Exit(video);
                });
                // A background thread does not keep the process alive if the test ends without the
                // engine ever reaching Stopping.
                holder.IsBackground = true;
                holder.Start();
                // The save must not start before the lock is held, or it could run ahead of the
                // hold.
                held.WaitOne();
                key.PerformClick();
                Assert.Equal(Resources.Cancel, key.Text);
                // The target path is read after the Save click, because that click fills it in.
                string file = (string)UiThread.Field(player, "saveAsFilePath");
                Assert.True(UiThread.Pump(() => { step = true; return screen.Image != null; }));
                Control progress = (Control)UiThread.Field(player, "ctl_ProgressBar");
                Assert.True(progress.Visible);
                Assert.True(UiThread.Pump(() => { step = true; return ((Ctl_ProgressBar)progress).Value > 0; }));
                Assert.True(File.Exists(file));
                // Yes is the answer to the confirmation that the next click raises.
                UiThread.Answer = DialogResult.Yes;
                key.PerformClick();
                // The prompt comes first, then the notice that the save was cancelled.
                Assert.Equal(Resources.ConfirmCancellation, UiThread.NextMessage());
                Assert.Equal(Resources.SaveCancelled, UiThread.NextMessage());
                Assert.False(File.Exists(file));
                // Pumping queued messages gives a wrongly reported completion the chance to open
                // MakeAnother, which the next assertion rules out.
                Application.DoEvents();
                Assert.Null(UIManager.GetForm("MakeAnother"));
                Assert.Equal(Resources.Save, key.Text);
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void ACancelAsTheEngineEndsStillCancelsTheSave()
        {
            UiThread.Run(delegate
            {
                MenuItem key;
                Form player = Preview(1, out key);
                Assert.True(Ended(key));
                // The engine's last frame, at 15 frames a second, waits until the cancel has asked
                // it to stop, so the engine itself ends with success.
                int duration = TalmedorManager.TalmedorManagerInstance.TalmedorGetDuration();
                // Worked example: a duration of 1000 ms gives 1000 * 15 / 1000 = 15 frames; the
                // last has index 14, and 14 * 1000 / 15 = 933 ms in integer arithmetic.
                int last = (duration * 15 / 1000 - 1) * 1000 / 15;
                ManualResetEvent atLast = new ManualResetEvent(false);
                BufferIndexor video = BufferSingleton.CreateSingleton()[(int)BufferIndexor.Buffer_Type.Video_Type];
                // Holding the buffer before the Save click keeps the engine from taking frames
                // until the wrapping handler below is in place.
                Monitor.Enter(video);
                key.PerformClick();
                Assert.True(UiThread.Pump(() => TalmedorManager.callback.DisplayFrameHandler != null));
                TalmedorCallbackFunctions.DisplayFrameEvent shown = TalmedorManager.callback.DisplayFrameHandler;
                // The wrapper still shows each frame, but on the last one it signals the test and
                // keeps the engine thread waiting until its status is Stopping.
                TalmedorManager.callback.DisplayFrameHandler = delegate(CustomBmp bmp)
                {
                    shown(bmp);
                    if (bmp.frame.DisplayTime != last)
                        return;
                    atLast.Set();
                    while (TalmedorManager.callback.TalmedorStatus != (int)TalmedorCallbackFunctions.TalmedorState.Stopping)
                        Thread.Sleep(5);
                };
                Monitor.Exit(video);
                // WaitOne(0) only polls, so the UI thread keeps pumping while it waits.
                Assert.True(UiThread.Pump(() => atLast.WaitOne(0)));
                string file = (string)UiThread.Field(player, "saveAsFilePath");
                UiThread.Answer = DialogResult.Yes;
                key.PerformClick();
                Assert.Equal(Resources.ConfirmCancellation, UiThread.NextMessage());
                Assert.Equal(Resources.SaveCancelled, UiThread.NextMessage());
                Application.DoEvents();
                Assert.False(File.Exists(file));
                Assert.Null(UIManager.GetForm("MakeAnother"));
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void TheSuggestedNameIsTheFirstFreeOneAndAllTakenAsksToOverwrite()
        {
            string card = UiThread.NewFolder();
            string shows = Path.Combine(card, "My Documents", "My Talmedors");
            Directory.CreateDirectory(shows);
            // With 001, 002 and 004 taken, the expected name is 003. This shows that the
            // upper-case TALMEDOR002 counts as taken and that other003 does not block 003.
            foreach (string name in new[] { "talmedor001.wmv", "TALMEDOR002.wmv", "talmedor004.wmv", "other003.wmv" })
                File.WriteAllText(Path.Combine(shows, name), "");
            string cards = Environment.GetEnvironmentVariable("GALNEVEX_CARDS");
            try
            {
                // The card is appended to the colon-separated card list; the old value is restored
                // in finally.
                Environment.SetEnvironmentVariable("GALNEVEX_CARDS", cards + ":" + card);
                UiThread.Run(delegate
                {
                    MenuItem key;
                    Form player = Preview(1, out key);
                    Assert.True(Ended(key));
                    Alreno.Classes.Configuration.ConfigurationManager.personalization.prefMemory.Memory = card;
                    // SuggestedFileName is non-public and is read by reflection; the expected path
                    // joins its two folders with a literal backslash.
                    Assert.Equal(Path.Combine(card, "My Documents\\My Talmedors", "talmedor003.wmv"), player.GetType()
                        .GetProperty("SuggestedFileName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(player));

                    // Filling 001 through 999 leaves no free name.
                    for (int i = 1; i < 1000; i++)
                        File.WriteAllText(Path.Combine(shows, "talmedor" + i.ToString("000") + ".wmv"), "");
                    // Answering No to the overwrite question should leave the key on Save and keep
                    // talmedor001.wmv at its 0-byte length.
                    UiThread.Answer = DialogResult.No;
                    key.PerformClick();
                    Assert.Equal(Path.Combine(card, "My Documents\\My Talmedors", "talmedor001.wmv") + " " + Resources.FileExists, UiThread.NextMessage());
                    Assert.Equal(Resources.Save, key.Text);
                    Assert.Equal(0, new FileInfo(Path.Combine(shows, "talmedor001.wmv")).Length);
                    UiThread.ResetForms();
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("GALNEVEX_CARDS", cards);
            }
        }

        [Fact]
        public void BackReturnsToTheStylesAndResetsTheEngine()
        {
            UiThread.Run(delegate
            {
                MenuItem key;
                Form player = Preview(1, out key);
                Assert.True(Ended(key));
                Assert.Equal(1000, TalmedorManager.TalmedorManagerInstance.TalmedorGetDuration());
                ((MenuItem)UiThread.Field(player, "mnuBack")).PerformClick();
                Assert.False(player.Visible);
                Assert.True(UIManager.GetForm("SelectStyle").Visible);
                // After Back, the duration reads -1 where it read 1000 before, which the test
                // takes as the engine being reset.
                Assert.Equal(-1, TalmedorManager.TalmedorManagerInstance.TalmedorGetDuration());

                // The hidden player still hears a call, and has nothing left to stop.
                SystemState.Change(SystemProperty.PhoneIncomingCall, "5550100");
                Assert.True((bool)UiThread.Field(player, "isStopped"));
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void FramesAreHandedOverUntilTheEngineHasEnded()
        {
            UiThread.Run(delegate
            {
                TalmedorPlayer player = new TalmedorPlayer();
                BufferIndexor video = BufferSingleton.CreateSingleton()[(int)BufferIndexor.Buffer_Type.Video_Type];
                // Both the buffer and the semaphore are drained so that only the frame added below
                // can be handed over.
                while (video.RemoveFirstFrame() != null) { }
                while (TalmedorManager.callback.displaySem.Wait(0)) { }

                Frame frame = new Frame();
                frame.DisplayTime = 1234;
                frame.Sample = (IntPtr)42;
                video.AddFrame(frame);
                TalmedorManager.callback.displaySem.Release();
                ((MVSemaphore)UiThread.Field(player, "stopSem")).Release();

                // The array carries the by-reference sample and time back out, so args[0] and
                // args[1] hold the frame's values after the call.
                object[] args = { IntPtr.Zero, 0L };
                Assert.Equal(0, UiThread.Call(player, "GetFrame", args));
                Assert.Equal((IntPtr)42, args[0]);
                Assert.Equal(1234L, args[1]);
                Assert.Equal(2, UiThread.Call(player, "GetFrame", args));
                player.Dispose();
            });
        }

        [Fact]
        public void ABufferAskedForByThreadsAtOnceIsMadeOnce()
        {
            BufferSingleton buffers = BufferSingleton.CreateSingleton();
            BufferIndexor[][] seen = new BufferIndexor[4][];
            Exception failure = null;
            // The barrier releases all four threads together, so they ask for the same new buffer
            // ids at the same moment.
            Barrier start = new Barrier(seen.Length);
            List<Thread> threads = new List<Thread>();
            for (int t = 0; t < seen.Length; t++)
            {
                BufferIndexor[] mine = seen[t] = new BufferIndexor[5000];
                threads.Add(new Thread(delegate()
                {
                    start.SignalAndWait();
                    // Each thread asks for ids 1000 to 5999 and records what it got; any exception
                    // is kept in failure and checked once all threads have joined.
                    try { for (int id = 0; id < mine.Length; id++) mine[id] = buffers[1000 + id]; }
                    catch (Exception e) { failure = e; }
                }));
                threads[t].Start();
            }
            threads.ForEach(thread => thread.Join());
            Assert.Null(failure);
            for (int id = 0; id < 5000; id++)
            {
                // Every thread must have received the very same instance for each id.
                Assert.All(seen, mine => Assert.Same(buffers[1000 + id], mine[id]));
                // Removing the ids keeps these buffers out of the shared singleton for later
                // tests.
                buffers.MediaBuffer.Remove(1000 + id);
            }
        }

        [Fact]
        public void MakeAnotherShowsTheSavedPathAndYesGoesBackToAClearedMediaScreen()
        {
            UiThread.Run(delegate
            {
                UiThread.ResetForms();
                MediaManager.talmedorSettings.SelectedMedia = new List<string> { "a.png" };
                MediaManager.talmedorSettings.IsMusicChanged = true;
                MediaManager.talmedorSettings.SelectedStyle = 1;
                string show = Path.Combine(UiThread.NewFolder(), "My Documents\\My Talmedors", "talmedor007.wmv");
                // The form is passed to GetForm as an instance and then shown; the same is done
                // for SelectMedia so that Yes has a form to return to.
                MakeAnother form = (MakeAnother)UIManager.GetForm(new MakeAnother(show));
                form.Show();
                SelectMedia media = (SelectMedia)UIManager.GetForm(new SelectMedia(false, 0));
                LinkLabel link = (LinkLabel)UiThread.Field(form, "lnkFolder");
                Assert.Contains("talmedor007.wmv", link.Text);
                Assert.Equal(show, link.Tag);

                ((MenuItem)UiThread.Field(form, "mnuYes")).PerformClick();
                Assert.True(media.Visible);
                Assert.False(form.Visible);
                // Yes is expected to clear the chosen media, reset the music flag and set the
                // style index to 0.
                Assert.Empty(MediaManager.talmedorSettings.SelectedMedia);
                Assert.False(MediaManager.talmedorSettings.IsMusicChanged);
                Assert.Equal(0, MediaManager.talmedorSettings.SelectedStyle);
                UiThread.ResetForms();
            });
        }
    }
}
