namespace UC4Tool
{
    partial class FormUC4Tool
    {
        /// <summary>
        /// 设计器必需的变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormUC4Tool));
            this.comboBoxBatteryType = new System.Windows.Forms.ComboBox();
            this.comboBoxCurrent = new System.Windows.Forms.ComboBox();
            this.comboBoxVolt = new System.Windows.Forms.ComboBox();
            this.buttonUpgrade = new System.Windows.Forms.Button();
            this.labelBatteryType = new System.Windows.Forms.Label();
            this.labelFullVoltage = new System.Windows.Forms.Label();
            this.labelChargingCurrent = new System.Windows.Forms.Label();
            this.buttonSet = new System.Windows.Forms.Button();
            this.labelPn = new System.Windows.Forms.Label();
            this.labelDeviceInfo = new System.Windows.Forms.Label();
            this.timerCommunication = new System.Windows.Forms.Timer(this.components);
            this.timerUpdateCheck = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // comboBoxBatteryType
            // 
            this.comboBoxBatteryType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxBatteryType.FormattingEnabled = true;
            this.comboBoxBatteryType.Items.AddRange(new object[] {
            "LiHv",
            "LiPo"});
            this.comboBoxBatteryType.Location = new System.Drawing.Point(150, 85);
            this.comboBoxBatteryType.Name = "comboBoxBatteryType";
            this.comboBoxBatteryType.Size = new System.Drawing.Size(101, 20);
            this.comboBoxBatteryType.TabIndex = 0;
            this.comboBoxBatteryType.SelectedIndexChanged += new System.EventHandler(this.comboBoxBatteryType_SelectedIndexChanged);
            // 
            // comboBoxCurrent
            // 
            this.comboBoxCurrent.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCurrent.FormattingEnabled = true;
            this.comboBoxCurrent.Items.AddRange(new object[] {
            "0.5A",
            "1.0A",
            "1.5A"});
            this.comboBoxCurrent.Location = new System.Drawing.Point(150, 175);
            this.comboBoxCurrent.Name = "comboBoxCurrent";
            this.comboBoxCurrent.Size = new System.Drawing.Size(101, 20);
            this.comboBoxCurrent.TabIndex = 1;
            // 
            // comboBoxVolt
            // 
            this.comboBoxVolt.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxVolt.FormattingEnabled = true;
            this.comboBoxVolt.Location = new System.Drawing.Point(150, 130);
            this.comboBoxVolt.Name = "comboBoxVolt";
            this.comboBoxVolt.Size = new System.Drawing.Size(101, 20);
            this.comboBoxVolt.TabIndex = 2;
            // 
            // buttonUpgrade
            // 
            this.buttonUpgrade.BackColor = System.Drawing.Color.Transparent;
            this.buttonUpgrade.FlatAppearance.BorderSize = 0;
            this.buttonUpgrade.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonUpgrade.ForeColor = System.Drawing.Color.Crimson;
            this.buttonUpgrade.Location = new System.Drawing.Point(182, 239);
            this.buttonUpgrade.Name = "buttonUpgrade";
            this.buttonUpgrade.Size = new System.Drawing.Size(10, 23);
            this.buttonUpgrade.TabIndex = 3;
            this.buttonUpgrade.UseVisualStyleBackColor = false;
            this.buttonUpgrade.Click += new System.EventHandler(this.buttonUpgrade_Click);
            // 
            // labelBatteryType
            // 
            this.labelBatteryType.AutoSize = true;
            this.labelBatteryType.Location = new System.Drawing.Point(32, 85);
            this.labelBatteryType.Name = "labelBatteryType";
            this.labelBatteryType.Size = new System.Drawing.Size(77, 12);
            this.labelBatteryType.TabIndex = 5;
            this.labelBatteryType.Text = "Battery Type";
            // 
            // labelFullVoltage
            // 
            this.labelFullVoltage.AutoSize = true;
            this.labelFullVoltage.Location = new System.Drawing.Point(32, 130);
            this.labelFullVoltage.Name = "labelFullVoltage";
            this.labelFullVoltage.Size = new System.Drawing.Size(77, 12);
            this.labelFullVoltage.TabIndex = 6;
            this.labelFullVoltage.Text = "Full Voltage";
            // 
            // labelChargingCurrent
            // 
            this.labelChargingCurrent.AutoSize = true;
            this.labelChargingCurrent.Location = new System.Drawing.Point(32, 175);
            this.labelChargingCurrent.Name = "labelChargingCurrent";
            this.labelChargingCurrent.Size = new System.Drawing.Size(101, 12);
            this.labelChargingCurrent.TabIndex = 7;
            this.labelChargingCurrent.Text = "Charging Current";
            // 
            // buttonSet
            // 
            this.buttonSet.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.buttonSet.Location = new System.Drawing.Point(302, 130);
            this.buttonSet.Name = "buttonSet";
            this.buttonSet.Size = new System.Drawing.Size(62, 23);
            this.buttonSet.TabIndex = 8;
            this.buttonSet.Text = "Set";
            this.buttonSet.UseVisualStyleBackColor = true;
            this.buttonSet.Click += new System.EventHandler(this.buttonSet_Click);
            // 
            // labelPn
            // 
            this.labelPn.AutoSize = true;
            this.labelPn.Location = new System.Drawing.Point(32, 48);
            this.labelPn.Name = "labelPn";
            this.labelPn.Size = new System.Drawing.Size(47, 12);
            this.labelPn.TabIndex = 10;
            this.labelPn.Text = "labelPn";
            // 
            // labelDeviceInfo
            // 
            this.labelDeviceInfo.AutoSize = true;
            this.labelDeviceInfo.Location = new System.Drawing.Point(32, 20);
            this.labelDeviceInfo.Name = "labelDeviceInfo";
            this.labelDeviceInfo.Size = new System.Drawing.Size(95, 12);
            this.labelDeviceInfo.TabIndex = 11;
            this.labelDeviceInfo.Text = "labelDeviceInfo";
            // 
            // timerCommunication
            // 
            this.timerCommunication.Interval = 500;
            this.timerCommunication.Tick += new System.EventHandler(this.timerCommunication_Tick);
            // 
            // timerUpdateCheck
            // 
            this.timerUpdateCheck.Interval = 500;
            this.timerUpdateCheck.Tick += new System.EventHandler(this.timerUpdateCheck_Tick);
            // 
            // FormUC4Tool
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(376, 263);
            this.Controls.Add(this.labelDeviceInfo);
            this.Controls.Add(this.labelPn);
            this.Controls.Add(this.buttonSet);
            this.Controls.Add(this.labelChargingCurrent);
            this.Controls.Add(this.labelFullVoltage);
            this.Controls.Add(this.labelBatteryType);
            this.Controls.Add(this.buttonUpgrade);
            this.Controls.Add(this.comboBoxVolt);
            this.Controls.Add(this.comboBoxCurrent);
            this.Controls.Add(this.comboBoxBatteryType);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormUC4Tool";
            this.Text = "UC4Tool";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormUC4Tool_FormClosed);
            this.Load += new System.EventHandler(this.FormUC4Tool_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox comboBoxBatteryType;
        private System.Windows.Forms.ComboBox comboBoxCurrent;
        private System.Windows.Forms.ComboBox comboBoxVolt;
        private System.Windows.Forms.Button buttonUpgrade;
        private System.Windows.Forms.Label labelBatteryType;
        private System.Windows.Forms.Label labelFullVoltage;
        private System.Windows.Forms.Label labelChargingCurrent;
        private System.Windows.Forms.Button buttonSet;
        private System.Windows.Forms.Label labelPn;
        private System.Windows.Forms.Label labelDeviceInfo;
        private System.Windows.Forms.Timer timerCommunication;
        private System.Windows.Forms.Timer timerUpdateCheck;
    }
}
