/*
 * These tests check the uninstall actions on temporary folders: reading storages.dat into a list
 * box, deleting the storages it names along with APPDIR, and deleting APPDIR while keeping its
 * data folders.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using Xunit;

namespace CustomActionEldalin.Tests
{
    public class UninstallToolsTests
    {
        [Fact]
        public void ReadStorageDirectories_AI_ListsEachStorageOnceInOrder()
        {
            string appdir = Helpers.NewFolder();
            // "a" appears twice but must be listed once, in order of first appearance, giving
            // "STORAGES_LIST|a|b".
            File.WriteAllLines(Path.Combine(appdir, "storages.dat"), new[] { "a", "b", "a" });
            // This is an immediate session, where APPDIR is a plain property. The delete tests
            // below use deferred sessions, where it comes through CustomActionData.
            Session session = Helpers.NewSession(appdir);

            Assert.Equal(ActionResult.Success, UninstallTools.ReadStorageDirectories_AI(session));
            Assert.Equal("STORAGES_LIST|a|b", session["AI_LISTBOX_DATA"]);
        }

        [Fact]
        public void DeleteStorageDirectories_AI_DeletesTheStoragesAndTheApplicationDirectory()
        {
            string appdir = Helpers.NewFolder();
            string storage1 = Helpers.NewFolder(), storage2 = Helpers.NewFolder();
            Helpers.NewFile(storage1, "files", "a.bin");
            Helpers.NewFile(storage2, "b.bin");
            Helpers.NewFile(appdir, "data", "PG_VERSION");
            File.WriteAllLines(Path.Combine(appdir, "storages.dat"), new[] { storage1, storage2 });

            // The APPDIR data folder does not protect APPDIR here: the whole directory must be
            // gone.
            Assert.Equal(ActionResult.Success, UninstallTools.DeleteStorageDirectories_AI(Helpers.NewSession(appdir, deferred: true)));
            Assert.False(Directory.Exists(storage1));
            Assert.False(Directory.Exists(storage2));
            Assert.False(Directory.Exists(appdir));
        }

        [Fact]
        public void DeleteApplicationDirectory_AI_KeepsDataFoldersAndStoragesDat()
        {
            string appdir = Helpers.NewFolder();
            string data = Helpers.NewFile(appdir, "data", "PG_VERSION");
            string nestedData = Helpers.NewFile(appdir, "AllInOne", "data", "settings.xml");
            string storages = Helpers.NewFile(appdir, "storages.dat");
            string other = Helpers.NewFile(appdir, "AllInOne", "Logs", "service.log");
            string top = Helpers.NewFile(appdir, "readme.txt");

            // A folder named data is kept at any depth, along with storages.dat. AllInOne\Logs,
            // which holds only other files, must disappear completely.
            Assert.Equal(ActionResult.Success, UninstallTools.DeleteApplicationDirectory_AI(Helpers.NewSession(appdir, deferred: true)));
            Assert.True(File.Exists(data));
            Assert.True(File.Exists(nestedData));
            Assert.True(File.Exists(storages));
            Assert.False(Directory.Exists(Path.GetDirectoryName(other)));
            Assert.False(File.Exists(top));
        }
    }
}
