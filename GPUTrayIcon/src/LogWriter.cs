using System;
using System.IO;

namespace GPUTrayIcon
{
    /// <summary>
    /// Appends one line per call to GPUTweak.log in the program's own folder: the time, the level,
    /// the category, the function and the message. Like the installer's write_file, any IO failure
    /// is swallowed, so logging never stops the program.
    /// </summary>
    public class LogWriter<T>
    {
        public static void log_info(string message, string function)
        {
            LogWriter.write_line("INFO", typeof(T).Name, function, message);
        }

        public static void log_error(string message, int errorCode, string function)
        {
            LogWriter.write_line("ERROR", typeof(T).Name, function, string.Format("{0} (0x{1:X8})", message, errorCode));
        }
    }

    /// <summary>
    /// The one log file and its lock, shared by every LogWriter category.
    /// </summary>
    public class LogWriter
    {
        static readonly string _logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GPUTweak.log");
        static readonly object _syncRoot = new object();

        internal static void write_line(string level, string category, string function, string message)
        {
            try
            {
                lock (_syncRoot)
                {
                    File.AppendAllText(_logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}.{3}: {4}{5}",
                        DateTime.Now, level, category, function, message, Environment.NewLine));
                }
            }
            catch
            { }
        }
    }

    /// <summary>
    /// Log categories only.
    /// </summary>
    public class MainWindowMaster
    {
    }

    public class MainWindow
    {
    }
} //namespace GPUTrayIcon
