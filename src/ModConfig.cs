/*
 * Defines and loads the plugin's BepInEx settings and exposes them to the rest of the mod. Init
 * must run first: it binds every entry under one of four sections, then converts the toggle-key
 * text into a cached KeyCode, then migrates old defaults, then makes sure the config file exists
 * on disk. The cached key is re-parsed whenever the entry changes, including edits from outside
 * the panel. Numeric settings are read through properties that clamp them, so out-of-range values
 * in the file never reach callers.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace PeakTp
{
    /// <summary>BepInEx 配置项（写入 BepInEx 的 config 目录，可在文件中直接编辑）。</summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Parsed form of ToggleKey. It starts at F5 so a valid key exists before Init runs, and it
        /// is replaced by ParseToggleKey or SetToggleKey.
        /// </summary>
        private static KeyCode _toggleKey = KeyCode.F5;

        /// <summary>
        /// Section names used to group entries in the file. RemoveLegacyEntry only looks for
        /// obsolete keys under the teleport section.
        /// </summary>
        internal const string SectionGeneral = "\u901a\u7528";
        internal const string SectionUi = "\u754c\u9762";
        internal const string SectionTeleport = "\u4f20\u9001";
        internal const string SectionDebug = "\u8c03\u8bd5";

        internal static ConfigEntry<string> ToggleKey;
        internal static ConfigEntry<bool> CloseOnEscape;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<bool> ShowSelf;
        internal static ConfigEntry<string> DefaultCategoryMode;
        internal static ConfigEntry<float> RefreshSeconds;
        internal static ConfigEntry<bool> PreferSteamName;
        internal static ConfigEntry<bool> TeleportPoof;
        internal static ConfigEntry<bool> NonHostItemRecovery;
        internal static ConfigEntry<bool> AutoTeleportOnPing;
        internal static ConfigEntry<bool> AllowReviveFallback;
        internal static ConfigEntry<float> StickTeleportMaxDistance;
        internal static ConfigEntry<int> StickUnstickDelayMs;
        internal static ConfigEntry<int> BatchDelayMs;
        internal static ConfigEntry<bool> SelfTest;

        /// <summary>
        /// Callers read this cached value, so the key name is not parsed again on every read.
        /// </summary>
        internal static KeyCode ToggleKeyCode => _toggleKey;

        private static ConfigFile _file;

        /// <summary>
        /// Returns an empty string until Init has stored the ConfigFile.
        /// </summary>
        internal static string ConfigPath => _file == null ? string.Empty : _file.ConfigFilePath;

        internal static void Init(ConfigFile cfg)
        {
            // Stored first because the migration, cleanup and save helpers called at the end of
            // Init all return early while this is null.
            _file = cfg;

            ToggleKey = cfg.Bind(
                SectionGeneral,
                "ToggleKey",
                "F5",
                "打开 / 关闭传送面板的按键（UnityEngine.KeyCode 名称）。例如：F5、F8、Insert、Home、PageUp。\n" +
                "面板内也可以点击“改键”后直接按下新按键。");

            CloseOnEscape = cfg.Bind(
                SectionGeneral,
                "CloseOnEscape",
                true,
                "面板打开时按 Esc 关闭面板（不会打开游戏暂停菜单）。");

            ShowSelf = cfg.Bind(
                SectionGeneral,
                "ShowSelf",
                true,
                "在玩家列表中显示自己。");

            DefaultCategoryMode = cfg.Bind(
                SectionGeneral,
                "DefaultCategoryMode",
                "Color",
                "默认分类模式：None / Color / Status / Platform。");

            RefreshSeconds = cfg.Bind(
                SectionGeneral,
                "RefreshSeconds",
                0.75f,
                "玩家列表刷新间隔（秒），范围 0.2 - 5。");

            PreferSteamName = cfg.Bind(
                SectionGeneral,
                "PreferSteamName",
                false,
                "名称一致时优先显示 Steam 昵称（false 则优先显示 Photon 昵称）。");

            UiScale = cfg.Bind(
                SectionUi,
                "UiScale",
                1.0f,
                "面板额外缩放倍率（会与屏幕分辨率缩放相乘），范围 0.75 - 1.75。");

            TeleportPoof = cfg.Bind(
                SectionTeleport,
                "TeleportPoof",
                true,
                "传送时播放原版传送烟雾特效。");

            NonHostItemRecovery = cfg.Bind(
                SectionTeleport,
                "NonHostItemRecovery",
                true,
                "非房主传送别人时，自动尝试捡回被游戏丢在地上的原物品（游戏限制，详见文档）。");

            AutoTeleportOnPing = cfg.Bind(
                SectionTeleport,
                "AutoTeleportOnPing",
                false,
                "本机 Ping（鼠标中键标记）成功后，自动把本地角色传送到标点。");

            AllowReviveFallback = cfg.Bind(
                SectionTeleport,
                "AllowReviveFallback",
                false,
                "活着的目标硬传送失败时，是否回退到 RPCA_ReviveAtPosition（会复活/丢物品/重置状态）。");

            StickTeleportMaxDistance = cfg.Bind(
                SectionTeleport,
                "StickTeleportMaxDistance",
                0f,
                "硬传送允许的最大距离（米），0 = 不限制（默认）。");

            StickUnstickDelayMs = cfg.Bind(
                SectionTeleport,
                "StickUnstickDelayMs",
                350,
                "硬传送后释放关节的延迟（毫秒），范围 100 - 2000。");

            BatchDelayMs = cfg.Bind(
                SectionTeleport,
                "BatchDelayMs",
                180,
                "批量传送时每个人的间隔（毫秒），范围 80 - 2000。");

            SelfTest = cfg.Bind(
                SectionDebug,
                "SelfTest",
                true,
                "启动时运行一次内置自检（补丁目标、名称清洗、收藏读写），结果写入 BepInEx 日志。");

            // The handler is attached before the first parse so later edits to the entry are
            // picked up. Migration needs the bound entries, so it runs after all Bind calls.
            ToggleKey.SettingChanged += OnToggleKeyChanged;
            ParseToggleKey();
            MigrateLegacyDefaults();
            // 确保 config 目录下始终存在可编辑的配置文件。
            EnsureConfigFile();
        }

        /// <summary>迁移旧版本的默认值，并移除已废弃的配置项。</summary>
        private static void MigrateLegacyDefaults()
        {
            try
            {
                // Only the exact old default is replaced. For example, a stored 300 becomes 0,
                // while a value the user picked, such as 250, is kept. The 0.01 tolerance absorbs
                // float rounding.
                if (StickTeleportMaxDistance != null && Math.Abs(StickTeleportMaxDistance.Value - 300f) < 0.01f)
                {
                    // 旧版 300m 限制默认改为不限制。
                    StickTeleportMaxDistance.Value = 0f;
                    _file?.Save();
                }

                // These names are no longer bound. Removing them from the file's orphan list stops
                // Save from writing them back.
                RemoveLegacyEntry("AllowHostTakeover");
                RemoveLegacyEntry("HostTakeoverHoldSeconds");
                RemoveLegacyEntry("HostTakeoverAutoRestore");
                RemoveLegacyEntry("UseStickTeleport");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs only once Init has stored the file. Failures, including a missing private field,
        /// are ignored so startup continues.
        /// </summary>
        private static void RemoveLegacyEntry(string key)
        {
            if (_file == null)
            {
                return;
            }

            try
            {
                // OrphanedEntries is a non-public member of ConfigFile, reached through
                // reflection. If the lookup finds nothing, dict ends up null and the method
                // returns without changes.
                FieldInfo field = typeof(ConfigFile).GetField("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
                object raw = field != null ? field.GetValue(_file) : null;
                System.Collections.IDictionary dict = raw as System.Collections.IDictionary;
                if (dict == null)
                {
                    return;
                }

                // Keys are matched only under the teleport section, so an orphan with the same key
                // in another section is kept.
                var def = new ConfigDefinition(SectionTeleport, key);
                if (dict.Contains(def))
                {
                    dict.Remove(def);
                    _file.Save();
                }
            }
            catch
            {
            }
        }

        private static void EnsureConfigFile()
        {
            if (_file == null || string.IsNullOrEmpty(_file.ConfigFilePath))
            {
                return;
            }

            try
            {
                string dir = Path.GetDirectoryName(_file.ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Saving writes every bound entry with its current value, so a missing file is
                // created with all defaults. An existing file is left untouched.
                if (!File.Exists(_file.ConfigFilePath))
                {
                    _file.Save();
                    Plugin.LogInfo("[配置] 已自动生成 " + _file.ConfigFilePath);
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("自动生成配置文件失败：" + ex.Message);
            }
        }

        /// <summary>
        /// KeyCode.None is ignored so the panel can never be left without a toggle key. The cache
        /// is set first so the new key works even if saving fails.
        /// </summary>
        internal static void SetToggleKey(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return;
            }

            _toggleKey = key;
            // Changing Value can raise SettingChanged, which runs ParseToggleKey on this same name
            // and produces the same key again.
            ToggleKey.Value = key.ToString();
            Save();
        }

        internal static void Save()
        {
            if (_file == null)
            {
                return;
            }

            try
            {
                _file.Save();
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("保存配置失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns false only when the cached key is None.
        /// </summary>
        internal static bool TryGetToggleKey(out KeyCode key)
        {
            key = _toggleKey;
            return key != KeyCode.None;
        }

        /// <summary>
        /// Trims the input and compares it ignoring case, then returns the canonical spelling. For
        /// example, " status " becomes "Status" and "PLATFORM" becomes "Platform". Empty input and
        /// unknown names fall back to "Color".
        /// </summary>
        internal static string NormalizeCategoryMode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "Color";
            }

            string v = value.Trim();
            if (string.Equals(v, "None", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "Color", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "Status", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "Platform", StringComparison.OrdinalIgnoreCase))
            {
                return char.ToUpperInvariant(v[0]) + v.Substring(1).ToLowerInvariant();
            }

            return "Color";
        }

        private static void OnToggleKeyChanged(object sender, EventArgs e)
        {
            ParseToggleKey();
        }

        /// <summary>
        /// Used both at startup and on every change. An unparseable name resets the key to F5 and
        /// logs a warning, rather than keeping the previous key.
        /// </summary>
        private static void ParseToggleKey()
        {
            KeyCode key;
            if (TryParseKeyCode(ToggleKey != null ? ToggleKey.Value : null, out key))
            {
                _toggleKey = key;
            }
            else
            {
                _toggleKey = KeyCode.F5;
                Plugin.LogWarning("配置中的 ToggleKey \"" + (ToggleKey != null ? ToggleKey.Value : "") + "\" 无法识别，已回退到 F5。");
            }
        }

        internal static bool TryParseKeyCode(string value, out KeyCode key)
        {
            // Set before any check, so every false return leaves key as None.
            key = KeyCode.None;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim();
            // Allow "0".."9" shorthand as well as names like "Alpha1".
            if (trimmed.Length == 1 && trimmed[0] >= '0' && trimmed[0] <= '9')
            {
                trimmed = "Alpha" + trimmed;
            }

            try
            {
                // The parse ignores case, so "insert" becomes Insert. A string of two or more
                // digits skips the Alpha prefix and is read as a numeric enum value. A name that
                // parses to None is still rejected.
                key = (KeyCode)Enum.Parse(typeof(KeyCode), trimmed, true);
                return key != KeyCode.None;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clamped on every read. For example, 0.1 in the file yields 0.2, and 10 yields 5.
        /// </summary>
        internal static float RefreshInterval
        {
            get { return Mathf.Clamp(RefreshSeconds.Value, 0.2f, 5f); }
        }

        /// <summary>
        /// The clamped multiplier, for example 2.0 becomes 1.75.
        /// </summary>
        internal static float ScaleMultiplier
        {
            get { return Mathf.Clamp(UiScale.Value, 0.75f, 1.75f); }
        }

        /// <summary>
        /// Milliseconds between queued teleports. For example, 50 is raised to 80.
        /// </summary>
        internal static int BatchDelay
        {
            get { return Mathf.Clamp(BatchDelayMs.Value, 80, 2000); }
        }

        /// <summary>
        /// Negative distances read as 0 and anything above 5000 is capped at 5000.
        /// </summary>
        internal static float StickTeleportMaxRange
        {
            get { return Mathf.Clamp(StickTeleportMaxDistance.Value, 0f, 5000f); }
        }

        /// <summary>
        /// Milliseconds, for example 20 is raised to 100 and 5000 is lowered to 2000.
        /// </summary>
        internal static int StickUnstickDelay
        {
            get { return Mathf.Clamp(StickUnstickDelayMs.Value, 100, 2000); }
        }
    }
}
