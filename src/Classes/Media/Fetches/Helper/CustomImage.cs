/*
 * Wraps one image file's picture and details (name, creation time, size, protected flag) together
 * with an optional PictureBox and CheckBox, and defines how such items sort. Sorting lives in the
 * explicit IComparable<CustomImage>.CompareTo, which reads the static SortBy and Order. All
 * instances therefore share one sort setting, and both should be set before a list is sorted. A
 * sort through the default comparer, such as List<CustomImage>.Sort(), uses this comparison even
 * though it is not public on the class.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alreno;
using Alreno.Classes.Media;
using System.IO;

namespace Alreno.Classes.Media.Fetches.Helper
{
    public class CustomImage : IComparable<CustomImage>
    {
        #region Enums

        public enum SortFilter { Name, Date, Size, Type }
        public enum SortOrder { Asc, Desc }

        #endregion

        #region Private members

        private int imageId;
        private Image picture;
        private string fileName;
        private DateTime creationTime;
        private long fileSize;
        private bool isProtected;
        
        /// <summary>
        /// Static, so one setting governs every comparison between any two instances. Until a
        /// caller changes them, the defaults sort by file name in descending order.
        /// </summary>
        private static SortFilter sortBy = SortFilter.Name;
        private static SortOrder order = SortOrder.Desc;
        private PictureBox ctlPictureBox;
        private CheckBox ctlCheckBox;

        #endregion

        #region Properties

        public static SortFilter SortBy
        {
            get
            {
                return sortBy;
            }
            set
            {
                sortBy = value;
            }
        }

        public static SortOrder Order
        {
            get
            {
                return order;
            }
            set
            {
                order = value;
            }
        }

        #endregion

        #region Ctr

        /// <summary>
        /// imageId is not set here and stays 0 until ImageId is assigned. The two controls start
        /// null and are attached later through CtlPictureBox and CtlCheckBox.
        /// </summary>
        public CustomImage(Image image, string fileName, DateTime creationTime, long fileSize, bool isProtected)
        {
            picture = image;
            this.fileName = fileName;
            this.creationTime = creationTime;
            this.fileSize = fileSize;
            this.isProtected = isProtected;

            ctlPictureBox = null;
            ctlCheckBox = null;
        }

        #endregion

        #region Public Members

        public int ImageId
        {
            get
            {
                return imageId;
            }
            set
            {
                imageId = value;
            }
        }

        public Image Picture
        {
            get
            {
                return picture;
            }
            set
            {
                picture = value;
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        public DateTime CreationTime
        {
            get
            {
                return creationTime;
            }
            set
            {
                creationTime = value;
            }
        }

        public long FileSize
        {
            get
            {
                return fileSize;
            }
            set
            {
                fileSize = value;
            }
        }

        public bool IsProtected
        {
            get
            {
                return isProtected;
            }
            set
            {
                isProtected = value;
            }
        }

        public PictureBox CtlPictureBox
        {
            get
            {
                return ctlPictureBox;
            }
            set
            {
                ctlPictureBox = value;
            }
        }

        public CheckBox CtlCheckBox {
            get
            {
                return ctlCheckBox;
            }
            set
            {
                ctlCheckBox = value;
            }
        }

        #endregion
        #region IComparable<CustomImage> Members

        /// <summary>
        /// Descending order comes from swapping the operands, not from negating a result. For
        /// example, with SortBy Size and Order Desc, comparing a 100-byte item with a 200-byte one
        /// evaluates 200.CompareTo(100). That is positive, so the larger file sorts first.
        /// </summary>
        int IComparable<CustomImage>.CompareTo(CustomImage other)
        {
            switch (SortBy)
            {
                // The directory and extension are stripped, so C:\x\a.jpg and D:\y\a.png compare
                // as equal under this filter. string.CompareTo orders by the current culture.
                case SortFilter.Name: if (order.Equals(SortOrder.Asc))
                    {
                        return Path.GetFileNameWithoutExtension(fileName).CompareTo(Path.GetFileNameWithoutExtension(other.fileName));
                    }
                    else
                    {
                        return Path.GetFileNameWithoutExtension(other.fileName).CompareTo(Path.GetFileNameWithoutExtension(fileName));
                    }
                case SortFilter.Date: if (order.Equals(SortOrder.Asc))
                    {
                        return creationTime.CompareTo(other.creationTime);
                    }
                    else
                    {
                        return other.creationTime.CompareTo(creationTime);
                    }
                case SortFilter.Size: if (order.Equals(SortOrder.Asc))
                    {
                        return fileSize.CompareTo(other.fileSize);
                    }
                    else
                    {
                        return other.fileSize.CompareTo(fileSize);
                    }
                // Extensions are compared with their leading dot, so .bmp sorts before .jpg in
                // ascending order. A file with no extension yields an empty string, which sorts
                // before any extension.
                case SortFilter.Type: if (order.Equals(SortOrder.Asc))
                    {
                        return Path.GetExtension(fileName).CompareTo(Path.GetExtension(other.fileName));
                    }
                    else
                    {
                        return Path.GetExtension(other.fileName).CompareTo(Path.GetExtension(fileName));
                    }
            }

            // This point is reached only when SortBy holds a value outside the four named filters,
            // such as one cast from an integer. In that case it falls back to the name comparison.
            if (order.Equals(SortOrder.Asc))
            {
                return Path.GetFileNameWithoutExtension(fileName).CompareTo(Path.GetFileNameWithoutExtension(other.fileName));
            }
            else
            {
                return Path.GetFileNameWithoutExtension(other.fileName).CompareTo(Path.GetFileNameWithoutExtension(fileName));
            }
        }

        #endregion
    }
}
