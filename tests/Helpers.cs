using Microsoft.Deployment.WindowsInstaller;
using System.Collections.Generic;
using System.IO;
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
    }
}
