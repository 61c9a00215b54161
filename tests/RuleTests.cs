/*
 * Sets up an in-process world for the rule tests and checks small rules directly, without a host
 * run. RuleWorld binds the config once per process, builds a Photon room and characters, and on
 * Dispose destroys them and puts the static state back to its defaults, so the tests in this
 * collection do not leak state into each other. The tests cover key capture order, which keys can
 * be bound, key-name parsing, the clamping of settings, name cleaning, placeholder detection and
 * the identity keys used by favourites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using PhotonPlayer = Photon.Realtime.Player;

namespace PeakTp.Tests
{
    /// <summary>
    /// An in-process world for the rule tests: the config bound once, a Photon room, characters
    /// wired as the example host wires them. Disposing destroys them and resets the static state.
    /// </summary>
    internal sealed class RuleWorld : IDisposable
    {
        /// <summary>
        /// Static, so every RuleWorld after the first reuses the already-initialised ModConfig.
        /// </summary>
        private static bool _configured;
        private readonly List<GameObject> _objects = new List<GameObject>();
        /// <summary>
        /// Captured so that Dispose can restore a config path a test may have changed.
        /// </summary>
        private readonly string _configPath = BepInEx.Paths.ConfigPath;

        internal RuleWorld()
        {
            if (!_configured)
            {
                // The config file lives in a fresh game folder, so the defaults are never read
                // from an earlier run.
                ModConfig.Init(new ConfigFile(Path.Combine(HostRun.NewGame(), "rules.cfg")));
                _configured = true;
            }
            Reset();
        }

        internal Room Room { get; private set; }

        /// <summary>The local client, actor `local`, joins a room whose master is actor `master`.</summary>
        internal void Join(int local, int master)
        {
            // Must come before AddPlayer, which writes into Room.Players.
            Room = new Room("rules") { MasterClientId = master };
            PhotonNetwork.CurrentRoom = Room;
            PhotonNetwork.LocalPlayer = AddPlayer(local, "Me");
        }

        internal PhotonPlayer AddPlayer(int actor, string nick)
        {
            var player = new PhotonPlayer(actor, nick);
            Room.Players[actor] = player;
            return player;
        }

        internal Character AddCharacter(PhotonPlayer owner, Vector3 at)
        {
            var go = new GameObject("Character " + owner.NickName);
            _objects.Add(go);
            PhotonView view = go.AddComponent<PhotonView>();
            view.Owner = owner;
            Character character = go.AddComponent<Character>();
            character.characterName = owner.NickName;
            // The view gives the character its owner, and a local owner also makes it
            // Character.localCharacter.
            character.refs.view = view;
            character.player = go.AddComponent<global::Player>();
            go.transform.position = at;
            if (owner.IsLocal)
            {
                Character.localCharacter = character;
            }
            return character;
        }

        public void Dispose()
        {
            foreach (GameObject go in _objects)
            {
                UnityEngine.Object.Destroy(go);
            }
            // Reset comes last, after the objects have been destroyed.
            BepInEx.Paths.ConfigPath = _configPath;
            Reset();
        }

        private static void Reset()
        {
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer = null;
            Character.localCharacter = null;
            GUIUtility.hotControl = 0;
            Favorites.Records.Clear();
            Teleporter.ClearQueue();
            StickTeleport.Reset();
            // Only these entries are reset; a test that changes any other entry has to restore it
            // itself.
            foreach (ConfigEntryBase entry in new ConfigEntryBase[] { ModConfig.BatchDelayMs, ModConfig.UiScale, ModConfig.RefreshSeconds, ModConfig.StickTeleportMaxDistance, ModConfig.StickUnstickDelayMs })
            {
                entry.BoxedValue = entry.DefaultValue;
            }
        }
    }

    /// <summary>Rules of keys, config values, names and identity keys.</summary>
    [Collection("InProcess")]
    public class RuleTests
    {
        [Fact]
        public void CaptureTakesFunctionKeysBeforeDigitsBeforeLettersAndNeverEscape()
        {
            // Priority: function keys first, then digits, then letters, whatever the order in
            // which the keys are pressed.
            Assert.Equal(KeyCode.F5, Capture(KeyCode.A, KeyCode.Alpha3, KeyCode.F5));
            // Home outranks Alpha0, so keys that are not function keys can still win over digits.
            Assert.Equal(KeyCode.Home, Capture(KeyCode.Alpha0, KeyCode.Home));
            Assert.Equal(KeyCode.Alpha3, Capture(KeyCode.Z, KeyCode.Alpha3));
            Assert.Equal(KeyCode.Q, Capture(KeyCode.Escape, KeyCode.Q));
            // Escape alone yields None, and Capture checks that the result is then false.
            Assert.Equal(KeyCode.None, Capture(KeyCode.Escape));
        }

        private static KeyCode Capture(params KeyCode[] keys)
        {
            // The keys count as pressed for this frame only; EngineLoop.Frame ends the frame so
            // the next capture starts clean.
            Input.PressThisFrame(keys);
            bool captured = KeyUtil.TryCaptureKey(out KeyCode key);
            EngineLoop.Frame();
            Assert.Equal(key != KeyCode.None, captured);
            return key;
        }

        [Theory]
        [InlineData(KeyCode.None, false)]
        [InlineData(KeyCode.Escape, false)]
        [InlineData((KeyCode)1, true)]
        [InlineData(KeyCode.F5, true)]
        [InlineData((KeyCode)322, true)]
        [InlineData(KeyCode.Mouse0, false)]
        public void OnlyKeysFromOneTo322ButEscapeAreBindable(KeyCode key, bool bindable)
        {
            // Codes 1 to 322 are bindable except Escape; None and Mouse0 are outside that range.
            Assert.Equal(bindable, KeyUtil.IsBindable(key));
        }

        [Theory]
        [InlineData("5", true, KeyCode.Alpha5)]
        [InlineData(" f8 ", true, KeyCode.F8)]
        [InlineData("pageup", true, KeyCode.PageUp)]
        [InlineData("None", false, KeyCode.None)]
        [InlineData("   ", false, KeyCode.None)]
        [InlineData(null, false, KeyCode.None)]
        [InlineData("NotAKey", false, KeyCode.None)]
        public void KeyNamesParseCaseInsensitivelyWithDigitShorthand(string text, bool ok, KeyCode expected)
        {
            // Input is trimmed and case-insensitive, and a bare digit maps to its Alpha key;
            // "None", blank and null all fail and give KeyCode.None.
            Assert.Equal(ok, ModConfig.TryParseKeyCode(text, out KeyCode key));
            Assert.Equal(expected, key);
        }

        [Fact]
        public void GettersClampRawSettingsToTheirRanges()
        {
            using var world = new RuleWorld();
            ModConfig.BatchDelayMs.Value = 20;
            // Raw values are kept, and the getters clamp: batch delay 80–2000, scale 0.75–1.75,
            // refresh 0.2–5, stick range 0–5000, unstick delay 100–2000.
            Assert.Equal(80, ModConfig.BatchDelay);
            ModConfig.BatchDelayMs.Value = 9000;
            Assert.Equal(2000, ModConfig.BatchDelay);
            ModConfig.UiScale.Value = 3f;
            Assert.Equal(1.75f, ModConfig.ScaleMultiplier);
            ModConfig.UiScale.Value = 0.1f;
            Assert.Equal(0.75f, ModConfig.ScaleMultiplier);
            ModConfig.RefreshSeconds.Value = 0.01f;
            Assert.Equal(0.2f, ModConfig.RefreshInterval);
            ModConfig.RefreshSeconds.Value = 60f;
            Assert.Equal(5f, ModConfig.RefreshInterval);
            ModConfig.StickTeleportMaxDistance.Value = -5f;
            Assert.Equal(0f, ModConfig.StickTeleportMaxRange);
            ModConfig.StickTeleportMaxDistance.Value = 120f;
            Assert.Equal(120f, ModConfig.StickTeleportMaxRange);
            ModConfig.StickTeleportMaxDistance.Value = 9000f;
            Assert.Equal(5000f, ModConfig.StickTeleportMaxRange);
            ModConfig.StickUnstickDelayMs.Value = 10;
            Assert.Equal(100, ModConfig.StickUnstickDelay);
            ModConfig.StickUnstickDelayMs.Value = 5000;
            Assert.Equal(2000, ModConfig.StickUnstickDelay);
        }

        [Theory]
        [InlineData("<color=#FF0000>Red</color>Fox", "RedFox")]
        [InlineData("1 < 2", "1 < 2")]
        [InlineData("\u00a7aGreen\u00a7r Man", "Green Man")]
        [InlineData("&aAmp&lName", "AmpName")]
        [InlineData("&#FF0000Hex", "Hex")]
        [InlineData("Foo&r", "Foo")]
        [InlineData("Tom & Jerry", "Tom & Jerry")]
        [InlineData("R&D", "R&D")]
        [InlineData("Zero\u200bWidth\u202e\u3164", "ZeroWidth")]
        [InlineData("#374C98 Blue", "Blue")]
        [InlineData("#374C98Zed", "Zed")]
        [InlineData("#374C98ABC", "#374C98ABC")]
        [InlineData("[#374C98]Square", "Square")]
        [InlineData("{#374C98}Brace", "Brace")]
        [InlineData("{374C98}Bare", "Bare")]
        [InlineData("  Lots   of \t space ", "Lots of space")]
        public void CleanStripsFormattingButKeepsPlainText(string raw, string clean)
        {
            // Rich-text tags, § and & colour codes, &# and # hex colours (bare or in brackets),
            // invisible characters and extra spaces are removed; a lone < or & is kept, and so is
            // #374C98ABC, where the hex run continues.
            Assert.Equal(clean, NameUtil.Clean(raw));
        }

        [Theory]
        [InlineData(null, 0UL, true)]
        [InlineData("  ", 0UL, true)]
        [InlineData("[unknown]", 0UL, true)]
        [InlineData("<None>", 0UL, true)]
        [InlineData("76561198000000001", 76561198000000001UL, true)]
        [InlineData("76561198000000001", 0UL, false)]
        [InlineData("76561198000000001", 76561198000000002UL, false)]
        [InlineData("Bob", 76561198000000001UL, false)]
        public void PlaceholderNamesAreBlankUnknownOrTheIdItself(string name, ulong steamId, bool placeholder)
        {
            // A name is a placeholder when blank, [unknown] or <None>, or when it equals the
            // nonzero SteamID it comes with.
            Assert.Equal(placeholder, NameUtil.IsPlaceholderName(name, steamId));
        }

        [Theory]
        [InlineData(76561198000000001UL, "uid", "Bob", "steam-76561198000000001")]
        [InlineData(0UL, "eu:42", "Bob", "photon-eu_42")]
        [InlineData(0UL, " ", "<b>Bob  Smith</b>", "name-bob_smith")]
        [InlineData(0UL, null, " ", "unknown")]
        public void KeyPrefersSteamThenUserIdThenNormalizedName(ulong steamId, string userId, string name, string key)
        {
            // A nonzero SteamID wins; next the Photon user id, with ':' turned into '_'; next the
            // cleaned, lower-cased name with spaces as '_'; if all are blank, the key is unknown.
            Assert.Equal(key, PlayerEntry.BuildKey(steamId, userId, name));
        }
    }
}
