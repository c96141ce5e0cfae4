namespace UC4Tool
{
    partial class LanguageSelection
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LanguageSelection));
            this.labelWaitingDevice = new System.Windows.Forms.Label();
            this.comboBoxLanguageSelect = new System.Windows.Forms.ComboBox();
            this.timerCheckDeviceConnected = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // labelWaitingDevice
            // 
            this.labelWaitingDevice.Location = new System.Drawing.Point(12, 42);
            this.labelWaitingDevice.Name = "labelWaitingDevice";
            this.labelWaitingDevice.Size = new System.Drawing.Size(279, 15);
            this.labelWaitingDevice.TabIndex = 0;
            this.labelWaitingDevice.Text = "Waiting for device connected";
            this.labelWaitingDevice.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // comboBoxLanguageSelect
            // 
            this.comboBoxLanguageSelect.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.comboBoxLanguageSelect.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLanguageSelect.Font = new System.Drawing.Font("宋体", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.comboBoxLanguageSelect.FormattingEnabled = true;
            this.comboBoxLanguageSelect.Location = new System.Drawing.Point(86, 72);
            this.comboBoxLanguageSelect.Name = "comboBoxLanguageSelect";
            this.comboBoxLanguageSelect.Size = new System.Drawing.Size(121, 28);
            this.comboBoxLanguageSelect.TabIndex = 1;
            this.comboBoxLanguageSelect.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.comboBoxLanguageSelect_DrawItem);
            this.comboBoxLanguageSelect.SelectedIndexChanged += new System.EventHandler(this.comboBoxLanguageSelect_SelectedIndexChanged);
            // 
            // timerCheckDeviceConnected
            // 
            this.timerCheckDeviceConnected.Interval = 500;
            this.timerCheckDeviceConnected.Tick += new System.EventHandler(this.timerCheckDeviceConnected_Tick);
            // 
            // LanguageSelection
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(308, 167);
            this.Controls.Add(this.comboBoxLanguageSelect);
            this.Controls.Add(this.labelWaitingDevice);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "LanguageSelection";
            this.Text = "Connect device";
            this.Load += new System.EventHandler(this.LanguageSelection_Load);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label labelWaitingDevice;
        private System.Windows.Forms.ComboBox comboBoxLanguageSelect;
        private System.Windows.Forms.Timer timerCheckDeviceConnected;
    }
}
