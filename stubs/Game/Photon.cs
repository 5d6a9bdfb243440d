// Stand-in for Photon (PUN, Realtime and ExitGames.Client.Photon): one local client, rooms kept in
// memory. The other client of a room is a Player that a test or run adds and sets properties on.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges the given properties; a null value removes its key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> property in propertiesToSet)
            {
                if (property.Value == null) CustomProperties.Remove(property.Key);
                else CustomProperties[property.Key] = property.Value;
            }
            return Pun.PhotonNetwork.InRoom || Pun.PhotonNetwork.OfflineMode;
        }
    }

    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        public static bool OfflineMode;
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new Player { ActorNumber = 1 };

        internal static void Reset()
        {
            OfflineMode = false;
            CurrentRoom = null;
            LocalPlayer = new Player { ActorNumber = 1 };
        }

        /// <summary>
        /// Joining always succeeds at once, whatever the room name, and calls OnJoinedRoom before
        /// returning, where PUN joins asynchronously and can fail.
        /// </summary>
        public static bool JoinRoom(string roomName)
        {
            CurrentRoom = new Room();
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            foreach (MonoBehaviourPunCallbacks callbacks in GameObject.Live<MonoBehaviourPunCallbacks>()) callbacks.OnJoinedRoom();
            return true;
        }

        /// <summary>
        /// Leaving likewise ends the room and calls OnLeftRoom before returning.
        /// </summary>
        public static bool LeaveRoom()
        {
            CurrentRoom = null;
            foreach (MonoBehaviourPunCallbacks callbacks in GameObject.Live<MonoBehaviourPunCallbacks>()) callbacks.OnLeftRoom();
            return true;
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
    }
}
