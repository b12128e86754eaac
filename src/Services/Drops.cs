/*
 * Reads the pickup lists from the game database on every access, turning the Il2Cpp lists into
 * managed ones, and finds fruits, passive items and level-ups in them by name, id, behaviour or
 * stat. Ring places the found pickups evenly on a circle around the local player through the plain
 * spawner; when the spawner is the co-op one, it places them around each player instead, passing
 * that player's index. Crates takes breakables from the breakable spawner's pool and sets them on
 * a circle the same way. Two static fields carry state between calls: Badged, which holds the
 * names already reported as having no image, and _logged, which limits the catalogue dump to the
 * first Ring call. Missing entries and failed spawns are logged and skipped instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Stats;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using Il2CppInterop.Runtime;
using Il2CppMultiplayer.Scripts.Gameplay;
using Il2CppService.Scripts.Data_Management.Loaders;
using SwarmKit.Data.Services;
using SwarmKit.Services;
using Il2CppObjectBase = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
using UnityEngine;

namespace SwarmKit.Jackpot.Services;

/// <summary>
/// Le catalogue du jeu — la base de données des pickups — et ce qu'on en fait :
/// le faire apparaître autour du joueur.
///
/// Les objets sont cherchés dans la base à chaud, jamais en dur. Si un objet
/// manque, il est simplement absent de la salve — rien ne plante.
/// </summary>
internal static class Drops
{
    /// <summary>Les 4 fruits, cherchés par nom anglais, sinon par identifiant.</summary>
    private static readonly (string English, int Id)[] Fruits =
    [
        ("cherry", 6),     // Sakura
        ("peach", 7),      // Momo
        ("dragon", 8),     // Dragon fruit
        ("watermelon", 9), // Pastèque
    ];

    /// <summary>
    /// Symbol adds a name on its first miss, so the info line appears once per name; nothing ever
    /// clears the set.
    /// </summary>
    private static readonly HashSet<string> Badged = [];
    /// <summary>
    /// LogCatalog sets this before it tries to log, so a dump that fails is not retried.
    /// </summary>
    private static bool _logged;

    // ------------------------------------------------------------------ catalogue

    /// <summary>Les soins, de la fiole au poulet rôti.</summary>
    internal static List<PickupSo> Recoveries =>
        GameDb.Pickups?.recoveryPickups.ToManaged() ?? [];

    /// <summary>Les objets passifs (+dégâts, +critique, aura…).</summary>
    private static List<ItemSo> Items => GameDb.Pickups?.itemPickups.ToManaged() ?? [];

    /// <summary>Les coffres, les grands comme les petits.</summary>
    internal static List<PickupSo> Chests => GameDb.Pickups?.chestPickups.ToManaged() ?? [];

    /// <summary>Les secrets du catalogue.</summary>
    internal static List<PickupSo> Glitches => GameDb.Pickups?.glitchPickups.ToManaged() ?? [];

    /// <summary>Le fruit n° i (0..3), dans l'ordre des couleurs du Jackpot.</summary>
    internal static PickupSo Fruit(int index)
    {
        // An index outside 0..3 throws from the array. Recoveries is copied into a local because
        // each read of the property rebuilds the list from the database.
        var (english, id) = Fruits[index];
        var recoveries = Recoveries;
        // The name match comes first and is a case-insensitive substring test, so "cherry" matches
        // any recovery whose name contains it. The id is tried only when no name matches, and both
        // lookups can give null.
        return recoveries.FirstOrDefault(p => p.pickupName?.Contains(english, StringComparison.OrdinalIgnoreCase) == true)
               ?? recoveries.FirstOrDefault(p => p.id == id);
    }

    /// <summary>Un objet du catalogue passif : <c>ItemBehaviour.Active</c> (bottes, gants, couronne,
    /// aura, boule magique), <c>Passive</c> (cœur rouge, globe d'argent, trèfle, petite graine)…
    /// Les objets LevelUp sont exclus.</summary>
    internal static PickupSo Item(ItemSo.ItemBehaviour behaviour) =>
        Items.FirstOrDefault(i => i.itemBehaviour == behaviour && i.TryCast<LevelUpPickupSo>() == null);

    /// <summary>L'objet du catalogue qui monte <paramref name="stat"/> d'un cran :
    /// <c>LevelUpPickupSo.levelUpStat</c>, pas un item actif.</summary>
    internal static PickupSo LevelUp(StatSo.StatType stat) =>
        Items.Select(i => i.TryCast<LevelUpPickupSo>()).FirstOrDefault(l => l != null && l.levelUpStat == stat);

    /// <summary>L'image de l'objet. Sans image utilisable, une pastille de la couleur donnée ;
    /// l'absence est signalée une fois par objet.</summary>
    internal static Sprite Symbol(PickupSo pickup, Color fallback)
    {
        try
        {
            var sprite = pickup?.sprite;
            // The second test is Unity's bool conversion, which is false for a destroyed object
            // even when the reference is not null.
            if (sprite != null && sprite) return sprite;
        }
        catch { /* le catalogue est du jeu : il change entre deux mises à jour */ }

        // A null pickup falls back to the placeholder name, so every missing pickup shares a
        // single warning.
        var name = pickup?.pickupName ?? "objet introuvable";
        if (Badged.Add(name)) SwarmKitLog.Info($"Jackpot : pas d'image pour « {name} », pastille de couleur à la place.");
        return Sprites.Badge(fallback);
    }

    /// <summary>Fait apparaître les objets autour du joueur, répartis en cercle. En coop, chaque
    /// joueur reçoit sa salve par <c>SpawnPickupLoot</c>, avec son index ; sinon l'appel direct
    /// <c>Spawn</c> du spawner.</summary>
    internal static void Ring(IReadOnlyList<PickupSo> pickups, float radius)
    {
        LogCatalog();
        var me = Coop.Me();
        var spawner = Coop.Pickups;
        if (me == null || spawner == null) { SwarmKitLog.Warn("Jackpot : spawner d'objets indisponible."); return; }

        // OfType drops null entries, such as a failed Fruit lookup. With five entries and one
        // null, found has 4 and one warning is logged.
        var found = pickups.OfType<PickupSo>().ToList();
        if (found.Count < pickups.Count) SwarmKitLog.Warn("Jackpot : objet introuvable dans le catalogue.");
        // Returning here keeps Circle from dividing by a count of zero.
        if (found.Count == 0) return;

        // Un angle de départ au hasard.
        var start = UnityEngine.Random.Range(0f, MathF.PI * 2f);

        // When the spawner is the co-op one, that path handles every player and the local-only
        // spawn is skipped.
        if (spawner.TryCast<PickupSpawnerCoop>() is { } coop) RingCoop(coop, found, start, radius);
        else
        {
            var positions = Circle(me.transform.position, found.Count, start, radius);
            for (int i = 0; i < found.Count; i++)
                try { spawner.Spawn(found[i], positions[i]); }
                catch (Exception e) { SwarmKitLog.Error($"Jackpot : apparition de « {found[i].pickupName} »", e); }
        }
    }

    private static List<Vector3> Circle(Vector3 origin, int count, float start, float radius)
    {
        var positions = new List<Vector3>(count);
        for (int i = 0; i < count; i++)
        {
            // Angles are spaced 2π/count apart from start. With count 4 and start 0 they are 0,
            // π/2, π and 3π/2. Y stays 0, so the ring lies on the XZ plane at the origin's height.
            float a = start + i * MathF.PI * 2f / count;
            positions.Add(origin + new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * radius);
        }
        return positions;
    }

    /// <summary>Chaque joueur reçoit sa salve, avec SON index
    /// (<c>SpawnPickupLoot(objets, positions, index)</c>). Un joueur sans index est sauté.</summary>
    private static void RingCoop(PickupSpawnerCoop coop, List<PickupSo> pickups, float start, float radius)
    {
        // If this is null, every player gets index -1 and is skipped.
        var game = UnityEngine.Object.FindObjectOfType<GameSystemCoop>();
        // Gathers per-player outcomes for the single summary line at the end; players whose spawn
        // threw appear only as errors.
        var done = new List<string>();
        foreach (var player in Coop.Players)
        {
            try
            {
                int index = game == null ? -1 : game.GetPlayerIndexByRoomPlayerID(player.RoomPlayerID);
                if (index < 0) { done.Add($"joueur {player.RoomPlayerID} sans index"); continue; }

                // SpawnPickupLoot takes Il2Cpp lists, so the pickups and positions are copied into
                // them.
                var items = new Il2CppSystem.Collections.Generic.List<PickupSo>();
                foreach (var pickup in pickups) items.Add(pickup);
                var positions = new Il2CppSystem.Collections.Generic.List<Vector3>();
                // Every player gets the same start angle, so each salvo has the same layout around
                // its own player.
                foreach (var position in Circle(player.transform.position, pickups.Count, start, radius)) positions.Add(position);
                coop.SpawnPickupLoot(items, positions, index, false, false);
                done.Add($"joueur {player.RoomPlayerID} → index {index}");
            }
            catch (Exception e) { SwarmKitLog.Error($"Jackpot : objets du joueur {player.RoomPlayerID}", e); }
        }
        SwarmKitLog.Info($"Jackpot : {pickups.Count} objet(s) par joueur — {string.Join(", ", done)}.");
    }

    /// <summary>Fait apparaître des caisses du jeu autour du joueur (le pool vit dans le BreakableSpawner).</summary>
    internal static int Crates(int count, float radius)
    {
        var player  = Coop.Me();
        var spawner = Game.Spawner?.GetBreakableSpawner();
        var pool    = spawner?.BreakablePool;
        // Returns 0 when any link in the chain is missing.
        if (player == null || spawner == null || pool == null)
        { SwarmKitLog.Warn("Jackpot : pool des caisses indisponible."); return 0; }

        var origin = player.transform.position;
        int spawned = 0;
        for (int i = 0; i < count; i++)
        {
            try
            {
                // A pooled object that is not a Breakable is skipped, but i still advances, so its
                // slot on the circle stays empty.
                var breakable = pool.GetPooledObject(spawner.BreakableContent)?.TryCast<Il2CppContent.Scripts.Instances.Breakables.Breakable>();
                if (breakable == null) continue;
                // Unlike Ring, there is no random start angle, so the first crate sits along +X.
                // Only the yaw is random. With a count of 0 or less the loop never runs.
                float a = i * MathF.PI * 2f / count;
                breakable.gameObject.SetActive(true);
                breakable.SetLocation(origin + new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * radius, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
                breakable.Refresh();
                breakable.PlaySpawnVFX();
                spawned++;
            }
            catch (Exception e) { SwarmKitLog.Error("Jackpot : apparition d'une caisse", e); }
        }
        // This is the number actually placed, which can be lower than count.
        return spawned;
    }

    private static void LogCatalog()
    {
        if (_logged) return;
        // The flag is set before the try, so an exception still counts as the one dump.
        _logged = true;
        try
        {
            SwarmKitLog.Info("Jackpot : soins — " + string.Join(", ", Recoveries.Select(p => $"{p.pickupName} (#{p.id})")));
            // Level-up items add their stat after the behaviour, as in "(#id, behaviour, stat)".
            SwarmKitLog.Info("Jackpot : objets — " + string.Join(", ", Items.Select(i => $"{i.pickupName} (#{i.id}, {i.itemBehaviour}{(i.TryCast<LevelUpPickupSo>() is { } l ? ", " + l.levelUpStat : "")})")));
            SwarmKitLog.Info("Jackpot : coffres — " + string.Join(", ", Chests.Select(p => $"{p.pickupName} (#{p.id})")));
        }
        catch (Exception e) { SwarmKitLog.Error("Jackpot : catalogue des objets", e); }
    }
}
