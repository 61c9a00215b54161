using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakTp;

internal sealed class FavoriteRecord
{
    public string Id { get; set; }
    public ulong SteamId { get; set; }
    public string PhotonUserId { get; set; }
    public string PhotonName { get; set; }
    public string SteamName { get; set; }
    public string Note { get; set; }
    public string AddedUtc { get; set; }
    public string LastSeenUtc { get; set; }

    internal bool NameMismatch
    {
        get
        {
            // False unless both names are present.
            if (string.IsNullOrEmpty(PhotonName) || string.IsNullOrEmpty(SteamName)) return false;
            return !NameUtil.NamesEqual(PhotonName, SteamName);
        }
    }

    internal string DisplayName
    {
        get
        {
            string photon = NameUtil.Clean(PhotonName);
            if (photon.Length > 0) return photon;
            string steam = NameUtil.Clean(SteamName);
            return steam.Length > 0 ? steam : "未知玩家";
        }
    }

    internal FavoriteRecord Clone() => new()
    {
        Id = Id,
        SteamId = SteamId,
        PhotonUserId = PhotonUserId,
        PhotonName = PhotonName,
        SteamName = SteamName,
        Note = Note,
        AddedUtc = AddedUtc,
        LastSeenUtc = LastSeenUtc,
    };
}

internal sealed class FavoritesFile
{
    public int Version { get; set; }
    public List<FavoriteRecord> Favorites { get; set; }
}

internal static class Favorites
{
    internal static readonly List<FavoriteRecord> Records = new();

    private const int FileVersion = 1;
    private const int MaxRecords = 500;
    private const float SaveDelay = 3f;

    private static string _filePath;
    private static bool _loaded;
    private static bool _dirty;
    private static float _nextSaveAt = -1f;
    internal static event Action Changed;

    internal static string FilePath => _filePath ?? string.Empty;

    internal static void Init()
    {
        string dir = Path.Combine(Paths.ConfigPath, Plugin.Guid);
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { Plugin.LogWarning("无法创建收藏目录 " + dir + "：" + ex.Message); }
        _filePath = Path.Combine(dir, "favorites.json");
        Load();
    }

    internal static void Tick()
    {
        // _nextSaveAt stays -1 until something is marked dirty.
        if (_dirty && _nextSaveAt > 0f && Time.unscaledTime >= _nextSaveAt) SaveNow();
    }

    internal static bool Contains(PlayerEntry entry) => FindFor(entry) != null;

    internal static FavoriteRecord FindFor(PlayerEntry entry)
    {
        if (entry == null) return null;
        for (int i = 0; i < Records.Count; i++)
            if (Matches(Records[i], entry)) return Records[i];
        return null;
    }

    internal static FavoriteRecord FindById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        for (int i = 0; i < Records.Count; i++)
            if (string.Equals(Records[i].Id, id, StringComparison.Ordinal)) return Records[i];
        return null;
    }

    internal static bool Toggle(PlayerEntry entry)
    {
        if (entry == null) return false;
        FavoriteRecord existing = FindFor(entry);
        if (existing != null)
        {
            Remove(existing);
            return false;
        }

        Add(entry);
        return true;
    }

    internal static bool Remove(FavoriteRecord record)
    {
        if (record == null) return false;
        bool removed = Records.Remove(record);
        if (removed)
        {
            MarkDirty();
            RaiseChanged();
        }
        return removed;
    }

    internal static void Add(PlayerEntry entry)
    {
        if (entry == null) return;
        string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        FavoriteRecord record = new()
        {
            Id = BuildId(entry),
            SteamId = entry.SteamId,
            PhotonUserId = entry.PhotonUserId ?? string.Empty,
            PhotonName = entry.PhotonName.Length > 0 ? entry.PhotonName : NameUtil.Clean(entry.RawPhotonName),
            SteamName = entry.SteamName ?? string.Empty,
            Note = string.Empty,
            AddedUtc = now,
            LastSeenUtc = now,
        };

        // Drops any record with the same Id before appending, so Ids stay unique in Records.
        for (int i = Records.Count - 1; i >= 0; i--)
            if (string.Equals(Records[i].Id, record.Id, StringComparison.Ordinal))
                Records.RemoveAt(i);
        Records.Add(record);
        Trim();
        MarkDirty();
        RaiseChanged();
    }

    internal static void NoteSeen(PlayerEntry entry)
    {
        if (entry == null) return;
        FavoriteRecord record = FindFor(entry);
        if (record == null) return;

        bool changed = false;
        // Once a Steam id becomes known, the Id moves to the steam- form, matching what
        // BuildRecordId would give it, unless another record already holds that Id.
        if (record.SteamId == 0 && entry.SteamId != 0)
        {
            record.SteamId = entry.SteamId;
            string preferred = "steam-" + entry.SteamId.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(record.Id, preferred, StringComparison.Ordinal) && FindById(preferred) == null)
            {
                record.Id = preferred;
                changed = true;
            }
        }
        if (!string.IsNullOrEmpty(entry.PhotonUserId) &&
            !string.Equals(record.PhotonUserId, entry.PhotonUserId, StringComparison.Ordinal))
        {
            record.PhotonUserId = entry.PhotonUserId;
            changed = true;
        }
        if (entry.PhotonName.Length > 0 &&
            !string.Equals(NameUtil.Clean(record.PhotonName), entry.PhotonName, StringComparison.Ordinal))
        {
            record.PhotonName = entry.PhotonName;
            changed = true;
        }
        if (entry.SteamName.Length > 0 &&
            !string.Equals(NameUtil.Clean(record.SteamName), entry.SteamName, StringComparison.Ordinal))
        {
            record.SteamName = entry.SteamName;
            changed = true;
        }

        if (changed || string.IsNullOrEmpty(record.LastSeenUtc) ||
            (DateTime.UtcNow - ParseUtc(record.LastSeenUtc)).TotalSeconds > 60.0)
        {
            record.LastSeenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            MarkDirty();
        }
    }

    internal static void SaveNow()
    {
        if (!_dirty || string.IsNullOrEmpty(_filePath)) return;
        _dirty = false;
        _nextSaveAt = -1f;
        try
        {
            FavoritesFile file = new() { Version = FileVersion, Favorites = new List<FavoriteRecord>() };
            // Clones are serialized, not the live records.
            for (int i = 0; i < Records.Count; i++) file.Favorites.Add(Records[i].Clone());
            string json = JsonConvert.SerializeObject(file, Formatting.Indented);
            // Writes to a temp file first and then swaps it in, so a failed write leaves the
            // previous favorites file in place. When Replace fails, it falls back to
            // copy-then-delete.
            string tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            if (File.Exists(_filePath))
            {
                try { File.Replace(tmp, _filePath, null); }
                catch
                {
                    File.Copy(tmp, _filePath, true);
                    File.Delete(tmp);
                }
            }
            else File.Move(tmp, _filePath);
        }
        catch (Exception ex)
        {
            _dirty = true;
            _nextSaveAt = Time.unscaledTime + 10f;
            Plugin.LogWarning("保存收藏失败：" + ex.Message);
        }
    }

    private static void Load()
    {
        // Runs once per process. A missing file leaves Records untouched and returns without
        // raising Changed. The same happens when the file has no Favorites list.
        if (_loaded) return;
        _loaded = true;
        if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath)) return;
        try
        {
            FavoritesFile file = JsonConvert.DeserializeObject<FavoritesFile>(
                File.ReadAllText(_filePath, Encoding.UTF8));
            if (file?.Favorites == null) return;
            Records.Clear();
            HashSet<string> ids = new(StringComparer.Ordinal);
            for (int i = 0; i < file.Favorites.Count; i++)
            {
                FavoriteRecord record = file.Favorites[i];
                if (record == null) continue;
                record.PhotonName = NameUtil.Clean(record.PhotonName);
                record.SteamName = NameUtil.Clean(record.SteamName);
                // Old records without an Id get one from their fields. A record with nothing to
                // build an Id from is dropped. Of two records sharing an Id, the first one in the
                // file wins.
                if (string.IsNullOrEmpty(record.Id)) record.Id = BuildRecordId(record);
                if (string.IsNullOrEmpty(record.Id) || !ids.Add(record.Id)) continue;
                if (string.IsNullOrEmpty(record.AddedUtc))
                    record.AddedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                Records.Add(record);
            }
            Trim();
        }
        catch (Exception ex)
        {
            Plugin.LogWarning("读取收藏失败，已备份旧文件：" + ex.Message);
            // An unreadable file is moved aside to .bad, replacing any earlier .bad. The next save
            // then starts a new file instead of overwriting the only copy.
            try
            {
                string bad = _filePath + ".bad";
                if (File.Exists(bad)) File.Delete(bad);
                File.Move(_filePath, bad);
            }
            catch { }
            Records.Clear();
        }
        RaiseChanged();
    }

    private static string BuildRecordId(FavoriteRecord record)
    {
        // Precedence is Steam id, then Photon user id, then name. Returns empty when none is
        // present, e.g. SteamId 0, no user id and no names.
        if (record.SteamId != 0) return "steam-" + record.SteamId.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(record.PhotonUserId))
            return "photon-" + PlayerEntry.SanitizeKey(record.PhotonUserId);
        string name = !string.IsNullOrEmpty(record.PhotonName) ? record.PhotonName : record.SteamName;
        return string.IsNullOrEmpty(name) ? string.Empty : "name-" + PlayerEntry.SanitizeKey(NameUtil.Normalize(name));
    }

    private static string BuildId(PlayerEntry entry)
    {
        string key = PlayerEntry.BuildKey(entry.SteamId, entry.PhotonUserId, entry.PhotonName);
        // BuildKey returns "unknown" when it has nothing usable. In that case the Id falls back to
        // the display name.
        if (key == "unknown")
            key = "name-" + PlayerEntry.SanitizeKey(NameUtil.Normalize(entry.DisplayName));
        return key;
    }

    private static bool Matches(FavoriteRecord record, PlayerEntry entry)
    {
        // A zero Steam id or empty Photon user id never counts as a match. Names are compared only
        // when both sides lack both ids. The entry's Photon name is also checked against the
        // stored Steam name.
        if (record.SteamId != 0 && entry.SteamId != 0 && record.SteamId == entry.SteamId) return true;
        if (!string.IsNullOrEmpty(record.PhotonUserId) && !string.IsNullOrEmpty(entry.PhotonUserId) &&
            string.Equals(record.PhotonUserId, entry.PhotonUserId, StringComparison.Ordinal)) return true;
        return record.SteamId == 0 && string.IsNullOrEmpty(record.PhotonUserId) &&
               entry.SteamId == 0 && string.IsNullOrEmpty(entry.PhotonUserId) &&
               (NameUtil.NamesEqual(record.PhotonName, entry.PhotonName) ||
                NameUtil.NamesEqual(record.SteamName, entry.PhotonName));
    }

    private static void Trim()
    {
        if (Records.Count <= MaxRecords) return;
        // Reorders Records newest-seen first and keeps 500. Unparsable or missing dates become
        // DateTime.MinValue and are cut first.
        Records.Sort((a, b) => ParseUtc(b.LastSeenUtc).CompareTo(ParseUtc(a.LastSeenUtc)));
        Records.RemoveRange(MaxRecords, Records.Count - MaxRecords);
        MarkDirty();
    }

    private static DateTime ParseUtc(string value)
    {
        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTime parsed)
            ? parsed
            : DateTime.MinValue;
    }

    private static void MarkDirty()
    {
        _dirty = true;
        // Every change pushes the save 3 seconds further out, so a burst of edits gives one write.
        _nextSaveAt = Time.unscaledTime + SaveDelay;
    }

    private static void RaiseChanged()
    {
        // Copies the delegate before the null check. A throwing handler is logged, so it can't
        // abort the add/remove that raised it.
        Action handler = Changed;
        if (handler == null) return;
        try { handler(); }
        catch (Exception ex) { Plugin.LogWarning("收藏变更回调异常：" + ex.Message); }
    }
}
