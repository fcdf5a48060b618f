namespace GarneLix.ThinkHighlight.Manager
{
	partial class FormMain
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.textBoxLog = new System.Windows.Forms.TextBox();
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuConnect = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuDisconnect = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuExit = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuSetup = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuLicense = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuInstall = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuUpgrade = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuUninstall = new System.Windows.Forms.ToolStripMenuItem();
			this.debugToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuLicenseInformation = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuClrProperties = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuAppDomains = new System.Windows.Forms.ToolStripMenuItem();
			this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuOnlineHelp = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuCheckUpdates = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.toolStripButtonConnect = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripComboBoxDatabases = new System.Windows.Forms.ToolStripComboBox();
			this.toolStripContainer1 = new System.Windows.Forms.ToolStripContainer();
			this.menuStrip1.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			this.toolStripContainer1.TopToolStripPanel.SuspendLayout();
			this.toolStripContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBoxLog
			// 
			this.textBoxLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxLog.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.textBoxLog.Location = new System.Drawing.Point(0, 49);
			this.textBoxLog.Margin = new System.Windows.Forms.Padding(0);
			this.textBoxLog.Multiline = true;
			this.textBoxLog.Name = "textBoxLog";
			this.textBoxLog.ReadOnly = true;
			this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxLog.Size = new System.Drawing.Size(714, 360);
			this.textBoxLog.TabIndex = 21;
			this.textBoxLog.WordWrap = false;
			// 
			// menuStrip1
			// 
			this.menuStrip1.GripMargin = new System.Windows.Forms.Padding(2);
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileToolStripMenuItem,
			this.toolStripMenuSetup,
			this.debugToolStripMenuItem,
			this.helpToolStripMenuItem});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Padding = new System.Windows.Forms.Padding(3, 2, 0, 2);
			this.menuStrip1.Size = new System.Drawing.Size(714, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuConnect,
			this.toolStripMenuDisconnect,
			this.toolStripSeparator5,
			this.toolStripMenuExit});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			this.fileToolStripMenuItem.Text = "&File";
			// 
			// toolStripMenuConnect
			// 
			this.toolStripMenuConnect.Name = "toolStripMenuConnect";
			this.toolStripMenuConnect.Size = new System.Drawing.Size(168, 22);
			this.toolStripMenuConnect.Text = "&Connect Server...";
			this.toolStripMenuConnect.Click += new System.EventHandler(this.toolStripMenuConnect_Click);
			// 
			// toolStripMenuDisconnect
			// 
			this.toolStripMenuDisconnect.Enabled = false;
			this.toolStripMenuDisconnect.Name = "toolStripMenuDisconnect";
			this.toolStripMenuDisconnect.Size = new System.Drawing.Size(168, 22);
			this.toolStripMenuDisconnect.Text = "&Disconnect Server";
			this.toolStripMenuDisconnect.Click += new System.EventHandler(this.toolStripMenuDisconnect_Click);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(165, 6);
			// 
			// toolStripMenuExit
			// 
			this.toolStripMenuExit.Name = "toolStripMenuExit";
			this.toolStripMenuExit.Size = new System.Drawing.Size(168, 22);
			this.toolStripMenuExit.Text = "E&xit";
			this.toolStripMenuExit.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// toolStripMenuSetup
			// 
			this.toolStripMenuSetup.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuLicense,
			this.toolStripSeparator3,
			this.toolStripMenuInstall,
			this.toolStripMenuUpgrade,
			this.toolStripMenuUninstall});
			this.toolStripMenuSetup.Name = "toolStripMenuSetup";
			this.toolStripMenuSetup.Size = new System.Drawing.Size(49, 20);
			this.toolStripMenuSetup.Text = "&Setup";
			// 
			// toolStripMenuLicense
			// 
			this.toolStripMenuLicense.Enabled = false;
			this.toolStripMenuLicense.Name = "toolStripMenuLicense";
			this.toolStripMenuLicense.Size = new System.Drawing.Size(240, 22);
			this.toolStripMenuLicense.Text = "&License Activation";
			this.toolStripMenuLicense.Click += new System.EventHandler(this.toolStripMenuInstallLicense_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(237, 6);
			// 
			// toolStripMenuInstall
			// 
			this.toolStripMenuInstall.Enabled = false;
			this.toolStripMenuInstall.Name = "toolStripMenuInstall";
			this.toolStripMenuInstall.Size = new System.Drawing.Size(240, 22);
			this.toolStripMenuInstall.Text = "&Install on current database";
			this.toolStripMenuInstall.Click += new System.EventHandler(this.toolStripMenuInstall_Click);
			// 
			// toolStripMenuUpgrade
			// 
			this.toolStripMenuUpgrade.Enabled = false;
			this.toolStripMenuUpgrade.Name = "toolStripMenuUpgrade";
			this.toolStripMenuUpgrade.Size = new System.Drawing.Size(240, 22);
			this.toolStripMenuUpgrade.Text = "Up&grade current database";
			this.toolStripMenuUpgrade.Click += new System.EventHandler(this.toolStripMenuUpgrade_Click);
			// 
			// toolStripMenuUninstall
			// 
			this.toolStripMenuUninstall.Enabled = false;
			this.toolStripMenuUninstall.Name = "toolStripMenuUninstall";
			this.toolStripMenuUninstall.Size = new System.Drawing.Size(240, 22);
			this.toolStripMenuUninstall.Text = "&Uninstall from current database";
			this.toolStripMenuUninstall.Click += new System.EventHandler(this.toolStripMenuUninstall_Click);
			// 
			// debugToolStripMenuItem
			// 
			this.debugToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuLicenseInformation,
			this.toolStripSeparator4,
			this.toolStripMenuClrProperties,
			this.toolStripMenuAppDomains});
			this.debugToolStripMenuItem.Name = "debugToolStripMenuItem";
			this.debugToolStripMenuItem.Size = new System.Drawing.Size(54, 20);
			this.debugToolStripMenuItem.Text = "&Debug";
			// 
			// toolStripMenuLicenseInformation
			// 
			this.toolStripMenuLicenseInformation.Enabled = false;
			this.toolStripMenuLicenseInformation.Name = "toolStripMenuLicenseInformation";
			this.toolStripMenuLicenseInformation.Size = new System.Drawing.Size(179, 22);
			this.toolStripMenuLicenseInformation.Text = "&License Information";
			this.toolStripMenuLicenseInformation.Click += new System.EventHandler(this.toolStripMenuLicenseInformation_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(176, 6);
			// 
			// toolStripMenuClrProperties
			// 
			this.toolStripMenuClrProperties.Enabled = false;
			this.toolStripMenuClrProperties.Name = "toolStripMenuClrProperties";
			this.toolStripMenuClrProperties.Size = new System.Drawing.Size(179, 22);
			this.toolStripMenuClrProperties.Text = "&CLR Properties";
			this.toolStripMenuClrProperties.Click += new System.EventHandler(this.toolStripMenuClrProperties_Click);
			// 
			// toolStripMenuAppDomains
			// 
			this.toolStripMenuAppDomains.Enabled = false;
			this.toolStripMenuAppDomains.Name = "toolStripMenuAppDomains";
			this.toolStripMenuAppDomains.Size = new System.Drawing.Size(179, 22);
			this.toolStripMenuAppDomains.Text = "&AppDomains";
			this.toolStripMenuAppDomains.Click += new System.EventHandler(this.toolStripMenuAppDomains_Click);
			// 
			// helpToolStripMenuItem
			// 
			this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuOnlineHelp,
			this.toolStripSeparator2,
			this.toolStripMenuCheckUpdates,
			this.toolStripSeparator6,
			this.toolStripMenuAbout});
			this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
			this.helpToolStripMenuItem.Text = "&Help";
			// 
			// toolStripMenuOnlineHelp
			// 
			this.toolStripMenuOnlineHelp.Name = "toolStripMenuOnlineHelp";
			this.toolStripMenuOnlineHelp.Size = new System.Drawing.Size(180, 22);
			this.toolStripMenuOnlineHelp.Text = "Online &Help";
			this.toolStripMenuOnlineHelp.Click += new System.EventHandler(this.toolStripMenuOnlineHelp_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(177, 6);
			// 
			// toolStripMenuCheckUpdates
			// 
			this.toolStripMenuCheckUpdates.Name = "toolStripMenuCheckUpdates";
			this.toolStripMenuCheckUpdates.Size = new System.Drawing.Size(180, 22);
			this.toolStripMenuCheckUpdates.Text = "Check for &Updates";
			this.toolStripMenuCheckUpdates.Click += new System.EventHandler(this.toolStripMenuCheckUpdates_Click);
			// 
			// toolStripSeparator6
			// 
			this.toolStripSeparator6.Name = "toolStripSeparator6";
			this.toolStripSeparator6.Size = new System.Drawing.Size(177, 6);
			// 
			// toolStripMenuAbout
			// 
			this.toolStripMenuAbout.Name = "toolStripMenuAbout";
			this.toolStripMenuAbout.Size = new System.Drawing.Size(180, 22);
			this.toolStripMenuAbout.Text = "&About";
			this.toolStripMenuAbout.Click += new System.EventHandler(this.toolStripMenuAbout_Click);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.statusLabel});
			this.statusStrip1.Location = new System.Drawing.Point(0, 409);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(714, 22);
			this.statusStrip1.TabIndex = 22;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// statusLabel
			// 
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(79, 17);
			this.statusLabel.Text = "Disconnected";
			// 
			// toolStrip1
			// 
			this.toolStrip1.Dock = System.Windows.Forms.DockStyle.None;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripButtonConnect,
			this.toolStripSeparator1,
			this.toolStripComboBoxDatabases});
			this.toolStrip1.Location = new System.Drawing.Point(3, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(236, 25);
			this.toolStrip1.TabIndex = 23;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// toolStripButtonConnect
			// 
			this.toolStripButtonConnect.AutoSize = false;
			this.toolStripButtonConnect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripButtonConnect.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripButtonConnect.Name = "toolStripButtonConnect";
			this.toolStripButtonConnect.Size = new System.Drawing.Size(62, 22);
			this.toolStripButtonConnect.Text = "Connect";
			this.toolStripButtonConnect.Click += new System.EventHandler(this.toolStripButtonConnect_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// toolStripComboBoxDatabases
			// 
			this.toolStripComboBoxDatabases.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.toolStripComboBoxDatabases.Enabled = false;
			this.toolStripComboBoxDatabases.Name = "toolStripComboBoxDatabases";
			this.toolStripComboBoxDatabases.Size = new System.Drawing.Size(150, 25);
			this.toolStripComboBoxDatabases.SelectedIndexChanged += new System.EventHandler(this.toolStripComboBoxDatabases_SelectedIndexChanged);
			// 
			// toolStripContainer1
			// 
			this.toolStripContainer1.ContentPanel.Size = new System.Drawing.Size(714, 0);
			this.toolStripContainer1.Dock = System.Windows.Forms.DockStyle.Top;
			this.toolStripContainer1.LeftToolStripPanelVisible = false;
			this.toolStripContainer1.Location = new System.Drawing.Point(0, 24);
			this.toolStripContainer1.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
			this.toolStripContainer1.Name = "toolStripContainer1";
			this.toolStripContainer1.RightToolStripPanelVisible = false;
			this.toolStripContainer1.Size = new System.Drawing.Size(714, 25);
			this.toolStripContainer1.TabIndex = 24;
			this.toolStripContainer1.Text = "toolStripContainer1";
			// 
			// toolStripContainer1.TopToolStripPanel
			// 
			this.toolStripContainer1.TopToolStripPanel.Controls.Add(this.toolStrip1);
			// 
			// FormMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(714, 431);
			this.Controls.Add(this.toolStripContainer1);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.textBoxLog);
			this.Controls.Add(this.menuStrip1);
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "FormMain";
			this.Text = "ThinkHighlight for SQL Server Manager";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMain_FormClosed);
			this.Load += new System.EventHandler(this.FormMain_Load);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
			this.toolStripContainer1.TopToolStripPanel.PerformLayout();
			this.toolStripContainer1.ResumeLayout(false);
			this.toolStripContainer1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.TextBox textBoxLog;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuExit;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuSetup;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuOnlineHelp;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuAbout;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel statusLabel;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton toolStripButtonConnect;
		private System.Windows.Forms.ToolStripComboBox toolStripComboBoxDatabases;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripContainer toolStripContainer1;
		private System.Windows.Forms.ToolStripMenuItem debugToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuClrProperties;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuAppDomains;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuLicense;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuInstall;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuUninstall;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuLicenseInformation;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuConnect;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuDisconnect;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuUpgrade;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuCheckUpdates;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
	}
}
