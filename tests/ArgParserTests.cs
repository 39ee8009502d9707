/*
 * Checks how ArgParser turns slash switches into named properties. Each case builds a parser
 * straight from a token array and asserts on the resulting properties and on HasBadArgs. Only the
 * last case touches the file system: it creates a real temporary file so that IsInputValid has
 * something to find.
 */
using System.IO;
using Xunit;

namespace PDF2Printer.Tests
{
    /// <summary>
    /// The switches as Runner reads them through ArgParser.
    /// </summary>
    public class ArgParserTests
    {
        [Fact]
        public void SwitchesAreKeyedBySecondCharacterInEitherCase()
        {
            // Only the second letter counts, so /Destination sets Output just as /D would; /s and
            // /l versus /P and /T show that case doesn't matter.
            ArgParser args = new ArgParser(new[] {
                "/s", "in.pdf", "/Destination", "out.xps", "/c", "cfg", "/P", "printer", "/l", "logs", "/T", "Error" });

            Assert.Equal("in.pdf", args.Input);
            Assert.Equal("out.xps", args.Output);
            Assert.Equal("cfg", args.ConfigName);
            Assert.Equal("printer", args.PrinterName);
            Assert.Equal("logs", args.LogLocation);
            Assert.Equal("Error", args.LogType);
            Assert.False(args.HasBadArgs);
        }

        [Fact]
        public void RepeatedSwitchKeepsTheLastValue()
        {
            // The later /S overwrites the earlier value rather than being ignored.
            Assert.Equal("second.pdf", new ArgParser(new[] { "/S", "first.pdf", "/S", "second.pdf" }).Input);
        }

        [Fact]
        public void BadTokensAreFlaggedWhileParsingGoesOn()
        {
            // Three separate faults: a token without a slash, an unknown letter X, and a trailing
            // /D with no value after it.
            ArgParser notSwitch = new ArgParser(new[] { "stray", "/S", "a.pdf" });
            ArgParser unknown = new ArgParser(new[] { "/X", "/D", "b.xps" });
            ArgParser noValue = new ArgParser(new[] { "/S", "a.pdf", "/D" });

            // In each case the fault sets the flag, but the valid switches around it are still
            // applied.
            Assert.True(notSwitch.HasBadArgs);
            Assert.Equal("a.pdf", notSwitch.Input);
            Assert.True(unknown.HasBadArgs);
            Assert.Equal("b.xps", unknown.Output);
            Assert.True(noValue.HasBadArgs);
            Assert.Equal("a.pdf", noValue.Input);
            // The dangling /D leaves Output at an empty string, not null.
            Assert.Equal("", noValue.Output);
        }

        [Fact]
        public void InputIsValidOnlyWhenTheFileExists()
        {
            string existing = Path.GetTempFileName();

            Assert.True(new ArgParser(new[] { "/S", existing }).IsInputValid());
            // GetTempFileName has just made the base name unique, so the suffixed path should be
            // absent.
            Assert.False(new ArgParser(new[] { "/S", existing + ".missing" }).IsInputValid());
            File.Delete(existing);
        }
    }
}
