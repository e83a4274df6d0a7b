namespace ExportSQLRawDataTool
{
    using System;

    /// <summary>
    /// MessageAddress info in the message
    /// </summary>
    public class MessageAddress
    {
        /// <summary>
        /// Initializes a new instance of the MessageAddress object
        /// </summary>
        public MessageAddress()
        {
            // Defaults to type 0 and empty strings so a partly filled address never holds null
            // values.
            this.Type = 0;
            this.Email = "";
            this.Name = "";
        }

        /// <summary>
        /// Gets or sets the address type
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// Gets or sets the email of the message
        /// </summary>
        public string Email { get; set; }
        
        /// <summary>
        /// Gets or sets the address name
        /// </summary>
        public string Name { get; set; }
    }
}
