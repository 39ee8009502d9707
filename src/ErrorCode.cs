namespace PDF2Printer
{
    /// <summary>
    /// These values are the process exit codes. The converter's own exit code is cast into this
    /// enum too, so its values must not be confused with these.
    /// </summary>
    public enum ErrorCode
    {
        Success         = 0,            // OK

        FileNotFound    = 4,            // Equals to the previous thrown error
        /// <summary>
        /// The values 0xBB8 to 0xBBE equal 3000 to 3006 in decimal.
        /// </summary>
        TooFewArgs      = 0xBB8,        // Length argument is lower than 4
        SourceNotPdf    = 0xBB9,        // Source is not PDF extension
        DestNotXps      = 0xBBA,        // Destination is not XPS extension
        DestExists      = 0xBBB,        // Destination already exists
        MissingConfig   = 0xBBC,        // Configuration has no been cloned into EDL directory
        LogFileGiven    = 0xBBD,        // Log file has been specified
        JobAborted      = 0xBBE,        // The client/job has been cancelled

        EdlException    = 0xC1C,        // Exception within EdlController
        EdlCoreFiles    = 0xC1D,        // Neccesary EDL files don't exist
        EdlFailStart    = 0xC1E,        // EDL Failed to start

        TicketException = 0xC80,        // Exception within overall XpsPrinter
        PrintException  = 0xC81,        // Exception within when writing to printer
        InvalidPrinter  = 0xC82,        // Specified printer has not been found
        PrintNotAllowed = 0xC83,        // Document does not have print permissions
    }
}
