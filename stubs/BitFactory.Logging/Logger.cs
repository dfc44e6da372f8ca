// Stand-in for the BitFactory.Logging library, which no package registry serves: only the members
// that Solvodex calls. A FileLogger appends one timestamped line a message, with its level.
using System;
using System.IO;

namespace BitFactory.Logging
{
    public abstract class Logger
    {
        public void LogInfo(object message) { Write("INFO", message); }

        public void LogError(object message) { Write("ERROR", message); }

        public void LogCritical(object message) { Write("CRITICAL", message); }

        protected abstract void WriteLine(string line);

        private void Write(string level, object message)
        {
            WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message));
        }
    }

    public class FileLogger : Logger
    {
        private readonly string fileName;

        public FileLogger(string fileName)
        {
            this.fileName = fileName;
        }

        protected override void WriteLine(string line)
        {
            lock (this)
                File.AppendAllText(fileName, line + Environment.NewLine);
        }
    }
}
