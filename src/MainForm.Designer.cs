namespace Pritebex.Printing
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.space = new System.Windows.Forms.ToolStripStatusLabel();
            this.copyRight = new System.Windows.Forms.ToolStripStatusLabel();
            this.messageBox = new System.Windows.Forms.TextBox();
            this.statusMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // statusStrip
            // 
            this.statusStrip.Location = new System.Drawing.Point(0, 347);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(600, 22);
            this.statusStrip.TabIndex = 0;
            this.statusStrip.MouseClick += new System.Windows.Forms.MouseEventHandler(this.statusStrip_MouseClick);
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // space
            // 
            this.space.Name = "space";
            this.space.Size = new System.Drawing.Size(269, 17);
            this.space.Spring = true;
            // 
            // copyRight
            // 
            this.copyRight.Font = new System.Drawing.Font("Arial", 9F);
            this.copyRight.Name = "copyRight";
            this.copyRight.Size = new System.Drawing.Size(316, 17);
            this.copyRight.Text = "Copyright ©  2016 Example Trading Ltd. All Rights Reserved.";
            // 
            // messageBox
            // 
            this.messageBox.BackColor = System.Drawing.Color.White;
            this.messageBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.messageBox.Font = new System.Drawing.Font("新細明體", 12F);
            this.messageBox.Location = new System.Drawing.Point(0, 0);
            this.messageBox.Multiline = true;
            this.messageBox.Name = "messageBox";
            this.messageBox.ReadOnly = true;
            this.messageBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.messageBox.Size = new System.Drawing.Size(600, 347);
            this.messageBox.TabIndex = 1;
            // 
            // statusMenuStrip
            // 
            this.statusMenuStrip.Name = "contextMenuStrip1";
            this.statusMenuStrip.Size = new System.Drawing.Size(61, 4);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "Pritebex.Payment";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 369);
            this.Controls.Add(this.messageBox);
            this.Controls.Add(this.statusStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "RARe - PriteBex";
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel copyRight;
        private System.Windows.Forms.ToolStripStatusLabel space;
        private System.Windows.Forms.TextBox messageBox;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.ContextMenuStrip statusMenuStrip;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
    }
}
