using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using Xunit;

namespace CustomActionEldalin.Tests
{
    public class CustomActionsTests
    {
        [Fact]
        public void SETValueOfPOSTGRES_DATA_EXIST_TellsWhetherTheDataFolderIsThere()
        {
            string appdir = Helpers.NewFolder();
            Session session = Helpers.NewSession(appdir);
            Assert.Equal(ActionResult.Success, CustomActions.SETValueOfPOSTGRES_DATA_EXIST(session));
            Assert.Equal("0", session["POSTGRES_DATA_EXIST"]);

            Directory.CreateDirectory(Path.Combine(appdir, "data"));
            Assert.Equal(ActionResult.Success, CustomActions.SETValueOfPOSTGRES_DATA_EXIST(session));
            Assert.Equal("1", session["POSTGRES_DATA_EXIST"]);
        }
    }
}
