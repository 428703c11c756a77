using System;
using System.IO;
using System.Text;
using System.Threading;

namespace AI.Common.Log
{
    /// <summary>
    /// Process-wide log. Messages go to Logs/yyyyMMdd.log under the application folder while
    /// EnableLogWrite is set; images go to DebugImages/ as binary PPM files while
    /// EnableDebugImageWrite is set.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object _fileLocker = new object();
        /// <summary>
        /// One counter for all names. Interlocked gives concurrent saves distinct numbers.
        /// </summary>
        private static int _imageCount = 0;

        public static bool EnableLogWrite { get; set; }
        public static bool EnableDebugImageWrite { get; set; }

        public static void InfoLog(params string[] msg)
        {
            Write("INFO", msg);
        }

        public static void WarnLog(params string[] msg)
        {
            Write("WARN", msg);
        }

        public static void ErrorLog(params string[] msg)
        {
            Write("ERROR", msg);
        }

        /// <summary>
        /// Writes the image as DebugImages/{name}_{n}.ppm, n counting the saved images.
        /// </summary>
        public static void SaveDebugImages(RawImage image, string name)
        {
            if (!EnableDebugImageWrite || image == null)
            {
                return;
            }
            // P6 stores three bytes per pixel, so other colour types are converted first.
            var rgb = image.ColorType == EnumColorType.Rgb ? image : image.Clone(EnumColorType.Rgb);
            string directory = Path.Combine(AppContext.BaseDirectory, "DebugImages");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, $"{name}_{Interlocked.Increment(ref _imageCount)}.ppm");
            using (var stream = File.Create(path))
            {
                byte[] header = Encoding.ASCII.GetBytes($"P6\n{rgb.Width} {rgb.Height}\n255\n");
                stream.Write(header, 0, header.Length);
                // P6 expects exactly Width * Height * 3 bytes after the header.
                stream.Write(rgb.DataBuffer, 0, rgb.ByteCount);
            }
        }

        private static void Write(string level, string[] msg)
        {
            if (!EnableLogWrite)
            {
                return;
            }
            string directory = Path.Combine(AppContext.BaseDirectory, "Logs");
            // The time is read outside the lock and again for the file name, so a line written
            // near midnight can carry the previous day's time in the next day's file.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {string.Join(" ", msg)}{Environment.NewLine}";
            // Serialises appends within this process only.
            lock (_fileLocker)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, $"{DateTime.Now:yyyyMMdd}.log"), line);
            }
        }
    }
}
