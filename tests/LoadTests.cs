/*
 * MelonLoader loads the mod, which creates its settings, extracts its sounds, is patched, and
 * names its settings in the game's language once the game is ready.
 */
using Example;
using Xunit;
using static SwarmKit.Jackpot.Tests.Session;

namespace SwarmKit.Jackpot.Tests;

public sealed class LoadTests
{
    [Fact]
    public void LoadsWithItsSettingsSoundsAndPatches()
    {
        StartFresh(new Options(Language: "fr"));
        Assert.Contains("[MelonLoader] Jackpot v1.0.0 by SwarmKit, 4 method(s) patched.", StandIn.Output.Lines);
        Assert.True(File.Exists(Path.Combine(Folder, "UserData", "SwarmKit", "Jackpot", "max.wav")));
        Assert.True(File.Exists(Path.Combine(Folder, "UserData", "SwarmKit", "Jackpot", "konstantinos.wav")));
        Play(1);
        Program.Stop();

        var file = File.ReadAllText(Prefs);
        Assert.Contains("# Jackpot\n[SwarmKit_Jackpot]", file);
        Assert.Contains("# Tirage automatique\n# Spin on its own every Interval seconds. When off, only the keys spin it.\nAutoSpin = true", file);
        var odds = file[file.IndexOf("[SwarmKit_Jackpot_Odds]")..file.IndexOf("[SwarmKit_Jackpot_Alerts]")];
        Assert.Equal(27, odds.Split('\n').Count(l => l.Contains(" = ")));
        Assert.Contains("# Rien\n# Weight of a losing spin", odds);
        var alerts = file[file.IndexOf("[SwarmKit_Jackpot_Alerts]")..];
        Assert.Contains("BlackHole = true", alerts);
        Assert.Contains("Doping = false", alerts);

        // A value edited in the file is the one read on the next start, here in English.
        File.WriteAllText(Prefs, file.Replace("FirstSpin = 45.0", "FirstSpin = 5.0"));
        Program.Start(new Options(Language: "en"));
        Assert.Contains(Play(6), l => l.StartsWith("[Jackpot] Jackpot : chance "));
        Program.Stop();
        Assert.Contains("# Auto spin\n", File.ReadAllText(Prefs));
    }

    [Fact]
    public void AutoSpinDefaultsToOffForADeveloper()
    {
        StartFresh(Developer);
        Program.Stop();
        Assert.Contains("AutoSpin = false", File.ReadAllText(Prefs));
        StartFresh(new Options());
        Program.Stop();
        Assert.Contains("AutoSpin = true", File.ReadAllText(Prefs));
    }
}
