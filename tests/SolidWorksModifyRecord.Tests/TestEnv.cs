/*
 * Gives tests an isolated home folder and drives the modal dialogs that the code under test opens.
 * The assembly attribute runs tests one at a time, since they share the folders, the loaded
 * settings and the open-forms list. Dialogs polls from a UI timer and hands each newly seen modal
 * form to the next step.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SolidWorksModifyRecord.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolidWorksModifyRecord.Tests
{
    /// <summary>
    /// The temporary HOME and XDG_CONFIG_HOME that test.runsettings gives the test host, so no real
    /// settings.ini, log, registry or database is touched.
    /// </summary>
    public static class TestEnv
    {
        public const string Home = "/tmp/swmr-tests/home";

        static TestEnv()
        {
            // If this throws, every later use of TestEnv throws TypeInitializationException, so no
            // test runs outside the expected home.
            if (Environment.GetFolderPath(Environment.SpecialFolder.Personal) != Home)
                throw new InvalidOperationException("Run the tests with dotnet test, which applies test.runsettings.");
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Home);
        }

        /// <summary>Empties the data folders and the loaded settings, and returns a scratch folder.</summary>
        public static string Reset()
        {
            // The database's containing folder is removed, not just its file.
            foreach (string d in new[] { AppPaths.DataDir, Path.GetDirectoryName(AppPaths.DocumentDb) })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            // Reloads only after the deletes, so values saved by an earlier test are not carried
            // over.
            Settings.Load();
            string scratch = Path.Combine(Home, "scratch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            return scratch;
        }
    }

    /// <summary>Answers the modal dialogs that the code under test opens, in order, from a UI timer.</summary>
    public sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so it fires while a modal dialog pumps
        /// messages.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 50 };
        private readonly Action<Form>[] _steps;
        private Form _last;
        private int _next;
        private readonly DateTime _deadline = DateTime.Now.AddSeconds(20);

        public Dialogs(params Action<Form>[] steps)
        {
            _steps = steps;
            _timer.Tick += OnTick;
            _timer.Start();
        }

        public int Answered { get { return _next; } }

        private void OnTick(object sender, EventArgs e)
        {
            Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
            // A form already handed to a step is left alone until 20 seconds after construction,
            // then closed so a stuck test ends.
            if (top == null || top == _last) { if (DateTime.Now > _deadline && top != null) top.Close(); return; }
            _last = top;
            // Dialogs beyond the given steps are closed unanswered.
            if (_next >= _steps.Length) { top.Close(); return; }
            // The step is posted rather than called, so it runs after this tick returns; Answered
            // counts steps posted.
            top.BeginInvoke(_steps[_next++], top);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        /// <summary>Presses the button with this text inside root.</summary>
        public static void Press(Control root, string text)
        {
            All<Button>(root).First(x => x.Text == text).PerformClick();
        }

        public static T Field<T>(object o, string name)
        {
            // Only finds fields declared on the runtime type; a missing name throws
            // NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static System.Collections.Generic.IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                // Depth-first, so a parent comes before its children.
                foreach (T x in All<T>(c)) yield return x;
            }
        }
    }
}
