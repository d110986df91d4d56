#region Using Directives
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using Alreno.Classes;
using Alreno.Classes.Media;
using Alreno.Classes.Configuration;
using Alreno.Classes.Media.Fetches;
using System.IO;
using System.Drawing.Imaging;
#endregion

namespace Alreno.Controls
{
    /// <summary>
    /// Lists the available styles as 32x32 thumbnails stacked in a scrolling panel, with a red box
    /// drawn behind the selected one; choosing a style sets the default soundtrack unless the user
    /// has changed the music.
    /// </summary>
    public class Ctl_SelectStyle : UserControl
    {
        #region Class Members
        private IContainer components = null;
        private Panel pnlStyles;
        private List<PictureBox> styleListBox = new List<PictureBox>();
        private int selectedStyleId = 0;

        /// <summary>
        /// Static, so every instance of this control shares one highlighter and one style list; the
        /// Add in GetStyles runs on every call, so the second instance's panel takes the
        /// highlighter from the first.
        /// </summary>
        public static PictureBox pHighlighter = new PictureBox();
        public static List<Style> styleList=null;

        private Label lblHeader ;

        #endregion

        public Ctl_SelectStyle()
        {
            InitializeComponent();
            // InitializeComponent never assigns lblHeader, so this check is always true and the
            // header is built on each construction.
            if (lblHeader == null)
            {
                lblHeader = Helper.AddHeader(Alreno.Properties.Resources.SelectStyleHeader);
                this.Controls.Add(lblHeader);
            }
        }

        #region Properties
        /// <summary>
        /// AutoScrollPosition.Y is zero or negative once the panel has scrolled down, so adding it
        /// turns a panel coordinate back into a visible one.
        /// </summary>
        public int ScrollY
        { 
            get 
            {
                return this.pnlStyles.AutoScrollPosition.Y;
            }
        }

        public Point ScrollPosition
        {
            set
            {
                this.pnlStyles.AutoScrollPosition = value;
                return;
            }
        }

        /// <summary>
        /// Gets the Style count
        /// </summary>
        public int MaxStyles
        {
            get
            {
                return styleList.Count;
            }
        }

        /// <summary>
        /// Gets the Available Styles
        /// </summary>
        public List<Style> StyleList
        {
            get
            {
                return styleList;
            }
        }
        #endregion

        /// <summary>
        /// x and y are in visible coordinates; the highlighter is placed in panel coordinates by
        /// adding ScrollY back, which is why callers subtract ScrollY first.
        /// </summary>
        public void HighlightBox(int x, int y)
        {
            //if the highlighter is not already added to the controls collection
            if (!pnlStyles.Controls.Contains(pHighlighter))
            {
                pnlStyles.Controls.Add(pHighlighter);
            }

            // Example: a box 84 pixels down in a panel scrolled by 42 arrives as y = 40 and is
            // placed at 40 + (-42) = -2.
            pHighlighter.Location = new Point(x, y + ScrollY);

            //sent it to back
            pHighlighter.SendToBack();

            //calculate the overall offset
            int vOffset = 42;

            //if the selected box is beyond the visible area sctoll the screen
            if (y+Constants.STYLE_ICON_HEIGHT+vOffset+ScrollY >= this.Height)
            {
                // Scrolls once the box would sit under the bottom edge, so that it ends one row
                // above it; 42 matches the row pitch used in GetStyles.
                ScrollPosition = new Point(0, y + Constants.STYLE_ICON_HEIGHT + vOffset - this.Height);
            }
            else if (y+ScrollY < 0)
            {
                ScrollPosition = new Point(0, y - 4 - vOffset);
            }
        }

        /// <summary>
        /// The index is a position in styleList. Its box is found by the style's Id, since a style
        /// without an icon has no box; such a style gets no highlight.
        /// </summary>
        public void Highlight(int index)
        {
            PictureBox pbStyle = styleListBox.Find(delegate(PictureBox box) { return ((Style)box.Tag).Id == index; });
            if (pbStyle != null)
                this.HighlightBox(pbStyle.Location.X - 2, pbStyle.Location.Y - 2 - ScrollY);
        }

        /// <summary>
        /// Builds one box per style whose icon file exists; a style without an icon gets no box, so
        /// styleListBox can be shorter than styleList and its indices shift after the gap.
        /// </summary>
        public void GetStyles()
        {
            //initiate vertical offset
            int vOffset = 0;
            
            //grab hold of the available styles
            styleList = MediaManager.MediaManagerInstance().AvailableStyles;

            Bitmap thumb = null;
            for (int i = 0; i < styleList.Count; i++)
            {
                Style style = styleList[i];

                //initialize the picture box
                PictureBox pbStyle = new PictureBox();
                if(File.Exists(style.Icon))
                {
                    thumb = ImageLoader.GenerateThumbNail(style.Icon, Constants.STYLE_ICON_WIDTH, Constants.STYLE_ICON_HEIGHT);
                    pbStyle.Image = thumb;
                    pbStyle.SizeMode = PictureBoxSizeMode.CenterImage;
                    pbStyle.Location = new Point(10, 5+vOffset);
                    // The name takes the Id from before it is renumbered, while the Tag's Id
                    // becomes the position in styleList, which click handling then uses as the
                    // selected index.
                    pbStyle.Name = style.Id.ToString();
                    pbStyle.Size = new Size(Constants.STYLE_ICON_WIDTH, Constants.STYLE_ICON_HEIGHT);
                    pbStyle.Click += new EventHandler(styleBox_Click);
                    // Id is written into the shared Style object, so it holds its position in the
                    // last list loaded.
                    style.Id = i;
                    pbStyle.Tag = style;
                    pbStyle.BringToFront();

                    //add the style box to the panel
                    this.pnlStyles.Controls.Add(pbStyle);

                    //increment the next box's vertical position
                    vOffset = vOffset + 42;

                    //add the style to the list of picturebox
                    this.styleListBox.Add(pbStyle);
                }
            }

            //if no style is selected
            if (MediaManager.talmedorSettings.SelectedStyle == -1)
            {
                // -1 means nothing chosen yet; defaults to the first style and, when there is one,
                // its soundtrack.
                MediaManager.talmedorSettings.SelectedStyle = 0;
                if(styleList!=null && styleList.Count>0)
                    MediaManager.talmedorSettings.SelectedMusic = styleList[0].MusicPath;
            }
            //initialize the highlighter
            pHighlighter.Location = new Point(8, 3);
            pHighlighter.Size = new Size(36, 36);
            pHighlighter.BackColor = Color.Red;

            this.pnlStyles.Controls.Add(pHighlighter);
            pHighlighter.SendToBack();
        }

        /// <summary>
        /// Music the user picked by hand wins: a style's soundtrack is applied only while
        /// IsMusicChanged is false.
        /// </summary>
        public string Music
        {
            set
            {
                if (!MediaManager.talmedorSettings.IsMusicChanged)
                {
                    MediaManager.talmedorSettings.SelectedMusic = value;
                }
            }
        }
       
        private void styleBox_Click(object sender, EventArgs e)
        {
            //get hold of the pb
            PictureBox pbStyle = (PictureBox)sender;
            Style style = (Style)pbStyle.Tag;

            this.selectedStyleId = style.Id;
            
            //hilite the picturebox
            this.HighlightBox(pbStyle.Location.X - 2, pbStyle.Location.Y - 2 - ScrollY);
            MediaManager.talmedorSettings.SelectedStyle = selectedStyleId;
            // Indexes styleList with the Id written in GetStyles, so the list must not be reloaded
            // between building the boxes and a click.
            Music = styleList[MediaManager.talmedorSettings.SelectedStyle].MusicPath;
        }

        /// <summary>
        /// Paints the Style Listing
        /// </summary>
        private void pnlStyles_Paint(object sender, PaintEventArgs e)
        {
            //draw the base form stuff
            base.OnPaint(e);
            Graphics g = e.Graphics;
            //draw the skin
            g.DrawImage (ConfigurationManager.ConfigurationManagerInstance.ApplySkin ,0,0);
            //updating a label next to each style
            if (this.pnlStyles != null)
            {
                // Names are drawn straight onto the panel 42 pixels to the right of each box
                // rather than as labels; the highlighter has no Tag and is skipped.
                foreach (Control ctrl in this.pnlStyles.Controls)
                {
                    if (ctrl is PictureBox)
                    {
                        PictureBox pb = (PictureBox)ctrl;
                        if (pb.Tag != null)
                            g.DrawString(((Style)pb.Tag).Name, Helper.DefaultFont, Helper.DefaultBrush, pb.Location.X + 42, pb.Location.Y + 4);
                    }
                }
             }
        }

        #region CODE GENERATED BY DESIGNER
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            // The thumbnails were made for this control alone.
            if (disposing)
                foreach (PictureBox pbStyle in styleListBox)
                    if (pbStyle.Image != null)
                        pbStyle.Image.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pnlStyles = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // pnlStyles
            // 
            this.pnlStyles.AutoScroll = true;
            this.pnlStyles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlStyles.Location = new System.Drawing.Point(0, 0);
            this.pnlStyles.Name = "pnlStyles";
            this.pnlStyles.Size = new System.Drawing.Size(240, 268);
            this.pnlStyles.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlStyles_Paint);
            // 
            // Ctl_SelectStyle
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.pnlStyles);
            this.Name = "SelectStyles";
            this.Size = new System.Drawing.Size(240, 268);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
