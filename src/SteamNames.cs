/*
 * Looks up Steam persona names by Steam ID and caches them for the roster. GetPersona answers from
 * a per-ID cache and calls ReadPersona on a miss or an expired entry. A found name is kept for 120
 * seconds and an empty result for 20 seconds. ReadPersona shares one retry gate across all IDs: it
 * stops querying for 10 seconds after finding Steam not running, and for 30 seconds after an
 * exception. Clear, called by the roster on a room change, drops the cache, the local name and the
 * gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakTp
{
    /// <summary>
    /// 通过 Steam 查询玩家昵称（避免 Steam 改名后仍显示旧 Photon 昵称）。
    /// </summary>
    internal static class SteamNames
    {
        private sealed class CacheEntry
        {
            public string Name;
            public float ExpiresAt;
        }

        private static readonly Dictionary<ulong, CacheEntry> Cache = new Dictionary<ulong, CacheEntry>();
        private static string _localName = string.Empty;
        private static float _localExpiresAt;
        private static float _nextRetryAt;

        internal static string LocalPersonaName
        {
            get
            {
                // The local name is re-read at most once per 60 seconds. The expiry is set before
                // the query, so a failure is not retried on every call. If Steam is not running,
                // the previous name is kept.
                if (Time.unscaledTime < _localExpiresAt)
                {
                    return _localName;
                }

                _localExpiresAt = Time.unscaledTime + 60f;
                try
                {
                    if (Steamworks.SteamAPI.IsSteamRunning())
                    {
                        _localName = NameUtil.Clean(Steamworks.SteamFriends.GetPersonaName());
                    }
                }
                catch (Exception ex)
                {
                    _localName = string.Empty;
                    Plugin.LogWarning("[Steam] 读取本机昵称失败：" + ex.Message);
                }

                return _localName;
            }
        }

        internal static string GetPersona(ulong steamId, bool forceRefresh = false)
        {
            if (steamId == 0UL)
            {
                return string.Empty;
            }

            CacheEntry cached;
            // forceRefresh skips the cache but still respects ReadPersona's retry gate, so a
            // forced call can still return an empty name.
            if (!forceRefresh && Cache.TryGetValue(steamId, out cached) && Time.unscaledTime < cached.ExpiresAt)
            {
                return cached.Name;
            }

            string name = ReadPersona(steamId);
            // Empty results are cached too, so during the retry gate each ID is asked again after
            // 20 seconds instead of on every call.
            Cache[steamId] = new CacheEntry
            {
                Name = name,
                // 拿到名字缓存久一点；还拿不到就短一点，留出重试机会
                ExpiresAt = Time.unscaledTime + (name.Length > 0 ? 120f : 20f)
            };
            return name;
        }

        internal static void Clear()
        {
            // Resetting the expiry times to 0 makes the next read of each value go to Steam again.
            Cache.Clear();
            _localName = string.Empty;
            _localExpiresAt = 0f;
            _nextRetryAt = 0f;
        }

        private static string ReadPersona(ulong steamId)
        {
            // 出错或 Steam 未运行后的等待期内不再查询
            if (Time.unscaledTime < _nextRetryAt)
            {
                return string.Empty;
            }

            try
            {
                if (!Steamworks.SteamAPI.IsSteamRunning())
                {
                    _nextRetryAt = Time.unscaledTime + 10f;
                    return string.Empty;
                }

                Steamworks.CSteamID id = new Steamworks.CSteamID(steamId);
                string name = Steamworks.SteamFriends.GetFriendPersonaName(id);
                // If the first read is only a placeholder, user information is requested and the
                // name is read once more. The request completes asynchronously, so the second read
                // may still be a placeholder; that case returns an empty name, and the short cache
                // lifetime allows a later retry.
                if (NameUtil.IsPlaceholderName(name, steamId))
                {
                    Steamworks.SteamFriends.RequestUserInformation(id, true);
                    name = Steamworks.SteamFriends.GetFriendPersonaName(id);
                }

                if (NameUtil.IsPlaceholderName(name, steamId))
                {
                    return string.Empty;
                }

                return NameUtil.Clean(name);
            }
            catch (Exception ex)
            {
                // 出错后拉长重试间隔，避免持续刷错误
                _nextRetryAt = Time.unscaledTime + 30f;
                Plugin.LogWarning("[Steam] 查询昵称失败（" + steamId + "）：" + ex.Message);
                return string.Empty;
            }
        }
    }
}
