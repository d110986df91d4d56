/*
 * A lock-guarded first-in, first-out queue of Frame objects: frames go in at the back with
 * AddFrame, and FirstFrame or RemoveFirstFrame read from the front. Both read methods return null
 * when the queue is empty rather than throwing.
 */
using System.Collections.Generic;

using Alreno.Classes.Media;

namespace Alreno.Classes.Buffer
{
    public class BufferIndexor
    {
        /// <summary>
        /// Ids of the buffers kept in BufferSingleton.
        /// </summary>
        public enum Buffer_Type
        {
            Video_Type = 0
        }

        Queue<Frame> frames = new Queue<Frame>();

        public Frame FirstFrame()
        {
            Frame currentFrame = null;

            // The lock is taken on this instance, so any outside code that also locks this
            // BufferIndexor is serialized with these queue operations.
            lock (this)
            {
                if (frames.Count > 0)
                {
                    currentFrame = frames.Peek();
                }
            }

            return currentFrame;
        }

        public Frame RemoveFirstFrame()
        {
            Frame currentFrame = null;

            lock (this)
            {
                if (frames.Count > 0)
                {
                    currentFrame = frames.Dequeue();
                }
            }

            return currentFrame;
        }

        public void AddFrame(Frame frame)
        {
            lock (this)
            {
                frames.Enqueue(frame);
            }
        }

        public int Count
        {
            // Count is read without taking the lock, so it can already be out of date when the
            // caller acts on it.
            get { return frames.Count; }
        }
    }
}
