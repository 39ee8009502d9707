/*
 * Runs the converter program found in an "EDL" folder beside the executable to turn the input file
 * into the output file, and reports its progress. RunJob checks that the chosen configuration
 * files and core converter files exist, builds a quoted key=value argument line, starts the
 * converter with redirected output and blocks until it exits, returning its exit code as an
 * ErrorCode. While it runs, standard output lines arrive on another thread in
 * standardOutEventHandler, which records the page total and prints rising percentages. CancelJob,
 * called from another thread, sets a named event and releases the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace PDF2Printer
{
    public class EdlController
    {
        private static readonly Random random = new Random();

        private Process m_process;
        /// <summary>
        /// Named "Local\AbortJobSignal" and created in RunJob before the process starts. It is a
        /// manual-reset event, so once CancelJob sets it, it stays signalled.
        /// </summary>
        private EventWaitHandle m_abortJobSignal;
        /// <summary>
        /// Set from the converter's "job ... has N pages" line and stays 0 until such a line is
        /// seen; 0 turns off percentage output here and in XpsPrinter.
        /// </summary>
        private int m_totalPages;
        private int m_previousPercent;

        public ErrorCode RunJob(ArgParser args)
        {
            try
            {
                // CodeBase is a file URI; going through Uri.LocalPath yields an ordinary local
                // path to the assembly's folder.
                Uri uri = new Uri(Assembly.GetExecutingAssembly().CodeBase, UriKind.RelativeOrAbsolute);
                var workingDir = Path.Combine(Path.GetDirectoryName(uri.LocalPath) ?? ".", "EDL");

                var edlFileName = Path.Combine(workingDir, "EDLConverter.exe");
                var ripDll = Path.Combine(workingDir, "corerip");
                var outputDll = Path.Combine(workingDir, "edlpspdfout");

                // Global Directory setup
                // Font Resource
                string fontResourceDir =
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"TalviTec\PDF2Printer\Fonts");
                Directory.CreateDirectory(fontResourceDir);

                // /////////////////////////////////////////////////////////
                // Create start info and add parameters
                // /////////////////////////////////////////////////////////
                ProcessStartInfo startInfo = new ProcessStartInfo {FileName = edlFileName};
                StringBuilder edlParams = new StringBuilder();

                string config;

                // "pdf2xps" is used when /C was not given. Either name must match a pair of files,
                // "<name>.ppl" and "<name>-jt.xml", in the EDL folder.
                if (args.IsConfigValid())
                {
                    config = args.ConfigName;
                    Logger.Log("Configuration set to " + args.ConfigName);
                }
                else
                {
                    config = "pdf2xps";
                    Logger.Log("No custom configuration set. Defaulting to pdf2xps.");
                }

                // NOTE: May fail if defaults slightly differ between configurations (e.g. page-size differ)
                var configPath = Path.Combine(workingDir, config);
                if (!(File.Exists(configPath + ".ppl") && File.Exists(configPath + "-jt.xml")))
                {
                    Logger.Log("Error: Configuration files missing.");
                    return ErrorCode.MissingConfig;
                }

                // Check if core components are there
                if (!(File.Exists(edlFileName) && File.Exists(ripDll + ".dll") && File.Exists(outputDll + ".dll")))
                {
                    Logger.Log("Error: Core EDL files missing.");
                    return ErrorCode.EdlCoreFiles;
                }

                // Builds an 8-character name from the 36-character alphabet, giving for example
                // "edltmp-q7k2m0za". It is passed on as given, not as a full path.
                string tempNameAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
                char[] tempNameChars = new char[8];
                for (int i = 0; i < tempNameChars.Length; i++)
                {
                    tempNameChars[i] = tempNameAlphabet[random.Next(tempNameAlphabet.Length)];
                }
                const string tempFolderPrefix = "edltmp-";
                string tempDir = tempFolderPrefix + new string(tempNameChars);

                edlParams.AppendFormat("pipeline=\"{0}.ppl\" ",
                    configPath);
                edlParams.AppendFormat("jobticket=\"{0}-jt.xml\" ",
                    configPath);
                edlParams.AppendFormat("ripdll=\"{0}\" ",
                    ripDll);
                edlParams.AppendFormat("edlpspdfoutdll=\"{0}\" ",
                    outputDll);
                // The converter runs in the EDL folder, so relative paths are resolved here first.
                edlParams.AppendFormat("inputfile=\"{0}\" ",
                    Path.GetFullPath(args.Input));
                edlParams.AppendFormat("outputfile=\"{0}\" ",
                    Path.GetFullPath(args.Output));
                edlParams.AppendFormat("temp=\"{0}\" ",
                    tempDir);
                // Passes 0 when a "fontmap" file is already present in the font folder, and 1
                // otherwise.
                edlParams.AppendFormat("autoupdatesystemfontmap={0} ",
                    File.Exists(Path.Combine(fontResourceDir, "fontmap")) ? 0 : 1);
                edlParams.AppendFormat("fontresourcedir=\"{0}\" ",
                    fontResourceDir);
                edlParams.AppendFormat("reportprogress=true ");
                edlParams.AppendFormat("allowpermissionflags=0x804");

                startInfo.Arguments = edlParams.ToString();

                startInfo.WorkingDirectory = workingDir;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                // Prepare signal to cancel job via an event waiting thread
                m_abortJobSignal = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\AbortJobSignal");

                // /////////////////////////////////////////////////////////
                // Start EDLConverter
                // /////////////////////////////////////////////////////////
                var ret = StartEdl(startInfo);
                if (ret != ErrorCode.Success)
                {
                    return ret;
                }

                // Start to read the standard output (for EDL's progress), and drain the standard
                // error so the converter never blocks on a full pipe.
                m_process.BeginOutputReadLine();
                m_process.BeginErrorReadLine();
                // WaitForExit has no timeout and blocks this thread until the converter ends;
                // cancellation comes only through CancelJob on the watcher thread.
                m_process.WaitForExit();

                Logger.Log("EDL finished converting.");
                // The converter's exit code is reused directly as an ErrorCode. 0 maps to Success,
                // and any other value is handed back to Runner unchanged, even one with no named
                // member.
                var returnValue = (ErrorCode)m_process.ExitCode;
                m_process.Close();

                return returnValue;
            }
            catch (Exception ex)
            {
                // Any exception while locating files or starting the process, for example when the
                // converter cannot be launched, is reported as EdlException.
                Logger.Log("Exception: " + ex.Message);
                return ErrorCode.EdlException;
            }
        }

        private ErrorCode StartEdl(ProcessStartInfo startInfo)
        {
            // The handler is attached before the process starts, so it is in place when RunJob
            // begins asynchronous reading.
            m_process = new Process { StartInfo = startInfo };
            m_process.OutputDataReceived += standardOutEventHandler;
            Logger.Log("Executing EDLConverter...");

            // Start the process, if it fails then return to the user
            bool processStarted = m_process.Start();

            if (!processStarted)
            {
                Logger.Log("Error: EDLConverter failed to start.");
                return ErrorCode.EdlFailStart;
            }

            return ErrorCode.Success;
        }

        private void standardOutEventHandler(object sender, DataReceivedEventArgs e)
        {
            string line = e.Data;

            if (line == null)
            {
                return;
            }

            // Log 'progress' lines
            if (line.Contains("progress"))
            {
                // Get number of pages
                if (line.Contains("job"))
                {
                    // For "progress: job has 12 pages", the number lies between "has " and "
                    // page", giving "12". When the markers are not in that order, the length check
                    // skips parsing.
                    var pageStartIndex = line.IndexOf("has ", StringComparison.Ordinal) + 4;
                    var pageEndIndex = line.IndexOf(" page", StringComparison.Ordinal);

                    if (pageEndIndex - pageStartIndex >= 0)
                    {
                        m_totalPages = Int32.Parse(line.Substring(pageStartIndex, pageEndIndex - pageStartIndex));
                    }
                }
                // Print progress %
                else if (m_totalPages > 0)
                {
                    // Later progress lines carry the pages done between "(" and " page". For "(3
                    // pages" with 12 in total, 3/12*100 gives 25, which is printed as "25".
                    var pageStartIndex = line.IndexOf('(') + 1;
                    var pageEndIndex = line.IndexOf(" page", StringComparison.Ordinal);
                    
                    if (pageEndIndex - pageStartIndex >= 0)
                    {
                        int pagesDone = Int32.Parse(line.Substring(pageStartIndex, pageEndIndex - pageStartIndex));
                        int percentCompleted =
                            (int)(((float)pagesDone / m_totalPages) * 100);

                        // Only a rise is printed, so repeated lines for the same count print
                        // nothing. The float product is truncated, so 1 page of 3 prints 33.
                        if (percentCompleted > m_previousPercent)
                        {
                            Console.WriteLine(percentCompleted);
                        }

                        m_previousPercent = percentCompleted;
                    }
                }
            }

            Logger.Log(line);
        }

        public void CancelJob()
        {
            // There is nothing to cancel before the converter has started. The abort event is
            // created before the process, so it exists whenever this check passes.
            if (m_process == null)
                return;

            // Signal EDL to abort and release the process
            m_abortJobSignal.Set();
            // Close frees this object's handle to the process; it does not end the converter
            // itself.
            m_process.Close();
        }

        public int GetTotalPages()
        {
            return m_totalPages;
        }
    }
}
