namespace ExportSQLRawDataTool
{
    using System.Data.SqlClient;

    /// <summary>
    /// PreparedStatements for optimized query access plans
    /// </summary>
    public class PreparedStatements
    {
        public PreparedStatements()
        {
        }

        /// <summary>
        /// Gets or sets the Addresses Sql command
        /// </summary>
        public SqlCommand AddressCommand { get; set; }

        /// <summary>
        /// Gets or sets the Owners Sql command
        /// </summary>
        public SqlCommand OwnersCommand { get; set; }

        /// <summary>
        /// Gets or sets the manual archived tag Sql command
        /// </summary>
        public SqlCommand TagsCommand { get; set; }

        /// <summary>
        /// Gets or sets the source Sql command
        /// </summary>
        public SqlCommand SourceCommand { get; set; }
    }
}
