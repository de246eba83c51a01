using System;
using System.IO;
using System.Reflection;

namespace Model.Logging
{
    public class FileLogger : ILogTarget
    {
        private readonly string _path;

        public FileLogger(string path)
        {
            _path = path;
        }

        public void LogMessage(string message)
        {
            try
            {
                // Runs before the append so a new or just-rotated file starts with the header
                // block; AppendAllText alone would create it without one.
                CheckForNewFile();
                File.AppendAllText(_path, message + Environment.NewLine);
                CheckLogFileSize();
            }
            catch
            {
                // do not write errors about writing to the log file because if the log file is corrupt,
                // then we get stuck in an unending loop writing to the log file.
            }
        }

        private void CheckForNewFile()
        {
            if (!File.Exists(_path))
            {
                File.AppendAllLines(_path, new[]
                {
                    "Print Distributor Log",
                    $"Version: {Assembly.GetExecutingAssembly().GetName().Version}",
                    ""
                });
            }
        }

        private void CheckLogFileSize()
        {
            var file = new FileInfo(_path);
            // Rotation runs after the write, so the file can pass the 10,000,000-byte limit by one
            // message. Only one .bak generation is kept, and any older one is deleted.
            if (file.Length > 10 * 1000 * 1000)  // 10 MB
            {
                var backupFile = _path + ".bak";
                if (File.Exists(backupFile))
                {
                    File.Delete(backupFile);
                }
                File.Move(_path, backupFile);
            }
        }
    }
}
