/*
 * End-to-end checks of plugin start-up, configuration and shutdown, each driving a host process
 * through HostRun.Run with a script of commands such as load, frames and quit. Tests assert on the
 * captured log output and on the config file written into a fresh game folder from
 * HostRun.NewGame.
 */
using System.IO;
using Xunit;

namespace PeakTp.Tests
{
    /// <summary>J1 load, J2 self-test, J3 config file, J26 shutdown.</summary>
    public class StartupTests
    {
        [Fact]
        public void LoadAppliesFivePatchesAndAnnouncesTheKey()
        {
            // The two frames after load let the plugin finish start-up before output is read.
            string output = HostRun.Run("load\nframes 2\n");
            foreach (string patch in new[] { "CursorHandlerPatch", "GuiPausePatch", "CharacterCanDoInputPatch", "CharacterInputPatch", "PingCapturePatch" })
            {
                Assert.Contains("[补丁] " + patch + " 已应用", output);
            }
            Assert.Contains("v1.3.2 已加载。按 F5 打开传送面板", output);
        }

        [Fact]
        public void SelfTestPassesOnANewGameAndCanBeTurnedOff()
        {
            // With the default config the self-test runs and reports zero failures.
            Assert.Contains("失败 0 项。 PASS", HostRun.Run("load\n"));

            string game = HostRun.NewGame();
            HostRun.WriteCfg(game, "[" + ModConfig.SectionDebug + "]\nSelfTest = false\n");
            // With SelfTest turned off, no self-test lines are logged at all.
            Assert.DoesNotContain("[自检]", HostRun.Run("load\n", game));
        }

        [Fact]
        public void ConfigIsGeneratedWithEveryEntryUnderItsSection()
        {
            string game = HostRun.NewGame();
            // A fresh game has no config file, so loading writes one with the defaults checked
            // below.
            Assert.Contains("[配置] 已自动生成", HostRun.Run("load\n", game));
            string cfg = File.ReadAllText(HostRun.CfgPath(game));
            foreach (string section in new[] { ModConfig.SectionGeneral, ModConfig.SectionUi, ModConfig.SectionTeleport, ModConfig.SectionDebug })
            {
                Assert.Contains("[" + section + "]", cfg);
            }
            foreach (string key in new[] { "ToggleKey = F5", "CloseOnEscape = true", "ShowSelf = true", "DefaultCategoryMode = Color", "RefreshSeconds = 0.75",
                "PreferSteamName = false", "UiScale = 1", "TeleportPoof = true", "NonHostItemRecovery = true", "AutoTeleportOnPing = false",
                "AllowReviveFallback = false", "StickTeleportMaxDistance = 0", "StickUnstickDelayMs = 350", "BatchDelayMs = 180", "SelfTest = true" })
            {
                Assert.Contains(key, cfg);
            }
        }

        [Theory]
        [InlineData("F8", "按 F8 打开传送面板", false)]
        [InlineData("nonsense", "按 F5 打开传送面板", true)]
        public void EditedToggleKeyIsHonouredAndABadOneFallsBackToF5(string value, string loaded, bool warned)
        {
            string game = HostRun.NewGame();
            HostRun.WriteCfg(game, "[" + ModConfig.SectionGeneral + "]\nToggleKey = " + value + "\n");
            string output = HostRun.Run("load\n", game);
            Assert.Contains(loaded, output);
            // Only the unrecognised value logs a warning; a valid F8 is used silently.
            Assert.Equal(warned, output.Contains("[Warning: PEAK 玩家传送面板] 配置中的 ToggleKey \"nonsense\" 无法识别，已回退到 F5。"));
        }

        [Fact]
        public void LegacyDistanceAndTakeoverKeyAreMigrated()
        {
            string game = HostRun.NewGame();
            HostRun.WriteCfg(game, "[" + ModConfig.SectionTeleport + "]\nStickTeleportMaxDistance = 300\nAllowHostTakeover = true\nBatchDelayMs = 240\n");
            HostRun.Run("load\n", game);
            string cfg = File.ReadAllText(HostRun.CfgPath(game));
            // A legacy maximum distance of 300 is rewritten to 0 while the user's BatchDelayMs of
            // 240 is kept, and the obsolete AllowHostTakeover key is removed from the file.
            Assert.Contains("StickTeleportMaxDistance = 0", cfg);
            Assert.Contains("BatchDelayMs = 240", cfg);
            Assert.DoesNotContain("AllowHostTakeover", cfg);
        }

        [Fact]
        public void QuitSavesTheConfigAndUnpatches()
        {
            string game = HostRun.NewGame();
            string output = HostRun.Run("load\nframes 2\nquit\n", game);
            // After quit, no methods remain patched under the plugin's ID, and the config file is
            // still on disk.
            Assert.Contains("quit: 0 methods still patched by com.github.jallaria.peaktp", output);
            Assert.True(File.Exists(HostRun.CfgPath(game)));
        }
    }
}
