namespace ExportSQLRawDataTool
{
    /// <summary>
    /// MessageTag defined in the raw message
    /// </summary>
    public class MessageTag
    {
        /// <summary>
        /// Gets or sets the tag name
        /// </summary>
        public string TagName { get; set; }

        /// <summary>
        /// Gets or sets the tag value
        /// </summary>
        public string TagValue { get; set; }
    }
}
