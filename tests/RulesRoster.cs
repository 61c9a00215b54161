/*
 * Tests, against a shared in-process world, how the player roster derives each remote player's
 * Steam ID and how the favourites store loads, trims, repairs and matches its records. Each test
 * builds a RuleWorld, joins as actor 1, adds Photon players or favourite records, then forces
 * PlayerRoster.RefreshNow or Favorites.Init before asserting. Both PlayerRoster and Favorites keep
 * static state, which is why the class shares the InProcess collection and resets the favourites
 * loader through reflection before every load.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Xunit;
using PhotonPlayer = Photon.Realtime.Player;

namespace PeakTp.Tests
{
    /// <summary>Rules of Steam identity in the roster and of the favourites store.</summary>
    [Collection("InProcess")]
    public class RulesRoster
    {
        /// <summary>
        /// Base ID inside the accepted range; tests add small offsets so each source gives a
        /// distinct, recognisable value.
        /// </summary>
        private const ulong Steam = 76561198000000000UL;

        /// <summary>
        /// Single throws when the actor has no roster entry or more than one, so every lookup also
        /// asserts that the roster holds exactly one entry for that actor.
        /// </summary>
        private static ulong SteamIdOf(int actor)
        {
            return PlayerRoster.Entries.Single(e => e.ActorNumber == actor).SteamId;
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("1", true)]
        [InlineData("Windows", true)]
        [InlineData("2", true)]
        [InlineData("osx", true)]
        [InlineData("4", false)]
        [InlineData("xbox", false)]
        [InlineData("switch", false)]
        public void OnlyPcPlatformsGiveASteamIdentity(string platform, bool allowed)
        {
            using var world = new RuleWorld();
            world.Join(1, 1);
            PhotonPlayer player = world.AddPlayer(2, "Remote");
            // UserId carries Steam + 7 while the UserID property carries Steam + 2, so the
            // expected Steam + 2 shows that the property wins over the Photon user ID.
            player.UserId = (Steam + 7).ToString();
            player.CustomProperties["UserID"] = (Steam + 2).ToString();
            player.CustomProperties["PlatformFamily"] = platform;
            PlayerRoster.RefreshNow();
            // A refused platform yields 0 rather than falling back to another source, even though
            // a valid UserId is present.
            Assert.Equal(allowed ? Steam + 2 : 0UL, SteamIdOf(2));
        }

        [Fact]
        public void SteamIdIsReadFromUserIdPropertyThenSteamKeysThenUserIdAboveTheMinimum()
        {
            using var world = new RuleWorld();
            world.Join(1, 1);
            // One below the minimum gives 0 for actor 2, while actor 3 at exactly the minimum is
            // kept, so the bound is inclusive.
            world.AddPlayer(2, "BelowMinimum").CustomProperties["UserID"] = "76561197960265727";
            world.AddPlayer(3, "Minimum").CustomProperties["UserID"] = "76561197960265728";
            PhotonPlayer badFirst = world.AddPlayer(4, "BadFirst");
            // An unparsable UserID does not stop the search; the SteamID key is read next.
            badFirst.CustomProperties["UserID"] = "abc";
            badFirst.CustomProperties["SteamID"] = (Steam + 4).ToString();
            world.AddPlayer(5, "FromUserId").UserId = (Steam + 5).ToString();
            PhotonPlayer all = world.AddPlayer(6, "All");
            all.CustomProperties["UserID"] = (Steam + 6).ToString();
            // Lower-case key variants are read too, but the UserID property still outranks them.
            all.CustomProperties["steamid"] = (Steam + 60).ToString();
            all.UserId = (Steam + 61).ToString();
            PhotonPlayer keyBeatsUserId = world.AddPlayer(7, "KeyBeatsUserId");
            keyBeatsUserId.CustomProperties["steamId"] = (Steam + 7).ToString();
            // Actor 7's steamId key beats its Photon UserId.
            keyBeatsUserId.UserId = (Steam + 70).ToString();
            PlayerRoster.RefreshNow();

            Assert.Equal(0UL, SteamIdOf(2));
            Assert.Equal(76561197960265728UL, SteamIdOf(3));
            Assert.Equal(Steam + 4, SteamIdOf(4));
            Assert.Equal(Steam + 5, SteamIdOf(5));
            Assert.Equal(Steam + 6, SteamIdOf(6));
            Assert.Equal(Steam + 7, SteamIdOf(7));
        }

        /// <summary>Writes favorites.json in a new config folder and runs the once-per-process load again.</summary>
        private static string LoadFavorites(string json)
        {
            // Each load gets a fresh game folder, so files from earlier tests cannot leak in.
            string dir = HostRun.NewGame();
            BepInEx.Paths.ConfigPath = dir;
            string path = Path.Combine(dir, "com.github.jallaria.peaktp", "favorites.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json, Encoding.UTF8);
            foreach (string field in new[] { "_loaded", "_dirty" })
            {
                // Resetting the private loaded and dirty flags must come before Init; otherwise
                // the once-per-process guard skips the read. A renamed field makes GetField return
                // null and the test fail here.
                typeof(Favorites).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
            Favorites.Init();
            return path;
        }

        [Fact]
        public void LoadRebuildsMissingIdsKeepsTheFirstDuplicateAndDropsEmptyRecords()
        {
            using var world = new RuleWorld();
            LoadFavorites(@"{ ""Version"": 1, ""Favorites"": [
                { ""SteamId"": 76561198000000001, ""PhotonName"": ""A"" },
                { ""PhotonUserId"": ""eu:2"", ""PhotonName"": ""B"" },
                { ""PhotonName"": ""<b>Cee  Dee</b>"" },
                { },
                { ""Id"": ""photon-eu_2"", ""PhotonName"": ""Duplicate"" } ] }");

            // The Photon ID has its colon turned into an underscore, and the name-only record's ID
            // comes from the tag-stripped, lower-cased name with spaces as underscores. The empty
            // record is dropped, and the later duplicate photon-eu_2 is discarded.
            Assert.Equal(new[] { "steam-76561198000000001", "photon-eu_2", "name-cee_dee" }, Favorites.Records.Select(r => r.Id));
            // FindById returns "B", the first record with that ID, not "Duplicate".
            Assert.Equal("B", Favorites.FindById("photon-eu_2").PhotonName);
            // The stored name loses its markup tags and has its double space collapsed to one.
            Assert.Equal("Cee Dee", Favorites.Records[2].PhotonName);
        }

        [Fact]
        public void LoadKeepsTheNewestSeen500AndMarksTheFileForSaving()
        {
            using var world = new RuleWorld();
            // 501 records, one over the cap, and record 250 alone is dated 2020 while the rest are
            // 2024 plus i minutes, so it is the single oldest.
            var records = Enumerable.Range(0, 501).Select(i => new FavoriteRecord
            {
                Id = "photon-" + i,
                PhotonUserId = i.ToString(),
                LastSeenUtc = (i == 250 ? new DateTime(2020, 1, 1) : new DateTime(2024, 1, 1).AddMinutes(i)).ToString("o")
            });
            string path = LoadFavorites(JsonConvert.SerializeObject(new FavoritesFile { Version = 1, Favorites = records.ToList() }));

            Assert.Equal(500, Favorites.Records.Count);
            // Trimming goes by last-seen time, not list position: photon-250 is dropped and
            // photon-0, the oldest of the 2024 records, stays.
            Assert.Null(Favorites.FindById("photon-250"));
            Assert.NotNull(Favorites.FindById("photon-0"));
            Favorites.SaveNow();
            // After SaveNow the file on disk holds the trimmed 500 records.
            Assert.Equal(500, JsonConvert.DeserializeObject<FavoritesFile>(File.ReadAllText(path)).Favorites.Count);
        }

        [Fact]
        public void AnUnreadableFileIsMovedToBadAndLeavesNoFavorites()
        {
            using var world = new RuleWorld();
            // A record added before the load must be gone afterwards, so a failed parse clears the
            // list instead of keeping stale entries.
            Favorites.Records.Add(new FavoriteRecord { Id = "steam-1" });
            string path = LoadFavorites("{ not json");

            Assert.Empty(Favorites.Records);
            Assert.False(File.Exists(path));
            // The bad file keeps its exact original text under the .bad name.
            Assert.Equal("{ not json", File.ReadAllText(path + ".bad"));
        }

        [Fact]
        public void SeeingTheSteamIdMovesTheRecordIdToTheSteamForm()
        {
            using var world = new RuleWorld();
            var record = new FavoriteRecord { Id = "photon-u1", PhotonUserId = "u1", PhotonName = "Bob" };
            Favorites.Records.Add(record);
            // The record matches on PhotonUserId "u1"; once the Steam ID is seen, both the ID and
            // SteamId take the Steam form.
            Favorites.NoteSeen(new PlayerEntry { SteamId = Steam + 1, PhotonUserId = "u1", PhotonName = "Bob" });
            Assert.Equal("steam-76561198000000001", record.Id);
            Assert.Equal(Steam + 1, record.SteamId);
        }

        /// <summary>
        /// Rows in order: a case-insensitive name match with no IDs; the record's Steam name
        /// against the entry name; the entry has a user ID, so the name is ignored; differing user
        /// IDs; differing Steam IDs; a shared Steam ID wins over differing names; a shared user ID
        /// with empty names.
        /// </summary>
        [Theory]
        [InlineData(0UL, "", "Bob", "", 0UL, "", "BOB", true)]
        [InlineData(0UL, "", "", "Bobby", 0UL, "", "Bobby", true)]
        [InlineData(0UL, "", "Bob", "", 0UL, "u9", "Bob", false)]
        [InlineData(0UL, "x", "Ann", "", 0UL, "y", "Ann", false)]
        [InlineData(Steam + 1, "", "Ann", "", Steam + 2, "", "Ann", false)]
        [InlineData(Steam + 1, "", "Old", "", Steam + 1, "", "New", true)]
        [InlineData(0UL, "u", "", "", 0UL, "u", "", true)]
        public void RecordsMatchByIdsAndByNamesOnlyWhenBothSidesLackIds(
            ulong recordSteam, string recordUser, string recordName, string recordSteamName,
            ulong entrySteam, string entryUser, string entryName, bool match)
        {
            using var world = new RuleWorld();
            Favorites.Records.Add(new FavoriteRecord { Id = "r", SteamId = recordSteam, PhotonUserId = recordUser, PhotonName = recordName, SteamName = recordSteamName });
            Assert.Equal(match, Favorites.Contains(new PlayerEntry { SteamId = entrySteam, PhotonUserId = entryUser, PhotonName = entryName }));
        }
    }
}
