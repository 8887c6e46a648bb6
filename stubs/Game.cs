// Stand-in for the game (Valheim): cart, player, messages, localization and a loopback TCP network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"{type}: {msg}");
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
}

public class Localization
{
    public static readonly Localization instance = new();

    /// <summary>
    /// Swaps two fixed tokens for fixed key names, whereas the game looks tokens up in its language
    /// tables.
    /// </summary>
    public string Localize(string text) => text.Replace("$KEY_AltPlace", "LeftShift").Replace("$KEY_Use", "E");
}

public class Vagon : MonoBehaviour
{
    private Humanoid user;

    private void Awake() { }

    public string GetHoverText() => Localization.instance.Localize("Cart\n[<color=yellow><b>$KEY_Use</b></color>] Use");

    // Attaches the cart to the character, or lets it go.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        user = user ? null : character;
        return true;
    }

    public bool InUse() => user;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> peers = new();
    private TcpListener listener;

    public static void StartServer(int port)
    {
        instance = new GameObject().AddComponent<ZNet>();
        (instance.listener = new TcpListener(IPAddress.Loopback, port)).Start();
    }

    public static void StartClient(string host, int port)
    {
        instance = new GameObject().AddComponent<ZNet>();
        instance.Connect(new TcpClient(host, port));
    }

    private void Connect(TcpClient client)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(client) };
        peers.Add(peer);
        OnNewConnection(peer);
    }

    /// <summary>
    /// Empty in this stub, so a connection runs only Harmony postfixes; the game's method sets up
    /// its own RPCs for the peer.
    /// </summary>
    private void OnNewConnection(ZNetPeer peer) { }

    public bool IsServer() => listener != null;

    public List<ZNetPeer> GetPeers() => peers;

    public void Disconnect(ZNetPeer peer)
    {
        peers.Remove(peer);
        peer.m_rpc.client.Close();
    }

    public void Shutdown()
    {
        peers.ToList().ForEach(Disconnect);
        listener?.Stop();
    }

    private void Update()
    {
        while (listener?.Pending() == true) Connect(listener.AcceptTcpClient());
        foreach (ZNetPeer peer in peers.ToList())
        {
            if (peer.m_rpc.client.Available > 0) peer.m_rpc.Receive();
            else if (peer.m_rpc.client.Client.Poll(0, SelectMode.SelectRead)) Disconnect(peer);
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
}

public class ZRpc
{
    internal readonly TcpClient client;
    private readonly Dictionary<string, Action<ZPackage>> handlers = new();

    public ZRpc(TcpClient client) => this.client = client;

    public void Register<T>(string name, Action<ZRpc, T> handler) => handlers[name] = package => handler(this, (T)(object)package);

    public void Invoke(string method, params object[] parameters)
    {
        // Only the first argument is sent, and it must be a ZPackage; the game's ZRpc serializes
        // any number of supported arguments.
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        lock (client)
        {
            var writer = new BinaryWriter(client.GetStream());
            writer.Write(method);
            writer.Write(data.Length);
            writer.Write(data);
        }
    }

    internal void Receive()
    {
        var reader = new BinaryReader(client.GetStream());
        string method = reader.ReadString();
        var package = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
        if (handlers.TryGetValue(method, out Action<ZPackage> handler)) handler(package);
    }
}

public class ZPackage
{
    private readonly MemoryStream stream = new();

    public ZPackage(params byte[] data)
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public void Write(string value) => new BinaryWriter(stream).Write(value);
    public void Write(int value) => new BinaryWriter(stream).Write(value);
    public string ReadString() => new BinaryReader(stream).ReadString();
    public int ReadInt() => new BinaryReader(stream).ReadInt32();
    public byte[] GetArray() => stream.ToArray();
}
