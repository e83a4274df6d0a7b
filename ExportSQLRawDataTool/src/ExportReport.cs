namespace ExportSQLRawDataTool
{
    using System;
    using System.IO;

    /// <summary>
    /// ExportReport stored new lines of the exported report in a 
    /// auto flushed file
    /// </summary>
    public class ExportReport
    {
        private string path;
        private StreamWriter streamWriter;

        /// <summary>
        /// Initializes a new instance of the ExportReport object
        /// </summary>
        /// <param name="filePath">The target file path</param>
        public ExportReport(string filePath)
        {
            // An empty path gives no writer, and every later write and close does nothing.
            if (filePath.Length > 0)
            {
                if (File.Exists(filePath))
                {
                    // A report from an earlier run at the same path is replaced, not appended to.
                    File.Delete(filePath);
                }

                streamWriter = new StreamWriter(filePath);
                path = filePath;
                // AutoFlush keeps each line on disk even if the process stops without closing the
                // report.
                streamWriter.AutoFlush = true;
            }
        }

        /// <summary>
        /// Once the report view finishes or the report is process to be
        /// processed fully, the file should be closed
        /// </summary>
        public void CloseReport()
        {
            if (streamWriter != null)
            {
                try
                {
                    // Close errors are swallowed so cleanup cannot hide the error that caused it.
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes a new line at the end of the report
        /// </summary>
        /// <param name="line">The line to save; no '\n' should be used</param>
        public void WriteReportLine(string line)
        {
            if (streamWriter != null)
            {
                try
                {
                    // Lines look like "date-time, text" using the current culture's short date and
                    // time formats.
                    string stringToSave = string.Format("{0}-{1}, {2}",
                                                            DateTime.Now.ToShortDateString(),
                                                            DateTime.Now.ToShortTimeString(),
                                                            line);

                    streamWriter.WriteLine(stringToSave);
                }
                catch (Exception ex)
                {
                    // reset stream, appending so the lines already written are kept
                    CloseReport();
                    streamWriter = new StreamWriter(path, true);
                    streamWriter.WriteLine(ex.Message);
                    streamWriter.AutoFlush = true;
                }
            }
        }
    }
}
