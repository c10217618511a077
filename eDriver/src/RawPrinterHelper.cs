/*
 * Opens the named printer, wraps the text in one RAW document of one page and writes it. It then
 * ends the page, the document and the printer handle in reverse order and reports the outcome as
 * one bool. Program's DOS mode calls it with the default printer name when no port is given.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace eDriver
{
    /// <summary>
    /// Sends text to a printer as one RAW document through the Windows spooler, so the printer
    /// gets the bytes as they are (DOS mode).
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Laid out in sequence with ANSI strings to match the spooler's level 1 document info.
        /// pOutputFile is left null, so the job goes to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DOCINFOA docInfo);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        /// <summary>
        /// False when the printer can't be opened or any spooler call fails.
        /// </summary>
        public static bool SLSendStringToPrinter(string printerName, string text)
        {
            // The text is converted with Encoding.Default, so the printer receives that encoding's
            // bytes.
            byte[] bytes = Encoding.Default.GetBytes(text);
            // No handle exists when opening fails, so the method returns false without calling
            // ClosePrinter.
            if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
                return false;
            bool success = false;
            try
            {
                var docInfo = new DOCINFOA { pDocName = "eDriver DOS Print", pDataType = "RAW" };
                // StartDocPrinter returns the job id, with 0 meaning failure; level 1 tells it to
                // read docInfo as DOCINFOA.
                if (StartDocPrinter(printer, 1, docInfo) != 0)
                {
                    if (StartPagePrinter(printer))
                    {
                        // A write that reports fewer bytes than were given counts as a failure.
                        success = WritePrinter(printer, bytes, bytes.Length, out int written) && written == bytes.Length;
                        // Each End call sits on the left of && so it always runs, even after a
                        // failed write, closing the page and then the document before the earlier
                        // result is combined.
                        success = EndPagePrinter(printer) && success;
                    }
                    success = EndDocPrinter(printer) && success;
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
            return success;
        }
    }
}
