/*
 * Writes timestamped lines to one log file that the whole program shares through static state.
 * Init must run first: it picks a level from /T, builds a file name from the output name, a
 * timestamp and the process id, chooses a folder and opens the writer. Until Init succeeds, Log
 * and EndLog do nothing. EndLog closes the file and, at Error level, deletes it, so such a log
 * survives only when EndLog is never reached.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace PDF2Printer
{
    public static class Logger
    {
        private enum LogTypeEnum
        {
            Full,
            Error,
            None
        }

        private static readonly object logLock = new object();

        private static StreamWriter Writer;
        private static bool IsInitialised;
        private static LogTypeEnum LogType;
        private static string LogPath;

        public static ErrorCode Init(ArgParser args)
        {
            // Matching is exact and case-sensitive, and an empty or unknown value falls back to
            // Full. None returns before any file is opened, leaving IsInitialised false.
            if (args.LogType.Equals("Full"))
            {
                LogType = LogTypeEnum.Full;
            }
            else if (args.LogType.Equals("Error"))
            {
                LogType = LogTypeEnum.Error;
            }
            else if (args.LogType.Equals("None"))
            {
                LogType = LogTypeEnum.None;
                return ErrorCode.Success;
            }
            else
            {
                LogType = LogTypeEnum.Full;
            }

            // /////////////////////////////////////////////////////////// //
            // Format file name and path
            // /////////////////////////////////////////////////////////// //

            DateTime currDT = DateTime.Now;

            // Log name dependent
            string dateTime = currDT.Year.ToString(CultureInfo.InvariantCulture) + currDT.Month.ToString(CultureInfo.InvariantCulture) +
                              currDT.Day.ToString(CultureInfo.InvariantCulture);
            // The components are joined without separators or zero padding, so the length of the
            // stamp varies.
            dateTime += currDT.Hour.ToString(CultureInfo.InvariantCulture) + currDT.Minute.ToString(CultureInfo.InvariantCulture) + currDT.Second.ToString(CultureInfo.InvariantCulture);
            var processId = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);

            const string logExtension = ".log";

            string logFileName;

            if (args.IsOutputValid())
            {
                logFileName = Path.GetFileNameWithoutExtension(args.Output) + "-" + dateTime + "-" + processId + logExtension;
            }
            else
            {
                logFileName = "PDF2Printer-" + dateTime + "-" + processId + logExtension;
            }
            

            // /////////////////////////////////////////////////////////// //
            // Format path
            // /////////////////////////////////////////////////////////// //

            string logPath = "";

            // The folder comes from /L, otherwise from the output file's folder, otherwise from
            // the executable's folder when both give an empty path.
            if (args.IsLogLocationValid())
            {
                logPath = args.LogLocation;
            }
            else if (args.IsOutputValid())
            {
                logPath = Path.GetDirectoryName(args.Output);
            }

            if (string.IsNullOrEmpty(logPath))
            {
                Uri uri = new Uri(Assembly.GetExecutingAssembly().CodeBase, UriKind.RelativeOrAbsolute);
                logPath = Path.GetDirectoryName(uri.LocalPath) + "\\" + logFileName;
            }
            else
            {
                // A location ending in ".log" or ".txt" that is not an existing folder is taken as
                // a file name and refused with LogFileGiven. Init then returns without opening a
                // log.
                bool hasExt = HasPathGotExtension(logPath);

                if (hasExt)
                {
                    return ErrorCode.LogFileGiven;
                }

                logPath = logPath + "\\" + logFileName;
            }

            if (File.Exists(logPath))
            {
                File.Delete(logPath);
            }

            // Only a folder given by /L is created; the output file's folder is used as it is.
            if (args.IsLogLocationValid() && !Directory.Exists(args.LogLocation))
            {
                Directory.CreateDirectory(args.LogLocation);
            }

            Writer = File.CreateText(logPath);
            LogPath = logPath;
            Writer.WriteLine("Log file created on {0}", DateTime.Now.ToLongDateString());
            Writer.WriteLine();
            Writer.Flush();
            IsInitialised = true;

            return ErrorCode.Success;
        }

        private static bool HasPathGotExtension(string logFile)
        {
            string extension = Path.GetExtension(logFile);

            // An existing directory is never treated as a file, even one with a dotted name such
            // as "logs.txt".
            if (Directory.Exists(logFile))
            {
                return false;
            }

            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            // The comparison is case-sensitive, so ".LOG" does not count as an extension here.
            return extension.Equals(".log") || extension.Equals(".txt");
        }

        public static void Log(string message)
        {
            if (!IsInitialised || LogType == LogTypeEnum.None)
            {
                return;
            }

            // The lock keeps lines whole when the converter's output handler and the main thread
            // log at the same time. Each line is flushed so it is on disk even after an abrupt
            // exit.
            lock (logLock)
            {
                Writer.Write("{0}: ", DateTime.Now.ToLongTimeString());
                Writer.Write(message);
                Writer.WriteLine();
                Writer.Flush();
            }
        }

        public static void EndLog()
        {
            if (!IsInitialised || LogType == LogTypeEnum.None)
            {
                return;
            }

            Writer.Close();

            // At Error level the log is deleted whenever EndLog is reached, and Runner calls
            // EndLog only after a successful print.
            if (LogType == LogTypeEnum.Error)
            {
                File.Delete(LogPath);
            }
        }
    }
}
