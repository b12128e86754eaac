/*
 * The game's loaded data: enemy and playable sheets and the pickups catalogue, empty until the
 * game has loaded it.
 */
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Managers;
using Il2CppService.Scripts.Data_Management.Loaders;

namespace SwarmKit.Data.Services;

public static class GameDb
{
    private static GameDataLoader Data => GameManager.Instance?.Data;

    public static IEnumerable<EnemyTemSo> AllEnemies => Data?.Enemies ?? Enumerable.Empty<EnemyTemSo>();

    public static IEnumerable<TemSo> AllPlayables => Data?.Playables ?? Enumerable.Empty<TemSo>();

    public static PickupsData Pickups => Data?.Pickups;
}
