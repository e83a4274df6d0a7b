/*
 * Holds two export settings, a flag and a folder path, which DatabaseStore passes to every
 * MessageSource it creates.
 */
namespace ExportSQLRawDataTool
{
    /// <summary>
    /// DatabaseConfiguration, configuration detection parameters
    /// </summary>
    public class DatabaseConfiguration
    {
        public bool ActiveSQLFSType { get; set; }
        public string SQLFSFolder { get; set; }

        public DatabaseConfiguration()
        {
        }

    }
}
