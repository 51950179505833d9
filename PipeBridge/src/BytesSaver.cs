using System;
using System.IO;

namespace PipeBridge
{
    public static class BytesSaver
    {
        /// <summary>
        /// Writes all bytes to the specified path, creating directories if needed.
        /// Returns the absolute path of the written file.
        /// </summary>
        public static string SaveBytes(byte[] data, string outPath)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (string.IsNullOrWhiteSpace(outPath))
                throw new ArgumentException("outPath is null/empty.");

            // GetDirectoryName returns null or empty for a bare file name, and in that case the
            // file goes to the current directory without creating anything.
            var dir = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllBytes(outPath, data);
            // Returns the absolute path resolved against the current directory at this moment, so
            // it matches the file just written.
            return Path.GetFullPath(outPath);
        }
    }
}
