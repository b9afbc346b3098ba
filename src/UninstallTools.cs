/*
 * Custom actions for uninstalling. They stop and unregister the EldalinDB PostgreSQL service,
 * offer the storage folders listed in storages.dat to the installer UI, delete those folders and
 * the application directory, and remove a loopback entry from the HTTP listen list through netsh.
 * Each public method ending in _AI calls an internal worker and turns exceptions into Failure;
 * most of them take APPDIR from the session. The workers share two helpers: Execute, which throws
 * on a non-zero exit code, and DeleteDirectory, a best-effort recursive delete that can keep data
 * folders and storages.dat.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace CustomActionEldalin {
    public static class UninstallTools {
        /// <summary>
        /// Leading token of the listbox value built from storages.dat; the entries follow it, each
        /// after a | separator.
        /// </summary>
        const string AI_storage_list = "STORAGES_LIST";
        /// <summary>
        /// Session property that receives that listbox value.
        /// </summary>
        const string AI_listbox_populate = "AI_LISTBOX_DATA";
        const string AI_application_directory = "APPDIR";
        private const string AllInOneFolderName = "AllInOne";
        private const string StoragesLogFilename = "storages.dat";
        private const string EldalinDBServiceName = "EldalinDB";
        /// <summary>
        /// Name of the PostgreSQL data folder under APPDIR. DeleteDirectory keeps any folder with
        /// this name, at any depth, when asked to preserve data.
        /// </summary>
        private const string DatabaseDirectoryName = "data";
        private const string CHECKBOX_DELETE_STORAGE = "CHECKBOX_DELETE_STORAGE";

        [CustomAction]
        public static ActionResult UninstallEldalinDBService_AI(Session session) {
            ActionResult result = ActionResult.Success;
            try {
                session.Log($"Beginning uninstallation of service {EldalinDBServiceName}.");
                // A Failure result from the worker passes straight through. Only an exception
                // leads to the catch, which also writes Logger.Collection to the installer log.
                result = UninstallEldalinDBService(session.CustomActionData[AI_application_directory]);
                session.Log($"Succesfully uninstalled service {EldalinDBServiceName}.");

            } catch (Exception e) {
                session.Log(Logger.Collection);
                Logger.Flush();
                session.Log(e.Message);
                result = ActionResult.Failure;
            }
            return result;
        }

        [CustomAction]
        public static ActionResult ReadStorageDirectories_AI(Session session) {
            ActionResult result = ActionResult.Success;
            try {
                string storagesPath = Path.Combine(session[AI_application_directory], StoragesLogFilename);
                if (File.Exists(storagesPath)) {
                    string[] readResult = File.ReadAllLines(storagesPath);
                    string listboxData = AI_storage_list;
                    List<string> pureList = new List<string>();
                    // Duplicates are dropped and first occurrences keep their order, using exact,
                    // case-sensitive matching. For example, the lines D:\a, D:\a and E:\b give
                    // STORAGES_LIST|D:\a|E:\b. An empty line is kept once like any other.
                    foreach (string s in readResult) {
                        if (!pureList.Contains(s)) {
                            pureList.Add(s);
                            listboxData += $"|{s}";
                        }
                    }
                    session[AI_listbox_populate] = listboxData;
                    Logger.Flush();
                }

            } catch (Exception e) {
                Logger.Log("Failed to list storage directories list.");
                session.Log(e.Message);
                result = ActionResult.Failure;
            }
            return result;
        }

        [CustomAction]
        public static ActionResult DeleteStorageDirectories_AI(Session session) {
            ActionResult result = ActionResult.Success;
            try {
                session.Log($"Beginning deletion of storage directories.");
                // An exception rethrown by DeleteStorageDirectories lands in the catch below and
                // becomes Failure.
                result = DeleteStorageDirectories(session.CustomActionData[AI_application_directory]);
                session.Log($"Succesfully deleted storage directories.");
            } catch (Exception e) {
                session.Log(Logger.Collection);
                Logger.Flush();
                session.Log(e.Message);
                result = ActionResult.Failure;
            }
            return result;
        }

        [CustomAction]
        public static ActionResult DeleteApplicationDirectory_AI(Session session) {
            ActionResult result = ActionResult.Success;
            try {
                // Any exception, including the one DeleteApplicationDirectory rethrows, becomes
                // Failure without its message being logged.
                result = DeleteApplicationDirectory(session.CustomActionData[AI_application_directory]);
            } catch (Exception) {
                result = ActionResult.Failure;
            }
            return result;
        }

        [CustomAction]
        public static ActionResult DeleteIPAddressFromIPListenList_AI(Session session) {
            ActionResult result = ActionResult.Success;
            try {
                result = DeleteIPAddressFromIPListenList();
            } catch (Exception) {
                result = ActionResult.Failure;
            }
            return result;
        }

        /// <summary>
        /// Stops the server in fast mode and, if that throws, retries in immediate mode. It then
        /// unregisters the service whatever the stop did. Failures set Failure but never throw, so
        /// every step is attempted.
        /// </summary>
        internal static ActionResult UninstallEldalinDBService(string path) {
            var result = ActionResult.Success;
            string pg_ctl_exe = Path.Combine(path, "pgsql", "bin", "pg_ctl.exe");
            string data_path = Path.Combine(path, DatabaseDirectoryName);
            
            ProcessStartInfo pinfoStop = new ProcessStartInfo();
            pinfoStop.CreateNoWindow = true;
            pinfoStop.UseShellExecute = false;
            pinfoStop.FileName = pg_ctl_exe;
            pinfoStop.WindowStyle = ProcessWindowStyle.Hidden;
            pinfoStop.RedirectStandardOutput = true;
            pinfoStop.RedirectStandardError = true;
            pinfoStop.Arguments = $"stop -m fast -D \"{data_path}\" -w";
            try {
                Logger.Log($"Executing: {pinfoStop.FileName} {pinfoStop.Arguments}");
                Execute(pinfoStop);
            } catch (Exception e1) {
                Logger.Log($"! Failed to stop PostgreSQL process for {EldalinDBServiceName} in fast mode. Exception: {e1.Message}");
                // Execute throws both when pg_ctl cannot start and when it exits non-zero, so
                // either case leads to this retry.
                pinfoStop.Arguments = $"stop -m i -D \"{data_path}\" -w";
                try {
                    Logger.Log($"Executing: {pinfoStop.FileName} {pinfoStop.Arguments}");
                    Execute(pinfoStop);
                } catch (Exception ex2) {
                    Logger.Log($"! Failed to stop PostgreSQL process for {EldalinDBServiceName} in immediate mode. Exception: {ex2.Message}");
                    result = ActionResult.Failure;
                }
            }

            try {
                ProcessStartInfo pinfo = new ProcessStartInfo();
                pinfo.CreateNoWindow = true;
                pinfo.UseShellExecute = false;
                pinfo.FileName = pg_ctl_exe;
                pinfo.WindowStyle = ProcessWindowStyle.Hidden;
                pinfo.RedirectStandardOutput = true;
                pinfo.RedirectStandardError = true;
                // Must be the same name under which the service was registered.
                pinfo.Arguments = $"unregister -N {EldalinDBServiceName}";
                Logger.Log($"Execution: {pinfo.FileName} {pinfo.Arguments}");
                Execute(pinfo);
            } catch (Exception) {
                Logger.Log($"! Failed to uninstall service {EldalinDBServiceName}.");
                result = ActionResult.Failure;
            }
            return result;
        }
        /// <summary>
        /// Deletes every folder listed in storages.dat except the protected system folders, then
        /// storages.dat itself, then the root, with nothing preserved, not even the data folder. If
        /// the list is missing, the method goes straight to the root. Errors inside DeleteDirectory
        /// are swallowed, so the catch here mostly sees failures reading or deleting the list file.
        /// </summary>
        internal static ActionResult DeleteStorageDirectories(string root) {
            try {
                string storagesPath = Path.Combine(root, StoragesLogFilename);
                if (File.Exists(storagesPath)) {
                    List<string> storages = File.ReadAllLines(storagesPath).ToList();
                    // VolumeSeparatorChar is ':' on Windows. These patterns match a line ending in
                    // :\Windows, :\Program Files or :\Users, with an optional trailing backslash
                    // and in any case. So C:\windows\ is skipped, while C:\Windows\Temp is not.
                    Regex regexWindows = new Regex($@"{Path.VolumeSeparatorChar}\\Windows\\?$", RegexOptions.IgnoreCase);
                    Regex regexProgramFiles = new Regex($@"{Path.VolumeSeparatorChar}\\Program Files\\?$", RegexOptions.IgnoreCase);
                    Regex regexUsers = new Regex($@"{Path.VolumeSeparatorChar}\\Users\\?$", RegexOptions.IgnoreCase);
                    storages.RemoveAll(m => regexWindows.IsMatch(m));
                    storages.RemoveAll(m => regexProgramFiles.IsMatch(m));
                    storages.RemoveAll(m => regexUsers.IsMatch(m));
                    foreach (var item in storages) {
                        Logger.Log($"Deleting storage {item}");
                        DeleteDirectory(item, false, false);
                    }
                    File.Delete(storagesPath);
                }
                DeleteDirectory(root, false, false);
            } catch (Exception e) {
                Logger.Log($"! Failed to delete application storages.");
                throw e;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Keeps every folder named data and every storages.dat file. The final Directory.Delete is
        /// then non-recursive, so any folder still holding one of them, the root included, stays in
        /// place.
        /// </summary>
        internal static ActionResult DeleteApplicationDirectory(string root) {
            try {
                DeleteDirectory(root, true, true);
            } catch (Exception e) {
                Logger.Log($"! Failed to delete application directory.");
                throw e;
            }
            return ActionResult.Success;
        }

        private static ActionResult DeleteIPAddressFromIPListenList() {
            ActionResult result = ActionResult.Success;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(Environment.ExpandEnvironmentVariables("%SystemRoot%"), "System32", "netsh.exe");
            startInfo.Arguments = @"http delete iplisten ipaddress = 127.0.0.1:55559";
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            try {
                Execute(startInfo);
            } catch (Exception e) {
                Logger.Log("Exception in DeleteIPAddressFromIPlistenList:");
                Logger.Log(e.Message == "" ? "Delete IP address from IP listen list process ended with exit code other than 0." : e.Message);
                result = ActionResult.Failure;
            }

            return result;
        }

        /// <summary>
        /// Deletes depth-first: subfolders, then files, then the folder itself. Every error is
        /// ignored, so one locked item never stops the rest. With preserveDataDirectory set, a
        /// folder named exactly data is left untouched together with its contents.
        /// </summary>
        private static void DeleteDirectory(string path, bool preserveDataDirectory = false, bool preserveStoragesDat = true) {
            try {
                DirectoryInfo currentFolder = new DirectoryInfo(path);
                if (!preserveDataDirectory || currentFolder.Name != DatabaseDirectoryName) {

                    foreach (DirectoryInfo subFolder in currentFolder.GetDirectories()) {
                        try {
                            DeleteDirectory(subFolder.FullName, preserveDataDirectory, preserveStoragesDat);
                        } catch (Exception) {
                            continue;
                        }
                    }

                    foreach (FileInfo currentFile in currentFolder.GetFiles()) {
                        try {
                            // With preserveStoragesDat set, files named storages.dat are skipped
                            // at every level.
                            if(!preserveStoragesDat || currentFile.Name != StoragesLogFilename) {
                                File.Delete(currentFile.FullName);
                            }
                        } catch (Exception) {
                            continue;
                        }
                    }

                    try {
                        // Recursive only when storages.dat need not be kept. Otherwise a folder
                        // that still holds anything stays, and the error is dropped.
                        Directory.Delete(path, !preserveStoragesDat);
                    } catch { }
                }
            } catch (Exception) {
            }
        }
        /// <summary>
        /// Runs a process to completion, logs its combined output, and throws an Exception naming
        /// the exit code when that code is non-zero. Callers rely on this exception as their
        /// failure signal.
        /// </summary>
        private static void Execute(ProcessStartInfo processInfo) {
            using (Process exeProcess = Process.Start(processInfo)) {
                // Both streams are read to the end before the wait, stderr in the background, so a
                // child that fills a pipe is not left blocked while this waits for its exit.
                var error = exeProcess.StandardError.ReadToEndAsync();
                string output = exeProcess.StandardOutput.ReadToEnd();
                exeProcess.WaitForExit();
                Logger.Log($"{output} {error.Result}");
                if (exeProcess.ExitCode != 0) {
                    Logger.Log(exeProcess.StandardOutput.ReadToEnd());
                    Logger.Log(exeProcess.StandardError.ReadToEnd());
                    throw new Exception($"Process exit code: {exeProcess.ExitCode}");
                }
            }
        }
    }
}
