/*
 * Runs real PDF conversions through EdlController and checks the result code, the written file,
 * the page count and the printed progress. Each test instance gets its own random output path
 * under temp, and Dispose deletes it whether or not a conversion wrote it. The constructor
 * re-initialises the static Logger with /T None before any job runs, so these runs need no log
 * folder. The Args helper turns a source path into /S and /D switches and appends any extra
 * switches.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PDF2Printer.Tests
{
    /// <summary>
    /// The conversion through EdlController and the converter in EDL/ beside the program.
    /// </summary>
    public class EdlControllerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so no two tests share this file.
        /// </summary>
        private readonly string m_output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xps");

        public EdlControllerTests()
        {
            // An earlier test may have closed the log; this run writes none.
            Logger.Init(new ArgParser(new[] { "/T", "None" }));
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file was never written.
            File.Delete(m_output);
        }

        private ArgParser Args(string source, params string[] more)
        {
            // The source is made absolute here; the relative-path test below passes both paths
            // unchanged instead.
            return new ArgParser(new[] { "/S", Path.GetFullPath(source), "/D", m_output }.Concat(more).ToArray());
        }

        [Fact]
        public void ConvertsPdfToXpsWithPageCountAndProgress()
        {
            EdlController edl = new EdlController();
            TextWriter stdout = Console.Out;
            StringWriter printed = new StringWriter();
            // Progress goes to stdout, so it is captured; the finally restores the real writer
            // even if RunJob throws.
            Console.SetOut(printed);
            ErrorCode result;
            try
            {
                result = edl.RunJob(Args("two-pages.pdf"));
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Equal(ErrorCode.Success, result);
            Assert.True(File.Exists(m_output));
            Assert.Equal(2, edl.GetTotalPages());
            // One progress line per finished page: 1 of 2 prints 50, 2 of 2 prints 100. Splitting
            // on both CR and LF and dropping empty entries works with either line-ending style.
            Assert.Equal(new[] { "50", "100" },
                printed.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void RelativePathsAreTakenFromTheCurrentFolder()
        {
            string output = Path.GetRandomFileName() + ".xps";

            ErrorCode result = new EdlController().RunJob(new ArgParser(new[] { "/S", "two-pages.pdf", "/D", output }));
            bool written = File.Exists(output);
            // The file is deleted before the asserts, so a failing assert doesn't leave it in the
            // working folder.
            File.Delete(output);

            Assert.Equal(ErrorCode.Success, result);
            Assert.True(written);
        }

        [Fact]
        public void MissingConfigurationIsRefused()
        {
            // /C names a configuration that shouldn't exist, so the job stops with MissingConfig.
            Assert.Equal(ErrorCode.MissingConfig, new EdlController().RunJob(Args("two-pages.pdf", "/C", "absent")));
        }

        [Fact]
        public void ConverterFailureIsPassedOn()
        {
            string notPdf = Path.GetTempFileName();
            File.WriteAllText(notPdf, "not a PDF");

            ErrorCode result = new EdlController().RunJob(Args(notPdf));
            File.Delete(notPdf);

            // Text in a temporary file makes the converter fail. RunJob must pass that failure's
            // own code on, not success and not EdlException.
            Assert.NotEqual(ErrorCode.Success, result);
            Assert.NotEqual(ErrorCode.EdlException, result);
        }
    }
}
