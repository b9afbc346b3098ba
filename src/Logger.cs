using System;
using System.IO;

namespace CustomActionEldalin
{
    /// <summary>
    /// Static logger that appends to FilePath and also keeps every message in Collection for
    /// copying into the session log.
    /// </summary>
    class Logger
    {
        private static string __log_file_path = string.Empty;
        private static string collection = "";
        public static string Collection { get { return collection; } }
        public static string FilePath
        {
            get { return __log_file_path; }
            // Empty values are ignored, so a path once set cannot be cleared.
            set { if (value.Length > 0) __log_file_path = value; }
        }

        public static void Flush()
        {
            try
            {
                File.WriteAllText(FilePath, string.Empty);
            }
            catch
            {
                // ignored
            }
        }

        public static void Log(string msg)
        {
            // Nothing is logged or collected until FilePath is set, and empty messages are
            // dropped.
            if (__log_file_path != string.Empty && msg.Length > 0)
            {
                try
                {
                    // Check to see if the directory where to save this log file exists, if not, create it.
                    var _dir = Path.GetDirectoryName(__log_file_path);
                    if (_dir.Length > 0 && !Directory.Exists(_dir))
                        Directory.CreateDirectory(_dir);

                    // Append a log info to the file. e.g.: 10/27/2012 11:05: Something you want to have in a log file.
                    string _append = string.Format("{0} {1}: {2}{3}",
                        DateTime.Now.ToShortDateString(),
                        DateTime.Now.ToShortTimeString(),
                        msg, Environment.NewLine);
                    // Collection is only ever appended to, so it keeps growing for the life of the
                    // process.
                    collection += _append;
                    using (var _w = File.AppendText(FilePath))
                    {
                        // WriteLine after a string that already ends in NewLine leaves a blank
                        // line after each entry in the file.
                        _w.WriteLine(_append);
                        _w.Flush();
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
