using System;
using System.Globalization;
using System.IO;

namespace PipeBridge
{
    /// <summary>
    /// The 3ds Max plug-in's log: one line per entry (time, level, source, message and any
    /// exception) appended to %LOCALAPPDATA%\RalroVel\3dsMaxPlugin\PipeBridge.log. It is called
    /// from background threads' catch blocks, so it serialises writes and never throws.
    /// </summary>
    public static class PluginLogService3ds
    {
        private static readonly object Sync = new object();

        private static readonly string LogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalroVel",
            "3dsMaxPlugin",
            "PipeBridge.log");

        public static void Info(string source, string message)
        {
            Write("INFO", source, message, null);
        }

        public static void Write(string level, string source, string message, Exception ex)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + level + "] " + source + ": " + message
                + (ex == null ? string.Empty : Environment.NewLine + ex)
                + Environment.NewLine;
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line);
                }
            }
            catch
            {
                // A log that cannot be written must not end the 3ds Max session.
            }
        }
    }
}
