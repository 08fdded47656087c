// Stand-in for Photon Realtime: players, rooms, event options, the client object and the callback interfaces.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName, Hashtable properties)
        {
            ActorNumber = actorNumber; NickName = nickName ?? "";
            if (properties != null) PhotonNetwork.Merge(CustomProperties, properties);
        }
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => ReferenceEquals(this, PhotonNetwork.LocalPlayer);
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        /// <summary>Null values remove keys. Applied here at once, carried to the others, then OnPlayerPropertiesUpdate.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) => PhotonNetwork.SetPlayerProperties(this, propertiesToSet);
        public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
    }

    public class RoomInfo
    {
        public string Name { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    public class Room : RoomInfo
    {
        public Room(string name) { Name = name; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public int PlayerCount => Players.Count;
        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;
        /// <summary>Null values remove keys. Applied here at once, carried to the others, then OnRoomPropertiesUpdate.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet) => PhotonNetwork.SetRoomProperties(this, propertiesToSet);
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        /// <summary>When set, the event goes to exactly these actors and Receivers is ignored.</summary>
        public int[] TargetActors;
    }

    public enum DisconnectCause { None, DisconnectByClientLogic, DisconnectByServerLogic, ExceptionConnect }

    /// <summary>Where the server address lives (the relay's; loopback and a port, set by the launcher).</summary>
    public class AppSettings
    {
        public string Server = "";
        public int Port;
    }

    /// <summary>The client object: the local player, the current room and the raw event stream.</summary>
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public Player LocalPlayer { get; } = new Player(-1, "", null);
        public Room CurrentRoom { get; internal set; }

        internal void Deliver(EventData data)
        {
            Action<EventData> handlers = EventReceived;
            if (handlers == null) return;
            foreach (Action<EventData> handler in handlers.GetInvocationList())
            {
                try { handler(data); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}
