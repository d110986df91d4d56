/*
 * Checks the trial licence from the outside: how many runs a device has left, what start-up says
 * and opens for a given count, how the key screen treats a bad key, and what its Quit item does.
 * Each test stores its own count through TriesLeft. Dispose clears the licence again, so no count
 * is carried into the next test.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Alreno.Classes.Constraint;
using Alreno.Classes.UI;
using Alreno.Forms;
using Alreno.Properties;
using Xunit;
using Version = Alreno.Classes.Constraint.Version;

namespace Alreno.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so Dispose runs after
    /// every test here, failed ones included.
    /// </summary>
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// Stores the given number of trial runs left, through the program's own deduction.
        /// </summary>
        private static void TriesLeft(int tries)
        {
            // Clearing first means the count set below is the only one stored, whatever an earlier
            // test left.
            UiThread.ClearLicence();
            // As the asserts in this file show, DeductTries(n) leaves n − 1 runs, so passing tries
            // + 1 stores exactly tries; for 3, DeductTries(4) leaves 3.
            Version.DeductTries(tries + 1);
            Assert.Equal(tries, Version.NumTriesLeft(Version.DeviceId));
        }

        public void Dispose()
        {
            UiThread.ClearLicence();
        }

        [Fact]
        public void EachTrialStartSaysTheTriesLeftAndUsesOne()
        {
            TriesLeft(3);
            string opened = null;
            UiThread.Run(delegate
            {
                // UiThread.Answer is the reply given to the prompt start-up raises; with three
                // runs left, start-up still opens the media screen and spends one run, leaving
                // two.
                UiThread.Answer = DialogResult.Cancel;
                opened = UiThread.Start();
            });
            Assert.Equal(Resources.YouHave + 3 + Resources.TriesLeft, UiThread.NextMessage());
            Assert.Equal("SelectMedia", opened);
            Assert.Equal(2, Version.NumTriesLeft(Version.DeviceId));

            TriesLeft(1);
            UiThread.Run(delegate { opened = UiThread.Start(); });
            // With one run left, the singular TryLeft text is used and the key screen opens
            // instead of the media screen, while the count stays at one.
            Assert.Equal(Resources.YouHave + 1 + Resources.TryLeft, UiThread.NextMessage());
            Assert.Equal("TrialExpired", opened);
            Assert.Equal(1, Version.NumTriesLeft(Version.DeviceId));

            TriesLeft(0);
            UiThread.Run(delegate { opened = UiThread.Start(); });
            Assert.Equal("TrialExpired", opened);
            // With no runs left, nothing is shown before the key screen.
            Assert.Empty(UiThread.Messages);
        }

        [Fact]
        public void TheKeyScreenRefusesAnEmptyAndAMalformedKey()
        {
            UiThread.Run(delegate
            {
                UiThread.ResetForms();
                TrialExpired form = (TrialExpired)UIManager.GetForm(new TrialExpired());
                form.Show();
                TextBox key = (TextBox)UiThread.Field(form, "txtSerial");
                MenuItem ok = (MenuItem)UiThread.Field(form, "mnuOk");
                ok.PerformClick();
                Assert.Equal(Resources.EmptySerial, UiThread.NextMessage());
                // None of these keys is accepted: each gives InvalidSerial, the form stays open
                // and no version is recorded.
                foreach (string malformed in new[] { "abc", "ab0de0fg", "ab0de0f" })
                {
                    key.Text = malformed;
                    ok.PerformClick();
                    Assert.Equal(Resources.InvalidSerial, UiThread.NextMessage());
                }
                Assert.True(form.Visible);
                Assert.Equal(string.Empty, ConstraintManager.TalmedorVersion);
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void CancelGoesOnWithTheTrialWhileTriesRemainAndQuitsWithout()
        {
            TriesLeft(2);
            UiThread.Run(delegate
            {
                UiThread.ResetForms();
                TrialExpired form = (TrialExpired)UIManager.GetForm(new TrialExpired());
                form.Show();
                ((MenuItem)UiThread.Field(form, "mnuQuit")).PerformClick();
                // Quit with two runs left goes on to the media screen, hides the key screen and
                // spends a run.
                Assert.True(UIManager.GetForm("SelectMedia").Visible);
                Assert.False(form.Visible);
                Assert.Equal(1, Version.NumTriesLeft(Version.DeviceId));
                UiThread.ResetForms();
            });

            TriesLeft(0);
            UiThread.Run(delegate
            {
                TrialExpired form = (TrialExpired)UIManager.GetForm(new TrialExpired());
                form.Show();
                ((MenuItem)UiThread.Field(form, "mnuQuit")).PerformClick();
                // With no runs left, Quit closes the screen without opening the media screen; Pump
                // waits until the form is hidden or disposed.
                Assert.True(UiThread.Pump(() => form.IsDisposed || !form.Visible));
                Assert.Null(UIManager.GetForm("SelectMedia"));
                UiThread.ResetForms();
            });
        }

        [Fact]
        public void TriesAreStoredPerDeviceAndRunOut()
        {
            TriesLeft(2);
            // Whichever of the two ids differs from this device's id has no runs, so counts are
            // kept per id.
            Assert.Equal(0, Version.NumTriesLeft(Version.DeviceId == "AAAA" ? "BBBB" : "AAAA"));
            Version.DeductTries(2);
            Assert.Equal(1, Version.NumTriesLeft(Version.DeviceId));
            Version.DeductTries(1);
            Assert.Equal(0, Version.NumTriesLeft(Version.DeviceId));
            Assert.Equal(4, Version.DeviceId.Length);
        }

        [Fact]
        public void TheKeyCheckRefusesWrongLengthsAndCheckCharacters()
        {
            // Empty, six-character and eight-character keys fail, and both seven-character keys
            // fail too, so the right length alone is not enough.
            Assert.False(Version.Encrypt(""));
            Assert.False(Version.Encrypt("ab0de0"));
            Assert.False(Version.Encrypt("ab0de0f0"));
            Assert.False(Version.Encrypt("ab0de0f"));
            Assert.False(Version.Encrypt("ab9de9f"));
        }
    }
}
