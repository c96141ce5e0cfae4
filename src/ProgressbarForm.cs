/*
 * Shows firmware update progress as a bar and a label made of the title followed by the
 * percentage. On load it takes its caption from the "update" text, gives the HID communication
 * object a reference to itself and starts the update task. Progress can be pushed in as a step
 * (Increase) or as an absolute value (SetProgress), and invokeProgress carries a value over to the
 * UI thread.
 */
using System;
using System.Windows.Forms;


namespace UC4Tool
{
    public partial class ProgressbarForm : Form
    {
        public delegate bool ProgressDelegate(int n);
        string title;
        BeltazaHidCommunication beltazaHidCommunicationInstance;
        ProgressDelegate progressDelegate;

        public ProgressbarForm(string title)
        {
            InitializeComponent();
            Title = title;
            // Both constructors create the delegate that invokeProgress passes to Invoke.
            progressDelegate = new ProgressDelegate(SetProgress);
        }

        public ProgressbarForm()
        {
            InitializeComponent();
            Title = "";
            progressDelegate = new ProgressDelegate(SetProgress);
        }

        public String Title
        {
            get { return title; }
            set { title = value; }
        }

        public BeltazaHidCommunication BeltazaHidCommunicationInstance
        {
            get { return beltazaHidCommunicationInstance; }
            set { beltazaHidCommunicationInstance = value; }
        }

        public void invokeProgress(int n)
        {
            // Acts only when called from a thread other than the bar's; a call on the UI thread
            // does nothing.
            if (this.progressBar1.InvokeRequired)
            {
                this.progressBar1.Invoke(progressDelegate, n);
            }
        }


        public bool Increase(int nValue)
        {
            if (nValue > 0)
            {
                // With the bar's default maximum of 100, a Value of 90 plus 5 gives 95 and returns
                // true. A Value of 90 plus 10 reaches 100, so the bar is pinned at 100, the form
                // closes and the method returns false. Steps of zero or less change nothing and
                // return false.
                if ((progressBar1.Value + nValue) < progressBar1.Maximum)
                {
                    progressBar1.Value = progressBar1.Value + nValue;
                    labelPercentTitle.Text = Title + progressBar1.Value + "%";
                    // DoEvents and the forced repaints let the bar and label redraw when this runs
                    // on the UI thread during a long operation.
                    Application.DoEvents();
                    progressBar1.Update();
                    progressBar1.Refresh();
                    labelPercentTitle.Update();
                    labelPercentTitle.Refresh();

                    return true;
                }
                else
                {
                    progressBar1.Value = progressBar1.Maximum;
                    labelPercentTitle.Text = Title + progressBar1.Value + "%";
                    Close();
                    return false;
                }
            }
            else return false;
        }

        public bool SetProgress(int nValue)
        {
            if (nValue > 0)
            {
                // Works like Increase but sets an absolute value and does not close the form at
                // the maximum; SetProgress(100) shows 100% and returns false.
                if (nValue < progressBar1.Maximum)
                {
                    progressBar1.Value = nValue;
                    labelPercentTitle.Text = Title + progressBar1.Value + "%";
                    Application.DoEvents();
                    progressBar1.Update();
                    progressBar1.Refresh();
                    labelPercentTitle.Update();
                    labelPercentTitle.Refresh();
                    return true;
                }
                else
                {
                    progressBar1.Value = progressBar1.Maximum;
                    labelPercentTitle.Text = Title + progressBar1.Value + "%";
                    return false;
                }
            }
            else return false;
        }

        private void ProgressbarForm_Load(object sender, EventArgs e)
        {
            LanguageResourceMng languageResourceMng = LanguageResourceMng.getInstance();
            this.Text = languageResourceMng.getString("update");
            labelPercentTitle.Text = Title + "0%";
            // The back-reference is set before StartUpdateTask, and
            // BeltazaHidCommunicationInstance must have been assigned before the form loads.
            beltazaHidCommunicationInstance.progressbarForm = this;
            beltazaHidCommunicationInstance.StartUpdateTask();

        }
    }
}
