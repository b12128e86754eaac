/*
 * Stand-in for Mirror, the game's networking: a server and a client that carry typed messages
 * over TCP on this machine's loopback, one JSON line a message, received on a background thread
 * and handed to the handlers at the start of each frame.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using StandIn;

namespace Il2CppMirror
{
    public interface NetworkMessage { }

    internal sealed class Link
    {
        private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
        private readonly TcpClient _tcp;
        private readonly StreamWriter _writer;

        internal Link(TcpClient tcp, ConcurrentQueue<(Link, string, string)> inbox)
        {
            _tcp = tcp;
            var stream = tcp.GetStream();
            _writer = new StreamWriter(stream) { AutoFlush = true };
            var reader = new StreamReader(stream);
            new Thread(() =>
            {
                try
                {
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        var cut = line.IndexOf(' ');
                        if (cut > 0) inbox.Enqueue((this, line[..cut], line[(cut + 1)..]));
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                Closed = true;
            }) { IsBackground = true }.Start();
        }

        /// <summary>The other side has left.</summary>
        internal volatile bool Closed;

        internal void Send<T>(T message)
        {
            // Each message goes out as one line holding the type's full name, a space and the
            // message's fields as JSON, where Mirror writes a binary message with its own writers.
            lock (_writer) _writer.WriteLine(typeof(T).FullName + " " + JsonSerializer.Serialize(message, Json));
        }

        internal static object Read(Type type, string body) => JsonSerializer.Deserialize(body, type, Json);

        internal void Close() => _tcp.Close();
    }

    public sealed class NetworkConnectionToClient
    {
        internal Link Link;
        public int connectionId { get; internal set; }
        public void Send<T>(T message) where T : struct, NetworkMessage => Link.Send(message);
    }

    public static class NetworkServer
    {
        private static readonly ConcurrentQueue<(Link, string, string)> Inbox = new();
        private static readonly Dictionary<string, (Type Type, Action<NetworkConnectionToClient, object> Handle)> Handlers = new();
        private static TcpListener _listener;
        private static int _lastId;

        public static bool active { get; private set; }
        /// <summary>Stand-in only: a message has come and waits for the next frame.</summary>
        public static bool Waiting => !Inbox.IsEmpty;
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new();

        /// <summary>Listens on this machine's loopback, on the port given.</summary>
        public static void Listen(int port)
        {
            // Here the argument is the port. Mirror's Listen takes the most connections it allows,
            // and its transport chooses the port.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            active = true;
            Engine.Polling += Poll;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var tcp = _listener.AcceptTcpClient();
                        var connection = new NetworkConnectionToClient { connectionId = Interlocked.Increment(ref _lastId) };
                        connection.Link = new Link(tcp, Inbox);
                        lock (connections) connections[connection.connectionId] = connection;
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            Output.Write($"[Mirror] server listening on port {port}");
        }

        public static void Shutdown()
        {
            if (!active) return;
            active = false;
            Engine.Polling -= Poll;
            _listener.Stop();
            lock (connections)
            {
                foreach (var c in connections.Values) c.Link.Close();
                connections.Clear();
            }
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler) where T : struct, NetworkMessage =>
            Handlers[typeof(T).FullName!] = (typeof(T), (c, m) => handler(c, (T)m));

        private static void Poll()
        {
            while (Inbox.TryDequeue(out var item))
            {
                var (link, type, body) = item;
                NetworkConnectionToClient from;
                lock (connections) from = connections.Values.FirstOrDefault(c => c.Link == link);
                if (from != null && Handlers.TryGetValue(type, out var handler)) handler.Handle(from, Link.Read(handler.Type, body));
            }
        }
    }

    public static class NetworkClient
    {
        private static readonly ConcurrentQueue<(Link, string, string)> Inbox = new();
        private static readonly Dictionary<string, (Type Type, Action<object> Handle)> Handlers = new();
        private static Link _link;

        public static bool isConnected => _link is { Closed: false };
        /// <summary>Stand-in only: a message has come and waits for the next frame.</summary>
        public static bool Waiting => !Inbox.IsEmpty;
        public static event Action OnConnectedEvent;

        /// <summary>Connects to a server on this machine's loopback, on the port given; false when none answers.</summary>
        public static bool Connect(int port)
        {
            var tcp = new TcpClient();
            // The connection is made at once, and OnConnectedEvent runs before this returns true.
            // Mirror's Connect takes an address, returns nothing, and raises the event later, when
            // its transport reports the connection.
            try { tcp.Connect(IPAddress.Loopback, port); }
            catch (SocketException) { tcp.Dispose(); return false; }
            _link = new Link(tcp, Inbox);
            Engine.Polling += Poll;
            Output.Write($"[Mirror] client connected to port {port}");
            OnConnectedEvent?.Invoke();
            return true;
        }

        public static void Disconnect()
        {
            if (_link == null) return;
            Engine.Polling -= Poll;
            _link.Close();
            _link = null;
        }

        public static void Send<T>(T message) where T : struct, NetworkMessage => _link?.Send(message);

        public static void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage =>
            Handlers[typeof(T).FullName!] = (typeof(T), m => handler((T)m));

        private static void Poll()
        {
            while (Inbox.TryDequeue(out var item))
                if (Handlers.TryGetValue(item.Item2, out var handler)) handler.Handle(Link.Read(handler.Type, item.Item3));
        }
    }
}
