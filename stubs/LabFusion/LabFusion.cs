// Stand-in for LabFusion, the game's multiplayer mod: module and message registration, the byte
// serializer, and the relay that sends a module message to the other players. Nothing leaves the
// process: the host's side reads what was sent, and hands in bytes as if another player sent them.
using System;
using System.Collections.Generic;
using System.IO;
using LabFusion.Network.Serialization;
using UnityEngine;

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        protected virtual void OnModuleRegistered() { }
        internal void Register() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        public static readonly List<Module> Modules = new List<Module>();

        public static void RegisterModule<T>() where T : Module, new()
        {
            T module = new T();
            Modules.Add(module);
            module.Register();
        }
    }

    public static class ModuleMessageManager
    {
        static readonly Dictionary<Type, Network.ModuleMessageHandler> _handlers = new Dictionary<Type, Network.ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : Network.ModuleMessageHandler, new() { _handlers[typeof(T)] = new T(); }

        /// <summary>Host side: bytes from another player, handed to the registered handler of that message type.</summary>
        public static void Receive(Type handlerType, byte[] bytes) => _handlers[handlerType].Handle(new Network.ReceivedMessage(bytes));
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref byte value);
        void SerializeValue(ref bool value);
    }

    /// <summary>Writes or reads bytes: floats little-endian, a bool as one byte.</summary>
    public class NetSerializer : INetSerializer
    {
        readonly MemoryStream _stream;
        readonly BinaryWriter _writer;
        readonly BinaryReader _reader;

        NetSerializer(byte[] bytes)
        {
            _stream = bytes == null ? new MemoryStream() : new MemoryStream(bytes);
            if (bytes == null) _writer = new BinaryWriter(_stream); else _reader = new BinaryReader(_stream);
        }

        public static byte[] Write(INetSerializable data)
        {
            NetSerializer s = new NetSerializer(null);
            data.Serialize(s);
            return s._stream.ToArray();
        }

        public static T Read<T>(byte[] bytes) where T : INetSerializable, new()
        {
            T data = new T();
            data.Serialize(new NetSerializer(bytes));
            return data;
        }

        public void SerializeValue(ref Vector3 value)
        {
            if (_reader != null) { value = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle()); return; }
            _writer.Write(value.x); _writer.Write(value.y); _writer.Write(value.z);
        }

        public void SerializeValue(ref byte value)
        {
            if (_reader != null) value = _reader.ReadByte(); else _writer.Write(value);
        }

        public void SerializeValue(ref bool value)
        {
            if (_reader != null) value = _reader.ReadByte() != 0; else _writer.Write((byte)(value ? 1 : 0));
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        /// <summary>False until the host's side joins a server.</summary>
        public static bool HasServer { get; set; }
    }

    public class MessageRoute
    {
        public MessageRoute(string name) { Name = name; }
        public string Name { get; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute("ReliableToOtherClients");
    }

    public class ReceivedMessage
    {
        readonly byte[] _bytes;
        internal ReceivedMessage(byte[] bytes) { _bytes = bytes; }
        public T ReadData<T>() where T : INetSerializable, new() => NetSerializer.Read<T>(_bytes);
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class MessageRelay
    {
        /// <summary>Host side: every message sent, in order.</summary>
        public static readonly List<(Type handler, MessageRoute route, byte[] bytes)> Sent = new List<(Type, MessageRoute, byte[])>();

        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route) where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            Sent.Add((typeof(TMessage), route, NetSerializer.Write(data)));
        }
    }
}
