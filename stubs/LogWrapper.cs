// Stand-in for the product's logging library (namespace LogWrapper): appends "time LEVEL text" lines to
// usmtutils.log in the logs folder of the application folder.
using System;
using System.IO;

namespace LogWrapper
{
    public static class Logger
    {
        private static readonly object _locker = new object();

        public static string GetLogBasePath()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Debug(string text) { Write("DEBUG", text); }
        public static void Info(string text) { Write("INFO", text); }
        public static void Warn(string text) { Write("WARN", text); }
        public static void Error(string text) { Write("ERROR", text); }
        public static void Fatal(string text) { Write("FATAL", text); }

        public static void ErrorIf(bool condition, string text)
        {
            if (condition)
            {
                Error(text);
            }
        }

        public static void FatalIf(bool condition, string text)
        {
            if (condition)
            {
                Fatal(text);
            }
        }

        private static void Write(string level, string text)
        {
            lock (_locker)
            {
                File.AppendAllText(Path.Combine(GetLogBasePath(), "usmtutils.log"), $"{DateTime.Now:O} {level} {text}{Environment.NewLine}");
            }
        }
    }
}
