namespace ExportSQLRawDataTool
{
    using System;

    /// <summary>
    /// MessageDbColumns ordinal positions of the message columns in the reader
    /// </summary>
    public class MessageDbColumns
    {
        /// <summary>
        /// Gets or sets the position of the id column
        /// </summary>
        public Int32 IdPos { get; set; }

        /// <summary>
        /// Gets or sets the position of the compressed column
        /// </summary>
        public Int32 CompressedPos { get; set; }

        /// <summary>
        /// Gets or sets the position of the item type column
        /// </summary>
        public Int32 ItemTypePos { get; set; }

        /// <summary>
        /// Values come from reader.GetOrdinal once per export, so column names are resolved only
        /// once rather than per row.
        /// </summary>
        public MessageDbColumns()
        {
        }
    }
}
