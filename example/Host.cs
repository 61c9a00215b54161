/*
 * Drives a simulated game session from a text script. Run reads the script a line at a time,
 * strips comments, splits each line into words with Tokenize and hands them to Execute, which maps
 * the first word to one command. The constructor sends the plugin's log, every RPC, Unity debug
 * output and frame exceptions to Print, so the transcript interleaves them with what the commands
 * print. Commands build the world (room, Photon players, characters, campfires, boxes, items),
 * load the plugin, feed it keys and GUI events, and advance EngineLoop frames. The two actor-keyed
 * dictionaries tie later commands such as leave, item, ping and show back to what player created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: plays the mod loader, the game world and the player from a script, one
    /// command a line (see README.md). Everything the plugin logs and every RPC is printed as it
    /// happens, with what the commands print.
    /// </summary>
    internal sealed class Host
    {
        private readonly TextWriter _out;
        private readonly string _gameDir;
        /// <summary>
        /// Only real Photon players go in here, never bots, so that a later room command can seat
        /// them again in the new room.
        /// </summary>
        private readonly Dictionary<int, Photon.Realtime.Player> _players = new Dictionary<int, Photon.Realtime.Player>();
        /// <summary>
        /// Every character that was created, bots included, keyed by actor number; item, ping by
        /// and show index this directly, so an actor with no entry makes the line fail with
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<int, Character> _characters = new Dictionary<int, Character>();

        internal Host(string gameDir, TextWriter output)
        {
            _gameDir = gameDir;
            _out = output;
            // With every sink pointed at Print, which flushes each line, log messages, RPCs and
            // command output come out in the order they happen.
            ManualLogSource.Sink = Print;
            PhotonNetwork.RpcLog = Print;
            UnityEngine.Debug.Sink = Print;
            EngineLoop.ExceptionLog = message => Print("[Exception] " + message);
            // The config folder is derived from the game folder, e.g. a game folder /g gives
            // /g/BepInEx/config; PrintFile reads the plugin's files from there.
            Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
            // Steam starts out running; the script turns it off with steam off.
            SteamAPI.Running = true;

            // The game is running: its pause menu and cursor handling exist before any plugin loads.
            new GameObject("GUIManager").AddComponent<GUIManager>();
            new GameObject("CursorHandler").AddComponent<CursorHandler>();
        }

        internal void Run(TextReader script)
        {
            string line;
            int number = 0;
            while ((line = script.ReadLine()) != null)
            {
                // Blank and comment-only lines are counted too, so the number in an error message
                // matches the script line.
                number++;
                // `#` starts a comment at the start of a line or after a space, so names such as
                // <color=#00ff00> stay whole.
                int hash = line.TrimStart().StartsWith("#", StringComparison.Ordinal) ? 0 : line.IndexOf(" #", StringComparison.Ordinal);
                // For `player 2 Bob #note`, hash is the index of ` #` and text becomes `player 2
                // Bob`; a line starting with `#` gives hash 0 and an empty text; with no ` #`,
                // IndexOf gives -1 and the whole line is kept.
                string text = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                // Any exception, such as a missing argument (args[n] out of range) or a bad
                // number, fails only this line and the script goes on with the next one.
                try
                {
                    Execute(Tokenize(text));
                }
                catch (Exception ex)
                {
                    Print("error: line " + number + ": " + ex.Message);
                }
            }
        }

        private void Print(string text)
        {
            _out.WriteLine(text);
            // Flushing on every line means all output produced before an exception or an abrupt
            // exit has already been written.
            _out.Flush();
        }

        private void Execute(List<string> args)
        {
            string command = args[0];
            switch (command)
            {
                case "room":
                    // room NAME [REGION]: the region defaults to eu.
                    JoinRoom(args[1], args.Count > 2 ? args[2] : "eu");
                    break;
                case "offline":
                    // With no room, AddPlayer only remembers players, and the next room command
                    // starts with master 0.
                    PhotonNetwork.CurrentRoom = null;
                    break;
                case "player":
                    AddPlayer(args);
                    break;
                case "leave":
                    Leave(ParseInt(args[1]));
                    break;
                case "master":
                    // This needs a current room: after offline the property access throws and the
                    // line is reported as an error.
                    PhotonNetwork.CurrentRoom.MasterClientId = ParseInt(args[1]);
                    break;
                case "steam":
                    // Any word other than exactly on, including ON, turns Steam off, because the
                    // comparison is ordinal.
                    SteamAPI.Running = args[1] == "on";
                    break;
                case "persona":
                    // The words after the id are joined with single spaces, so persona 7 Ann Lee
                    // gives the name Ann Lee.
                    SetPersona(ulong.Parse(args[1], CultureInfo.InvariantCulture), string.Join(" ", args.Skip(2)));
                    break;
                case "campfire":
                    AddCampfire(args);
                    break;
                case "box":
                    Physics.AddBox(ParseVector(args[1]), ParseVector(args[2]));
                    break;
                case "item":
                    // The slot must fit in a byte (0-255) and the id in a ushort (0-65535), or
                    // Parse throws OverflowException.
                    GiveItem(ParseInt(args[1]), byte.Parse(args[2], CultureInfo.InvariantCulture), ushort.Parse(args[3], CultureInfo.InvariantCulture));
                    break;
                case "load":
                    // Adding the plugin component to a new GameObject is what loads it; running
                    // load twice gives two separate plugin components.
                    new GameObject("BepInEx_Manager").AddComponent<PeakTp.Plugin>();
                    break;
                case "key":
                    // Key names are matched case-insensitively against Unity's KeyCode, so key
                    // escape and key Escape are the same.
                    PressKey((KeyCode)Enum.Parse(typeof(KeyCode), args[1], true));
                    break;
                case "type":
                    TypeText(string.Join(" ", args.Skip(1)));
                    break;
                case "click":
                    Click(args);
                    break;
                case "drag":
                    // The ctrl word may come anywhere after the two points.
                    Drag(ParseVector2(args[1]), ParseVector2(args[2]), args.Contains("ctrl"));
                    break;
                case "ping":
                    Ping(args);
                    break;
                case "frames":
                    RunFrames(ParseInt(args[1]));
                    break;
                case "wait":
                    // Seconds become whole frames, rounding up: if FrameSeconds were 0.02, wait
                    // 0.05 would run ceil(2.5) = 3 frames, and wait 0 runs none.
                    RunFrames((int)Math.Ceiling(float.Parse(args[1], CultureInfo.InvariantCulture) / EngineLoop.FrameSeconds));
                    break;
                case "screen":
                    PrintScreen();
                    break;
                case "show":
                    Show(ParseInt(args[1]));
                    break;
                case "file":
                    PrintFile(args[1]);
                    break;
                case "quit":
                    EngineLoop.Quit();
                    // PatchesLeft runs after EngineLoop.Quit, so the count shows how many methods
                    // still carry a patch under the plugin's id once shutdown has run.
                    Print("quit: " + PatchesLeft() + " methods still patched by " + PeakTp.Plugin.Guid);
                    break;
                default:
                    // Run catches this and prints it as an error for the line.
                    throw new ArgumentException("unknown command '" + command + "'");
            }
        }

        private void JoinRoom(string name, string region)
        {
            // Players already known join the new room with the local client.
            Room previous = PhotonNetwork.CurrentRoom;
            // The master id carries over from the previous room, or is 0 when there was none; the
            // master command or a player's master flag changes it later.
            var room = new Room(name) { MasterClientId = previous != null ? previous.MasterClientId : 0 };
            foreach (Photon.Realtime.Player player in _players.Values)
            {
                // Indexing by actor number means each actor appears at most once in the room.
                room.Players[player.ActorNumber] = player;
            }
            PhotonNetwork.CurrentRoom = room;
            PhotonNetwork.CloudRegion = region;
        }

        private void AddPlayer(List<string> args)
        {
            int actor = ParseInt(args[1]);
            var player = new Photon.Realtime.Player(actor, args[2]);
            var flags = new HashSet<string>(args.Skip(3).Where(a => !a.Contains('=')));
            // The words after the name are bare flags or key=value options, e.g. `at=1,2,3
            // color=1,0,0 local master`. The value is everything after the first '=', so commas
            // stay, and the same key given twice makes ToDictionary throw and fails the line.
            var options = args.Skip(3).Where(a => a.Contains('=')).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));

            if (options.TryGetValue("userid", out string userId))
            {
                player.UserId = userId;
            }
            if (options.TryGetValue("steam", out string steam))
            {
                // steam=ID is stored in the UserID custom property, which SetPersona compares with
                // a persona's Steam id.
                player.CustomProperties["UserID"] = steam;
            }
            if (options.TryGetValue("platform", out string platform))
            {
                player.CustomProperties["PlatformFamily"] = platform;
            }
            player.IsInactive = flags.Contains("inactive");
            // A bot is no Photon player: the master's client runs its character.
            bool bot = flags.Contains("bot");
            if (!bot)
            {
                // Leaving bots out of _players keeps them out of any room a later room command
                // opens.
                _players[actor] = player;
            }
            // With no room, the player is only remembered and joins when a room is opened later;
            // the master flag then has no effect.
            if (!bot && PhotonNetwork.CurrentRoom != null)
            {
                PhotonNetwork.CurrentRoom.Players[actor] = player;
                if (flags.Contains("master"))
                {
                    PhotonNetwork.CurrentRoom.MasterClientId = actor;
                }
            }
            if (flags.Contains("local"))
            {
                PhotonNetwork.LocalPlayer = player;
            }
            if (flags.Contains("nochar"))
            {
                // A player made with nochar is in the room but has no entry in _characters, so
                // item, show and ping by for this actor fail.
                return;
            }

            var go = new GameObject("Character " + args[2]);
            PhotonView view = go.AddComponent<PhotonView>();
            // A bot's view goes to whatever PhotonNetwork.MasterClient returns at this moment; a
            // later master command does not change it.
            view.Owner = bot ? PhotonNetwork.MasterClient : player;
            go.AddComponent<CharacterInput>();
            Character character = go.AddComponent<Character>();
            character.characterName = args[2];
            character.isBot = bot;
            // The three flags are independent; Show prints only the first of dead, out and down
            // that is set.
            character.data.dead = flags.Contains("dead");
            character.data.passedOut = flags.Contains("down");
            character.data.fullyPassedOut = flags.Contains("out");
            character.refs.view = view;
            character.refs.afflictions = go.AddComponent<CharacterAfflictions>();
            character.refs.ragdoll = go.AddComponent<CharacterRagdoll>();
            character.refs.customization = go.AddComponent<CharacterCustomization>();
            go.AddComponent<Rigidbody>();
            if (!character.isBot)
            {
                // Only non-bots get a Player component, so Show lists no items for a bot and
                // GiveItem on a bot fails on a null player.
                character.player = go.AddComponent<global::Player>();
            }
            // Every character gets a PointPinger, which Ping sends its RPC through.
            go.AddComponent<PointPinger>().character = character;
            if (options.TryGetValue("color", out string color))
            {
                Vector3 c = ParseVector(color);
                // color=R,G,B takes floats, e.g. color=1,0.5,0 gives orange with alpha 1.
                character.refs.customization.PlayerColor = new Color(c.x, c.y, c.z);
            }
            if (options.TryGetValue("at", out string at))
            {
                go.transform.position = ParseVector(at);
            }
            if (options.TryGetValue("facing", out string facing))
            {
                go.transform.forward = ParseVector(facing);
            }
            if (options.TryGetValue("status", out string status))
            {
                float[] values = status.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                // Values fill currentStatuses from index 0: extra values are dropped and the rest
                // keep their values, e.g. status=0.5,0.2 sets only the first two.
                Array.Copy(values, character.refs.afflictions.currentStatuses, Math.Min(values.Length, character.refs.afflictions.currentStatuses.Length));
            }
            if (flags.Contains("local"))
            {
                Character.localCharacter = character;
            }
            // A second player with the same actor number replaces this entry, while the earlier
            // character's GameObject stays in the scene.
            _characters[actor] = character;
        }

        private void Leave(int actor)
        {
            if (PhotonNetwork.CurrentRoom != null)
            {
                // An actor that is unknown in any of the three places is simply skipped there, so
                // leave never fails on an unknown number.
                PhotonNetwork.CurrentRoom.Players.Remove(actor);
            }
            _players.Remove(actor);
            if (_characters.TryGetValue(actor, out Character character))
            {
                UnityEngine.Object.Destroy(character.gameObject);
                _characters.Remove(actor);
            }
        }

        private void SetPersona(ulong steamId, string name)
        {
            // Every persona is stored by Steam id; it also becomes the local persona only when the
            // id matches the local player's UserID property.
            SteamFriends.Personas[steamId] = name;
            Photon.Realtime.Player local = PhotonNetwork.LocalPlayer;
            // The ids are compared as text, e.g. a local player made with steam=7 and persona 7
            // Ann makes Ann the local persona.
            if (local != null && local.CustomProperties.TryGetValue("UserID", out object id) && id.ToString() == steamId.ToString(CultureInfo.InvariantCulture))
            {
                SteamFriends.LocalPersona = name;
            }
        }

        private void AddCampfire(List<string> args)
        {
            var go = new GameObject(args[1]);
            go.transform.position = ParseVector(args[2]);
            // The word lit may appear anywhere after the name.
            go.AddComponent<Campfire>().Lit = args.Contains("lit");
        }

        private void GiveItem(int actor, byte slot, ushort itemId)
        {
            // The slot gets a new Item with this id and instance data with a fresh Guid, replacing
            // whatever it held.
            ItemSlot target = _characters[actor].player.GetItemSlot(slot);
            target.prefab = new Item { itemID = itemId };
            target.data = new ItemInstanceData { guid = Guid.NewGuid() };
        }

        private void PressKey(KeyCode key)
        {
            // The key reaches both input paths: Input.PressThisFrame for code that polls keys,
            // such as CharacterInput.Sample, and a queued KeyDown event for GUI code; then a
            // single frame runs.
            Input.PressThisFrame(key);
            EngineLoop.QueueEvent(new Event { type = EventType.KeyDown, keyCode = key });
            EngineLoop.Frame();
        }

        private void TypeText(string text)
        {
            foreach (char c in text)
            {
                // Each character is its own KeyDown event without a key code, all delivered in one
                // frame; because the words were joined with single spaces, runs of spaces survive
                // only inside quotes.
                EngineLoop.QueueEvent(new Event { type = EventType.KeyDown, character = c });
            }
            EngineLoop.Frame();
        }

        private void Click(List<string> args)
        {
            bool ctrl = args.Contains("ctrl");
            bool shift = args.Contains("shift");
            // ctrl and shift are taken out wherever they appear, so click ctrl OK and click OK
            // ctrl are the same.
            List<string> rest = args.Skip(1).Where(a => a != "ctrl" && a != "shift").ToList();
            Vector2 point;
            // A single X,Y word is a screen point; anything else names a control by its text.
            if (rest.Count == 1 && TryParseVector2(rest[0], out point))
            {
                ClickAt(point, ctrl, shift);
                return;
            }
            int index = 1;
            // A trailing number picks among controls with the same text, counted from 1, but only
            // when other words come before it: click 2 looks for a control labelled 2, and click
            // OK 2 picks the second OK.
            if (rest.Count > 1 && int.TryParse(rest[rest.Count - 1], out int n))
            {
                index = n;
                rest.RemoveAt(rest.Count - 1);
            }
            string text = string.Join(" ", rest);
            // Matching is exact and case-sensitive against the controls recorded in the last drawn
            // frame.
            GUIControlRecord[] matches = GUIState.LastFrame.Where(r => r.Text == text).ToArray();
            if (matches.Length < index)
            {
                throw new ArgumentException("no control '" + text + "' (" + index + ") on screen");
            }
            // The click lands on the centre of the chosen control's rect, e.g. index 2 uses
            // matches[1].
            ClickAt(matches[index - 1].Rect.center, ctrl, shift);
        }

        private void ClickAt(Vector2 point, bool ctrl, bool shift)
        {
            EngineLoop.QueueEvent(Mouse(EventType.MouseDown, point, ctrl, shift));
            EngineLoop.QueueEvent(Mouse(EventType.MouseUp, point, ctrl, shift));
            // Down and up are queued together and delivered in a single frame.
            EngineLoop.Frame();
        }

        private void Drag(Vector2 from, Vector2 to, bool ctrl)
        {
            EngineLoop.QueueEvent(Mouse(EventType.MouseDown, from, ctrl, false));
            // One drag event goes to the midpoint, e.g. from 0,0 to 100,40 passes 50,20, then one
            // to the end point before release; shift is never set while dragging.
            EngineLoop.QueueEvent(Mouse(EventType.MouseDrag, new Vector2((from.x + to.x) / 2f, (from.y + to.y) / 2f), ctrl, false));
            EngineLoop.QueueEvent(Mouse(EventType.MouseDrag, to, ctrl, false));
            EngineLoop.QueueEvent(Mouse(EventType.MouseUp, to, ctrl, false));
            EngineLoop.Frame();
        }

        private static Event Mouse(EventType type, Vector2 point, bool ctrl, bool shift)
        {
            // button 0 is the left mouse button in Unity's Event.
            return new Event { type = type, mousePosition = point, button = 0, control = ctrl, shift = shift };
        }

        private void Ping(List<string> args)
        {
            Vector3 point = ParseVector(args[1]);
            // The normal is the second word unless that word is by; without one it points straight
            // up.
            Vector3 normal = args.Count > 2 && args[2] != "by" ? ParseVector(args[2]) : Vector3.up;
            int by = args.IndexOf("by");
            // by is searched from index 0, where the word ping sits, so a found by is always above
            // 0; with neither by nor a local character the line fails.
            Character pinger = by > 0 ? _characters[ParseInt(args[by + 1])] : Character.localCharacter;
            // As the game does, the ping goes to every client as an RPC.
            pinger.GetComponent<PointPinger>().photonView.RPC("ReceivePoint_Rpc", RpcTarget.All, point, normal);
            EngineLoop.Frame();
        }

        private static int PatchesLeft()
        {
            // Counts the methods Harmony reports as patched that still have the plugin's Guid
            // among their patch owners; 0 means all of them were removed.
            return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(PeakTp.Plugin.Guid));
        }

        private static void RunFrames(int count)
        {
            // A count of zero or below runs no frames.
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Frame();
            }
        }

        private void PrintScreen()
        {
            Print("screen: cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden"));
            foreach (GUIControlRecord record in GUIState.LastFrame)
            {
                // Each control prints its kind, rect and quoted text; on or off appear only for
                // toggles, and disabled only when set.
                Print("screen: " + record.Kind + " " + record.Rect + " \"" + record.Text + "\""
                    + (record.Kind == "toggle" ? (record.On ? " on" : " off") : string.Empty)
                    + (record.Disabled ? " disabled" : string.Empty));
            }
        }

        private void Show(int actor)
        {
            Character c = _characters[actor];
            if (c == null)
            {
                Print("show: " + actor + " has no character");
                return;
            }
            // Only one state is printed, tested in the order dead, out, down, so a character with
            // both dead and down set prints dead.
            string state = c.data.dead ? "dead" : c.data.fullyPassedOut ? "out" : c.data.passedOut ? "down" : "alive";
            var items = new List<string>();
            if (c.player != null)
            {
                // Only these five slots are read, so an item in any other slot never appears under
                // items.
                foreach (byte slot in new byte[] { 0, 1, 2, 3, 250 })
                {
                    ItemSlot s = c.player.GetItemSlot(slot);
                    if (!s.IsEmpty())
                    {
                        items.Add(slot + ":" + s.prefab.itemID);
                    }
                }
            }
            float[] statuses = c.refs.afflictions.currentStatuses;
            // Statuses print with at most two decimals, e.g. 0.5 as 0.5 and 0.333 as 0.33;
            // candoinput and input are added only for the local character.
            Print("show: " + actor + " " + c.characterName + " at " + c.transform.position + " " + state
                + " statuses=" + string.Join(",", statuses.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)))
                + " items=" + (items.Count > 0 ? string.Join(",", items) : "none")
                + " stuck=" + (c.IsStuck() ? "yes" : "no")
                + (c.IsLocal ? " candoinput=" + (c.CanDoInput() ? "yes" : "no") + " input=" + SampledInput(c) : string.Empty));
        }

        /// <summary>What the game sampled in the last frame: the movement and the pressed actions.</summary>
        private static string SampledInput(Character c)
        {
            CharacterInput input = c.GetComponent<CharacterInput>();
            var pressed = new List<string>();
            // Names come out in this fixed order whatever the press order, e.g. move,jump, and
            // none when nothing was sampled.
            if (input.movementInput.sqrMagnitude > 0f) pressed.Add("move");
            if (input.jumpWasPressed) pressed.Add("jump");
            if (input.pauseWasPressed) pressed.Add("pause");
            if (input.crouchWasPressed) pressed.Add("crouch");
            if (input.sprintWasPressed) pressed.Add("sprint");
            if (input.interactWasPressed) pressed.Add("interact");
            if (input.dropWasPressed) pressed.Add("drop");
            return pressed.Count > 0 ? string.Join(",", pressed) : "none";
        }

        private void PrintFile(string which)
        {
            // file cfg prints the plugin's .cfg named after its Guid; any other word prints
            // favorites.json from the plugin's own folder under the config path.
            string path = which == "cfg"
                ? Path.Combine(Paths.ConfigPath, PeakTp.Plugin.Guid + ".cfg")
                : Path.Combine(Paths.ConfigPath, PeakTp.Plugin.Guid, "favorites.json");
            if (!File.Exists(path))
            {
                Print("file: " + path + " (missing)");
                return;
            }
            Print("file: " + path);
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // The prefix sets the file's lines apart from the rest of the output.
                Print("| " + line);
            }
        }

        /// <summary>
        /// Splits on whitespace outside double quotes. Quotes only switch quoting and are dropped,
        /// so a"b c"d gives the single token ab cd, "" gives an empty token, and an unclosed quote
        /// runs to the end of the line.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            bool any = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    // A run of spaces adds nothing, because any is false again after the first
                    // space.
                    if (any)
                    {
                        tokens.Add(current.ToString());
                    }
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                // The last token has no whitespace after it to end it, so it is added here.
                tokens.Add(current.ToString());
            }
            return tokens;
        }

        private static int ParseInt(string text)
        {
            // Parsing is culture-invariant; a non-integer throws FormatException and fails the
            // line.
            return int.Parse(text, CultureInfo.InvariantCulture);
        }

        private static Vector3 ParseVector(string text)
        {
            // Needs at least three comma-separated floats: extra ones are ignored and fewer throw
            // IndexOutOfRangeException, e.g. 1,2.5,-3 gives (1, 2.5, -3).
            float[] v = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        private static Vector2 ParseVector2(string text)
        {
            if (!TryParseVector2(text, out Vector2 point))
            {
                throw new ArgumentException("expected X,Y but got '" + text + "'");
            }
            return point;
        }

        private static bool TryParseVector2(string text, out Vector2 point)
        {
            // Unlike ParseVector, this needs exactly two parts and never throws, so Click can try
            // a point first and fall back to a label: 10,20 is a point, while OK and 1,2,3 are
            // not.
            point = Vector2.zero;
            string[] parts = text.Split(',');
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                return false;
            }
            point = new Vector2(x, y);
            return true;
        }
    }
}
