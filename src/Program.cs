/*
 * Runs the language and connection window as the first form, with visual styles on, on the main
 * STA thread.
 */
using System;
using System.Windows.Forms;

namespace UC4Tool
{
    static class Program
    {
        /// <summary>
        ///应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LanguageSelection());
        }
    }
}
