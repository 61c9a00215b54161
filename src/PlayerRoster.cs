/*
 * Builds the player list shown by the mod by merging Photon's room player list with the Character
 * objects found in the scene. Each entry is then filled in with a Steam persona name, a platform
 * label, a colour name and a name-mismatch flag, and the list is sorted. Init must run before Tick
 * does anything; after that, Tick rebuilds the roster every ModConfig.RefreshInterval seconds and
 * RefreshNow forces a rebuild. Each rebuild replaces the contents of the shared Entries list and
 * raises Refreshed. A change of room key first clears the Steam name cache and raises RoomChanged.
 * StatusActions clears a character's afflictions: directly for the local character, and through a
 * status RPC when the caller is the master client.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakTp
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// 玩家名册：以 Photon 在线列表为主来源，叠加角色数据。
    /// 避免单靠 Character.AllCharacters 时“联机里多人不显示”的问题。
    /// </summary>
    internal static class PlayerRoster
    {
        /// <summary>
        /// The list object itself is kept, but every refresh fills it with newly built PlayerEntry
        /// objects, so an entry held across a refresh is stale; look it up again by key with
        /// FindByKey.
        /// </summary>
        internal static readonly List<PlayerEntry> Entries = new List<PlayerEntry>();

        /// <summary>
        /// Scratch buffer returned by CollectCharacters itself, so its contents are only valid
        /// until the next collection.
        /// </summary>
        private static readonly List<Character> CharacterBuffer = new List<Character>();
        /// <summary>
        /// Instance IDs already placed in CharacterBuffer during the current collection; it removes
        /// duplicates across the three character sources.
        /// </summary>
        private static readonly HashSet<int> CharacterSeen = new HashSet<int>();
        /// <summary>
        /// Result of the last scene-wide scan, reused between scans so characters found by a scan
        /// stay visible for up to 3 seconds.
        /// </summary>
        private static Character[] _sceneCharacters = new Character[0];
        private static float _nextSceneScanAt;
        /// <summary>
        /// Uses unscaled time, so refreshes keep running when Time.timeScale is zero.
        /// </summary>
        private static float _nextRefreshAt;
        private static bool _initialized;

        /// <summary>
        /// Room name plus cloud region, or "offline"; compared ordinally on each refresh to detect
        /// a room switch.
        /// </summary>
        internal static string RoomKey { get; private set; }

        internal static event Action RoomChanged;
        internal static event Action Refreshed;

        internal static void Init()
        {
            // RoomKey is set before the first Refresh, so that refresh sees no room change and
            // neither clears Steam names nor raises RoomChanged.
            RoomKey = ComputeRoomKey();
            _initialized = true;
            Refresh();
        }

        internal static void Tick()
        {
            // Tick does nothing until Init has run.
            if (!_initialized)
            {
                return;
            }

            if (Time.unscaledTime >= _nextRefreshAt)
            {
                Refresh();
            }
        }

        internal static void RefreshNow()
        {
            Refresh();
        }

        internal static PlayerEntry FindByKey(string key)
        {
            // Keys are unique within one refresh because AddEntry rejects duplicates, so the first
            // ordinal match is the only one. A null or empty key, or no match, returns null.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            for (int i = 0; i < Entries.Count; i++)
            {
                if (string.Equals(Entries[i].Key, key, StringComparison.Ordinal))
                {
                    return Entries[i];
                }
            }

            return null;
        }

        internal static Character LocalCharacter
        {
            get { return Character.localCharacter; }
        }

        private static void Refresh()
        {
            // Scheduled up front, so a refresh that throws part way still waits a full interval
            // before Tick tries again.
            _nextRefreshAt = Time.unscaledTime + ModConfig.RefreshInterval;

            string newRoom = ComputeRoomKey();
            if (!string.Equals(newRoom, RoomKey, StringComparison.Ordinal))
            {
                RoomKey = newRoom;
                SteamNames.Clear();
                // The delegate is copied before the null check and the call. An exception from a
                // handler is logged and does not stop the refresh.
                var onRoom = RoomChanged;
                if (onRoom != null)
                {
                    try { onRoom(); }
                    catch (Exception ex) { Plugin.LogWarning("房间切换回调异常：" + ex.Message); }
                }
            }

            var result = new List<PlayerEntry>();
            // byActor lets character data attach to the Photon entry with the same actor number;
            // byKey removes duplicate identities across both passes.
            var byActor = new Dictionary<int, PlayerEntry>();
            var byKey = new Dictionary<string, PlayerEntry>(StringComparer.Ordinal);

            // 1) Photon 在线列表：保证每个在线玩家都出现在名册中
            Player[] onlinePlayers = null;
            // Any exception while reading room state is treated as not being in a room, which
            // leaves only character data for the roster.
            try
            {
                if (PhotonNetwork.InRoom)
                {
                    onlinePlayers = PhotonNetwork.PlayerList;
                }
            }
            catch
            {
                onlinePlayers = null;
            }

            if (onlinePlayers != null)
            {
                Player master = null;
                try { master = PhotonNetwork.MasterClient; }
                catch { master = null; }

                for (int i = 0; i < onlinePlayers.Length; i++)
                {
                    Player p = onlinePlayers[i];
                    // Inactive players are still held by the room but are not connected, so they
                    // get no entry.
                    if (p == null || p.IsInactive)
                    {
                        continue;
                    }

                    PlayerEntry entry = CreateFromPhoton(p, master);
                    // A Steam name lookup runs only when an entry is really added; an entry whose
                    // key already exists is dropped.
                    if (AddEntry(result, byActor, byKey, entry))
                    {
                        TryResolveSteamName(entry);
                    }
                }
            }

            // 2) 角色数据：补充在线玩家的详细信息；本地角色即使暂未出现在在线列表也会保留
            List<Character> characters = CollectCharacters();

            for (int c = 0; c < characters.Count; c++)
            {
                Character ch = characters[c];
                if (ch == null)
                {
                    continue;
                }

                // Bots, zombies and the scoutmaster are characters but not players, so they never
                // appear in the roster.
                if (ch.isBot || ch.isZombie || ch.isScoutmaster)
                {
                    continue;
                }

                PhotonView view = GetCharacterView(ch);
                Player owner = view != null ? view.Owner : null;
                // The actor number comes from the view's owner. Without an owner, the local
                // character gets 0 and any other character gets -1 and is skipped. For example, an
                // offline local character gets actor 0 and is kept, while an ownerless remote
                // character gets -1 and is dropped.
                int actor = owner != null ? owner.ActorNumber : (ch.IsLocal ? 0 : -1);
                if (actor < 0)
                {
                    continue;
                }

                PlayerEntry existing;
                // Actor 0 never matches here, because AddEntry only indexes positive actor
                // numbers.
                if (actor > 0 && byActor.TryGetValue(actor, out existing))
                {
                    ApplyCharacter(existing, ch);
                    continue;
                }

                // Catches a non-local character whose owner reports actor number 0.
                if (actor == 0 && !ch.IsLocal)
                {
                    continue;
                }

                // A character with no matching online player gets its own entry. If its key equals
                // an existing entry's key, AddEntry instead gives its character to that entry.
                PlayerEntry entry = CreateFromCharacter(ch, owner, actor);
                if (AddEntry(result, byActor, byKey, entry))
                {
                    TryResolveSteamName(entry);
                }
            }

            for (int i = 0; i < result.Count; i++)
            {
                PlayerEntry entry = result[i];

                // An entry that still has no character after both passes stays marked as loading.
                if (!entry.HasCharacter)
                {
                    entry.IsLoading = true;
                }

                ColorCategory.Info colorInfo = ColorCategory.Describe(entry.Color);
                entry.ColorName = colorInfo.Name;

                // The mismatch flag is set only when both a Steam name and a Photon name are
                // known; otherwise it is cleared.
                if (entry.SteamName.Length > 0 && entry.PhotonName.Length > 0)
                {
                    entry.NameMismatch = !NameUtil.NamesEqual(entry.SteamName, entry.PhotonName);
                }
                else
                {
                    entry.NameMismatch = false;
                }

                Favorites.NoteSeen(entry);
            }

            // Favourites first, then the host, then by name; see CompareEntries.
            result.Sort(CompareEntries);

            // Entries is only replaced once the new list is complete and sorted.
            Entries.Clear();
            Entries.AddRange(result);

            var onRefreshed = Refreshed;
            if (onRefreshed != null)
            {
                try { onRefreshed(); }
                catch (Exception ex) { Plugin.LogWarning("名册刷新回调异常：" + ex.Message); }
            }
        }

        /// <summary>
        /// Returns true only for a new key; a null entry or one without a key is rejected. When a
        /// key already exists, the new entry is dropped, but its character first fills in the
        /// existing entry if that one has none. Entries with an actor number of 0 or less are kept
        /// but are not indexed by actor.
        /// </summary>
        private static bool AddEntry(List<PlayerEntry> result, Dictionary<int, PlayerEntry> byActor, Dictionary<string, PlayerEntry> byKey, PlayerEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Key))
            {
                return false;
            }

            PlayerEntry existing;
            if (byKey.TryGetValue(entry.Key, out existing))
            {
                // 已存在：若原条目缺角色，用角色侧数据补一下
                if (!existing.HasCharacter && entry.HasCharacter)
                {
                    ApplyCharacter(existing, entry.Character);
                }
                return false;
            }

            byKey[entry.Key] = entry;
            if (entry.ActorNumber > 0)
            {
                byActor[entry.ActorNumber] = entry;
            }
            result.Add(entry);
            return true;
        }

        /// <summary>
        /// A Photon-only entry starts without a character and marked as loading. Its colour is a
        /// fallback derived from the identity key, which ApplyCharacter later replaces with the
        /// character's real colour.
        /// </summary>
        private static PlayerEntry CreateFromPhoton(Player player, Player master)
        {
            string photonName = NameUtil.Clean(player.NickName);
            ulong steamId;
            TryGetSteamId(player, out steamId);

            var entry = new PlayerEntry
            {
                SteamId = steamId,
                PhotonUserId = player.UserId ?? string.Empty,
                RawPhotonName = player.NickName ?? string.Empty,
                PhotonName = photonName,
                PhotonPlayer = player,
                ActorNumber = player.ActorNumber,
                IsLocal = player.IsLocal,
                IsHost = master != null && player.ActorNumber == master.ActorNumber,
                HasCharacter = false,
                IsLoading = true,
                Color = PlayerEntry.FallbackColor(PlayerEntry.BuildKey(steamId, player.UserId, player.NickName)),
                PlatformFamily = GetPlatformFamily(player),
                Platform = GetPlatformLabel(GetPlatformFamily(player))
            };
            // The key combines the Steam ID (0 when none was found), the Photon user ID and the
            // raw nickname, not the cleaned name.
            entry.Key = PlayerEntry.BuildKey(steamId, player.UserId, player.NickName);
            return entry;
        }

        private static PlayerEntry CreateFromCharacter(Character character, Player owner, int actor)
        {
            // Without an owner, the name falls back to the character's own name and the Steam ID
            // stays 0.
            string displayName = owner != null ? owner.NickName : character.characterName;
            string photonName = NameUtil.Clean(displayName);

            ulong steamId = 0;

            Player master = null;
            try { master = PhotonNetwork.MasterClient; }
            catch { master = null; }

            if (owner != null)
            {
                TryGetSteamId(owner, out steamId);
            }

            var entry = new PlayerEntry
            {
                SteamId = steamId,
                PhotonUserId = owner != null ? (owner.UserId ?? string.Empty) : string.Empty,
                RawPhotonName = displayName ?? string.Empty,
                PhotonName = photonName,
                PhotonPlayer = owner,
                ActorNumber = actor,
                IsLocal = character.IsLocal,
                IsHost = master != null && owner != null && owner.ActorNumber == master.ActorNumber,
                IsLoading = false
            };
            entry.Key = PlayerEntry.BuildKey(steamId, entry.PhotonUserId, displayName);

            // Run after the key is set; it fills in state, position and colour, and clears the
            // loading flag.
            ApplyCharacter(entry, character);
            entry.PlatformFamily = owner != null ? GetPlatformFamily(owner) : string.Empty;
            entry.Platform = GetPlatformLabel(entry.PlatformFamily);
            return entry;
        }

        /// <summary>
        /// Copies the character's live state onto the entry. Each group of reads has its own try,
        /// so a failure in one group leaves the others intact: the state flags fall back to false
        /// and the colour to white. A null character only clears HasCharacter and the loading flag.
        /// </summary>
        private static void ApplyCharacter(PlayerEntry entry, Character character)
        {
            entry.Character = character;
            entry.HasCharacter = character != null;
            entry.IsLoading = false;

            if (character == null)
            {
                return;
            }

            try
            {
                entry.IsDead = character.data != null && character.data.dead;
                entry.IsPassedOut = character.data != null && character.data.passedOut;
                entry.IsFullyPassedOut = character.data != null && character.data.fullyPassedOut;
            }
            catch
            {
                entry.IsDead = false;
                entry.IsPassedOut = false;
                entry.IsFullyPassedOut = false;
            }

            try
            {
                // If reading the position throws, only the colour is reset; the position keeps
                // whatever it held before.
                entry.Position = character.transform.position;
                Color color = Color.white;
                if (character.refs != null && character.refs.customization != null)
                {
                    color = character.refs.customization.PlayerColor;
                }
                entry.Color = color;
            }
            catch
            {
                entry.Color = Color.white;
            }

            Character local = Character.localCharacter;
            // Distance is only set for non-local characters while a local character exists;
            // otherwise it keeps its previous value, 0 on a new entry.
            if (local != null && character != local)
            {
                try
                {
                    entry.Distance = Vector3.Distance(local.transform.position, character.transform.position);
                }
                catch
                {
                    entry.Distance = 0f;
                }
            }
        }

        /// <summary>
        /// Merges three sources, each wrapped in its own try: Character.AllCharacters,
        /// PlayerHandler's list, and a throttled scene scan. Duplicates are removed by instance ID.
        /// </summary>
        private static List<Character> CollectCharacters()
        {
            CharacterBuffer.Clear();
            CharacterSeen.Clear();

            try
            {
                List<Character> all = Character.AllCharacters;
                if (all != null)
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        AddCharacter(all[i]);
                    }
                }
            }
            catch
            {
                // 静态列表在加载中可能不可用
            }

            try
            {
                IEnumerable<Character> all = PlayerHandler.GetAllPlayerCharacters();
                if (all != null)
                {
                    foreach (Character character in all)
                    {
                        AddCharacter(character);
                    }
                }
            }
            catch
            {
                // 角色系统尚未初始化时返回空
            }

            // 名册载入时列表偶尔不全，兜底做一次场景扫描，但压低频率。
            if (Time.unscaledTime >= _nextSceneScanAt)
            {
                // The scan walks the whole scene, so it runs at most once every 3 seconds. In
                // between, the cached array is reused, and objects destroyed since the scan are
                // dropped by AddCharacter's null check, because Unity's overloaded == treats
                // destroyed objects as null.
                _nextSceneScanAt = Time.unscaledTime + 3f;
                try
                {
                    _sceneCharacters = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
                }
                catch
                {
                    _sceneCharacters = new Character[0];
                }
            }

            for (int i = 0; i < _sceneCharacters.Length; i++)
            {
                AddCharacter(_sceneCharacters[i]);
            }

            return CharacterBuffer;
        }

        private static void AddCharacter(Character character)
        {
            if (character == null)
            {
                return;
            }

            int id;
            // A character whose instance ID cannot be read is skipped.
            try { id = character.GetInstanceID(); }
            catch { return; }

            // HashSet.Add returns false for an ID already seen, so each character enters the
            // buffer once.
            if (CharacterSeen.Add(id))
            {
                CharacterBuffer.Add(character);
            }
        }

        private static PhotonView GetCharacterView(Character character)
        {
            if (character == null)
            {
                return null;
            }

            try
            {
                // The view from the character's refs is preferred; if it is missing or the read
                // throws, the PhotonView component on the character is used.
                if (character.refs != null && character.refs.view != null)
                {
                    return character.refs.view;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                return character.GetComponent<PhotonView>();
            }
            catch
            {
                return null;
            }
        }

        private static bool TryGetSteamId(Player player, out ulong steamId)
        {
            steamId = 0;
            if (player == null)
            {
                return false;
            }

            // Only players whose platform family is empty, Windows or macOS may yield a Steam ID;
            // all other platforms keep 0.
            if (!AllowsSteamIdentity(GetPlatformFamily(player)))
            {
                return false;
            }

            try
            {
                Hashtable props = player.CustomProperties;
                if (props != null)
                {
                    object raw;
                    // Candidates are tried in order: the "UserID" custom property, then four
                    // spellings of a steamid property, then Photon's own UserId. The first one
                    // that parses and is at least MinimumSteamId64 wins.
                    if (props.TryGetValue("UserID", out raw) && raw != null && TryParseSteamId(raw.ToString(), out steamId))
                    {
                        return true;
                    }

                    if (TryGetSteamIdFromProperties(props, out steamId))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // ignore
            }

            // If a property read throws, Photon's UserId is still tried.
            if (TryParseSteamId(player.UserId, out steamId))
            {
                return true;
            }

            return false;
        }

        // Steam ID64 实际都在这个附近之上；低于它的数值多半是别的平台 ID，
        // 拿去调 SteamFriends 只会查出莫名其妙的人。
        private const ulong MinimumSteamId64 = 76561197960265728ul;

        private static bool TryGetSteamIdFromProperties(Hashtable props, out ulong steamId)
        {
            steamId = 0;
            string[] keys = new string[] { "steamid", "steamId", "SteamId", "SteamID" };
            for (int i = 0; i < keys.Length; i++)
            {
                object raw;
                if (props.TryGetValue(keys[i], out raw) && raw != null && TryParseSteamId(raw.ToString(), out steamId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Leading and trailing whitespace is trimmed, and parsing uses the invariant culture.
        /// Non-numbers, values that overflow ulong, and values below MinimumSteamId64 all fail. For
        /// example, "12345" parses but is rejected as too small.
        /// </summary>
        private static bool TryParseSteamId(string value, out ulong steamId)
        {
            steamId = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            ulong parsed;
            if (!ulong.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }

            if (parsed < MinimumSteamId64)
            {
                return false;
            }

            steamId = parsed;
            return true;
        }

        internal static string GetPlatformFamily(Player player)
        {
            // The try also covers a null player, so missing data or any error gives an empty
            // string.
            try
            {
                Hashtable props = player.CustomProperties;
                object raw;
                if (props != null && props.TryGetValue("PlatformFamily", out raw) && raw != null)
                {
                    return Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }
            catch
            {
                // ignore
            }

            return string.Empty;
        }

        private static bool AllowsSteamIdentity(string family)
        {
            // An unknown family is allowed, so players without the property can still be matched
            // to Steam.
            if (string.IsNullOrWhiteSpace(family))
            {
                return true;
            }

            string value = family.Trim().ToLowerInvariant();
            // Both spelled and numeric forms are accepted, compared in lower case after trimming.
            return value == "1" || value == "windows" || value == "2" || value == "osx";
        }

        internal static string GetPlatformLabel(string family)
        {
            // An empty family is shown as "未知"; an unrecognised one is shown as given, trimmed, so
            // "Linux " becomes "Linux".
            if (string.IsNullOrWhiteSpace(family))
            {
                return "未知";
            }

            switch (family.Trim().ToLowerInvariant())
            {
                case "windows":
                case "1":
                    return "Steam / PC";
                case "osx":
                case "2":
                    return "macOS";
                case "android":
                case "4":
                    return "Android";
                case "ios":
                case "8":
                    return "iOS";
                case "16":
                case "switch":
                    return "Switch";
                case "32":
                case "playstation":
                    return "PlayStation";
                case "64":
                case "xbox":
                    return "Xbox";
                default:
                    return family.Trim();
            }
        }

        private static void TryResolveSteamName(PlayerEntry entry)
        {
            // A Steam ID of 0 means none was found, so no lookup is made and SteamName keeps its
            // default.
            if (entry == null || entry.SteamId == 0)
            {
                return;
            }

            entry.SteamName = SteamNames.GetPersona(entry.SteamId);
        }

        private static int CompareEntries(PlayerEntry a, PlayerEntry b)
        {
            // Sort keys in order: favourite, host, normalised preferred name compared
            // case-insensitively, then actor number. For example, two non-favourite guests named
            // "amy" and "Bob" sort amy first, and two equal names fall back to the lower actor
            // number.
            bool aFav = Favorites.Contains(a);
            bool bFav = Favorites.Contains(b);
            if (aFav != bFav)
            {
                return aFav ? -1 : 1;
            }

            if (a.IsHost != b.IsHost)
            {
                return a.IsHost ? -1 : 1;
            }

            int nameCmp = string.Compare(NameUtil.Normalize(a.PreferredName), NameUtil.Normalize(b.PreferredName), StringComparison.OrdinalIgnoreCase);
            if (nameCmp != 0)
            {
                return nameCmp;
            }

            return a.ActorNumber.CompareTo(b.ActorNumber);
        }

        private static string ComputeRoomKey()
        {
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    // The region is part of the key, so rooms with the same name in different
                    // regions count as different rooms.
                    return (PhotonNetwork.CurrentRoom.Name ?? "room") + "|" + PhotonNetwork.CloudRegion;
                }
            }
            catch
            {
                // ignore
            }

            // Any state outside a room, including an exception, gives "offline".
            return "offline";
        }
    }

    /// <summary>
    /// 玩家状态动作。
    /// 本地角色直接清除；远程玩家仅房主可执行，通过 RPC_ApplyStatusesFromFloatArray
    /// 发送各状态当前值的负数来扣减。
    /// </summary>
    internal static class StatusActions
    {
        /// <summary>
        /// 清除目标全部状态（饥饿、中毒等），将其恢复到可活动状态。
        /// </summary>
        internal static bool TryClear(Character target, out string error)
        {
            error = string.Empty;
            if (target == null)
            {
                error = "目标角色不存在";
                return false;
            }

            // The afflictions component is reached through refs; a read that throws is handled the
            // same as a missing component.
            CharacterAfflictions affl = null;
            try
            {
                if (target.refs != null)
                {
                    affl = target.refs.afflictions;
                }
            }
            catch
            {
                // ignore
            }

            if (affl == null)
            {
                error = "目标没有 CharacterAfflictions";
                return false;
            }

            bool isLocal;
            // If the comparison throws, the target is handled as remote.
            try { isLocal = target == Character.localCharacter; }
            catch { isLocal = false; }

            if (isLocal)
            {
                // 本地角色直接清除全部状态
                try
                {
                    // A local character is cleared directly, with no room or master-client checks.
                    affl.ClearAllStatus(false, false);
                    return true;
                }
                catch (Exception ex)
                {
                    error = "本地清除异常：" + ex.Message;
                    return false;
                }
            }

            if (!PhotonNetwork.InRoom)
            {
                error = "不在联机房间";
                return false;
            }

            // Remote targets are only handled by the master client.
            if (!PhotonNetwork.IsMasterClient)
            {
                error = "只有房主可以清除远程玩家状态（非房主只能清自己）";
                return false;
            }

            float[] current = affl.currentStatuses;
            if (current == null || current.Length == 0)
            {
                error = "目标状态列表为空";
                return false;
            }

            // Each delta is the negative of the current value, with negatives first clamped to 0.
            // For example, current values [0.4, 0, -0.1] give deltas [-0.4, 0, 0]. If no value is
            // above 0.001, nothing is sent and the call still counts as success.
            float[] deltas = new float[current.Length];
            bool anyNegative = false;
            for (int i = 0; i < current.Length; i++)
            {
                float value = Mathf.Max(0f, current[i]);
                deltas[i] = -value;
                if (value > 0.001f)
                {
                    anyNegative = true;
                }
            }

            if (!anyNegative)
            {
                return true;
            }

            // The target's view is found in order: the afflictions component's photonView, a
            // PhotonView component on the afflictions object, then the character's refs.view.
            PhotonView targetView = null;
            try
            {
                targetView = affl.photonView;
            }
            catch
            {
                // ignore
            }

            if (targetView == null)
            {
                try
                {
                    targetView = affl.GetComponent<PhotonView>();
                }
                catch
                {
                    // ignore
                }
            }

            if (targetView == null)
            {
                try
                {
                    targetView = target.refs != null ? target.refs.view : null;
                }
                catch
                {
                    // ignore
                }
            }

            if (targetView == null)
            {
                error = "目标没有 PhotonView";
                return false;
            }

            try
            {
                // Sent to all clients, so every copy of the target receives the same deltas.
                targetView.RPC("RPC_ApplyStatusesFromFloatArray", RpcTarget.All, new object[] { deltas });
                return true;
            }
            catch (Exception ex)
            {
                error = "状态 RPC 失败：" + ex.Message;
                return false;
            }
        }
    }
}
