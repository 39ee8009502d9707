/*
 * Checks where Logger.Init puts the run's log and what each /T level keeps of it. Each test points
 * /L at its own random folder under temp, and Dispose removes that folder recursively if anything
 * created it. Each test initialises, logs, and calls EndLog before looking at the folder, because
 * the logger is static state that other test classes also use.
 */
using System;
using System.IO;
using Xunit;

// Logger is static and EdlController logs through it, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDF2Printer.Tests
{
    /// <summary>
    /// The run's log: where Logger.Init puts it, and what /T keeps.
    /// </summary>
    public class LoggerTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            if (Directory.Exists(m_dir))
            {
                Directory.Delete(m_dir, true);
            }
        }

        private ErrorCode Init(string logType)
        {
            // /D gives the name the log file is built from; no report.xps is ever written.
            return Logger.Init(new ArgParser(new[] { "/D", Path.Combine(Path.GetTempPath(), "report.xps"), "/L", m_dir, "/T", logType }));
        }

        [Fact]
        public void NoneWritesNoFile()
        {
            Assert.Equal(ErrorCode.Success, Init("None"));
            Logger.Log("unseen");
            Logger.EndLog();

            // With None, not even the folder is created.
            Assert.False(Directory.Exists(m_dir));
        }

        [Fact]
        public void LogFileGivenAsLocationIsRefused()
        {
            // A location ending in .log or .txt is taken as a file, not a folder, and is refused.
            Assert.Equal(ErrorCode.LogFileGiven, Logger.Init(new ArgParser(new[] { "/L", m_dir + ".log" })));
            Assert.Equal(ErrorCode.LogFileGiven, Logger.Init(new ArgParser(new[] { "/L", m_dir + ".txt" })));
        }

        [Fact]
        public void FullMakesTheFolderAndKeepsTheLog()
        {
            Assert.Equal(ErrorCode.Success, Init("Full"));
            Logger.Log("first line");
            Logger.EndLog();

            string[] logs = Directory.GetFiles(m_dir);
            Assert.Single(logs);
            // The expected name is the output's base name, a run of digits, and the process id, as
            // in report-<digits>-<pid>.log.
            Assert.Matches(@"^report-\d+-" + System.Diagnostics.Process.GetCurrentProcess().Id + @"\.log$",
                Path.GetFileName(logs[0]));
            Assert.Contains("first line", File.ReadAllText(logs[0]));
        }

        [Fact]
        public void ErrorDeletesTheLogAtEndLog()
        {
            Assert.Equal(ErrorCode.Success, Init("Error"));
            Logger.Log("line");
            // With Error, the file exists while logging goes on; EndLog then removes it.
            Assert.Single(Directory.GetFiles(m_dir));

            Logger.EndLog();
            Assert.Empty(Directory.GetFiles(m_dir));
        }
    }
}
