/*
 * Windows Installer custom actions that inspect the install folder, probe local ports, start and
 * stop a Windows service, delete leftover files after installation and register an HTTP listen
 * address with netsh. Results go back to the installer mostly as session properties
 * (POSTGRES_DATA_EXIST, POSTGRES_PID_EXIST, POSTGRES_PID_MESSAGE and the IS…FREE flags), which its
 * conditions and dialogs can read. Most actions read APPDIR straight from the session, while
 * NETSHHttpAddListenIPAddress55559 reads it from CustomActionData. Several actions copy
 * Logger.Collection into the installer log, which holds text only once some action has set
 * Logger.FilePath in the same process.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Diagnostics;

namespace CustomActionEldalin
{
    public class CustomActions
    {
        /// <summary>
        /// Placeholder action: it only writes a log line and always reports success.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomAction1(Session session)
        {
            session.Log("Begin CustomAction1");

            return ActionResult.Success;
        }

        /// <summary>
        /// Sets POSTGRES_DATA_EXIST to "1" when APPDIR\data is an existing directory and to "0"
        /// otherwise; a plain file named data counts as missing, because Directory.Exists is false
        /// for files. Any exception is logged and fails the action without setting the property.
        /// </summary>
        [CustomAction]
        public static ActionResult SETValueOfPOSTGRES_DATA_EXIST(Session session)
        {
            session.Log("Begin SETValueOfPOSTGRES_DATA_EXIST");

            try
            {
                string checkingPath = Path.Combine(session["APPDIR"], "data");
                session.Log("Path to check: " + checkingPath);

                if (Directory.Exists(checkingPath))
                {
                    session.Log("Checked directory exist");

                    session["POSTGRES_DATA_EXIST"] = "1";
                }
                else
                {
                    session.Log("Checked directory NOT exist");

                    session["POSTGRES_DATA_EXIST"] = "0";
                }
            }
            catch(Exception ex)
            {
                session.Log(ex.Message);

                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Checks for a leftover postmaster.pid in APPDIR\data and removes it when it is stale.
        /// With no data folder, POSTGRES_PID_EXIST becomes "0"; with one it becomes "1" whether or
        /// not the PID file exists. An empty file, or a PID with no matching postgres process, is
        /// deleted and the action succeeds. A running match only fills POSTGRES_PID_MESSAGE and
        /// shows it, and the action still returns success. A first line that is not a number, or
        /// any error while reading or deleting, fails the action.
        /// </summary>
        [CustomAction]
        public static ActionResult SETValueOfPOSTGRES_PID_EXIST(Session session)
        {
            session.Log("Begin SETValueOfPOSTGRES_PID_EXIST");
            // Cleared first, so the property stays empty when no PID file needs attention and
            // carries no text from an earlier run of this action.
            session["POSTGRES_PID_MESSAGE"] = "";

            try
            {
                string checkingPath = Path.Combine(session["APPDIR"], "data");
                session.Log("Path to check: " + checkingPath);

                if (Directory.Exists(checkingPath))
                {
                    session.Log("Checked directory exist");

                    session["POSTGRES_PID_EXIST"] = "1";

                    string postmaster_pid_file = Path.Combine(checkingPath, "postmaster.pid");
                    
                    if (File.Exists(postmaster_pid_file))
                    {
                        session.Log("Checked directory exist");
                        session["POSTGRES_PID_EXIST"] = "1";

                        try
                        {
                            System.IO.StreamReader file = new System.IO.StreamReader(postmaster_pid_file);
                            // Only the first line is read; it holds the process ID, e.g. "4312",
                            // and the rest of the file is ignored.
                            string processID = file.ReadLine();
                            file.Close();

                            // An empty file gives null; it is stale, so it is deleted and the
                            // check succeeds.
                            if(processID == null)
                            {
                                System.IO.File.Delete(postmaster_pid_file);
                                return ActionResult.Success;
                            }

                            int postmaster_PID;
                            // TryParse accepts surrounding whitespace but not extra text, so "
                            // 4312 " parses while "4312 x" fails and takes the failure branch
                            // below.
                            bool result = Int32.TryParse(processID, out postmaster_PID);
                            if (result)
                            {
                                // Only a postgres process with that ID counts as a match; an ID
                                // reused by another program leaves the file stale.
                                var processList = Process.GetProcesses(".");
                                bool process_find = false;
                                foreach (var proc in processList)
                                {
                                    // ProcessName carries no ".exe" suffix, so it is compared with
                                    // the bare name in Constants.postgres.
                                    if (proc.Id == postmaster_PID && proc.ProcessName == Constants.postgres)
                                    {
                                        session["POSTGRES_PID_MESSAGE"] = $"File {postmaster_pid_file} exist  stop other postgres and restart installation";
                                        session.Log(session["POSTGRES_PID_MESSAGE"]);
                                        // MessageBox.Show is modal, so the action waits here until
                                        // the user closes the dialog.
                                        MessageBox.Show(session["POSTGRES_PID_MESSAGE"], "Eldalin");

                                        process_find = true;
                                        break;
                                    }
                                }

                                // Example: the file names PID 4312 but no process with that ID is
                                // named postgres, so the user is told and the file is deleted; the
                                // action still returns success.
                                if (!process_find)
                                {
                                    session["POSTGRES_PID_MESSAGE"] = $"File {postmaster_pid_file} exist , but no process found - removing";
                                    MessageBox.Show(session["POSTGRES_PID_MESSAGE"], "Eldalin");
                                    //Process not exist delete file
                                    System.IO.File.Delete(postmaster_pid_file);
                                }

                            }
                            else
                            {
                                // The file is left in place on this path, and the action fails.
                                session["POSTGRES_PID_MESSAGE"] = $"File {postmaster_pid_file} exist but cannot be loaded";
                                MessageBox.Show(session["POSTGRES_PID_MESSAGE"], "Eldalin");

                                return ActionResult.Failure;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors from opening, reading or deleting the PID file land here: the
                            // message is stored and shown, and the action fails.
                            session["POSTGRES_PID_MESSAGE"] = ex.Message;
                            MessageBox.Show(session["POSTGRES_PID_MESSAGE"], "Eldalin");

                            return ActionResult.Failure;
                        }
                    }
                }
                else
                {
                    session.Log("Checked directory NOT exist");

                    session["POSTGRES_PID_EXIST"] = "0";
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);

                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult IsOperoPortsFree(Session session)
        {
            session.Log("Begin IsOperoPortsFree");

            // Each flag starts true and turns false only when binding its port throws a
            // SocketException, for example because another program already listens there.
            bool is45554Free = true;
            bool is45558Free = true;
            bool is5433Free = true;
            bool is8010Free = true;
            bool is55559Free = true;
            
            try
            {
                // The IPv4 loopback is tested, the address the services listen on.
                IPAddress localAddr = IPAddress.Loopback;

                try
                {
                    // Each listener is stopped again, so the port is free for the service after the
                    // check.
                    TcpListener server = new TcpListener(localAddr, 45554);
                    server.Start();
                    server.Stop();
                }
                catch (SocketException)
                {
                    is45554Free = false;
                }

                try
                {
                    TcpListener server = new TcpListener(localAddr, 45558);
                    server.Start();
                    server.Stop();
                }
                catch (SocketException)
                {
                    is45558Free = false;
                }

                try
                {
                    TcpListener server = new TcpListener(localAddr, 5433);
                    server.Start();
                    server.Stop();
                }
                catch (SocketException)
                {
                    is5433Free = false;
                }

                try
                {
                    TcpListener server = new TcpListener(localAddr, 8010);
                    server.Start();
                    server.Stop();
                }
                catch (SocketException)
                {
                    is8010Free = false;
                }

                try
                {
                    TcpListener server = new TcpListener(localAddr, 55559);
                    server.Start();
                    server.Stop();
                }
                catch (SocketException)
                {
                    is55559Free = false;
                }

                // The properties are written only after all five probes, as "FreePort" or
                // "UsedPort"; an exception other than SocketException jumps to the outer catch and
                // leaves all five unset.
                session["IS45554FREE"] = is45554Free ? "FreePort" : "UsedPort";
                session["IS45558FREE"] = is45558Free ? "FreePort" : "UsedPort";
                session["IS5433FREE"] = is5433Free ? "FreePort" : "UsedPort";
                session["IS8010FREE"] = is8010Free ? "FreePort" : "UsedPort";
                session["IS55559FREE"] = is55559Free ? "FreePort" : "UsedPort";

            }
            catch (Exception ex)
            {
                session.Log(ex.Message);

                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Shows the current POSTGRES_DATA_EXIST value in a modal message box and always reports
        /// success.
        /// </summary>
        [CustomAction]
        public static ActionResult ShowValueOfPOSTGRES_DATA_EXIST(Session session)
        {
            session.Log("Begin CustomActionIsDataSubfolderExist");

            MessageBox.Show(session["POSTGRES_DATA_EXIST"]);

            return ActionResult.Success;
        }

        /// <summary>
        /// Starts the named Windows service and waits up to 15 seconds for it to run. Errors from
        /// Start or from the wait, such as a service that is already running, missing or too slow,
        /// are only logged, and the action still succeeds; only an exception outside that inner
        /// block fails it.
        /// </summary>
        [CustomAction]
        public static ActionResult StartOperoAllInOneService(Session session)
        {
            try
            {
                ServiceController ctl = new ServiceController("Opero All In One Service");

                try
                {
                    // 15000 ms is 15 seconds; WaitForStatus throws a timeout exception when the
                    // status is not reached in that time.
                    TimeSpan Timeout = TimeSpan.FromMilliseconds(15000);

                    ctl.Start();
                    ctl.WaitForStatus(ServiceControllerStatus.Running, Timeout);
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }

                // Copies everything Logger has gathered in this process into the installer log, so
                // entries written during earlier actions can appear again.
                session.Log(Logger.Collection);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Counterpart of the start action: stops the service and waits up to 15 seconds for it to
        /// stop, logging rather than failing when it is already stopped, missing or slow.
        /// </summary>
        [CustomAction]
        public static ActionResult StopOperoAllInOneService(Session session)
        {
            try
            {
                ServiceController ctl = new ServiceController("Opero All In One Service");

                try
                {
                    TimeSpan Timeout = TimeSpan.FromMilliseconds(15000);

                    ctl.Stop();
                    ctl.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }
                
                session.Log(Logger.Collection);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Deletes leftover files below APPDIR after installation. Each location has its own try
        /// block, so a failure in one is logged and the following ones still run; only an exception
        /// outside those blocks fails the action.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveTemporaryFilesAfterInstallation(Session session)
        {
            try
            {
                string APPDIR = session["APPDIR"];

                try
                {
                    string file_data = Path.Combine(APPDIR, "data");
                    session.Log("Path to check: " + file_data);

                    // File.Exists is false for a directory, so only a plain file named data is
                    // removed and the data directory itself is kept.
                    if (System.IO.File.Exists(file_data))
                    {
                        System.IO.File.Delete(file_data);
                    }
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }

                try
                {
                    string path_validator_logs = Path.Combine(APPDIR, "validator", "logs");
                    session.Log("Path to check: " + path_validator_logs);

                    if (Directory.Exists(path_validator_logs))
                    {
                        DirectoryInfo di = new DirectoryInfo(path_validator_logs);

                        // Only files directly in the folder are removed; subfolders and their
                        // content stay.
                        foreach (FileInfo fi in di.GetFiles())
                        {
                            fi.Delete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }

                try
                {
                    string path_psql_bin = Path.Combine(APPDIR, "pgsql", "bin");
                    session.Log("Path to check: " + path_psql_bin);

                    if (Directory.Exists(path_psql_bin))
                    {
                        DirectoryInfo di = new DirectoryInfo(path_psql_bin);

                        // Only *.tmp files are removed; as a three-letter extension pattern it
                        // also matches longer extensions that begin with tmp, such as x.tmpl.
                        foreach (FileInfo fi in di.GetFiles("*.tmp"))
                        {
                            fi.Delete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }

                try
                {
                    // Despite the variable name, this path points at a logs folder outside pgsql;
                    // only its top-level files are removed.
                    string path_psql_logs = Path.Combine(APPDIR, "nginx-1.9.1", "logs");
                    session.Log("Path to check: " + path_psql_logs);

                    if (Directory.Exists(path_psql_logs))
                    {
                        DirectoryInfo di = new DirectoryInfo(path_psql_logs);

                        foreach (FileInfo fi in di.GetFiles())
                        {
                            fi.Delete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }

                try
                {
                    string path_CleanupManager_Logs = Path.Combine(APPDIR, "CleanupManager", "Logs");
                    session.Log("Path to check: " + path_CleanupManager_Logs);

                    if (Directory.Exists(path_CleanupManager_Logs))
                    {
                        DirectoryInfo di = new DirectoryInfo(path_CleanupManager_Logs);

                        foreach (FileInfo fi in di.GetFiles())
                        {
                            fi.Delete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }

                try
                {
                    // Inside AllInOne, the InstallLog and InstallState files and the files
                    // directly in its Logs folder are removed; each is checked first, so missing
                    // ones are skipped.
                    string path_AllInOne = Path.Combine(APPDIR, "AllInOne");
                    session.Log("Path to check: " + path_AllInOne);

                    if (Directory.Exists(path_AllInOne))
                    {
                        string path_AllInOne_InstallLog = Path.Combine(path_AllInOne, "Opero.Server.AllInOneServiceHostNET.InstallLog");
                        if (System.IO.File.Exists(path_AllInOne_InstallLog))
                        {
                            System.IO.File.Delete(path_AllInOne_InstallLog);
                        }

                        string path_AllInOne_InstallState = Path.Combine(path_AllInOne, "Opero.Server.AllInOneServiceHostNET.InstallState");
                        if (System.IO.File.Exists(path_AllInOne_InstallState))
                        {
                            System.IO.File.Delete(path_AllInOne_InstallState);
                        }

                        string path_AllInOne_Logs = Path.Combine(path_AllInOne, "Logs");
                        
                        if (Directory.Exists(path_AllInOne_Logs))
                        {
                            DirectoryInfo di = new DirectoryInfo(path_AllInOne_Logs);

                            foreach (FileInfo fi in di.GetFiles())
                            {
                                fi.Delete();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }

                session.Log(Logger.Collection);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
                return ActionResult.Failure;
            }
        }

        [CustomAction]
        public static ActionResult NETSHHttpAddListenIPAddress55559(Session session)
        {
            // Action start time.
            Logger.FilePath = System.IO.Path.Combine(session.CustomActionData["APPDIR"], "netsh_installator.log");
            Logger.Log("Begin NETSHHttpAddListenIPAddress55559");

            var output = "";

            ProcessStartInfo procCommand = new ProcessStartInfo();
            // %SystemRoot% expands to the Windows folder, e.g. C:\Windows, giving
            // C:\Windows\System32\netsh.exe.
            procCommand.FileName = Environment.ExpandEnvironmentVariables("%SystemRoot%") + @"\System32\netsh.exe";
            procCommand.Arguments = @"http add iplisten ipaddress = 127.0.0.1:55559";
            procCommand.RedirectStandardOutput = true;
            procCommand.RedirectStandardError = true;
            // Redirecting the output streams requires UseShellExecute to be false.
            procCommand.UseShellExecute = false;

            try
            {

                using (Process process = Process.Start(procCommand))
                {
                    // Both streams are read before the wait, stderr in the background, so netsh
                    // cannot stall on a full output pipe.
                    var error = process.StandardError.ReadToEndAsync();
                    // The combined text puts stderr after stdout and goes to the installer log,
                    // not to Logger's file.
                    output = process.StandardOutput.ReadToEnd() + error.Result;
                    process.WaitForExit();
                    session.Log(output);
                }
            }
            catch (Exception e)
            {
                Logger.Log("Exception in NETSHHttpAddListenIPAddress55559:");
                Logger.Log(e.Message);
                return ActionResult.Failure;
            }

            // Action end time.
            Logger.Log("End NETSHHttpAddListenIPAddress55559");

            return ActionResult.Success;
        }
    }
}
