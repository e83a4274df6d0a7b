/*
 * A dialog window that gathers a SQL connection, a database, a destination folder and, for
 * databases whose version Id contains "MsSqlFS", a source folder, then runs the export through
 * DatabaseStore on the UI thread. The fields connection, databaseStore, dbInfo and the two
 * remembered paths are shared by all handlers, and every handler ends by calling UpdateUIControls
 * so the export button follows the current state. At load, assigning serverText fires
 * serverText_TextChanged, which fills comboDbs and selects an item; that fires
 * comboDbs_SelectedIndexChanged, which reads the database version and re-applies the remembered
 * paths. Settings.Default is written throughout but saved to disk only when the form closes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Configuration;
using ExportSQLRawDataTool.Properties;

namespace ExportSQLRawDataTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Category passed to every Trace.WriteLine in this form.
        /// </summary>
        private const string CAT = "MainForm";

        /// <summary>
        /// Holds the destination folder, the SQLFS configuration, the abort flag and the collected
        /// export errors.
        /// </summary>
        private DatabaseStore databaseStore;
        /// <summary>
        /// Destination chosen by the user with the database name removed, so that selecting another
        /// database appends the new name instead of stacking names.
        /// </summary>
        private string lastSelectedPath = "";
        /// <summary>
        /// Last SQLFS folder chosen, cut back to the part before the database name when the path
        /// contains it.
        /// </summary>
        private string lastSelectedSQLFSPath = "";

        /// <summary>
        /// Null until LoadSavedSettings or the server dialog creates it; exports run on its Copy,
        /// not on this object.
        /// </summary>
        private ConnectionManager connection; 

        /// <summary>
        /// If MinimumVersion is missing or not an integer, TryParse leaves minimumVersion at 0.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            databaseStore = new DatabaseStore();
            dbInfo = new DBVersion();
            int.TryParse(ConfigurationManager.AppSettings["MinimumVersion"], out minimumVersion);
        }

        #region UI Declarations

        /// <summary>
        /// Export is allowed only with a successful connection, a destination that is set and is
        /// not the NotAvailable text, and a non-empty destination box; the status strip is shown
        /// only when export is allowed.
        /// </summary>
        private void UpdateUIControls()
        {
            exportRawDataButton.Enabled = (connection != null) && connection.ConnectionSucceded
                && databaseStore.DestinationFolder != null && databaseStore.DestinationFolder.CompareTo(Resources.NotAvailable) != 0
                && destinationText.Text.Length > 0;

            // sourceFSText is enabled only while the selected database is the SQLFS type, so only
            // then is a source folder required.
            if ((sourceFSText.Enabled) && (exportRawDataButton.Enabled))
            {
                exportRawDataButton.Enabled = (sourceFSText.Text.Length > 0);
            }

            statusStrip1.Visible = exportRawDataButton.Enabled;

            if (exportRawDataButton.Enabled)
            {
                statusLabel.Text = Resources.StatusReady;
            }
            else
            {
                statusLabel.Text = Resources.NotAvailable;
            }
        }

        #endregion

        #region EXPORT Methods

        private bool exporting = false;

        /// <summary>
        /// ExportProcess runs on the UI thread, so a second click can only be handled through the
        /// DoEvents calls made during it. Such a click sets AbortExport and returns, and the outer
        /// call then resets the flag and button text once the export returns.
        /// </summary>
        private void exportRawDataButton_Click(object sender, EventArgs e)
        {
            if (!exporting)
            {
                exporting = true;
                ButtonUpdateActionText(exporting);
                ExportProcess();
            }
            else
            {
                ButtonUpdateActionText(exporting);
                CancelExport();
                // The running export's own call resets the flag and text once it returns.
                return;
            }
            // Reached only by the outer click once ExportProcess returns, including its early
            // returns for an unsupported version or a failed folder check.
            exporting = false;
            ButtonUpdateActionText(exporting);
        }

        /// <summary>
        /// Application.DoEvents repaints the label and button at once, because the export that
        /// follows blocks the UI thread.
        /// </summary>
        private void ButtonUpdateActionText(bool export)
        {
            if (export)
            {
                statusLabel.Text = Resources.StatusProcessing;
                exportRawDataButton.Text = Resources.ExportButtonCancel;
                Application.DoEvents();
            }
            else
            {
                statusLabel.Text = Resources.StatusReady;
                percentageLabel.Text = " ";
                exportRawDataButton.Text = Resources.ExportButtonDefault;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Only raises the flag; ExportProcess clears it before each new run.
        /// </summary>
        private void CancelExport()
        {
            databaseStore.AbortExport = true;
        }

        #endregion

        #region Domain Methods

        /// <summary>
        /// Each box is owned by this form and titled with its caption.
        /// </summary>
        private void DisplayMessageBoxError(string errorMessage)
        {
            MessageBox.Show(this, errorMessage, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void DisplayMessageBoxInfo(string infoMessage)
        {
            MessageBox.Show(this, infoMessage, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DisplayMessageBoxWarning(string infoMessage)
        {
            MessageBox.Show(this, infoMessage, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Throws an Exception whose message comes from resources when the folder is missing, when
        /// it has no dbGuid.txt, or when the guid read from that file differs from dbGuid; each
        /// case is traced first, and ExportProcess shows the message.
        /// </summary>
        private void ValidateSQLFSFolderStructure(string sourceFSPath, string dbGuid)
        {
            if (!Directory.Exists(sourceFSPath))
            {
                string error = string.Format(Resources.SQLFSPathNotFoundError, sourceFSPath);
                Trace.WriteLine("Error: " + error, CAT);
                throw new Exception(error);
            }

            if (!File.Exists(Path.Combine(sourceFSPath, "dbGuid.txt")))
            {
                string error = string.Format(Resources.SQLFSPathGuidFileError, sourceFSPath);
                Trace.WriteLine("Error: " + error, CAT);
                throw new Exception(error);
            }

            using (StreamReader sr = new StreamReader(Path.Combine(sourceFSPath, "dbGuid.txt")))
            {
                string guidText = "";
                // Lines shorter than two characters are skipped, so for a file holding an empty
                // line and then the guid, the second line is compared.
                do
                {
                    guidText = sr.ReadLine();
                }
                while (guidText != null && guidText.Length < 2);

                // A file with no line of two or more characters ends with null, which becomes
                // empty so ToLower below does not throw.
                if (guidText == null)
                {
                    guidText = "";
                }

                // The comparison ignores case but not surrounding spaces, which count as a
                // difference.
                if (guidText.ToLower() != dbGuid.ToLower())
                {
                    string error = string.Format(Resources.SQLFSPathDifferentGuidError, guidText, dbGuid);
                    Trace.WriteLine("Error: " + error, CAT);
                    throw new Exception(error);
                }
            }
        }

        /// <summary>
        /// Read from the MinimumVersion app setting in the constructor.
        /// </summary>
        int minimumVersion = 0;
        /// <summary>
        /// Version information for the database selected in comboDbs, replaced on each selection.
        /// </summary>
        DBVersion dbInfo;

        /// <summary>
        /// Checks the version against minimumVersion, validates the SQLFS folder when that type is
        /// active, then exports. Errors that DatabaseStore collects produce a warning listing them,
        /// and exceptions produce an error box followed by CleanupExport.
        /// </summary>
        private void ExportProcess()
        {
            if (dbInfo.Version < minimumVersion)
            {
                DisplayMessageBoxError(string.Format(Resources.UnsupportedDatabaseMessage, dbInfo.Version.ToString()));
                return;
            }

            if (databaseStore.DatabaseConfiguration.ActiveSQLFSType)
            {
                Trace.WriteLine("Info: ExportProcess - validating SQLFS database type...", CAT);

                try
                {
                    ValidateSQLFSFolderStructure(sourceFSText.Text, dbInfo.Guid);
                }
                catch (Exception ex)
                {
                    DisplayMessageBoxError(ex.Message);
                    return;
                }
            }

            try
            {
                databaseStore.AbortExport = false;
                // ActiveDatabase is set on the object returned by Copy rather than on the form's
                // connection.
                databaseStore.Connection = connection.Copy();
                // With no database selected, SelectedIndex is -1 and the indexer throws; the catch
                // below reports it.
                string dbName = (string)comboDbs.Items[comboDbs.SelectedIndex];
                databaseStore.Connection.ActiveDatabase = dbName;

                progressBar.Value = 0;
                
                ExportProgress exportProgress = new ExportProgress(progressBar, percentageLabel);

                databaseStore.ExportMessageSourcesToBixFiles(exportProgress);

                if (databaseStore.ErrorsEncountered.Count == 0)
                {
                    // Export complete: notify progress
                    exportProgress.NotifyProgress(progressBar.Maximum);

                    DisplayMessageBoxInfo(string.Format(Resources.ExportCompletedMessage, dbName));
                }
                else
                {
                    string details = "";
                    int errorCounter = 0;
                    foreach (string err in databaseStore.ErrorsEncountered)
                    {
                        details += err + "\r\n";
                        // The counter is tested before it increments, so the loop stops after the
                        // fifth message: counters 0 to 3 pass, and the fifth error is appended
                        // with counter 4, which breaks.
                        if (errorCounter++ > 3) break;
                    }

                    DisplayMessageBoxWarning(string.Format(Resources.UnexpectedExportErrorMessage, details));
                }
            }
            catch (Exception ex)
            {
                DisplayMessageBoxError(string.Format(Resources.UnexpectedExportErrorMessage, ex.Message));
                // Cleanup runs only after an exception, not when errors were merely collected.
                databaseStore.CleanupExport();
            }
        }


        #endregion

        #region Events

        /// <summary>
        /// Reads the selected database's version, turns the SQLFS controls on or off, saves the
        /// database name, and re-applies the remembered paths so their database suffix follows the
        /// new selection. Failures are only traced.
        /// </summary>
        private void comboDbs_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // dbInfo is reset first, so when GetDbVersion throws, the label shows a default
                // DBVersion rather than the previous database's.
                dbInfo = new DBVersion();
                dbInfo = connection.GetDbVersion(comboDbs.Items[comboDbs.SelectedIndex].ToString());

                // A case-sensitive search within the version Id chooses the SQLFS type.
                bool sqlFSOption = (dbInfo.Id.IndexOf("MsSqlFS") != -1);
                databaseFSLabel.Enabled = sqlFSOption;
                sourceFSText.Enabled = sqlFSOption;
                selectFSButton.Enabled = sqlFSOption;
                databaseStore.DatabaseConfiguration.ActiveSQLFSType = sqlFSOption;

                Settings.Default.SQLDatabase = comboDbs.Items[comboDbs.SelectedIndex].ToString();

                // For example, remembered "D:\Exports\" with database "Sales" becomes destination
                // "D:\Exports\Sales"; passing false keeps the remembered base path unchanged.
                if (lastSelectedPath.Length > 0)
                {
                    UpdateDestinationSettings(lastSelectedPath, true, false);
                    destinationText.Text = databaseStore.DestinationFolder;
                }

                if (lastSelectedSQLFSPath.Length > 0)
                {
                    UpdateSQLFSSettings(lastSelectedSQLFSPath, true);
                    sourceFSText.Text = databaseStore.DatabaseConfiguration.SQLFSFolder;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: in comboDbs_SelectedIndexChanged: " + ex.Message, CAT);
            }

            versionLabel.Text = dbInfo.ToString();

            UpdateUIControls();
        }


        /// <summary>
        /// Opens ServerSettings filled with the current connection. On OK, the new connection
        /// replaces the old one and is tested, and the server and authentication mode are saved;
        /// the user name is saved only for SQL authentication. Cancel clears the saved server but
        /// keeps the current connection.
        /// </summary>
        private void selectSQLButton_Click(object sender, EventArgs e)
        {
            ServerSettings f = new ServerSettings();
            if (connection != null)
            {
                f.LoadConnectionSettings(connection);
            }
            if (f.ShowDialog() == DialogResult.OK)
            {
                connection = f.CreateConnectionManager();
                Application.UseWaitCursor = true;
                Application.DoEvents();
                try
                {
                    if (connection.TestConnection())
                    {
                        // Changing this text fires serverText_TextChanged, which reloads the
                        // database list.
                        serverText.Text = connection.ActiveServer;
                        Settings.Default.SQLServer = connection.ActiveServer;
                        // Formatting the bool gives bool.TrueString or FalseString, which
                        // LoadSavedSettings compares with bool.TrueString.
                        Settings.Default.WindowsAuthentication = string.Format("{0}", connection.IntegratedSecurity);
                        if (!connection.IntegratedSecurity)
                        {
                            Settings.Default.SQLUsername = connection.ActiveUserId; // using personal account authentication (no password is stored)
                        }
                    }
                }
                catch (Exception ex)
                {
                    DisplayMessageBoxError(string.Format(Resources.SelectSQLErrorMessage, ex.Message));
                }
                // The new connection replaced the old one, so export follows its test result.
                UpdateUIControls();
            }
            else
            {
                Settings.Default.SQLServer = "";
            }
            // Runs after both outcomes, so the wait cursor set on OK is always cleared.
            Application.UseWaitCursor = false;
            Application.DoEvents();
        }

        /// <summary>
        /// The dialog starts at the remembered base path. The box is refreshed from databaseStore
        /// even on Cancel, which leaves the stored folder unchanged.
        /// </summary>
        private void selectBixButton_Click(object sender, EventArgs e)
        {
            if (lastSelectedPath.Length > 0)
            {
                folderBrowserDialog1.SelectedPath = lastSelectedPath;
            }
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                UpdateDestinationSettings(folderBrowserDialog1.SelectedPath, true, true);
            }
            destinationText.Text = databaseStore.DestinationFolder;
            UpdateUIControls();
        }

        /// <summary>
        /// Settings keep the folder as given; databaseStore gets the folder with the selected
        /// database name appended, but only when autocomplete is on, a non-empty name is selected
        /// and the path does not already end with that name.
        /// </summary>
        private void UpdateDestinationSettings(string destinationFolder, bool autocomplete, bool updateLastSelectedPath = false)
        {
            Settings.Default.DestinationFolder = destinationFolder;
            databaseStore.DestinationFolder = destinationFolder;

            string dbName = "";

            if (autocomplete && comboDbs.Enabled && comboDbs.Items.Count > 0 && comboDbs.SelectedIndex != -1 && ((string)comboDbs.Items[comboDbs.SelectedIndex]).Length > 0)
            {
                dbName = (string)comboDbs.Items[comboDbs.SelectedIndex];
                string tmpPath = destinationFolder;
                // Example: "C:\Out\" with database "Sales" loses its trailing backslash and
                // becomes "C:\Out\Sales", while "C:\Out\Sales" is kept as it is.
                if (destinationFolder.EndsWith("\\"))
                {
                    tmpPath = tmpPath.Substring(0, tmpPath.Length - 1);
                }

                if (!tmpPath.EndsWith(dbName))
                {
                    databaseStore.DestinationFolder = tmpPath + "\\" + dbName;
                }
            }

            // dbName is set only in the autocomplete branch, so the name is stripped only then:
            // "C:\Out\Sales" is remembered as "C:\Out\", which later gives "C:\Out\Other" for
            // database "Other".
            if (updateLastSelectedPath)
            {
                lastSelectedPath = destinationFolder;
                if (dbName.Length > 0 && lastSelectedPath.EndsWith(dbName)) // retirar dbName da latSelectedPath para evitar duplicar automaticamente
                {
                    lastSelectedPath = lastSelectedPath.Substring(0, lastSelectedPath.Length - dbName.Length);
                }
            }
        }

        /// <summary>
        /// Any exception, including one from a null connection, is shown in an error box. Selecting
        /// index 0 fires comboDbs_SelectedIndexChanged; an empty list leaves the combo cleared with
        /// nothing selected.
        /// </summary>
        private void serverText_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // A failed connection disables the combo but leaves its earlier items in place.
                comboDbs.Enabled = connection.ConnectionSucceded;
                if ((connection.ConnectionSucceded))
                {
                    var dbList = connection.GetDatabases();

                    comboDbs.Items.Clear();
                    if (dbList.Count > 0)
                    {
                        comboDbs.Items.AddRange(dbList.ToArray());
                        comboDbs.SelectedIndex = 0;
                    }
                }
                UpdateUIControls();
            }
            catch (Exception ex)
            {
                DisplayMessageBoxError(string.Format(Resources.SelectSQLErrorMessage, ex.Message));
            }
        }

        /// <summary>
        /// Same flow as selectBixButton_Click, applied to the SQLFS source folder.
        /// </summary>
        private void selectFSButton_Click(object sender, EventArgs e)
        {
            if (lastSelectedSQLFSPath.Length > 0)
            {
                folderBrowserDialog1.SelectedPath = lastSelectedSQLFSPath;
            }
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                UpdateSQLFSSettings(folderBrowserDialog1.SelectedPath, true);
            }
            sourceFSText.Text = databaseStore.DatabaseConfiguration.SQLFSFolder;
            UpdateUIControls();
        }

        /// <summary>
        /// If the path already contains the database name beyond the first characters, the path up
        /// to the name is remembered and "Binary" is appended when missing after it. Otherwise
        /// "&lt;path&gt;\&lt;db&gt;\Binary" is used when that folder exists, else the path as
        /// given. Without autocomplete the path is used exactly as given.
        /// </summary>
        private void UpdateSQLFSSettings(string sqlFSSelectedPath, bool autocomplete)
        {
            const string binaryFolder = "Binary";

            lastSelectedSQLFSPath = sqlFSSelectedPath;
            Settings.Default.SourceSQLFSFolder = lastSelectedSQLFSPath;
            // Example with database "Sales": "D:\Data\Sales" finds the name at index 8, remembers
            // "D:\Data" (the separator before the name is dropped) and uses
            // "D:\Data\Sales\Binary". An empty combo text matches at index 0 and takes the else
            // branch.
            if (lastSelectedSQLFSPath.IndexOf(comboDbs.Text) > 2)
            {
                var dbNameIndex = lastSelectedSQLFSPath.IndexOf(comboDbs.Text);
                lastSelectedSQLFSPath = lastSelectedSQLFSPath.Substring(0, dbNameIndex - 1);
                // The search for Binary starts after the database name, so a Binary folder earlier
                // in the path does not count.
                if (autocomplete && sqlFSSelectedPath.IndexOf(binaryFolder, dbNameIndex + comboDbs.Text.Length) == -1)
                {
                    sqlFSSelectedPath = Path.Combine(sqlFSSelectedPath, binaryFolder);
                }
                databaseStore.DatabaseConfiguration.SQLFSFolder = sqlFSSelectedPath;
            }
            else
            {
                // For the remembered "D:\Data", this gives "D:\Data\Sales\Binary" when that folder
                // exists.
                if (autocomplete && Directory.Exists(Path.Combine(sqlFSSelectedPath, comboDbs.Text)) && Directory.Exists(Path.Combine(sqlFSSelectedPath, comboDbs.Text, binaryFolder)))
                {
                    databaseStore.DatabaseConfiguration.SQLFSFolder = Path.Combine(sqlFSSelectedPath, comboDbs.Text, binaryFolder);
                }
                else
                {
                    databaseStore.DatabaseConfiguration.SQLFSFolder = sqlFSSelectedPath;
                }
            }
        }

        /// <summary>
        /// A typed path is used as given, but it still becomes the remembered SQLFS path.
        /// </summary>
        private void sourceFSText_Validated(object sender, EventArgs e)
        {
            UpdateSQLFSSettings(sourceFSText.Text, false);
            UpdateUIControls();
        }

        /// <summary>
        /// A typed destination gets no database suffix and does not change the remembered base
        /// path.
        /// </summary>
        private void destinationText_Validated(object sender, EventArgs e)
        {
            UpdateDestinationSettings(destinationText.Text, false);
            UpdateUIControls();
        }


        private void MainForm_Load(object sender, EventArgs e)
        {
            LoadSavedSettings();
            UpdateUIControls();
        }

        /// <summary>
        /// Upgrade carries user settings over from an earlier application version before Reload
        /// reads them; it runs once per version, as UpgradeRequired is saved as false.
        /// </summary>
        private void LoadSavedSettings()
        {
            if (Settings.Default.UpgradeRequired)
            {
                Settings.Default.Upgrade();
            }
            Settings.Default.Reload();
            Settings.Default.UpgradeRequired = false;
            string lastSelectedDatabase = Settings.Default.SQLDatabase;

            // A password is never saved, so the connection is rebuilt with an empty password. If
            // the test throws, serverText stays empty and the steps below that need it are
            // skipped.
            if (Settings.Default.SQLServer.Length > 0)
            {
                // preload definitions
                bool windowsAuthentication = Settings.Default.WindowsAuthentication.Equals(bool.TrueString);
                connection = new ConnectionManager(Settings.Default.SQLServer, "", windowsAuthentication,
                                                    Settings.Default.SQLUsername, "");
                // get result of connection
                try
                {
                    if (connection.TestConnection())
                    {
                        // This assignment fills comboDbs through serverText_TextChanged and
                        // selects index 0 before the saved database is looked up below.
                        serverText.Text = connection.ActiveServer;
                    }
                }
                catch (Exception)
                {
                }
            }
            if ((lastSelectedDatabase.Length > 0) && (serverText.Text.Length > 0))
            {
                if ((comboDbs.Items.Count > 0)
                    && (comboDbs.Items.IndexOf(lastSelectedDatabase) != -1))
                {
                    comboDbs.SelectedIndex = comboDbs.Items.IndexOf(lastSelectedDatabase);
                }
            }
            // The paths are restored after the database is selected, so autocomplete appends the
            // restored database name.
            if (Settings.Default.DestinationFolder.Length > 0)
            {
                UpdateDestinationSettings(Settings.Default.DestinationFolder, true, true);
                destinationText.Text = databaseStore.DestinationFolder;
            }
            if (Settings.Default.SourceSQLFSFolder.Length > 0)
            {
                UpdateSQLFSSettings(Settings.Default.SourceSQLFSFolder, true);
                sourceFSText.Text = databaseStore.DatabaseConfiguration.SQLFSFolder;
            }
        }

        /// <summary>
        /// Every change made to Settings.Default during the session, including UpgradeRequired, is
        /// written to disk only here.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Settings.Default.Save();
        }
        #endregion
    }
}
