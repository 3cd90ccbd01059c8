// Stand-in for the game's ZNet: this peer's id, its role, the network time, and the plain part of
// the game's network that lets two processes play together: one TCP connection that carries
// routed RPCs and the objects each peer owns. Calls that arrive are handled on the frame loop.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    enum Message { Hello, RoutedRpc, Objects }

    public static ZNet instance;
    public bool m_isServer = true;
    readonly long m_uid = new System.Random().Next(1, int.MaxValue) * 65536L + 1;
    /// <summary>Frames from the socket thread; null when the connection has ended.</summary>
    readonly ConcurrentQueue<byte[]> m_received = new();
    TcpListener m_listener;
    NetworkStream m_stream;

    void Awake() => instance = this;

    public static long GetUID() => instance == null ? 0L : instance.m_uid;
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => Time.time;

    /// <summary>Hosts a game: waits for one client on the address.</summary>
    public void StartServer(IPEndPoint address)
    {
        m_listener = new TcpListener(address);
        m_listener.Start();
        new Thread(() => { try { Receive(m_listener.AcceptTcpClient()); } catch (SocketException) { } }) { IsBackground = true }.Start();
    }

    /// <summary>Joins the game hosted at the address as a client.</summary>
    public void Connect(IPEndPoint address)
    {
        m_isServer = false;
        TcpClient client = new();
        client.Connect(address);
        new Thread(() => Receive(client)) { IsBackground = true }.Start();
    }

    void Receive(TcpClient client)
    {
        m_stream = client.GetStream();
        ZPackage hello = new();
        hello.Write((int)Message.Hello); hello.Write(m_uid);
        Send(hello);
        BinaryReader reader = new(m_stream);
        try { while (true) m_received.Enqueue(reader.ReadBytes(reader.ReadInt32())); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        m_received.Enqueue(null);
    }

    void Send(ZPackage package)
    {
        byte[] data = package.GetArray();
        try { m_stream.Write(BitConverter.GetBytes(data.Length)); m_stream.Write(data); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    /// <summary>Handles what arrived, then tells the other peer about the objects this peer owns.</summary>
    void Update()
    {
        while (m_received.TryDequeue(out byte[] data))
        {
            if (data == null) { Disconnected(); return; }
            ZPackage package = new(data);
            switch ((Message)package.ReadInt())
            {
                case Message.Hello: Connected(package.ReadLong()); break;
                case Message.RoutedRpc: ZRoutedRpc.instance?.HandleRoutedRPC(package.ReadPackage()); break;
                case Message.Objects: ReceiveObjects(package); break;
            }
        }
        if (ZRoutedRpc.instance?.m_send != null) SendObjects();
    }

    void Connected(long peer)
    {
        // A client's session gets a new router, as the game's does; the server's router gains the peer.
        if (!m_isServer) new ZRoutedRpc(false) { m_serverPeerID = peer };
        ZRoutedRpc.instance.m_send = call => { ZPackage message = new(); message.Write((int)Message.RoutedRpc); message.Write(call); Send(message); };
        Console.WriteLine(m_isServer ? "A client connected." : "Connected to the server.");
    }

    void Disconnected()
    {
        if (m_isServer) { ZRoutedRpc.instance.m_send = null; Console.WriteLine("The client disconnected."); return; }
        // As in the game, the client's session ends with its connection.
        ZRoutedRpc.instance = null;
        instance = null;
        Destroy(this);
        Console.WriteLine("The connection to the server ended; the session is over.");
    }

    void SendObjects()
    {
        ZNetView[] owned = ZNetScene.instance.Instances.Where(v => v.IsOwner()).ToArray();
        ZPackage message = new();
        message.Write((int)Message.Objects); message.Write(owned.Length);
        foreach (ZNetView view in owned)
        {
            ZDO zdo = view.GetZDO();
            message.Write(zdo.m_uid); message.Write(zdo.m_prefab); message.Write(zdo.GetOwner()); message.Write(view.transform.position);
            message.Write(zdo.GetFloat(ZDOVars.s_health)); message.Write(zdo.GetFloat(ZDOVars.s_maxHealth));
        }
        Send(message);
    }

    /// <summary>Makes a copy of each object that the other peer owns, with the same ZDOID and owner, and keeps it up to date.</summary>
    static void ReceiveObjects(ZPackage message)
    {
        for (int count = message.ReadInt(); count > 0; count--)
        {
            ZDO zdo = new(message.ReadZDOID(), 0L) { m_prefab = message.ReadString() };
            zdo.SetOwner(message.ReadLong());
            Vector3 position = message.ReadVector3();
            float health = message.ReadSingle(), maxHealth = message.ReadSingle();
            GameObject go = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (go == null)
            {
                go = new GameObject(zdo.m_prefab);
                ZNetView.s_initZDO = zdo;
                go.AddComponent<ZNetView>();
                if (zdo.m_prefab == "Player") go.AddComponent<Player>(); else go.AddComponent<Character>();
            }
            go.transform.position = position;
            zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_health, health);
            zdo.Set(ZDOVars.s_maxHealth, maxHealth);
        }
    }

    void OnDestroy()
    {
        m_listener?.Stop();
        m_stream?.Close();
        if (instance == this) instance = null;
    }
}
