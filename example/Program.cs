/*
 * The host's part and no more: in the working directory (the game's folder, where UserData
 * lives) it loads the built mod through the stand-in MelonLoader, starts the stand-in game and a
 * run (solo, coop host or coop client), steps frames for the seconds of play asked, presses keys
 * when told, then ends the run and quits.
 */
using System.Diagnostics;
using Il2CppContent.Scripts.Managers;
using Il2CppMirror;
using MelonLoader;
using StandIn;
using SwarmKit.Net;
using UnityEngine;

namespace Example;

public sealed record Options(
    float Seconds = 120, string Language = "en", bool Debug = false, float Luck = 0, RunMode Mode = RunMode.Solo,
    int Port = 7777, int Clients = 1, string Mod = null, List<(float At, KeyCode Key, KeyCode[] Held)> Presses = null)
{
    public static Options Parse(string[] args)
    {
        var options = new Options(Presses: new());
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            options = args[i] switch
            {
                "--seconds" => options with { Seconds = float.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture) },
                "--language" => options with { Language = Next() },
                "--debug" => options with { Debug = true },
                "--luck" => options with { Luck = float.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture) },
                "--coop" => options with { Mode = Next() == "client" ? RunMode.CoopClient : RunMode.CoopHost },
                "--port" => options with { Port = int.Parse(Next()) },
                "--clients" => options with { Clients = int.Parse(Next()) },
                "--mod" => options with { Mod = Next() },
                "--press" => options with { Presses = options.Presses.Append(Press(Next())).ToList() },
                _ => throw new ArgumentException($"unknown option {args[i]}"),
            };
        }
        return options;
    }

    /// <summary>"12:Ctrl+1" is the 1 key with Ctrl held at 12 s of play; Alt, Shift and F6 likewise.</summary>
    private static (float, KeyCode, KeyCode[]) Press(string text)
    {
        var (at, keys) = (text[..text.IndexOf(':')], text[(text.IndexOf(':') + 1)..].Split('+'));
        KeyCode Key(string k) => k switch
        {
            "Ctrl" => KeyCode.LeftControl, "Alt" => KeyCode.LeftAlt, "Shift" => KeyCode.LeftShift,
            _ when k.Length == 1 && char.IsDigit(k[0]) => KeyCode.Alpha0 + (k[0] - '0'),
            _ => Enum.Parse<KeyCode>(k),
        };
        return (float.Parse(at, System.Globalization.CultureInfo.InvariantCulture), Key(keys[^1]), keys[..^1].Select(Key).ToArray());
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        Options options;
        try { options = Options.Parse(args); }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("usage: Example [--seconds S] [--language fr|en] [--debug] [--luck L] [--coop host|client] [--port P] [--clients N] [--press S:KEY]... [--mod DLL]");
            return 2;
        }
        if (Start(options) == null) return 1;
        Play(options);
        Stop();
        return 0;
    }

    /// <summary>The game starts: MelonLoader loads the mod, the game loads its data, the network joins, the run starts.</summary>
    public static MelonMod Start(Options options)
    {
        Engine.Reset();
        MelonHost.Debug = options.Debug;
        var mod = MelonHost.Load(options.Mod ?? Path.Combine(AppContext.BaseDirectory, "SwarmKit.Jackpot.dll"));
        if (mod == null) return null;
        var game = GameManager.Boot(options.Language);
        Engine.Frame();

        if (options.Mode == RunMode.CoopHost)
        {
            NetworkServer.Listen(options.Port);
            // The run starts once the clients have joined, within a minute.
            var clock = Stopwatch.StartNew();
            while (CoopNet.ModdedClients.Count < options.Clients && clock.Elapsed.TotalSeconds < 60) { Engine.Frame(); Thread.Sleep(10); }
        }
        else if (options.Mode == RunMode.CoopClient)
        {
            var clock = Stopwatch.StartNew();
            while (!NetworkClient.Connect(options.Port))
                if (clock.Elapsed.TotalSeconds > 60) { Output.Write("[Example] no host answered"); return null; }
                else Thread.Sleep(200);
        }
        game.StartRun(options.Mode, options.Luck);
        return mod;
    }

    /// <summary>Steps the seconds of play, pressing the keys on time; a client plays until its host leaves, then ten seconds more.</summary>
    public static void Play(Options options)
    {
        var presses = new Queue<(float At, KeyCode Key, KeyCode[] Held)>((options.Presses ?? new()).OrderBy(p => p.At));
        var frames = 0;
        bool Playing() => options.Mode == RunMode.CoopClient ? NetworkClient.isConnected : frames < options.Seconds * 60;
        for (; Playing(); frames++)
        {
            while (presses.Count > 0 && presses.Peek().At * 60 <= frames)
            {
                var (at, key, held) = presses.Dequeue();
                Output.Write($"[Example] {at:0.#} s: {string.Join("+", held.Append(key))}");
                Engine.Press(key, held);
            }
            Engine.Frame();
            // Coop keeps to real time (sixty times as fast) on both sides, so that the host's spins come during the client's play.
            if (options.Mode != RunMode.Solo) Thread.Sleep(1);
        }
        if (options.Mode == RunMode.CoopClient) Engine.Run(10);
    }

    /// <summary>The run ends and the game quits: the preferences are written.</summary>
    public static void Stop()
    {
        GameManager.Instance?.EndRun();
        Engine.Frame();
        NetworkServer.Shutdown();
        NetworkClient.Disconnect();
        MelonHost.Quit();
    }
}
