namespace ExportSQLRawDataTool
{
    using System.Windows.Forms;

    /// <summary>
    /// Shows export progress on the main form's status strip. Each notification pumps the message
    /// queue, which is how a Cancel click reaches an export running on the UI thread.
    /// </summary>
    public class ExportProgress
    {
        private ToolStripProgressBar progressBar;
        private ToolStripStatusLabel percentageLabel;

        public ExportProgress(ToolStripProgressBar progressBar, ToolStripStatusLabel percentageLabel)
        {
            this.progressBar = progressBar;
            this.percentageLabel = percentageLabel;
        }

        /// <summary>
        /// Sets the value that stands for 100 %.
        /// </summary>
        public void UpdateProgressScale(int maximum)
        {
            progressBar.Maximum = maximum;
        }

        /// <summary>
        /// Counts can pass the scale, so the value is kept within 0 and the maximum; an empty scale
        /// shows 100 %.
        /// </summary>
        public void NotifyProgress(int value)
        {
            int maximum = progressBar.Maximum;
            value = System.Math.Max(0, System.Math.Min(value, maximum));
            progressBar.Value = value;
            percentageLabel.Text = string.Format("{0}%", maximum > 0 ? (int)(100L * value / maximum) : 100);
            Application.DoEvents();
        }
    }
}
