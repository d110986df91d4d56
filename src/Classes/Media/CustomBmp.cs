using System;
using System.Drawing;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// A rendered frame and, once it has been shown, its bitmap.
    /// </summary>
    public class CustomBmp
    {
        public Frame frame;
        public Bitmap bmp;
    }
}
