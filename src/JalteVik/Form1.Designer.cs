namespace JalteVik
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tenantsGrid = new System.Windows.Forms.DataGridView();
            this.panelTop = new System.Windows.Forms.Panel();
            this.textSearch = new System.Windows.Forms.TextBox();
            this.btnRestart = new System.Windows.Forms.Button();
            this.richTextBoxProcesses = new System.Windows.Forms.RichTextBox();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.toolStripLabelTenants = new System.Windows.Forms.ToolStripLabel();
            this.toolStripLabelChat = new System.Windows.Forms.ToolStripLabel();
            this.toolStripLabelSession = new System.Windows.Forms.ToolStripLabel();
            this.toolStripLabelProgressBar = new System.Windows.Forms.ToolStripLabel();
            this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.toolStripLabelLogs = new System.Windows.Forms.ToolStripLabel();
            ((System.ComponentModel.ISupportInitialize)(this.tenantsGrid)).BeginInit();
            this.panelTop.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // tenantsGrid
            // 
            this.tenantsGrid.AllowUserToAddRows = false;
            this.tenantsGrid.AllowUserToDeleteRows = false;
            this.tenantsGrid.ReadOnly = true;
            this.tenantsGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tenantsGrid.Name = "tenantsGrid";
            this.tenantsGrid.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.tenantsGrid_CellClick);
            this.tenantsGrid.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.tenantsGrid_CellDoubleClick);
            // 
            // panelTop
            // 
            this.panelTop.Controls.Add(this.textSearch);
            this.panelTop.Controls.Add(this.btnRestart);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Height = 32;
            this.panelTop.Name = "panelTop";
            // 
            // textSearch
            // 
            this.textSearch.Location = new System.Drawing.Point(6, 5);
            this.textSearch.Name = "textSearch";
            this.textSearch.Size = new System.Drawing.Size(300, 22);
            this.textSearch.TextChanged += new System.EventHandler(this.textSearch_TextChanged);
            // 
            // btnRestart
            // 
            this.btnRestart.Location = new System.Drawing.Point(312, 4);
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.Size = new System.Drawing.Size(90, 24);
            this.btnRestart.Text = "Restart";
            this.btnRestart.Click += new System.EventHandler(this.btnRestart_Click);
            // 
            // richTextBoxProcesses
            // 
            this.richTextBoxProcesses.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.richTextBoxProcesses.Height = 120;
            this.richTextBoxProcesses.Name = "richTextBoxProcesses";
            this.richTextBoxProcesses.ReadOnly = true;
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabelTenants,
            this.toolStripLabelChat,
            this.toolStripLabelSession,
            this.toolStripLabelProgressBar,
            this.toolStripProgressBar,
            this.toolStripLabelLogs});
            this.statusStrip.Name = "statusStrip";
            this.toolStripLabelTenants.Text = "Tenants: 0";
            this.toolStripLabelChat.Text = "Chat: 0";
            this.toolStripLabelSession.Text = "Session: 0";
            this.toolStripLabelProgressBar.Visible = false;
            this.toolStripProgressBar.Maximum = 100;
            this.toolStripProgressBar.Visible = false;
            this.toolStripLabelLogs.Text = "Logs";
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(900, 560);
            this.Controls.Add(this.tenantsGrid);
            this.Controls.Add(this.richTextBoxProcesses);
            this.Controls.Add(this.panelTop);
            this.Controls.Add(this.statusStrip);
            this.Name = "Form1";
            this.Text = "ObsalinHost";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.tenantsGrid)).EndInit();
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.DataGridView tenantsGrid;
        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.TextBox textSearch;
        private System.Windows.Forms.Button btnRestart;
        private System.Windows.Forms.RichTextBox richTextBoxProcesses;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripLabel toolStripLabelTenants;
        private System.Windows.Forms.ToolStripLabel toolStripLabelChat;
        private System.Windows.Forms.ToolStripLabel toolStripLabelSession;
        private System.Windows.Forms.ToolStripLabel toolStripLabelProgressBar;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;
        private System.Windows.Forms.ToolStripLabel toolStripLabelLogs;
    }
}
