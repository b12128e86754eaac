/*
 * Points WaveFx at the wave whose spawn coroutine is stepping, for the length of each MoveNext
 * call, and back to null after it.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;

using Il2CppContent.Scripts.Instances.Spawners.Enemies;

using SwarmKit.Jackpot.Models;

namespace SwarmKit.Jackpot.Patches.Gameplay;

/// <summary>
/// Indique à <see cref="WaveFx"/> la vague dont la coroutine de spawn avance.
/// Le finalizer remet le contexte à zéro à la sortie, même sur exception.
/// </summary>
[HarmonyPatch(typeof(EnemySpawner._WaveSpawnCoroutine_d__98), nameof(EnemySpawner._WaveSpawnCoroutine_d__98.MoveNext))]
internal static class WaveFxContext
{
    private static void Prefix(EnemySpawner._WaveSpawnCoroutine_d__98 __instance)
    {
        // Runs before every step, so each resumption sets the wave again.
        WaveFx.Enter(__instance.waveData);
    }

    private static void Finalizer()
    {
        WaveFx.Enter(null);
    }
}
