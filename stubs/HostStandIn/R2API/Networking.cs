// Stand-in for R2API.Networking (NetworkingAPI and net messages): not R2API itself. The host is both the
// server and the only client, so a sent message is written to bytes, read back into a new instance and
// received exactly once, whatever the destination.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2,
    }

    public static class NetworkingAPI
    {
        private static readonly Dictionary<Type, Func<INetMessage>> messageTypes = new Dictionary<Type, Func<INetMessage>>();

        // False when the type was registered already.
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            if (messageTypes.ContainsKey(typeof(TMessage))) return false;
            messageTypes[typeof(TMessage)] = () => new TMessage();
            return true;
        }

        internal static void Deliver(INetMessage message)
        {
            if (!messageTypes.TryGetValue(message.GetType(), out Func<INetMessage> create))
                throw new InvalidOperationException($"{message.GetType().FullName} is not a registered message type");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            INetMessage received = create();
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) =>
            NetworkingAPI.Deliver(message);
    }
}
