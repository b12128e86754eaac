/*
 * Runs the example's game in this process, in one working directory of its own, with the
 * preferences file edited beforehand as a user would, and reads what the run printed.
 */
using Example;
using MelonLoader;
using StandIn;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SwarmKit.Jackpot.Tests;

internal static class Session
{
    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), $"jackpot-tests-{Environment.ProcessId}");
    internal static string Prefs => Path.Combine(Folder, "UserData", "MelonPreferences.cfg");
    /// <summary>A developer's game: MelonLoader in debug mode, so only the keys spin.</summary>
    internal static readonly Options Developer = new(Debug: true);
    private static string _defaults;
    private static int _mark;

    static Session()
    {
        Directory.CreateDirectory(Folder);
        Environment.CurrentDirectory = Folder;
    }

    /// <summary>The preferences file that a first start writes, with the settings changed (null removes one).</summary>
    private static void Settings(params (string Category, string Key, string Value)[] settings)
    {
        if (_defaults == null)
        {
            ClearUserData();
            Program.Start(new Options(Seconds: 0));
            Program.Stop();
            _defaults = File.ReadAllText(Prefs);
        }
        var lines = _defaults.Split('\n');
        var category = "";
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith('[')) category = lines[i].Trim('[', ']', '\r');
            var key = lines[i].Split(" = ")[0];
            foreach (var (c, k, value) in settings)
                if (c == category && (k == key || k == "*" && lines[i].Contains(" = ") && !lines[i].StartsWith('#')))
                    lines[i] = value == null ? "" : $"{key} = {value}";
        }
        File.WriteAllText(Prefs, string.Join('\n', lines));
    }

    /// <summary>Starts the game and a run with no UserData folder, as a new user does.</summary>
    internal static void StartFresh(Options options)
    {
        Stop();
        ClearUserData();
        Launch(options);
    }

    /// <summary>Only this event can be drawn, and no losing spin.</summary>
    internal static (string, string, string)[] Only(string key) =>
        [("SwarmKit_Jackpot_Odds", "*", "0.0"), ("SwarmKit_Jackpot_Odds", key, "100.0")];

    /// <summary>Starts the game and a run with the default preferences, but for the settings given.</summary>
    internal static void Start(Options options = null, params (string Category, string Key, string Value)[] settings)
    {
        Stop();
        options ??= new Options();
        // A developer's AutoSpin is left to its default, which debug mode turns off.
        Settings(options.Debug ? [.. settings, ("SwarmKit_Jackpot", "AutoSpin", null)] : settings);
        Launch(options);
    }

    /// <summary>The game of the previous test, if still going, quits.</summary>
    private static void Stop()
    {
        if (MelonHost.Loaded.Count > 0) Program.Stop();
    }

    private static void ClearUserData()
    {
        if (Directory.Exists(Path.Combine(Folder, "UserData"))) Directory.Delete(Path.Combine(Folder, "UserData"), true);
    }

    private static void Launch(Options options)
    {
        Program.Start(options);
        _mark = Output.Lines.Length;
    }

    /// <summary>Plays the seconds given and returns the lines printed since the start or the last call.</summary>
    internal static string[] Play(float seconds)
    {
        Engine.Run(seconds);
        var lines = Output.Lines;
        var since = lines[_mark..];
        _mark = lines.Length;
        return since;
    }

    /// <summary>Presses a key at once and plays the seconds given.</summary>
    internal static string[] Press(float seconds, KeyCode key, params KeyCode[] held)
    {
        Engine.Press(key, held);
        return Play(seconds);
    }
}
