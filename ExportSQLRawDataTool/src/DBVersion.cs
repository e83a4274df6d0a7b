namespace ExportSQLRawDataTool
{
    using System;
    using ExportSQLRawDataTool.Properties;

    /// <summary>
    /// DBVersion database information
    /// </summary>
    public class DBVersion
    {
        /// <summary>
        /// Initializes a new instance of the DBVersion object
        /// </summary>
        public DBVersion()
        {
            // Starts from empty strings and 0 so a database with no version row still yields a
            // usable object.
            this.Id = "";
            this.Version = 0;
            this.Guid = "";
        }

        /// <summary>
        /// Gets or sets the database id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the database version
        /// </summary>
        public Int32 Version { get; set; }

        /// <summary>
        /// Gets or sets the database guid
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Returns a formatted string with the database information
        /// </summary>
        public override string ToString()
        {
            // Guid is not part of the formatted text; the resource string gets Id as {0} and
            // Version as {1}.
            return string.Format(Resources.DatabaseVersionInfo, Id, Version);
        }
    }
}
