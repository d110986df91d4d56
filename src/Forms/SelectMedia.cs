/*
 * Hosts the program's entry point and its main media-picking window. Main lets only one instance
 * run at a time and checks memory and storage. It then loads the native filter libraries,
 * registers the media readers and picks the media form or the trial form from the licence state.
 * The window shows thumbnails in the Ctl_SelectMedia control and drives it from a menu whose
 * Refresh entry changes role (Refresh, Stop or Close) on each popup. Arrow keys move the selection
 * across the thumbnail grid. Next stores the checked media in MediaManager.talmedorSettings and
 * hands over to SelectStyle.
 */
namespace Alreno.Forms
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Timers;
    using System.Windows.Forms;
    using Alreno;
    using Alreno.Classes;
    using Alreno.Classes.Configuration;
    using Alreno.Classes.Constraint;
    using Alreno.Classes.Error;
    using Alreno.Classes.Media;
    using Alreno.Classes.Media.Fetches.Helper;
    using Alreno.Classes.Talmedor;
    using Alreno.Classes.UI;
    using Alreno.Controls;
    using Alreno.Properties;

    /// <summary>
    /// Each screen change goes through UIManager.GetForm and toggles Visible rather than closing
    /// this form, so thumbnails and menu state survive a round trip to About, SetOptions or
    /// SelectStyle.
    /// </summary>
    public class SelectMedia : Form
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        [MTAThread]
        private static void Main()
        {
            string programFolder;
            string[] libraries;
            int i;
            IntPtr library;
            int num2;
            string str2;
            DialogResult result;

            try
            {
                // WaitForSingleObject with a zero timeout returns 0 only when the named mutex is
                // acquired at once; any other result means another instance holds it, and Main
                // then ends after logging. A null or invalid handle skips the check and starts
                // normally.
                IntPtr p = MVMutex.CreateMutex(IntPtr.Zero, false, "galneVex_Mutex");
                if (((p != IntPtr.Zero) && (p != ((IntPtr)(-1)))) && (MVSemaphore.WaitForSingleObject(p, 0) != 0))
                {
                    Logger.LogInfo(Constants.INFO_LOG, "galneVex exists.");
                }
                else
                {
                    // Old log files are removed at each start; a missing or locked file throws,
                    // and the empty catch lets startup go on.
                    try
                    {
                        File.Delete(@"\My Documents\muveelog.txt");
                        File.Delete(Constants.DEBUG_LOG);
                        File.Delete(Constants.ERROR_LOG);
                        File.Delete(Constants.INFO_LOG);
                        File.Delete("log_mp.txt");
                        File.Delete("log_msf.txt");
                        File.Delete("log_fsrf.txt");
                        File.Delete("log_mp_enum.txt");
                        File.Delete("log_alreno.txt");
                        File.Delete("log_acf.txt");
                        File.Delete("log_ww.txt");
                        File.Delete("log_vf.bin");
                        File.Delete("log_vf_in.bin");
                    }
                    catch (Exception)
                    {
                    }
                    MediaManager.MEMORYSTATUS lpBuffer = new MediaManager.MEMORYSTATUS();
                    MediaManager.GlobalMemoryStatus(ref lpBuffer);
                    ulong freeBytesAvailable;
                    ulong totalNumberOfBytes;
                    ulong totalNumberOfFreeBytes;
                    // Free space is measured on the volume holding the executable's folder, and
                    // the amount available to the caller is what gets compared.
                    MediaManager.GetDiskFreeSpaceEx(Helper.ExecutingAssembly(), out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes);
                    // Both free virtual and free physical memory must reach MIN_PROGRAM_MEM_APP_START bytes; if
                    // either is short the app logs and leaves Main without showing any form.
                    if ((lpBuffer.dwAvailVirtual < Constants.MIN_PROGRAM_MEM_APP_START) || (lpBuffer.dwAvailPhys < Constants.MIN_PROGRAM_MEM_APP_START))
                    {
                        Logger.LogError(Constants.DEBUG_LOG, "SelectMedia", "Main()", Constants.ERR_INSUFFICIENT_MAIN_MEMORY, null, "Found (Physical): " + lpBuffer.dwAvailPhys + "; Required: " + Constants.MIN_PROGRAM_MEM_APP_START);
                    }
                    else if (freeBytesAvailable < Constants.MIN_STORAGE_MEM_APP_START)
                    {
                        Logger.LogError(Constants.DEBUG_LOG, "SelectMedia", "Main()", Constants.ERR_INSUFFICIENT_STORAGE_MEMORY, null, "Found: " + freeBytesAvailable + "; Required: " + Constants.MIN_STORAGE_MEM_APP_START);
                    }
                    else
                    {
                        programFolder = Helper.ExecutingAssembly();
                        libraries = new string[] { Path.Combine(programFolder, "AudioConverterFilter.dll"), Path.Combine(programFolder, "AudioOutFilter.dll"), Path.Combine(programFolder, "FullscreenRendererFilter.dll"), Path.Combine(programFolder, "TalmedorSourceFilter.dll"), Path.Combine(programFolder, "TalmedorPlayer.dll"), Path.Combine(programFolder, "WLibWrapper.dll") };
                        // Libraries load in array order and the first one that fails to load ends
                        // Main at once, so no reader is registered and no form is shown.
                        for (i = 0; i < libraries.Length; i++)
                        {
                            library = TalmedorPlayerWrapper.LoadLibrary(libraries[i]);
                            if (library == IntPtr.Zero)
                            {
                                Logger.LogDebug(Constants.DEBUG_LOG, "SelectMedia", "Main()", "Unable to load library: " + libraries[i]);
                                return;
                            }
                        }
                        // The readers are registered only after every native library loaded.
                        AudioReader.RegisterClass();
                        ImageReader.RegisterClass();
                        VideoReader.RegisterClass();
                        ASFReader.RegisterClass();
                        // A stored well-formed key runs the media form as the full version, with
                        // no tries deducted; without one the trial checks below apply.
                        if (ConstraintManager.Encrypt(ConstraintManager.TalmedorVersion))
                        {
                            DisplayMediaForm(false, 0);
                        }
                        else if (ConstraintManager.IsTrialVersion)
                        {
                            // Zero tries left goes straight to the expiry form with no prompt.
                            num2 = ConstraintManager.NumTriesLeft(ConstraintManager.DeviceId);
                            if (num2 == 0)
                            {
                                DisplayTrialForm();
                            }
                            else
                            {
                                // Builds the prompt from resources, e.g. 1 try left gives YouHave
                                // + "1" + TryLeft, and 3 gives YouHave + "3" + TriesLeft.
                                str2 = Resources.YouHave + num2;
                                str2 = str2 + (((num2 == 1) ? Resources.TryLeft : Resources.TriesLeft));
                                result = MessageBox.Show(str2, Resources.GalneVex, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                                // Cancel starts the media form as a trial, and its constructor
                                // deducts tries; OK opens the expiry form instead.
                                if (result == DialogResult.Cancel)
                                {
                                    DisplayMediaForm(true, num2);
                                }
                                else
                                {
                                    DisplayTrialForm();
                                }
                            }
                        }
                        else
                        {
                            DisplayTrialForm();
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit path from Main, including the early returns and exceptions.
                Cursor.Current = Cursors.Default;
            }
        }

        public void ClearAllSelection()
        {
            this.pbox.ClearAllSelection();
        }

        /// <summary>
        /// Application.Run blocks until the message loop ends, so this returns only when the app is
        /// closing. A null from UIManager.GetForm means nothing runs.
        /// </summary>
        public static void DisplayMediaForm(bool isTrial, int currentTries)
        {
            SelectMedia form = new SelectMedia(isTrial, currentTries);
            form = (SelectMedia)UIManager.GetForm(form);
            if (form != null)
            {
                try
                {
                    Application.Run(form);
                }
                catch (Exception exception)
                {
                    // Both OutOfMemoryException and NullReferenceException get the out-of-memory
                    // message and end the app. Any other exception is logged and shown as a
                    // generic error, and the method then returns because the loop has already
                    // stopped.
                    if ((exception is OutOfMemoryException) || (exception is NullReferenceException))
                    {
                        Logger.LogDebug(Constants.DEBUG_LOG, "SelectMedia", "DisplayMediaForm(bool isTrial, int currentTries)", exception.Message);
                        MessageBox.Show(Resources.OutOfMemory, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        Application.Exit();
                    }
                    else
                    {
                        Logger.LogDebug(Constants.DEBUG_LOG, "SelectMedia", "DisplayMediaForm(bool isTrial, int currentTries)", exception.Message);
                        MessageBox.Show(Resources.GenericErrorMessage, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    }
                }
            }
        }

        /// <summary>
        /// Only OutOfMemoryException is caught here; other exceptions from the expiry form leave
        /// through Main's finally block.
        /// </summary>
        public static void DisplayTrialForm()
        {
            TrialExpired form = new TrialExpired();
            form = (TrialExpired)UIManager.GetForm(form);
            if (form != null)
            {
                try
                {
                    Application.Run(form);
                }
                catch (OutOfMemoryException exception)
                {
                    Logger.LogDebug(Constants.DEBUG_LOG, "SelectMedia", "DisplayTrialForm()", exception.Message);
                    MessageBox.Show(Resources.OutOfMemory, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Menu texts start empty and are filled by LocalizeScreen on Load; the Refresh, View and
        /// Storage entries are later rewritten or enabled in mnuMenu_Popup.
        /// </summary>
        private void InitializeComponent()
        {
            this.mnuSelectMedia = new MainMenu();
            this.mnuNext = new MenuItem();
            this.mnuMenu = new MenuItem();
            this.mnuRefresh = new MenuItem();
            this.mnuLine = new MenuItem();
            this.mnuView = new MenuItem();
            this.mnuSort = new MenuItem();
            this.mnuName = new MenuItem();
            this.mnuDate = new MenuItem();
            this.mnuSize = new MenuItem();
            this.mnuType = new MenuItem();
            this.mnuStorage = new MenuItem();
            this.mnuOptions = new MenuItem();
            this.mnuAbout = new MenuItem();
            this.mnuExit = new MenuItem();
            this.pbox = new Ctl_SelectMedia();
            base.SuspendLayout();
            this.mnuSelectMedia.MenuItems.Add(this.mnuNext);
            this.mnuSelectMedia.MenuItems.Add(this.mnuMenu);
            this.mnuNext.Text = "";
            this.mnuNext.Click += new EventHandler(this.mnuNext_Click);
            this.mnuMenu.MenuItems.Add(this.mnuRefresh);
            this.mnuMenu.MenuItems.Add(this.mnuLine);
            this.mnuMenu.MenuItems.Add(this.mnuView);
            this.mnuMenu.MenuItems.Add(this.mnuSort);
            this.mnuMenu.MenuItems.Add(this.mnuStorage);
            this.mnuMenu.MenuItems.Add(this.mnuOptions);
            this.mnuMenu.MenuItems.Add(this.mnuAbout);
            this.mnuMenu.MenuItems.Add(this.mnuExit);
            this.mnuMenu.Text = "";
            this.mnuMenu.Popup += new EventHandler(this.mnuMenu_Popup);
            this.mnuRefresh.Text = "";
            this.mnuRefresh.Click += new EventHandler(this.mnuRefresh_Click);
            this.mnuLine.Text = "-";
            this.mnuView.Text = "";
            this.mnuView.Click += new EventHandler(this.mnuView_Click);
            this.mnuSort.MenuItems.Add(this.mnuName);
            this.mnuSort.MenuItems.Add(this.mnuDate);
            this.mnuSort.MenuItems.Add(this.mnuSize);
            this.mnuSort.MenuItems.Add(this.mnuType);
            this.mnuSort.Text = "";
            this.mnuName.Text = "";
            this.mnuName.Click += new EventHandler(this.mnuName_Click);
            this.mnuDate.Text = "";
            this.mnuDate.Click += new EventHandler(this.mnuDate_Click);
            this.mnuSize.Text = "";
            this.mnuSize.Click += new EventHandler(this.mnuSize_Click);
            this.mnuType.Text = "";
            this.mnuType.Click += new EventHandler(this.mnuType_Click);
            this.mnuStorage.Text = "";
            this.mnuStorage.Click += new EventHandler(this.mnuStorage_Click);
            this.mnuOptions.Text = "";
            this.mnuOptions.Click += new EventHandler(this.mnuOptions_Click);
            this.mnuAbout.Text = "";
            this.mnuAbout.Click += new EventHandler(this.mnuAbout_Click);
            this.mnuExit.Text = "";
            this.mnuExit.Click += new EventHandler(this.mnuExit_Click);
            this.pbox.AutoScroll = true;
            this.pbox.AutoValidate = AutoValidate.Disable;
            this.pbox.BackColor = SystemColors.ActiveCaptionText;
            this.pbox.Dock = DockStyle.Fill;
            this.pbox.HorizontalSpacing = 15;
            this.pbox.Location = new Point(0, 0);
            this.pbox.Name = "pbox";
            this.pbox.Size = new Size(240, 268);
            this.pbox.TabIndex = 0;
            this.pbox.VerticalSpacing = 30;
            base.AutoScaleDimensions = new SizeF(96f, 96f);
            base.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            base.ClientSize = new Size(240, 268);
            base.Controls.Add(this.pbox);
            base.KeyPreview = true;
            base.Menu = this.mnuSelectMedia;
            base.Name = "SelectMedia";
            this.KeyDown += new KeyEventHandler(this.SelectMedia_KeyDown);
            base.Load += new EventHandler(this.SelectMedia_Load);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Runs from SelectMedia_Load. The handlers below compare menu text against these same
        /// resource strings, so the texts set here double as state markers.
        /// </summary>
        private void LocalizeScreen()
        {
            this.mnuRefresh.Text = Resources.Refresh;
            this.mnuNext.Text = Resources.Next;
            this.mnuMenu.Text = Resources.Menu;
            this.mnuView.Text = Resources.View;
            this.mnuSort.Text = Resources.SortBy;
            this.mnuName.Text = Resources.Name;
            this.mnuDate.Text = Resources.Date;
            this.mnuSize.Text = Resources.Size;
            this.mnuType.Text = Resources.Type;
            this.mnuOptions.Text = Resources.Options;
            this.mnuAbout.Text = Resources.About;
            this.mnuStorage.Text = Resources.LoadFromStorage;
            this.mnuExit.Text = Resources.Exit;
        }

        /// <summary>
        /// Any open preview is closed first, then this form is hidden rather than closed while
        /// About is shown.
        /// </summary>
        private void mnuAbout_Click(object sender, EventArgs e)
        {
            this.RemovePreview();
            About form = new About();
            form = (About)UIManager.GetForm(form);
            if (form != null)
            {
                form.Visible = true;
                base.Visible = false;
            }
        }

        /// <summary>
        /// Acts only while the item reads Next. Loading is stopped before the selection is read, so
        /// the list handed to the settings is not growing underneath the checks.
        /// </summary>
        public void mnuNext_Click(object sender, EventArgs e)
        {
            this.RemovePreview();
            if (this.mnuNext.Text.Equals(Resources.Next))
            {
                this.pbox.StopLoadingMedia(sender, e);
                try
                {
                    MediaManager.talmedorSettings.SelectedMedia = this.pbox.SelectedMedia;
                    // The selection must hold between 1 and MAX_PICTURES items; outside that range
                    // a message is shown and the window stays as it is.
                    if (MediaManager.talmedorSettings.SelectedMedia.Count <= 0)
                    {
                        MessageBox.Show(Resources.NoMediaForTalmedor, Resources.SelectMedia, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    }
                    else if (MediaManager.talmedorSettings.SelectedMedia.Count > Constants.MAX_PICTURES)
                    {
                        MessageBox.Show(Resources.MaxPictures, Resources.SelectMedia, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        SelectStyle form = new SelectStyle();
                        form = (SelectStyle)UIManager.GetForm(form);
                        if (form != null)
                        {
                            form.ResetHighlighter();
                            form.Visible = true;
                            base.Visible = false;
                        }
                    }
                }
                catch (MediaException exception)
                {
                    switch (exception.Type)
                    {
                        case MediaException.MediaExceptionType.FILE_DOES_NOT_EXIST:
                            MessageBox.Show(Resources.FilesDoNotExist, Resources.SelectMedia, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                            break;

                        case MediaException.MediaExceptionType.DRM_PROTECTED:
                            MessageBox.Show(Resources.ProtectedMediaSelected, Resources.SelectMedia, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                            break;

                        case MediaException.MediaExceptionType.FILE_IN_USE:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Clicking the already-checked sort item while ascending switches to descending, and every
        /// other click sets ascending. For example, Date checked and Asc gives Desc; a second click
        /// gives Asc again; moving from Name to Date gives Asc. The item's localized text is the
        /// sort key passed to the control.
        /// </summary>
        private void mnuDate_Click(object sender, EventArgs e)
        {
            CustomImage.Order = (this.mnuDate.Checked && (CustomImage.Order == CustomImage.SortOrder.Asc)) ? CustomImage.SortOrder.Desc : CustomImage.SortOrder.Asc;
            this.UncheckAll();
            this.mnuDate.Checked = true;
            this.pbox.SortThumbnails(this.mnuDate.Text);
        }

        /// <summary>
        /// Stops thumbnail loading before ending the message loop.
        /// </summary>
        private void mnuExit_Click(object sender, EventArgs e)
        {
            this.pbox.StopLoadingMedia(null, null);
            Application.Exit();
        }

        /// <summary>
        /// Chooses one of three menu states each time the menu opens. While scanning, Refresh
        /// becomes Stop and all else is disabled. While a preview shows, it becomes Close.
        /// Otherwise it is Refresh and the items follow the image count and card presence.
        /// </summary>
        private void mnuMenu_Popup(object sender, EventArgs e)
        {
            if (this.pbox.imageLoader.IsScanning)
            {
                this.mnuRefresh.Text = Resources.Stop;
                this.mnuStorage.Enabled = false;
                this.mnuView.Enabled = false;
                this.mnuAbout.Enabled = false;
                this.mnuOptions.Enabled = false;
                this.mnuSort.Enabled = false;
                this.mnuExit.Enabled = false;
            }
            else if (this.pbox.PreviewDisplayed)
            {
                this.mnuRefresh.Text = Resources.Close;
                this.mnuView.Text = Resources.View;
                this.mnuView.Enabled = false;
                this.mnuStorage.Enabled = false;
                this.mnuOptions.Enabled = false;
                this.mnuAbout.Enabled = false;
                this.mnuSort.Enabled = false;
            }
            else
            {
                this.mnuRefresh.Text = Resources.Refresh;
                this.mnuView.Text = Resources.View;
                // View and Sort need at least one thumbnail; with zero images both stay disabled.
                this.mnuView.Enabled = this.pbox.imageLoader.images.Count > 0;
                this.mnuStorage.Enabled = MediaManager.MediaManagerInstance().HasStorageCards;
                this.mnuOptions.Enabled = true;
                this.mnuAbout.Enabled = true;
                this.mnuSort.Enabled = this.pbox.imageLoader.images.Count > 0;
                this.mnuExit.Enabled = true;
            }
        }

        /// <summary>
        /// The sort order toggles as in mnuDate_Click, here keyed on the Name item.
        /// </summary>
        private void mnuName_Click(object sender, EventArgs e)
        {
            CustomImage.Order = (this.mnuName.Checked && (CustomImage.Order == CustomImage.SortOrder.Asc)) ? CustomImage.SortOrder.Desc : CustomImage.SortOrder.Asc;
            this.UncheckAll();
            this.mnuName.Checked = true;
            this.pbox.SortThumbnails(this.mnuName.Text);
        }

        private void mnuOptions_Click(object sender, EventArgs e)
        {
            this.RemovePreview();
            SetOptions form = new SetOptions();
            form = (SetOptions)UIManager.GetForm(form);
            if (form != null)
            {
                form.Visible = true;
                base.Visible = false;
            }
        }

        /// <summary>
        /// Dispatches on the text that mnuMenu_Popup last set, so the same item refreshes, stops a
        /// scan or closes a preview.
        /// </summary>
        private void mnuRefresh_Click(object sender, EventArgs e)
        {
            if (this.mnuRefresh.Text.Equals(Resources.Refresh))
            {
                this.RemovePreview();
                // When storage is checked, ScanStorage clears the list again and adds the existing
                // card folders. The default folder is added in both cases, after any cards.
                this.pbox.Directory.Clear();
                if (this.mnuStorage.Checked)
                {
                    this.ScanStorage();
                }
                else
                {
                    this.pbox.imageLoader.IsStorage = false;
                }
                this.pbox.Directory.Add(Resources.DefaultFolder);
                this.pbox.GetMedia(true);
            }
            else if (this.mnuRefresh.Text.Equals(Resources.Stop))
            {
                this.RemovePreview();
                this.pbox.StopLoadingMedia(null, null);
            }
            else if (this.mnuRefresh.Text.Equals(Resources.Close))
            {
                this.RemovePreview();
            }
        }

        /// <summary>
        /// The sort order toggles as in mnuDate_Click, here keyed on the Size item.
        /// </summary>
        private void mnuSize_Click(object sender, EventArgs e)
        {
            CustomImage.Order = (this.mnuSize.Checked && (CustomImage.Order == CustomImage.SortOrder.Asc)) ? CustomImage.SortOrder.Desc : CustomImage.SortOrder.Asc;
            this.UncheckAll();
            this.mnuSize.Checked = true;
            this.pbox.SortThumbnails(this.mnuSize.Text);
        }

        /// <summary>
        /// Checking rescans at once. Unchecking only clears the checkmark, and the card folders
        /// leave the list on the next Refresh.
        /// </summary>
        private void mnuStorage_Click(object sender, EventArgs e)
        {
            if (!this.mnuStorage.Checked)
            {
                this.mnuStorage.Checked = true;
                this.RemovePreview();
                this.ScanStorage();
                // Set here and never cleared in this class; being public and static, it is shared
                // by every instance.
                hasScannedStorage = true;
                this.pbox.GetMedia(true);
            }
            else
            {
                this.mnuStorage.Checked = false;
            }
        }

        /// <summary>
        /// Unlike the other sort items, this one also closes an open preview before sorting; the
        /// order toggles as in mnuDate_Click.
        /// </summary>
        private void mnuType_Click(object sender, EventArgs e)
        {
            this.RemovePreview();
            CustomImage.Order = (this.mnuType.Checked && (CustomImage.Order == CustomImage.SortOrder.Asc)) ? CustomImage.SortOrder.Desc : CustomImage.SortOrder.Asc;
            this.UncheckAll();
            this.mnuType.Checked = true;
            this.pbox.SortThumbnails(this.mnuType.Text);
        }

        private void mnuView_Click(object sender, EventArgs e)
        {
            // Does nothing with no selected thumbnail. Pictures open in the in-control preview and
            // WMV files go to the shell's Open verb; other extensions are ignored.
            if (this.mnuView.Text.Equals(Resources.View) && (this.pbox.selectedImage != null))
            {
                string fileName = this.pbox.selectedImage.FileName;
                // Path.GetExtension returns the extension with its leading dot, taken from the
                // lower-cased name, so the lists must hold lower-case dotted extensions.
                if (Constants.PICTURE_FORMATS.Contains(Path.GetExtension(fileName.ToLower())))
                {
                    this.pbox.PreviewImage(this.pbox.selectedImage);
                }
                else if (Path.GetExtension(fileName.ToLower()).Equals(Constants.WMV_EXT))
                {
                    Process process = new Process();
                    process.StartInfo.FileName = fileName;
                    process.StartInfo.Verb = "Open";
                    process.StartInfo.UseShellExecute = true;
                    process.Start();
                    // Disposing releases only the Process object's handle; the program started by
                    // the shell keeps running.
                    process.Dispose();
                }
            }
        }

        private void RemovePreview()
        {
            if (this.pbox.PreviewDisplayed)
            {
                this.pbox.RemovePreviewBox();
            }
        }

        /// <summary>
        /// Always empties the folder list first, so with no storage cards the list stays empty and
        /// IsStorage keeps its previous value.
        /// </summary>
        private void ScanStorage()
        {
            this.pbox.Directory.Clear();
            if (MediaManager.MediaManagerInstance().HasStorageCards)
            {
                string[] storageCards = MediaManager.MediaManagerInstance().StorageCards;
                if (storageCards != null)
                {
                    // A list with one entry or none is reported as no card found, and nothing is
                    // added.
                    if (storageCards.Length <= 1)
                    {
                        MessageBox.Show(Resources.StorageCardNotFound, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    }
                    else
                    {
                        foreach (string storageCard in storageCards)
                        {
                            if (Directory.Exists(storageCard))
                            {
                                this.pbox.Directory.Add(storageCard);
                                // IsStorage turns true only when at least one listed folder exists
                                // on disk.
                                this.pbox.imageLoader.IsStorage = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Treats the image list as a grid read row by row, NumBoxesPerRow wide, with ImageId as
        /// the index into imageLoader.images. NumBoxesPerRow must be nonzero here, since Up and
        /// Down divide by it and compare against it.
        /// </summary>
        private void SelectMedia_KeyDown(object sender, KeyEventArgs e)
        {
            if (((e.KeyCode == Keys.Up) || (e.KeyCode == Keys.Down)) || ((e.KeyCode == Keys.Left) || (e.KeyCode == Keys.Right)))
            {
                if (this.pbox.imageLoader.images.Count > 0)
                {
                    // With nothing selected, movement starts from the first image.
                    int imageId = (this.pbox.selectedImage == null) ? 0 : this.pbox.selectedImage.ImageId;
                    if (e.KeyCode == Keys.Up)
                    {
                        // Up moves one row back only when the image is not in the first row;
                        // otherwise it stays put.
                        if (imageId >= this.pbox.NumBoxesPerRow)
                        {
                            imageId -= this.pbox.NumBoxesPerRow;
                        }
                    }
                    else if (e.KeyCode == Keys.Down)
                    {
                        // Down moves only when the image is not in the last row. With 10 images, 4
                        // per row and index 7, the last row is 9 / 4 = 2 and 7 is in row 1. Then 7
                        // + 4 = 11 is past the end, so the index becomes 10 - 10 % 4 = 8, the
                        // first image of the last row.
                        if ((imageId / this.pbox.NumBoxesPerRow) != ((this.pbox.imageLoader.images.Count - 1) / this.pbox.NumBoxesPerRow))
                        {
                            imageId += this.pbox.NumBoxesPerRow;
                            if (imageId >= this.pbox.imageLoader.images.Count)
                            {
                                imageId = this.pbox.imageLoader.images.Count - (this.pbox.imageLoader.images.Count % this.pbox.NumBoxesPerRow);
                            }
                        }
                    }
                    else if (e.KeyCode == Keys.Left)
                    {
                        // Left and Right step through the linear index, so they wrap onto the
                        // previous or next row; the clamp below keeps the index within 0 to count
                        // - 1.
                        imageId--;
                    }
                    else if (e.KeyCode == Keys.Right)
                    {
                        imageId++;
                    }
                    if (imageId < 0)
                    {
                        imageId = 0;
                    }
                    else if (imageId >= this.pbox.imageLoader.images.Count)
                    {
                        imageId = this.pbox.imageLoader.images.Count - 1;
                    }
                    this.pbox.selectedImage = this.pbox.imageLoader.images[imageId];
                    this.pbox.HighlightImage(this.pbox.selectedImage);
                }
            }
            // Return is handled whether or not images exist. It closes an open preview first;
            // otherwise it flips the selected thumbnail's checkbox and updates the control's
            // checked state.
            if (e.KeyCode == Keys.Return)
            {
                if (this.pbox.PreviewDisplayed)
                {
                    this.pbox.RemovePreviewBox();
                }
                else if (this.pbox.selectedImage != null)
                {
                    this.pbox.selectedImage.CtlCheckBox.Checked = !this.pbox.selectedImage.CtlCheckBox.Checked;
                    this.pbox.MarkCheckbox(this.pbox.selectedImage);
                }
            }
        }

        /// <summary>
        /// Arrow keys reach SelectMedia_KeyDown, as on the device, before the desktop's focus
        /// navigation can take them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((keyData == Keys.Up) || (keyData == Keys.Down) || (keyData == Keys.Left) || (keyData == Keys.Right))
            {
                this.SelectMedia_KeyDown(this, new KeyEventArgs(keyData));
                // Returning true marks the key as handled, so it is not passed on and the KeyDown
                // handler does not run a second time for the same press.
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Runs once when the form first loads; Refresh and Storage call GetMedia with true
        /// instead.
        /// </summary>
        private void SelectMedia_Load(object sender, EventArgs e)
        {
            this.LocalizeScreen();
            this.pbox.GetMedia(false);
        }

        /// <summary>
        /// Keeps at most one sort item checked; each sort handler calls this before checking its
        /// own item.
        /// </summary>
        private void UncheckAll()
        {
            this.mnuName.Checked = false;
            this.mnuDate.Checked = false;
            this.mnuSize.Checked = false;
            this.mnuType.Checked = false;
        }

        /// <summary>
        /// Preferences are read on a new thread that is started but not joined, so the form can
        /// load before reading ends. Such a thread is a foreground thread by default and keeps the
        /// process alive until it finishes.
        /// </summary>
        public SelectMedia(bool isTrial, int currentTries)
        {
            this.InitializeComponent();
            Thread thread = new Thread(new ThreadStart(ConfigurationManager.ConfigurationManagerInstance.ReadPreferences));
            thread.Start();
            // Tries are deducted only for a trial run, using the count Main read before the
            // prompt.
            if (isTrial)
            {
                ConstraintManager.DeductTries(currentTries);
            }
        }

        public static bool hasScannedStorage;
        private IContainer components;
        private MainMenu mnuSelectMedia;
        private Ctl_SelectMedia pbox;
        private MenuItem mnuNext;
        private MenuItem mnuMenu;
        private MenuItem mnuView;
        private MenuItem mnuSort;
        private MenuItem mnuName;
        private MenuItem mnuDate;
        private MenuItem mnuSize;
        private MenuItem mnuType;
        private MenuItem mnuOptions;
        private MenuItem mnuAbout;
        private MenuItem mnuExit;
        private MenuItem mnuRefresh;
        private MenuItem mnuStorage;
        private MenuItem mnuLine;

        public delegate void UpdateMenuEvent();
    }
}
