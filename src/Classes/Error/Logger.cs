/*
 * Writes time-stamped lines to log files beside the program and logs memory snapshots. LogDebug,
 * LogError and LogInfo each check their own Constants flag, build one line and pass it to Append,
 * which appends it under a lock. LogMem reads the current memory status through MediaManager and
 * can log it. It keeps a stack of earlier snapshots, so a later call can log the difference from
 * the most recent one and then pop it or push a new one.
 */
using System;
using System.Collections.Generic;
using Alreno.Classes.Media;

namespace Alreno.Classes.Error
{
    public static class Logger
    {
        #region MemLog
        /// <summary>
        /// Shared snapshot that every LogMem call overwrites with the current memory status before
        /// using it.
        /// </summary>
        public static MediaManager.MEMORYSTATUS status = new MediaManager.MEMORYSTATUS();
        /// <summary>
        /// Stack of pushed memory snapshots; Append also uses it as its lock object.
        /// </summary>
        private static Stack<MediaManager.MEMORYSTATUS> mem_log = new Stack<MediaManager.MEMORYSTATUS>();
        #endregion
        public static void LogDebug(string filePath, string className, string methodName, string comments)
        {
            if (Constants.DEBUG_ON)
            {
                Append(filePath, className + "." + methodName + ": " + comments);
            }
        }

        public static void LogError(string filePath, string className, string methodName, int code, Exception ex, string comments)
        {
            if (Constants.ERROR_ON)
            {
                // The exception text is added only when ex is not null. With code 5 the line reads
                // "Cls.Method [5]: text".
                Append(filePath, className + "." + methodName + " [" + code + "]: " + comments + (ex != null ? " " + ex : ""));
            }
        }

        public static void LogInfo(string filePath, string comments)
        {
            if (Constants.INFO_ON)
            {
                Append(filePath, comments);
            }
        }

        /// <summary>
        /// Appends a time-stamped line to the named file beside the program.
        /// </summary>
        private static void Append(string filePath, string line)
        {
            // Makes concurrent callers append one line at a time, so lines written to the same
            // file do not interleave.
            lock (mem_log)
            {
                string path = System.IO.Path.Combine(Alreno.Controls.Helper.ExecutingAssembly(), filePath);
                System.IO.File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
        }

        public static void LogMem(string msg, Boolean push, string msg_pop, Boolean pop)
        {
            MediaManager.GlobalMemoryStatus(ref status);
            if (msg != null) LogInfo(Constants.INFO_LOG, msg + status);
            // When the stack is empty, msg_pop and pop are ignored; only a push can take effect.
            if (mem_log.Count > 0)
            {
                if (msg_pop != null)
                {
                    // Difference between the snapshot just read and the most recently pushed one,
                    // which stays on the stack unless pop is set.
                    MediaManager.MEMORY_DIFF diff = status - mem_log.Peek();
                    LogInfo(Constants.INFO_LOG, msg_pop + diff);
                }
                if (pop) mem_log.Pop();
            }
            // Pushing after the pop means push and pop together replace the top snapshot with the
            // current one.
            if (push) mem_log.Push(status);
        }

        public static void LogMem(string msg)
        {
            LogMem(msg, false, null, false);
        }

        public static void LogMem(string msg, Boolean push)
        {
            LogMem(msg, push, null, false);
        }
    }
}
