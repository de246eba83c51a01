using System;
using System.IO;

namespace Model
{
    /// <summary>
    /// A temporary file name, whose file is deleted on dispose.
    /// </summary>
    public sealed class TemporaryFile : IDisposable
    {
        public string Path { get; } = System.IO.Path.GetTempFileName();

        public void Dispose()
        {
            if (File.Exists(Path))
                File.Delete(Path);
        }
    }
}
