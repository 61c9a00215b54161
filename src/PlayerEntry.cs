/*
 * One row of the player list. Other code fills it in, and it derives display text from its fields:
 * a name chosen by fallback order, status text and colour from the life-state flags, and ID
 * labels. MatchesQuery tests a search string against normalized names and labels, then against the
 * digits of the Steam and actor numbers. BuildKey makes the identity key from the Steam ID, then
 * the Photon user ID, then the normalized name. FallbackColor turns an ID string into a colour
 * that is the same on every call.
 */
using System.Globalization;
using UnityEngine;

namespace PeakTp
{
    /// <summary>
    /// 玩家列表里的一条记录（在线+已知离线）。
    /// 身份主键：steamId &gt; photonUserId &gt; normalized 名字。UI 展示/匹配都基于此。
    /// </summary>
    internal sealed class PlayerEntry
    {
        internal string Key = string.Empty;
        internal ulong SteamId;
        internal string PhotonUserId = string.Empty;
        internal string RawPhotonName = string.Empty;
        internal string PhotonName = string.Empty;
        internal string SteamName = string.Empty;
        internal bool NameMismatch;
        internal Character Character;
        internal Photon.Realtime.Player PhotonPlayer;
        /// <summary>
        /// -1 means no actor number. Every label in this class treats values of 0 or less as
        /// missing.
        /// </summary>
        internal int ActorNumber = -1;
        internal bool IsLocal;
        internal bool IsHost;
        internal bool IsDead;
        internal bool IsPassedOut;
        internal bool IsFullyPassedOut;
        internal bool HasCharacter;
        internal bool IsLoading;
        internal bool IsOfflineFavorite;
        internal float Distance;
        internal Vector3 Position;
        internal Color Color = Color.white;
        internal string ColorName = "未知";
        internal string Platform = "未知";
        internal string PlatformFamily = string.Empty;

        /// <summary>
        /// Fallback order is cleaned Photon name, then Steam name, then actor label, then a fixed
        /// unknown-player text.
        /// </summary>
        internal string DisplayName
        {
            get
            {
                if (PhotonName.Length > 0)
                {
                    return PhotonName;
                }
                if (SteamName.Length > 0)
                {
                    return SteamName;
                }
                if (ActorNumber > 0)
                {
                    return "玩家 #" + ActorNumber.ToString(CultureInfo.InvariantCulture);
                }
                return "未知玩家";
            }
        }

        internal string PreferredName
        {
            get
            {
                // A name mismatch forces DisplayName whatever the Steam preference is. A missing
                // config entry counts as off.
                if (NameMismatch)
                {
                    return DisplayName;
                }
                if (ModConfig.PreferSteamName != null && ModConfig.PreferSteamName.Value && SteamName.Length > 0)
                {
                    return SteamName;
                }
                return DisplayName;
            }
        }

        internal string StatusText
        {
            get
            {
                // Order decides priority: no character, then dead, then fully passed out, then
                // passed out. IsLoading is only looked at when there is no character.
                if (!HasCharacter)
                {
                    return IsLoading ? "加载中" : "无角色";
                }
                if (IsDead)
                {
                    return "死亡";
                }
                if (IsFullyPassedOut)
                {
                    return "昏迷";
                }
                if (IsPassedOut)
                {
                    return "倒地";
                }
                return "存活";
            }
        }

        internal Color StatusColor
        {
            get
            {
                if (!HasCharacter)
                {
                    return new Color(0.65f, 0.67f, 0.72f);
                }
                if (IsDead)
                {
                    return new Color(0.95f, 0.35f, 0.32f);
                }
                // Follows StatusText's order, but both passed-out states share one amber colour.
                if (IsFullyPassedOut || IsPassedOut)
                {
                    return new Color(0.98f, 0.70f, 0.26f);
                }
                return new Color(0.42f, 0.86f, 0.55f);
            }
        }

        internal string SteamIdText
        {
            get
            {
                return SteamId != 0 ? SteamId.ToString(CultureInfo.InvariantCulture) : "—";
            }
        }

        internal string ActorText
        {
            get
            {
                return ActorNumber > 0 ? "#" + ActorNumber.ToString(CultureInfo.InvariantCulture) : "#—";
            }
        }

        internal bool CanTeleport
        {
            get
            {
                return HasCharacter && Character != null;
            }
        }

        internal bool MatchesQuery(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }
            // The query is normalized the same way as the names, so case and formatting are
            // ignored. A query that normalizes to empty, such as "<b></b>", matches every entry.
            // Matching is by substring, so "ob" matches "Bob".
            string normalized = NameUtil.Normalize(query);
            if (normalized.Length == 0)
            {
                return true;
            }

            if (NameUtil.Normalize(DisplayName).IndexOf(normalized, System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (NameUtil.Normalize(RawPhotonName).IndexOf(normalized, System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (NameUtil.Normalize(SteamName).IndexOf(normalized, System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (NameUtil.Normalize(ColorName).IndexOf(normalized, System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            if (NameUtil.Normalize(Platform).IndexOf(normalized, System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            // 兼容直接搜索 SteamID64 / Actor 数字（Actor 可带 #，如列表所示）。
            string trimmed = query.Trim();
            if (SteamId != 0 && SteamId.ToString(CultureInfo.InvariantCulture).IndexOf(trimmed, System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            string actor = trimmed.Length > 1 && trimmed[0] == '#' ? trimmed.Substring(1) : trimmed;
            if (ActorNumber > 0 && ActorNumber.ToString(CultureInfo.InvariantCulture).IndexOf(actor, System.StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: steamId 0 and photonUserId "ab-c" give "photon-ab_c". With neither ID, a
        /// fallback of "&lt;b&gt;Bob Smith&lt;/b&gt;" becomes "bob smith" and then
        /// "name-bob_smith".
        /// </summary>
        internal static string BuildKey(ulong steamId, string photonUserId, string fallback)
        {
            if (steamId != 0)
            {
                return "steam-" + steamId.ToString(CultureInfo.InvariantCulture);
            }
            if (!string.IsNullOrWhiteSpace(photonUserId))
            {
                return "photon-" + SanitizeKey(photonUserId);
            }
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return "name-" + SanitizeKey(NameUtil.Normalize(fallback));
            }
            return "unknown";
        }

        /// <summary>
        /// char.IsLetterOrDigit accepts non-ASCII letters, so Chinese names keep their characters.
        /// Input made only of symbols ends up as "unknown".
        /// </summary>
        internal static string SanitizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unknown";
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder(value.Length);
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                builder.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            string sanitized = builder.ToString().Trim('_');
            return sanitized.Length > 0 ? sanitized : "unknown";
        }

        internal static Color FallbackColor(string id)
        {
            int hash = 0;
            if (!string.IsNullOrEmpty(id))
            {
                for (int index = 0; index < id.Length; index++)
                {
                    // The unchecked block lets the hash wrap around on overflow instead of
                    // throwing for long IDs.
                    hash = unchecked(hash * 31 + id[index]);
                }
            }
            // Casting to uint before the modulo maps negative hashes into 0..999, which sets the
            // hue. Saturation and value are fixed. Example: "a" hashes to 97, giving hue 0.097,
            // while a null or empty id gives hue 0.
            return Color.HSVToRGB(((uint)hash % 1000) / 1000f, 0.55f, 0.72f);
        }
    }
}
