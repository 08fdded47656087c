// Stand-in for Photon PUN's PhotonNetwork: connection, room, properties, events, RPC dispatch, instantiation and view registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;
        public readonly double SentServerTime;
        public PhotonMessageInfo(Player sender, double sentServerTime, PhotonView view) { Sender = sender; SentServerTime = sentServerTime; photonView = view; }
    }

    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
        /// <summary>RPC names sent as a byte index (key 5) instead of the name (key 3).</summary>
        public List<string> RpcList = new List<string>();
    }

    /// <summary>Creates and removes networked objects by prefab id; the game sets PhotonNetwork.PrefabPool.</summary>
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public static class PhotonNetwork
    {
        public const string SceneKey = "curScn";
        static readonly Dictionary<int, PhotonView> photonViewList = new Dictionary<int, PhotonView>();
        static readonly Dictionary<int, (GameObject go, NetInstantiation message)> instantiated = new Dictionary<int, (GameObject, NetInstantiation)>();
        static readonly Dictionary<int, int> lastViewSubId = new Dictionary<int, int>();
        static readonly List<object> callbackTargets = new List<object>();
        static readonly Dictionary<(Type, string), MethodInfo[]> rpcMethods = new Dictionary<(Type, string), MethodInfo[]>();

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static IPunPrefabPool PrefabPool { get; set; }
        /// <summary>What carries room traffic to the other actors; a LocalTransport unless set before ConnectUsingSettings.</summary>
        public static IPhotonTransport Transport { get; set; }
        public static bool AutomaticallySyncScene { get; set; }
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value ?? ""; }
        public static bool IsConnected { get; internal set; }
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        /// <summary>Seconds on the transport's shared clock (locally: real time since start).</summary>
        public static double Time => (Transport ?? LocalTransport.Shared).Time;

        // ---- connection and rooms ----
        public static bool ConnectUsingSettings()
        {
            if (IsConnected) return false;
            // A relay address (AppSettings.Server/Port, loopback) picks the relay; without one the room is local to this process.
            if (Transport == null) Transport = string.IsNullOrEmpty(PhotonServerSettings.AppSettings.Server) ? (IPhotonTransport)new LocalTransport() : new RelayTransport();
            if (PhotonHandler.instance == null)
            {
                var go = new GameObject("PhotonMono");
                PhotonHandler.instance = go.AddComponent<PhotonHandler>();
                UnityEngine.Object.DontDestroyOnLoad(go);
            }
            Transport.Connect(PhotonServerSettings.AppSettings, NickName);
            return true;
        }
        public static bool CreateRoom(string roomName) => Join(roomName, true);
        public static bool JoinRoom(string roomName) => Join(roomName, false);
        static bool Join(string roomName, bool create)
        {
            // A null or empty name is refused here even when creating a room, unlike PUN's
            // CreateRoom, which takes a null name as a request for a name generated by the server.
            if (!IsConnected || InRoom || string.IsNullOrEmpty(roomName)) return false;
            Transport.JoinRoom(roomName, create, NickName, Copy(LocalPlayer.CustomProperties));
            return true;
        }
        public static void Disconnect()
        {
            if (!IsConnected) return;
            Transport.Disconnect();
            NetworkInbound.Disconnected(DisconnectCause.DisconnectByClientLogic);
        }
        /// <summary>Loads the scene; with AutomaticallySyncScene the master also publishes it (room key "curScn") so the others follow.</summary>
        public static void LoadLevel(string levelName)
        {
            if (AutomaticallySyncScene && IsMasterClient) SetRoomProperties(CurrentRoom, new Hashtable { { SceneKey, levelName } });
            // The scene is loaded with SceneManager.LoadScene here, unlike PUN's LoadLevel, which
            // loads it with LoadSceneAsync and pauses the message queue until loading ends.
            SceneManager.LoadScene(levelName);
        }

        public static void AddCallbackTarget(object target) { if (target != null && !callbackTargets.Contains(target)) callbackTargets.Add(target); }
        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        /// <summary>Calls registered targets and every enabled MonoBehaviourPunCallbacks that implement T.</summary>
        internal static void Callback<T>(Action<T> call) where T : class
        {
            callbackTargets.RemoveAll(t => t is UnityEngine.Object o && o == null);
            var targets = new List<object>(callbackTargets);
            foreach (MonoBehaviourPunCallbacks m in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None))
                if (m.enabled && !targets.Contains(m)) targets.Add(m);
            foreach (object target in targets)
                if (target is T typed && !(target is UnityEngine.Object o && o == null))
                {
                    try { call(typed); } catch (Exception e) { Debug.LogException(e); }
                }
        }

        // ---- properties ----
        internal static Hashtable Copy(Hashtable source) { var copy = new Hashtable(); foreach (var kv in source) copy[kv.Key] = kv.Value; return copy; }
        internal static void Merge(Hashtable target, Hashtable changes)
        {
            foreach (var kv in changes) { if (kv.Value == null) target.Remove(kv.Key); else target[kv.Key] = kv.Value; }
        }
        internal static bool SetRoomProperties(Room room, Hashtable changes)
        {
            if (changes == null || room == null || room != CurrentRoom) return false;
            Hashtable copy = Copy(changes);
            Transport.SetRoomProperties(copy);
            NetworkInbound.RoomProperties(copy, LocalPlayer.ActorNumber);
            return true;
        }
        internal static bool SetPlayerProperties(Player player, Hashtable changes)
        {
            if (changes == null || player == null) return false;
            Hashtable copy = Copy(changes);
            if (!InRoom)
            {
                if (!player.IsLocal) return false;
                Merge(player.CustomProperties, copy); // sent along when joining
                return true;
            }
            if (CurrentRoom.GetPlayer(player.ActorNumber) != player) return false;
            Transport.SetPlayerProperties(player.ActorNumber, copy);
            NetworkInbound.PlayerProperties(player.ActorNumber, copy, LocalPlayer.ActorNumber);
            return true;
        }

        // ---- events ----
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Event codes of 200 and above are not refused in this stub, unlike PUN, whose
            // RaiseEvent rejects them and returns false because Photon reserves that range.
            if (!InRoom) { Debug.LogError("RaiseEvent(" + eventCode + ") failed: not in a room."); return false; }
            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            int me = LocalPlayer.ActorNumber;
            bool local = options.TargetActors != null ? options.TargetActors.Contains(me)
                : options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            Transport.RaiseEvent(eventCode, eventContent, options);
            if (local) NetworkInbound.Event(eventCode, eventContent, me);
            return true;
        }
        internal static void DeliverEvent(EventData data)
        {
            NetworkingClient.Deliver(data);
            Callback<IOnEventCallback>(t => t.OnEvent(data));
        }

        // ---- RPCs ----
        internal static void Rpc(PhotonView view, string methodName, RpcTarget target, Player player, object[] parameters)
        {
            if (view.ViewID == 0) { Debug.LogError("RPC " + methodName + " not sent: the PhotonView on " + view.name + " has no view id."); return; }
            if (view.removed) return; // network-destroyed, gone at the end of this frame
            var data = new Hashtable { { (byte)0, view.ViewID }, { (byte)2, unchecked((int)(long)(Time * 1000)) } };
            int index = PhotonServerSettings.RpcList.IndexOf(methodName);
            if (index >= 0 && index < 256) data[(byte)5] = (byte)index; else data[(byte)3] = methodName;
            if (parameters != null && parameters.Length > 0) data[(byte)4] = parameters;
            // AllViaServer and AllBufferedViaServer run on this client at once here, unlike PUN,
            // where the sender runs them only when the server sends them back, in the same order
            // as everyone else.
            bool local;
            if (player != null) local = player.IsLocal;
            else local = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer
                || (target == RpcTarget.MasterClient && (IsMasterClient || !InRoom));
            if (InRoom && (player == null || !player.IsLocal)) Transport.Rpc(data, target, player == null ? 0 : player.ActorNumber);
            if (local) ExecuteRpc(data, LocalPlayer);
        }

        /// <summary>Runs a received RPC: key 0 view id, key 5 RpcList index or key 3 name, key 4 arguments, key 2 sent time in ms.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || !(rpcData[(byte)0] is int viewId)) { Debug.LogError("Malformed RPC: no view id."); return; }
            PhotonView view = GetPhotonView(viewId);
            string method = rpcData[(byte)5] is byte index
                ? (index < PhotonServerSettings.RpcList.Count ? PhotonServerSettings.RpcList[index] : null)
                : rpcData[(byte)3] as string;
            if (view == null) { Debug.LogWarning("RPC " + method + " for unknown PhotonView " + viewId + " (from " + sender + ") dropped."); return; }
            if (method == null) { Debug.LogError("Malformed RPC for view " + viewId + ": no method name."); return; }
            object[] args = rpcData[(byte)4] as object[] ?? new object[0];
            double sent = rpcData[(byte)2] is int ms ? ms / 1000.0 : Time;
            var info = new PhotonMessageInfo(sender, sent, view);
            int called = 0;
            foreach (MonoBehaviour behaviour in view.GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo candidate in RpcMethods(behaviour.GetType(), method))
                {
                    object[] call = Arguments(candidate, args, info);
                    if (call == null) continue;
                    called++;
                    try { candidate.Invoke(behaviour, call); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    break;
                }
            }
            if (called == 0) Debug.LogError("PhotonView " + viewId + " (" + view.name + ") has no [PunRPC] method " + method + " taking " + args.Length + " argument(s).");
        }
        static MethodInfo[] RpcMethods(Type type, string name)
        {
            if (rpcMethods.TryGetValue((type, name), out MethodInfo[] found)) return found;
            var list = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                list.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.IsDefined(typeof(PunRPC), true)));
            return rpcMethods[(type, name)] = list.ToArray();
        }
        static object[] Arguments(MethodInfo method, object[] args, PhotonMessageInfo info)
        {
            ParameterInfo[] ps = method.GetParameters();
            bool withInfo = ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            if (ps.Length != args.Length && !withInfo) return null;
            for (int i = 0; i < args.Length; i++)
            {
                Type p = ps[i].ParameterType;
                if (args[i] == null ? p.IsValueType && Nullable.GetUnderlyingType(p) == null : !p.IsInstanceOfType(args[i])) return null;
            }
            return withInfo ? args.Concat(new object[] { info }).ToArray() : args;
        }

        // ---- view registry ----
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RegisterPhotonView(PhotonView netView)
        {
            if (netView.ViewID == 0) return;
            if (photonViewList.TryGetValue(netView.ViewID, out PhotonView listed))
            {
                if (ReferenceEquals(listed, netView)) return;
                Debug.LogError("PhotonView id " + netView.ViewID + " is already taken (by " + (ReferenceEquals(listed, null) ? "nothing" : listed.name) + "); " + netView.name + " stays unregistered.");
                return;
            }
            photonViewList.Add(netView.ViewID, netView);
        }
        internal static void UnregisterPhotonView(PhotonView netView)
        {
            if (netView.ViewID != 0 && photonViewList.TryGetValue(netView.ViewID, out PhotonView listed) && ReferenceEquals(listed, netView))
                photonViewList.Remove(netView.ViewID);
        }
        public static PhotonView GetPhotonView(int viewID) => photonViewList.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        // ---- instantiation ----
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, group, data, false);
        /// <summary>Spawns an item; roomOwned makes it a room object (owned by whoever is master; master only), else the local player's.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool roomOwned = true)
            => Spawn(prefabName, position, rotation, 0, null, roomOwned);

        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, bool room)
        {
            if (!InRoom) { Debug.LogError("Instantiate " + prefabName + " failed: not in a room."); return null; }
            if (room && !IsMasterClient) { Debug.LogError("Instantiate " + prefabName + " failed: only the master client creates room objects."); return null; }
            GameObject go = FromPool(prefabName, position, rotation);
            if (go == null) return null;
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0)
            {
                Debug.LogError("Instantiate " + prefabName + " failed: the prefab has no PhotonView.");
                PrefabPool.Destroy(go);
                return null;
            }
            int owner = room ? 0 : LocalPlayer.ActorNumber;
            var ids = new List<int>();
            foreach (PhotonView _ in views) ids.Add(AllocateViewId(owner, ids));
            var message = new NetInstantiation
            {
                Prefab = prefabName, Position = position, Rotation = rotation, Group = group, Data = data,
                ViewIds = ids.ToArray(), Owner = owner, Creator = LocalPlayer.ActorNumber
            };
            Transport.Instantiate(message);
            Setup(go, views, message);
            return go;
        }
        internal static GameObject FromPool(string prefabName, Vector3 position, Quaternion rotation)
        {
            // A missing pool is an error in this stub, unlike PUN, whose PrefabPool getter falls
            // back to a DefaultPool that loads prefabs from Resources.
            if (PrefabPool == null) { Debug.LogError("Instantiate " + prefabName + " failed: PhotonNetwork.PrefabPool is not set."); return null; }
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) Debug.LogError("Instantiate " + prefabName + " failed: the prefab pool has no such prefab.");
            return go;
        }
        internal static void Setup(GameObject go, PhotonView[] views, NetInstantiation message)
        {
            if (views.Length != message.ViewIds.Length) Debug.LogError("Instantiate " + message.Prefab + ": " + views.Length + " views but " + message.ViewIds.Length + " ids.");
            for (int i = 0; i < views.Length && i < message.ViewIds.Length; i++)
            {
                views[i].ownerActor = message.Owner;
                views[i].creatorActor = message.Creator;
                views[i].InstantiationData = message.Data;
                views[i].ViewID = message.ViewIds[i];
            }
            instantiated[message.ViewIds[0]] = (go, message);
            if (!go.activeSelf) go.SetActive(true);
        }
        /// <summary>Ids are actor * 1000 + 1..999 (actor 0 for room objects), counted on so a freed id is not reused at once.</summary>
        static int AllocateViewId(int owner, ICollection<int> taken)
        {
            lastViewSubId.TryGetValue(owner, out int last);
            for (int step = 1; step < 1000; step++)
            {
                int sub = (last + step - 1) % 999 + 1, id = owner * 1000 + sub;
                if (photonViewList.ContainsKey(id) || taken.Contains(id)) continue;
                lastViewSubId[owner] = sub;
                return id;
            }
            throw new InvalidOperationException("No free PhotonView id left for actor " + owner + ".");
        }

        /// <summary>Network-removes an object: the owner or the master may; everyone drops it.</summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0) { Debug.LogError("Destroy of " + targetGo.name + " failed: it has no networked PhotonView."); return; }
            if (InRoom && !view.IsMine && !IsMasterClient) { Debug.LogError("Destroy of view " + view.ViewID + " failed: neither owner nor master client."); return; }
            if (InRoom) Transport.Destroy(view.ViewID);
            RemoveObject(targetGo);
        }
        internal static void RemoveObject(GameObject go)
        {
            foreach (PhotonView v in go.GetComponentsInChildren<PhotonView>(true)) { v.removed = true; instantiated.Remove(v.ViewID); UnregisterPhotonView(v); }
            if (PrefabPool != null) PrefabPool.Destroy(go); else UnityEngine.Object.Destroy(go);
        }
        /// <summary>Removes what the given actor instantiated (its own objects, not room objects), or everything for actor -1.</summary>
        internal static void RemoveInstantiated(int creator)
        {
            foreach (var entry in instantiated.Values.ToArray())
                if (creator == -1 || (entry.message.Creator == creator && entry.message.Owner != 0))
                {
                    if (entry.go != null) RemoveObject(entry.go); else instantiated.Remove(entry.message.ViewIds[0]);
                }
        }
    }
}
