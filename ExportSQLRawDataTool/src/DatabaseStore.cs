/*
 * Exports every archived message source in a SQL Server store to files on disk, grouped into batch
 * folders, and records per-message failures in ErrorsEncountered. ExportMessageSourcesToBixFiles
 * is the entry point: it counts owners, fills the owner dictionary from the database and the
 * directory, then streams all message rows and hands each one to a MessageSource along with shared
 * prepared commands, the owner dictionary and DatabaseConfiguration. Connection and
 * DestinationFolder must be set before an export. Setting AbortExport stops the message loop at
 * its next check, and CleanupExport closes a report that is still open.
 */
namespace ExportSQLRawDataTool
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.Sql;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml.Serialization;
    using BradaTro.Ada.DE;
    using BradaTro.Utilities.MailSplit;

    /// <summary>
    /// Database Store logic
    /// </summary>
    public class DatabaseStore
    {
        /// <summary>
        /// Category label passed to every Trace.WriteLine in this class.
        /// </summary>
        private const String CAT = "DatabaseStore";

        /// <summary>
        /// Owners keyed by database user id, filled by UpdateUsersDictionaryFromLDAP and handed to
        /// every MessageSource during the export.
        /// </summary>
        private Dictionary<int, MAUser> ldapUsersInformation;
        /// <summary>
        /// Kept as a field rather than a local so that CleanupExport can close the report if the
        /// export stops part way.
        /// </summary>
        private ExportReport exportReport;
        private DatabaseConfiguration databaseConfiguration;
        /// <summary>
        /// Command timeout in seconds for every SqlCommand this class runs.
        /// </summary>
        private Int32 timeout = 600;
        /// <summary>
        /// Number of message rows written into one batch folder before a new folder is started.
        /// </summary>
        private Int32 exportedFolderBatch = 5000;

        /// <summary>
        /// Initializes a new instance of the DatabaseStore object
        /// </summary>
        public DatabaseStore()
        {
            ldapUsersInformation = new Dictionary<int, MAUser>();
            databaseConfiguration = new DatabaseConfiguration();
            // Starts empty here and is cleared again at the start of each export.
            ErrorsEncountered = new List<string>();
            // determine connection timeout
            String sTimeout = ConfigurationManager.AppSettings["CommandTimeout"];

            // A missing or non-numeric setting keeps its default, here and below.
            Int32 parsedValue;
            if (Int32.TryParse(sTimeout, out parsedValue))
            {
                timeout = parsedValue;
            }

            // determine folder batch size
            String sFolderBatch = ConfigurationManager.AppSettings["FolderBatchSize"];

            // A FolderBatchSize of 0 or less makes the batch check in ProcessAllMessageSources
            // true after every row, so each message gets its own folder.
            if (Int32.TryParse(sFolderBatch, out parsedValue))
            {
                exportedFolderBatch = parsedValue;
            }
        }

        /// <summary>
        /// Gets or sets the Database configuration
        /// </summary>
        public DatabaseConfiguration DatabaseConfiguration
        {
            // The instance held here is the one passed to each MessageSource when it is created.
            get { return this.databaseConfiguration; }
            set { this.databaseConfiguration = value; }
        }
        
        /// <summary>
        /// Gets the active database
        /// </summary>
        public string ActiveDatabase
        {
            get
            {
                // Connection must be set before this is read. The value is the InitialCatalog of
                // that connection.
                return this.Connection.ActiveDatabase;
            }
        }

        /// <summary>
        /// Gets or sets the destination folder for storing raw data messages
        /// </summary>
        public string DestinationFolder { get; set; }
     
        /// <summary>
        /// Gets or sets if the export should abort
        /// </summary>
        public bool AbortExport { get; set; }

        /// <summary>
        /// Gets or sets the Connection manager
        /// </summary>
        public ConnectionManager Connection { get; set; }

       /// <summary>
        /// Gets or sets the encountered errors
        /// </summary>
        public List<string> ErrorsEncountered { get; set; }

        /// <summary>
        /// Count number of owners on the store
        /// </summary>
        /// <returns></returns>
        public Int32 CountOwnersOnStore()
        {
            Int32 count = 0;

            // Each count opens its own short-lived connection from Connection.ConnectionString and
            // disposes it when the using block ends.
            using (SqlConnection connection = new SqlConnection(this.Connection.ConnectionString))
            {
                connection.Open();

                SqlCommand countCommand = new SqlCommand(SQLQueries.CountOwners, connection);
                countCommand.CommandTimeout = timeout;
                // COUNT returns an int, so the scalar casts directly to Int32. Every arc_users row
                // is counted, including any with usrId of 0 or below that OpenOwners leaves out.
                count = (Int32)countCommand.ExecuteScalar();
            }

            Trace.WriteLine(String.Format("CountOwnersOnStore: found {0} owners on database", count), CAT);
            return count;
        }

        /// <summary>
        /// Get number of message sources on store
        /// </summary>
        /// <returns></returns>
        public Int32 CountMessageSources()
        {
            Int32 count = 0;

            using (SqlConnection connection = new SqlConnection(this.Connection.ConnectionString))
            {
                connection.Open();

                // Every arc_sources row is counted, but OpenAllMessages reads only the rows joined
                // to arc, so the progress scale set from this count can exceed the rows actually
                // processed.
                SqlCommand countCommand = new SqlCommand(SQLQueries.CountArchiveSources, connection);
                countCommand.CommandTimeout = timeout;
                count = (Int32)countCommand.ExecuteScalar();
            }

            Trace.WriteLine(String.Format("CountMessageSources: found {0} message sources on database", count), CAT);
            return count;
        }

        /// <summary>
        /// Export archive to file on disk
        /// </summary>
        /// <param name="progress">Export progress storage</param>
        /// <returns>True if successfull; false if not</returns>
        public bool ExportMessageSourcesToBixFiles(ExportProgress progress)
        {
            // Any exception from counting, the owner lookup or the message loop is traced and
            // rethrown. The method therefore returns true only when the whole export ran.
            // Per-message failures do not throw; they are listed in ErrorsEncountered instead.
            try
            {
                // Clearing first means ErrorsEncountered holds only the errors from this run.
                ErrorsEncountered.Clear();

                Trace.WriteLine(String.Format("ExportMessageSourcesToBixFiles: for database {0}", ActiveDatabase), CAT);

                // count the number of owners
                Int32 countOwners = this.CountOwnersOnStore();
                // Progress runs in two phases. In the first, it is scaled to the owner count while
                // the directory lookups report 1, 2, 3 and so on.
                progress.UpdateProgressScale(countOwners);

                // request the data from AD
                UpdateUsersDictionaryFromLDAP(ldapUsersInformation, progress);

                Trace.WriteLine("ExportMessageSourcesToBixFiles: updated information from AD on MA owners ", CAT);
                // Moves the owner phase to its full scale, since lookups report fewer than
                // countOwners when rows are filtered out or the lookups end early. For example,
                // with 10 owners counted but only 8 having usrId above 0, progress stays at 8
                // until this call.
                progress.NotifyProgress(countOwners);

                // Rescales for the second phase, in which ProcessAllMessageSources reports the
                // number of messages exported so far.
                progress.UpdateProgressScale(CountMessageSources());

                // process the messages on the database
                ProcessAllMessageSources(progress);

                Trace.WriteLine("ExportMessageSourcesToBixFiles: processing completed", CAT);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: ExportMessageSourcesToBixFiles: " + ex, CAT);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Closes the report file if an export created one. After a finished export this closes it
        /// a second time, and ExportReport.CloseReport absorbs the resulting exception in its own
        /// catch.
        /// </summary>
        public void CleanupExport()
        {
            if (exportReport != null)
                exportReport.CloseReport();
        }

        //
        // private methods 
        //

        /// <summary>
        /// The query is obtained and the information added to the internal
        /// dictionary for future faster use
        /// </summary>
        private void UpdateUsersDictionaryFromLDAP(Dictionary<int, MAUser> usersDictionary, ExportProgress progress)
        {
            // Clearing drops owners left from an earlier export, so no stale entries are passed to
            // MessageSource.
            usersDictionary.Clear();
            Trace.WriteLine("UpdateUsersDictionaryFromLDAP: retrieving AD information for MA owners ...", CAT);
                
            using (SqlConnection connection = new SqlConnection(this.Connection.ConnectionString))
            {
                connection.Open();

                SqlCommand selectCommand = new SqlCommand(SQLQueries.OpenOwners, connection);
                selectCommand.CommandTimeout = timeout;

                using (SqlDataReader reader = selectCommand.ExecuteReader())
                {
                    Trace.WriteLine(String.Format("UpdateUsersDictionaryFromLDAP: query opened on MA owners, on database {0}", ActiveDatabase), CAT);
                    while (reader.Read())
                    {
                        MAUser currentMAOwner = new MAUser();
                        // These column names must match the arc_users columns returned by
                        // SQLQueries.OpenOwners.
                        currentMAOwner.UserSID = ReaderUtils.ReadString(reader, "name");   
                        currentMAOwner.LogonName = ReaderUtils.ReadString(reader, "userName");
                        currentMAOwner.UserId = ReaderUtils.ReadInt(reader, "usrId");
    
                        // Uses indexer assignment rather than Add, so a repeated usrId replaces
                        // the earlier entry instead of throwing.
                        usersDictionary[currentMAOwner.UserId] = currentMAOwner;
                    }

                    Trace.WriteLine(String.Format("UpdateUsersDictionaryFromLDAP: found {0} owners", usersDictionary.Count), CAT);
                }

                #region Requesting AD Info

                try
                {
                    // The directory cache is disposed when the loop ends or when an exception
                    // leaves it.
                    using (AdaDirectoryCache ldapCache = AdaDirectoryCache.CreateInstance())
                    {
                        // Counts the owners handled so far, whether found or skipped, and feeds
                        // the first progress phase.
                        Int32 i = 0;

                        foreach (KeyValuePair<int, MAUser> currentOwner in usersDictionary)
                        {
                            Trace.WriteLine(String.Format("UpdateUsersDictionaryFromLDAP: searching for SID {0} ...", currentOwner.Value.UserSID), CAT);

                            // MAUser is a class, so setting Email on this reference updates the
                            // entry held in usersDictionary without writing it back.
                            MAUser mailArchiveOwner = currentOwner.Value;

                            // A SID the directory does not hold is reported and skipped, so the
                            // other owners are still looked up; any other failure ends all
                            // lookups and is reported once through the catch.
                            BradaTro.Ada.DE.Person adUserInfo;
                            try
                            {
                                adUserInfo = ldapCache.GetUserInfoByID(mailArchiveOwner.UserSID);
                            }
                            catch (System.DirectoryServices.DirectoryServicesCOMException ex)
                            {
                                Trace.WriteLine(String.Format("Error: UpdateUsersDictionaryFromLDAP: owner {0}: {1}", mailArchiveOwner.UserId, ex.Message), CAT);
                                this.ErrorsEncountered.Add(string.Format("{0}: {1}", Properties.Resources.ActiveDirectory, ex.Message));
                                progress.NotifyProgress(++i);
                                continue;
                            }

                            // The primary mail attribute is preferred, then the first proxy
                            // address. With neither, Email keeps the empty default set by MAUser.
                            if (adUserInfo.Mail != null && adUserInfo.Mail.Length > 0)
                            {
                                mailArchiveOwner.Email = adUserInfo.Mail;
                            }
                            else if (adUserInfo.ProxyEmails.Count > 0)
                            {
                                mailArchiveOwner.Email = adUserInfo.ProxyEmails[0];
                            }
                            Trace.WriteLine(String.Format("UpdateUsersDictionaryFromLDAP: update owner {0} info, email: {1}", mailArchiveOwner.UserId, mailArchiveOwner.Email), CAT);
                            // Reports the count of owners looked up so far, this one included.
                            progress.NotifyProgress(++i);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This failure does not stop the export. It is traced and listed in
                    // ErrorsEncountered, and owners not yet reached keep an empty Email.
                    Trace.WriteLine(String.Format("Error: in AdaDirectoryCache: {0} ", ex.Message), CAT);
                    
                    this.ErrorsEncountered.Add(string.Format("{0}: {1}", Properties.Resources.ActiveDirectory, ex.Message));
                }
                #endregion
            }
        }

        /// <summary>
        /// Main method to transform all message sources into a BIX formatted files
        /// </summary>
        private void ProcessAllMessageSources(ExportProgress progress)
        {
            Trace.WriteLine("ProcessAllMessageSources>>", CAT);

            // Two connections are used because the main reader keeps messageConnection busy while
            // per-message queries run; both are disposed when the export ends.
            SqlConnection masterConnection = new SqlConnection(this.Connection.ConnectionString);
            masterConnection.Open();

            // open another connection to overcome this restiction
            using (masterConnection)
            using (SqlConnection messageConnection = new SqlConnection(this.Connection.ConnectionString))
            {
                messageConnection.Open();

                Trace.WriteLine("ProcessAllMessageSources: Connections opened", CAT);

                //
                // query all messages and message source id
                //
                SqlCommand selectCommand = new SqlCommand(SQLQueries.OpenAllMessages, messageConnection);
                // The main reader runs on messageConnection, while the four per-message commands
                // below run on masterConnection.
                selectCommand.CommandTimeout = timeout;

                PreparedStatements stmts = new PreparedStatements();

                // prepare query to read addresses
                stmts.AddressCommand = new SqlCommand(SQLQueries.OpenAddressesForMessage, masterConnection);
                // Prepare needs each parameter's type declared, so the Int @Id parameter is added
                // before Prepare is called. Its value is not set here.
                SqlParameter parameter = new SqlParameter("@Id", SqlDbType.Int, 0);
                stmts.AddressCommand.Parameters.Add(parameter);
                stmts.AddressCommand.CommandTimeout = timeout;
                stmts.AddressCommand.Prepare();

                // prepare query to read owners
                stmts.OwnersCommand = new SqlCommand(SQLQueries.OpenOwnersForMessage, masterConnection);
                parameter = new SqlParameter("@Id", SqlDbType.Int, 0);
                stmts.OwnersCommand.Parameters.Add(parameter);
                stmts.OwnersCommand.CommandTimeout = timeout;
                stmts.OwnersCommand.Prepare();

                // prepare query to read tags
                stmts.TagsCommand = new SqlCommand(SQLQueries.OpenManualArchivedTagsForMessage, masterConnection);
                parameter = new SqlParameter("@Id", SqlDbType.Int, 0);
                stmts.TagsCommand.Parameters.Add(parameter);
                stmts.TagsCommand.CommandTimeout = timeout;
                stmts.TagsCommand.Prepare();

                // prepade query for items in the old store
                stmts.SourceCommand = new SqlCommand(SQLQueries.OpenArchiveSource, masterConnection);
                parameter = new SqlParameter("@Id", SqlDbType.Int, 0);
                stmts.SourceCommand.Parameters.Add(parameter);
                stmts.SourceCommand.CommandTimeout = timeout;
                stmts.SourceCommand.Prepare();

                //
                // start reading message sources
                //
                using (var reader = selectCommand.ExecuteReader())
                {
                    try
                    {
                        // The report file sits beside the destination folder, not inside it. A
                        // DestinationFolder of D:\Out gives D:\Out-report.txt.
                        Trace.WriteLine("ProcessAllMessageSources: SqlCommands opened successfully", CAT);
                        // start reading messages
                        if (!System.IO.Directory.Exists(DestinationFolder))
                        {
                            System.IO.Directory.CreateDirectory(DestinationFolder);
                        }

                        // create report
                        exportReport = new ExportReport(DestinationFolder + "-report.txt");

                        // timerElapse times the whole loop for the final summary. timerRate with
                        // countCurrentMinute produces the per-minute rate log, and
                        // timerProgressUpdate limits how often progress is reported.
                        Stopwatch timerElapse = new Stopwatch();
                        timerElapse.Start();

                        Stopwatch timerRate = new Stopwatch();
                        timerRate.Start();

                        Int32 countCurrentMinute = 0;
                        Int32 countUpdates = 0;

                        Stopwatch timerProgressUpdate = new Stopwatch();
                        timerProgressUpdate.Start();

                        MessageDbColumns dbCols = new MessageDbColumns();
                        // The column ordinals are looked up once by name, so that each
                        // MessageSource can read its columns by position.
                        dbCols.IdPos = reader.GetOrdinal("id");
                        dbCols.CompressedPos = reader.GetOrdinal("compressed");
                        dbCols.ItemTypePos = reader.GetOrdinal("itemType");

                        // use guid to store in a batch
                        String currentBatchFolderId = Guid.NewGuid().ToString();
                        
                        // setting main batch directory
                        String batchFolder = DestinationFolder + "\\" + currentBatchFolderId;
                        if (!System.IO.Directory.Exists(batchFolder))
                        {
                            System.IO.Directory.CreateDirectory(batchFolder);
                            Trace.WriteLine(String.Format("New batch folder: {0}, created", batchFolder), CAT);
                        }

                        // Counts only the messages for which ProcessMessageSource returned true.
                        // This count drives progress and the final summary.
                        Int32 exportCounter = 0;
                        // Read runs before AbortExport is checked, so setting AbortExport ends the
                        // loop and leaves the row just read unprocessed.
                        while (reader.Read() && AbortExport == false)
                        {
                            // A new MessageSource is made for each row. It writes into the current
                            // batchFolder and is disposed before the next row is read.
                            using (MessageSource readMessage = new MessageSource(batchFolder, this.ldapUsersInformation, this.DatabaseConfiguration))
                            {
                                bool processedOk = false;

                                try 
                                {
                                    // An exception from ProcessMessageSource is swallowed and
                                    // processedOk stays false. The message is then logged as
                                    // failed below and the loop moves on.
                                    processedOk = readMessage.ProcessMessageSource(stmts, reader, dbCols);
                                }
                                catch 
                                {
                                }

                                if (processedOk)
                                    exportCounter++;

                                // Both counters count every row, failed or not, so batch folders
                                // fill by messages attempted rather than messages exported.
                                countCurrentMinute++;
                                countUpdates++;

                                // With the default of 5000, rows 1 to 5000 go into the first
                                // folder. The check fires after row 5000, so row 5001 starts a new
                                // folder named by a fresh GUID.
                                if (countUpdates >= this.exportedFolderBatch)
                                {
                                    countUpdates = 0;
                                    currentBatchFolderId = Guid.NewGuid().ToString();

                                    // setting main batch directory
                                    batchFolder = DestinationFolder + "\\" + currentBatchFolderId;
                                    if (!System.IO.Directory.Exists(batchFolder))
                                    {
                                        System.IO.Directory.CreateDirectory(batchFolder);
                                        Trace.WriteLine(String.Format("New batch folder: {0}, created", batchFolder), CAT);
                                    }
                                }

                                // update progress and rate info
                                if (timerProgressUpdate.ElapsedMilliseconds >= 100)
                                {
                                    // Progress is reported at most about once every 100 ms,
                                    // however fast the rows are processed.
                                    progress.NotifyProgress(exportCounter);
                                    timerProgressUpdate.Restart();

                                    // The rate check sits inside the progress check, so the
                                    // per-minute line is logged only on a row that also triggers a
                                    // progress update once 60 seconds have passed.
                                    if (timerRate.ElapsedMilliseconds >= 60000)
                                    {
                                        Trace.WriteLine(String.Format("Processed {0} messages per min", countCurrentMinute), CAT);
                                        timerRate.Restart();
                                        countCurrentMinute = 0;
                                    }
                                }

                                if (!processedOk)
                                {
                                    // The failure is both traced and listed in ErrorsEncountered
                                    // with the message id, so the caller can see it after the
                                    // export returns.
                                    Trace.WriteLine(String.Format("Error: failed to process message {0}", readMessage.MessageId), CAT);
                                    this.ErrorsEncountered.Add(string.Format("{0}: {1}", Properties.Resources.Export, string.Format(Properties.Resources.MessageFailed, readMessage.MessageId)));
                                }

                            } // using readmessage
                        } // end while reader

                        // ElapsedMilliseconds / 1000 is integer division, so 2999 ms is reported
                        // as 2 seconds.
                        Trace.WriteLine(String.Format("Exported {0} raw data messages in {1} seconds", exportCounter, timerElapse.ElapsedMilliseconds / 1000), CAT);
                        // update progress
                        progress.NotifyProgress(exportCounter);

                        // On normal completion this writes the summary line and closes the report.
                        // The catch below closes it on failure before rethrowing.
                        if (exportReport != null)
                        {
                            exportReport.WriteReportLine(String.Format("Exported {0} raw data messages in {1} seconds", exportCounter, timerElapse.ElapsedMilliseconds / 1000));
                            exportReport.CloseReport();
                        }
                    }
                    catch (Exception)
                    {
                        // After the report is closed, the exception is rethrown to
                        // ExportMessageSourcesToBixFiles. The reader and both connections are
                        // disposed by the enclosing using blocks.
                        if (exportReport != null)
                            exportReport.CloseReport();

                        throw;
                    }
                } // using reader
            }

            // Reached only when the message loop finished without an exception.
            Trace.WriteLine("ProcessAllMessageSources<<", CAT);
        }
    }
}
