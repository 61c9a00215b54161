using Xunit;

namespace PeakTp.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadAppliesFivePatchesAndAnnouncesTheKey()
        {
            string output = HostRun.Run("load\nframes 2\n");
            foreach (string patch in new[] { "CursorHandlerPatch", "GuiPausePatch", "CharacterCanDoInputPatch", "CharacterInputPatch", "PingCapturePatch" })
            {
                Assert.Contains("[补丁] " + patch + " 已应用", output);
            }
            Assert.Contains("v1.3.2 已加载。按 F5 打开传送面板", output);
        }
    }
}
