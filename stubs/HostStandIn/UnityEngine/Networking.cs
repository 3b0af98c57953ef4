// Stand-in for UnityEngine.Networking (UNET): not Unity itself. One process is both the server and the
// local client, so nothing travels; objects get ids and messages go through real bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking;

[Serializable]
public struct NetworkInstanceId
{
    [SerializeField] private uint m_Value;

    public NetworkInstanceId(uint value) { m_Value = value; }

    public uint Value => m_Value;
    internal static NetworkInstanceId Zero => new NetworkInstanceId(0);
    public bool IsEmpty() => m_Value == 0;

    public override bool Equals(object obj) => obj is NetworkInstanceId id && id.m_Value == m_Value;
    public override int GetHashCode() => (int)m_Value;
    public override string ToString() => m_Value.ToString();
}

public class NetworkIdentity : MonoBehaviour
{
    [SerializeField] private bool m_LocalPlayerAuthority;
    [NonSerialized] private NetworkInstanceId m_NetId;

    public NetworkInstanceId netId { get { return m_NetId; } internal set { m_NetId = value; } }
    // Set by the game part for what it spawns (Host/HostGame.cs); false until then.
    public bool hasAuthority { get; internal set; }
    public bool localPlayerAuthority { get { return m_LocalPlayerAuthority; } set { m_LocalPlayerAuthority = value; } }
}

public class NetworkBehaviour : MonoBehaviour
{
    [NonSerialized] private NetworkIdentity identity;

    public NetworkIdentity networkIdentity => identity ? identity : identity = GetComponent<NetworkIdentity>();
    public NetworkInstanceId netId => networkIdentity ? networkIdentity.netId : NetworkInstanceId.Zero;
}

public static class NetworkServer
{
    private static readonly Dictionary<NetworkInstanceId, GameObject> spawned = new Dictionary<NetworkInstanceId, GameObject>();
    private static uint lastId;

    /// <summary>
    /// This is always true in this stub, unlike UNET, where it stays false until the server has
    /// been started.
    /// </summary>
    public static bool active => true;

    // Gives the object's NetworkIdentity the next id, so that messages can name it.
    public static void Spawn(GameObject obj)
    {
        NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
        if (!identity)
        {
            EngineLoop.Report(new InvalidOperationException($"SpawnObject {obj?.name} has no NetworkIdentity"));
            return;
        }
        if (!identity.netId.IsEmpty()) return;
        identity.netId = new NetworkInstanceId(++lastId);
        spawned[identity.netId] = obj;
    }

    public static GameObject FindLocalObject(NetworkInstanceId netId) =>
        spawned.TryGetValue(netId, out GameObject obj) && obj ? obj : null;
}

// Little-endian bytes, strings as UTF-8 with a ushort length (as UNET writes them).
public class NetworkWriter
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;

    public NetworkWriter() { writer = new BinaryWriter(stream, Encoding.UTF8); }

    public void Write(bool value) => writer.Write(value);
    public void Write(byte value) => writer.Write(value);
    public void Write(int value) => writer.Write(value);
    public void Write(uint value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);

    public void Write(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
        // No length check is made here: a string over 65535 bytes writes a wrapped length, while
        // UNET refuses strings longer than its limit.
        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }

    public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    public void Write(NetworkInstanceId value) => Write(value.Value);

    public byte[] ToArray()
    {
        writer.Flush();
        return stream.ToArray();
    }
}

public class NetworkReader
{
    private readonly BinaryReader reader;

    public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8); }

    public bool ReadBoolean() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public int ReadInt32() => reader.ReadInt32();
    public uint ReadUInt32() => reader.ReadUInt32();
    public float ReadSingle() => reader.ReadSingle();

    public string ReadString() => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));

    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadUInt32());
}
