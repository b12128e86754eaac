/*
 * The coop host sends its spins to the modded clients and its effects reach every player; a
 * client replays the host's spins and refuses what it cannot read. The other side is a bare peer
 * on loopback that speaks the stand-in network's lines.
 */
using System.Net;
using System.Net.Sockets;
using Example;
using Il2CppContent.Scripts.Managers;
using Il2CppMirror;
using UnityEngine;
using Xunit;
using static SwarmKit.Jackpot.Tests.Session;

namespace SwarmKit.Jackpot.Tests;

/// <summary>
/// Each test starts the game through Session and takes the other side itself with a loopback
/// TcpClient. Attach fills the three fields below, the tests read and write lines through them, and
/// Dispose stops the game and closes the socket.
/// </summary>
public sealed class CoopTests : IDisposable
{
    /// <summary>
    /// Null until Attach runs, which is why Dispose uses the null-conditional call.
    /// </summary>
    private TcpClient _peer;
    private StreamReader _in;
    private StreamWriter _out;

    /// <summary>
    /// Binding to port 0 lets the system pick a free loopback port. The port is read and the
    /// listener stopped at once, so the game can listen on it as host.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Data goes into the JSON text without escaping. Every value the tests send is plain digits,
    /// spaces or a word.
    /// </summary>
    private void Write(string channel, string data) =>
        _out.WriteLine($"SwarmKit.Net.ModMessage {{\"Channel\":\"{channel}\",\"Data\":\"{data}\"}}");

    /// <summary>Sends a message from the peer and waits until it has come in.</summary>
    private void Send(string channel, string data)
    {
        Write(channel, data);
        // The game may be on either side, so both NetworkClient.Waiting and NetworkServer.Waiting
        // are polled. If neither turns true within a minute, the assertion fails the test.
        Assert.True(SpinWait.SpinUntil(() => NetworkClient.Waiting || NetworkServer.Waiting, TimeSpan.FromMinutes(1)));
    }

    /// <summary>
    /// Reader and writer share the socket's one stream. AutoFlush pushes each WriteLine to the game
    /// without a separate Flush.
    /// </summary>
    private void Attach(TcpClient tcp)
    {
        _peer = tcp;
        _in = new StreamReader(tcp.GetStream());
        _out = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
    }

    [Fact]
    public void HostSendsItsSpinsAndReachesEveryPlayer()
    {
        // The peer needs a port known before the game starts, because the game is the one
        // listening here.
        var port = FreePort();
        var client = Task.Run(async () =>
        {
            // The game's listener exists only once Start has run, so connecting is retried every
            // 50 ms. Failures with tries 0 to 1199 are caught, so there are 1201 attempts in all.
            // The last failure escapes the when filter and faults the task.
            for (var tries = 0; ; tries++)
                try
                {
                    var tcp = new TcpClient();
                    await tcp.ConnectAsync(IPAddress.Loopback, port);
                    return tcp;
                }
                catch (SocketException) when (tries < 1200) { await Task.Delay(50); }
        });
        // Hello is written only after the connection succeeds. Start runs meanwhile on the test
        // thread, and joined.Wait makes sure the peer is attached before anything is played.
        var joined = Task.Run(async () =>
        {
            Attach(await client);
            Write("SwarmKit.Hello", "");
        });
        Start(Developer with { Mode = RunMode.CoopHost, Port = port });
        joined.Wait();
        // The local coop player is looked for once a second, and the run armed once it is found.
        Assert.Contains(Play(2), l => l.StartsWith("[Jackpot] Jackpot : chances") && l.Contains("Chute de cargo 0 % (Alt+6)"));
        // Ctrl+1 forces the black hole. With one peer attached, the log counts one recipient.
        var hole = Press(7, KeyCode.Alpha1, KeyCode.LeftControl);
        Assert.Contains(hole, l => l.StartsWith("[Jackpot] Jackpot : tirage envoyé à 1 joueur(s) — Trou noir"));
        // The host's spin is the next line on the socket. The pattern fixes the first field at 0
        // and the last at 1 and accepts any digits between. The client test replays "0 6 1", which
        // has this shape, as a forced black hole.
        var sent = _in.ReadLine();
        Assert.Matches("^SwarmKit.Net.ModMessage .*\"Channel\":\"Jackpot.Spin\",\"Data\":\"0 \\d+ 1\"", sent);
        Assert.Contains("[Jackpot] Jackpot : trou noir coop — joueur 1 : 3, joueur 2 : 2 (1 sans propriétaire, donnés au plus proche).", hole);
        Assert.Contains("[Unity] particles « SwarmKit.Jackpot.TrouNoir » playing in RGBA(0.55, 0.12, 0.95, 1)", hole);

        // Ctrl+2 must send both RPCs for each of players 1 and 2, not only the local one.
        var grace = Press(6, KeyCode.Alpha2, KeyCode.LeftControl);
        foreach (var player in new[] { 1, 2 })
        {
            Assert.Contains($"[Game] coop RPC: player {player} TEMPORARY_INVINCIBILITY for 10 s", grace);
            Assert.Contains($"[Game] coop RPC: player {player} INDULGENCE_CHARM cooldown reduction (item #27)", grace);
        }

        // Ctrl+6 with Ctrl drops one cherry per player index; the log maps players 11 and 12 to
        // indexes 0 and 1.
        var cherry = Press(6, KeyCode.Alpha6, KeyCode.LeftControl);
        Assert.Contains(cherry, l => l.StartsWith("[Game] coop loot for player index 0: Sakura cherry at"));
        Assert.Contains(cherry, l => l.StartsWith("[Game] coop loot for player index 1: Sakura cherry at"));
        Assert.Contains("[Jackpot] Jackpot : 1 objet(s) par joueur — joueur 11 → index 0, joueur 12 → index 1.", cherry);

        // Cargo has no odds in coop but a key forces it: the crates go around the local coop player.
        Assert.Contains("[Jackpot] Jackpot : 12 caisse(s) posée(s).", Press(6, KeyCode.Alpha6, KeyCode.LeftAlt));

        var horde = Press(12, KeyCode.Alpha1, KeyCode.LeftShift);
        // FindIndex returns -1 when a line is missing. InRange(registered, 0, wave) therefore
        // fails unless both lines exist and the visuals are registered no later than the wave.
        var registered = Array.FindIndex(horde, l => l.StartsWith("[Game] coop pool: visuals"));
        var wave = Array.FindIndex(horde, l => l.StartsWith("[Game] wave"));
        Assert.InRange(registered, 0, wave);
        Assert.DoesNotContain(horde, l => l.Contains("no visuals registered"));
        Assert.Contains(horde, l => l.StartsWith("[Jackpot] Jackpot : recensement hôte 4 s après") && l.Contains(": 8 ("));

        // A spin sent by a client is not the host's: refused.
        Send("Jackpot.Spin", "0 6 1");
        Assert.Contains("[Jackpot] WARNING: Jackpot : tirage reçu illisible « 0 6 1 ».", Play(1));
    }

    [Fact]
    public void ClientReplaysTheHostSpinAndRefusesWhatItCannotRead()
    {
        // A listener on port 0 plays the host. The accept is started before Start so the game's
        // connect is taken, and .Result blocks until it is.
        var host = new TcpListener(IPAddress.Loopback, 0);
        host.Start();
        var accepted = host.AcceptTcpClientAsync();
        try
        {
            Start(Developer with { Mode = RunMode.CoopClient, Port = ((IPEndPoint)host.LocalEndpoint).Port });
            Attach(accepted.Result);
            // The client's first line must be its Hello, before any spin arrives.
            Assert.Contains("\"Channel\":\"SwarmKit.Hello\"", _in.ReadLine());
            Play(1);

            Send("Jackpot.Spin", "0 6 1");
            var hole = Play(4);
            Assert.Contains("[HUD] Résultat : « Black hole »", hole);
            Assert.Contains("[Jackpot] Jackpot : Trou noir (forcé) (affichage)", hole);
            Assert.Contains("[Unity] particles « SwarmKit.Jackpot.TrouNoir » playing in RGBA(0.55, 0.12, 0.95, 1)", hole);
            // No "chance" line means the client showed the host's result without drawing a spin of
            // its own.
            Assert.DoesNotContain(hole, l => l.StartsWith("[Jackpot] Jackpot : chance "));

            // A first field of -1 is replayed as "Rien", a display-only losing spin.
            Send("Jackpot.Spin", "-1 6 0");
            Assert.Contains("[Jackpot] Jackpot : Rien (affichage)", Play(6));

            Send("Jackpot.Spin", "26 6 0");
            var refused = Play(1);
            Send("Jackpot.Spin", "horde");
            // Output from both refused messages is joined so that one check covers them. Neither
            // may bring a result onto the HUD.
            refused = [.. refused, .. Play(6)];
            Assert.Contains("[Jackpot] WARNING: Jackpot : tirage reçu illisible « 26 6 0 ».", refused);
            Assert.Contains("[Jackpot] WARNING: Jackpot : tirage reçu illisible « horde ».", refused);
            Assert.DoesNotContain(refused, l => l.StartsWith("[HUD] Résultat"));
        }
        finally { host.Stop(); }
    }

    /// <summary>
    /// Session stops the game only if a mod is still loaded, so the game is stopped here directly
    /// before the peer's socket is released.
    /// </summary>
    public void Dispose()
    {
        Program.Stop();
        _peer?.Dispose();
    }
}
