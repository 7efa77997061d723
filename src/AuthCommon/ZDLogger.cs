/*
 * Writes log lines filtered by level: a line is written when its level is at most the logger's
 * level. ZDLogger writes to the console, and SynWriteLogger appends to a file. Both write under
 * logLock.
 */
using System;

namespace AuthCommon
{
    /// <summary>
    /// Logs to the console the messages whose level is at most the logger's level.
    /// </summary>
    public class ZDLogger : IDisposable
    {
        /// <summary>
        /// int.MaxValue keeps every level until setLogLevel lowers it.
        /// </summary>
        protected int logLevel = int.MaxValue;
        protected readonly object logLock = new object();

        public void setLogLevel(int level)
        {
            logLevel = level;
        }

        public void log(int level, string msg)
        {
            // With logLevel INFO (2), ERROR (1) and INFO pass and WARNING (3) is dropped.
            if (level > logLevel)
            {
                return;
            }
            // The lock keeps lines from interleaving and stops Dispose from closing the writer
            // mid-write.
            lock (logLock)
            {
                write(DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff] ") + level + " " + msg);
            }
        }

        protected virtual void write(string line)
        {
            Console.WriteLine(line);
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// Appends each kept message to its file at once.
    /// </summary>
    public class SynWriteLogger : ZDLogger
    {
        private System.IO.StreamWriter writer;

        public SynWriteLogger(string fileName)
        {
            // Append keeps earlier content, and ReadWrite sharing lets other readers open the file
            // while it is written.
            writer = new System.IO.StreamWriter(new System.IO.FileStream(fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite));
            writer.AutoFlush = true;
        }

        protected override void write(string line)
        {
            // After Dispose the writer is null and lines are dropped.
            if (writer != null)
            {
                writer.WriteLine(line);
            }
        }

        public override void Dispose()
        {
            lock (logLock)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
