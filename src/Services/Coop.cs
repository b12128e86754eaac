/*
 * Answers the co-op questions the jackpot features need: whether this machine decides (solo, or
 * the active server), which player is local, which players are present, and where the enemy and
 * pickup spawners are. Me caches the local co-op player and, while it is still missing, searches
 * at most once a second. Grace has every present player sent temporary invincibility, plus the
 * indulgence cooldown reduction, through the co-op item service.
 */
namespace SwarmKit.Jackpot.Services;

using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using Il2CppContent.Scripts.Utils;
using Il2CppMultiplayer.Scripts.Instances;
using Il2CppMirror;
using SwarmKit.Data.Services;
using SwarmKit.Services;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Le multijoueur, pour la machine à sous. L'hôte (NetworkServer.active) décide pour tout le monde et déclenche la grâce
/// pour tous les joueurs présents. En solo, on est toujours l'hôte.
/// </summary>
internal static class Coop
{
    /// <summary>Je suis l'hôte : c'est lui qui décide, pour tout le monde.</summary>
    internal static bool Host => !Game.IsCoop || NetworkServer.active;

    /// <summary>
    /// En coop, je suis repéré parmi les <see cref="CoopPlayer" /> : celui qui est local. Le résultat est gardé en cache.
    /// </summary>
    private static Player _coopMe;
    /// <summary>
    /// Measured in unscaled time, so the throttle still advances while the game is paused.
    /// </summary>
    private static float _nextSearch;

    /// <summary>
    /// Between searches, and until the local co-op player exists, this returns null, so callers
    /// must handle null.
    /// </summary>
    internal static Player Me()
    {
        Player solo = Game.LocalPlayer;
        if (solo != null && solo) return solo;             // en solo, le joueur local suffit
        if (_coopMe != null && _coopMe) return _coopMe;
        if (Time.unscaledTime < _nextSearch) return null;  // une recherche (coûteuse) par seconde, pas par frame
        _nextSearch = Time.unscaledTime + 1f;
        try
        {
            // The `p &&` test skips destroyed players.
            CoopPlayer mine = Object.FindObjectsOfType<CoopPlayer>().FirstOrDefault(p => p && p.IsLocalPlayer);
            _coopMe = mine;                                // null tant que le joueur local n'existe pas : on retentera plus tard
            return mine;
        }
        catch { return null; }
    }

    /// <summary>Les joueurs présents dans la salle (solo : un seul ; coop : un par personne).</summary>
    internal static IReadOnlyList<Player> Players =>
        Game.Players.Where(p => p && p.gameObject.activeInHierarchy).ToList();

    /// <summary>Le spawner des ennemis du combat en cours.</summary>
    internal static EnemySpawner Enemies =>
        Game.Spawner?.GetEnemySpawner() ?? Object.FindObjectOfType<EnemySpawner>();

    /// <summary>Le spawner des butins.</summary>
    internal static PickupSpawner Pickups =>
        Game.Spawner?.GetPickupSpawner() ?? Object.FindObjectOfType<PickupSpawner>();

    /// <summary>
    /// La grâce coop : l'hôte envoie, à chaque joueur, l'invulnérabilité ET la réduction de cooldown de l'indulgence,
    /// par les RPC du service coop des objets.
    /// </summary>
    internal static void Grace(float seconds)
    {
        // A missing indulgence item only skips the cooldown part; a missing service aborts
        // everything.
        var service = Object.FindObjectOfType<ItemServiceCoop>();
        ItemSo indulgence = GameDb.Pickups?.itemPickups?.ToManaged().FirstOrDefault(
            i => i.itemBehaviour == ItemSo.ItemBehaviour.INDULGENCE_CHARM);
        if (service == null) { SwarmKitLog.Warn("Jackpot : service coop des objets introuvable."); return; }

        foreach (Player player in Players)
        {
            // Players are addressed by IngamePlayerID for both calls.
            service.RpcInvulnerability(ItemSo.ItemBehaviour.TEMPORARY_INVINCIBILITY, player.IngamePlayerID, seconds);
            if (indulgence != null)
                service.RpcApplyCooldownReduction(ItemSo.ItemBehaviour.INDULGENCE_CHARM, player.IngamePlayerID, indulgence.id);
        }
        // Players is evaluated again here, so the logged count reflects the room at logging time.
        SwarmKitLog.Info($"Jackpot : grâce envoyée à {Players.Count} joueur(s).");
    }
}
