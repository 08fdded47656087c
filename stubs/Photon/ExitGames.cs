// Stand-in for ExitGames.Client.Photon (Photon's base client library): Hashtable, SendOptions, EventData.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a dictionary whose indexer gives null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int capacity) : base(capacity) { }
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public delegate byte[] SerializeMethod(object customObject);
    public delegate object DeserializeMethod(byte[] serializedCustomObject);

    public class PhotonPeer
    {
        /// <summary>Custom types a transport that serializes (the relay) may meet in properties, events and RPC arguments.</summary>
        internal static readonly Dictionary<Type, (byte code, SerializeMethod serialize, DeserializeMethod deserialize)> customTypes
            = new Dictionary<Type, (byte, SerializeMethod, DeserializeMethod)>();

        /// <summary>False when the type or the code is already registered.</summary>
        public static bool RegisterType(Type customType, byte code, SerializeMethod serializeMethod, DeserializeMethod constructor)
        {
            if (customType == null || serializeMethod == null || constructor == null || customTypes.ContainsKey(customType)) return false;
            foreach (var entry in customTypes.Values) if (entry.code == code) return false;
            customTypes[customType] = (code, serializeMethod, constructor);
            return true;
        }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public bool Reliability;
    }

    /// <summary>One received event: its code, the sender's actor number and the content.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }
}
