/*
 * Saves an empty server setting, opens the main window and checks that export is disabled and the
 * status reads Not available. The assembly attribute turns off parallel runs, so test classes run
 * one at a time.
 */
using System.Windows.Forms;
using ExportSQLRawDataTool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void MainWindowStartsWithExportDisabledWhenNoServerIsSaved()
        {
            var settings = ExportSQLRawDataTool.Properties.Settings.Default;
            settings.SQLServer = "";
            settings.Save();

            using (var form = new MainForm())
            {
                form.Show();
                Application.DoEvents();

                Assert.False(form.Controls.Find("exportRawDataButton", true)[0].Enabled);
                var status = (StatusStrip)form.Controls.Find("statusStrip1", true)[0];
                Assert.Equal("Not available", status.Items["statusLabel"].Text);
                form.Close();
            }
        }
    }
}
