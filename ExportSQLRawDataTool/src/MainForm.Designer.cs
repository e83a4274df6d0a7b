namespace ExportSQLRawDataTool
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboDbs = new System.Windows.Forms.ComboBox();
            this.exportRawDataButton = new System.Windows.Forms.Button();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.versionLabel = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.selectFSButton = new System.Windows.Forms.Button();
            this.sourceFSText = new System.Windows.Forms.TextBox();
            this.databaseFSLabel = new System.Windows.Forms.Label();
            this.serverText = new System.Windows.Forms.TextBox();
            this.selectSQLButton = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.percentageLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.destinationText = new System.Windows.Forms.TextBox();
            this.selectBixButton = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // comboDbs
            // 
            resources.ApplyResources(this.comboDbs, "comboDbs");
            this.comboDbs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboDbs.FormattingEnabled = true;
            this.comboDbs.Name = "comboDbs";
            this.comboDbs.SelectedIndexChanged += new System.EventHandler(this.comboDbs_SelectedIndexChanged);
            // 
            // exportRawDataButton
            // 
            resources.ApplyResources(this.exportRawDataButton, "exportRawDataButton");
            this.exportRawDataButton.Name = "exportRawDataButton";
            this.exportRawDataButton.UseVisualStyleBackColor = true;
            this.exportRawDataButton.Click += new System.EventHandler(this.exportRawDataButton_Click);
            // 
            // folderBrowserDialog1
            // 
            resources.ApplyResources(this.folderBrowserDialog1, "folderBrowserDialog1");
            // 
            // versionLabel
            // 
            resources.ApplyResources(this.versionLabel, "versionLabel");
            this.versionLabel.Name = "versionLabel";
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.selectFSButton);
            this.groupBox1.Controls.Add(this.sourceFSText);
            this.groupBox1.Controls.Add(this.databaseFSLabel);
            this.groupBox1.Controls.Add(this.serverText);
            this.groupBox1.Controls.Add(this.selectSQLButton);
            this.groupBox1.Controls.Add(this.versionLabel);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.comboDbs);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // selectFSButton
            // 
            resources.ApplyResources(this.selectFSButton, "selectFSButton");
            this.selectFSButton.Name = "selectFSButton";
            this.selectFSButton.UseVisualStyleBackColor = true;
            this.selectFSButton.Click += new System.EventHandler(this.selectFSButton_Click);
            // 
            // sourceFSText
            // 
            resources.ApplyResources(this.sourceFSText, "sourceFSText");
            this.sourceFSText.Name = "sourceFSText";
            this.sourceFSText.Validated += new System.EventHandler(this.sourceFSText_Validated);
            // 
            // databaseFSLabel
            // 
            resources.ApplyResources(this.databaseFSLabel, "databaseFSLabel");
            this.databaseFSLabel.Name = "databaseFSLabel";
            // 
            // serverText
            // 
            resources.ApplyResources(this.serverText, "serverText");
            this.serverText.Name = "serverText";
            this.serverText.ReadOnly = true;
            this.serverText.TextChanged += new System.EventHandler(this.serverText_TextChanged);
            // 
            // selectSQLButton
            // 
            resources.ApplyResources(this.selectSQLButton, "selectSQLButton");
            this.selectSQLButton.Name = "selectSQLButton";
            this.selectSQLButton.UseVisualStyleBackColor = true;
            this.selectSQLButton.Click += new System.EventHandler(this.selectSQLButton_Click);
            // 
            // statusStrip1
            // 
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.progressBar,
            this.percentageLabel,
            this.statusLabel});
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.SizingGrip = false;
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            // 
            // percentageLabel
            // 
            resources.ApplyResources(this.percentageLabel, "percentageLabel");
            this.percentageLabel.Name = "percentageLabel";
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";
            // 
            // destinationText
            // 
            resources.ApplyResources(this.destinationText, "destinationText");
            this.destinationText.Name = "destinationText";
            this.destinationText.Validated += new System.EventHandler(this.destinationText_Validated);
            // 
            // selectBixButton
            // 
            resources.ApplyResources(this.selectBixButton, "selectBixButton");
            this.selectBixButton.Name = "selectBixButton";
            this.selectBixButton.UseVisualStyleBackColor = true;
            this.selectBixButton.Click += new System.EventHandler(this.selectBixButton_Click);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.destinationText);
            this.Controls.Add(this.selectBixButton);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.exportRawDataButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboDbs;
        private System.Windows.Forms.Button exportRawDataButton;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.Label versionLabel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button selectSQLButton;
        private System.Windows.Forms.TextBox serverText;
        private System.Windows.Forms.Button selectFSButton;
        private System.Windows.Forms.TextBox sourceFSText;
        private System.Windows.Forms.Label databaseFSLabel;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.TextBox destinationText;
        private System.Windows.Forms.Button selectBixButton;
        private System.Windows.Forms.Label label4;
        protected System.Windows.Forms.ToolStripProgressBar progressBar;
        internal System.Windows.Forms.ToolStripStatusLabel percentageLabel;
    }
}
