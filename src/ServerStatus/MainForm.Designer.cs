namespace ServerStatus
{
    partial class MainForm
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.textLog = new System.Windows.Forms.TextBox();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.clearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pauseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resumeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.commServerStatusIcon = new System.Windows.Forms.PictureBox();
            this.commServerStatusText = new System.Windows.Forms.Label();
            this.commServerRestartButton = new System.Windows.Forms.Button();
            this.iisServerStatusIcon = new System.Windows.Forms.PictureBox();
            this.iisServerStatusText = new System.Windows.Forms.Label();
            this.iisServerRestartButton = new System.Windows.Forms.Button();
            this.checkBoxAutoRestart = new System.Windows.Forms.CheckBox();
            this.dbServerStatusIcon = new System.Windows.Forms.PictureBox();
            this.dbServerStatusText = new System.Windows.Forms.Label();
            this.dbServerTestButton = new System.Windows.Forms.Button();
            this.eventServerStatusIcon = new System.Windows.Forms.PictureBox();
            this.eventServerStatusText = new System.Windows.Forms.Label();
            this.eventServerRestartButton = new System.Windows.Forms.Button();
            this.rabbitMQRestartButton = new System.Windows.Forms.Button();
            this.rabbitMQStatusIcon = new System.Windows.Forms.PictureBox();
            this.rabbitMQStatusText = new System.Windows.Forms.Label();
            this.statusStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.commServerStatusIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.iisServerStatusIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dbServerStatusIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventServerStatusIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rabbitMQStatusIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 428);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(585, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // textLog
            // 
            this.textLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textLog.ContextMenuStrip = this.contextMenuStrip1;
            this.textLog.Location = new System.Drawing.Point(0, 160);
            this.textLog.Multiline = true;
            this.textLog.Name = "textLog";
            this.textLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textLog.Size = new System.Drawing.Size(585, 270);
            this.textLog.TabIndex = 10;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.clearToolStripMenuItem,
            this.pauseToolStripMenuItem,
            this.resumeToolStripMenuItem,
            this.copyToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(117, 92);
            // 
            // clearToolStripMenuItem
            // 
            this.clearToolStripMenuItem.Name = "clearToolStripMenuItem";
            this.clearToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.clearToolStripMenuItem.Text = "Clear";
            this.clearToolStripMenuItem.Click += new System.EventHandler(this.ClearToolStripMenuItem_Click);
            // 
            // pauseToolStripMenuItem
            // 
            this.pauseToolStripMenuItem.Name = "pauseToolStripMenuItem";
            this.pauseToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.pauseToolStripMenuItem.Text = "Pause";
            this.pauseToolStripMenuItem.Click += new System.EventHandler(this.PauseToolStripMenuItem_Click);
            // 
            // resumeToolStripMenuItem
            // 
            this.resumeToolStripMenuItem.Name = "resumeToolStripMenuItem";
            this.resumeToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.resumeToolStripMenuItem.Text = "Resume";
            this.resumeToolStripMenuItem.Click += new System.EventHandler(this.ResumeToolStripMenuItem_Click);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.copyToolStripMenuItem.Text = "Copy";
            this.copyToolStripMenuItem.Click += new System.EventHandler(this.CopyToolStripMenuItem_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon1.BalloonTipText = "Welcome to LordaVo Server Status & Manager";
            this.notifyIcon1.BalloonTipTitle = "Server Status";
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "LordaVo Server Status & Manager";
            this.notifyIcon1.Visible = true;
            // 
            // commServerStatusIcon
            // 
            this.commServerStatusIcon.Location = new System.Drawing.Point(10, 10);
            this.commServerStatusIcon.Name = "commServerStatusIcon";
            this.commServerStatusIcon.Size = new System.Drawing.Size(16, 16);
            this.commServerStatusIcon.TabIndex = 1;
            this.commServerStatusIcon.TabStop = false;
            // 
            // commServerStatusText
            // 
            this.commServerStatusText.AutoSize = true;
            this.commServerStatusText.Location = new System.Drawing.Point(30, 11);
            this.commServerStatusText.Name = "commServerStatusText";
            this.commServerStatusText.Size = new System.Drawing.Size(168, 15);
            this.commServerStatusText.TabIndex = 2;
            this.commServerStatusText.Text = "Comm server status: unknown";
            // 
            // commServerRestartButton
            // 
            this.commServerRestartButton.Location = new System.Drawing.Point(300, 7);
            this.commServerRestartButton.Name = "commServerRestartButton";
            this.commServerRestartButton.Size = new System.Drawing.Size(75, 23);
            this.commServerRestartButton.TabIndex = 3;
            this.commServerRestartButton.Text = "Restart";
            this.commServerRestartButton.Click += new System.EventHandler(this.CommServiceRestartButton_Click);
            // 
            // iisServerStatusIcon
            // 
            this.iisServerStatusIcon.Location = new System.Drawing.Point(10, 40);
            this.iisServerStatusIcon.Name = "iisServerStatusIcon";
            this.iisServerStatusIcon.Size = new System.Drawing.Size(16, 16);
            this.iisServerStatusIcon.TabIndex = 4;
            this.iisServerStatusIcon.TabStop = false;
            // 
            // iisServerStatusText
            // 
            this.iisServerStatusText.AutoSize = true;
            this.iisServerStatusText.Location = new System.Drawing.Point(30, 41);
            this.iisServerStatusText.Name = "iisServerStatusText";
            this.iisServerStatusText.Size = new System.Drawing.Size(143, 15);
            this.iisServerStatusText.TabIndex = 5;
            this.iisServerStatusText.Text = "IIS server status: unknown";
            // 
            // iisServerRestartButton
            // 
            this.iisServerRestartButton.Location = new System.Drawing.Point(300, 37);
            this.iisServerRestartButton.Name = "iisServerRestartButton";
            this.iisServerRestartButton.Size = new System.Drawing.Size(75, 23);
            this.iisServerRestartButton.TabIndex = 6;
            this.iisServerRestartButton.Text = "Restart";
            this.iisServerRestartButton.Click += new System.EventHandler(this.IISServerRestartButton_Click);
            // 
            // checkBoxAutoRestart
            // 
            this.checkBoxAutoRestart.Location = new System.Drawing.Point(392, 36);
            this.checkBoxAutoRestart.Name = "checkBoxAutoRestart";
            this.checkBoxAutoRestart.Size = new System.Drawing.Size(175, 24);
            this.checkBoxAutoRestart.TabIndex = 7;
            this.checkBoxAutoRestart.Text = "Auto restart IIS on failure";
            this.checkBoxAutoRestart.CheckedChanged += new System.EventHandler(this.CheckBoxAutoRestartChanged);
            // 
            // dbServerStatusIcon
            // 
            this.dbServerStatusIcon.Location = new System.Drawing.Point(10, 70);
            this.dbServerStatusIcon.Name = "dbServerStatusIcon";
            this.dbServerStatusIcon.Size = new System.Drawing.Size(16, 16);
            this.dbServerStatusIcon.TabIndex = 8;
            this.dbServerStatusIcon.TabStop = false;
            // 
            // dbServerStatusText
            // 
            this.dbServerStatusText.AutoSize = true;
            this.dbServerStatusText.Location = new System.Drawing.Point(30, 71);
            this.dbServerStatusText.Name = "dbServerStatusText";
            this.dbServerStatusText.Size = new System.Drawing.Size(179, 15);
            this.dbServerStatusText.TabIndex = 9;
            this.dbServerStatusText.Text = "Database server status: unknown";
            // 
            // dbServerTestButton
            // 
            this.dbServerTestButton.Location = new System.Drawing.Point(300, 67);
            this.dbServerTestButton.Name = "dbServerTestButton";
            this.dbServerTestButton.Size = new System.Drawing.Size(75, 23);
            this.dbServerTestButton.TabIndex = 10;
            this.dbServerTestButton.Text = "Test";
            this.dbServerTestButton.Click += new System.EventHandler(this.DBServerTestButton_Click);
            // 
            // eventServerStatusIcon
            // 
            this.eventServerStatusIcon.Location = new System.Drawing.Point(10, 100);
            this.eventServerStatusIcon.Name = "eventServerStatusIcon";
            this.eventServerStatusIcon.Size = new System.Drawing.Size(16, 16);
            this.eventServerStatusIcon.TabIndex = 11;
            this.eventServerStatusIcon.TabStop = false;
            // 
            // eventServerStatusText
            // 
            this.eventServerStatusText.AutoSize = true;
            this.eventServerStatusText.Location = new System.Drawing.Point(30, 101);
            this.eventServerStatusText.Name = "eventServerStatusText";
            this.eventServerStatusText.Size = new System.Drawing.Size(165, 15);
            this.eventServerStatusText.TabIndex = 12;
            this.eventServerStatusText.Text = "Event service status: unknown";
            // 
            // eventServerRestartButton
            // 
            this.eventServerRestartButton.Location = new System.Drawing.Point(300, 97);
            this.eventServerRestartButton.Name = "eventServerRestartButton";
            this.eventServerRestartButton.Size = new System.Drawing.Size(75, 23);
            this.eventServerRestartButton.TabIndex = 13;
            this.eventServerRestartButton.Text = "Restart";
            this.eventServerRestartButton.Click += new System.EventHandler(this.EventServiceRestartButton_Click);
            // 
            // rabbitMQStatusIcon
            // 
            this.rabbitMQStatusIcon.Location = new System.Drawing.Point(10, 131);
            this.rabbitMQStatusIcon.Name = "rabbitMQStatusIcon";
            this.rabbitMQStatusIcon.Size = new System.Drawing.Size(16, 16);
            this.rabbitMQStatusIcon.TabIndex = 14;
            this.rabbitMQStatusIcon.TabStop = false;
            // 
            // rabbitMQStatusText
            // 
            this.rabbitMQStatusText.AutoSize = true;
            this.rabbitMQStatusText.Location = new System.Drawing.Point(30, 132);
            this.rabbitMQStatusText.Name = "rabbitMQStatusText";
            this.rabbitMQStatusText.Size = new System.Drawing.Size(151, 15);
            this.rabbitMQStatusText.TabIndex = 15;
            this.rabbitMQStatusText.Text = "RabbitMQ status: unknown";
            // 
            // rabbitMQRestartButton
            // 
            this.rabbitMQRestartButton.Location = new System.Drawing.Point(300, 128);
            this.rabbitMQRestartButton.Name = "rabbitMQRestartButton";
            this.rabbitMQRestartButton.Size = new System.Drawing.Size(75, 23);
            this.rabbitMQRestartButton.TabIndex = 16;
            this.rabbitMQRestartButton.Text = "Restart";
            this.rabbitMQRestartButton.Click += new System.EventHandler(this.RabbitMQRestartButton_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(585, 450);
            this.Controls.Add(this.rabbitMQStatusIcon);
            this.Controls.Add(this.rabbitMQStatusText);
            this.Controls.Add(this.rabbitMQRestartButton);
            this.Controls.Add(this.eventServerStatusIcon);
            this.Controls.Add(this.eventServerStatusText);
            this.Controls.Add(this.eventServerRestartButton);
            this.Controls.Add(this.commServerStatusIcon);
            this.Controls.Add(this.commServerStatusText);
            this.Controls.Add(this.commServerRestartButton);
            this.Controls.Add(this.iisServerStatusIcon);
            this.Controls.Add(this.iisServerStatusText);
            this.Controls.Add(this.iisServerRestartButton);
            this.Controls.Add(this.checkBoxAutoRestart);
            this.Controls.Add(this.dbServerStatusIcon);
            this.Controls.Add(this.dbServerStatusText);
            this.Controls.Add(this.dbServerTestButton);
            this.Controls.Add(this.textLog);
            this.Controls.Add(this.statusStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "LordaVo Server Status & Manager";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.commServerStatusIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.iisServerStatusIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dbServerStatusIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventServerStatusIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rabbitMQStatusIcon)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.TextBox textLog;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.PictureBox commServerStatusIcon;
        private System.Windows.Forms.Label commServerStatusText;
        private System.Windows.Forms.Button commServerRestartButton;
        private System.Windows.Forms.PictureBox iisServerStatusIcon;
        private System.Windows.Forms.Label iisServerStatusText;
        private System.Windows.Forms.Button iisServerRestartButton;
        private System.Windows.Forms.CheckBox checkBoxAutoRestart;
        private System.Windows.Forms.PictureBox dbServerStatusIcon;
        private System.Windows.Forms.Label dbServerStatusText;
        private System.Windows.Forms.Button dbServerTestButton;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem clearToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pauseToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem resumeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        private System.Windows.Forms.PictureBox eventServerStatusIcon;
        private System.Windows.Forms.Label eventServerStatusText;
        private System.Windows.Forms.Button eventServerRestartButton;
        private System.Windows.Forms.Button rabbitMQRestartButton;
        private System.Windows.Forms.PictureBox rabbitMQStatusIcon;
        private System.Windows.Forms.Label rabbitMQStatusText;
    }
}
