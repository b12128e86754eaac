/*
 * A solo run's events, keys and alerts, each through the mod as the example loads it.
 */
using Example;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Instances.Breakables;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Pickups;
using Il2CppContent.Scripts.Managers;
using Il2CppFMODUnity;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static SwarmKit.Jackpot.Tests.Session;

namespace SwarmKit.Jackpot.Tests;

/// <summary>
/// Each test starts a game through Session, plays seconds or presses keys, and checks the printed
/// lines or the scene's objects.
/// </summary>
public sealed class SoloTests
{

    [Fact]
    public void AutoSpinComesAfterFirstSpinThenEveryInterval()
    {
        // Null options mean a non-developer game, so AutoSpin stays on. Only("Doping") makes every
        // spin Doping, with no losing chance.
        Start(null, Only("Doping"));
        // The first spin falls between 44 and 49 s, matching the default FirstSpin of 45. Playing
        // 44 s first checks that none comes early.
        Assert.DoesNotContain(Play(44), l => l.Contains("Jackpot : chance "));
        var spin = Play(5);
        Assert.Contains("[Jackpot] Jackpot : chance 0, tirage perdant 0 %", spin);
        Assert.Contains("[HUD] Résultat : « Doping »", spin);
        Assert.Contains("[Jackpot] Jackpot : Dopage", spin);
        Assert.Contains(spin, l => l.StartsWith("[Game] pickup « Doping syringe » at"));
        // The default interval is 90 s: the next spin comes at 135 s.
        Assert.DoesNotContain(Play(85), l => l.Contains("Jackpot : chance "));
        // 49 + 85 = 134 s shows no spin, and 134 + 2 = 136 s does, so the second spin lands at 135
        // s.
        Assert.Contains(Play(2), l => l.Contains("Jackpot : chance "));
    }

    [Fact]
    public void IntervalHasATenSecondFloor()
    {
        // An Interval of 5 is raised to 10. The first spin comes at 45 s and the next at 55 s: 46
        // + 8 = 54 shows nothing, and the following 2 seconds show it.
        Start(null, ("SwarmKit_Jackpot", "Interval", "5.0"));
        Play(46);
        Assert.DoesNotContain(Play(8), l => l.Contains("Jackpot : chance "));
        Assert.Contains(Play(2), l => l.Contains("Jackpot : chance "));
    }

    [Fact]
    public void KeysForceAnEventOrSpinWithoutAutoSpin()
    {
        Start(Developer);
        // A developer game never spins on its own, so 60 silent seconds pass.
        Assert.DoesNotContain(Play(60), l => l.Contains("Jackpot : chance "));
        Assert.Contains("[Jackpot] Jackpot : Trou noir (forcé)", Press(6, KeyCode.Alpha1, KeyCode.LeftControl));
        Assert.Contains("[Jackpot] Jackpot : Parieur (forcé)", Press(6, KeyCode.Alpha1, KeyCode.LeftAlt));
        Assert.Contains("[Jackpot] Jackpot : Recherches d'Hajimo (forcé)", Press(6, KeyCode.Alpha4, KeyCode.LeftShift));
        // A digit key pressed with no modifier held forces nothing.
        Assert.DoesNotContain(Press(6, KeyCode.Alpha1), l => l.StartsWith("[Jackpot] Jackpot : "));
        // F6 draws a real spin. With luck 0, the losing chance is 53.3 %.
        Assert.Contains(Press(6, KeyCode.F6), l => l.StartsWith("[Jackpot] Jackpot : chance 0, tirage perdant 53.3 %"));
    }

    [Fact]
    public void PickupEventsRingThePlayer()
    {
        Start(Developer);
        var lines = Press(6, KeyCode.Alpha5, KeyCode.LeftControl);
        var ring = lines.Where(l => l.StartsWith("[Game] pickup «")).ToList();
        // Ctrl+5 spawns 7 pickups, the Watermelon among them. Every recovery pickup within 4 units
        // of the player sits 3 units away, to two decimal places.
        Assert.Equal(7, ring.Count);
        Assert.Contains(ring, l => l.Contains("« Watermelon »"));
        var player = Object.FindObjectOfType<Player>().transform.position;
        Assert.All(Object.FindObjectsOfType<Pickup>().Where(p => p.So.pickupType == PickupSo.PickupEnum.Recovery && Vector3.Distance(p.transform.position, player) < 4),
            p => Assert.Equal(3f, Vector3.Distance(p.transform.position, player), 2));
        Assert.Contains(Press(6, KeyCode.Alpha0, KeyCode.LeftControl), l => l.StartsWith("[Game] pickup « Crit level-up » at"));
        Assert.Contains(Press(6, KeyCode.Alpha5, KeyCode.LeftShift), l => l.StartsWith("[Game] pickup « Glitch » at"));
    }

    [Fact]
    public void MissingPickupWarnsAndShowsABadge()
    {
        Start(Developer);
        // With the first Poison item gone from the catalogue, Alt+0 finds nothing to spawn. It
        // warns and spawns no pickup.
        GameManager.Instance.Data.Pickups.itemPickups.Remove(GameManager.Instance.Data.Pickups.itemPickups.First(i => i.itemBehaviour == ItemSo.ItemBehaviour.Poison));
        var lines = Press(6, KeyCode.Alpha0, KeyCode.LeftAlt);
        Assert.Contains("[Jackpot] WARNING: Jackpot : objet introuvable dans le catalogue.", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("[Game] pickup"));
    }

    [Fact]
    public void FruitIsFoundByNameThenById()
    {
        Start(Developer);
        // The fruit is first renamed while keeping id 7, then given a name with "Peach" and a new
        // id. Both times Ctrl+7 still spawns it under its current name.
        var peach = GameManager.Instance.Data.Pickups.recoveryPickups.First(p => p.id == 7);
        peach.pickupName = "Momo";
        Assert.Contains(Press(6, KeyCode.Alpha7, KeyCode.LeftControl), l => l.StartsWith("[Game] pickup « Momo » at"));
        peach.pickupName = "Peach of the day";
        peach.id = 70;
        Assert.Contains(Press(6, KeyCode.Alpha7, KeyCode.LeftControl), l => l.StartsWith("[Game] pickup « Peach of the day » at"));
    }

    [Fact]
    public void CargoDropPutsTwelveCratesAroundThePlayer()
    {
        Start(Developer);
        Assert.Contains("[Jackpot] Jackpot : 12 caisse(s) posée(s).", Press(6, KeyCode.Alpha6, KeyCode.LeftAlt));
        var crates = Object.FindObjectsOfType<Breakable>();
        Assert.Equal(12, crates.Length);
        // Every crate lies 4.5 units from the world origin, to two decimal places.
        Assert.All(crates, c => Assert.Equal(4.5f, Vector3.Distance(c.transform.position, Vector3.zero), 2));
    }

    [Fact]
    public void BlackHolePullsTheLoosePickupsAndCloses()
    {
        Start(Developer);
        var lines = Press(6, KeyCode.Alpha1, KeyCode.LeftControl);
        Assert.Contains("[Jackpot] Jackpot : 5 objet(s) attiré(s).", lines);
        Assert.Contains("[Unity] particles « SwarmKit.Jackpot.TrouNoir » playing in RGBA(0.55, 0.12, 0.95, 1)", lines);
        var pickups = Object.FindObjectsOfType<Pickup>();
        // Attractable pickups end 5 units from the centre in the x/z plane. The one that cannot be
        // attracted stays 14 units out.
        Assert.All(pickups.Where(p => p.canBePickedAndAttracted), p => Assert.Equal(5f, new Vector2(p.transform.position.x, p.transform.position.z).magnitude, 2));
        Assert.Equal(14f, pickups.Single(p => !p.canBePickedAndAttracted).transform.position.magnitude, 2);
        Play(3);
        // Inactive objects are searched too, so the particle system must be gone rather than just
        // disabled.
        Assert.DoesNotContain(Object.FindObjectsOfType<ParticleSystem>(true), p => p.name == "SwarmKit.Jackpot.TrouNoir");
    }

    [Fact]
    public void BlackHoleWithoutTheGameVfxDrawsItsDisc()
    {
        Start(Developer);
        // The scene's single VFXObject is destroyed so that the black hole must fall back to its
        // drawn disc.
        Object.DestroyImmediate(Object.FindObjectsOfType<Il2CppContent.Scripts.Zenject.Systems.VFX.Providers.VFXObject>(true).Single().gameObject);
        var lines = Press(4, KeyCode.Alpha1, KeyCode.LeftControl);
        Assert.Contains("[Jackpot] WARNING: Jackpot : VFX d'invincibilité introuvable, vortex dessiné à la place.", lines);
        var disc = Object.FindObjectsOfType<RectTransform>().Single(r => r.name == "SwarmKit.Jackpot.TrouNoir");
        Assert.True(disc.gameObject.activeSelf);
        Play(3);
        // After 3 more seconds the disc is deactivated, though it remains in the scene.
        Assert.False(disc.gameObject.activeSelf);
    }

    [Fact]
    public void PigepicGraceLastsTenSecondsThenItemsGetTheirDurationsBack()
    {
        Start(Developer);
        var shield = GameManager.Instance.Data.Pickups.itemPickups.First(i => i.itemBehaviour == ItemSo.ItemBehaviour.Immunity);
        var lines = Press(4, KeyCode.Alpha2, KeyCode.LeftControl);
        Assert.Contains("[Game] player 1: « Divine shield » (Immunity) for 10 s", lines);
        Assert.Contains("[Game] player 1: « Doping syringe » (AttackSpeed) for 10 s", lines);
        // During the grace the shared Immunity item reads 10 s. After 11 s it is back to 5.
        Assert.Equal(10f, shield.duration);
        Assert.Contains("[Game] player 1: « Divine shield » ends", Play(11));
        Assert.Equal(5f, shield.duration);
    }

    [Fact]
    public void HordesGrowWithPlayTimeAndCry()
    {
        Start(Developer);
        Play(301);
        var lines = Press(6, KeyCode.Alpha2, KeyCode.LeftShift);
        // The seventh space-separated word of the log line is the species name. It is then looked
        // up in the HUD line, the cry's FMOD path and the wave line.
        var horde = lines.Single(l => l.StartsWith("[Jackpot] Jackpot : Horde ×12 — ")).Split(' ')[6];
        // After 301 s of play, a Horde ×12 spin brings 14 enemies.
        Assert.Contains($"[HUD] Résultat : « {horde} ×14 »", lines);
        Assert.Contains($"[FMOD] event event:/Tempedia/Cries/{horde} at (0, 0, 0)", lines);
        Assert.Contains(lines, l => l.StartsWith($"[Game] wave ") && l.Contains($": 14 × {horde},"));
        lines = Press(10, KeyCode.Alpha6, KeyCode.LeftShift);
        // Shift+6 brings three waves of 10, 14 and 18. The count is read between ": " and " × ".
        Assert.Equal(["10", "14", "18"], lines.Where(l => l.StartsWith("[Game] wave")).Select(l => l.Split(": ")[1].Split(" × ")[0]));
    }

    [Fact]
    public void SpecialWavesCarryTheirLumaAndBuff()
    {
        Start(Developer);
        var max = Press(6, KeyCode.Alpha4, KeyCode.LeftControl);
        // Ctrl+4 plays max.wav on the Sound bus and spawns 30 RainbowBall, one with a Luma skin.
        Assert.Contains("[FMOD] sound max.wav (1.5 s) on bus:/Master/Sound", max);
        Assert.Contains(max, l => l.EndsWith(": 30 × RainbowBall, skins Luma 1 / Base 29, hp 400–400, damage 40–40, speed ×1.25"));
        var dream = Press(3, KeyCode.Alpha3, KeyCode.LeftControl);
        Assert.Contains("[FMOD] sound konstantinos.wav (2 s) on bus:/Master/Sound", dream);
        // The dream's wave does not appear within the first 3 seconds, only within the 4 played
        // after.
        Assert.DoesNotContain(dream, l => l.StartsWith("[Game] wave"));
        Assert.Contains(Play(4), l => l.EndsWith(": 12 × ArtBlob (powerful), skins Luma 0 / Base 12, hp 300–300, damage 30–30, speed ×1"));
        var research = Press(6, KeyCode.Alpha4, KeyCode.LeftShift);
        Assert.Contains(research, l => l.EndsWith(": 8 × SlimeDash, skins Luma 0 / Base 8, hp 70–70, damage 10–10, speed ×1"));
        Assert.Contains(research, l => l.EndsWith(": 1 × StunnedVictor, skins Luma 1 / Base 0, hp 1500–1500, damage 30–30, speed ×1"));
    }

    [Fact]
    public void AlertsShowInTheGameLanguageWhenOn()
    {
        Start(Developer with { Language = "fr" });
        Assert.Contains("[HUD] banner « Trou noir » — « Tout y passe ! »", Press(6, KeyCode.Alpha1, KeyCode.LeftControl));
        // In this second start, the BlackHole alert is off and the Doping alert is on.
        Start(Developer, ("SwarmKit_Jackpot_Alerts", "BlackHole", "false"), ("SwarmKit_Jackpot_Alerts", "Doping", "true"));
        Assert.DoesNotContain(Press(6, KeyCode.Alpha1, KeyCode.LeftControl), l => l.StartsWith("[HUD] banner"));
        Assert.Contains("[HUD] banner « Doping » — « Jackpot! »", Press(6, KeyCode.Alpha2, KeyCode.LeftAlt));
    }

    [Fact]
    public void SoundsFallBackToTheMasterGroupAndWarnWhenMissing()
    {
        Start(Developer);
        // With the Sound bus removed, max.wav plays on the master group. The bus is restored in
        // finally so that later starts find it.
        RuntimeManager.Buses.Remove("bus:/Master/Sound");
        try { Assert.Contains("[FMOD] sound max.wav (1.5 s) on master", Press(6, KeyCode.Alpha4, KeyCode.LeftControl)); }
        finally { RuntimeManager.Buses.Add("bus:/Master/Sound"); }
        Start(Developer);
        // Deleting the extracted max.wav before Ctrl+4 brings the missing-sound warning.
        File.Delete(Path.Combine(Folder, "UserData", "SwarmKit", "Jackpot", "max.wav"));
        Assert.Contains(Press(6, KeyCode.Alpha4, KeyCode.LeftControl), l => l.StartsWith("[Jackpot] WARNING: Jackpot : son « max » absent de "));
    }
}
