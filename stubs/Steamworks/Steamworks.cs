// Stand-in for the Steam client API: whether Steam runs, the local persona and a table of known
// personas by Steam id. An id Steam knows nothing about answers the placeholder "[unknown]".
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    public static class SteamAPI
    {
        /// <summary>Set by the host: whether the Steam client is running.</summary>
        public static bool Running { get; set; }

        public static bool IsSteamRunning()
        {
            return Running;
        }
    }

    public static class SteamFriends
    {
        /// <summary>Set by the host: the local user's persona and the personas Steam knows.</summary>
        public static string LocalPersona { get; set; } = string.Empty;
        public static readonly Dictionary<ulong, string> Personas = new Dictionary<ulong, string>();

        public static string GetPersonaName()
        {
            return LocalPersona;
        }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return Personas.TryGetValue(steamIDFriend.m_SteamID, out string name) ? name : "[unknown]";
        }

        /// <summary>True when the data has to be fetched (it is not known yet); nothing arrives later here.</summary>
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            return !Personas.ContainsKey(steamIDUser.m_SteamID);
        }
    }
}
