namespace UC4Tool
{
    partial class ProgressbarForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressbarForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelPercentTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(35, 54);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(266, 34);
            this.progressBar1.TabIndex = 0;
            // 
            // labelPercentTitle
            // 
            this.labelPercentTitle.AutoSize = true;
            this.labelPercentTitle.Location = new System.Drawing.Point(33, 28);
            this.labelPercentTitle.Name = "labelPercentTitle";
            this.labelPercentTitle.Size = new System.Drawing.Size(77, 12);
            this.labelPercentTitle.TabIndex = 1;
            this.labelPercentTitle.Text = "percentTitle";
            // 
            // ProgressbarForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(342, 118);
            this.Controls.Add(this.labelPercentTitle);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ProgressbarForm";
            this.Text = "ProgressbarForm";
            this.Load += new System.EventHandler(this.ProgressbarForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelPercentTitle;
    }
}
