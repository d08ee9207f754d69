// Stand-in for the game's networking (plain): packages, network objects and peers in one process.
// A package sent to a peer is kept on that peer in order, in place of the wire.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public void Write(byte data) => writer.Write(data);
    public void Write(int data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(double data) => writer.Write(data);
    public void Write(string data) => writer.Write(data);

    public void Write(ZDOID id)
    {
        writer.Write(id.UserID);
        writer.Write(id.ID);
    }

    // Reading past the end throws EndOfStreamException.
    public byte ReadByte() => reader.ReadByte();
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public double ReadDouble() => reader.ReadDouble();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());

    public byte[] GetArray() => stream.ToArray();
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>
/// A network object's shared state: prefab, owner, position and named values.
/// </summary>
public sealed class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private readonly int prefab;
    private long owner;
    private readonly Vector3 position;

    internal ZDO(ZDOID uid, int prefab, long owner, Vector3 position)
    {
        m_uid = uid;
        this.prefab = prefab;
        this.owner = owner;
        this.position = position;
    }

    public ZDOID m_uid { get; }

    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public Vector3 GetPosition() => position;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, long value) => values[name] = value;
    public void Set(string name, bool value) => values[name] = value;

    private T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextId;

    /// <summary>
    /// A new object, owned by this peer.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++nextId), prefab, ZNet.GetUID(), position);
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out var zdo) ? zdo : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void HandleDestroyedZDO(ZDOID uid)
    {
        objects.Remove(uid);
    }
}

public sealed class ZNetPeer
{
    internal bool connected = true;

    public long m_uid;
    public ZDOID m_characterID;
    /// <summary>
    /// What this process sent the peer, in order: the RPC's name and the package.
    /// </summary>
    public readonly List<(string Rpc, ZPackage Package)> m_sent = new List<(string, ZPackage)>();

    public bool IsReady() => connected;
}

/// <summary>
/// The session: a server unless the host clears m_isServer before the first frame step, which
/// runs Start.
/// </summary>
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long Uid = 1L + System.Random.Shared.NextInt64(long.MaxValue - 1);
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    public bool m_isServer = true;

    /// <summary>
    /// Raised when a peer connects, before it plays.
    /// </summary>
    public static event Action<ZNetPeer> PeerJoined;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ZDOMan.instance = new ZDOMan();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (var peer in peers)
            peer.connected = false;
        peers.Clear();
        ZDOMan.instance = null;
        if (instance == this)
            instance = null;
    }

    public static long GetUID() => Uid;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(peers);
    public ZNetPeer GetPeer(long uid) => peers.FirstOrDefault(peer => peer.m_uid == uid);

    /// <summary>
    /// A client's only peer, the first it connected, is its server.
    /// </summary>
    public ZNetPeer GetServerPeer() => m_isServer ? null : peers.FirstOrDefault();

    public void Disconnect(ZNetPeer peer)
    {
        peer.connected = false;
        peers.Remove(peer);
    }

    /// <summary>
    /// A peer joins: on a server it plays a character, owned by that peer, at the position given.
    /// </summary>
    public ZNetPeer Connect(long uid, Vector3 position)
    {
        var peer = new ZNetPeer { m_uid = uid };
        if (m_isServer)
        {
            var character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            character.SetOwner(uid);
            character.Set("playerID", uid);
            peer.m_characterID = character.m_uid;
        }
        peers.Add(peer);
        PeerJoined?.Invoke(peer);
        return peer;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO zdo;

    /// <summary>
    /// A network object woken in a session gets a new ZDO owned by this peer.
    /// </summary>
    private void Awake()
    {
        if (ZDOMan.instance != null)
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
    }

    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null;
    public bool IsOwner() => zdo != null && zdo.GetOwner() == ZNet.GetUID();
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>
    /// Destroys the object together with its ZDO.
    /// </summary>
    public void Destroy(GameObject gameObject)
    {
        var zdo = gameObject.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && ZDOMan.instance != null)
            ZDOMan.instance.HandleDestroyedZDO(zdo.m_uid);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// The same on every run and machine, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text)
                hash = hash * 33 ^ c;
            return hash;
        }
    }
}
