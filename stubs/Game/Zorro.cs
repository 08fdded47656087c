// Stand-in for the game's Zorro.Core library: optional values, singletons and the binary serializer of synced data.
using System;
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>A value that may be absent (the game's replacement for nullable value types).</summary>
    public struct Optionable<T>
    {
        readonly T value;
        public bool IsSome { get; }
        public bool IsNone => !IsSome;
        public T Value => IsSome ? value : throw new InvalidOperationException("Optionable has no value.");
        Optionable(T value, bool some) { this.value = value; IsSome = some; }
        public static Optionable<T> None => new Optionable<T>(default, false);
        public static Optionable<T> Some(T value) => new Optionable<T>(value, true);
        public override string ToString() => IsSome ? "Some(" + value + ")" : "None";
    }

    /// <summary>A scene behaviour with one live instance, set in Awake.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T instance;
        public static T Instance => instance;
        protected virtual void Awake() { instance = (T)this; }
        protected virtual void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    }

    /// <summary>A data asset with one loaded instance (the game loads it at start).</summary>
    public class SingletonAsset<T> : UnityEngine.Object where T : SingletonAsset<T>
    {
        public static T Instance { get; set; }
    }
}

namespace Zorro.Core.Serizalization
{
    public sealed class BinarySerializer
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public BinarySerializer() { writer = new BinaryWriter(stream); }
        public void WriteByte(byte value) => writer.Write(value);
        public void WriteUshort(ushort value) => writer.Write(value);
        public void WriteInt(int value) => writer.Write(value);
        public void WriteBool(bool value) => writer.Write(value);
        public void WriteFloat(float value) => writer.Write(value);
        public void WriteString(string value) => writer.Write(value ?? "");
        public void WriteBytes(byte[] value) { writer.Write(value.Length); writer.Write(value); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class BinaryDeserializer
    {
        readonly BinaryReader reader;
        public BinaryDeserializer(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public byte ReadByte() => reader.ReadByte();
        public ushort ReadUShort() => reader.ReadUInt16();
        public int ReadInt() => reader.ReadInt32();
        public bool ReadBool() => reader.ReadBoolean();
        public float ReadFloat() => reader.ReadSingle();
        public string ReadString() => reader.ReadString();
        public byte[] ReadBytes() => reader.ReadBytes(reader.ReadInt32());
    }

    /// <summary>Data that travels as a byte array (e.g. inventories in SyncInventoryRPC).</summary>
    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);
        void Deserialize(BinaryDeserializer deserializer);

        public static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            var serializer = new BinarySerializer();
            value.Serialize(serializer);
            return serializer.ToArray();
        }

        public static T GetFromManagedArray<T>(byte[] data) where T : IBinarySerializable, new()
        {
            var value = new T();
            value.Deserialize(new BinaryDeserializer(data));
            return value;
        }
    }
}
