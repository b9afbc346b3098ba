using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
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

        internal static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        private static string FindStubs(string folder)
        {
            string stubs = Path.Combine(folder, "stubs");
            return Directory.Exists(stubs) ? stubs : FindStubs(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        /// <summary>
        /// Runs a bash script and returns its exit code; what it printed goes to output.
        /// </summary>
        internal static int Bash(string script, out string output)
        {
            ProcessStartInfo info = new ProcessStartInfo("bash", "-c \"" + script.Replace("\"", "\\\"") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        internal static string Bash(string script)
        {
            string output;
            Assert.True(Bash(script, out output) == 0, script + ": " + output);
            return output.Trim();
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
