/*
 * Tracks, per creature kind, whether its coop visuals have been fetched and registered with the
 * enemy pool's network spawn handlers. Prepare starts at most one loading coroutine per kind. Load
 * fetches the visuals of each matching enemy entry, waits for the asynchronous callback, registers
 * the coop prefab and logs one summary. Finish then moves the kind from Loading to Done, which
 * makes Ready true. Outside coop nothing is loaded and Ready is always true.
 */
using System.Collections.Generic;
using System.Linq;

using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Instances.Temtem;
using Il2CppContent.Scripts.Pooling.Enemies;
using Il2CppContent.Scripts.Utils.TemEnumHandler;

using SwarmKit.Data.Services;
using SwarmKit.Services;
using Object = UnityEngine.Object;

namespace SwarmKit.Jackpot.Services;

/// <summary>En coop, charge une fois par Tem ses visuels et enregistre leurs prefabs auprès du pool réseau.</summary>
internal static class Visuals
{
    private static readonly HashSet<TemEnum> Done = [];
    private static readonly HashSet<TemEnum> Loading = [];

    /// <summary>
    /// Clears both sets, so every kind is loaded again on its next Prepare.
    /// </summary>
    internal static void Reset()
    {
        Done.Clear();
        Loading.Clear();
    }

    internal static bool Ready(TemEnum tem) =>
        !Game.IsCoop || Done.Contains(tem);

    internal static void Prepare(TemEnum tem)
    {
        // Loading.Add returns false for a kind already in flight, so a repeated request starts no
        // second coroutine.
        if (!Game.IsCoop || Done.Contains(tem) || !Loading.Add(tem))
            return;
        MelonCoroutines.Start(Load(tem));
    }

    private static void Finish(TemEnum tem)
    {
        Loading.Remove(tem);
        Done.Add(tem);
    }

    private static IEnumerator<object?> Load(TemEnum tem)
    {
        var spawner = Object.FindObjectOfType<EnemySpawnerCoop>();
        var service = spawner?.VisualsProviderService;
        var pool = spawner?.EnemyPool?.TryCast<UnifiedEnemyPool>();
        var kinds = GameDb.AllEnemies
            .Where(t => t is not null && t.temEnum == tem)
            .Select(t => t.ID).Distinct().ToList();

        if (spawner is null || service is null || pool is null || kinds.Count == 0)
        {
            SwarmKitLog.Warn($"Jackpot : visuels de « {tem} » non chargés (spawner {spawner is not null}, service {service is not null}, pool {pool is not null}, fiches {kinds.Count}).");
            // Marked done even on failure, so Ready does not keep callers waiting on a load that
            // cannot happen.
            Finish(tem);
            yield break;
        }

        List<string> detail = [];
        foreach (int id in kinds)
        {
            if (Get(spawner, id) is not null)
            {
                detail.Add($"{id} déjà là");
                continue;
            }

            TemVisualDataSo? received = null;
            bool done = false;
            System.Action<TemVisualDataSo> capture = v => { received = v; done = true; };
            spawner.StartCoroutine(service.GetTemVisualsAsync(id, capture));
            // Waits up to 10 seconds of unscaled time, so pausing does not stretch it; done tells
            // a timeout apart from an answer without a prefab.
            for (float t = 0; !done && t < 10f; t += Time.unscaledDeltaTime)
                yield return null;

            // Prefers the copy the service now holds, falling back to the one passed to the
            // callback.
            TemVisualDataSo? v = Get(spawner, id) ?? received;
            IngameTemInstance? inGame = v?.instanceCoop;
            if (inGame is null)
                detail.Add($"{id} {(done ? "sans prefab coop" : "trop long")}");
            else
            {
                try
                {
                    pool.RegisterMirrorHandlersForVisuals(inGame.gameObject);
                    // Notes when a visual was registered but the service still does not return it.
                    detail.Add($"{id} chargé{(Get(spawner, id) is not null ? "" : " (hors catalogue du service)")}");
                }
                catch (System.Exception e) { detail.Add($"{id} : {e.Message}"); }
            }
        }
        SwarmKitLog.Info($"Jackpot : visuels de « {tem} » — {string.Join(", ", detail)}.");
        Finish(tem);
    }

    /// <summary>Le visuel déjà connu du service, ou null s'il n'y est pas ou si l'appel échoue.</summary>
    private static TemVisualDataSo? Get(EnemySpawner spawner, int id)
    {
        try
        {
            return spawner.VisualsProviderService.GetTemVisuals(id);
        }
        catch { return null; }
    }
}
