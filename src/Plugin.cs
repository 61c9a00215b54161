/*
 * Plugin entry point. It initialises the mod's subsystems, applies its Harmony patches and
 * attaches the teleport panel component, then drives per-frame ticks for the roster, favorites,
 * teleporter and stick-teleport logic. Shutdown runs once, from either quit or destroy: it saves
 * favorites and config, resets teleport state and removes the patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeakTp
{
    /// <summary>
    /// PEAK 玩家传送面板（PeakTp）：基于 BepInEx 5 + Harmony 的游戏内传送工具。
    /// </summary>
    [BepInPlugin(Guid, DisplayName, Version)]
    [BepInProcess("PEAK.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.github.jallaria.peaktp";
        public const string DisplayName = "PEAK 玩家传送面板";
        public const string Version = "1.3.2";
        public const string Author = "jallaria";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only by the instance it points to.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        private static ManualLogSource Log;

        private Harmony _harmony;
        private bool _shuttingDown;
        private TeleportPanel _panel;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // All startup steps share one try, so an exception at any step skips the rest,
            // including panel creation and the self-test, and is logged as an error.
            try
            {
                ModConfig.Init(Config);
                Favorites.Init();
                PlayerRoster.Init();
                Teleporter.Init();

                ApplyPatches();

                _panel = gameObject.AddComponent<TeleportPanel>();
                // Keeps this GameObject, and the panel component on it, alive across scene loads.
                DontDestroyOnLoad(gameObject);

                LogInfo(DisplayName + " v" + Version + " 已加载。按 "
                    + KeyUtil.Describe(ModConfig.ToggleKeyCode)
                    + " 打开传送面板（按键可在 cfg 或面板内修改）。");

                // A missing self-test config entry counts as enabled.
                if (ModConfig.SelfTest == null || ModConfig.SelfTest.Value)
                {
                    SelfTest.Run();
                }
            }
            catch (Exception ex)
            {
                LogError("初始化失败：" + ex);
            }
        }

        private void Update()
        {
            // The ticks run in this order every frame. An exception in one skips the later ones
            // for that frame, and only its message is logged.
            try
            {
                PlayerRoster.Tick();
                Favorites.Tick();
                Teleporter.Tick();
                StickTeleport.Tick();
            }
            catch (Exception ex)
            {
                LogWarning("主循环异常：" + ex.Message);
            }
        }

        private void OnApplicationQuit()
        {
            Shutdown();
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Instance, this))
            {
                Shutdown();
                Instance = null;
            }
        }

        private void Shutdown()
        {
            // Both OnApplicationQuit and OnDestroy can reach this, and the flag makes the second
            // call return at once.
            if (_shuttingDown)
            {
                return;
            }
            _shuttingDown = true;
            // Save failures are swallowed, so the teleport resets and unpatching below still run.
            try
            {
                Favorites.SaveNow();
                ModConfig.Save();
            }
            catch { }
            NonHostTeleport.Reset();
            StickTeleport.Reset();
            if (_harmony != null)
            {
                try { _harmony.UnpatchSelf(); } catch { }
                _harmony = null;
            }
        }

        private void ApplyPatches()
        {
            // The Harmony id is the plugin GUID, so UnpatchSelf in Shutdown removes only patches
            // made under that id.
            _harmony = new Harmony(Guid);
            PatchClass(typeof(Patches.CursorHandlerPatch));
            PatchClass(typeof(Patches.GuiPausePatch));
            PatchClass(typeof(Patches.CharacterCanDoInputPatch));
            PatchClass(typeof(Patches.CharacterInputPatch));
            PatchClass(typeof(Patches.PingCapturePatch));
        }

        private void PatchClass(Type type)
        {
            // Each patch class is applied on its own. A failing class is logged and the remaining
            // classes are still attempted.
            try
            {
                _harmony.CreateClassProcessor(type).Patch();
                LogInfo("[补丁] " + type.Name + " 已应用");
            }
            catch (Exception ex)
            {
                LogError("[补丁] " + type.Name + " 应用失败：" + ex);
            }
        }

        internal static void LogInfo(string message)
        {
            // Log is null until Awake assigns it, so messages sent before then are dropped.
            if (Log != null) Log.LogInfo(message);
        }

        internal static void LogWarning(string message)
        {
            if (Log != null) Log.LogWarning(message);
        }

        internal static void LogError(string message)
        {
            if (Log != null) Log.LogError(message);
        }
    }
}
