/*
 * Shows the first window, which lets the user choose a language and then waits for the charger to
 * connect. On load it fills the combo box with two flag items and selects the saved language. That
 * selection triggers updateLanguage, which sets the shared CurrentLanguage, writes the choice back
 * to the app config and retranslates the form. A timer then calls connect on the HID object every
 * tick. While connect fails, the label animates dots; once it succeeds, the timer stops, the same
 * HID object is handed to a new FormUC4Tool running on its own STA thread, and this window closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;
using System.Configuration;

namespace UC4Tool
{
    public partial class LanguageSelection : Form
    {
        /// <summary>
        /// Static so that the static ThreadProc can read it; it must be assigned before the thread
        /// starts.
        /// </summary>
        static FormUC4Tool formUC4Tool;
        BeltazaHidCommunication beltazaHidCommunication;
        public LanguageSelection()
        {
            // The HID object is created before the controls, so it exists before any event wired
            // by the designer can fire.
            initHidCommunication();
            InitializeComponent();
        }

        void initHidCommunication()
        {
            beltazaHidCommunication = new BeltazaHidCommunication();
        }

        private void comboBoxLanguageSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            updateLanguage();
        }

        void updateLanguage()
        {
            LanguageResourceMng languageResourceMng = LanguageResourceMng.getInstance();
            // Index 0 or 1 maps straight to LanguageResourceMng.ENGLISH or CHINESE.
            languageResourceMng.CurrentLanguage = comboBoxLanguageSelect.SelectedIndex;
            string itemName = Application.ExecutablePath;
            Configuration config = ConfigurationManager.OpenExeConfiguration(itemName);
            // Adds the "language" key when the executable's appSettings lack it; the id is stored as
            // text, such as "1".
            if (config.AppSettings.Settings["language"] == null)
                config.AppSettings.Settings.Add("language", "");
            config.AppSettings.Settings["language"].Value = @"" + languageResourceMng.CurrentLanguage;
            config.Save(ConfigurationSaveMode.Modified);
            // Refreshing makes later ConfigurationManager.AppSettings reads see the saved value
            // instead of the cached one.
            ConfigurationManager.RefreshSection("appSettings");
            labelWaitingDevice.Text = languageResourceMng.getString("waitingDevice");
            this.Text = languageResourceMng.getString("connectDevice");
        }
        
        private void comboBoxLanguageSelect_DrawItem(object sender, DrawItemEventArgs e)
        {
            
            //如果该项是选中项
            if (((e.State & DrawItemState.Selected) == DrawItemState.Selected))
            {
                // The selected row gets a vertical gradient and an outline, inset 3 px from the
                // left and shrunk so it stays inside the row.
                LinearGradientBrush linearGradientBrush = new LinearGradientBrush(e.Bounds, Color.FromArgb(255, 251, 237), Color.FromArgb(255, 236, 181),LinearGradientMode.Vertical);//线性渐变   
                Rectangle rect = new Rectangle(3, e.Bounds.Y, e.Bounds.Width - 5, e.Bounds.Height - 2);
                e.Graphics.FillRectangle(linearGradientBrush, rect);
                Pen pen = new Pen(Color.FromArgb(229, 195, 101));
                e.Graphics.DrawRectangle(pen, rect);
                linearGradientBrush.Dispose();
                pen.Dispose();
            }
            else
            {
                SolidBrush sb = new SolidBrush(Color.FromArgb(255,255,255));//整个下拉列表的背景色
                e.Graphics.FillRectangle(sb, e.Bounds);
                sb.Dispose();
            }
            

            ComboBoxImageItem item = ((ComboBoxImageItem)comboBoxLanguageSelect.Items[e.Index]);
            Image image = item.Img;
            // The flag keeps a 3:2 ratio at the row height; with ItemHeight 20 it is drawn 30 by
            // 20 at x 0, and the text starts at x 32.
            Rectangle imageRect = new Rectangle(0, e.Bounds.Y, comboBoxLanguageSelect.ItemHeight*3/2, comboBoxLanguageSelect.ItemHeight);
            e.Graphics.DrawImage(image, imageRect);
            Rectangle stringRect = new Rectangle(imageRect.Right+2, imageRect.Y, e.Bounds.Width - imageRect.Width, e.Bounds.Height - 2);
            string txt = comboBoxLanguageSelect.Items[e.Index].ToString();
            StringFormat strFormat = new StringFormat();
            strFormat.LineAlignment = StringAlignment.Center;
            Font font = new Font("微软雅黑", 12);
            e.Graphics.DrawString(txt, font, Brushes.Black, stringRect, strFormat);
            font.Dispose();
            strFormat.Dispose();
        }
        public static void ThreadProc()
        {
            // Runs a separate message loop for the main window on the calling thread, so that
            // window keeps running after this form closes and the first loop ends.
            Application.Run(formUC4Tool);
        }

        private void LanguageSelection_Load(object sender, EventArgs e)
        {
            comboBoxLanguageSelect.Items.Add(new ComboBoxImageItem("English", ImageResource.FlagEnglish));
            comboBoxLanguageSelect.Items.Add(new ComboBoxImageItem("中文", ImageResource.FlagChina));
            int languageId = 0;
            // A missing or non-numeric setting makes int.Parse throw, and the catch falls back to
            // English.
            string strValue = ConfigurationManager.AppSettings["language"];
            try
            {
                languageId = int.Parse(strValue);
            }
            catch (Exception ex)
            {
                languageId = 0;
            }

            // Setting the index raises SelectedIndexChanged, so updateLanguage runs here and
            // writes the value back to the config; the value must be 0 or 1 to match the two
            // items.
            comboBoxLanguageSelect.SelectedIndex = languageId;
            //wait for hid device connection
            timerCheckDeviceConnected.Start();
        }
        int remindStep = 0;
        /// <summary>
        /// Fires every 500 ms, the interval set in the designer.
        /// </summary>
        private void timerCheckDeviceConnected_Tick(object sender, EventArgs e)
        {
            
            try
            {
                if (beltazaHidCommunication.connect())
                {
                    //连接成功
                    timerCheckDeviceConnected.Stop();
                    // The thread is created first but started only after formUC4Tool and its HID
                    // object are set, because ThreadProc reads the static field when it runs.
                    Thread t = new Thread(new ThreadStart(ThreadProc));   // 线程要调用的方法  
                    formUC4Tool = new FormUC4Tool();
                    formUC4Tool.BeltazaHidCommunicationInstance = beltazaHidCommunication;
                    // Windows Forms needs a single-threaded apartment on any thread that runs a
                    // message loop.
                    t.ApartmentState = ApartmentState.STA;
                    t.Start();
                    // Closing this first form ends the loop started in Main; the process lives on
                    // through the new foreground thread.
                    this.Close();
                }
                else
                {
                    //waitting for connect
                    string tipInfo = LanguageResourceMng.getInstance().getString("waitingDevice");
                    // remindStep cycles 0, 1, 2, 3, 0, so successive ticks show 0 to 3 trailing
                    // dots; step 2 appends "..", and the next tick appends three dots.
                    for (byte i = 0; i < remindStep; i++)
                        tipInfo += ".";
                    if (remindStep >= 3)
                        remindStep = 0;
                    else
                        remindStep++;
                    labelWaitingDevice.Text = tipInfo;
                }
            }
            catch
            {
                //just catch MessageBox closing exception
            }
        }
    }
}
