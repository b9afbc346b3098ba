using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Logger is static: the actions must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomActionEldalin.Tests
{
    static class Helpers
    {
        /// <summary>
        /// A session as the installer hands it: an immediate action gets APPDIR, a deferred one
        /// gets it in CustomActionData.
        /// </summary>
        internal static Session NewSession(string appdir, bool deferred = false)
        {
            return new Session(new Dictionary<string, string>
            {
                [deferred ? "CustomActionData" : "APPDIR"] = deferred ? "APPDIR=" + appdir : appdir
            });
        }

        internal static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        internal static string NewFile(string folder, params string[] names)
        {
            string path = Path.Combine(folder, Path.Combine(names));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        /// <summary>
        /// Runs the action and returns what it wrote to the session log.
        /// </summary>
        internal static string LogOf(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }

    /// <summary>
    /// Closes, from another thread, each message box that is shown while it lives.
    /// </summary>
    sealed class MessageBoxCloser : IDisposable
    {
        private readonly HashSet<Form> closed = new HashSet<Form>();
        private readonly Thread thread;
        private volatile bool stopping;

        internal MessageBoxCloser()
        {
            thread = new Thread(CloseOpenForms) { IsBackground = true };
            thread.Start();
        }

        internal int Closed
        {
            get { lock (closed) return closed.Count; }
        }

        private void CloseOpenForms()
        {
            while (!stopping)
            {
                try
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        lock (closed)
                        {
                            if (!closed.Contains(form))
                            {
                                form.BeginInvoke((Action)form.Close);
                                closed.Add(form);
                            }
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // The form list changed or a form had no handle yet: try again.
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            stopping = true;
            thread.Join();
        }
    }
}
