using System;

namespace PDF2Printer
{
    /// <summary>
    /// Entry point. The process exit code is the ErrorCode value returned by Runner.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Convert a Pdf to Xps to then spool to a printer
        /// ///////////////////////////////////////////////////////////
        /// Currently 'works' for most Pdfs, however only some supported printing
        /// ///////////////////////////////////////////////////////////
        /// 13-10-2014
        /// 1. Check if file exists
        /// 2. Check if file has given parameters
        /// 2.1. Set global variables
        /// 3. Set up an EDLController
        /// 4. Run EDLController to convert Pdf to Xps
        /// 5. Set up an XpsPrinter
        /// 6. Generate Page Tickets for each page within Xps
        /// 6.1. Query printer capabilities for supported paper sizes
        /// 7. Print xps
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Runner runner = new Runner();
            return (int)runner.Run(args);
        }
    }
}
