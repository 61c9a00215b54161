/*
 * Exercises the panel's player list through scripted host runs, with a fixed room of a master, the
 * local player, a dead player, a phone player without a character, and a bot. Screens turns each
 * snapshot into control lines; Texts, Rows, Names, Chips, Checks, Footer and Details then read
 * labels, toggles and buttons back from those lines. Rows relies on each player being drawn as a
 * name label followed by a second line that starts with the actor or 离线收藏. The tests cover
 * listing, search, category chips, the details column, favourites and their persistence, selection
 * gestures, and the reset on room change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PeakTp.Tests
{
    /// <summary>J7 player list, J8 search, J9 categories, J10 details, J11 favourites, J17 selection, J25 room change.</summary>
    public class PlayersTests
    {
        // A master, the local player with a rich-text nick, a dead player whose Steam persona differs
        // from his nick, a phone player without a character, and a bot; then the panel is opened.
        private const string Room =
            "room Summit eu\n"
            + "player 1 Host master steam=76561198000000010 platform=windows color=1,0,0 at=0,0,10\n"
            + "player 2 <color=#00ff00>Me</color> local steam=76561198000000002 color=0,0,1\n"
            + "player 3 Dead dead steam=76561198000000003 userid=p-3 platform=2 color=0,1,0 at=3,4,0\n"
            + "persona 76561198000000003 Zombie\n"
            + "player 4 Phone platform=4 nochar userid=abc-4\n"
            + "player 5 Bot bot at=1,1,1\n";

        /// <summary>
        /// Every test starts with the panel open on the players tab.
        /// </summary>
        private const string Open = Room + "load\nkey F5\n";

        [Fact]
        public void ListShowsEachPlayerOnceWithStatusColourDistanceAndPlatform()
        {
            // The last snapshot is used, so only the final state of the panel is checked.
            string[] screen = Screens(HostRun.Run(Open + "screen\n")).Last();
            Assert.Equal(new[]
            {
                "Host / #1 · 存活 · 红色 · 10m · Steam / PC",
                "Dead / #3 · 死亡 · 绿色 · 5m · macOS · Steam: Zombie",
                "Me （你） / #2 · 存活 · 蓝色 · 未知",
                "Phone / #4 · 加载中 · 绿色 · Android"
            }, Rows(screen));
            List<string> labels = Texts(screen, "label");
            // The badges 房主 and 名称不一致 are drawn just before the name label they belong to, and
            // each appears once.
            Assert.Equal(labels.IndexOf("Host") - 1, labels.IndexOf("房主"));
            Assert.Equal(labels.IndexOf("Dead") - 1, labels.IndexOf("名称不一致"));
            Assert.Single(labels, "房主");
            Assert.Single(labels, "名称不一致");
            Assert.Contains("（4）", labels);
            // The bot is never listed, and the count label shows four players.
            Assert.DoesNotContain(labels, l => l.Contains("Bot"));

            string game = HostRun.NewGame();
            // With ShowSelf off, the local player's row disappears and the order of the others is
            // unchanged.
            HostRun.WriteCfg(game, "[" + ModConfig.SectionGeneral + "]\nShowSelf = false\n");
            screen = Screens(HostRun.Run(Open + "screen\n", game)).Last();
            Assert.Equal(new[] { "Host", "Dead", "Phone" }, Rows(screen).Select(r => r.Substring(0, r.IndexOf(" / "))));
        }

        [Fact]
        public void SearchNarrowsByNameSteamIdActorColourAndPlatform()
        {
            // Each search is typed, snapshotted and cleared with 清空, so every query starts from an
            // empty field.
            string output = HostRun.Run(Open
                + "type ead\nscreen\nclick 清空\n"
                + "type omb\nscreen\nclick 清空\n"
                + "type 00010\nscreen\nclick 清空\n"
                + "type 4\nscreen\nclick 清空\n"
                + "type \"#4\"\nscreen\nclick 清空\n"
                + "type 蓝色\nscreen\nclick 清空\n"
                + "type macOS\nscreen\nclick 清空\n"
                + "type xyz\nscreen\n");
            List<string[]> screens = Screens(output);
            // The queries match, in order: part of a nick, part of a Steam persona, part of a
            // SteamID, a bare actor number, a #-prefixed actor, a colour name and a platform name.
            string[] expected = { "#3", "#3", "#1", "#4", "#4", "#2", "#3" };
            for (int i = 0; i < expected.Length; i++)
            {
                // The actor is read from the second part of each row, the text after " / ", up to
                // its first space.
                Assert.Equal(new[] { expected[i] }, Rows(screens[i]).Select(r => r.Split(" / ")[1].Split(' ')[0]));
            }
            Assert.Empty(Rows(screens[7]));
            Assert.Contains("没有匹配“xyz”的玩家。", Texts(screens[7], "label"));
        }

        [Fact]
        public void CategoryModesCountGroupsFilterAndTheModeIsRemembered()
        {
            string game = HostRun.NewGame();
            List<string[]> screens = Screens(HostRun.Run(Open
                + "screen\nclick \"绿色  2\"\nscreen\n"
                + "click 状态\nscreen\nclick \"死亡  1\"\nscreen\n"
                + "click 不分类\nscreen\n"
                + "click 平台\nscreen\nclick \"Android  1\"\nscreen\n", game));
            // In colour mode, 全部 and 收藏 come first, then one chip per colour with its count.
            Assert.Equal(new[] { "全部  4", "收藏  0", "红色  1", "绿色  2", "蓝色  1" }, Chips(screens[0]));
            Assert.Equal(new[] { "Dead", "Phone" }, Names(screens[1]));
            Assert.Equal(new[] { "全部  4", "收藏  0", "存活  2", "死亡  1", "加载中  1" }, Chips(screens[2]));
            Assert.Equal(new[] { "Dead" }, Names(screens[3]));
            Assert.Equal(new[] { "全部  4", "收藏  0" }, Chips(screens[4]));
            // Platform mode also counts Me, whose platform is unknown, under 未知.
            Assert.Equal(new[] { "全部  4", "收藏  0", "未知  1", "Android  1", "macOS  1", "Steam / PC  1" }, Chips(screens[5]));
            Assert.Equal(new[] { "Phone" }, Names(screens[6]));
            // The last chosen mode is written to the config, and the run that follows opens with
            // the same chips.
            Assert.Contains("DefaultCategoryMode = Platform", File.ReadAllText(HostRun.CfgPath(game)));

            string[] next = Screens(HostRun.Run(Open + "screen\n", game)).Last();
            Assert.Equal(Chips(screens[5]), Chips(next));
        }

        [Fact]
        public void DetailsColumnShowsTheClickedPlayersIdentity()
        {
            List<string[]> screens = Screens(HostRun.Run(Open + "click 显示详情\nclick Dead\nscreen\nclick Host\nscreen\n"));
            // Details are compared as the labels from 玩家详情 onward joined by |, so the order of the
            // fields matters.
            Assert.Contains("玩家详情|Dead|名称不一致|Photon 名|Dead|Steam 名|Zombie|SteamID|76561198000000003|Photon ID|p-3|Actor|#3|状态|死亡"
                + "|颜色|绿色 #00FF00|平台|macOS|距离|5.0 m|收藏|否|身份键（收藏主键）|steam-76561198000000003", Details(screens[0]));
            // Host has a SteamID but no persona and no Photon user id, so the placeholders are
            // shown.
            Assert.Contains("|Steam 名|未获取（非好友 / 未缓存）|SteamID|76561198000000010|Photon ID|—|Actor|#1|状态|存活|颜色|红色 #FF0000"
                + "|平台|Steam / PC|距离|10.0 m|", Details(screens[1]));
        }

        [Fact]
        public void FavouriteIsSavedAfterADelayListedOfflineAndRemovable()
        {
            string game = HostRun.NewGame();
            // The favourites file is dumped one frame after the click and again 3.5 s later, to
            // show that the save waits.
            string output = HostRun.Run(Open + "click ☆ 收藏 2\nframes 1\nscreen\nfile favorites\nwait 3.5\nfile favorites\n", game);
            string[] screen = Screens(output).Last();
            Assert.Contains("已收藏：Dead", Texts(screen, "label"));
            Assert.Equal(new[] { "Dead", "Host", "Me （你）", "Phone" }, Names(screen));
            Assert.Equal("★ 已藏", Texts(screen, "button").First(t => t == "★ 已藏" || t == "☆ 收藏"));
            // Right after the click the file does not exist yet; the later dump holds the Steam
            // key and persona.
            Assert.Contains("favorites.json (missing)", output);
            Assert.Contains("|       \"Id\": \"steam-76561198000000003\",", output);
            Assert.Contains("|       \"SteamName\": \"Zombie\",", output);

            // The next session: Dead is not in the room.
            List<string[]> screens = Screens(HostRun.Run(
                "room Summit eu\nplayer 1 Host master steam=76561198000000010\nplayer 2 Me local steam=76561198000000002\n"
                + "load\nkey F5\nclick \"收藏  1\"\nscreen\nclick 移除收藏\nscreen\nquit\n", game));
            // In the next session Dead is not in the room, so the 收藏 chip shows him as an offline
            // row built from the saved record.
            string offline = Assert.Single(Rows(screens[0]));
            Assert.StartsWith("Dead / 离线收藏 · 76561198000000003 · ", offline);
            Assert.EndsWith(" · Steam: Zombie", offline);
            Assert.Contains("已移除收藏：Dead", Texts(screens[1], "label"));
            Assert.Contains("收藏  0", Chips(screens[1]));
            Assert.DoesNotContain("steam-76561198000000003", File.ReadAllText(HostRun.FavoritesPath(game)));
        }

        [Fact]
        public void UnreadableFavouritesFileIsMovedAsideAndTheListStartsEmpty()
        {
            string game = HostRun.NewGame();
            Directory.CreateDirectory(Path.GetDirectoryName(HostRun.FavoritesPath(game)));
            // Invalid JSON makes loading fail.
            File.WriteAllText(HostRun.FavoritesPath(game), "{ not json");
            string output = HostRun.Run(Open + "screen\n", game);
            Assert.Contains("[Warning: PEAK 玩家传送面板] 读取收藏失败，已备份旧文件：", output);
            // The bad content is moved to a `.bad` file and the original path is left absent.
            Assert.Equal("{ not json", File.ReadAllText(HostRun.FavoritesPath(game) + ".bad"));
            Assert.False(File.Exists(HostRun.FavoritesPath(game)));
            Assert.Contains("收藏  0", Chips(Screens(output).Last()));
        }

        [Fact]
        public void FavouriteMadeJustBeforeQuitIsSaved()
        {
            string game = HostRun.NewGame();
            // Quitting right after the click still writes the favourite, so a save that is still
            // waiting is written on quit.
            HostRun.Run(Open + "click ☆ 收藏 2\nquit\n", game);
            Assert.Contains("\"Id\": \"steam-76561198000000003\"", File.ReadAllText(HostRun.FavoritesPath(game)));
        }

        [Fact]
        public void ClicksModifiersDragAndCheckboxesSelectRows()
        {
            // Rows top to bottom: Host, Dead, Me, Phone; their checkboxes are centred at x 637.
            List<string[]> s = Screens(HostRun.Run(Open
                + "click Dead\nscreen\n"
                + "click Phone ctrl\nscreen\nclick Dead ctrl\nscreen\n"
                + "click Phone shift\nscreen\n"
                + "drag 700,300 900,360\nscreen\n"
                + "click 全选可见\nscreen\nclick 清空勾选\nscreen\n"
                + "click Host\nclick 637,490\nscreen\nclick 637,316\nscreen\n"
                + "click 900,600\nscreen\n"));
            // Trace: click selects Dead; ctrl adds Phone, then ctrl on Dead removes only its
            // check; shift checks Dead to Phone; the drag checks Host and Dead; 全选可见 and 清空勾选
            // check all and none; clicking Host moves the target, the Phone checkbox adds Phone,
            // the Host checkbox removes Host, and an empty click clears the checks but keeps the
            // target.
            string[] checks = { "0100", "0101", "0001", "0111", "1100", "1111", "0000", "1001", "0001", "0000" };
            string[] targets = { "Dead  #3", "Dead  #3", "Dead  #3", "Dead  #3", "Dead  #3", "Dead  #3", "Dead  #3", "Host  #1", "Host  #1", "Host  #1" };
            for (int i = 0; i < checks.Length; i++)
            {
                Assert.Equal(checks[i], Checks(s[i]));
                Assert.Contains("勾选(批量) " + checks[i].Count(c => c == '1') + " 人", Texts(s[i], "label"));
                Assert.Equal(targets[i], Footer(s[i]));
            }
            List<string> labels = Texts(s[0], "label");
            // The 目标 badge is drawn just before the targeted row's name.
            Assert.Equal(labels.IndexOf("Dead") - 1, labels.IndexOf("目标"));
        }

        [Fact]
        public void RoomChangeClearsChecksTargetAndPing()
        {
            // A ping, a target and checks are set, then the room changes and one second passes.
            string output = HostRun.Run(Open
                + "ping 5,0,5\nclick Dead\nclick Phone ctrl\nscreen\n"
                + "room Other eu\nwait 1\nscreen\nclick 标点\nscreen\n");
            Assert.Contains("[标点] 已记录位置 (5.0, 1.4, 5.0)。", output);
            List<string[]> s = Screens(output);
            Assert.Equal("0101", Checks(s[0]));
            Assert.Equal("Dead  #3", Footer(s[0]));
            List<string> labels = Texts(s[1], "label");
            Assert.Contains("检测到房间切换：选择、标点已清空。", labels);
            // After the change the room label names the new room, and the four listed players are
            // still counted.
            Assert.Contains("房间 Other · 4 人", labels);
            Assert.Equal("0000", Checks(s[1]));
            Assert.Equal("未选择（单击行或“设为目标”）", Footer(s[1]));
            Assert.Contains("尚未记录标点", Texts(s[2], "label"));
        }

        /// <summary>
        /// Groups: the control kind, the quoted text (greedy up to the last quote), and the on/off
        /// state that toggle lines carry.
        /// </summary>
        private static readonly Regex Control = new Regex("^screen: (\\w+) \\S+ \\S+ \"(.*)\"( on| off)?");

        /// <summary>Each `screen` command's control lines, in order.</summary>
        private static List<string[]> Screens(string output)
        {
            // The first line of each snapshot, the cursor line, is dropped.
            return HostRun.Screens(output).Select(s => s.Split('\n').Skip(1).ToArray()).ToList();
        }

        private static List<string> Texts(string[] screen, string kind)
        {
            // Lines that do not fit the control pattern are skipped.
            return screen.Select(l => Control.Match(l)).Where(m => m.Success && m.Groups[1].Value == kind).Select(m => m.Groups[2].Value).ToList();
        }

        /// <summary>Player rows as "name / second line": a second line starts with the actor or 离线收藏.</summary>
        private static List<string> Rows(string[] screen)
        {
            List<string> labels = Texts(screen, "label");
            var rows = new List<string>();
            // Starting at 1 makes sure each second line has a name label before it.
            for (int i = 1; i < labels.Count; i++)
            {
                if (Regex.IsMatch(labels[i], "^(#\\d+|离线收藏) · "))
                {
                    rows.Add(labels[i - 1] + " / " + labels[i]);
                }
            }
            return rows;
        }

        private static List<string> Names(string[] screen)
        {
            return Rows(screen).Select(r => r.Substring(0, r.IndexOf(" / "))).ToList();
        }

        private static List<string> Chips(string[] screen)
        {
            // Category chips are the buttons that end in two spaces and a count.
            return Texts(screen, "button").Where(t => Regex.IsMatch(t, "^.+  \\d+$")).ToList();
        }

        /// <summary>The row checkboxes top to bottom, 1 for checked.</summary>
        private static string Checks(string[] screen)
        {
            // Toggle lines without on or off count as 0.
            return string.Concat(screen.Select(l => Control.Match(l)).Where(m => m.Success && m.Groups[1].Value == "toggle")
                .Select(m => m.Groups[3].Value == " on" ? "1" : "0"));
        }

        /// <summary>The target the footer names after 目标(单选)：.</summary>
        private static string Footer(string[] screen)
        {
            List<string> labels = Texts(screen, "label");
            // If the footer label is missing, IndexOf gives -1 and this returns the first label.
            return labels[labels.IndexOf("目标(单选)：") + 1];
        }

        private static string Details(string[] screen)
        {
            List<string> labels = Texts(screen, "label");
            // If 玩家详情 is missing, Skip(-1) returns every label.
            return string.Join("|", labels.Skip(labels.IndexOf("玩家详情")));
        }
    }
}
