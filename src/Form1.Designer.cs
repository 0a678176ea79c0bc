namespace CLI_GUI
{
    partial class Form1 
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
            this.lboxMonitor = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // lboxMonitor
            // 
            this.lboxMonitor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lboxMonitor.FormattingEnabled = true;
            this.lboxMonitor.Location = new System.Drawing.Point(0, 0);
            this.lboxMonitor.Name = "lboxMonitor";
            this.lboxMonitor.Size = new System.Drawing.Size(511, 464);
            this.lboxMonitor.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(511, 464);
            this.Controls.Add(this.lboxMonitor);
            this.Name = "Form1";
            this.Text = "Call Line Identifier GUI - Ver. 1.0";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListBox lboxMonitor;
    }
}
