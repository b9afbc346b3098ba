using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CustomActionEldalin.Tests
{
    public class NetshTests
    {
        private readonly string listenList;

        public NetshTests()
        {
            string systemRoot = Helpers.NewFolder();
            Helpers.Bash($"cp -r '{Helpers.Stubs}/System32' '{systemRoot}/'");
            // SystemRoot is set for the whole process. xUnit builds a new instance for each test,
            // so each test gets its own fresh copy.
            Environment.SetEnvironmentVariable("SystemRoot", systemRoot);
            listenList = Path.Combine(systemRoot, "System32", "iplisten.txt");
        }

        [Fact]
        public void NETSHHttpAddListenIPAddress55559_AddsTheAddressAndLogs()
        {
            string appdir = Helpers.NewFolder();
            Assert.Equal(ActionResult.Success, CustomActions.NETSHHttpAddListenIPAddress55559(Helpers.NewSession(appdir, deferred: true)));
            Assert.Contains("127.0.0.1:55559", File.ReadAllLines(listenList));
            string log = File.ReadAllText(Path.Combine(appdir, "netsh_installator.log"));
            Assert.Contains("Begin NETSHHttpAddListenIPAddress55559", log);
            Assert.Contains("End NETSHHttpAddListenIPAddress55559", log);
        }

        [Fact]
        public void DeleteIPAddressFromIPListenList_AI_RemovesTheAddressAndFailsWhenItIsGone()
        {
            Helpers.Bash("\"$SystemRoot/System32/netsh.exe\" http add iplisten ipaddress = 127.0.0.1:55559");
            Session session = Helpers.NewSession(Helpers.NewFolder(), deferred: true);

            Assert.Equal(ActionResult.Success, UninstallTools.DeleteIPAddressFromIPListenList_AI(session));
            Assert.DoesNotContain("127.0.0.1:55559", File.ReadAllLines(listenList));
            // Once the address is gone, a second delete must report Failure.
            Assert.Equal(ActionResult.Failure, UninstallTools.DeleteIPAddressFromIPListenList_AI(session));
        }

        [Fact]
        public async Task NetshActions_EndWhenNetshPrintsMoreThanAPipeHolds()
        {
            // The replacement netsh.exe prints 200000 bytes.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(listenList), "netsh.exe"), "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x\n");
            Session session = Helpers.NewSession(Helpers.NewFolder(), deferred: true);

            Task<ActionResult[]> run = Task.Run(() => new[]
            {
                CustomActions.NETSHHttpAddListenIPAddress55559(session),
                UninstallTools.DeleteIPAddressFromIPListenList_AI(session)
            });
            // If the actions never read netsh's output, they hang. The 30-second delay then wins
            // the race and this assertion fails.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.Equal(new[] { ActionResult.Success, ActionResult.Success }, await run);
        }
    }
}
