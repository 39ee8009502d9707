/*
 * Drives one conversion-and-print run and returns an ErrorCode that becomes the exit code. Run
 * parses arguments, starts logging, validates source and destination, and starts a background
 * watcher for a named cancel event. It then optionally resolves the printer, converts with
 * EdlController, and builds page tickets and prints through XpsPrinter, stopping at the first
 * failure. The watcher shares the EdlController instance, so it can cancel a running conversion
 * and end the process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace PDF2Printer
{
    public class Runner
    {
        private XpsPrinter Printer = new XpsPrinter();
        private EdlController Edl = new EdlController();

        public ErrorCode Run(string[] args)
        {
            // /////////////////////////////////////////////////////////
            // Arguments
            // /////////////////////////////////////////////////////////
            bool badArgs = args.Length < 4;
            // The argument count is tested before parsing but acted on after the logger starts, so
            // even this failure is logged. Fewer than four tokens cannot hold both "/S file" and
            // "/D file".
            ArgParser argParser = new ArgParser(args);

            // Initialise logger
            var retLogger = Logger.Init(argParser);
            // If the logger refused its location, nothing is open, so this message is not
            // recorded; the code is still returned.
            if (retLogger != ErrorCode.Success) {
                Logger.Log("Application exited with code " + ((int)retLogger));
                return retLogger;
            }

            // Check enough arguments are passed
            if (badArgs)
            {
                Logger.Log("Error: " + args.Length.ToString(CultureInfo.InvariantCulture) + " argument(s) specified. Source and destination file names required.");
                return ErrorCode.TooFewArgs;
            }

            // Check for bad arguments
            if (argParser.HasBadArgs)
            {
                Logger.Log("Some of the arguments provided were not recognised");
            }

            // Check the input file is a pdf
            if (!string.Equals(Path.GetExtension(argParser.Input).ToLower(), ".pdf"))
            {
                Logger.Log("Error: Source file does not have PDF extension.");
                return ErrorCode.SourceNotPdf;
            }

            // Check the output file is an xps
            if (!string.Equals(Path.GetExtension(argParser.Output).ToLower(), ".xps"))
            {
                Logger.Log("Error: Destination file does not have XPS extension.");
                return ErrorCode.DestNotXps;
            }

            // Check if the input file exists
            if (!argParser.IsInputValid())
            {
                // Existence is checked only after both extension checks, so a missing "x.txt"
                // reports SourceNotPdf rather than FileNotFound.
                Logger.Log("Error: Input file does not exist");
                return ErrorCode.FileNotFound;
            }

            // Check if the output file already exists
            if (File.Exists(argParser.Output))
            {
                Logger.Log("Error: Destination file already exists.");
                return ErrorCode.DestExists;
            }

            // Setup thread to check for cancelling signal
            Thread waitThread = new Thread(WaitForCloseSignal) { IsBackground = true };
            // The watcher is started before the printer lookup, so a cancel signal is seen during
            // conversion and printing. As a background thread, it does not keep the process alive.
            waitThread.Start();

            // Check if printer is valid
            if (argParser.PrinterName.Length > 0)
            {
                // This check runs only when /P was given; otherwise no queue is chosen here and
                // XpsPrinter falls back to its own default queue.
                if (!Printer.CheckPrinter(argParser.PrinterName))
                {
                    Logger.Log("Specified printer not found");
                    return ErrorCode.InvalidPrinter;
                }
            }

            

            // /////////////////////////////////////////////////////////
            // Convert Pdf to Xps
            // /////////////////////////////////////////////////////////
            var retEdl = Edl.RunJob(argParser);
            if (retEdl != ErrorCode.Success)
            {
                Logger.Log("Application exited with code " + ((int)retEdl));
                return retEdl;
            }

            // /////////////////////////////////////////////////////////
            // Print Xps
            // PDF2Printer
            // /////////////////////////////////////////////////////////
            var xpsUri = new Uri(Path.GetFullPath(argParser.Output), UriKind.Absolute);

            // Tickets are built from the converted file before printing, because PrintXps consumes
            // them in page order.
            var retTicket = Printer.GenerateTickets(xpsUri);
            if (retTicket != ErrorCode.Success)
            {
                Logger.Log("Application exited with code " + ((int)retTicket));
                return retTicket;
            }

            // The page count parsed from the converter's output drives the print percentages; a
            // count of 0 turns them off.
            var retPrint = Printer.PrintXps(xpsUri, Edl.GetTotalPages());

            Logger.Log("Application exited with code " + ((int)retPrint));

            // Close waitThread if it is still active
            if (waitThread.IsAlive)
            {
                // A watcher that is still waiting is stopped, so it can no longer end the process
                // after the run has finished.
                waitThread.Abort();
            }

            // EndLog runs only on success. After a failure the log stays open and, at Error level,
            // is kept.
            if (retPrint == ErrorCode.Success)
            {
                Logger.EndLog();
            }
            return retPrint;
        }

        /// <summary>
        /// Tries the "Global\" name first, then the "Local\" one, and waits without a timeout on
        /// whichever exists. On a signal it cancels the conversion and exits the whole process with
        /// JobAborted. If neither event exists, the thread ends and the run cannot be cancelled.
        /// </summary>
        private void WaitForCloseSignal()
        {
            // Open a cancel signal event  
            try
            {
                EventWaitHandle cancelWaitHandle =
                    EventWaitHandle.OpenExisting(@"Global\PDF2PrinterCloseSignal");
                cancelWaitHandle.WaitOne();
                Edl.CancelJob();
                Logger.Log("Job has been aborted.");
                Environment.Exit((int)ErrorCode.JobAborted);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Logger.Log("Global signal not present.");

                try
                {
                    EventWaitHandle cancelWaitHandle =
                        EventWaitHandle.OpenExisting(@"Local\PDF2PrinterCloseSignal");
                    Logger.Log("Local signal *is* present.");
                    cancelWaitHandle.WaitOne();
                    Edl.CancelJob();
                    Logger.Log("Job has been aborted.");
                    Environment.Exit((int)ErrorCode.JobAborted);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    Logger.Log("Local signal not present.");
                }
            }
        }
    }
}
