/*
 * Parses command-line switches of the form "/x value" into six string settings and a flag that
 * records any token it could not use. The constructor does all the work in one pass; the getters
 * and the Is...Valid checks only read the stored strings afterwards. Every setting starts as an
 * empty string, so an option that was not given reads as "" and never as null.
 */
using System.IO;

namespace PDF2Printer
{
    public class ArgParser
    {
        /// <summary>
        /// Each switch takes the next token as its value by advancing i, so a value is never read
        /// again as a switch. If a switch is repeated, the later value overwrites the earlier one.
        /// </summary>
        public ArgParser(string[] args)
        {
            m_input = "";
            m_output = "";
            m_configName = "";
            m_printerName = "";
            m_logLocation = "";
            m_logType = "";

            for (int i = 0; i < args.Length; i++)
            {
                // Tokens shorter than two characters, or not starting with '/', are flagged and
                // skipped. A stray value such as "a.pdf" without its switch ends up here.
                if (args[i].Length < 2 || !(args[i][0] == '/'))
                {
                    m_hasBadArgs = true;
                    continue;
                }

                // Only the character after '/' is examined, so "/source", "/s" and "/Sx" all
                // select the source option.
                char c = args[i][1];

                switch (c)
                {
                    case 'S':
                    case 's': // Source
                        // A switch given as the last token has no value to take, so the flag is
                        // set and the field keeps its empty default.
                        if (i + 1 == args.Length)
                        {
                            m_hasBadArgs = true;
                        }
                        else
                        {
                            m_input = args[++i];
                        }
                        break;
                    case 'D':
                    case 'd': // Destination
                        if (i + 1 == args.Length)
                        {
                            m_hasBadArgs = true;
                        }
                        else
                        {
                            m_output = args[++i];
                        }
                        break;
                    case 'C':
                    case 'c': // Config
                        if (i + 1 == args.Length)
                        {
                            m_hasBadArgs = true;
                        }
                        else
                        {
                            m_configName = args[++i];
                        }
                        break;
                    case 'P':
                    case 'p': // Printer
                        if (i + 1 == args.Length)
                        {
                            m_hasBadArgs = true;
                        }
                        else
                        {
                            m_printerName = args[++i];
                        }
                        break;
                    case 'L':
                    case 'l': // Log
                        if (i + 1 == args.Length)
                        {
                            m_hasBadArgs = true;
                        }
                        else
                        {
                            m_logLocation = args[++i];
                        }
                        break;
                    case 'T':
                    case 't': // Log type
                        if (i + 1 == args.Length)
                        {
                            m_hasBadArgs = true;
                        }
                        else
                        {
                            m_logType = args[++i];
                        }
                        break;
                    // Unknown letters are flagged, but the token after them is not consumed, so it
                    // is then checked as a switch of its own.
                    default:
                        m_hasBadArgs = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Only the input check touches the file system; the other checks just test for a non-empty
        /// value.
        /// </summary>
        public bool IsInputValid()
        {
            return Input.Length > 0 && File.Exists(Input);
        }

        public bool IsOutputValid()
        {
            return Output.Length > 0;
        }

        public bool IsConfigValid()
        {
            return ConfigName.Length > 0;
        }

        public bool IsLogLocationValid()
        {
            return LogLocation.Length > 0;
        }
        //
        // Getters
        //

        public string Input
        {
            get { return m_input; }
        }
        private readonly string m_input;

        public string Output
        {
            get { return m_output; }
        }
        private readonly string m_output;

        public string ConfigName
        {
            get { return m_configName; }
        }
        private readonly string m_configName;

        public string PrinterName
        {
            get { return m_printerName; }
        }
        private readonly string m_printerName;

        public string LogLocation
        {
            get { return m_logLocation; }
        }
        private readonly string m_logLocation;

        public string LogType
        {
            get { return m_logType; }
        }
        private readonly string m_logType;

        /// <summary>
        /// Runner only logs this flag and carries on, so unrecognised switches do not stop a run.
        /// </summary>
        public bool HasBadArgs
        {
            get { return m_hasBadArgs; }
        }
        private readonly bool m_hasBadArgs;
    }
}
