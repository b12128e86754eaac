/*
 * The running game as the mods see it: whether its data is loaded, its run and coop system, its
 * players, its spawners and its dependency container, read from the game's manager each time.
 */
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Managers;
using Il2CppMultiplayer.Scripts.Gameplay;
using Object = UnityEngine.Object;

namespace SwarmKit.Services;

/// <summary>Le jeu en cours, lu à chaque appel.</summary>
public static class Game
{
    private static GameManager Manager => GameManager.Instance is { } manager && manager ? manager : null;

    /// <summary>The game's data is loaded.</summary>
    internal static bool IsReady => Manager?.Data != null;

    /// <summary>The stage of the run going on, null outside runs.</summary>
    internal static StageSo Stage => Manager?.Stage;

    /// <summary>A coop game: the game's coop system is there.</summary>
    public static bool IsCoop => Object.FindObjectOfType<GameSystemCoop>() != null;

    public static bool IsRunning => Stage != null;

    /// <summary>The player of a solo run; null in coop, where the local player is a CoopPlayer.</summary>
    public static Player LocalPlayer => Manager?.LocalPlayer;

    public static IEnumerable<Player> Players => Object.FindObjectsOfType<Player>();

    public static SpawnerManager Spawner => Manager?.Spawners;

    /// <summary>A service of the game's dependency container, or null.</summary>
    public static T Resolve<T>() where T : class => Manager?.Resolve<T>();
}
