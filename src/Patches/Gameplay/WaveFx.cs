/*
 * Hooks the coop wave coroutine and both spawners' Spawn methods into WaveFx. Each coroutine step
 * sets the current wave before it runs and clears it when it ends, so spawns made during that step
 * get the wave's Luma skin and buff through Before and After.
 */
using HarmonyLib;
using SwarmKit.Jackpot.Models;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Pooling.Enemies;

namespace SwarmKit.Jackpot.Patches.Gameplay;

/// Indexe les vagues à bonus : pointe la WaveFx de la vague en cours, arme le 1er spawn
/// en Luma, puis applique le bonus à l'ennemi dès son apparition.
[HarmonyPatch(typeof(EnemySpawnerCoop._WaveSpawnCoroutine_d__19), nameof(EnemySpawnerCoop._WaveSpawnCoroutine_d__19.MoveNext))]
internal static class WaveFxContextCoop
{
    static void Prefix(EnemySpawnerCoop._WaveSpawnCoroutine_d__19 __instance) => WaveFx.Enter(__instance.waveData);
    /// <summary>
    /// Being a finalizer, it runs even when MoveNext throws, so no wave stays current past its
    /// step.
    /// </summary>
    static void Finalizer() => WaveFx.Enter(null);
}

[HarmonyPatch(typeof(EnemySpawner), nameof(EnemySpawner.Spawn))]
internal static class WaveFxSpawn
{
    static void Prefix(ref EnemyPool.EnemySpawnData spawnData) => WaveFx.Before(ref spawnData);
    static void Postfix(EnemyTem __result) => WaveFx.After(__result);
}

[HarmonyPatch(typeof(EnemySpawnerCoop), nameof(EnemySpawnerCoop.Spawn))]
internal static class WaveFxSpawnCoop
{
    static void Prefix(ref EnemyPool.EnemySpawnData spawnData) => WaveFx.Before(ref spawnData);
    static void Postfix(EnemyTem __result) => WaveFx.After(__result);
}
