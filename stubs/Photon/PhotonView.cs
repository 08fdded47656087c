// Stand-in for Photon PUN's PhotonView, MonoBehaviourPun, MonoBehaviourPunCallbacks and PhotonHandler.
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    /// <summary>A networked identity: view id, owner, RPCs by method name.</summary>
    public class PhotonView : MonoBehaviour
    {
        int viewId;
        internal int ownerActor, creatorActor; // ownerActor 0: a room or scene object, controlled by the master client
        internal bool removed; // network-destroyed: sends no more RPCs

        /// <summary>Setting a non-zero id registers the view (scene objects: set a fixed id below 1000).</summary>
        public int ViewID
        {
            get => viewId;
            set
            {
                if (viewId == value) return;
                PhotonNetwork.UnregisterPhotonView(this);
                viewId = value;
                if (value != 0) PhotonNetwork.RegisterPhotonView(this);
            }
        }
        public object[] InstantiationData { get; set; }
        public int OwnerActorNr => ownerActor != 0 ? ownerActor : PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.MasterClientId : 0;
        public int CreatorActorNr => creatorActor;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        /// <summary>True for the owner (the master for room objects); true for everything outside a room.</summary>
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.Rpc(this, methodName, target, null, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => PhotonNetwork.Rpc(this, methodName, RpcTarget.Others, targetPlayer, parameters);
        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        void Awake() { if (viewId != 0 && !ReferenceEquals(PhotonNetwork.GetPhotonView(viewId), this)) PhotonNetwork.RegisterPhotonView(this); }
        void OnDestroy() => PhotonNetwork.UnregisterPhotonView(this);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    /// <summary>Enabled instances get the callbacks below (no registration needed).</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    /// <summary>Created by ConnectUsingSettings: pumps the transport every frame and follows the master's scene.</summary>
    public class PhotonHandler : MonoBehaviourPunCallbacks
    {
        internal static PhotonHandler instance;

        void Update() => PhotonNetwork.Transport?.Service();

        public override void OnJoinedRoom() => FollowScene(PhotonNetwork.CurrentRoom.CustomProperties);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) => FollowScene(propertiesThatChanged);

        static void FollowScene(Hashtable properties)
        {
            if (!PhotonNetwork.AutomaticallySyncScene || PhotonNetwork.IsMasterClient || properties == null) return;
            if (!(properties[PhotonNetwork.SceneKey] is string scene) || scene == SceneManager.GetActiveScene().name) return;
            Debug.Log("[Photon] following the master client to scene " + scene);
            SceneManager.LoadScene(scene);
        }
    }
}
