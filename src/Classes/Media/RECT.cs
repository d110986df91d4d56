using System;

namespace Alreno.Classes.Media
{
    /// <summary>
    /// A native rectangle, laid out as the OS's RECT.
    /// </summary>
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
