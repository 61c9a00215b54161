/*
 * Startup diagnostic that runs a list of named boolean checks, logs each one as passed, failed or
 * thrown, and ends with a summary line. The checks cover name-cleaning and key-building helpers,
 * reflection lookups of game, Photon and Steamworks members the mod uses, a JSON round trip, file
 * writes under the config folder, and config values. Check wraps every test, so an exception
 * counts as a failure and the remaining checks still run. Run returns true only when no check
 * failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakTp
{
    /// <summary>
    /// 启动自检：确认依赖（Steam/Photon）、关键游戏类型、配置与收藏文件能否正常工作，
    /// 让“插件没工作”这种黑箱报障可以被一眼定位。
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Static counters, reset at the start of each Run and incremented only by Check.
        /// </summary>
        private static int _passed;
        private static int _failed;

        internal static bool Run()
        {
            _passed = 0;
            _failed = 0;
            // Game, Unity and plugin versions plus both file paths are logged first, so a log
            // identifies the environment before any result.
            Plugin.LogInfo("[自检] 开始。游戏 " + Application.version + " / Unity " + Application.unityVersion
                + " / 插件 " + Plugin.Version);
            Plugin.LogInfo("[自检] 配置文件：" + ModConfig.ConfigPath);
            Plugin.LogInfo("[自检] 收藏文件：" + Favorites.FilePath);

            CheckNameCleaning();
            CheckTargets();
            CheckFavoritesSerialization();
            CheckConfig();

            bool allOk = _failed == 0;
            string summary = "[自检] 结果：通过 " + _passed + " 项，失败 " + _failed + " 项。";
            if (allOk)
            {
                Plugin.LogInfo(summary + " PASS");
            }
            else
            {
                Plugin.LogWarning(summary + " FAIL（功能会尽量降级运行，详见上面的失败项）");
            }
            return allOk;
        }

        private static void CheckNameCleaning()
        {
            // Each case passes a decorated name and requires exactly the visible text back, so
            // leftover markup or whitespace fails it.
            Check("名称：<color> 标签", delegate { return NameUtil.Clean("<color=#FF0000>Alice</color>") == "Alice"; });
            Check("名称：<#RRGGBB> 标签", delegate { return NameUtil.Clean("<#00ff88>Bob</#00ff88>") == "Bob"; });
            Check("名称：§ 颜色代码", delegate { return NameUtil.Clean("§c§lCharlie§r") == "Charlie"; });
            Check("名称：& 颜色代码", delegate { return NameUtil.Clean("&aDave&r") == "Dave"; });
            Check("名称：颜色代码不影响比较", delegate { return NameUtil.NamesEqual("<color=#FF0000>Alice</color>", "§cAlice"); });
            // Guards against over-stripping: an ampersand that is not followed by a color code
            // must stay in the name.
            Check("名称：保留普通 &", delegate { return NameUtil.Clean("Tom & Jerry") == "Tom & Jerry"; });
            Check("名称：去掉不可见字符", delegate { return NameUtil.Clean("A\u200Bb\u00ADc") == "Abc"; });
            // Expects only the leading color prefix to be removed, while the following #1 stays
            // part of the name.
            Check("名称：十六进制前缀", delegate { return NameUtil.Clean("#FF00AA#1 Player") == "#1 Player"; });
            Check("名称：花括号颜色", delegate { return NameUtil.Clean("{#112233}Eve") == "Eve"; });
            Check("颜色分类：纯红", delegate { return ColorCategory.Describe(new Color(1f, 0f, 0f)).Name == "红色"; });
            // With a non-zero Steam ID, the key is expected to be the steam- prefix plus that ID,
            // whatever the other two arguments are.
            Check("身份键：SteamID 优先", delegate { return PlayerEntry.BuildKey(76561198000000000UL, "abc", "name") == "steam-76561198000000000"; });
        }

        private static void CheckTargets()
        {
            // Instance lookups search both public and non-public members; the static lookups below
            // use Public | Static instead.
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            Check("目标：Character.WarpPlayer", delegate
            {
                // Unlike the other lookups, this one also fixes the parameter list to (Vector3,
                // bool), so a signature change fails the check.
                return typeof(Character).GetMethod("WarpPlayer", all, null, new[] { typeof(Vector3), typeof(bool) }, null) != null;
            });
            // A name-only GetMethod throws AmbiguousMatchException if the name is overloaded, and
            // Check counts that as a failure.
            Check("目标：Character.WarpPlayerRPC", delegate
            {
                return typeof(Character).GetMethod("WarpPlayerRPC", all) != null;
            });
            Check("目标：Character.RPCA_ReviveAtPosition", delegate
            {
                return typeof(Character).GetMethod("RPCA_ReviveAtPosition", all) != null;
            });
            Check("目标：Character.CanDoInput", delegate { return typeof(Character).GetMethod("CanDoInput", all) != null; });
            Check("目标：CharacterInput.Sample", delegate { return typeof(CharacterInput).GetMethod("Sample", all) != null; });
            Check("目标：GUIManager.UpdatePaused", delegate { return typeof(GUIManager).GetMethod("UpdatePaused", all) != null; });
            Check("目标：CursorHandler.Update", delegate { return typeof(CursorHandler).GetMethod("Update", all) != null; });
            Check("目标：PlayerHandler.GetAllPlayerCharacters", delegate
            {
                return typeof(PlayerHandler).GetMethod("GetAllPlayerCharacters", BindingFlags.Public | BindingFlags.Static) != null;
            });

            Check("目标：PhotonNetwork", delegate
            {
                return typeof(Photon.Pun.PhotonNetwork).GetMethod("GetPing", BindingFlags.Public | BindingFlags.Static) != null;
            });
            Check("目标：Steamworks.SteamFriends", delegate
            {
                return typeof(Steamworks.SteamFriends).GetMethod("GetFriendPersonaName", BindingFlags.Public | BindingFlags.Static) != null;
            });
            Check("目标：PointPinger.ReceivePoint_Rpc", delegate
            {
                return typeof(PointPinger).GetMethod("ReceivePoint_Rpc", all) != null;
            });

            Check("目标：Character.RPCA_Stick", delegate { return typeof(Character).GetMethod("RPCA_Stick", all) != null; });
            Check("目标：Character.RPCA_ClearJoint", delegate { return typeof(Character).GetMethod("RPCA_ClearJoint", all) != null; });
            // A property lookup, not a method lookup, matching how loading is declared on that
            // type.
            Check("目标：LoadingScreenHandler.loading", delegate
            {
                return typeof(LoadingScreenHandler).GetProperty("loading", BindingFlags.Public | BindingFlags.Static) != null;
            });
            Check("目标：HelperFunctions.terrainMapMask", delegate
            {
                return typeof(HelperFunctions).GetField("terrainMapMask", BindingFlags.Public | BindingFlags.Static) != null;
            });
            Check("目标：Campfire", delegate { return typeof(Campfire).GetMethod("Center", all) != null; });
        }

        private static void CheckFavoritesSerialization()
        {
            // The record is serialised with Json.NET and parsed back.
            Check("收藏：JSON 往返", delegate
            {
                var source = new FavoritesFile
                {
                    Version = 1,
                    Favorites = new List<FavoriteRecord>
                    {
                        new FavoriteRecord
                        {
                            Id = "steam-76561198000000000",
                            SteamId = 76561198000000000UL,
                            PhotonName = "测试玩家",
                            SteamName = "Test Player",
                            AddedUtc = DateTime.UtcNow.ToString("o")
                        }
                    }
                };
                string json = JsonConvert.SerializeObject(source, Formatting.Indented);
                var parsed = JsonConvert.DeserializeObject<FavoritesFile>(json);
                // Passes only if the parsed record keeps its SteamId and reports NameMismatch,
                // which its two differing names are expected to trigger.
                return parsed != null
                    && parsed.Favorites != null
                    && parsed.Favorites.Count == 1
                    && parsed.Favorites[0].SteamId == 76561198000000000UL
                    && parsed.Favorites[0].NameMismatch;
            });

            Check("收藏：目录可创建", delegate
            {
                // The folder is named after the plugin GUID under the BepInEx config path.
                // CreateDirectory does nothing if the folder already exists.
                string dir = Path.Combine(Paths.ConfigPath, Plugin.Guid);
                Directory.CreateDirectory(dir);
                return Directory.Exists(dir);
            });

            Check("收藏：临时文件读写", delegate
            {
                string dir = Path.Combine(Paths.ConfigPath, Plugin.Guid);
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "selftest.tmp.json");
                string content = "{\"Version\":1,\"Favorites\":[]}";
                // Writes UTF-8 without a byte-order mark and requires the text read back to match
                // exactly. The temp file is deleted before the comparison, and a failed delete
                // also counts as a failure.
                File.WriteAllText(path, content, new UTF8Encoding(false));
                string back = File.ReadAllText(path, Encoding.UTF8);
                File.Delete(path);
                return back == content;
            });

            Check("收藏：名称不一致判定", delegate
            {
                // A color-tagged name must equal its plain form, and two different plain names
                // must not be equal.
                return NameUtil.NamesEqual("<color=#fff>Same</color>", "Same")
                    && !NameUtil.NamesEqual("Same", "Different");
            });
        }

        private static void CheckConfig()
        {
            // Fails if the panel toggle key resolves to KeyCode.None.
            Check("配置：开关按键有效", delegate { return ModConfig.ToggleKeyCode != KeyCode.None; });
            Check("配置：*.cfg 路径", delegate
            {
                string path = ModConfig.ConfigPath;
                return !string.IsNullOrEmpty(path) && path.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase);
            });
            // An inclusive range: 80 and 2000 pass, while 79 and 2001 fail.
            Check("配置：批量间隔在范围内", delegate { return ModConfig.BatchDelay >= 80 && ModConfig.BatchDelay <= 2000; });
        }

        private static void Check(string name, Func<bool> test)
        {
            try
            {
                // A false result and a thrown exception both count as failures. They are logged as
                // warnings with different labels, so a log tells them apart.
                if (test())
                {
                    _passed++;
                    Plugin.LogInfo("[自检] 通过 " + name);
                }
                else
                {
                    _failed++;
                    Plugin.LogWarning("[自检] 失败 " + name);
                }
            }
            catch (Exception ex)
            {
                _failed++;
                Plugin.LogWarning("[自检] 异常 " + name + "：" + ex.Message);
            }
        }
    }
}
