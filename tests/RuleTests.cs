/*
 * The rules that the spins rest on: the losing chance by luck, weights of 0, hordes without
 * species, and losing reels that never line up.
 */
using System.Reflection;
using Example;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Managers;
using UnityEngine;
using Xunit;
using static SwarmKit.Jackpot.Tests.Session;

namespace SwarmKit.Jackpot.Tests;

/// <summary>
/// Each test starts a developer game, where only keys spin, and checks one rule by forcing a spin
/// with F6.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public void LosingChanceDropsWithLuckToFivePercent()
    {
        // At luck 47.5 the losing chance reads 29.2 %. At 120 it is held at the 5 % floor.
        Start(Developer with { Luck = 47.5f });
        Assert.Contains("[Jackpot] Jackpot : chance 47.5, tirage perdant 29.2 %", Press(6, KeyCode.F6));
        Start(Developer with { Luck = 120 });
        Assert.Contains("[Jackpot] Jackpot : chance 120, tirage perdant 5 %", Press(6, KeyCode.F6));
    }

    [Fact]
    public void NothingSpinsWhenEveryWeightIsZero()
    {
        // The "*" key sets every odds entry, the losing weight included, to 0.0. F6 then reports a
        // chance of 0 and shows no result.
        Start(Developer, ("SwarmKit_Jackpot_Odds", "*", "0.0"));
        var lines = Press(6, KeyCode.F6);
        Assert.Contains("[Jackpot] Jackpot : chance 0, tirage perdant 0 %", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("[HUD] Résultat"));
    }

    [Fact]
    public void HordesWeighNothingWithoutHordeSpecies()
    {
        Start(Developer, Only("Horde8"));
        // The Group enemies are removed, then the cached _hordeSpecies static is cleared by
        // reflection. Without that clearing, an earlier lookup would still supply species.
        GameManager.Instance.Data.Enemies.RemoveAll(t => t.category == EnemyTemSo.EnemyCategory.Group);
        typeof(JackpotMod).GetField("_hordeSpecies", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        var lines = Press(6, KeyCode.F6);
        Assert.Contains(lines, l => l.Contains("Horde ×8 0 % (Maj+1)"));
        Assert.DoesNotContain(lines, l => l.StartsWith("[HUD] Résultat"));
    }

    [Fact]
    public void LosingReelsNeverLineUp()
    {
        var mod = new JackpotMod();
        var losing = typeof(JackpotMod).GetMethod("LosingReels", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // With 2000 draws, a rare aligned set would likely show. The failure message prints the
        // reels.
        for (var i = 0; i < 2000; i++)
        {
            var reels = (int[])losing.Invoke(mod, null)!;
            Assert.True(reels.Distinct().Count() > 1, string.Join(",", reels));
            Assert.NotEqual([20, 21, 22], reels);
        }
    }
}
