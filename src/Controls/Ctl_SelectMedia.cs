/*
 * Shows a scrollable grid of media thumbnails that an ImageLoader produces, and lets the user
 * check items, preview one at large size, sort them and lay them out again on resize. GetMedia
 * wires the loader's events and starts it. Each thumbnail event is marshalled to the UI thread,
 * where UpdateDisplay builds a picture box and checkbox, places them by ImageId and appends the
 * image to imageLoader.images; the finished event updates the footer and highlights the first
 * item. The images list, selectedImage, numCols and the red highlighter box are shared by most
 * methods, and layout depends on ImageId and numCols, so SortThumbnails renumbers the IDs before
 * laying out again. SelectedMedia reports the checked files and throws MediaException when a
 * checked file is missing, protected or held open elsewhere.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Alreno.Classes;
using Alreno.Forms;
using Alreno.Properties;
using Alreno.Classes.Talmedor;
using Alreno.Classes.Media;
using Alreno.Classes.Media.Fetches;
using Alreno.Classes.Media.Fetches.Helper;

namespace Alreno.Controls
{
    /// <summary>
    /// Carries only which check failed, as a MediaExceptionType, with no message text; callers read
    /// Type to tell the cases apart.
    /// </summary>
    public class MediaException : Exception
    {
        public enum MediaExceptionType
        {
            FILE_DOES_NOT_EXIST = -99,
            DRM_PROTECTED = -98,
            FILE_IN_USE = -97
        }


        private MediaExceptionType type;
        public MediaExceptionType Type
        {
            get { return type; }
        }

        public MediaException(MediaExceptionType type)
        {
            this.type = type;
        }
    }

    public class Ctl_SelectMedia : UserControl
    {
        #region Variables

        private Label lblHeader;
        private Label lblFooter;
        private Label lblNoMedia;

        private System.ComponentModel.IContainer components;
        private Panel pnlPictures;

        /// <summary>
        /// Root folders handed to the loader as imageLoader.root; GetMedia adds the default folder
        /// to this same list when it is empty.
        /// </summary>
        private List<string> directory = new List<string>();

        private int horizontalSpacing = 15;
        private int verticalSpacing = 30;
        /// <summary>
        /// Red box 4 pixels larger than a thumbnail, kept behind the thumbnails and placed 2 pixels
        /// up and left of the selected one, so a 2-pixel red frame shows around it.
        /// </summary>
        private PictureBox pHighlighter = new PictureBox();
        /// <summary>
        /// Replaced by each preview; PreviewDisplayed tests whether the current one is among this
        /// control's Controls.
        /// </summary>
        private PictureBox previewBox = new PictureBox();

        public CustomImage selectedImage;
        public ImageLoader imageLoader = new ImageLoader();

        /// <summary>
        /// Number of thumbnail columns that fit the width, recomputed in the constructor and on
        /// every resize; SetCtlLocation divides by it, so it must be positive.
        /// </summary>
        private int numCols;

        #endregion Variables

        #region Accessors / Mutators

        public List<string> Directory
        {
            get { return directory; }
            // A null or empty list is ignored and the previous list is kept.
            set { if (value != null && value.Count > 0) directory = value; }
        }

        public int HorizontalSpacing
        {
            get { return horizontalSpacing; }
            // Zero or negative values are ignored, keeping the previous spacing.
            set { if (value > 0) horizontalSpacing = value; }
        }
        public int VerticalSpacing
        {
            get { return verticalSpacing; }
            set { if (value > 0) verticalSpacing = value; }
        }
        public int NumBoxesPerRow
        {
            get { return numCols; }
        }
        /// <summary>
        /// Walks the images in list order and checks each checked one in turn: it must exist, must
        /// not be protected, and must open with exclusive access. The first failure throws, so the
        /// caller gets either every checked file name or an exception, never a partial list.
        /// </summary>
        public List<string> SelectedMedia
        {
            get
            {
                List<string> selection = new List<string>();

                for (int i = 0; i < imageLoader.images.Count; i++)
                {
                    if (imageLoader.images[i].CtlCheckBox.Checked)
                    {
                        CustomImage img = imageLoader.images[i];
                        selection.Add(img.FileName);

                        if (File.Exists(img.FileName))
                        {
                            if (img.IsProtected)
                                throw new MediaException(MediaException.MediaExceptionType.DRM_PROTECTED);

                            FileStream stream = null;
                            try
                            {
                                // FileShare.None makes the open fail with IOException while any
                                // other handle holds the file; the stream is only a probe and is
                                // closed in finally.
                                stream = new FileStream(img.FileName,
                                                        FileMode.Open,
                                                        FileAccess.Read,
                                                        FileShare.None);
                            }
                            catch (IOException)
                            {
                                string message = Resources.UnableToAdd + " " + img.FileName + "." + Resources.FileInUse;
                                // Only the in-use case shows a message before throwing; the
                                // missing and protected cases throw without one.
                                MessageBox.Show(message, Resources.GalneVex, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);

                                throw new MediaException(MediaException.MediaExceptionType.FILE_IN_USE);
                            }
                            finally
                            {
                                if (stream != null)
                                    stream.Close();
                            }
                        }
                        else
                            throw new MediaException(MediaException.MediaExceptionType.FILE_DOES_NOT_EXIST);
                    }
                }

                return selection;
            }
        }

        public int ScrollY
        {
            // AutoScrollPosition reads as zero or negative once the panel is scrolled down, so
            // adding this to a grid position gives the panel client position.
            get { return pnlPictures.AutoScrollPosition.Y; }
        }
        public Point ScrollPosition
        {
            // AutoScrollPosition is set with a positive offset into the content, the opposite sign
            // of what ScrollY returns.
            set { pnlPictures.AutoScrollPosition = value; }
        }

        public bool PreviewDisplayed
        {
            get { return Controls.Contains(previewBox); }
        }

        #endregion Accessors / Mutators

        #region Constructors

        public Ctl_SelectMedia()
        {
            InitializeComponent();
            // Each column needs a thumbnail width plus spacing, except the last, which needs no
            // trailing spacing, less a 5-pixel left margin. For example, at width 240 with a
            // 60-pixel thumbnail: (240 + 15 - 5) / 75 = 3 columns.
            numCols = ((this.Width + HorizontalSpacing - 5) / (HorizontalSpacing + imageLoader.ThumbNailWidth));
        }

        #endregion Constructors

        #region Event Handlers

        /// <summary>
        /// Invoke runs UpdateDisplay on the thread that owns this control, so the new child
        /// controls are created and added there; it blocks until UpdateDisplay returns.
        /// </summary>
        private void imageLoader_GotThumbNailHandler(CustomImage customImage)
        {
            ImageLoader.GotThumbNailEvent gotThumbNail = new ImageLoader.GotThumbNailEvent(UpdateDisplay);
            this.Invoke(gotThumbNail, customImage);
        }

        private void imageLoader_FinishedLoadingMediaHandler(ImageLoader.LoadStatus status)
        {
            Alreno.Classes.Media.Fetches.ImageLoader.FinishedLoadingMediaEvent finalize =
                new Alreno.Classes.Media.Fetches.ImageLoader.FinishedLoadingMediaEvent(FinishedLoadingMedia);
            this.Invoke(finalize, status);
        }
        /// <summary>
        /// The footer text is also stored in its Tag so RemovePreviewBox can restore it after a
        /// preview puts a file path in the footer. The highlighter is added only when the panel
        /// lacks it, which happens on the first load with results and after the panel was cleared,
        /// and the first image then becomes the selection.
        /// </summary>
        private void FinishedLoadingMedia(ImageLoader.LoadStatus status)
        {
            int numMedia = imageLoader.images.Count;
            // One file uses the singular resource string; zero or more than one uses the plural.
            lblFooter.Text = numMedia == 1 ? numMedia + " " + Resources.FileFound :
                numMedia + " " + Resources.FilesFound;
            lblFooter.Tag = lblFooter.Text;

            if (imageLoader.images.Count > 0)
            {
                if (!pnlPictures.Controls.Contains(pHighlighter))
                {
                    pHighlighter.Size = new Size(imageLoader.ThumbNailWidth + 4, imageLoader.ThumbNailHeight + 4);
                    pHighlighter.BackColor = Color.Red;
                    pnlPictures.Controls.Add(pHighlighter);
                    pHighlighter.SendToBack();

                    HighlightImage(imageLoader.images.Count > 0 ? imageLoader.images[0] : null);
                    selectedImage = imageLoader.images.Count > 0 ? imageLoader.images[0] : null;
                }
            }
            else
                UpdateDisplayNoMedia();
        }
        #endregion Event Handlers


        #region Custom Methods

        /// <summary>
        /// Skips images whose file no longer exists. Otherwise it builds the thumbnail and its
        /// checkbox, both tagged with the image so handlers can find it, places them, and only then
        /// appends the image to the list.
        /// </summary>
        private void UpdateDisplay(CustomImage image)
        {
            FileInfo file = new FileInfo(image.FileName);
            if (file.Exists)
            {
                PictureBox pbox = image.CtlPictureBox = new PictureBox();
                pbox.Name = "chkImage";
                pbox.Image = image.Picture;
                pbox.Tag = image;
                pbox.Size = new Size(imageLoader.ThumbNailWidth, imageLoader.ThumbNailHeight);
                pbox.BackColor = Color.Gray;
                pbox.SizeMode = PictureBoxSizeMode.StretchImage;
                pbox.Click += new System.EventHandler(pbox_Click);

                string fileName = DisplayFileName(image.FileName);

                CheckBox chkSelect = image.CtlCheckBox = new CheckBox();
                chkSelect.Name = "chkMedia";
                chkSelect.Font = new Font("Tahoma", 8, FontStyle.Regular);
                chkSelect.Text = fileName;
                chkSelect.Size = new Size(imageLoader.ThumbNailWidth, Constants.CHECKBOX_HEIGHT);
                chkSelect.Visible = true;
                // Protected media get a disabled checkbox, so they can never be checked and
                // SelectedMedia never meets a checked protected item from here.
                chkSelect.Enabled = !image.IsProtected;
                chkSelect.GotFocus += new EventHandler(chkSelect_GotFocus);
                // The GotFocus toggle is the only one a tap makes: the box's own click leaves it be.
                chkSelect.AutoCheck = false;
                chkSelect.Tag = image;

                chkSelect.TabStop = false;
                // The ID is the count before the Add below, so IDs run 0, 1, 2… in arrival order,
                // and that order is the grid slot.
                image.ImageId = imageLoader.images.Count;
                SetCtlLocation(image);

                pnlPictures.Controls.Add(pbox);
                pnlPictures.Controls.Add(chkSelect);
                imageLoader.images.Add(image);
            }
        }

        /// <summary>
        /// A tap that gives the checkbox focus flips its state, and MarkCheckbox then moves focus
        /// back to the thumbnail, so the next tap can focus the box and flip it again. For
        /// protected media the focus goes to the current selection instead and nothing is toggled.
        /// </summary>
        void chkSelect_GotFocus(object sender, EventArgs e)
        {
            if (sender is CheckBox)
            {
                CheckBox chkSelect = (CheckBox)sender;
                if (chkSelect.Tag is CustomImage)
                {
                    CustomImage imageTag = (CustomImage)chkSelect.Tag;
                    if (!imageTag.IsProtected)
                    {
                        chkSelect.Checked = !chkSelect.Checked;
                        MarkCheckbox(imageTag);
                    }
                    else
                        if (selectedImage != null)
                            selectedImage.CtlPictureBox.Focus();
                }
            }
        }

        /// <summary>
        /// Turns ImageId into a grid cell in row-major order. For example, ID 7 with 3 columns is
        /// row 2, column 1; with a 60-pixel thumbnail, xPos = 5 + 1 × (60 + 15) = 80. The checkbox
        /// sits under its thumbnail at the same x.
        /// </summary>
        private void SetCtlLocation(CustomImage image)
        {
            int row = image.ImageId / numCols;
            int col = image.ImageId % numCols;
            int xPos = 5 + (col * (imageLoader.ThumbNailWidth + HorizontalSpacing));
            // Each row holds the thumbnail, a 3-pixel gap and the 16-pixel checkbox, then the
            // vertical spacing.
            int yPos = 5 + (row * (imageLoader.ThumbNailHeight + 3 + Constants.CHECKBOX_HEIGHT + VerticalSpacing));

            // Adding ScrollY keeps the layout correct when the panel is already scrolled.
            image.CtlPictureBox.Location = new Point(xPos, yPos + ScrollY);
            image.CtlCheckBox.Location = new Point(xPos, yPos + imageLoader.ThumbNailHeight + 3 + ScrollY);
        }

        /// <summary>
        /// Ignored while a preview is open or the loader is still scanning. Protected media only
        /// show a notice; otherwise the footer shows the path, a preview opens, and the clicked
        /// image becomes the highlighted selection.
        /// </summary>
        private void pbox_Click(object sender, EventArgs e)
        {
            if (!PreviewDisplayed && sender is PictureBox && !imageLoader.IsScanning)
            {
                PictureBox pictureBox = (PictureBox)sender;
                CustomImage image = (CustomImage)pictureBox.Tag;
                string lblMessage;
                if (image.IsProtected)
                {
                    HandleProtectedMedia();
                    return;
                }

                // Long paths are shortened to their first 14 characters plus the file name. For
                // example, a 40-character path becomes 14 characters, then "...", then the text
                // from the last directory separator on.
                lblMessage = (image.FileName.Length > Constants.MAX_DISPLAY_FILENAME_FOOTER) ?
                    image.FileName.Substring(0, Constants.LEN_DISPLAY_FILENAME_FOOTER) + Constants.ELLIPSIS + image.FileName.Substring(image.FileName.LastIndexOf(Path.DirectorySeparatorChar)) :
                    image.FileName;

                lblFooter.Text = lblMessage;

                if (File.Exists(image.FileName))
                {
                    try
                    {
                        Cursor.Current = Cursors.WaitCursor;

                        // GeneratePreviewImage adds the box to this control itself; null means it
                        // reported running out of memory, and the application then exits.
                        previewBox = GeneratePreviewImage(image.FileName);

                        if (previewBox == null)
                            Application.Exit();                        

                        HighlightImage(image);
                        selectedImage = image;
                    }
                    finally
                    {
                        Cursor.Current = Cursors.Default;
                    }
                }
            }
        }

        /// <summary>
        /// Clicking anywhere on the preview closes it.
        /// </summary>
        private void previewBox_Click(object sender, EventArgs e)
        {
            RemovePreviewBox();
        }

        private void mnuResume_Click(object sender, EventArgs e)
        {
            ResumeLoadingMedia(sender, e);
        }

        private void mnuStop_Click(object sender, EventArgs e)
        {
            StopLoadingMedia(sender, e);
        }

        /// <summary>
        /// Sizes the preview to three quarters of the control, dividing before multiplying; at 240
        /// × 278 that gives 180 × 207, with previewX = (240 − 180 − 16) / 2 = 22. Pictures are
        /// scaled by ImageLoader and videos give their first frame; any other extension leaves the
        /// image null, so an empty gray box is shown.
        /// </summary>
        private PictureBox GeneratePreviewImage(string fileName)
        {
            int marginX = 16;
            int previewWidth = this.Width / 4 * 3;
            int previewHeight = this.Height / 4 * 3;
            int previewX = (this.Width - previewWidth - marginX) / 2;
            int previewY = (this.Height - previewHeight - lblFooter.Height) / 2;
            Bitmap bmp = null;
            FileInfo fileInfo = new FileInfo(fileName);

            PictureBox previewBox = new PictureBox();
            
            try
            {
                if (fileInfo.Exists)
                {
                    // The extension is lowercased before the lookup, so its case in the file name
                    // does not matter.
                    if (Constants.PICTURE_FORMATS.Contains(fileInfo.Extension.ToLower()))
                        bmp = ImageLoader.GenerateThumbNail(fileInfo.FullName, previewWidth, previewHeight);
                    else if (Constants.VIDEO_FORMATS.Contains(fileInfo.Extension.ToLower()))
                        bmp = MediaManager.MediaManagerInstance().ASFFirstFrame(fileInfo, previewWidth, previewHeight);

                    previewBox.Image = bmp;
                    previewBox.Location = new Point(previewX, previewY);
                    // The box is 10 pixels larger than the bitmap's bounds and centers the image,
                    // leaving a gray border.
                    previewBox.Size = new Size(previewWidth + 10, previewHeight + 10);
                    previewBox.BackColor = Color.Gray;
                    previewBox.SizeMode = PictureBoxSizeMode.CenterImage;
                    previewBox.Click += new EventHandler(previewBox_Click);

                    Controls.Add(previewBox);
                    previewBox.BringToFront();
                }

                // When the file is missing, the box is returned without being added to Controls.
                return previewBox;
            }
            catch (OutOfMemoryException)
            {
                MessageBox.Show(Properties.Resources.GenericErrorMessage, Properties.Resources.OutOfMemory);
                return null;
            }
            finally
            {
                if (fileInfo != null)
                    fileInfo = null;
            }
        }

        /// <summary>
        /// Public counterpart of pbox_Click that neither checks for an open preview or a running
        /// scan, nor changes the footer or highlight. It restores whatever cursor was current,
        /// returns null for protected media, and returns the previous preview box when the file is
        /// missing.
        /// </summary>
        public PictureBox PreviewImage(CustomImage image)
        {
            string fileName = image.FileName;

            if (image.IsProtected)
            {
                HandleProtectedMedia();                
                return null;
            }

            if (File.Exists(fileName))
            {
                Cursor cur = Cursor.Current;
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    previewBox = GeneratePreviewImage(fileName);

                    if (previewBox == null)
                    {
                        MessageBox.Show(Resources.OutOfMemory, Resources.GalneVex, MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        Application.Exit();
                    }

                    selectedImage = image;
                }
                finally
                {
                    Cursor.Current = cur;
                }
            }

            return previewBox;
        }

        #region preview image event handlers

        /// <summary>
        /// Removes the preview and puts back the footer text that FinishedLoadingMedia saved in the
        /// Tag.
        /// </summary>
        public void RemovePreviewBox()
        {
            Controls.Remove(previewBox);
            // Each preview is made afresh, so the removed one's full-size picture is freed.
            if (previewBox != null && previewBox.Image != null)
            {
                Image shown = previewBox.Image;
                previewBox.Image = null;
                shown.Dispose();
            }
            if (lblFooter.Tag != null)
                lblFooter.Text = lblFooter.Tag.ToString();
        }
        #endregion

        /// <summary>
        /// The column count is recomputed before ChangeLayout so every control moves to its cell
        /// for the new width.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            numCols = ((this.Width + HorizontalSpacing - 5) / (HorizontalSpacing + imageLoader.ThumbNailWidth));
            ChangeLayout();
            base.OnResize(e);
        }

        /// <summary>
        /// Repositions every thumbnail and checkbox from its ImageId, then moves the highlighter to
        /// follow the selection.
        /// </summary>
        public void ChangeLayout()
        {
            for (int i = 0; i < imageLoader.images.Count; i++)
            {
                SetCtlLocation(imageLoader.images[i]);
            }

            HighlightImage(selectedImage);
        }

        private void HandleProtectedMedia()
        {
            MessageBox.Show(Resources.PreviewProtectedMedia, Resources.ProtectedMedia,
                MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// The thumbnail and finished events are subscribed only when isRefresh is false; refreshes
        /// reuse that subscription.
        /// </summary>
        public void GetMedia(bool isRefresh)
        {
            if (!isRefresh)
            {
                imageLoader.GotThumbNailHandler += new ImageLoader.GotThumbNailEvent(imageLoader_GotThumbNailHandler);
                imageLoader.FinishedLoadingMediaHandler += new ImageLoader.FinishedLoadingMediaEvent(imageLoader_FinishedLoadingMediaHandler);
            }

            PrepareLoadingMedia();
            if (Directory.Count <= 0)
                Directory.Add(Resources.DefaultFolder); //default

            imageLoader.root = Directory;
            imageLoader.Start();
        }

        /// <summary>
        /// Reports true as soon as any listed file no longer exists under its own full path,
        /// compared case-insensitively, or has a different creation time. An empty list gives
        /// false.
        /// </summary>
        public bool IsImageListDirty()
        {
            FileInfo file = null;

            for (int i = 0; i < imageLoader.images.Count; i++)
            {
                CustomImage image = imageLoader.images[i];
                file = new FileInfo(image.FileName);

                if (File.Exists(file.FullName))
                {
                    if (!image.FileName.ToLower().Equals(file.FullName.ToLower()))
                        continue;

                    if (image.CreationTime.Equals(file.CreationTime))
                        continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the loader to begin stopping; loading can be continued with ResumeLoadingMedia.
        /// </summary>
        public void StopLoadingMedia(object sender, EventArgs e)
        {
            imageLoader.BeginStop();
        }

        public void ResumeLoadingMedia(object sender, EventArgs e)
        {
            lblFooter.Text = Resources.LoadingMedia;
            imageLoader.Resume();
        }

        /// <summary>
        /// Clearing the panel also removes the highlighter, so FinishedLoadingMedia adds it again
        /// on the next load with results.
        /// </summary>
        private void UpdateDisplayNoMedia()
        {
            pnlPictures.Controls.Clear();
            Point pt = new Point(10, 10);
            lblNoMedia = Helper.AddLabel(Resources.NoMediaFound, pt);
            lblNoMedia.Width = (int)(this.Width * 0.8);
            lblNoMedia.Height = 30;
            pnlPictures.Controls.Add(lblNoMedia);
        }

        /// <summary>
        /// Empties the list and the panel when files changed on disk or storage was scanned while
        /// this loader is not in storage mode; otherwise existing thumbnails stay. The header and
        /// footer are created once, the first time through.
        /// </summary>
        private void PrepareLoadingMedia()
        {
            // These handlers are added on every load, including refreshes, so the earlier
            // subscription is taken off first and each file counts once.
            imageLoader.StartAddMediaHandler -= new ImageLoader.StartAddMediaEvent
                (TalmedorManager.progressManager.StartAddMediaEvent);
            imageLoader.StartAddMediaHandler += new ImageLoader.StartAddMediaEvent
                (TalmedorManager.progressManager.StartAddMediaEvent);
            imageLoader.FinishedAddMediaHandler -= new ImageLoader.FinishedAddMediaEvent
                (TalmedorManager.progressManager.FinishedAddMediaEvent);
            imageLoader.FinishedAddMediaHandler += new ImageLoader.FinishedAddMediaEvent
                (TalmedorManager.progressManager.FinishedAddMediaEvent);

            if (IsImageListDirty() || (SelectMedia.hasScannedStorage && !imageLoader.IsStorage))
            {
                imageLoader.images.Clear();
                pnlPictures.Controls.Clear();
                SelectMedia.hasScannedStorage = false;
            }
            if (lblNoMedia != null)
                pnlPictures.Controls.Remove(lblNoMedia);

            if (lblHeader == null)
            {
                lblHeader = Helper.AddHeader(Resources.SelectMediaHeader);
                Controls.Add(lblHeader);
            }

            if (lblFooter == null)
            {
                lblFooter = Helper.AddFooter(Resources.LoadingMedia);
                Panel footerPanel = new Panel();

                footerPanel.Dock = DockStyle.Bottom;
                footerPanel.Controls.Add(lblFooter);
                footerPanel.Height = 20;
                Controls.Add(footerPanel);
            }

            lblFooter.Text = Resources.LoadingMedia;
        }

        /// <summary>
        /// Frames the given thumbnail, and a null image hides the frame. When the thumbnail extends
        /// past the control's bottom or sits above the view, the panel is scrolled so its top lands
        /// verticalSpacing pixels below the visible top. For example, with Top 300, ScrollY −100
        /// and spacing 30, its content position is 400, so the scroll offset becomes 370.
        /// </summary>
        public void HighlightImage(CustomImage image)
        {
            if (image != null)
            {
                pHighlighter.Location = new Point(image.CtlPictureBox.Left - 2, image.CtlPictureBox.Top - 2);
                pHighlighter.SendToBack();
                pHighlighter.Visible = true;

                if ((image.CtlPictureBox.Bottom + verticalSpacing) > this.Height)
                {
                    Point point = new Point(0, ScrollY - image.CtlPictureBox.Top - verticalSpacing);
                    pnlPictures.AutoScrollPosition = point;
                    ScrollPosition = new Point(0, image.CtlPictureBox.Top - ScrollY - verticalSpacing);
                }
                else if (image.CtlPictureBox.Top < 0)
                    ScrollPosition = new Point(0, image.CtlPictureBox.Top - ScrollY - verticalSpacing);

                image.CtlPictureBox.Focus();
            }
            else
                pHighlighter.Visible = false;
        }

        /// <summary>
        /// Unchecks every checkbox in the panel and resets the shared settings: no media, the first
        /// style's music, style 0, music not changed. AvailableStyles must hold at least one style.
        /// The selection returns to the first image, or to none when the list is empty.
        /// </summary>
        public void ClearAllSelection()
        {
            foreach (Control ctl in pnlPictures.Controls)
            {
                if (ctl is CheckBox)
                {
                    CheckBox ctlCheckBox = (CheckBox)ctl;
                    if (ctlCheckBox.Checked)
                        ctlCheckBox.Checked = false;
                }
            }

            MediaManager.talmedorSettings.SelectedMedia.Clear();
            MediaManager.talmedorSettings.SelectedMusic = MediaManager.MediaManagerInstance().AvailableStyles[0].MusicPath;
            MediaManager.talmedorSettings.SelectedStyle = 0;
            MediaManager.talmedorSettings.IsMusicChanged = false;
            selectedImage = imageLoader.images.Count > 0 ? imageLoader.images[0] : null;

            HighlightImage(selectedImage);
        }

        /// <summary>
        /// Re-highlights only when the selection changes, but always moves focus to the thumbnail,
        /// so the checkbox loses focus and its next GotFocus fires again.
        /// </summary>
        public void MarkCheckbox(CustomImage selected)
        {
            if (selected != selectedImage)
            {
                HighlightImage(selected);
                selectedImage = selected;
            }

            selected.CtlPictureBox.Focus();
        }

        /// <summary>
        /// IDs are renumbered in the new order because SetCtlLocation places each control by its
        /// ImageId.
        /// </summary>
        public void SortThumbnails(string sortBy)
        {
            SortCustomImage(sortBy);

            for (int i = 0; i < imageLoader.images.Count; i++)
            {
                imageLoader.images[i].ImageId = i;
            }

            ChangeLayout();
        }

        /// <summary>
        /// Compares the text with the localized Name, Date, Size and Type strings, and any other
        /// text falls back to sorting by name. SortBy is set before Sort, which orders the list
        /// with CustomImage's own comparison.
        /// </summary>
        private void SortCustomImage(string sortBy)
        {
            if (sortBy.Equals(Resources.Name))
                CustomImage.SortBy = CustomImage.SortFilter.Name;
            else if (sortBy.Equals(Resources.Date))
                CustomImage.SortBy = CustomImage.SortFilter.Date;
            else if (sortBy.Equals(Resources.Size))
                CustomImage.SortBy = CustomImage.SortFilter.Size;
            else if (sortBy.Equals(Resources.Type))
                CustomImage.SortBy = CustomImage.SortFilter.Type;
            else
                CustomImage.SortBy = CustomImage.SortFilter.Name;

            imageLoader.images.Sort();
        }

        /// <summary>
        /// Drops the extension and shortens long names to a prefix plus an ellipsis, so the label
        /// fits under a thumbnail.
        /// </summary>
        private string DisplayFileName(string filePath)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            if (fileName.Length > Constants.MAX_DISPLAY_FILENAME)
            {
                fileName = fileName.Substring(0, Constants.MAX_DISPLAY_FILENAME_STOP) + Constants.ELLIPSIS;
            }
            return fileName;
        }
        /// <summary>
        /// Disposes the designer container when disposing is true, then runs the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The picture panel fills the control and scrolls by itself; the control starts at 240 ×
        /// 278 and scales with the screen DPI.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlPictures = new Panel();
            this.SuspendLayout();

            this.pnlPictures.AutoScroll = true;
            this.pnlPictures.BackColor = Color.Transparent;
            this.pnlPictures.Dock = DockStyle.Fill;
            this.pnlPictures.Location = new Point(0, 0);
            this.pnlPictures.Name = "pnlPictures";
            this.pnlPictures.Size = new Size(240, 278);

            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.ActiveCaptionText;
            this.Controls.Add(this.pnlPictures);
            this.Name = "PictureViewer";
            this.Size = new Size(240, 278);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
