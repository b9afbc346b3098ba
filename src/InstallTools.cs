/*
 * Deferred installer action that prepares the database. It unpacks APPDIR\data.zip unless
 * APPDIR\data already exists, registers and starts a Windows service for that data folder with
 * pg_ctl.exe, and then returns the result of PSQLActions.CreateDatabaseUsingPSQLEXETest.
 * Registration and start errors are only logged, while a fifth failed extraction or any other
 * exception fails the action. Logger output gathered along the way is copied into the installer
 * log at the end.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;

namespace CustomActionEldalin
{
    public class InstallTools
    {
        [CustomAction]
        public static ActionResult UnpackDatabase_AI(Session session)
        {
            // Starts as success and is overwritten by the helper's result, or by Failure when the
            // helper throws.
            ActionResult res = ActionResult.Success;                

            try
            {
                session.Log("UnpackDatabase [START]");
                // APPDIR is read from CustomActionData, the data a deferred action receives.
                res = UnpackDatabase(session.CustomActionData["APPDIR"]);
                session.Log("UnpackDatabase [SUCCESS]");
            }
            catch (Exception e)
            {
                session.Log(string.Format("UnpackDatabase [ERROR]: Unhandled error: {0}{1}{2}", e.Message, Environment.NewLine, e.StackTrace));
                res = ActionResult.Failure;
            }

            session.Log(Logger.Collection);
            return res;
        }

        /// <summary>
        /// An existing data folder is never overwritten, so earlier data is kept and only the
        /// service steps run on it.
        /// </summary>
        private static ActionResult UnpackDatabase(string path)
        {
            ActionResult res = ActionResult.Success;
            string _path = Path.Combine(path, Constants.data);
            bool _extracted = false;

            try
            {                    
                if (!Directory.Exists(_path))
                {
                    int _count = 0;
                    // At most five attempts: _count rises after each failure, and the fifth
                    // failure, with _count at 5, rethrows to the outer catch, which skips service
                    // registration and returns Failure.
                    while (!_extracted && _count < Constants.EXTRACT_RETRY_LIMIT)
                    {
                        try
                        {
                            // The archive is data.zip beside the data folder and is extracted into
                            // APPDIR itself, so its entries must lie under a data folder for
                            // APPDIR\data to appear.
                            ZipFile.ExtractToDirectory(string.Format("{0}.zip", _path), path);
                            _extracted = true;
                            Logger.Log("UnpackDatabase [SUCCESS]: Database extracted.");
                        }
                        catch (Exception e)
                        {
                            _count++;
                            // A partial extraction is removed, so the next attempt does not fail on
                            // files that already exist and a last failure leaves no data folder.
                            FileManager.DeleteDirectory(_path, "UnpackDatabase");
                            if (_count < Constants.EXTRACT_RETRY_LIMIT)
                                Logger.Log(string.Format("UnpackDatabase [WARNING]: Failed {0} times to extract database to: {1}", _count + 1, _path));
                            else
                            {
                                Logger.Log(string.Format("UnpackDatabase [EXCEPTION]: Could not extract database in {0} tries.", _count));
                                throw e;
                            }
                        }
                    }
                }
                else
                    Logger.Log(string.Format("UnpackDatabase[WARNING]: Path {0} already exists! Skipping database unpacking to preserve old data.", _path));

                // Resolves to APPDIR\pgsql\bin\pg_ctl.exe; the same start settings serve both the
                // register and the start call.
                string _filePath = Path.Combine(path, Constants.pgsql, Constants.bin, Constants.pg_ctl_exe);
                ProcessStartInfo pinfo = new ProcessStartInfo();
                pinfo.WorkingDirectory = path;
                pinfo.CreateNoWindow = true;
                pinfo.UseShellExecute = false;
                pinfo.FileName = _filePath;
                pinfo.WindowStyle = ProcessWindowStyle.Hidden;
                pinfo.RedirectStandardOutput = true;
                pinfo.RedirectStandardError = true;

                // pg_ctl register creates a Windows service, named by Constants.EldalinDB, for the
                // data folder; -w makes pg_ctl wait for the operation to finish.
                pinfo.Arguments = $"register -N {Constants.EldalinDB} -D  \"{_path}\" -w";

                try
                {
                    using (Process exeProcess = Process.Start(pinfo))
                    {
                        exeProcess.WaitForExit();
                        // Output is read only on a non-zero exit, to log why registration failed
                        // before throwing.
                        if (exeProcess.ExitCode != 0)
                        {
                            Logger.Log(exeProcess.StandardOutput.ReadToEnd());
                            Logger.Log(exeProcess.StandardError.ReadToEnd());
                            throw new Exception(string.Format("Process exit code: {0}", exeProcess.ExitCode));
                        }
                    }
                    Logger.Log($"UnpackDatabase [SUCCESS]: Service {Constants.EldalinDB} registered.");
                }
                catch (Exception e)
                {
                    // Registration errors, for example a service of that name that already exists,
                    // are only logged, and the start step still runs.
                    Logger.Log($"UnpackDatabase[EXCEPTION]: Couldn't register {Constants.EldalinDB} service: {e.Message}{Environment.NewLine}{e.StackTrace}");
                }

                // Reuses the same process settings with start arguments; a non-zero exit or a
                // failure to launch is logged as a warning and does not stop the database creation
                // step.
                pinfo.Arguments = $"start -N {Constants.EldalinDB} -D  \"{_path}\" -w";

                try
                {
                    using (Process processStart = Process.Start(pinfo))
                    {
                        processStart.WaitForExit();
                        if (processStart.ExitCode != 0)
                        {
                            throw new Exception(string.Format("Process exit code: {0}", processStart.ExitCode));
                        }
                    }
                    Logger.Log($"UnpackDatabase [SUCCESS]: Service {Constants.EldalinDB} started.");
                }
                catch (Exception e)
                {
                    Logger.Log($"UnpackDatabase[WARNING]: Couldn't start {Constants.EldalinDB} service: {e.Message}{Environment.NewLine}{e.StackTrace}");
                }

                // The final step's result becomes the action result, even when registration or
                // start failed above.
                res = PSQLActions.CreateDatabaseUsingPSQLEXETest(path);
            }
            catch (Exception e)
            {
                Logger.Log(string.Format("UnpackDatabase[EXCEPTION]: {0}", e.Message));
                res = ActionResult.Failure;
            }

            return res;
        }
    }
}
