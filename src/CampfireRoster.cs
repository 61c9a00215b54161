using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakTp;

internal sealed class CampfireEntry
{
    internal string Key;
    internal Campfire Campfire;
    internal string Name;
    internal Vector3 Position;
    internal float Distance;
    internal bool Lit;
    internal string Detail;
}

internal static class CampfireRoster
{
    internal static readonly List<CampfireEntry> Entries = new();
    private static Campfire[] _cache = Array.Empty<Campfire>();
    private static float _nextScanAt = -1f;
    private static int _scanFrame = -1;

    internal static void Tick()
    {
        // Several callers in one frame trigger at most one scan check. Unscaled time keeps rescans
        // going while timeScale is 0.
        if (Time.frameCount == _scanFrame) return;
        _scanFrame = Time.frameCount;
        if (Time.unscaledTime >= _nextScanAt) Refresh();
    }

    internal static void RefreshNow()
    {
        _nextScanAt = -1f;
        Refresh();
    }

    internal static CampfireEntry Find(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        for (int i = 0; i < Entries.Count; i++)
            if (string.Equals(Entries[i].Key, key, StringComparison.Ordinal))
                return Entries[i];
        return null;
    }

    /// <summary>
    /// Tries Center() first and falls back to the transform raised 0.5 when Center() throws or
    /// gives a non-finite vector. Returns Vector3.zero when both fail, which Refresh reads as "skip
    /// this campfire".
    /// </summary>
    internal static Vector3 SafeCenter(Campfire campfire)
    {
        if (campfire == null) return Vector3.zero;
        try
        {
            Vector3 center = campfire.Center();
            if (PingMarker.IsFinite(center)) return center;
        }
        catch
        {
        }
        try { return campfire.transform.position + Vector3.up * 0.5f; }
        catch { return Vector3.zero; }
    }

    internal static Vector3 TeleportPosition(CampfireEntry entry, int ring)
    {
        if (entry == null) return Vector3.zero;
        Vector3 center = entry.Position + Vector3.up * 0.85f;
        if (ring <= 0) return center;
        // Steps by the golden angle (about 137.5°) and widens the radius by 0.45 per ring, so
        // successive spots don't line up. Ring 1: angle 2.40 rad, radius 1.00. Ring 2: angle 4.80
        // rad, radius 1.45. Ring 0 or below is the raised center itself.
        float angle = ring * 2.39996f;
        float radius = 0.55f + 0.45f * ring;
        return center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
    }

    private static void Refresh()
    {
        _nextScanAt = Time.unscaledTime + 3f;
        try { _cache = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None); }
        catch { _cache = Array.Empty<Campfire>(); }

        // Entries is rebuilt from new objects on every scan, so keep the Key and look it up again
        // with Find rather than holding an entry.
        Entries.Clear();
        Character self = Character.localCharacter;
        Vector3 selfPos = Vector3.zero;
        if (self != null)
        {
            try { selfPos = self.transform.position; }
            catch { }
        }

        for (int i = 0; i < _cache.Length; i++)
        {
            Campfire campfire = _cache[i];
            if (campfire == null) continue;
            Vector3 position = SafeCenter(campfire);
            if (position == Vector3.zero) continue;

            string rawName;
            try { rawName = campfire.GetName(); }
            catch { rawName = string.Empty; }
            if (string.IsNullOrEmpty(rawName)) rawName = "篝火";

            bool lit;
            try { lit = campfire.Lit; }
            catch { lit = false; }

            // With no local character every distance is 0, and the sort falls back to name order.
            float distance = self != null ? Vector3.Distance(selfPos, position) : 0f;
            CampfireEntry entry = new()
            {
                Key = "cf-" + SafeInstanceId(campfire),
                Campfire = campfire,
                Name = NameUtil.Clean(rawName),
                Position = position,
                Distance = distance,
                Lit = lit,
            };
            // "0" rounds to whole metres, e.g. 12.6 shows as 13.
            entry.Detail = "标记点 · " + (lit ? "燃烧中" : "熄灭") + " · " + distance.ToString("0") + "m";
            Entries.Add(entry);
        }

        Entries.Sort(Compare);
    }

    private static int Compare(CampfireEntry a, CampfireEntry b)
    {
        int cmp = a.Distance.CompareTo(b.Distance);
        return cmp != 0 ? cmp : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static string SafeInstanceId(Campfire campfire)
    {
        try { return campfire.GetInstanceID().ToString(); }
        catch { return "0"; }
    }
}
