/*
 * These tests run the database actions against a real PostgreSQL server. Each test copies a
 * prepared application folder into its own APPDIR and adds migration scripts under
 * DatabasePostgreSQL\<version>. It then runs an action and checks the result with psql queries
 * against port 5433. Dispose stops the server in every APPDIR the test created, so servers do not
 * outlive their test.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace CustomActionEldalin.Tests
{
    /// <summary>
    /// Each test works on its own APPDIR laid by stubs/make-appdir.sh, and stops its server.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Built at most once per test run, because xUnit makes a new instance for each test. Each
        /// test then copies this folder instead of running make-appdir.sh again.
        /// </summary>
        private static readonly Lazy<string> payload = new Lazy<string>(() =>
        {
            string folder = Helpers.NewFolder();
            Helpers.Bash($"bash '{Helpers.Stubs}/make-appdir.sh' '{folder}'");
            return folder;
        });

        private readonly List<string> appdirs = new List<string>();

        private string NewAppDir()
        {
            string appdir = Helpers.NewFolder();
            appdirs.Add(appdir);
            // Copying "/." brings hidden files along too. DatabasePostgreSQL is created even when
            // a test adds no scripts.
            Helpers.Bash($"cp -r '{payload.Value}/.' '{appdir}' && mkdir -p '{appdir}/DatabasePostgreSQL'");
            return appdir;
        }

        private static void AddScript(string appdir, string folder, string file, string sql)
        {
            File.WriteAllText(Helpers.NewFile(appdir, "DatabasePostgreSQL", folder, file), sql);
        }

        private static void StartServer(string appdir)
        {
            ZipFile.ExtractToDirectory(Path.Combine(appdir, "data.zip"), appdir);
            // -w makes pg_ctl wait until the server accepts connections, so Query can be called
            // right after this returns.
            Helpers.Bash($"'{appdir}/pgsql/bin/pg_ctl.exe' start -D '{appdir}/data' -l '{appdir}/data/server.log' -w -s");
        }

        private static string Query(string appdir, string sql)
        {
            // -tA prints bare rows with '|' between columns, and the helper trims the output, so a
            // one-value query returns just that value.
            return Helpers.Bash($"'{appdir}/pgsql/bin/psql.exe' -p 5433 -U postgres -d opero21 -tAc \"{sql}\"");
        }

        private static string NewestVersion(string appdir)
        {
            return Query(appdir, "SELECT version FROM public.databasehistory ORDER BY id DESC LIMIT 1");
        }

        /// <summary>
        /// This uses the overload that returns an exit code, so an APPDIR whose server never
        /// started does not fail the test during cleanup.
        /// </summary>
        public void Dispose()
        {
            string output;
            foreach (string appdir in appdirs)
                Helpers.Bash($"'{appdir}/pgsql/bin/pg_ctl.exe' stop -m immediate -D '{appdir}/data' -w -s", out output);
        }

        [Fact]
        public void UnpackDatabase_AI_ExtractsRegistersStartsAndUpgrades()
        {
            string appdir = NewAppDir();
            AddScript(appdir, "3.4.79", "sql.sql", "INSERT INTO public.databasehistory (version) VALUES ('3.4.79');");
            AddScript(appdir, "3.4.78-initializeqnap", "sql.sql", "CREATE TABLE initialized (id int);");
            // Only the after_migration script runs. The "-initializeqnap" folder is skipped, so
            // the check below expects "t|f".
            AddScript(appdir, "1QNAP_EVERY_TIME", "after_migration.sql", "CREATE TABLE after_migration (id int);");

            Assert.Equal(ActionResult.Success, InstallTools.UnpackDatabase_AI(Helpers.NewSession(appdir, deferred: true)));
            Assert.True(File.Exists(Path.Combine(appdir, "data", "PG_VERSION")));
            Assert.Contains("EldalinDB", File.ReadAllLines(Path.Combine(appdir, "pgsql", "bin", "services.txt")));
            Assert.Equal("3.4.79", NewestVersion(appdir));
            Assert.Equal("t|f", Query(appdir, "SELECT to_regclass('after_migration') IS NOT NULL, to_regclass('initialized') IS NOT NULL"));
        }

        [Fact]
        public void UnpackDatabase_AI_FailsOnABrokenDataZipAndLeavesNoDataFolder()
        {
            string appdir = NewAppDir();
            File.WriteAllText(Path.Combine(appdir, "data.zip"), "no zip");

            Assert.Equal(ActionResult.Failure, InstallTools.UnpackDatabase_AI(Helpers.NewSession(appdir, deferred: true)));

            // The second entry fails each time, after the first one is written.
            File.Delete(Path.Combine(appdir, "data.zip"));
            using (ZipArchive zip = ZipFile.Open(Path.Combine(appdir, "data.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("data/PG_VERSION");
                zip.CreateEntry("data/PG_VERSION");
            }
            Assert.Equal(ActionResult.Failure, InstallTools.UnpackDatabase_AI(Helpers.NewSession(appdir, deferred: true)));
            // After a failed extraction, no partly written data folder may remain.
            Assert.False(Directory.Exists(Path.Combine(appdir, "data")));
        }

        [Fact]
        public void CreateDatabaseUsingPSQLEXE_AppliesNewVersionsInOrderAndRollsBackAFailedOne()
        {
            string appdir = NewAppDir();
            foreach (string version in new[] { "3.5.1", "3.4.81", "3.4.100", "3.4.80" })
                AddScript(appdir, version, "sql.sql", $"INSERT INTO public.databasehistory (version) VALUES ('{version}');");
            StartServer(appdir);
            Session session = Helpers.NewSession(appdir, deferred: true);

            Assert.Equal(ActionResult.Success, PSQLActions.CreateDatabaseUsingPSQLEXE(session));
            // The leading 3.4.78 does not come from these scripts, so it is already in the
            // extracted data. The others follow component-wise numeric order: 3.4.80 < 3.4.81 <
            // 3.4.100 < 3.5.1. Plain string order would put 3.4.100 before 3.4.80.
            Assert.Equal("3.4.78,3.4.80,3.4.81,3.4.100,3.5.1", Query(appdir, "SELECT string_agg(version, ',' ORDER BY id) FROM public.databasehistory"));

            AddScript(appdir, "3.5.2", "sql.sql", "INSERT INTO public.databasehistory (version) VALUES ('3.5.2'); SELECT * FROM no_such_table;");
            Assert.Equal(ActionResult.Failure, PSQLActions.CreateDatabaseUsingPSQLEXE(session));
            // The failing script's own INSERT must be rolled back, so 3.5.1 stays the newest
            // version.
            Assert.Equal("3.5.1", NewestVersion(appdir));
        }

        [Fact]
        public void UninstallEldalinDBService_AI_StopsTheServerAndUnregistersTheService()
        {
            string appdir = NewAppDir();
            StartServer(appdir);
            Helpers.Bash($"'{appdir}/pgsql/bin/pg_ctl.exe' register -N EldalinDB -D '{appdir}/data'");

            Assert.Equal(ActionResult.Success, UninstallTools.UninstallEldalinDBService_AI(Helpers.NewSession(appdir, deferred: true)));
            string output;
            // A nonzero exit code from pg_ctl status means no server is running in that data
            // folder anymore.
            Assert.NotEqual(0, Helpers.Bash($"'{appdir}/pgsql/bin/pg_ctl.exe' status -D '{appdir}/data'", out output));
            Assert.DoesNotContain("EldalinDB", File.ReadAllLines(Path.Combine(appdir, "pgsql", "bin", "services.txt")));
        }
    }
}
