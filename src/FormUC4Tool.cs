/*
 * Drives a HID-connected charger from one form: it shows the device's identity and firmware
 * versions, reads and writes battery type, full-charge voltage and charging current, and offers a
 * firmware upgrade when a bundled image is newer. Commands are queued on a shared
 * BeltazaHidCommunication instance, and timerCommunication sends the head of the queue once per
 * tick. After each send, updateInfo decodes the reply buffer by its first byte and queues a device
 * query whenever the queue is empty, so polling continues. An upgrade halts that loop and hands
 * control to timerUpdateCheck, which waits for the task to finish before closing the form.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace UC4Tool
{
    /// <summary>
    /// Combo box entry that pairs a caption with an image; ToString returns the caption, which is
    /// what a ComboBox displays for a plain object item.
    /// </summary>
    class ComboBoxImageItem
    {
        string Text;
        public Image Img;
        public ComboBoxImageItem(string text,System.Drawing.Image img)
        {
            Text = text;
            Img = img;
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public partial class FormUC4Tool : Form
    {
        /// <summary>
        /// Device battery type codes, equal to comboBoxBatteryType's index plus one: "LiHv" at
        /// index 0 is 1, "LiPo" at index 1 is 2.
        /// </summary>
        public const int BATTERY_TYPE_LIHV = 1;
        public const int BATTERY_TYPE_LIPO = 2;
        /// <summary>
        /// Values for TWorkingPara.type: 0 asks the device for its working parameters, 1 writes new
        /// ones.
        /// </summary>
        public const int WORKING_PARA_COMMAND_TYPE_QUERY = 0;
        public const int WORKING_PARA_COMMAND_TYPE_SET = 1;
        BeltazaHidCommunication beltazaHidCommunicationInstance;
        ProgressbarForm progressbarForm;
        /// <summary>
        /// Set once the upgrade has been offered, so later device-info replies don't prompt again
        /// while this form is open.
        /// </summary>
        bool updateOffered;
        /// <summary>
        /// Must be assigned before the form loads; Load, both timers and FormClosed use it without
        /// a null check.
        /// </summary>
        public BeltazaHidCommunication BeltazaHidCommunicationInstance
        {
            get { return beltazaHidCommunicationInstance; }
            set { beltazaHidCommunicationInstance = value; }
        }
        public FormUC4Tool()
        {
            InitializeComponent();
        }

        private void buttonUpgrade_Click(object sender, EventArgs e)
        {
            LanguageResourceMng languageResource = LanguageResourceMng.getInstance();

            if(MessageBox.Show(languageResource.getString("toUpdateNote"),  languageResource.getString("note"), MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                progressbarForm = new ProgressbarForm(languageResource.getString("updating"));
                progressbarForm.BeltazaHidCommunicationInstance = beltazaHidCommunicationInstance;

                // Polling stops and the queue is cleared before the modal progress dialog opens,
                // so no queued command is sent during the upgrade; timerUpdateCheck keeps ticking
                // while ShowDialog blocks, and it is what later closes the dialog.
                timerCommunication.Stop();
                beltazaHidCommunicationInstance.clearCmdList();

                timerUpdateCheck.Start();
                progressbarForm.ShowDialog();
            }
        }

        private void FormUC4Tool_Load(object sender, EventArgs e)
        {
            LanguageResourceMng languageResource = LanguageResourceMng.getInstance();

            this.Text = languageResource.getString("uc4Tool");
            labelDeviceInfo.Text = languageResource.getString("deviceInfo");
            labelPn.Text = languageResource.getString("");
            labelBatteryType.Text = languageResource.getString("batteryType");
            labelFullVoltage.Text = languageResource.getString("fullVoltage");
            labelChargingCurrent.Text = languageResource.getString("chargingCurrent");
            buttonSet.Text = languageResource.getString("set");
            {//query device
                // Two packets are queued in order: a device query, whose 0xE1 reply fills
                // labelDeviceInfo, then a working-parameter query, whose 0xF3 reply fills the
                // three combo boxes.
                BeltazaHidCommunication.TCmdPacket cmdPacket = new BeltazaHidCommunication.TCmdPacket();
                cmdPacket.bgCMD = BeltazaHidCommunication.BgCMD.QueryDevice;

                beltazaHidCommunicationInstance.addCmdList(cmdPacket);
            }

            {//query para
                BeltazaHidCommunication.TCmdPacket cmdPacket = new BeltazaHidCommunication.TCmdPacket();
                cmdPacket.bgCMD = BeltazaHidCommunication.BgCMD.WriteWorkingPara;

                BeltazaHidCommunication.TWorkingPara workingPara;
                workingPara = new BeltazaHidCommunication.TWorkingPara();
                workingPara.type = WORKING_PARA_COMMAND_TYPE_QUERY;
                cmdPacket.para = workingPara;

                beltazaHidCommunicationInstance.addCmdList(cmdPacket);
            }

            timerCommunication.Start();
        }

        private void timerCommunication_Tick(object sender, EventArgs e)
        {
            LanguageResourceMng languageResource = LanguageResourceMng.getInstance();

            try
            {
                // Stopped first so that a slow write or a message box cannot let another tick
                // overlap this one; it is restarted only at the end of a pass that doesn't throw.
                timerCommunication.Stop();

                BeltazaHidCommunication.TCmdPacket cmdPacket = beltazaHidCommunicationInstance.getCmdListFirstItem();
                // An empty queue goes to the catch block, which reports a communication failure
                // and closes the form.
                if(cmdPacket == null)
                {
                    throw new Exception(languageResource.getString("communicationFailed"));
                }

                if(!beltazaHidCommunicationInstance.write(cmdPacket))
                {
                    // A failed write of a working-parameter packet does not throw: it raises the
                    // upgrade prompt, and the pass continues, so that packet is still removed
                    // below. A failed write of any other packet ends the session.
                    if(BeltazaHidCommunication.BgCMD.WriteWorkingPara == cmdPacket.bgCMD)
                    {//修复设置workingpara的bug
                        buttonUpgrade.PerformClick();
                    }
                    else
                    {
                        throw new Exception(languageResource.getString("communicationFailed"));
                    }
                }

                beltazaHidCommunicationInstance.removeCmdListFirstItem();//写成功, 移除发送的指令
                // updateInfo returns false for an unrecognized reply code or when decoding throws;
                // after a working-parameter packet, that too raises the upgrade prompt.
                if(false == updateInfo())
                {
                    if(BeltazaHidCommunication.BgCMD.WriteWorkingPara == cmdPacket.bgCMD)
                    {//修复设置workingpara的bug
                        buttonUpgrade.PerformClick();
                    }
                }

                // buttonSet_Click sets notifyMessage, so the user gets a confirmation once the
                // write they requested has been sent.
                if(cmdPacket.notifyMessage)
                    MessageBox.Show(languageResource.getString("doOK"));

                timerCommunication.Start();
            }
            catch (Exception ex)
            {
                // Any failure stops polling and closes the form, and closing in turn releases the
                // HID device in FormUC4Tool_FormClosed.
                timerCommunication.Stop();
                MessageBox.Show(languageResource.getString("communicationFailed"));
                Close();
            }
        }

        /// <summary>
        /// Refills the voltage list for a battery type in 10 mV steps: LiHv gives 4.30 V to 4.40 V
        /// (11 items, default index 5 = 4.35 V), LiPo gives 4.10 V to 4.30 V (21 items, default
        /// index 10 = 4.20 V). Any other type leaves the list as it was.
        /// </summary>
        void updateComboBoxVolt(int batteryType)
        {
            if(BATTERY_TYPE_LIHV == batteryType)
            {
                this.comboBoxVolt.Items.Clear();
                for(int i = 0;i <=10;i++)//batteryType == 1
                {
                    int mv = 4300 + i * 10;
                    double v = mv / 1000.0;
                    this.comboBoxVolt.Items.Add(v.ToString("f2") + "V");
                }
                this.comboBoxVolt.SelectedIndex = 2 + 3;//batteryType == 1
            }

            if (BATTERY_TYPE_LIPO == batteryType)
            {
                this.comboBoxVolt.Items.Clear();
                for (int i = 0; i <= 20;i++)//batteryType == 2
                {
                    int mv = 4100 + i * 10;
                    double v = mv / 1000.0;
                    this.comboBoxVolt.Items.Add(v.ToString("f2") + "V");
                }
                this.comboBoxVolt.SelectedIndex = 7 + 3;//batteryType == 2
            }
        }

        /// <summary>
        /// Decodes the latest reply in RxBuffer, choosing by its first byte, and returns false when
        /// the code is unknown or decoding throws. Either way it then queues a device query if the
        /// command queue is empty, which keeps the poll loop alive.
        /// </summary>
        bool updateInfo()
        {
            bool result = true;
            try
            {
                byte[] rxBuffer = beltazaHidCommunicationInstance.RxBuffer;
                switch (rxBuffer[0])
                {
                    case 0xE1:
                        {
                            int index = 1;
                            string pn = "";
                            while (rxBuffer[index] != '\0' && index < 9)
                            {
                                pn += ( (char)rxBuffer[index]).ToString();
                                ++index;
                            }

                            string hw = "HW:" + rxBuffer[9] + "." + rxBuffer[10] + "." + rxBuffer[11] + "." + rxBuffer[12];
                            string bl = "BL:" + rxBuffer[13] + "." + rxBuffer[14] + "." + rxBuffer[15] + "." + rxBuffer[16];
                            string os = "OS:" + rxBuffer[17] + "." + rxBuffer[18] + "." + rxBuffer[19] + "." + rxBuffer[20];

                            labelDeviceInfo.Text = pn + "," + hw + "," + bl + "," + os;
                            // A hardware-version mismatch in checkUpdate throws an exception,
                            // which lands in this method's catch and returns false.
                            if (!updateOffered && checkUpdate())
                            {
                               updateOffered = true;
                               buttonUpgrade.PerformClick();
                            }
                            break;
                        }

                    case 0xF3:
                        {
                            int index = 1;
                            // Byte 1 is a status that must be 0; three little-endian 16-bit values
                            // follow: battery type in bytes 2–3, voltage in mV in bytes 4–5,
                            // current in mA in bytes 6–7.
                            if (rxBuffer[(index++)] == 0)
                            {
                                int batteryType = (rxBuffer[(index++)] & 0xff) + ((rxBuffer[(index++)] & 0xff) << 8);
                                int mv = (rxBuffer[(index++)] & 0xff) + ((rxBuffer[(index++)] & 0xff) << 8);
                                int current = (rxBuffer[(index++)] & 0xff) + ((rxBuffer[(index++)] & 0xff) << 8);
                                // Type 0 clears the selection, and a type above 2 makes this
                                // setter throw, so the reply counts as false. Setting the index
                                // can fire comboBoxBatteryType_SelectedIndexChanged, which refills
                                // the voltage list with its default; the code below refills it
                                // again so that the device's value is the one selected.
                                comboBoxBatteryType.SelectedIndex = batteryType - 1;//combobox json batteryid 1,2

                                if(BATTERY_TYPE_LIHV == batteryType)
                                {
                                    this.comboBoxVolt.Items.Clear();

                                    int i;
                                    int comboBoxVoltIndex = -1;
                                    for (i = 0; i <= 10; i++)//batteryType == 1
                                    {
                                        int currentMv = 4300 + i * 10;
                                        double v = currentMv / 1000.0;
                                        this.comboBoxVolt.Items.Add(v.ToString("f2") + "V");

                                        // Each entry covers a 10 mV band, so 4356 mV falls in
                                        // 4350–4359 and selects index 5 (4.35 V). A value outside
                                        // the list's span matches no band and selects the last
                                        // entry.
                                        if(currentMv <= mv && mv < currentMv + 10)
                                        {
                                            comboBoxVoltIndex = i;
                                        }
                                    }
                                    if(comboBoxVoltIndex < 0)
                                    {
                                        comboBoxVoltIndex = i - 1;
                                    }

                                    this.comboBoxVolt.SelectedIndex = comboBoxVoltIndex;
                                }

                                if (BATTERY_TYPE_LIPO == batteryType)
                                {
                                    this.comboBoxVolt.Items.Clear();
                                    int i;
                                    int comboBoxVoltIndex = -1;
                                    for (i = 0; i <= 20; i++)//batteryType == 2
                                    {
                                        int currentMv = 4100 + i * 10;
                                        double v = currentMv / 1000.0;
                                        this.comboBoxVolt.Items.Add(v.ToString("f2") + "V");

                                        if (currentMv <= mv && mv < currentMv + 10)
                                        {
                                            comboBoxVoltIndex = i;
                                        }
                                    }
                                    if (comboBoxVoltIndex < 0)
                                    {
                                        comboBoxVoltIndex = i - 1;
                                    }
                                    this.comboBoxVolt.SelectedIndex = comboBoxVoltIndex;
                                }

                                int comboBoxCurrentIndex = -1;

                                int k;
                                // The same banding is used in 500 mA steps: 1200 mA selects index
                                // 1 ("1.0A"). Below 500 mA, or from 2000 mA upward, no band
                                // matches and index 2 ("1.5A") is chosen.
                                for(k = 0;k < 3;k++)
                                {
                                    int currentMa = 500 + k * 500;
                                    if(currentMa <= current && current < (currentMa + 500))
                                    {
                                        comboBoxCurrentIndex = k;
                                    }
                                }
                                if(comboBoxCurrentIndex < 0)
                                {
                                    comboBoxCurrentIndex = k - 1;
                                }
                                comboBoxCurrent.SelectedIndex = comboBoxCurrentIndex;
                            }
                            break;
                        }
                    default:
                        {
                            result = false;
                            break;
                        }
                }

            }
            catch (Exception ex)
            {
                result = false;
            }

            //确保一直处于请求信息状态
            if(beltazaHidCommunicationInstance.getCmdListFirstItem() == null)
            {
                BeltazaHidCommunication.TCmdPacket cmdPacket = new BeltazaHidCommunication.TCmdPacket();
                cmdPacket.bgCMD = BeltazaHidCommunication.BgCMD.QueryDevice;

                beltazaHidCommunicationInstance.addCmdList(cmdPacket);
            }
            return result;
        }

        private void FormUC4Tool_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Runs whenever the form closes, including the failure path and the switch to language
            // selection, so the device handle is closed on each of them.
            beltazaHidCommunicationInstance.IsFormClosed = true;
            beltazaHidCommunicationInstance.CloseCurHidDev();
            
        }

        private void buttonSet_Click(object sender, EventArgs e)
        {
            // Exceptions are swallowed here; because addCmdList is the last step, a failure while
            // building the packet leaves the queue unchanged.
            try
            {
                //List中不存在其他的写指令,则将命令添加进去
                if (beltazaHidCommunicationInstance.cmdListContain(BeltazaHidCommunication.BgCMD.WriteWorkingPara))
                {
                    return;
                }

                BeltazaHidCommunication.TCmdPacket cmdPacket = new BeltazaHidCommunication.TCmdPacket();
                cmdPacket.bgCMD = BeltazaHidCommunication.BgCMD.WriteWorkingPara;

                BeltazaHidCommunication.TWorkingPara workingPara;
                workingPara = new BeltazaHidCommunication.TWorkingPara();
                workingPara.type = WORKING_PARA_COMMAND_TYPE_SET;
                workingPara.batteryType = (comboBoxBatteryType.SelectedIndex + 1);

                // Values are derived from the selected indexes, the reverse of updateInfo's
                // mapping: current index 2 gives 2 * 500 + 500 = 1500 mA, and LiHv voltage index 5
                // gives 4300 + 5 * 10 = 4350 mV.
                workingPara.current = comboBoxCurrent.SelectedIndex * 500 + 500;
                if(BATTERY_TYPE_LIHV == workingPara.batteryType)
                {
                    workingPara.volt = 4300 + comboBoxVolt.SelectedIndex * 10;
                }
                else if(BATTERY_TYPE_LIPO == workingPara.batteryType)
                {
                    workingPara.volt = 4100 + comboBoxVolt.SelectedIndex * 10;
                }

                cmdPacket.para = workingPara;
                cmdPacket.notifyMessage = true;
                beltazaHidCommunicationInstance.addCmdList(cmdPacket);
            }
            catch (Exception ex)
            {
            }
        }

        private void comboBoxBatteryType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Runs on a user change and also when updateInfo sets the index, resetting the voltage
            // list to the default for that type.
            updateComboBoxVolt(this.comboBoxBatteryType.SelectedIndex + 1);
        }

        private void timerUpdateCheck_Tick(object sender, EventArgs e)
        {
            // Nothing happens while taskState is tsStart. Any other state ends the upgrade: the
            // progress dialog closes, tsErr is reported as a communication failure, and the form
            // hands over to language selection.
            if (beltazaHidCommunicationInstance.taskState != BeltazaHidCommunication.TaskState.tsStart)
            {
                timerUpdateCheck.Stop();
                progressbarForm.Close();
                if (beltazaHidCommunicationInstance.taskState == BeltazaHidCommunication.TaskState.tsErr)
                    MessageBox.Show(LanguageResourceMng.getInstance().getString("communicationFailed"));

                // The selection window gets its own message loop on a new STA thread, as Windows
                // Forms requires, so it does not depend on this form, which closes right after.
                Thread thread = new Thread(new ThreadStart(ThreadProc));
                thread.ApartmentState = ApartmentState.STA;
                thread.Start();

                Close();
            }
        }

        public static void ThreadProc()
        {
            Application.Run(new LanguageSelection());
        }

        /// <summary>
        /// Returns true only when a bundled image matches the device's eight ID bytes (1–8) and
        /// carries a newer software version. Images are tried in order; AppInfoTable is compared
        /// right after ReadFirmwareInfo succeeds for an image, and once one matches, the rest are
        /// skipped. A matching ID whose hardware major or minor version (bytes 9–10) differs throws
        /// instead.
        /// </summary>
        bool checkUpdate()
        {
            bool result = false;



            byte[] rxBuffer = beltazaHidCommunicationInstance.RxBuffer;
            bool mismatch = true;
            // The device is checked against Firmware, then, if its ID differs, against FirmwareATE.
            foreach (byte[] image in new byte[][] { FilesResources.Firmware, FilesResources.FirmwareATE })
            {
                if (mismatch && beltazaHidCommunicationInstance.ReadFirmwareInfo(image))
                {
                    mismatch = false;
                    if (rxBuffer[1] != beltazaHidCommunicationInstance.AppInfoTable.DeviceID0) mismatch = true;
                    if (rxBuffer[2] != beltazaHidCommunicationInstance.AppInfoTable.DeviceID1) mismatch = true;
                    if (rxBuffer[3] != beltazaHidCommunicationInstance.AppInfoTable.DeviceID2) mismatch = true;
                    if (rxBuffer[4] != beltazaHidCommunicationInstance.AppInfoTable.DeviceID3) mismatch = true;
                    if (rxBuffer[5] != beltazaHidCommunicationInstance.AppInfoTable.DeviceID4) mismatch = true;
                    if (rxBuffer[6] != beltazaHidCommunicationInstance.AppInfoTable.DeviceID5) mismatch = true;
                    if (rxBuffer[7] != beltazaHidCommunicationInstance.AppInfoTable.DeviceID6) mismatch = true;
                    if (rxBuffer[8] != beltazaHidCommunicationInstance.AppInfoTable.DeviceID7) mismatch = true;
                    if (!mismatch)
                    {
                        if (rxBuffer[9] != beltazaHidCommunicationInstance.AppInfoTable.HwMajorVersion) mismatch = true;
                        if (rxBuffer[10] != beltazaHidCommunicationInstance.AppInfoTable.HwMinorVersion) mismatch = true;
                        if (mismatch)
                            throw new Exception("硬件版本不匹配");
                    }
                }
            }
            if (mismatch)
                return false;

            if (rxBuffer[17] != beltazaHidCommunicationInstance.AppInfoTable.SwMajorVersion)
            {
                result = rxBuffer[17] < beltazaHidCommunicationInstance.AppInfoTable.SwMajorVersion;
            }
            else if (rxBuffer[18] != beltazaHidCommunicationInstance.AppInfoTable.SwMinorVersion)
            {
                result = rxBuffer[18] < beltazaHidCommunicationInstance.AppInfoTable.SwMinorVersion;
            }
            else if (rxBuffer[19] != beltazaHidCommunicationInstance.AppInfoTable.SwRevisionVersion)
            {
                result = rxBuffer[19] < beltazaHidCommunicationInstance.AppInfoTable.SwRevisionVersion;
            }
            else if (rxBuffer[20] < beltazaHidCommunicationInstance.AppInfoTable.SwBuildNumber)
            {
                result = true;
            }
            return result;
        }
    }
}
