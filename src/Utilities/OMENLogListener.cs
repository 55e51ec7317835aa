using System;
using System.IO;

namespace IXVEVO.Omen.Core.Common.Utilities
{
    public class OMENLogListener
    {
        private readonly StreamWriter _writer;

        private OMENLogListener(string path)
        {
            // Flushed at every line: the helper usually ends by being killed.
            _writer = new StreamWriter(path, true) { AutoFlush = true };
        }

        /// <summary>
        /// From now on every line that the source writes is appended to basePath/folder/fileName.
        /// </summary>
        public static void StartTracing(OMENEventSource source, string basePath, string folder, string fileName)
        {
            Directory.CreateDirectory(Path.Combine(basePath, folder));
            source.Listener = new OMENLogListener(Path.Combine(basePath, folder, fileName));
        }

        internal void Write(string level, string message)
        {
            lock (_writer)
            {
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            }
        }
    }
}
