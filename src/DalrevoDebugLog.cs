using System;
using System.IO;

namespace tormemex.WebSocket
{
    public static class DalrevoDebugLog
    {
        private static readonly object _writeLock = new object();

        public static void Write(string tag, string message)
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var tempDir = Path.Combine(appData, "Autodesk", "Revit", "Addins", "DalrevoTemp");
                Directory.CreateDirectory(tempDir);

                lock (_writeLock)
                {
                    File.AppendAllText(Path.Combine(tempDir, "debug.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{tag}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
