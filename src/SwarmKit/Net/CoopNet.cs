/*
 * Text messages between the host and the coop clients that have a SwarmKit mod, on named
 * channels, carried by the game's networking. A client announces itself when it joins; the host
 * sends only to the clients that did. Messages from the host come from id 0, those from a client
 * from its connection's id.
 */
using Il2CppMirror;

namespace SwarmKit.Net;

/// <summary>A SwarmKit message: its channel and its text.</summary>
public struct ModMessage : NetworkMessage
{
    public string Channel;
    public string Data;
}

public static class CoopNet
{
    /// <summary>The channel a client announces the mod on when it joins.</summary>
    private const string Hello = "SwarmKit.Hello";
    private static readonly Dictionary<string, List<Action<int, string>>> Handlers = new();
    private static readonly HashSet<int> Modded = new();

    static CoopNet()
    {
        NetworkServer.RegisterHandler<ModMessage>((connection, message) =>
        {
            if (message.Channel == Hello) Modded.Add(connection.connectionId);
            else Dispatch(connection.connectionId, message);
        });
        NetworkClient.RegisterHandler<ModMessage>(message => Dispatch(0, message));
        NetworkClient.OnConnectedEvent += () => NetworkClient.Send(new ModMessage { Channel = Hello, Data = "" });
    }

    /// <summary>The connected clients that have the mod.</summary>
    public static IReadOnlyCollection<int> ModdedClients
    {
        get
        {
            lock (NetworkServer.connections) return Modded.Where(NetworkServer.connections.ContainsKey).ToList();
        }
    }

    /// <summary>Calls <paramref name="handler"/> with the sender's id and the text of each message on the channel.</summary>
    public static void On(string channel, Action<int, string> handler)
    {
        if (!Handlers.TryGetValue(channel, out var list)) Handlers[channel] = list = new();
        list.Add(handler);
    }

    /// <summary>Sends from the host to every client that has the mod; false when this machine is not the host.</summary>
    public static bool SendToAll(string channel, string data)
    {
        if (!NetworkServer.active) return false;
        var message = new ModMessage { Channel = channel, Data = data };
        lock (NetworkServer.connections)
            foreach (var id in Modded)
                if (NetworkServer.connections.TryGetValue(id, out var connection)) connection.Send(message);
        return true;
    }

    private static void Dispatch(int from, ModMessage message)
    {
        if (message.Channel == null || !Handlers.TryGetValue(message.Channel, out var list)) return;
        foreach (var handler in list) handler(from, message.Data ?? "");
    }
}
