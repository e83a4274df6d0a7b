/*
 * A dialog that collects a server name, credentials and an integrated-security choice, and hands
 * them back as a ConnectionManager. The first drop-down of the server list shows a loading item
 * and starts a worker thread that enumerates servers into the shared servers list under a lock.
 * The worker then calls Invoke on LoadCompleted so that LoadServersCompleted fills the combo on
 * the UI thread. When nothing is found, clearLoadingMessage makes DropDownClosed remove the
 * loading item, and the next drop-down tries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ExportSQLRawDataTool
{
    public partial class ServerSettings : Form
    {
        /// <summary>
        /// Written by the worker thread under lock and read by LoadServersCompleted on the UI
        /// thread.
        /// </summary>
        private List<string> servers = new List<string>();

        #region Cons&Init
        public ServerSettings()
        {
            InitializeComponent();
            LoadCompleted += new EventHandler(LoadServersCompleted);
        }

        public void LoadConnectionSettings(ConnectionManager connection)
        {
            serverName.Text = connection.ActiveServer;
            username.Text = connection.ActiveUserId;
            // Fills the password box from the connection's ActivePassword.
            password.Text = connection.ActivePassword;
            checkIntegrated.Checked = connection.IntegratedSecurity;
        }

        public ConnectionManager CreateConnectionManager()
        {
            // The database name is left empty; MainForm sets the database when it exports.
            return new ConnectionManager(serverName.Text, "", checkIntegrated.Checked, username.Text, password.Text);
        }
        #endregion

        #region Field Actions
        /// <summary>
        /// Credentials are not used with integrated security, so their boxes are disabled while it
        /// is checked.
        /// </summary>
        private void checkIntegrated_CheckedChanged(object sender, EventArgs e)
        {
            username.Enabled = !checkIntegrated.Checked;
            password.Enabled = !checkIntegrated.Checked;
        }

        /// <summary>
        /// The server enumeration runs off the UI thread, so the dialog stays responsive while it
        /// runs.
        /// </summary>
        private void StartLoadSQLServers()
        {
            System.Threading.Thread serverListThread = new System.Threading.Thread(new System.Threading.ThreadStart(WorkThreadLoadServers));
            serverListThread.Start();
        }

        /// <summary>
        /// When servers were found, they replace the loading item, and the first is selected only
        /// if no name was typed. When none were found and the list is open, it is closed and the
        /// flag is set so that serverName_DropDownClosed removes the item.
        /// </summary>
        private void LoadServersCompleted(object sender, EventArgs e)
        {
            clearLoadingMessage = false;
            if (servers.Count > 0)
            {
                serverName.Items.Clear();
                serverName.Items.AddRange(servers.ToArray());

                if (serverName.Text.Length == 0)
                {
                    serverName.SelectedIndex = 0;
                }
            }
            else
            {
                if (serverName.DroppedDown)
                {
                    clearLoadingMessage = true;
                    serverName.DroppedDown = false;
                }
                else
                {
                    serverName.Items.Clear();
                }
            }
            Application.UseWaitCursor = false;
            Application.DoEvents();
        }

        public void WorkThreadLoadServers()
        {
            List<string> newServerNames = new List<string>();
            try
            {
                newServerNames = ConnectionManager.GetServers();
            }
            catch (Exception)
            {
                // Already traced by GetServers; an uncaught exception here would end the program,
                // so the list stays empty.
            }
            lock (servers)
            {
                servers.Clear();
                servers.AddRange(newServerNames);
            }
            // Skips the callback once the form is hidden or disposed.
            if ((this.LoadCompleted != null) && (Visible && (!IsDisposed)))
            {
                try
                {
                    Invoke(LoadCompleted, new object[] { this, null });
                }
                catch (InvalidOperationException)
                {
                    // The form closed between the check above and the Invoke.
                }
            }
        }
        
        public event EventHandler LoadCompleted;

        #endregion

        #region Events
        private void serverName_DropDown(object sender, EventArgs e)
        {
            // An empty list means either the first open or an earlier load that found nothing. The
            // loading item also keeps later drop-downs from starting a second load while one runs.
            if (serverName.Items.Count == 0)
            {
                serverName.Items.Add(Properties.Resources.Loading);
                Application.UseWaitCursor = true;
                Application.DoEvents();
                StartLoadSQLServers();
            }
        }

        private void serverName_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The loading item cannot stay selected.
            if (serverName.Text == Properties.Resources.Loading)
            {
                serverName.SelectedIndex = -1;
            }
        }

        private void ServerSettings_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        /// <summary>
        /// Set only when an empty result closes an open list.
        /// </summary>
        private bool clearLoadingMessage;

        private void serverName_DropDownClosed(object sender, EventArgs e)
        {
            if (clearLoadingMessage)
            {
                // Clears the list only if the loading item is its single entry.
                if ((serverName.Items.Count == 1) && (Properties.Resources.Loading == (string)serverName.Items[0]))
                {
                    serverName.Items.Clear();
                }
                clearLoadingMessage = false;
            }
        }
        #endregion

    }
}
