// Stand-in plumbing for Photon's server connection: the transport seam, its inbound side and the one-process transport.
using System.Diagnostics;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>One network instantiation as carried to the other actors.</summary>
    public class NetInstantiation
    {
        public string Prefab;
        public Vector3 Position;
        public Quaternion Rotation;
        public byte Group;
        public object[] Data;
        public int[] ViewIds;   // one per PhotonView in the prefab, in GetComponentsInChildren order
        public int Owner;       // 0 = room object (controlled by the master)
        public int Creator;
    }

    /// <summary>
    /// The one point all room traffic leaves through. PhotonNetwork applies every change for the local
    /// actor itself (through NetworkInbound, the same path remote changes take); a transport only
    /// carries it to the OTHER actors of the room (never back to the sender) and hands what arrives from
    /// them to NetworkInbound, on the main thread, from Service() (called every frame by PhotonHandler).
    /// </summary>
    public interface IPhotonTransport
    {
        /// <summary>Seconds on a clock shared by all actors.</summary>
        double Time { get; }
        /// <summary>Must end in NetworkInbound.Connected() (or Disconnected(ExceptionConnect)).</summary>
        void Connect(AppSettings settings, string nickName);
        /// <summary>Close quietly; PhotonNetwork.Disconnect reports the disconnect itself.</summary>
        void Disconnect();
        /// <summary>Must end in NetworkInbound.Joined(...) or NetworkInbound.JoinFailed(...).</summary>
        void JoinRoom(string roomName, bool create, string nickName, Hashtable playerProperties);
        void Service();
        void SetRoomProperties(Hashtable changes);
        void SetPlayerProperties(int actor, Hashtable changes);
        /// <summary>Deliver to the other actors that options select (TargetActors, else Receivers).</summary>
        void RaiseEvent(byte code, object content, RaiseEventOptions options);
        /// <summary>targetActor > 0: to that actor only; else to the other actors that target selects. Buffered targets are kept for later joiners.</summary>
        void Rpc(Hashtable rpcData, RpcTarget target, int targetActor);
        void Instantiate(NetInstantiation message);
        void Destroy(int viewId);
    }

    /// <summary>Applies room traffic to this client: local changes and, from a transport, remote ones.</summary>
    public static class NetworkInbound
    {
        public static void Connected()
        {
            PhotonNetwork.IsConnected = true;
            PhotonNetwork.Callback<IConnectionCallbacks>(t => t.OnConnected());
            PhotonNetwork.Callback<IConnectionCallbacks>(t => t.OnConnectedToMaster());
        }

        public static void Disconnected(DisconnectCause cause)
        {
            bool wasInRoom = PhotonNetwork.InRoom;
            if (wasInRoom) PhotonNetwork.RemoveInstantiated(-1);
            PhotonNetwork.NetworkingClient.CurrentRoom = null;
            PhotonNetwork.LocalPlayer.ActorNumber = -1;
            PhotonNetwork.IsConnected = false;
            if (wasInRoom) PhotonNetwork.Callback<IMatchmakingCallbacks>(t => t.OnLeftRoom());
            PhotonNetwork.Callback<IConnectionCallbacks>(t => t.OnDisconnected(cause));
        }

        /// <param name="others">The other actors already in the room.</param>
        public static void Joined(string roomName, int localActor, int masterActor, Hashtable roomProperties, Player[] others, bool created)
        {
            var room = new Room(roomName) { MasterClientId = masterActor };
            if (roomProperties != null) PhotonNetwork.Merge(room.CustomProperties, roomProperties);
            PhotonNetwork.LocalPlayer.ActorNumber = localActor;
            room.Players[localActor] = PhotonNetwork.LocalPlayer;
            foreach (Player other in others ?? new Player[0]) room.Players[other.ActorNumber] = other;
            PhotonNetwork.NetworkingClient.CurrentRoom = room;
            if (created) PhotonNetwork.Callback<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            PhotonNetwork.Callback<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        public static void JoinFailed(bool create, short returnCode, string message)
        {
            if (create) PhotonNetwork.Callback<IMatchmakingCallbacks>(t => t.OnCreateRoomFailed(returnCode, message));
            else PhotonNetwork.Callback<IMatchmakingCallbacks>(t => t.OnJoinRoomFailed(returnCode, message));
        }

        public static void PlayerEntered(Player player)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || player == null) return;
            room.Players[player.ActorNumber] = player;
            PhotonNetwork.Callback<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(player));
        }

        /// <summary>Removes the player and the objects it instantiated (room objects stay); newMaster (0: none) takes over at once, so there is always a master.</summary>
        public static void PlayerLeft(int actor, int newMaster = 0)
        {
            Room room = PhotonNetwork.CurrentRoom;
            Player player = room?.GetPlayer(actor);
            if (player == null) return;
            room.Players.Remove(actor);
            Player master = newMaster != room.MasterClientId ? room.GetPlayer(newMaster) : null;
            if (master != null) room.MasterClientId = newMaster;
            PhotonNetwork.RemoveInstantiated(actor);
            PhotonNetwork.Callback<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(player));
            if (master != null) PhotonNetwork.Callback<IInRoomCallbacks>(t => t.OnMasterClientSwitched(master));
        }

        public static void MasterChanged(int actor)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.MasterClientId == actor || room.GetPlayer(actor) == null) return;
            room.MasterClientId = actor;
            Player master = room.GetPlayer(actor);
            PhotonNetwork.Callback<IInRoomCallbacks>(t => t.OnMasterClientSwitched(master));
        }

        public static void RoomProperties(Hashtable changes, int sender)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || changes == null) return;
            PhotonNetwork.Merge(room.CustomProperties, changes);
            PhotonNetwork.Callback<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(changes));
        }

        public static void PlayerProperties(int actor, Hashtable changes, int sender)
        {
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (player == null || changes == null) return;
            PhotonNetwork.Merge(player.CustomProperties, changes);
            PhotonNetwork.Callback<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(player, changes));
        }

        public static void Event(byte code, object content, int sender)
            => PhotonNetwork.DeliverEvent(new EventData { Code = code, CustomData = content, Sender = sender });

        public static void Rpc(Hashtable rpcData, int sender)
            => PhotonNetwork.ExecuteRpc(rpcData, PhotonNetwork.CurrentRoom?.GetPlayer(sender));

        public static void Instantiate(NetInstantiation message)
        {
            if (!PhotonNetwork.InRoom || message?.ViewIds == null || message.ViewIds.Length == 0) return;
            GameObject go = PhotonNetwork.FromPool(message.Prefab, message.Position, message.Rotation);
            if (go != null) PhotonNetwork.Setup(go, go.GetComponentsInChildren<PhotonView>(true), message);
        }

        public static void Destroy(int viewId)
        {
            PhotonView view = PhotonNetwork.GetPhotonView(viewId);
            if (view != null) PhotonNetwork.RemoveObject(view.gameObject);
        }
    }

    /// <summary>One process, one actor: joining creates the room with the local player as actor 1 and master; there is nobody else to carry anything to.</summary>
    public sealed class LocalTransport : IPhotonTransport
    {
        internal static readonly LocalTransport Shared = new LocalTransport();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public double Time => clock.Elapsed.TotalSeconds;
        public void Connect(AppSettings settings, string nickName) => NetworkInbound.Connected();
        public void Disconnect() { }
        public void JoinRoom(string roomName, bool create, string nickName, Hashtable playerProperties)
            => NetworkInbound.Joined(roomName, 1, 1, new Hashtable(), new Player[0], true);
        public void Service() { }
        public void SetRoomProperties(Hashtable changes) { }
        public void SetPlayerProperties(int actor, Hashtable changes) { }
        public void RaiseEvent(byte code, object content, RaiseEventOptions options) { }
        public void Rpc(Hashtable rpcData, RpcTarget target, int targetActor) { }
        public void Instantiate(NetInstantiation message) { }
        public void Destroy(int viewId) { }
    }
}
