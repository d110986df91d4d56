using System;
using System.Collections.Generic;

namespace Alreno.Classes.Buffer
{
    /// <summary>
    /// A single process-wide dictionary of buffer entries, keyed by integer id.
    /// </summary>
    public sealed class BufferSingleton
    {
        #region private
        private static BufferSingleton uniqueInstance;
        private static bool isCreated;
        #endregion

        #region public

        public Dictionary<int, BufferIndexor> MediaBuffer
        {
            get
            {
                return mediaBuffer;
            }
            set
            {
                mediaBuffer = value;
            }
        }

        #endregion

        private Dictionary<int, BufferIndexor> mediaBuffer = new Dictionary<int, BufferIndexor>();
        private BufferSingleton()
        {
            // Sets the static flag, so CreateSingleton never builds a second instance.
            isCreated = true;
        }

        ~BufferSingleton()
        {
            this.CleanUp(false);
        }

        public static BufferSingleton CreateSingleton()
        {
            // The lock object is a string built afresh from the flag on every call. Calls do not
            // necessarily share one lock object, so this lock does not reliably keep callers
            // apart.
            lock (isCreated.ToString())
            {
                if (!isCreated)
                {
                    // Create a singleton instance
                    uniqueInstance = new BufferSingleton();
                }
                else
                {
                    return uniqueInstance;
                }
            }
            return uniqueInstance;
        }

        /// <summary>
        /// There is nothing to free. Only the dispose path turns off finalization.
        /// </summary>
        private void CleanUp(bool CalledFromDispose)
        {
            if (CalledFromDispose)
            {
                // Stop the Garbage Collector so that is doesn't call the Finalize block
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Notice: Its not recommended to call this method, because the finalization is done by the GC!
        /// </summary>
        public void Dispose()
        {
            this.CleanUp(true);
        }

        public BufferIndexor this[int Id]
        {
            get
            {
                // Reading an unknown id creates and stores an empty BufferIndexor, so the getter
                // never returns null and the dictionary grows with every new id read. The engine,
                // player and UI threads all read it, so the check and the store share one lock.
                lock (this)
                {
                    if (!mediaBuffer.ContainsKey(Id))
                        mediaBuffer[Id] = new BufferIndexor();
                    return mediaBuffer[Id];
                }
            }
        }
    }
}
