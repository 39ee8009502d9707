/*
 * Prints an XPS file to a Windows print queue with its own print ticket for each page.
 * CheckPrinter optionally selects the queue by name. GenerateTickets opens the file, refuses
 * documents whose job ticket denies printing, and queues one ticket per page in document order;
 * PrintXps reopens the file and writes it through an XpsDocumentWriter. During that write,
 * printTicketEventHandler hands out the queued tickets one per fixed page, and
 * printProgressEventHandler prints rising percentages. GenerateTickets must therefore run before
 * PrintXps. When no queue was selected, both fall back to one fixed queue name on the local
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Printing;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Xml;


namespace PDF2Printer
{
    public class XpsPrinter
    {
        /// <summary>
        /// Upper bound on the numeric PageMediaSizeName values tried in the media search.
        /// </summary>
        private const int LastMediaSizeNameValue = 170;

        /// <summary>
        /// Filled by GenerateTickets and drained from the front by printTicketEventHandler, so the
        /// ticket order must match the page order of the written sequence.
        /// </summary>
        private Queue<PrintTicket> m_pageTickets;
        private PrintQueue m_selectedPrintQueue;
        private XpsDocument m_xpsDoc;
        private int m_totalPages;
        private int m_pagesPrinted;
        private int m_previousPercent;

        public bool CheckPrinter(string printerName)
        {
            LocalPrintServer pServer = new LocalPrintServer();
            // Only local queues and connections to shared printers are searched.
            PrintQueueCollection printQueues = pServer.GetPrintQueues(new[] {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections });

            var enumerator = printQueues.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // The name comparison is exact and case-sensitive. The queue is then fetched
                // through a PrintServer for the server that hosts it.
                if (printerName == enumerator.Current.Name)
                {
                    PrintServer printServer =
                        new PrintServer(enumerator.Current.HostingPrintServer.Name);
                    m_selectedPrintQueue = printServer.GetPrintQueue(printerName);
                    return true;
                }
            }

            // When nothing matches, any earlier selection is left unchanged.
            return false;
        }

        public ErrorCode GenerateTickets(Uri xpsUri)
        {
            try
            {
                m_xpsDoc = new XpsDocument(xpsUri.LocalPath, FileAccess.Read);
                m_pageTickets = new Queue<PrintTicket>();

                FixedDocumentSequence fixedDocs = m_xpsDoc.GetFixedDocumentSequence();
                DocumentReferenceCollection docReferences = fixedDocs.References;

                // First check print permissions
                IXpsFixedDocumentSequenceReader seqReader = m_xpsDoc.FixedDocumentSequenceReader;
                // The sequence-level ticket carries the document's permissions. When the document
                // has no such ticket, the check is skipped and printing goes ahead.
                PrintTicket printTicket = seqReader.PrintTicket;
                if (printTicket != null)
                {
                    MemoryStream ticketStream = printTicket.GetXmlStream();

                    using (XmlReader ticketXml = XmlReader.Create(ticketStream))
                    {
                        bool foundJobPermissions = true;

                        // Each pass jumps to the next psf:ParameterInit and reads its first
                        // attribute, normally its name. The loop ends at "gg:JobPermissions" or at
                        // the end of the stream, and the latter means the ticket has no permission
                        // entry.
                        while (true)
                        {
                            ticketXml.ReadToFollowing("psf:ParameterInit");
                            ticketXml.MoveToFirstAttribute();
                            string parameterName = ticketXml.Value;

                            if (String.Equals(parameterName, "gg:JobPermissions"))
                            {
                                break;
                            }

                            if (ticketXml.EOF)
                            {
                                foundJobPermissions = false;
                                break;
                            }
                        }

                        if (foundJobPermissions)
                        {
                            ticketXml.ReadToFollowing("psf:Value");
                            int permissions = ticketXml.ReadElementContentAsInt();
                            // Tests bit 2. A value of 6 gives (6 & 4) >> 2 = 1, so printing is
                            // allowed; 8 gives 0, so printing is refused with PrintNotAllowed.
                            bool printingAllowed = ((permissions & 0x00000004) >> 2 == 1);

                            if (!printingAllowed)
                            {
                                Logger.Log("Error: Document has restricted permissions for printing.");
                                return ErrorCode.PrintNotAllowed;
                            }
                        }
                    }
                }

                // Falls back to a fixed queue name on the local server when CheckPrinter selected
                // none; PrintXps repeats the same fallback.
                if (m_selectedPrintQueue == null)
                {
                    LocalPrintServer ps = new LocalPrintServer();
                    m_selectedPrintQueue = ps.GetPrintQueue("DocuWorks Printer");
                }

                Logger.Log("Generating print tickets for each page...");

                // Create the page tickets based upon the dimentions of the pages
                var docRefEnum = docReferences.GetEnumerator();
                while (docRefEnum.MoveNext())
                {
                    if (docRefEnum.Current == null)
                    {
                        continue;
                    }
                
                    // Get Document from reference
                    PageContentCollection pages = docRefEnum.Current.GetDocument(false).Pages;

                    // Get PageContent from Document
                    var pageEnum = pages.GetEnumerator();
                    while (pageEnum.MoveNext())
                    {
                        if (pageEnum.Current == null)
                        {
                            continue;
                        }

                        // Child is null for a page that has not been loaded yet;
                        // GetPageRoot(false) loads it synchronously.
                        FixedPage child = pageEnum.Current.Child;

                        if (child == null)
                        {
                            child = pageEnum.Current.GetPageRoot(false);
                        }

                        // One ticket per page. It always gets an orientation (842 wide by 595 high
                        // gives Landscape, a square page gives Portrait) and gets a media size
                        // only when the search below finds a name.
                        PrintTicket pageTicket = new PrintTicket();
                        // The search starts at the first enum value and advances until a value
                        // offered by the printer is found.
                        PageMediaSizeName supportedMediaName = PageMediaSizeName.ISOA0;

                        // Remove unsupported media sizes
                        var mediaSizeIter = m_selectedPrintQueue.GetPrintCapabilities().PageMediaSizeCapability.GetEnumerator();
                        // This stops at the first size the printer offers. PageMediaSize is then
                        // built from it with the page's own width and height.
                        while ((int)supportedMediaName <= LastMediaSizeNameValue)
                        {
                            // mediaNotSupported stays true when a full scan of the capabilities
                            // finds no match for the current name, which moves the search on to
                            // the next name.
                            bool mediaNotSupported = true;
                            while (mediaSizeIter.MoveNext())
                            {
                                if (mediaSizeIter.Current.PageMediaSizeName.HasValue)
                                {
                                    PageMediaSizeName capabilityItem = mediaSizeIter.Current.PageMediaSizeName.Value;
                                    if (capabilityItem == supportedMediaName)
                                    {
                                        mediaNotSupported = false;
                                        break;
                                    }
                                }
                            }
                            if (!mediaNotSupported)
                            {
                                break;
                            }
                            // Past the bound the outer loop ends with no name found, and the check
                            // below then leaves the media size unset.
                            supportedMediaName++;
                            // The capability enumerator is reused for every candidate size, so it
                            // is rewound after each miss.
                            mediaSizeIter.Reset();
                        }

                        // Set the size of the page dependant on the supported size and width and height of the page
                        if ((int)supportedMediaName <= LastMediaSizeNameValue)
                        {
                            pageTicket.PageMediaSize = new PageMediaSize(supportedMediaName, child.Width, child.Height);
                        }
                        // Set the orientation of the page by checking if the width is smaller than the height
                        pageTicket.PageOrientation = child.Width > child.Height ? PageOrientation.Landscape : PageOrientation.Portrait;

                        // Add this ticket to the queue
                        m_pageTickets.Enqueue(pageTicket);
                    }
                }
                
                Logger.Log("Finished generating print tickets");
            }
            catch (Exception ex)
            {
                Logger.Log("Exception: " + ex.Message);
                return ErrorCode.TicketException;
            }
            finally
            {
                // Runs on every exit, including the PrintNotAllowed return and exceptions, so the
                // file is not left open. Any exception is reported as TicketException.
                if (m_xpsDoc != null)
                {
                    m_xpsDoc.Close();
                }
            }

            return ErrorCode.Success;
        }

        public ErrorCode PrintXps(Uri xpsUri, int totalPages)
        {
            // Stored for the progress handler; a value of 0 turns off percentage output.
            m_totalPages = totalPages;

            try
            {
                if (m_selectedPrintQueue == null)
                {
                    LocalPrintServer ps = new LocalPrintServer();
                    m_selectedPrintQueue = ps.GetPrintQueue("DocuWorks Printer");
                }

                // The writer targets the selected queue; nothing is sent until Write is called
                // below.
                XpsDocumentWriter xpsDocumentWriter = PrintQueue.CreateXpsDocumentWriter(m_selectedPrintQueue);

                Logger.Log("Sending document to " + m_selectedPrintQueue.Name + "...");

                // The document is reopened here because GenerateTickets closes its instance.
                m_xpsDoc = new XpsDocument(xpsUri.LocalPath, FileAccess.Read);
                FixedDocumentSequence fixedDocumentSequence = m_xpsDoc.GetFixedDocumentSequence();
                string xpsName = Path.GetFileNameWithoutExtension(xpsUri.LocalPath);

                // Make sure there are no invalid characters within the name
                for (int i = 0; i < xpsName.Length; i++)
                {
                    // For "1 q-a", the first character becomes "_", giving "_ q-a", and then the
                    // space and the hyphen become underscores, giving "__q_a". Replace swaps every
                    // copy of a character at once, and the length never changes, so i stays in
                    // range.
                    if (i == 0 && !Char.IsLetter(xpsName[i]) && xpsName[i] != '_')
                    {
                        xpsName = xpsName.Remove(0, 1);
                        xpsName = xpsName.Insert(0, "_");
                    }
                    else if (!Char.IsLetterOrDigit(xpsName[i]) && xpsName[i] != '_')
                    {
                        xpsName = xpsName.Replace(xpsName[i], '_');
                    }
                }

                fixedDocumentSequence.Name = xpsName;

                // Prepare event handlers for printing then write
                xpsDocumentWriter.WritingPrintTicketRequired +=
                    printTicketEventHandler;
                
                xpsDocumentWriter.WritingProgressChanged +=
                    printProgressEventHandler;
                
                // Write is synchronous: both handlers run during this call, and it returns once
                // the document has been handed to the queue.
                xpsDocumentWriter.Write(fixedDocumentSequence);

                Logger.Log("Document sent to the printer.");

                m_xpsDoc.Close();
            }
            catch (Exception ex)
            {
                // Any exception from the queue lookup, the opening of the file or the write is
                // reported as PrintException.
                Logger.Log("Exception: " + ex.Message);
                return ErrorCode.PrintException;
            }

            return ErrorCode.Success;
        }

        private void printTicketEventHandler(object sender, WritingPrintTicketRequiredEventArgs e)
        {
            // Each time a page is about to be sent from the queue
            // Check if the event handler is asking for a fixedpage ticket
            if (e.CurrentPrintTicketLevel != PrintTicketLevel.FixedPagePrintTicket || m_pageTickets == null || m_pageTickets.Count <= 0)
            {
                return;
            }

            // Set the event argument's print ticket to the queued page ticket
            e.CurrentPrintTicket = m_pageTickets.Dequeue();
        }

        private void printProgressEventHandler(object sender, WritingProgressChangedEventArgs e)
        {
            // Each progress event counts as one page, and the count is kept even when no total is
            // known.
            m_pagesPrinted++;

            if (m_totalPages <= 0)
            {
                return;
            }

            // With 4 pages in total, the events give 25, 50, 75 and 100. Any extra events are
            // capped at 100.
            int percentComplete = (int)(((float)m_pagesPrinted / m_totalPages) * 100);

            if (percentComplete > 100)
            {
                percentComplete = 100;
            }

            // Only increases are printed, so a capped 100 is printed once.
            if (percentComplete > m_previousPercent)
            {
                Console.WriteLine(percentComplete);
            }

            m_previousPercent = percentComplete;
        }
    }
}
