using System.IO;
using Evdevex.Helper;
using Xunit;

namespace Evdevex.Tests
{
    public class HelperTests
    {
        private readonly string iniPath = Path.Combine(Path.GetTempPath(), "evdevex-ini-" + Guid.NewGuid().ToString("N"), "evdevexBooth.ini");

        [Fact]
        public void Ini_KeysInTwoSections_ReadBack()
        {
            INIManager.WriteIniData("Rotate", "vid_1bcf&pid_2289", "270", iniPath);
            INIManager.WriteIniData("Board", "EraserWidth", "40", iniPath);
            INIManager.WriteIniData("Rotate", "vid_0001&pid_0002", "90", iniPath);

            Assert.Equal("270", INIManager.ReadIniData("Rotate", "vid_1bcf&pid_2289", string.Empty, iniPath));
            Assert.Equal("90", INIManager.ReadIniData("Rotate", "vid_0001&pid_0002", string.Empty, iniPath));
            Assert.Equal("40", INIManager.ReadIniData("Board", "EraserWidth", string.Empty, iniPath));
            Assert.Equal("none", INIManager.ReadIniData("Board", "vid_1bcf&pid_2289", "none", iniPath));
        }

        [Fact]
        public void Ini_MissingFileOrKey_GivesDefault()
        {
            Assert.Equal("def", INIManager.ReadIniData("AutoFocus", "cam", "def", iniPath));

            INIManager.CreateFile(iniPath);
            Assert.True(File.Exists(iniPath));
            Assert.Equal("def", INIManager.ReadIniData("AutoFocus", "cam", "def", iniPath));
        }

        [Fact]
        public void Ini_OverwrittenValue_KeepsOneKey()
        {
            INIManager.WriteIniData("AutoFocus", "cam", "True", iniPath);
            INIManager.WriteIniData("AutoFocus", "cam", "False", iniPath);

            Assert.Equal("False", INIManager.ReadIniData("AutoFocus", "cam", string.Empty, iniPath));
            Assert.Single(File.ReadAllLines(iniPath), x => x.StartsWith("cam="));
        }

        [Fact]
        public void Log_ExceptionAndMessage_AreAppended()
        {
            var mark = Guid.NewGuid().ToString("N");
            LogHelper.Write("camera " + mark);
            new InvalidOperationException("failed " + mark).Error();

            var log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evdevex", "EvdevexBooth", "evdevexBooth.log"));
            Assert.Contains("camera " + mark, log);
            Assert.Contains("System.InvalidOperationException: failed " + mark, log);
        }
    }
}
