// Stands in for the game's own classes, which no registry serves: one machine's network (its role,
// its peers and the messages between them), its local player and its platform user. Messages that
// peers send are handed in by the host through Receive; every outgoing one is printed and kept in
// ZNet.Sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>Values written in order and read back in that order, each tagged with its kind.</summary>
public class ZPackage
{
    private readonly List<byte> m_data = new List<byte>();
    private int m_pos;

    public ZPackage()
    {
    }

    public ZPackage(byte[] data)
    {
        m_data.AddRange(data);
    }

    public byte[] GetArray() => m_data.ToArray();

    public void Write(int value) => Put('i', BitConverter.GetBytes(value));

    public void Write(string value) => Put('s', Encoding.UTF8.GetBytes(value));

    public void Write(byte[] value) => Put('b', value);

    public int ReadInt() => BitConverter.ToInt32(Take('i'), 0);

    public string ReadString() => Encoding.UTF8.GetString(Take('s'));

    public byte[] ReadByteArray() => Take('b');

    private void Put(char kind, byte[] bytes)
    {
        m_data.Add((byte)kind);
        m_data.AddRange(BitConverter.GetBytes(bytes.Length));
        m_data.AddRange(bytes);
    }

    private byte[] Take(char kind)
    {
        if (m_pos >= m_data.Count || m_data[m_pos] != kind)
        {
            throw new InvalidOperationException($"The package holds no '{kind}' value at {m_pos}");
        }
        int length = BitConverter.ToInt32(m_data.GetRange(m_pos + 1, 4).ToArray(), 0);
        byte[] bytes = m_data.GetRange(m_pos + 5, length).ToArray();
        m_pos += 5 + length;
        return bytes;
    }

    public override string ToString()
    {
        var copy = new ZPackage(GetArray());
        var values = new List<string>();
        while (copy.m_pos < copy.m_data.Count)
        {
            char kind = (char)copy.m_data[copy.m_pos];
            values.Add(kind == 's' ? copy.ReadString() : kind == 'i' ? copy.ReadInt().ToString() : copy.ReadByteArray().Length + " bytes");
        }
        return string.Join(" | ", values);
    }
}

/// <summary>One peer's connection: its handlers by name, and what is sent to it.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<object[]>> m_functions = new Dictionary<string, Action<object[]>>();
    private readonly string m_peerName;

    public ZRpc(string peerName)
    {
        m_peerName = peerName;
    }

    public void Register<T>(string name, Action<ZRpc, T> function)
    {
        m_functions[name] = args => function(this, (T)args[0]);
    }

    public void Invoke(string method, params object[] args) => ZNet.Send(m_peerName, method, args);

    /// <summary>The host's part: the peer sent this message over its connection.</summary>
    public void Receive(string method, params object[] args) => ZRoutedRpc.Dispatch(m_functions, method, args);
}

/// <summary>Routed messages by peer id; one to this machine's own id is handled here.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private readonly Dictionary<string, Action<object[]>> m_functions = new Dictionary<string, Action<object[]>>();
    private readonly long m_id;
    private long m_sender;

    public ZRoutedRpc(long id)
    {
        m_id = id;
    }

    public void Register<T>(string name, Action<long, T> function)
    {
        m_functions[name] = args => function(m_sender, (T)args[0]);
    }

    public long GetServerPeerID() => ZNet.instance.IsServer() ? m_id : ZNet.instance.GetPeers().FirstOrDefault()?.m_uid ?? 0L;

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        if (target == m_id)
        {
            Receive(m_id, method, args);
            return;
        }
        ZNet.Send(target == Everybody ? "everybody" : ZNet.instance.GetPeer(target)?.m_playerName ?? target.ToString(), method, args);
    }

    /// <summary>The host's part: the peer with this id sent a routed message.</summary>
    public void Receive(long sender, string method, params object[] args)
    {
        m_sender = sender;
        Dispatch(m_functions, method, args);
    }

    internal static void Dispatch(Dictionary<string, Action<object[]>> functions, string method, object[] args)
    {
        if (functions.TryGetValue(method, out Action<object[]> function))
        {
            function(args);
            return;
        }
        Console.WriteLine($"No handler for {method}");
    }
}

/// <summary>
/// The machine's role (a dedicated server, or a client connected to a server) and its peers. On a
/// client the only peer is the server.
/// </summary>
public class ZNet
{
    public static ZNet instance;
    public static readonly List<(string Target, string Method, object[] Args)> Sent = new List<(string, string, object[])>();

    private readonly bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private long m_lastUid = 1L;

    public ZNet(bool isServer)
    {
        m_isServer = isServer;
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(isServer ? 1L : 2L);
    }

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    /// <summary>The host's part: a peer connects; HOST is its socket's host name.</summary>
    public ZNetPeer Connect(string name, string host)
    {
        var peer = new ZNetPeer(m_isServer ? ++m_lastUid : 1L, name, host);
        m_peers.Add(peer);
        Console.WriteLine($"{name} connected");
        return peer;
    }

    public void Kick(string name) => Drop("Kicked", name);

    public void Ban(string name) => Drop("Banned", name);

    private void Drop(string action, string name)
    {
        Console.WriteLine($"{action} {name}");
        m_peers.RemoveAll(peer => peer.m_playerName == name);
    }

    internal static void Send(string target, string method, object[] args)
    {
        Sent.Add((target, method, args));
        Console.WriteLine($"-> {target}: {method}({string.Join(", ", args)})");
    }
}

public class ZNetPeer
{
    public readonly long m_uid;
    public readonly string m_playerName;
    public readonly ZRpc m_rpc;
    public readonly ZSocket m_socket;

    public ZNetPeer(long uid, string playerName, string hostName)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_rpc = new ZRpc(playerName);
        m_socket = new ZSocket(hostName);
    }
}

public class ZSocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName() => m_hostName;
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Player
{
    public static Player m_localPlayer;
    private readonly string m_name;

    public Player(string name)
    {
        m_name = name;
    }

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"{m_name} sees ({type}): {msg}");
}

public class Talker
{
    public enum Type
    {
        Shout
    }
}

public class UserInfo
{
    public string Name;
    public string Gamertag;
    public string NetworkUserId;

    public override string ToString() => Name;
}

public static class PlatformManager
{
    public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
}

public class DistributionPlatform
{
    public LocalUser LocalUser { get; } = new LocalUser();
}

public class LocalUser
{
    public string PlatformUserID { get; } = Environment.UserName;
}
