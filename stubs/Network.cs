// Stand-in for the game's network objects: ZDOs, packages, routed RPCs and the scene's object
// table. One peer runs alone; ZNet adds the connection to a second peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    // The game hashes the names of its ZDO fields; the stand-in numbers them.
    public static int s_health = 1;
    public static int s_maxHealth = 2;
}

/// <summary>An object's shared data: its id, its owner and the values set on it.</summary>
public class ZDO
{
    static uint s_nextID;
    public readonly ZDOID m_uid;
    public string m_prefab = "";
    long m_owner;
    internal readonly Dictionary<object, object> m_data = new();

    public ZDO(ZDOID uid, long owner) { m_uid = uid; m_owner = owner; }
    internal static ZDO Create(long owner) => new(new ZDOID(owner, ++s_nextID), owner);

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    /// <summary>
    /// The name itself is the key, so the string and int overloads never reach the same value,
    /// whereas the game hashes the name first and both reach one entry.
    /// </summary>
    public void Set(string name, float value) => m_data[name] = value;
    public void Set(int hash, float value) => m_data[hash] = value;
    public void Set(string name, byte[] value) => m_data[name] = value;
    /// <summary>
    /// A value stored under the same key with another type throws InvalidCastException here,
    /// whereas the game keeps each value type in a table of its own.
    /// </summary>
    public float GetFloat(string name, float defaultValue = 0f) => m_data.TryGetValue(name, out object v) ? (float)v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_data.TryGetValue(hash, out object v) ? (float)v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => m_data.TryGetValue(name, out object v) ? (byte[])v : defaultValue;
}

public class ZPackage
{
    readonly MemoryStream m_stream = new();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(uint value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    public void Write(ZDOID value) { Write(value.UserID); Write(value.ID); }
    public void Write(ZPackage value) { byte[] data = value.GetArray(); Write(data.Length); m_writer.Write(data); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new(ReadLong(), ReadUInt());
    public ZPackage ReadPackage() => new(m_reader.ReadBytes(ReadInt()));

    /// <summary>Writes an RPC argument of any type that RPCs carry.</summary>
    internal void WriteArgument(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case Vector3 v: Write(v); break;
            case ZDOID v: Write(v); break;
            case ZPackage v: Write(v); break;
            case HitData v: { ZPackage hit = new(); v.Serialize(ref hit); Write(hit); break; }
            default: throw new ArgumentException("Unsupported RPC argument " + value?.GetType());
        }
    }

    internal object ReadArgument(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(HitData)) { ZPackage pkg = ReadPackage(); HitData hit = new(); hit.Deserialize(ref pkg); return hit; }
        throw new ArgumentException("Unsupported RPC argument " + type);
    }
}

/// <summary>The network side of a game object: its ZDO and its RPC handlers.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set by the network before it makes a copy of another peer's object; else Awake makes a new ZDO owned here.</summary>
    internal static ZDO s_initZDO;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = s_initZDO ?? ZDO.Create(ZNet.GetUID());
        s_initZDO = null;
        m_zdo.m_prefab = gameObject.name;
        ZNetScene.instance.AddInstance(this);
    }

    void OnDestroy() { ZNetScene.instance?.RemoveInstance(this); m_zdo = null; }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();

    public void Register<T>(string name, Action<long, T> action)
        => m_functions[name] = (sender, args) => action(sender, (T)args.ReadArgument(typeof(T)));

    /// <summary>Calls the method on the object's owner, wherever that is.</summary>
    public void InvokeRPC(string method, params object[] parameters)
        => ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);

    internal void HandleRoutedRPC(long sender, string method, ZPackage args)
    {
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> f)) f(sender, args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly Dictionary<ZDOID, ZNetView> m_instances = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    internal void AddInstance(ZNetView view) => m_instances[view.GetZDO().m_uid] = view;
    internal void RemoveInstance(ZNetView view) => m_instances.Remove(view.GetZDO().m_uid);
    internal IEnumerable<ZNetView> Instances => m_instances.Values;

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) ? view.gameObject : null;
}

/// <summary>Routes RPCs to a peer, to everybody, or to the owner of an object.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();
    readonly long m_id;
    readonly bool m_server;
    /// <summary>Hands a routed call to the other peer; null while this peer is alone.</summary>
    internal Action<ZPackage> m_send;
    internal long m_serverPeerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZNet.GetUID();
        instance = this;
    }

    long GetServerPeerID() => m_server ? m_id : m_serverPeerID;

    public void Register<T>(string name, Action<long, T> action)
        => m_functions[name] = (sender, args) => action(sender, (T)args.ReadArgument(typeof(T)));

    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, method, parameters);

    /// <summary>A call for this peer or for everybody is handled here at once; others go to the connection.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string method, params object[] parameters)
    {
        ZPackage args = new();
        foreach (object parameter in parameters) args.WriteArgument(parameter);
        ZPackage call = new();
        call.Write(m_id); call.Write(targetPeerID); call.Write(targetZDO); call.Write(method); call.Write(args);
        if (targetPeerID != m_id) m_send?.Invoke(call);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(new ZPackage(call.GetArray()));
    }

    internal void HandleRoutedRPC(ZPackage call)
    {
        // The target peer is read and dropped, so every call handed here is handled on this peer,
        // whereas a server in the game passes a call meant for another peer on to it.
        long sender = call.ReadLong(); call.ReadLong();
        ZDOID targetZDO = call.ReadZDOID();
        string method = call.ReadString();
        ZPackage args = call.ReadPackage();
        if (targetZDO == ZDOID.None)
        {
            if (m_functions.TryGetValue(method, out Action<long, ZPackage> f)) f(sender, args);
        }
        else ZNetScene.instance?.FindInstance(targetZDO)?.GetComponent<ZNetView>()?.HandleRoutedRPC(sender, method, args);
    }
}
