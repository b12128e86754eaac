/*
 * Keeps bonus-wave effects by wave ID and applies them to enemies as they spawn. Enter sets the
 * current wave, Before copies it into the spawn slot and may force the Luma skin, and After runs
 * the buff and clears the slot, so each Before needs its After.
 */
using MelonLoader;
using SwarmKit.Services;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Pooling.Enemies;
using Il2CppContent.Scripts.Instances.Entities.Enemies;

namespace SwarmKit.Jackpot.Models;

/// Manifestations d'une vague à bonus, jouées sur les ennemis qu'elle fait apparaître.
/// Remplit le préfixe de <see cref="WaveFx.Before"/> : la vague en cours, l'arrêt d'un
/// unique ennemi en Luma, et la mise en attente du bonus appliqué juste après.
internal sealed record WaveFx(bool OneLuma = false, Action<EnemyTem> Buff = null)
{
    private static readonly Dictionary<int, WaveFx> ById = new();
    private static WaveFx _current, _spawning;
    /// <summary>
    /// Set on the shared registered instance and never reset, so only one spawn ever gets Luma per
    /// registration.
    /// </summary>
    private bool _lumaDone;

    internal static void Register(int id, WaveFx fx) => ById[id] = fx;

    internal static void Enter(RoundElementData data)
        => _current = data is not null && ById.TryGetValue(data.ID, out var f) ? f : null;

    internal static void Before(ref EnemyPool.EnemySpawnData spawnData)
    {
        _spawning = _current;
        if (_spawning == null || !_spawning.OneLuma || _spawning._lumaDone) return;
        _spawning._lumaDone = true;
        spawnData.Skin = TemSo.SkinType.Luma;
    }

    internal static void After(EnemyTem enemy)
    {
        var fx = _spawning;
        _spawning = null;
        // The slot is cleared first, and a buff that throws is logged rather than breaking the
        // spawn.
        if (fx?.Buff == null || enemy is null) return;
        try { fx.Buff(enemy); }
        catch (Exception ex) { SwarmKitLog.Error("Jackpot : bonus de vague", ex); }
    }
}
