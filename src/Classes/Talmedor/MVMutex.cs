using System;
using System.Runtime.InteropServices;

namespace Alreno.Classes.Talmedor
{
    /// <summary>
    /// The OS mutex; a named one is shared by every process on the device.
    /// </summary>
    public class MVMutex
    {
        [DllImport("coredll.dll")]
        public static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);
    }
}
