/*
 * Brings a PostgreSQL database up to date during installation by running versioned SQL scripts
 * through the bundled psql.exe. The entry point takes the application directory and points the
 * logger at a file in it. It asks the database for its latest recorded version, then walks the
 * script folders in version order. From every folder newer than that version it runs sql.sql and
 * sqlwin.sql, each as a separate single-transaction psql call, and then runs a fixed set of
 * every-time scripts. By default all tools talk to port 5433 as postgres and target the opero21
 * database. Other helpers register and start the EldalinDB service, create the data directory,
 * create the role and database, and poll until the server answers.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;


namespace CustomActionEldalin
{
    public class PSQLActions
    {

        /// <summary>
        /// Installer entry point that reads APPDIR from CustomActionData, the property bag deferred
        /// custom actions receive. Any exception thrown by the worker is logged by its message and
        /// turned into Failure, so it does not escape to the installer.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateDatabaseUsingPSQLEXE(Session session)
        {
            try {
                session.Log("CreateDatabaseUsingPSQLEXE");
                var currentProgress = CreateDatabaseUsingPSQLEXETest(session.CustomActionData["APPDIR"]);
                // Logger.Collection goes into the installer log only on the normal path; when an
                // exception is thrown, only its message is logged.
                session.Log(Logger.Collection);

                return currentProgress;
            } catch (Exception ex) {
                session.Log(ex.Message);
                return ActionResult.Failure;            
            }
        }

        /// <summary>
        /// Does the work without a Session, so it can be called with a plain directory path. It
        /// returns Failure when no version can be read or when any versioned script fails; the
        /// every-time scripts at the end never change the result.
        /// </summary>
        public static ActionResult CreateDatabaseUsingPSQLEXETest(string APPDIRVariable)
        {
            // The file path is set before the first Logger.Log call, so every message of this run
            // is meant for APPDIR\db_installator.log.
            Logger.FilePath = Path.Combine(APPDIRVariable, "db_installator.log");
            Logger.Log("begin");

            // psql.exe is used both to read the version and to run scripts.
            var psql_exe = Path.Combine(APPDIRVariable, "pgsql", "bin", "psql.exe");
            var createdb_exe = Path.Combine(APPDIRVariable, "pgsql", "bin", "createdb.exe");
            var scriptsroot = Path.Combine(APPDIRVariable, "DatabasePostgreSQL");
            var createuser_exe = Path.Combine(APPDIRVariable, "pgsql", "bin", "createuser.exe");
            var data_dir = Path.Combine(APPDIRVariable, "data");
            // Neither of these two is used further down this method.
            var pg_ctl_exe = Path.Combine(APPDIRVariable, "pgsql", "bin", "pg_ctl.exe");
            var initdb_exe = Path.Combine(APPDIRVariable, "pgsql", "bin", "initdb.exe");


            Logger.Log("GetCurrentVersionTest");
            var currentVersion = GetCurrentVersionTest(psql_exe);
            // Removes every non-digit, so psql output such as " 3.4.78" with its newline becomes
            // "3478". This flattened form is only tested for emptiness and written to the log; it
            // is never used for ordering.
            Regex regDot = new Regex(@"[^0-9]");
            var currentVersionNoDot = regDot.Replace(currentVersion, "");

            Logger.Log("currentVersionNoDot:" + currentVersionNoDot);

            // GetCurrentVersionTest returns "" on a failed psql run or an exception, and psql
            // prints nothing when the table has no rows, so in these cases no script is applied.
            if (currentVersionNoDot.Length == 0) {
                return ActionResult.Failure;
            }
            // Ordering uses the padded key instead: " 3.4.78" becomes 0000000003, 0000000004 and
            // 0000000078 joined into one string. That key compares correctly against the folder
            // keys with an ordinal string comparison.
            string currentVersionKey = VersionKey(currentVersion);

            // Folders are taken in version order. The first script that fails stops the loop, and
            // the remaining folders are not applied.
            foreach (string d in Directory.GetDirectories(scriptsroot).OrderBy(n => VersionKey(Path.GetFileName(n)), StringComparer.Ordinal)) {
                var fio = new FileInfo(d);
                // Used only for the log line below.
                var versionNoDot = regDot.Replace(fio.Name, "");
                // Only folders whose version is above the installed one are applied, so "3.5.1"
                // is applied over 3.4.78 and "3.4.78-initializeqnap" or "1QNAP_EVERY_TIME" are not.
                if (string.CompareOrdinal(VersionKey(fio.Name), currentVersionKey) > 0) {
                    Logger.Log("version to install :" + versionNoDot);
                    // Within a folder sql.sql always runs before sqlwin.sql. Either file may be
                    // absent, and it is then skipped without a log entry.
                    var file = Path.Combine(d, "sql.sql");
                    if (File.Exists(file)) {
                        Logger.Log("File :" + file);
                        // Each script is a separate psql call, so scripts from earlier folders
                        // stay applied when a later one fails and the loop stops.
                        if (!ExecPSQLSingleTransactionTest(psql_exe, file))
                            return ActionResult.Failure;
                    }
                    var filewin = Path.Combine(d, "sqlwin.sql");
                    if (File.Exists(filewin)) {
                        Logger.Log("File :" + filewin);
                        if (!ExecPSQLSingleTransactionTest(psql_exe, filewin))
                            return ActionResult.Failure;
                    }
                }
            }
            // Reached only when no versioned script failed. The results of these scripts are
            // ignored, so the action returns Success even if one of them fails.
            SQLEverytimeScriptsTest(psql_exe, scriptsroot);
            return ActionResult.Success;
        }


        /// <summary>
        /// Pads each number in the text to ten digits and drops everything else, so that the keys
        /// compare as text the way the versions compare: "3.5.1" is above "3.4.78".
        /// </summary>
        private static string VersionKey(string version)
        {
            // The inner replace pads each digit run and the outer one removes separators and
            // letters. For example, "3.4.78-initializeqnap" yields the same key as "3.4.78".
            // PadLeft never truncates, so a number longer than ten digits stays longer than the
            // others.
            return Regex.Replace(Regex.Replace(version, @"\d+", m => m.Value.PadLeft(10, '0')), @"[^0-9]", "");
        }

        /// <summary>
        /// Registers PostgreSQL over data_path as a Windows service through pg_ctl, then starts it,
        /// and returns false at the first step that fails. The output streams are read only after a
        /// non-zero exit, and only for the log.
        /// </summary>
        private static bool installXOPERODBService(string pg_ctl_exe, string data_path)
        {
            ProcessStartInfo pinfo = new ProcessStartInfo();
            pinfo.CreateNoWindow = true;
            pinfo.UseShellExecute = false;
            pinfo.FileName = pg_ctl_exe;
            pinfo.WindowStyle = ProcessWindowStyle.Hidden;
            pinfo.RedirectStandardOutput = true;
            pinfo.RedirectStandardError = true;
            // Registers the service as EldalinDB over the given data directory. That service name
            // must match the one ServiceController starts below and the one unregister removes on
            // uninstall.
            pinfo.Arguments = $"register -N EldalinDB  -D \"{data_path}\" -w ";
            try {
                Logger.Log($"Execution: {pinfo.FileName} {pinfo.Arguments}");
                using (Process exeProcess = Process.Start(pinfo)) {
                    exeProcess.WaitForExit();
                    if (exeProcess.ExitCode != 0) {
                        Logger.Log(exeProcess.StandardOutput.ReadToEnd());
                        Logger.Log(exeProcess.StandardError.ReadToEnd());
                        return false;
                    }
                }
            } catch (Exception ex1) {
                Logger.Log(ex1.Message);
                return false;
            }


            Logger.Log("Waiting for Running status  of EldalinDB service");
            ServiceController svcController = new ServiceController("EldalinDB");
            try {
                // 300000 ms is five minutes. If the service is not Running by then, WaitForStatus
                // throws and the method returns false.
                TimeSpan timeOut = TimeSpan.FromMilliseconds(300000);
                svcController.Start();
                svcController.WaitForStatus(ServiceControllerStatus.Running, timeOut);
            } catch (Exception ex2) {
                Logger.Log(ex2.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs initdb only when data_dir does not exist yet; an existing directory counts as
        /// success without any check of its contents. The cluster is created with UTF-8 encoding
        /// and the pl locale.
        /// </summary>
        private static bool create_data_directoryifnotexist(string initdb_exe, string data_dir)
        {
            if (!Directory.Exists(data_dir)) {
                var pinfo = new ProcessStartInfo();
                pinfo.CreateNoWindow = true;
                pinfo.UseShellExecute = false;
                pinfo.FileName = initdb_exe;
                pinfo.WindowStyle = ProcessWindowStyle.Hidden;
                pinfo.RedirectStandardOutput = true;
                pinfo.RedirectStandardError = true;
                pinfo.Arguments = $"-E UTF-8 --locale=pl  -D \"{data_dir}\" ";

                try {
                    Logger.Log($"Execution: {pinfo.FileName} {pinfo.Arguments}");
                    using (Process exeProcess = Process.Start(pinfo)) {
                        exeProcess.WaitForExit();
                        if (exeProcess.ExitCode != 0) {
                            Logger.Log(exeProcess.StandardOutput.ReadToEnd());
                            Logger.Log(exeProcess.StandardError.ReadToEnd());
                            return false;
                        }
                    }
                } catch (Exception ex1) {
                    Logger.Log(ex1.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates the postgres superuser role and then the database on the given port, after
        /// waiting for the server. Only the createdb step decides the result. The exit code of
        /// createuser is never checked, so a non-zero exit there does not stop the database step;
        /// only a failure to start createuser at all returns false.
        /// </summary>
        private static bool callCreateDBTest(string createdb_exe, string createuser_exe, string psql_exe
            , string port = "5433", string pgUser = "postgres", string dbName = "opero21"
            )
        {
            // Polls up to 100 times at 5000 ms, at most about 500 s, before createuser and createdb
            // run. It returns silently on timeout, so they may then fail instead.
            WaitForPostgresTOAcceptRWconnections(psql_exe, 100, 5000);

            var pinfo = new ProcessStartInfo();
            pinfo.CreateNoWindow = true;
            pinfo.UseShellExecute = false;
            pinfo.FileName = createuser_exe;
            pinfo.WindowStyle = ProcessWindowStyle.Hidden;
            pinfo.RedirectStandardOutput = true;
            pinfo.RedirectStandardError = true;
            pinfo.Arguments = $"-p {port}  --superuser --createdb {pgUser} ";

            try {
                Logger.Log($"Execution: {pinfo.FileName} {pinfo.Arguments}");
                using (Process exeProcess = Process.Start(pinfo)) {
                    exeProcess.WaitForExit();
                }
            } catch (Exception ) {
                return false;
            }

            var pinfoAlter = new ProcessStartInfo();
            pinfoAlter.CreateNoWindow = true;
            pinfoAlter.UseShellExecute = false;
            pinfoAlter.FileName = createdb_exe;
            pinfoAlter.WindowStyle = ProcessWindowStyle.Hidden;
            pinfoAlter.RedirectStandardOutput = true;
            pinfoAlter.RedirectStandardError = true;
            // -w forbids a password prompt, so the connection must succeed without a password or
            // createdb fails.
            pinfoAlter.Arguments = $"-p {port} -U {pgUser} -w {dbName}";

            try {
                Logger.Log($"Execution: {pinfoAlter.FileName} {pinfoAlter.Arguments}");
                using (Process exeProcess = Process.Start(pinfoAlter)) {
                    exeProcess.WaitForExit();
                    Logger.Log(exeProcess.StandardOutput.ReadToEnd());
                    Logger.Log(exeProcess.StandardError.ReadToEnd());

                    if (exeProcess.ExitCode != 0) {
                        Logger.Log($"CallCreateDB stderr: returning false ,breaking instalation");

                        return false;
                    }
                }
            } catch (Exception ex) {
                Logger.Log(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs one script file with psql as a single transaction. It returns true only when psql
        /// exits with 0 and writes nothing to stderr; a start failure or any exception returns
        /// false.
        /// </summary>
        private static bool ExecPSQLSingleTransactionTest(string psql_exe, string scriptpath
            , string port = "5433", string pgUser = "postgres", string dbName = "opero21"
            )
        {
            var pinfo = new ProcessStartInfo();
            pinfo.CreateNoWindow = true;
            pinfo.UseShellExecute = false;
            pinfo.FileName = psql_exe;
            pinfo.WindowStyle = ProcessWindowStyle.Hidden;
            pinfo.RedirectStandardOutput = true;
            pinfo.RedirectStandardError = true;
            // client_min_messages=error keeps server notices and warnings off stderr. This matters
            // because any stderr text is treated as failure below.
            pinfo.EnvironmentVariables.Add("PGOPTIONS", "--client-min-messages=error");
            pinfo.Arguments = $"-p {port} -d {dbName} -w --single-transaction -U {pgUser} -f \"{scriptpath}\"";

            try {
                Logger.Log($"Execution: {pinfo.FileName} {pinfo.Arguments}");

                using (Process exeProcess = Process.Start(pinfo)) {
                    // Both streams are read to the end before the wait, so the checks below see
                    // all of the script's output.
                    string rout = exeProcess.StandardOutput.ReadToEnd();
                    string rerr = exeProcess.StandardError.ReadToEnd();
                    exeProcess.WaitForExit();
                    Logger.Log($"stdout: {rout}");
                    Logger.Log($"stderr: {rerr}");

                    // Checked before the exit code, so an error message fails the step even when
                    // the exit code is 0.
                    if (rerr.Length != 0) {
                        Logger.Log($"psql stderr not empty: returning false ,breaking instalation");
                        return false;
                    }
                    if (exeProcess.ExitCode != 0) {
                        Logger.Log($"psql error code != 0 ,breaking instalation");
                        return false;
                    }
                }
            } catch (Exception ex1) {
                Logger.Log(ex1.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the three initialization scripts from the 3.4.78-initializeqnap folder in a fixed
        /// order and ignores each result, so a failing script does not stop the next one. The port,
        /// user and database arguments are not passed on, so ExecPSQLSingleTransactionTest uses its
        /// own defaults.
        /// </summary>
        private static void InitializeStructureTest(string psql_exe, string scriptsroot
            , string port = "5433", string pgUser = "postgres", string dbName = "opero21"
            )
        {
            ExecPSQLSingleTransactionTest(psql_exe, Path.Combine(scriptsroot, "3.4.78-initializeqnap", "procedury_z_qnap.sql"));

            ExecPSQLSingleTransactionTest(psql_exe, Path.Combine(scriptsroot, "3.4.78-initializeqnap", "InitializeDatabasePostgres.sql"));

            ExecPSQLSingleTransactionTest(psql_exe, Path.Combine(scriptsroot, "3.4.78-initializeqnap", "inialize_database_billing.sql"));
        }

        /// <summary>
        /// Same pattern for the three scripts in 1QNAP_EVERY_TIME. The version loop never selects
        /// that folder, because its key 0000000001 sorts below 3.4.78 and later versions, so this
        /// method is the only way these scripts run.
        /// </summary>
        private static void SQLEverytimeScriptsTest(string psql_exe, string scriptsroot
            , string port = "5433", string pgUser = "postgres", string dbName = "opero21"
            )
        {
            ExecPSQLSingleTransactionTest(psql_exe, Path.Combine(scriptsroot, "1QNAP_EVERY_TIME", "after_migration.sql"));

            ExecPSQLSingleTransactionTest(psql_exe, Path.Combine(scriptsroot, "1QNAP_EVERY_TIME", "update_indexes_v94.sql"));

            ExecPSQLSingleTransactionTest(psql_exe, Path.Combine(scriptsroot, "1QNAP_EVERY_TIME", "init_behind_proxy.sql"));
        }

        /// <summary>
        /// Runs psql -c "SELECT 1" until it prints 1, sleeping sleepms between attempts. It gives
        /// up quietly after sleepsCounter attempts or at the first exception. With no -d, psql
        /// connects to the database named like the user, so this works before opero21 exists.
        /// </summary>
        private static void WaitForPostgresTOAcceptRWconnections(string psql_exe, int sleepsCounter=100, int sleepms=5000
            , string port = "5433", string pgUser = "postgres", string dbName = "opero21"
            )
        {
            var pinfo = new ProcessStartInfo();
            pinfo.CreateNoWindow = true;
            pinfo.UseShellExecute = false;
            pinfo.FileName = psql_exe;
            pinfo.WindowStyle = ProcessWindowStyle.Hidden;
            pinfo.RedirectStandardOutput = true;
            pinfo.RedirectStandardError = true;
            pinfo.Arguments = $"-p {port}  -w -U {pgUser} -t -c \"SELECT 1\" ";

            try {
                for (int i = 0; i < sleepsCounter; i++) {
                    Logger.Log($"Execution: {pinfo.FileName} {pinfo.Arguments}");
                    using (Process exeProcess = Process.Start(pinfo)) {
                        exeProcess.WaitForExit();
                        // -t prints the bare value, so a working server yields "1" once trimmed.
                        // Because stderr is appended, any error text makes the attempt count as
                        // not ready.
                        var output = exeProcess.StandardOutput.ReadToEnd()+exeProcess.StandardError.ReadToEnd();
                        if (output.Trim().Equals("1")) {
                            return;
                        }
                        Logger.Log($"WaitForPostgresTOAcceptRWconnections {i} output='{output}'");
                        Thread.Sleep(sleepms);
                    }
                }
            } catch (Exception ex1) {
                Logger.Log(ex1.Message);
            }
        }


        /// <summary>
        /// Reads the version from the row with the highest id in public.databasehistory. It returns
        /// stdout as printed, including padding and newline, because the caller strips non-digits.
        /// On a non-zero exit or an exception it returns "".
        /// </summary>
        private static string GetCurrentVersionTest(string psql_exe
            , string port = "5433", string pgUser = "postgres", string dbName = "opero21"
            )
        {
            var pinfo = new ProcessStartInfo();
            pinfo.CreateNoWindow = true;
            pinfo.UseShellExecute = false;
            pinfo.FileName = psql_exe;
            pinfo.WindowStyle = ProcessWindowStyle.Hidden;
            pinfo.RedirectStandardOutput = true;
            pinfo.RedirectStandardError = true;
            pinfo.Arguments = $"-p {port} -d {dbName} -w -U {pgUser} -t -c \"SELECT version FROM public.databasehistory ORDER BY id DESC LIMIT 1\" ";

            try {
                Logger.Log($"Execution: {pinfo.FileName} {pinfo.Arguments}");
                using (Process exeProcess = Process.Start(pinfo)) {
                    exeProcess.WaitForExit();
                    if (exeProcess.ExitCode == 0) {
                        return exeProcess.StandardOutput.ReadToEnd();
                    } else {
                        Logger.Log(exeProcess.StandardOutput.ReadToEnd());
                        Logger.Log(exeProcess.StandardError.ReadToEnd());
                        return "";
                    }

                }
            } catch (Exception ex1) {
                Logger.Log(ex1.Message);
                return "";
            }
        }

        /// <summary>
        /// Searches all installed services one by one; the name comparison is exact and
        /// case-sensitive.
        /// </summary>
        private static bool IsServiceInstalled(string serviceName)
        {
            // get list of Windows services
            ServiceController[] services = ServiceController.GetServices();

            // try to find service name
            foreach (ServiceController service in services) {
                if (service.ServiceName == serviceName)
                    return true;
            }
            return false;
        }
    }
}
