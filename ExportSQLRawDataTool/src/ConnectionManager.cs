namespace ExportSQLRawDataTool
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Configuration;
    using System.Diagnostics;

    /// <summary>
    /// ConnectionManager establishes the MSSQL connection string
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Category name passed to every Trace.WriteLine in this class so its output can be
        /// filtered apart from DatabaseStore.
        /// </summary>
        private const String CAT = "ConnectionManager";

        /// <summary>
        /// Stays false until TestConnection opens a connection; it is never reset by other methods.
        /// </summary>
        bool lastConnectionSucceded;
        private SqlConnectionStringBuilder sqlConnstrBuilder;
        /// <summary>
        /// Command timeout in seconds applied to every SqlCommand built here; 600 is kept when the
        /// setting is missing or does not parse.
        /// </summary>
        private Int32 timeout = 600;

        /// <summary>
        /// Initializes a new instance of the ConnectionManager object
        /// </summary>
        public ConnectionManager(string server, string database, bool integrated, string userId, string password)
        {
            // determine connection timeout
            String sTimeout = ConfigurationManager.AppSettings["CommandTimeout"];

            // A missing or non-numeric CommandTimeout keeps 600; TryParse would write 0, which
            // means no time limit.
            Int32 parsedTimeout;
            if (Int32.TryParse(sTimeout, out parsedTimeout))
            {
                timeout = parsedTimeout;
            }

            this.sqlConnstrBuilder = new SqlConnectionStringBuilder();

            this.sqlConnstrBuilder.DataSource = server;
            this.sqlConnstrBuilder.InitialCatalog = database;
            this.sqlConnstrBuilder.IntegratedSecurity = integrated;
            // Credentials are set even when integrated is true; with IntegratedSecurity on,
            // SqlClient ignores UserID and Password.
            this.sqlConnstrBuilder.UserID = userId;
            this.sqlConnstrBuilder.Password = password;
        }

        /// <summary>
        /// Gets the current database name. If no database was specified the last valid
        /// database is returned
        /// </summary>
        public string ActiveDatabase
        {
            get
            {
                // Changing this changes the database used by every later connection built from
                // this builder, including DatabaseStore's.
                return this.sqlConnstrBuilder.InitialCatalog;
            }
            set
            {
                this.sqlConnstrBuilder.InitialCatalog = value;
            }
        }

        /// <summary>
        /// Gets the active MSSQL server
        /// </summary>
        public string ActiveServer
        {
            get
            {
                return this.sqlConnstrBuilder.DataSource;
            }
        }

        /// <summary>
        /// Gets the active MSSQL UserId
        /// </summary>
        public string ActiveUserId
        {
            get 
            {
                return this.sqlConnstrBuilder.UserID;
            }
        }

        /// <summary>
        /// Gets the active MSSQL Password for UserId
        /// </summary>
        public string ActivePassword
        {
            get
            {
                return this.sqlConnstrBuilder.Password;
            }
        }

        /// <summary>
        /// Gets the sql connection string
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return this.sqlConnstrBuilder.ConnectionString;
            }
        }

        /// <summary>
        /// Gets if the currentId connection succeded
        /// </summary>
        public bool ConnectionSucceded
        {
            get 
            {
                return this.lastConnectionSucceded;
            }
        }

        /// <summary>
        /// Gets if the connection will use integrated windows authentication
        /// </summary>
        public bool IntegratedSecurity
        {
            get
            {
                return this.sqlConnstrBuilder.IntegratedSecurity;
            }
        }

        /// <summary>
        /// Create a copy of this object
        /// </summary>
        /// <returns>A copy of the object</returns>
        public ConnectionManager Copy()
        {
            // A new instance is built, so the copy rereads CommandTimeout from configuration and
            // starts with ConnectionSucceded false.
            return new ConnectionManager(sqlConnstrBuilder.DataSource, sqlConnstrBuilder.InitialCatalog, sqlConnstrBuilder.IntegratedSecurity
                                              , sqlConnstrBuilder.UserID, sqlConnstrBuilder.Password);
        }

        /// <summary>
        /// Get the current databases
        /// </summary>
        /// <returns></returns>
        public List<string> GetDatabases()
        {
            List<string> databases = new List<string>();

            try
            {
                Trace.WriteLine(String.Format("GetDatabases: query databases on server {0}", ActiveServer), CAT);

                using (SqlConnection connection = new SqlConnection(this.sqlConnstrBuilder.ConnectionString))
                {
                    connection.Open();
                    // The query switches to master itself, so it works whatever database is set as
                    // InitialCatalog.
                    SqlCommand selectCommand = new SqlCommand(SQLQueries.GetDatabases, connection);
                    selectCommand.CommandTimeout = timeout;
                    using (SqlDataReader reader = selectCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only the name column is used; collation_name is also returned by the
                            // query but ignored.
                            String databaseName = (String)reader[0];
                            databases.Add(databaseName);
                        }
                    }

                    Trace.WriteLine(String.Format("GetDatabases: found {0} databases", databases.Count), CAT);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetDatabases: " + ex, CAT);
                throw;
            }

            return databases;
        }

        /// <summary>
        /// Lists database server instances that are visible on this computer
        /// </summary>
        /// <returns>A list of database server instances</returns>
        public static List<string> GetServers()
        {
            // Static because enumeration does not need a connection; results depend on SQL Browser
            // replies on the local network.
            DataTable dt = null;

            List<string> servers = new List<string>();

            Trace.WriteLine("(MSSql) Getting Server List >> ", CAT);

            try
            {
                // Network enumeration can be slow and may return an incomplete list.
                dt = SqlDataSourceEnumerator.Instance.GetDataSources(); //load all instances visible
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Column 0 is the server name and column 1 the instance name; a default
                    // instance has an empty instance name and yields just "server", a named one
                    // yields "server\instance".
                    servers.Add(string.Format("{0}{1}", dt.Rows[i].ItemArray[0], dt.Rows[i].ItemArray[1].ToString().CompareTo(String.Empty) != 0 ? "\\" + dt.Rows[i].ItemArray[1] : String.Empty ));
                }

                Trace.WriteLine(String.Format("(MSSql) [{0}] servers found", servers.Count), CAT);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetServers: " + ex, CAT);
                throw;
            }

            return servers;
        }

        /// <summary>
        /// Connection testing to the SQL server
        /// </summary>
        /// <returns></returns>
        public bool TestConnection()
        {
            // Reset first so a failed attempt leaves ConnectionSucceded false even though the
            // exception is rethrown.
            this.lastConnectionSucceded = false;

            try
            {
                Trace.WriteLine(String.Format("TestConnection: on server {0}", ActiveServer), CAT);

                using (SqlConnection connection = new SqlConnection(sqlConnstrBuilder.ConnectionString))
                {
                    connection.Open();
                    this.lastConnectionSucceded = true;

                    Trace.WriteLine("TestConnection: connected successfully ", CAT);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: TestConnection: " + ex, CAT);
                throw;
            }

            // This method never returns false; failure is reported by the rethrown exception.
            return this.lastConnectionSucceded;
        }

        /// <summary>
        /// Gets the database version information for the specified database
        /// </summary>
        /// <returns>The database version id, version number and guid</returns>
        public DBVersion GetDbVersion(string database)
        {
            DBVersion dbVersion = new DBVersion();

            try
            {
                Trace.WriteLine(String.Format("GetDbVersion: obtain info on database {0}", database), CAT);
                using (SqlConnection connection = new SqlConnection(sqlConnstrBuilder.ConnectionString))
                {
                    connection.Open();
                    // Switches the open connection to the requested database without touching the
                    // builder's InitialCatalog.
                    connection.ChangeDatabase(database);
                    Trace.WriteLine(String.Format("GetDbVersion: database changed to {0}", database), CAT);

                    SqlCommand selectCommand = new SqlCommand(SQLQueries.GettingVersion, connection);
                    selectCommand.CommandTimeout = timeout;

                    using (SqlDataReader reader = selectCommand.ExecuteReader())
                    {
                        // Only the first row is read; when the version table is empty the defaults
                        // from the DBVersion constructor are returned.
                        if (reader.Read())
                        {
                            dbVersion.Id = (string)reader[0];
                            // The casts require id and guid to be string columns and version to be
                            // an int column, otherwise InvalidCastException.
                            dbVersion.Version = (Int32)reader[1];
                            dbVersion.Guid = (string)reader[2];

                            Trace.WriteLine(String.Format("GetDbVersion: database info obtained Id: {0}, Version: {1}", dbVersion.Id, dbVersion.Version), CAT);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetDbVersion: " + ex, CAT);
                throw;
            }

            return dbVersion;
        }
    }

}
