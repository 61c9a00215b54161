/*
 * Drives the mod's panel through scripted host runs and checks the rendered screens, logs and
 * config file. Each test sends a command script to HostRun.Run, splits the output into
 * per-`screen` snapshots, and asserts on the cursor line and on individual control lines. The
 * tests cover opening and closing with the toggle key, input blocking while the panel is open,
 * rebinding the toggle key, the settings tab and the about tab. AssertControl matches one control
 * by kind and exact text, so the position and size columns are ignored.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PeakTp.Tests
{
    /// <summary>J4 open/close, J5 input blocked while open, J6 rebind, J23 settings tab, J24 about tab.</summary>
    public class PanelTests
    {
        /// <summary>
        /// Shared script prefix: a room with one local master at the origin, then `load` and two
        /// frames so the character exists before any key is pressed.
        /// </summary>
        private const string Room = "room Summit eu\nplayer 1 Me local master at=0,0,0\nload\nframes 2\n";

        [Fact]
        public void F5OpensThePanelAndEscapeOrCloseShutsItWithoutPausing()
        {
            // The script takes four snapshots: before opening, open, after Escape, and after
            // reopening and clicking 关闭.
            string output = HostRun.Run(Room + "screen\nkey F5\nscreen\nkey Escape\nscreen\nkey F5\nclick 关闭\nscreen\n");
            List<string> screens = HostRun.Screens(output);
            Assert.Equal(4, screens.Count);

            // The game keeps the cursor locked and hidden while playing.
            Assert.Equal("screen: cursor Locked hidden", screens[0]);

            string open = screens[1];
            // While open, the cursor is freed and shown; the tab buttons and the footer hint
            // naming the toggle key are checked.
            Assert.StartsWith("screen: cursor None visible", open);
            AssertControl(open, "label", "玩家传送");
            foreach (string tab in new[] { "玩家", "标点", "篝火", "设置", "关于" })
            {
                AssertControl(open, "button", tab);
            }
            AssertControl(open, "label", "面板已打开：F5 关闭");

            // Escape and 关闭 both close it and give back the cursor state from before opening.
            Assert.Equal(screens[0], screens[2]);
            Assert.Equal(screens[0], screens[3]);
            // Neither Escape nor 关闭 may reach the game's own pause handling.
            Assert.DoesNotContain("pause menu opened", output);
        }

        [Fact]
        public void SpaceNeitherJumpsNorReachesTheGameWhileOpen()
        {
            // Space is pressed once with the panel open and once after closing, and `show 1`
            // samples the character after each step.
            string output = HostRun.Run(Room + "key F5\nkey Space\nshow 1\nkey Escape\nshow 1\nkey Space\nshow 1\n");
            string[] shows = HostRun.Lines(output, "show: 1 ");
            Assert.Equal(3, shows.Length);
            Assert.Contains("at (0.00, 0.00, 0.00)", shows[0]);
            // With the panel open the game reports no input at all, so the character stays at the
            // origin.
            Assert.EndsWith("candoinput=no input=none", shows[0]);
            // Escape closed the panel, but the game sampled that frame while it was still open.
            Assert.EndsWith("candoinput=yes input=none", shows[1]);
            // Only the Space pressed after closing reaches the game: the character rises to y 1.00
            // and exactly one jump is logged.
            Assert.Contains("at (0.00, 1.00, 0.00)", shows[2]);
            Assert.EndsWith("candoinput=yes input=jump", shows[2]);
            Assert.Single(HostRun.Lines(output, "[Unity] Me jumps"));
            Assert.DoesNotContain("pause menu opened", output);
        }

        [Fact]
        public void RebindTakesACaptureKeyIgnoresOthersAndEscapeCancels()
        {
            string game = HostRun.NewGame();
            // Rebind is started, two frames pass, then Escape cancels; the trailing F8 shows that
            // the cancelled capture did not take it.
            string output = HostRun.Run(Room + "key F5\nclick 改键\nframes 2\nkey Escape\nscreen\nkey F8\n", game);
            // After the cancel, the saved key stays F5.
            Assert.Contains("ToggleKey = F5", File.ReadAllText(HostRun.CfgPath(game)));
            // The Escape that cancels leaves the panel open with the flash.
            string cancelled = HostRun.Screens(output)[0];
            Assert.StartsWith("screen: cursor None visible", cancelled);
            AssertControl(cancelled, "label", "已取消改键。");

            game = HostRun.NewGame();
            // The second run presses Space during capture, then F8 binds and closes, then F5, then
            // F8 again, with snapshots in between.
            output = HostRun.Run(Room + "key F5\nclick 改键\nframes 2\nkey Space\nscreen\nkey F8\nfile cfg\nscreen\n"
                + "key F8\nscreen\nkey F5\nscreen\nkey F8\nscreen\n", game);
            List<string> screens = HostRun.Screens(output);
            Assert.Equal(5, screens.Count);

            // Space is no capture key: capture keeps waiting.
            AssertControl(screens[0], "label", "请按下新的开关按键。");
            AssertControl(screens[0], "label", "Esc 取消 · 当前按键：F5");
            Assert.DoesNotContain("jumps", output);

            // The only `file cfg` dump, taken right after the F8 capture, already holds the new
            // key.
            Assert.Contains("| ToggleKey = F8", HostRun.Blocks(output, "file: ", "| ")[0]);
            AssertControl(screens[1], "label", "开关按键已改为 F8。");
            // F8 closes, F5 does nothing, F8 opens again.
            Assert.Equal("screen: cursor Locked hidden", screens[2]);
            Assert.Equal("screen: cursor Locked hidden", screens[3]);
            AssertControl(screens[4], "label", "面板已打开：F8 关闭");
        }

        [Fact]
        public void SettingsStepClampToggleAndResetOnlyTheExperimentalEntries()
        {
            string game = HostRun.NewGame();
            // The seed config sets every experimental entry away from the values the reset
            // restores, plus non-experimental UiScale and RefreshSeconds that must survive the
            // reset.
            HostRun.WriteCfg(game, "[" + ModConfig.SectionTeleport + "]\nAllowReviveFallback = true\nStickTeleportMaxDistance = 500\n"
                + "StickUnstickDelayMs = 100\nNonHostItemRecovery = false\nAutoTeleportOnPing = true\n"
                + "[" + ModConfig.SectionUi + "]\nUiScale = 1.25\n[" + ModConfig.SectionGeneral + "]\nRefreshSeconds = 2\n");
            // The third stepper is 批量传送间隔, the fifth 硬传送释放延迟 (lower bound 100).
            string output = HostRun.Run(Room + "key F5\nclick 设置\nclick + 3\nclick - 5\nclick \" 传送烟雾特效\"\nfile cfg\n"
                + "click 恢复实验功能默认值\nfile cfg\n", game);
            List<string> files = HostRun.Blocks(output, "file: ", "| ");
            Assert.Equal(2, files.Count);

            // The first dump has the stepped batch delay, the delay held at its lower bound of 100
            // after `-`, and the unchecked smoke toggle.
            foreach (string line in new[] { "BatchDelayMs = 200", "StickUnstickDelayMs = 100", "TeleportPoof = false" })
            {
                Assert.Contains("| " + line + "\n", files[0] + "\n");
            }
            // After the reset the experimental entries take the listed values, while UiScale,
            // RefreshSeconds and the stepped BatchDelayMs stay as they were.
            foreach (string line in new[] { "AllowReviveFallback = false", "StickTeleportMaxDistance = 0", "StickUnstickDelayMs = 350",
                "NonHostItemRecovery = true", "AutoTeleportOnPing = false", "TeleportPoof = true",
                "UiScale = 1.25", "RefreshSeconds = 2", "BatchDelayMs = 200" })
            {
                Assert.Contains("| " + line + "\n", files[1] + "\n");
            }
        }

        [Fact]
        public void AboutShowsVersionCurrentKeyAndPaths()
        {
            string game = HostRun.NewGame();
            // A config bound to F8 must change both the key that opens the panel and the key the
            // about tab names.
            HostRun.WriteCfg(game, "[" + ModConfig.SectionGeneral + "]\nToggleKey = F8\n");
            string output = HostRun.Run(Room + "key F8\nclick 关于\nscreen\n", game);
            string about = HostRun.Screens(output)[0];
            AssertControl(about, "label", "版本：v1.3.2");
            AssertControl(about, "label", "· F8：打开 / 关闭面板");
            AssertControl(about, "label", "配置：" + HostRun.CfgPath(game));
            AssertControl(about, "label", "收藏：" + HostRun.FavoritesPath(game));
        }

        private static void AssertControl(string screen, string kind, string text)
        {
            // A control line reads `screen: kind pos size "text"`; the two `\S+` skip position and
            // size, and the text is escaped so that symbols such as · or ： match literally.
            Assert.Matches(new Regex("(?m)^screen: " + kind + " \\S+ \\S+ \"" + Regex.Escape(text) + "\""), screen);
        }
    }
}
