using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenveRa.Tests
{
    /// <summary>
    /// Drives MainForm as a user does: its private controls are reached by their field names, and
    /// what it did is read from its log box and from the files it wrote under HOME.
    /// </summary>
    internal static class Window
    {
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static readonly string Work = Path.Combine(Home, "work");

        /// <summary>
        /// Removes what the program writes under HOME and in the current folder. Refuses to run
        /// when HOME is not a temporary folder, so a real home folder is never touched.
        /// </summary>
        public static void Reset()
        {
            if (!Home.StartsWith(Path.GetTempPath().TrimEnd('/')))
                throw new InvalidOperationException("Run the tests with HOME pointed at a fresh temporary folder.");
            foreach (string dir in new[] { "Cursor", "Code", "Windsurf", "Zed", "Claude" })
                Delete(Path.Combine(AppData, dir));
            foreach (string dir in new[] { ".continue", ".opencode", ".gemini", ".aider.conf.yml", ".aider.conf.yml.renvetix.bak", "work" })
                Delete(Path.Combine(Home, dir));
            Directory.CreateDirectory(Work);
            Environment.CurrentDirectory = Work;
            foreach (string name in new[] { "RENVETIX_API_KEY", "VALVATOR_API_KEY", "OPENAI_API_KEY" })
                Environment.SetEnvironmentVariable(name, null);
        }

        private static void Delete(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }

        public static MainForm Open()
        {
            var form = new MainForm();
            form.Show();
            return form;
        }

        public static T Get<T>(this MainForm form, string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static string Log(this MainForm form)
        {
            return form.Get<RichTextBox>("txtLog").Text;
        }

        /// <summary>
        /// Clicks a button, closing every message box that the click opens.
        /// </summary>
        public static void Press(this MainForm form, string button)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    other.Close();
            };
            timer.Start();
            try { form.Get<Button>(button).PerformClick(); }
            finally { timer.Dispose(); }
        }

        public static string Read(params string[] path)
        {
            return File.ReadAllText(Path.Combine(path));
        }
    }
}
