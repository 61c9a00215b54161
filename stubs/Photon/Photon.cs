// Stand-in for the Photon PUN 2 client: the room, its players, the local and master client, and
// PhotonView RPCs. This one process plays every client: an RPC invokes the [PunRPC] method of that
// name on the view's game object at once and is printed as `RPC <method> -> <target> (view <id>)`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Looking up a key that is missing throws KeyNotFoundException through this class's indexer,
    /// unlike the Photon Hashtable, whose indexer gives null for a missing key.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsInactive { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => ReferenceEquals(Pun.PhotonNetwork.LocalPlayer, this);
    }

    public class Room
    {
        public Room(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; set; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget
    {
        All = 0,
        Others = 1,
        MasterClient = 2,
        AllBuffered = 3,
        OthersBuffered = 4,
        AllViaServer = 5,
        AllBufferedViaServer = 6
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public static class PhotonNetwork
    {
        /// <summary>Where sent RPCs are reported; standard output unless the host points it elsewhere.</summary>
        public static Action<string> RpcLog = Console.WriteLine;

        public static Room CurrentRoom { get; set; }
        public static Player LocalPlayer { get; set; }
        public static bool OfflineMode { get; set; }
        public static string CloudRegion { get; set; } = string.Empty;

        public static bool InRoom => CurrentRoom != null;

        public static Player MasterClient
        {
            get
            {
                Room room = CurrentRoom;
                return room != null && room.Players.TryGetValue(room.MasterClientId, out Player master) ? master : null;
            }
        }

        public static bool IsMasterClient => LocalPlayer != null && ReferenceEquals(MasterClient, LocalPlayer);

        public static Player[] PlayerList
        {
            get { return CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray(); }
        }

        /// <summary>Round trip to the server; in this one process it is always zero.</summary>
        public static int GetPing()
        {
            return 0;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _nextViewId = 1000;
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        /// <summary>
        /// ViewID can only be set by this class, and each view is numbered from 1001 upward in
        /// Awake; in PUN it has a public setter and comes from the scene or from an allocated ID.
        /// </summary>
        public int ViewID { get; private set; }
        public Player Owner { get; set; }

        private void Awake()
        {
            ViewID = ++_nextViewId;
            Views[ViewID] = this;
        }

        private void OnDestroy()
        {
            Views.Remove(ViewID);
        }

        public static PhotonView Find(int viewID)
        {
            return Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;
        }

        /// <summary>Every client is this process: the [PunRPC] method runs here, once, whatever the target.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // An RPC sent to Others still runs here; in PUN, Others never runs the method on the
            // sending client.
            PhotonNetwork.RpcLog("RPC " + methodName + " -> " + target + " (view " + ViewID + ")");
            object[] args = parameters ?? new object[0];
            foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name == methodName && method.GetParameters().Length == args.Length && method.IsDefined(typeof(PunRPC), true))
                    {
                        try
                        {
                            method.Invoke(component, args);
                        }
                        catch (TargetInvocationException ex)
                        {
                            throw ex.InnerException ?? ex;
                        }
                        return;
                    }
                }
            }
            throw new MissingMethodException("RPC method '" + methodName + "' not found on view " + ViewID);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
