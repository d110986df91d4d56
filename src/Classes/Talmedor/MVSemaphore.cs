using System;
using System.Runtime.InteropServices;

namespace Alreno.Classes.Talmedor
{
    /// <summary>
    /// An OS semaphore, which native code can wait on as well.
    /// </summary>
    public class MVSemaphore
    {
        public const uint INFINITE = 0xFFFFFFFF;

        private IntPtr semaphore;

        public IntPtr Semaphore
        {
            get { return semaphore; }
        }

        public MVSemaphore(int initialCount, int maximumCount)
        {
            semaphore = CreateSemaphore(IntPtr.Zero, initialCount, maximumCount, null);
        }

        /// <summary>
        /// True when the semaphore was taken within the given ms.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            return WaitForSingleObject(semaphore, (uint)milliseconds) == 0;
        }

        public void Release()
        {
            int previousCount;
            ReleaseSemaphore(semaphore, 1, out previousCount);
        }

        #region DLL_IMPORT

        [DllImport("coredll.dll")]
        private static extern IntPtr CreateSemaphore(IntPtr lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, string lpName);

        [DllImport("coredll.dll")]
        private static extern bool ReleaseSemaphore(IntPtr hSemaphore, int lReleaseCount, out int lpPreviousCount);

        /// <summary>
        /// 0 when the object was taken, 0x102 on time-out.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// The index of the object taken, 0x102 on time-out.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);

        #endregion
    }
}
