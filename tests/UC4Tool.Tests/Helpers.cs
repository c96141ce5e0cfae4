// Test helpers: the stand-in charger process, the tool as a child process under the test's X
// display, and the in-process main window joined as LanguageSelection joins it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UC4Tool.Tests
{
    sealed class Charger : IDisposable
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "uc4-test-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public Charger(string args = "")
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("UC4_CHARGER_DIR", Folder);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "charger.py")))
                root = Path.GetDirectoryName(root);
            ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "charger.py") + "\" " + args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            process.StandardOutput.ReadLine(); // printed once it is announced
        }

        public void Dispose()
        {
            if (!process.HasExited)
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(5000);
        }
    }

    sealed class Tool : IDisposable
    {
        public readonly string Config;
        readonly Process process;

        public Tool(string language = null)
        {
            string from = AppDomain.CurrentDomain.BaseDirectory;
            string to = Path.Combine(Charger.Folder, "tool");
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from).Where(f => Path.GetFileName(f).StartsWith("UC4Tool.exe") || f.EndsWith(".dll")))
                if (!File.Exists(Path.Combine(to, Path.GetFileName(file))))
                    File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            Config = Path.Combine(to, "UC4Tool.exe.config");
            if (language != null)
                File.WriteAllText(Config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Config), "key=\"language\" value=\"[^\"]*\"", "key=\"language\" value=\"" + language + "\""));
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(to, "UC4Tool.exe") + "\"");
            start.UseShellExecute = false;
            start.EnvironmentVariables["UC4_CHARGER_DIR"] = Charger.Folder;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(start);
        }

        public static string Window(string title)
        {
            Process search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^" + title + "$\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string found = search.StandardOutput.ReadToEnd().Trim();
            search.WaitForExit();
            return found.Split('\n')[0];
        }

        public bool WaitForWindow(string title, int milliseconds = 15000)
        {
            return Ui.WaitFor(() => Window(title) != "", milliseconds);
        }

        public static void Keys(string title, string keys)
        {
            Process.Start("xdotool", "windowfocus --sync " + Window(title) + " key " + keys).WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit(5000);
        }
    }

    static class Ui
    {
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static T OnUi<T>(Control control, Func<T> read)
        {
            return (T)control.Invoke(read);
        }

        /// <summary>Connects and opens the main window on its own STA thread, as LanguageSelection does.</summary>
        public static FormUC4Tool OpenMainWindow()
        {
            BeltazaHidCommunication hid = new BeltazaHidCommunication();
            Assert.True(WaitFor(() => hid.connect(), 5000));
            FormUC4Tool form = new FormUC4Tool();
            form.BeltazaHidCommunicationInstance = hid;
            Run(form);
            Assert.True(WaitFor(() => form.IsHandleCreated, 5000));
            return form;
        }

        /// <summary>Runs the form's message loop on its own STA background thread.</summary>
        public static void Run(Form form)
        {
            Thread thread = new Thread(() => Application.Run(form));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Waits for a message box with this text and answers it.</summary>
        public static bool Answer(string text, DialogResult answer, int milliseconds = 10000)
        {
            Form box = null;
            bool shown = WaitFor(() => (box = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && Field<string>(f, "msgbox_text") == text)) != null, milliseconds);
            if (shown)
                box.Invoke((Action)(() => box.DialogResult = answer));
            return shown;
        }

        public static void Close(Form form)
        {
            if (!form.IsDisposed)
                try { form.Invoke((Action)form.Close); } catch (Exception) { }
        }
    }
}
