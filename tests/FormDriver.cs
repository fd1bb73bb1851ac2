using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test drives a real window on the one display, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EthernetConfigTool.Tests
{
    // Opens the real MainForm as Program does and reaches its private members by reflection.
    // Message boxes are answered by a timer, and their captions are noted in Boxes.
    internal sealed class FormDriver : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        static FormDriver()
        {
            // This runs before the first registry use of the process: MainForm and the netsh
            // stand-in then share a registry in a temporary folder, and stubs/ is on PATH.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string stubs = Path.Combine(dir, "stubs");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "ect-registry-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        internal readonly MainForm Form;
        internal readonly List<string> Boxes = new List<string>();
        internal DialogResult Answer = DialogResult.OK;
        private readonly System.Windows.Forms.Timer boxTimer = new System.Windows.Forms.Timer();

        internal FormDriver()
        {
            boxTimer.Interval = 100;
            boxTimer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f.GetType().Name != "MessageBoxForm") continue;
                    Boxes.Add(f.Text);
                    f.DialogResult = Answer;
                    break;
                }
            };
            boxTimer.Start();
            Form = new MainForm();
            Form.Show();
            Application.DoEvents();
        }

        internal static string ProfileFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiler.txt"); }
        }

        internal T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, Any).GetValue(Form);
        }

        internal void Set(string textField, string text)
        {
            Get<Control>(textField).Text = text;
        }

        internal void Click(string button)
        {
            Get<Button>(button).PerformClick();
        }

        internal string Log
        {
            get { return Get<TextBox>("txtLog").Text; }
        }

        internal AdapterInfo Selected
        {
            get { return (AdapterInfo)Get<ComboBox>("cboAdapters").SelectedItem; }
        }

        internal static object Static(string method, params object[] args)
        {
            try { return typeof(MainForm).GetMethod(method, Any).Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        // Runs the message loop until done() holds or the time is up.
        internal bool PumpUntil(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public void Dispose()
        {
            boxTimer.Stop();
            Form.Close();
            Form.Dispose();
        }
    }
}
