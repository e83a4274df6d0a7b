/*
 * Holds, as constants, the SQL text run by ConnectionManager and DatabaseStore. The four
 * statements with an @Id parameter are prepared once per export and reused for every message. The
 * others each run once per call.
 */
namespace ExportSQLRawDataTool
{
    using System.Linq;

    /// <summary>
    /// SQLQueries sql queries used for data retrieval, save and updates
    /// </summary>
    public class SQLQueries
    {
        /// <summary>
        /// USE switches to master before sys.databases is queried. The four system databases are
        /// excluded, and ConnectionManager reads only the first column, name.
        /// </summary>
        public const string GetDatabases = 
                                              " USE [master];\r\n                                                SELECT name, collation_name\r\n                                                FROM sys.databases\r\n                                                WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb');\r\n                                              ";

        /// <summary>
        /// Counts every source row, including any without a matching arc row, which OpenAllMessages
        /// skips.
        /// </summary>
        public const string CountArchiveSources =
                                              " SELECT count(id) FROM [arc_sources]; ";

        public const string CountOwners =
                                              " SELECT count(usrId) FROM [arc_users]; ";

        /// <summary>
        /// The inner join keeps only sources that have an arc row, and a NULL itemType is read as
        /// 1.
        /// </summary>
        public const string OpenAllMessages =
                                              " SELECT [arc_sources].id, [arc_sources].compressed , ISNULL([arc].itemType, 1) as itemType FROM [arc_sources] inner join [arc] on [arc_sources].id = [arc].id ";

        /// <summary>
        /// ConnectionManager.GetDbVersion reads these columns by position, as id, version and guid
        /// in that order.
        /// </summary>
        public const string GettingVersion =
                                              "SELECT [id], [version], [guid] FROM [landetro_bradatro_dle_db_version]";

        /// <summary>
        /// Returns only owners with usrId above 0, while CountOwners counts every row.
        /// </summary>
        public const string OpenOwners =
                                              " SELECT * FROM [arc_users] where usrId > 0; ";

        public const string OpenAddressesForMessage =
                                              " SELECT * FROM [arc_add] where id = @Id; ";
        public const string OpenOwnersForMessage =
                                              " select AO.id, AO.usrId, AU.userName, AU.name from [arc_owners] AO inner join [arc_users] AU on AO.usrId = AU.usrId\r\n                                                       where AO.id = @Id;";

        /// <summary>
        /// DISTINCT drops repeated pairs. Only tags with MANUALARCHIVED as their name or value are
        /// returned.
        /// </summary>
        public const string OpenManualArchivedTagsForMessage =
                                              " SELECT distinct AT.tagName, AT.tagValue  FROM arc_tags_msg ATM inner join arc_tags AT on ATM.tagId = AT.tagId where ATM.msgId = @Id and \r\n                                                        (AT.tagName = 'MANUALARCHIVED' or AT.tagValue = 'MANUALARCHIVED') ";

        public const string OpenArchiveSource =
                                              "SELECT data from arc_sources where id = @Id";

        public SQLQueries()
        {
        }

    }
}
