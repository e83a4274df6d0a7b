/*
 * Runs the raw-data export end to end against a server process seeded with three databases.
 * Archive is a full archive. NoOwners has one message and no version row. FileStore keeps its
 * message bodies in a folder on disk. Each test gets a fresh temporary work folder, deleted on
 * dispose, and the helpers build a DatabaseStore and call ExportMessageSourcesToBixFiles. The
 * written .bix files are decoded through ENStream and compared with the seeded messages. The later
 * tests reach the main window's private fields and methods by reflection to check folder
 * validation and settings handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BradaTro.Utilities;
using ExportSQLRawDataTool;
using ExportSQLRawDataTool.Properties;
using Xunit;

namespace Security.Tests
{
    public class ExportFixture : SqlServerFixture
    {
        /// <summary>
        /// These are ASCII messages with CRLF line ends. The compressed one is stored gzipped, and
        /// the manual one is stored under two ids.
        /// </summary>
        public const string PlainMessage = "From: \"Alice Archer\" <alice@example.com>\r\nTo: bob@example.com\r\nSubject: figures\r\n\r\nHello\r\n";
        public const string CompressedMessage = "From: bob@example.com\r\nTo: alice@example.com\r\nSubject: re\r\n\r\nThanks\r\n";
        public const string ManualMessage = "From: carol@example.com\r\nTo: dave@example.com\r\nSubject: draft\r\n\r\nDraft\r\n";

        public ExportFixture()
            : base(Script())
        {
        }

        /// <summary>
        /// Disposing the GZipStream flushes its final block and trailer into the MemoryStream.
        /// ToArray still works on the closed MemoryStream afterwards.
        /// </summary>
        public static byte[] Gzip(string text)
        {
            var compressed = new MemoryStream();
            using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return compressed.ToArray();
        }

        static string Hex(byte[] bytes)
        {
            // Formats bytes as a T-SQL binary literal, for example {0x1F, 0x8B} becomes 0x1F8B, so
            // they can sit inside the INSERT statements.
            return "0x" + BitConverter.ToString(bytes).Replace("-", "");
        }

        static string Tables()
        {
            // Every database gets this schema. Tag 1 is named MANUALARCHIVED, and in Archive only
            // messages 1000000003 and 1000000004 link to it. Those two are the ones the
            // manual-archive test expects to carry owner headers.
            return @"
CREATE TABLE landetro_bradatro_dle_db_version (id nvarchar(64), version int, guid nvarchar(64));
CREATE TABLE arc_sources (id int, compressed bit, data varbinary(max));
CREATE TABLE arc (id int, itemType smallint);
CREATE TABLE arc_users (usrId int, userName nvarchar(256), name nvarchar(256));
CREATE TABLE arc_add (id int, email nvarchar(256), name nvarchar(256), type tinyint);
CREATE TABLE arc_owners (id int, usrId int);
CREATE TABLE arc_tags (tagId int, tagName nvarchar(256), tagValue nvarchar(256));
CREATE TABLE arc_tags_msg (msgId int, tagId int);
INSERT INTO arc_tags VALUES (1, 'MANUALARCHIVED', '');
";
        }

        static string Script()
        {
            string plain = Hex(Encoding.ASCII.GetBytes(PlainMessage));
            string manual = Hex(Encoding.ASCII.GetBytes(ManualMessage));
            // Archive holds five messages. The first is plain with three address rows, and the
            // second is gzipped with a NULL itemType. Two are manual copies with one and two
            // type-5 addresses, and the last has NULL data. In FileStore both messages have NULL
            // data, so their bodies can only come from the folder the file-store test builds.
            return "CREATE DATABASE [Archive];\nUSE [Archive];" + Tables() + @"
INSERT INTO landetro_bradatro_dle_db_version VALUES ('MsSql', 12, 'sql-guid');
INSERT INTO arc_sources VALUES (1000000001, 0, " + plain + "), (1000000002, 1, " + Hex(Gzip(CompressedMessage)) + @"),
    (1000000003, 0, " + manual + "), (1000000004, 0, " + manual + @"), (1000000005, 0, NULL);
INSERT INTO arc VALUES (1000000001, 1), (1000000002, NULL), (1000000003, 1), (1000000004, 1), (1000000005, 1);
INSERT INTO arc_users VALUES (1, 'EXAMPLE\alice', 'S-1-5-21-1');
INSERT INTO arc_add VALUES (1000000001, 'alice@example.com', 'Alice Archer', 0), (1000000001, 'Bob@example.com', '', 1),
    (1000000001, 'erin@example.com', 'Erin Example', 1), (1000000003, 'frank@example.com', '', 5),
    (1000000004, 'frank@example.com', '', 5), (1000000004, 'gina@example.com', '', 5);
INSERT INTO arc_tags_msg VALUES (1000000003, 1), (1000000004, 1);

CREATE DATABASE [NoOwners];
USE [NoOwners];" + Tables() + @"
INSERT INTO arc_sources VALUES (2000000001, 0, " + plain + @");
INSERT INTO arc VALUES (2000000001, 1);

CREATE DATABASE [FileStore];
USE [FileStore];" + Tables() + @"
INSERT INTO landetro_bradatro_dle_db_version VALUES ('MsSqlFS', 12, 'fs-guid');
INSERT INTO arc_sources VALUES (1234567890, 0, NULL), (1234567891, 1, NULL);
INSERT INTO arc VALUES (1234567890, 1), (1234567891, 1);
";
        }
    }

    /// <summary>
    /// xUnit shares one fixture server across the class but creates a new instance per test. Each
    /// test therefore gets its own work folder from the field initializer and the constructor.
    /// </summary>
    public class ExportTests : IClassFixture<ExportFixture>, IDisposable
    {
        private readonly ExportFixture sql;
        private readonly string work = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));

        public ExportTests(ExportFixture sql)
        {
            this.sql = sql;
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Joins the export as MainForm.ExportProcess does.
        /// </summary>
        private DatabaseStore Export(string database, string fileStoreFolder = null)
        {
            return Export(sql.Connect(), Path.Combine(work, database), database, fileStoreFolder);
        }

        /// <summary>
        /// The connection is tested before the store is handed its copy. A non-null folder switches
        /// the configuration to the file-store type, and null leaves that type off.
        /// </summary>
        private static DatabaseStore Export(ConnectionManager connection, string destination, string database, string fileStoreFolder)
        {
            connection.TestConnection();
            var store = new DatabaseStore();
            store.DestinationFolder = destination;
            store.DatabaseConfiguration.ActiveSQLFSType = fileStoreFolder != null;
            store.DatabaseConfiguration.SQLFSFolder = fileStoreFolder;
            store.AbortExport = false;
            store.Connection = connection.Copy();
            store.Connection.ActiveDatabase = database;
            store.ExportMessageSourcesToBixFiles(new ExportProgress(new ToolStripProgressBar(), new ToolStripStatusLabel()));
            return store;
        }

        private static byte[] Decode(string path)
        {
            var decoded = new MemoryStream();
            // Wraps the file in ENStream and copies out the decoded bytes.
            using (var encoded = new ENStream(File.OpenRead(path), false))
            {
                encoded.CopyTo(decoded);
            }
            return decoded.ToArray();
        }

        private static string Text(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes).Replace("\r\n", "\n");
        }

        /// <summary>
        /// The decoded files of an export by name (without .bix), from all batch folders.
        /// </summary>
        private Dictionary<string, byte[]> Files(string database)
        {
            // Keys are file names without the extension. The same name in two batch folders would
            // make ToDictionary throw, and every expected id here is distinct.
            return Directory.GetFiles(Path.Combine(work, database), "*.bix", SearchOption.AllDirectories)
                .ToDictionary(f => Path.GetFileNameWithoutExtension(f), Decode);
        }

        [Fact]
        public void SqlArchiveExportWritesEveryMessageInBatchFoldersWithAReport()
        {
            DatabaseStore store = Export("Archive");
            var files = Files("Archive");

            // The NULL-data message 1000000005 yields no file. 1000000004 has two owners and gets
            // files suffixed -0 and -1. The settings test gets one folder under the default of
            // 5000, but here five files fill two folders, so this run's configuration sets a
            // smaller batch size.
            Assert.Equal(new[] { "1000000001", "1000000002", "1000000003", "1000000004-0", "1000000004-1" }, files.Keys.OrderBy(k => k));
            Assert.Equal(2, Directory.GetDirectories(Path.Combine(work, "Archive")).Length);
            // Recipients named in the headers, bare (To: bob) or quoted (From: alice), stay out.
            Assert.Equal("x-landetro-bcc: \"Erin Example\" <erin@example.com>\n" + Text(Encoding.ASCII.GetBytes(ExportFixture.PlainMessage)), Text(files["1000000001"]));
            // The report counts 4 messages although five files are written. The count goes by
            // message id, and the NULL-data message is left out.
            Assert.Contains(", Exported 4 raw data messages in ", File.ReadAllLines(Path.Combine(work, "Archive-report.txt")).Last());
        }

        [Fact]
        public void ManuallyArchivedMessagesGetOwnerHeadersAndOneFilePerOwner()
        {
            Export("Archive");
            var files = Files("Archive");
            string body = Text(Encoding.ASCII.GetBytes(ExportFixture.ManualMessage));

            // Each manual copy gets an owner line and a matching bcc line ahead of the message.
            // With two owners the test does not fix which suffix holds which owner, so it uses
            // Contains.
            Assert.Equal("x-landetro-owner: frank@example.com\nx-landetro-bcc: frank@example.com\n" + body, Text(files["1000000003"]));
            var owners = new[] { Text(files["1000000004-0"]), Text(files["1000000004-1"]) };
            Assert.Contains("x-landetro-owner: frank@example.com\nx-landetro-bcc: frank@example.com\n" + body, owners);
            Assert.Contains("x-landetro-owner: gina@example.com\nx-landetro-bcc: gina@example.com\n" + body, owners);
        }

        [Fact]
        public void ACompressedMessageIsWrittenCompressed()
        {
            Export("Archive");
            byte[] written = Files("Archive")["1000000002"];

            // 0x1f 0x8b is the gzip magic number, so the stored compressed bytes are written as
            // they are.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, written.Take(2));
            var plain = new MemoryStream();
            using (var gzip = new GZipStream(new MemoryStream(written), CompressionMode.Decompress))
            {
                gzip.CopyTo(plain);
            }
            Assert.Equal(ExportFixture.CompressedMessage, Encoding.ASCII.GetString(plain.ToArray()));
        }

        [Fact]
        public void AMissingSourceAndTheDirectoryFailureAreEachReportedOnce()
        {
            DatabaseStore store = Export("Archive");

            // Exactly two errors are expected: one Active Directory entry and one export entry
            // naming the NULL-data id. The other five files are still written.
            Assert.Equal(2, store.ErrorsEncountered.Count);
            Assert.Single(store.ErrorsEncountered, e => e.StartsWith("Active Directory: "));
            Assert.Single(store.ErrorsEncountered, e => e.StartsWith("Export: ") && e.Contains("1000000005"));
            Assert.Equal(5, Files("Archive").Count);
        }

        /// <summary>
        /// Runs an export in an application domain of its own, so that it reads another
        /// configuration file.
        /// </summary>
        public class IsolatedExport : MarshalByRefObject
        {
            /// <summary>
            /// This method runs inside the other domain. It builds its connection from the fixture
            /// constants and the server string passed across, not from the fixture instance that
            /// lives in the test's domain.
            /// </summary>
            public int BatchFolders(string server, string destination)
            {
                Export(new ConnectionManager(server, "", false, ExportFixture.User, ExportFixture.Password), destination, "Archive", null);
                return Directory.GetDirectories(destination).Length;
            }
        }

        [Fact]
        public void SettingsThatAreMissingOrNotNumbersKeepTheirDefaults()
        {
            string config = Path.Combine(work, "export.config");
            // The value is not a number, so the export has to fall back to the default batch size.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"FolderBatchSize\" value=\"many\" /></appSettings></configuration>");
            // The new domain reads this file as its configuration, and ApplicationBase lets it
            // load the test assemblies.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("settings", null, setup);
            try
            {
                // Because IsolatedExport derives from MarshalByRefObject, the call returns a proxy
                // and BatchFolders runs in the new domain.
                var export = (IsolatedExport)domain.CreateInstanceAndUnwrap(typeof(IsolatedExport).Assembly.FullName, typeof(IsolatedExport).FullName);
                // All five messages fit in one folder of the default 5000.
                Assert.Equal(1, export.BatchFolders(sql.Server, Path.Combine(work, "Archive")));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void AReportLineThatCannotBeWrittenKeepsTheEarlierLines()
        {
            string path = Path.Combine(work, "report.txt");
            var report = new ExportReport(path);
            report.WriteReportLine("first");
            report.CloseReport();
            // The closed writer throws, and the report is opened again for the error text.
            report.WriteReportLine("second");
            report.CloseReport();

            string[] lines = File.ReadAllLines(path);
            // The two lines are the first entry and the error text from the failed write. The
            // second entry is not expected in the file.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(", first", lines[0]);
        }

        [Fact]
        public void ASecondExportWithoutOwnersReportsNoError()
        {
            // Running the Archive export first checks that its errors do not carry over to a later
            // store.
            Export("Archive");
            DatabaseStore store = Export("NoOwners");

            Assert.Empty(store.ErrorsEncountered);
            Assert.Single(Files("NoOwners"));
        }

        [Fact]
        public void FileStoreArchiveIsReadFromBixAndBinFiles()
        {
            // An id maps to a path by splitting its digits, so 1234567890 becomes 12345\678\90.
            // The plain body is ENStream-encoded in a .bix file, and the compressed body is raw
            // gzip in a .bin file.
            string fileStore = Path.Combine(work, "fs");
            Directory.CreateDirectory(Path.Combine(fileStore, "12345", "678"));
            using (var bix = new ENStream(File.Create(Path.Combine(fileStore, "12345", "678", "90.bix")), false))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(ExportFixture.PlainMessage);
                bix.Write(bytes, 0, bytes.Length);
            }
            File.WriteAllBytes(Path.Combine(fileStore, "12345", "678", "91.bin"), ExportFixture.Gzip(ExportFixture.CompressedMessage));

            DatabaseStore store = Export("FileStore", fileStore);
            var files = Files("FileStore");

            Assert.Empty(store.ErrorsEncountered);
            Assert.Equal(ExportFixture.PlainMessage, Encoding.ASCII.GetString(files["1234567890"]));
            Assert.Equal(new byte[] { 0x1f, 0x8b }, files["1234567891"].Take(2));
        }
        /// <summary>
        /// A main window connected to the stand-in, as after the Server settings dialog, with the
        /// database selected.
        /// </summary>
        private MainForm ConnectedForm(string database)
        {
            var form = new MainForm();
            var connection = sql.Connect();
            connection.TestConnection();
            // Reflection sets the private connection field, and the controls are found by name.
            // This puts the window into its connected state.
            typeof(MainForm).GetField("connection", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, connection);
            form.Controls.Find("serverText", true)[0].Text = connection.ActiveServer;
            ((ComboBox)form.Controls.Find("comboDbs", true)[0]).SelectedItem = database;
            return form;
        }

        private static void Call(MainForm form, string method, params object[] arguments)
        {
            try
            {
                // Calls a private instance method by name. With a wrong name GetMethod returns
                // null, and Invoke then throws NullReferenceException.
                typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, arguments);
            }
            catch (TargetInvocationException e)
            {
                // Rethrowing the inner exception lets Assert.Throws see the method's own exception
                // type and message.
                throw e.InnerException;
            }
        }

        private static DatabaseStore Store(MainForm form)
        {
            return (DatabaseStore)typeof(MainForm).GetField("databaseStore", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void TheFileStoreFolderMustHoldTheDatabaseGuid()
        {
            string folder = Path.Combine(work, "fs");
            using (MainForm form = ConnectedForm("FileStore"))
            {
                // The checks fail in turn: the folder is missing, then there is no dbGuid.txt,
                // then the guid differs. Each step below fixes one cause.
                var missing = Assert.Throws<Exception>(() => Call(form, "ValidateSQLFSFolderStructure", folder, "fs-guid"));
                Assert.Equal(string.Format(Resources.SQLFSPathNotFoundError, folder), missing.Message);

                Directory.CreateDirectory(folder);
                var noGuid = Assert.Throws<Exception>(() => Call(form, "ValidateSQLFSFolderStructure", folder, "fs-guid"));
                Assert.Equal(string.Format(Resources.SQLFSPathGuidFileError, folder), noGuid.Message);

                File.WriteAllText(Path.Combine(folder, "dbGuid.txt"), "\r\nother-guid\r\n");
                var otherGuid = Assert.Throws<Exception>(() => Call(form, "ValidateSQLFSFolderStructure", folder, "fs-guid"));
                Assert.Equal(string.Format(Resources.SQLFSPathDifferentGuidError, "other-guid", "fs-guid"), otherGuid.Message);

                // Surrounding blank lines are ignored, and FS-GUID matches fs-guid, so the stored
                // guid is trimmed and compared without case.
                File.WriteAllText(Path.Combine(folder, "dbGuid.txt"), "\r\nFS-GUID\r\n");
                Call(form, "ValidateSQLFSFolderStructure", folder, "fs-guid");
            }
        }

        [Fact]
        public void ATypedFileStoreFolderIsReadAsTypedAndAChosenOneIsCompleted()
        {
            string folder = Path.Combine(work, "fs");
            Directory.CreateDirectory(Path.Combine(folder, "FileStore", "Binary"));
            using (MainForm form = ConnectedForm("FileStore"))
            {
                Control sourceFSText = form.Controls.Find("sourceFSText", true)[0];
                Assert.True(sourceFSText.Enabled);

                // A typed path is stored exactly as typed. UpdateSQLFSSettings with true appends
                // FileStore\Binary, the folder created above.
                sourceFSText.Text = folder;
                Call(form, "sourceFSText_Validated", sourceFSText, EventArgs.Empty);
                Assert.Equal(folder, Store(form).DatabaseConfiguration.SQLFSFolder);

                Call(form, "UpdateSQLFSSettings", folder, true);
                Assert.Equal(Path.Combine(folder, "FileStore", "Binary"), Store(form).DatabaseConfiguration.SQLFSFolder);
            }
        }

        [Fact]
        public void TheDestinationFolderGetsTheDatabaseNameOnce()
        {
            using (MainForm form = ConnectedForm("Archive"))
            {
                // A destination that already ends in the database name keeps it only once.
                // Selecting another database then swaps that last segment, turning Archive into
                // NoOwners.
                Call(form, "UpdateDestinationSettings", work + "\\Archive", true, true);
                Assert.Equal(work + "\\Archive", Store(form).DestinationFolder);

                ((ComboBox)form.Controls.Find("comboDbs", true)[0]).SelectedItem = "NoOwners";
                Assert.Equal(work + "\\NoOwners", form.Controls.Find("destinationText", true)[0].Text);
            }
        }
    }
}
