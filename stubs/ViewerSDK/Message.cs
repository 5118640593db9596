// Stand-in for the viewer SDK's message log: every line is written to the log file and flushed.
using System.IO;

namespace com.nordenia.tool.message
{
    public static class Message
    {
        private static TextWriter logFile;

        /// <summary>
        /// The previous log file, if any, is closed.
        /// </summary>
        public static void setLogFile(TextWriter writer)
        {
            lock (typeof(Message))
            {
                if (logFile != null) logFile.Close();
                logFile = writer;
            }
        }

        public static void WriteLine(string line)
        {
            lock (typeof(Message))
            {
                if (logFile == null) return;
                logFile.WriteLine(line);
                logFile.Flush();
            }
        }
    }
}
