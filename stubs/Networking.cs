// Stand-in for Unity's UNet API (UnityEngine.Networking) and RoR2.Networking.NetworkManagerSystem: an in-process
// message bus, not a transport. SendToAll queues the serialized bytes for each client; the host delivers them.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) { Value = value; }
        public override string ToString() => Value.ToString();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        static uint lastId;
        /// <summary>
        /// Each instance takes its netId from a static counter when it is constructed, unlike UNet,
        /// where netId comes from the object's NetworkIdentity once it is spawned.
        /// </summary>
        public NetworkInstanceId netId { get; } = new NetworkInstanceId(++lastId);
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public sealed class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;
    }

    public sealed class NetworkConnection { }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        public void WriteBytesFull(byte[] buffer)
        {
            if (buffer == null) { Write((ushort)0); return; }
            Write(checked((ushort)buffer.Length)); stream.Write(buffer, 0, buffer.Length);
        }
        void Write(ushort value) { stream.WriteByte((byte)value); stream.WriteByte((byte)(value >> 8)); }
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly byte[] buffer; int position;
        public NetworkReader(byte[] buffer) { this.buffer = buffer; }
        public byte[] ReadBytesAndSize()
        {
            if (position + 2 > buffer.Length) throw new EndOfStreamException();
            int count = buffer[position] | buffer[position + 1] << 8; position += 2;
            if (position + count > buffer.Length) throw new EndOfStreamException();
            byte[] result = new byte[count]; Array.Copy(buffer, position, result, 0, count); position += count; return result;
        }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public static class NetworkServer
    {
        /// <summary>
        /// A plain settable field in this stub, unlike UNet, where NetworkServer.active is a
        /// read-only property that only starting or stopping the server changes.
        /// </summary>
        public static bool active;
        public static Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            var writer = new NetworkWriter(); msg.Serialize(writer); byte[] bytes = writer.ToArray();
            foreach (NetworkClient client in NetworkClient.allClients) client.pending.Enqueue(new KeyValuePair<short, byte[]>(msgType, bytes));
            return true;
        }
        /// <summary>Stand-in only: hands a message from a client connection to the server's handler.</summary>
        public static void Deliver(NetworkConnection from, short msgType, byte[] bytes)
        {
            if (handlers.TryGetValue(msgType, out var handler)) handler(new NetworkMessage { conn = from, reader = new NetworkReader(bytes) });
        }
    }

    public class NetworkClient
    {
        public static List<NetworkClient> allClients { get; } = new List<NetworkClient>();
        public Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public NetworkConnection connection { get; } = new NetworkConnection();
        /// <summary>Stand-in only: what the server sent that the host has not delivered yet.</summary>
        public Queue<KeyValuePair<short, byte[]>> pending { get; } = new Queue<KeyValuePair<short, byte[]>>();
        public NetworkClient() { allClients.Add(this); }
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        /// <summary>Stand-in only: delivers what the server sent, through this client's server connection.</summary>
        public int DeliverPending() => DeliverPending(connection);
        /// <summary>Stand-in only: delivers what the server sent as though it came over another connection.</summary>
        public int DeliverPending(NetworkConnection from)
        {
            int count = 0;
            while (pending.Count > 0)
            {
                var message = pending.Dequeue(); count++;
                if (handlers.TryGetValue(message.Key, out var handler)) handler(new NetworkMessage { conn = from, reader = new NetworkReader(message.Value) });
            }
            return count;
        }
    }
}

namespace RoR2.Networking
{
    /// <summary>The host raises these as it starts and stops the server and the client.</summary>
    public static class NetworkManagerSystem
    {
        public static Action onStartServerGlobal, onStopServerGlobal, onStopClientGlobal;
        public static Action<UnityEngine.Networking.NetworkClient> onStartClientGlobal;
    }
}
