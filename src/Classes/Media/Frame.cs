/*
 * Wraps one decoded frame handed over by the native library: its size, frame type, display time,
 * and pointers to the pixel data and the source sample. When needRelease is set, the object owns
 * data and frees it with FreeMem once, either through Release or in the finalizer. ExpandRGB565
 * converts a packed 16-bit frame into a locked 32-bit bitmap.
 */
using System;
using static Alreno.Classes.Talmedor.WLibWrapper;
using Alreno.Classes.Talmedor;


namespace Alreno.Classes.Media
{
    public class Frame
    {
        #region Internal Declaration

        internal TalmedorFrameSize talmedorFrameSize;
        internal TalmedorFrameType talmedorFrameType;
        internal Int32 displayTime;
        internal IntPtr data;
        internal IntPtr sample;
        /// <summary>
        /// When set, data must be freed by this object. Release clears the flag so the finalizer
        /// does not free the buffer again.
        /// </summary>
        internal bool needRelease;

        #endregion Declaration

        #region Public Properties

        public TalmedorFrameSize TalmedorFrameSize
        {
            get { return this.talmedorFrameSize; }
            set { this.talmedorFrameSize = value; }
        }

        public TalmedorFrameType TalmedorFrameType
        {
            get { return this.talmedorFrameType; }
            set { this.talmedorFrameType = value; }
        }

        public Int32 Width
        {
            get { return this.talmedorFrameSize.nWidth; }
            set { this.talmedorFrameSize.nWidth = value; }
        }

        public Int32 Height
        {
            get { return this.talmedorFrameSize.nHeight; }
            set { this.talmedorFrameSize.nHeight = value; }
        }

        public Int32 DisplayTime
        {
            get { return this.displayTime; }
            set { this.displayTime = value; }
        }

        public IntPtr Data
        {
            get { return this.data; }
            set { this.data = value; }
        }

        public IntPtr Sample
        {
            get { return this.sample; }
            set { this.sample = value; }
        }

        #endregion properties

        public void Release()
        {
            if (this.needRelease)
            {
                WLibWrapper.FreeMem(this.data);
                this.needRelease = false;
            }
        }

        /// <summary>
        /// Frees data for frames that are dropped without a call to Release.
        /// </summary>
        ~Frame()
        {
            if (this.needRelease)
            {
                WLibWrapper.FreeMem(this.data);
            }
        }

        /// <summary>
        /// Copies packed RGB565 pixels into a bitmap locked as Format32bppRgb, one row at a time.
        /// </summary>
        public static unsafe void ExpandRGB565(IntPtr source, System.Drawing.Imaging.BitmapData target)
        {
            // The source must hold Width×Height pixels with no row padding, since the pointer
            // simply advances. Each channel is scaled to 0–255: 0x8410 gives r 16×255/31=131, g
            // 32×255/63=129, b 131, stored with alpha 0xFF.
            ushort* pixel = (ushort*)source;
            for (int y = 0; y < target.Height; y++)
            {
                uint* row = (uint*)((byte*)target.Scan0 + y * target.Stride);
                for (int x = 0; x < target.Width; x++, pixel++)
                {
                    uint r = (uint)(*pixel >> 11) * 255 / 31;
                    uint g = (uint)((*pixel >> 5) & 0x3F) * 255 / 63;
                    uint b = (uint)(*pixel & 0x1F) * 255 / 31;
                    row[x] = 0xFF000000 | (r << 16) | (g << 8) | b;
                }
            }
        }
    }
}
