/*
 * These tests run each custom action on a fresh temporary APPDIR and check what it leaves behind:
 * the session properties it sets, the files it keeps or deletes, and the log lines it writes.
 * Helpers.LogOf catches the session log, because Session.Log writes to the console.
 * MessageBoxCloser closes any message box an action shows and counts them, so the tests can run
 * without anyone clicking.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CustomActionEldalin.Tests
{
    public class CustomActionsTests
    {
        [Fact]
        public void CustomAction1_LogsThatItBegan()
        {
            // The result starts as Failure, so the test fails if the lambda never assigns it.
            ActionResult result = ActionResult.Failure;
            string log = Helpers.LogOf(() => result = CustomActions.CustomAction1(Helpers.NewSession(Helpers.NewFolder())));
            Assert.Equal(ActionResult.Success, result);
            Assert.Contains("Begin CustomAction1", log);
        }

        [Fact]
        public void SETValueOfPOSTGRES_DATA_EXIST_TellsWhetherTheDataFolderIsThere()
        {
            string appdir = Helpers.NewFolder();
            Session session = Helpers.NewSession(appdir);
            Assert.Equal(ActionResult.Success, CustomActions.SETValueOfPOSTGRES_DATA_EXIST(session));
            Assert.Equal("0", session["POSTGRES_DATA_EXIST"]);

            // The second call uses the same session after APPDIR\data has been created, so the
            // property must flip from "0" to "1" within one session.
            Directory.CreateDirectory(Path.Combine(appdir, "data"));
            Assert.Equal(ActionResult.Success, CustomActions.SETValueOfPOSTGRES_DATA_EXIST(session));
            Assert.Equal("1", session["POSTGRES_DATA_EXIST"]);
        }

        [Fact]
        public void SETValueOfPOSTGRES_PID_EXIST_KeepsALiveLockDeletesAStaleOneAndFailsOnAnUnreadableOne()
        {
            string appdir = Helpers.NewFolder();
            Session session = Helpers.NewSession(appdir);
            Assert.Equal(ActionResult.Success, CustomActions.SETValueOfPOSTGRES_PID_EXIST(session));
            Assert.Equal("0", session["POSTGRES_PID_EXIST"]);

            string pidFile = Helpers.NewFile(appdir, "data", "postmaster.pid");
            // A copy of /bin/sleep is saved under the name "postgres", so the live PID written
            // below belongs to a running process named postgres.
            string postgres = Path.Combine(Helpers.NewFolder(), "postgres");
            File.Copy("/bin/sleep", postgres);
            using (Process server = Process.Start(postgres, "60"))
            using (MessageBoxCloser closer = new MessageBoxCloser())
            {
                // The first line of the lock file holds the live process's PID. The action must
                // report the lock in POSTGRES_PID_MESSAGE and leave the file where it is.
                File.WriteAllText(pidFile, server.Id + "\n/var/lib/data\n");
                Assert.Equal(ActionResult.Success, CustomActions.SETValueOfPOSTGRES_PID_EXIST(session));
                Assert.Equal("1", session["POSTGRES_PID_EXIST"]);
                Assert.Contains("stop other postgres", session["POSTGRES_PID_MESSAGE"]);
                Assert.True(File.Exists(pidFile));

                // A PID with no matching process is written here. The assertion below expects the
                // action to delete the lock file and still succeed.
                File.WriteAllText(pidFile, "2147483000\n");
                Assert.Equal(ActionResult.Success, CustomActions.SETValueOfPOSTGRES_PID_EXIST(session));
                Assert.False(File.Exists(pidFile));

                File.WriteAllText(pidFile, "no number\n");
                Assert.Equal(ActionResult.Failure, CustomActions.SETValueOfPOSTGRES_PID_EXIST(session));
                Assert.Contains("cannot be loaded", session["POSTGRES_PID_MESSAGE"]);
                // The three calls inside this block must together have shown three message boxes,
                // and the closer must have closed each of them.
                Assert.Equal(3, closer.Closed);
                server.Kill();
            }
        }

        [Fact]
        public void IsOperoPortsFree_TellsAHeldPortFromAFreeOne()
        {
            // Port 45558 is held on loopback while the action runs, so it must read as used while
            // 45554 reads as free. The finally block releases the port even when an assertion
            // fails.
            TcpListener held = new TcpListener(IPAddress.Loopback, 45558);
            held.Start();
            try
            {
                Session session = Helpers.NewSession(Helpers.NewFolder());
                Assert.Equal(ActionResult.Success, CustomActions.IsOperoPortsFree(session));
                Assert.Equal("UsedPort", session["IS45558FREE"]);
                Assert.Equal("FreePort", session["IS45554FREE"]);
            }
            finally
            {
                held.Stop();
            }
        }

        [Fact]
        public void ShowValueOfPOSTGRES_DATA_EXIST_ShowsAMessageBox()
        {
            using (MessageBoxCloser closer = new MessageBoxCloser())
            {
                Assert.Equal(ActionResult.Success, CustomActions.ShowValueOfPOSTGRES_DATA_EXIST(Helpers.NewSession(Helpers.NewFolder())));
                Assert.Equal(1, closer.Closed);
            }
        }

        [Fact]
        public void StartAndStopOperoAllInOneService_LogTheServiceErrorAndSucceed()
        {
            Session session = Helpers.NewSession(Helpers.NewFolder());
            ActionResult started = ActionResult.Failure, stopped = ActionResult.Failure;
            string log = Helpers.LogOf(() =>
            {
                started = CustomActions.StartOperoAllInOneService(session);
                stopped = CustomActions.StopOperoAllInOneService(session);
            });
            Assert.Equal(ActionResult.Success, started);
            Assert.Equal(ActionResult.Success, stopped);
            // Both actions must return Success even though the service call fails. The failure
            // only shows up as "not implemented" in the log.
            Assert.Contains("not implemented", log);
        }

        [Fact]
        public void RemoveTemporaryFilesAfterInstallation_DeletesTheNamedFilesOnly()
        {
            string appdir = Helpers.NewFolder();
            string[] temporary =
            {
                Helpers.NewFile(appdir, "validator", "logs", "validator.log"),
                Helpers.NewFile(appdir, "pgsql", "bin", "x.tmp"),
                Helpers.NewFile(appdir, "nginx-1.9.1", "logs", "error.log"),
                Helpers.NewFile(appdir, "CleanupManager", "Logs", "cleanup.log"),
                Helpers.NewFile(appdir, "AllInOne", "Opero.Server.AllInOneServiceHostNET.InstallLog"),
                Helpers.NewFile(appdir, "AllInOne", "Opero.Server.AllInOneServiceHostNET.InstallState"),
                Helpers.NewFile(appdir, "AllInOne", "Logs", "service.log"),
            };
            // psql.exe sits in the same pgsql\bin folder as x.tmp. Its survival shows that
            // deletion picks files, not whole folders.
            string binary = Helpers.NewFile(appdir, "pgsql", "bin", "psql.exe");
            string data = Helpers.NewFile(appdir, "data", "PG_VERSION");

            Assert.Equal(ActionResult.Success, CustomActions.RemoveTemporaryFilesAfterInstallation(Helpers.NewSession(appdir)));
            Assert.All(temporary, file => Assert.False(File.Exists(file), file));
            Assert.True(File.Exists(binary));
            Assert.True(File.Exists(data));
        }
    }
}
