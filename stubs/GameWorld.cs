/*
 * Stand-in for the game's running parts: players, enemies and their pool, pickups, crates, the
 * spawners, the item and stats services, the VFX provider, the HUD with its boss banner, the
 * localization, the coop systems, and the manager that loads the data and starts and ends runs.
 * Each change that a player would see is printed.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Il2CppContent.Scripts.Data_Management.Modifiers;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Data_Management.Stats;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Data_Management.VFX.VfxSo;
using Il2CppContent.Scripts.Instances.Breakables;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Pickups;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Pickups;
using Il2CppContent.Scripts.Instances.Temtem;
using Il2CppContent.Scripts.Managers;
using Il2CppContent.Scripts.Pooling.Enemies;
using Il2CppContent.Scripts.UI.DisplayUI;
using Il2CppContent.Scripts.Utils;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppContent.Scripts.Zenject.Systems.VFX.Providers;
using Il2CppMultiplayer.Scripts.Gameplay;
using Il2CppMultiplayer.Scripts.Instances;
using Il2CppService.Scripts.Data_Management.Loaders;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppContent.Scripts.Instances.Entities.Allies.Players
{
    public class Player : MonoBehaviour
    {
        public uint IngamePlayerID;
        public uint RoomPlayerID;
    }
}

namespace Il2CppContent.Scripts.Instances.Entities.Enemies
{
    public sealed class EnemyTem : MonoBehaviour
    {
        private readonly List<Modifier> _modifiers = new();
        public EnemyTemSo Tem;
        public TemSo.SkinType Skin;
        public bool Powerful;
        public float Hp;
        public float SpeedMultiplier = 1f;

        public float GetStatByType(StatSo.StatType stat)
        {
            var value = stat switch { StatSo.StatType.Hp => Tem.hp, StatSo.StatType.Damage => Tem.damage, _ => 0f } * (Powerful ? 2 : 1);
            return value + _modifiers.Where(m => m.Stat == stat && m.Mode == Modifier.ModifierMode.additive).Sum(m => m.Amount);
        }

        public void AddModifier(Modifier modifier) => _modifiers.Add(modifier);

        public void Heal(float amount, bool showText) => Hp = Math.Min(Hp + amount, GetStatByType(StatSo.StatType.Hp));
    }
}

namespace Il2CppContent.Scripts.Pooling.Enemies
{
    public class EnemyPool : MonoBehaviour
    {
        public struct EnemySpawnData
        {
            public EnemyTemSo Tem;
            public TemSo.SkinType Skin;
            public Vector3 Position;
            public bool Powerful;
        }

        internal EnemyTem Get(EnemySpawnData data)
        {
            var go = new GameObject($"Enemy {data.Tem.temEnum}");
            go.transform.position = data.Position;
            var enemy = go.AddComponent<EnemyTem>();
            enemy.Tem = data.Tem;
            enemy.Skin = data.Skin;
            enemy.Powerful = data.Powerful;
            enemy.Hp = enemy.GetStatByType(StatSo.StatType.Hp);
            new GameObject("Sprite").AddComponent<Renderer>().transform.SetParent(go.transform);
            return enemy;
        }
    }

    /// <summary>The coop pool: a species spawns on the clients once its visuals' prefab is registered.</summary>
    public sealed class UnifiedEnemyPool : EnemyPool
    {
        internal readonly HashSet<int> Registered = new();

        public void RegisterMirrorHandlersForVisuals(GameObject prefab)
        {
            var visuals = prefab.GetComponent<IngameTemInstance>() ?? throw new ArgumentException("not a Tem prefab");
            Registered.Add(visuals.VisualID);
            Output.Write($"[Game] coop pool: visuals #{visuals.VisualID} registered");
        }
    }
}

namespace Il2CppContent.Scripts.Instances.Spawners.Enemies
{
    public sealed class VisualsProviderService
    {
        private readonly Dictionary<int, TemVisualDataSo> _loaded = new();

        public TemVisualDataSo GetTemVisuals(int id) => _loaded.TryGetValue(id, out var visuals) ? visuals : null;

        /// <summary>Loads the visuals of a sheet over half a second, then hands them on.</summary>
        public IEnumerator GetTemVisualsAsync(int id, Action<TemVisualDataSo> callback)
        {
            yield return new WaitForSecondsRealtime(0.5f);
            var prefab = new GameObject($"Visuals #{id}");
            prefab.SetActive(false);
            var instance = prefab.AddComponent<IngameTemInstance>();
            instance.VisualID = id;
            callback(_loaded[id] = new TemVisualDataSo { instanceCoop = instance });
        }
    }

    public class EnemySpawner : MonoBehaviour
    {
        public VisualsProviderService VisualsProviderService { get; } = new();
        public EnemyPool EnemyPool { get; set; }

        public IEnumerator WaveSpawnCoroutine(RoundElementData waveData) => new _WaveSpawnCoroutine_d__98 { __4__this = this, waveData = waveData };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual EnemyTem Spawn(EnemyPool.EnemySpawnData spawnData) => EnemyPool.Get(spawnData);

        /// <summary>Spawns the wave's units on a circle around the first player, then prints the wave.</summary>
        internal void SpawnWave(RoundElementData wave)
        {
            var sheets = GameManager.Instance.Data.Enemies.Where(t => t.temEnum == wave.temEnum).ToList();
            var sheet = sheets.FirstOrDefault(t => t.category == EnemyTemSo.EnemyCategory.Group) ?? sheets.FirstOrDefault();
            if (sheet == null) { Output.Write($"[Game] wave {wave.ID}: no sheet for {wave.temEnum}"); return; }
            var around = FindObjectOfType<Player>()?.transform.position ?? Vector3.zero;
            var spawned = new List<EnemyTem>();
            for (var i = 0; i < wave.units * Math.Max(1, wave.repetitions); i++)
            {
                var a = i * 2 * MathF.PI / wave.units;
                spawned.Add(Spawn(new EnemyPool.EnemySpawnData
                {
                    Tem = sheet, Skin = TemSo.SkinType.Base, Powerful = wave.powerful,
                    Position = around + new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * 12f,
                }));
            }
            var luma = spawned.Count(e => e.Skin == TemSo.SkinType.Luma);
            var hp = spawned.Select(e => e.GetStatByType(StatSo.StatType.Hp)).ToList();
            var damage = spawned.Select(e => e.GetStatByType(StatSo.StatType.Damage)).ToList();
            Output.Write($"[Game] wave {wave.ID}: {spawned.Count} × {wave.temEnum}{(wave.powerful ? " (powerful)" : "")}, skins Luma {luma} / Base {spawned.Count - luma}, "
                + $"hp {hp.Min():0}–{hp.Max():0}, damage {damage.Min():0}–{damage.Max():0}, speed ×{spawned.Max(e => e.SpeedMultiplier):0.##}");
        }

        /// <summary>One step of a wave's coroutine: its delay, then its units.</summary>
        internal bool Step(RoundElementData wave, ref int state, ref object current)
        {
            if (state == 0 && wave.delay > 0) { state = 1; current = new WaitForSeconds(wave.delay); return true; }
            if (state == 2) return false;
            state = 2;
            SpawnWave(wave);
            return false;
        }

        public sealed class _WaveSpawnCoroutine_d__98 : IEnumerator
        {
            public EnemySpawner __4__this;
            public RoundElementData waveData;
            private int _state;
            private object _current;

            public object Current => _current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext() => __4__this.Step(waveData, ref _state, ref _current);

            /// <summary>
            /// Reset does nothing in this stub, whereas the enumerator of a C# iterator method
            /// throws NotSupportedException from Reset.
            /// </summary>
            public void Reset() { }
        }
    }

    public sealed class EnemySpawnerCoop : EnemySpawner
    {
        public new IEnumerator WaveSpawnCoroutine(RoundElementData waveData) => new _WaveSpawnCoroutine_d__19 { __4__this = this, waveData = waveData };

        /// <summary>A unit whose visuals the pool has not registered spawns for the host alone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override EnemyTem Spawn(EnemyPool.EnemySpawnData spawnData)
        {
            if (EnemyPool is UnifiedEnemyPool pool && !pool.Registered.Contains(spawnData.Tem.ID))
                Output.Write($"[Game] coop: no visuals registered for {spawnData.Tem.name}, the clients cannot see it");
            return EnemyPool.Get(spawnData);
        }

        public sealed class _WaveSpawnCoroutine_d__19 : IEnumerator
        {
            public EnemySpawnerCoop __4__this;
            public RoundElementData waveData;
            private int _state;
            private object _current;

            public object Current => _current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext() => __4__this.Step(waveData, ref _state, ref _current);

            /// <summary>
            /// As above, Reset does nothing here, while a C# iterator's enumerator throws
            /// NotSupportedException.
            /// </summary>
            public void Reset() { }
        }
    }
}

namespace Il2CppContent.Scripts.Instances.Pickups
{
    public sealed class Pickup : MonoBehaviour
    {
        public PickupSo So;
        public bool canBePickedAndAttracted = true;
        public int TargetPlayerIndex = -1;
        internal bool Animating = true;
        private Vector3 _last;
        private bool _moving;

        public void StopSpawnAnimation() => Animating = false;

        internal void Place(Vector3 position) => transform.position = _last = position;

        /// <summary>A pickup that stops after moving is printed where it lands.</summary>
        protected internal override void Update()
        {
            var now = transform.position;
            if ((now - _last).sqrMagnitude > 1e-8f) _moving = true;
            else if (_moving)
            {
                _moving = false;
                var nearest = FindObjectsOfType<Player>().OrderBy(p => (p.transform.position - now).sqrMagnitude).FirstOrDefault();
                Output.Write($"[Game] pickup « {So.pickupName} » moved to {now}"
                    + (nearest ? $", {Vector3.Distance(nearest.transform.position, now):0.#} m from player {nearest.IngamePlayerID}" : ""));
            }
            _last = now;
        }
    }
}

namespace Il2CppContent.Scripts.Instances.Spawners.Pickups
{
    public class PickupSpawner : MonoBehaviour
    {
        public Pickup Spawn(PickupSo pickup, Vector3 position)
        {
            var spawned = Create(pickup, position, -1, 0);
            Output.Write($"[Game] pickup « {pickup.pickupName} » at {position}");
            return spawned;
        }

        internal static Pickup Create(PickupSo so, Vector3 position, int target, uint? owner)
        {
            var go = new GameObject($"Pickup {so.pickupName}");
            var pickup = go.AddComponent<Pickup>();
            pickup.So = so;
            pickup.TargetPlayerIndex = target;
            pickup.canBePickedAndAttracted = so.pickupType != PickupSo.PickupEnum.Chest;
            pickup.Place(position);
            if (owner is { } id) go.AddComponent<PickupNetworkBehaviour>().PlayerOwnerID = id;
            return pickup;
        }
    }

    public sealed class PickupSpawnerCoop : PickupSpawner
    {
        public void SpawnPickupLoot(Il2CppSystem.Collections.Generic.List<PickupSo> loot, Il2CppSystem.Collections.Generic.List<Vector3> positions,
            int playerIndex, bool fromChest, bool animate)
        {
            var owner = FindObjectOfType<GameSystemCoop>()?.Players.ElementAtOrDefault(playerIndex);
            for (var i = 0; i < loot.Count; i++) Create(loot[i], positions[i], playerIndex, owner?.IngamePlayerID ?? 0);
            Output.Write($"[Game] coop loot for player index {playerIndex}: {string.Join(", ", loot.Select((p, i) => $"{p.pickupName} at {positions[i]}"))}");
        }
    }
}

namespace Il2CppContent.Scripts.Instances.Breakables
{
    public sealed class Breakable : MonoBehaviour
    {
        public void SetLocation(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        public void Refresh() { }

        public void PlaySpawnVFX() => Output.Write($"[Game] crate at {transform.position}");
    }

    public sealed class BreakablePool
    {
        public Object GetPooledObject(GameObject content)
        {
            var crate = Object.Instantiate(content, null);
            crate.SetActive(false);
            return crate.GetComponent<Breakable>();
        }
    }

    public sealed class BreakableSpawner : MonoBehaviour
    {
        public BreakablePool BreakablePool { get; } = new();
        public GameObject BreakableContent { get; set; }
    }
}

namespace Il2CppContent.Scripts.Utils
{
    public sealed class PickupProvider
    {
        public Il2CppSystem.Collections.Generic.List<PickupSo> GetPickupsByType(PickupSo.PickupEnum type) =>
            new(GameManager.Instance.Data.Pickups.All.Where(p => p.pickupType == type));
    }

    /// <summary>Applies a picked item to its player for the item's duration.</summary>
    public sealed class ItemService
    {
        public PickupProvider _pickupProvider = new();

        public void OnItemPickedUp(int id, uint playerId, Vector3 position)
        {
            var item = GameManager.Instance.Data.Pickups.itemPickups.FirstOrDefault(i => i.id == id);
            if (item == null) return;
            Output.Write($"[Game] player {playerId}: « {item.pickupName} » ({item.itemBehaviour}) for {item.duration:0.#} s");
            Engine.Start(End(item, playerId, item.duration), null);
        }

        private static IEnumerator End(ItemSo item, uint playerId, float duration)
        {
            yield return new WaitForSeconds(duration);
            Output.Write($"[Game] player {playerId}: « {item.pickupName} » ends");
        }
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems
{
    public sealed class StatsData
    {
        public readonly Dictionary<StatSo.StatType, float> Values = new();
        public float GetStatValue(StatSo.StatType stat) => Values.TryGetValue(stat, out var value) ? value : 0;
    }

    public sealed class PlayerStats
    {
        public StatsData ModifiedStats = new();
    }

    public sealed class PlayerStatsSystem
    {
        public Dictionary<uint, PlayerStats> AllPlayerStats = new();
    }
}

namespace Il2CppContent.Scripts.Data_Management.VFX.VfxSo
{
    public enum VFXName { WINGED_HELMET, LEVEL_UP }
}

namespace Il2CppContent.Scripts.Utils.TemcardParticleSystem
{
    /// <summary>The card's pulse, a tween on the VFX's scale.</summary>
    public sealed class TemcardParticleSystem : MonoBehaviour
    {
        protected internal override void Update() => transform.localScale = Vector3.one * (1 + 0.1f * MathF.Sin(Time.time * 6));
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.VFX.Providers
{
    public sealed class VFXObject : MonoBehaviour
    {
        public ParticleSystem particleSystem;
    }

    public sealed class VFXProvider
    {
        internal readonly Dictionary<VFXName, VFXObject> Pool = new();
        public VFXObject GetVFX(VFXName name) => Pool.TryGetValue(name, out var vfx) ? vfx : null;
    }
}

namespace Il2CppContent.Scripts.UI.DisplayUI
{
    public sealed class HudCanvas : MonoBehaviour
    {
        public Sprite WindowSprite;
    }

    public sealed class BossBanner : MonoBehaviour
    {
        public void Show(string title, string subtitle) => Output.Write($"[HUD] banner « {title} » — « {subtitle} »");
    }
}

namespace Il2CppMultiplayer.Scripts.Instances
{
    public sealed class CoopPlayer : Player
    {
        public bool IsLocalPlayer;
    }

    public sealed class PickupNetworkBehaviour : MonoBehaviour
    {
        public uint PlayerOwnerID;

        public void RpcSetSpawnPositionAndAnimDeviation(Vector3 position, float deviationX, float deviationY, bool animate, int targetPlayerIndex) =>
            transform.position = position;
    }

    public sealed class ItemServiceCoop : MonoBehaviour
    {
        public void RpcInvulnerability(ItemSo.ItemBehaviour behaviour, uint playerId, float seconds) =>
            Output.Write($"[Game] coop RPC: player {playerId} {behaviour} for {seconds:0.#} s");

        public void RpcApplyCooldownReduction(ItemSo.ItemBehaviour behaviour, uint playerId, int itemId) =>
            Output.Write($"[Game] coop RPC: player {playerId} {behaviour} cooldown reduction (item #{itemId})");
    }
}

namespace Il2CppMultiplayer.Scripts.Gameplay
{
    public sealed class GameSystemCoop : MonoBehaviour
    {
        public readonly List<CoopPlayer> Players = new();

        public int GetPlayerIndexByRoomPlayerID(uint roomPlayerId) => Players.FindIndex(p => p && p.RoomPlayerID == roomPlayerId);
    }
}

namespace Il2CppContent.Scripts.Managers
{
    public enum RunMode { Solo, CoopHost, CoopClient }

    public sealed class SpawnerManager : MonoBehaviour
    {
        public EnemySpawner Enemies;
        public PickupSpawner Pickups;
        public BreakableSpawner Breakables;
        public EnemySpawner GetEnemySpawner() => Enemies;
        public PickupSpawner GetPickupSpawner() => Pickups;
        public BreakableSpawner GetBreakableSpawner() => Breakables;
    }

    /// <summary>The game's terms by language code, and its current language.</summary>
    public static class LocalizationManager
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Terms = new();
        public static string CurrentLanguageCode { get; set; } = "en";

        public static bool AddTerm(string term, Dictionary<string, string> texts)
        {
            if (GameManager.Instance == null) return false;
            Terms[term] = texts;
            return true;
        }

        public static bool TryGetTranslation(string term, out string text)
        {
            text = null;
            return Terms.TryGetValue(term, out var texts) && texts.TryGetValue(CurrentLanguageCode, out text);
        }
    }

    /// <summary>The game: its data, its services (the dependency container), its runs.</summary>
    public sealed class GameManager : MonoBehaviour
    {
        private readonly Dictionary<Type, object> _services = new();
        private readonly HashSet<GameObject> _lasting = new();

        public static GameManager Instance { get; private set; }
        public GameDataLoader Data { get; private set; }
        public StageSo Stage { get; private set; }
        /// <summary>The player of a solo run; coop players are the CoopPlayers.</summary>
        public Player LocalPlayer { get; private set; }
        public SpawnerManager Spawners { get; private set; }

        public T Resolve<T>() where T : class => _services.TryGetValue(typeof(T), out var service) ? (T)service : null;
        public void Bind<T>(T service) where T : class => _services[typeof(T)] = service;

        /// <summary>Starts the game in the given language ("fr" or "en") and loads its data.</summary>
        public static GameManager Boot(string language)
        {
            LocalizationManager.CurrentLanguageCode = language;
            var game = new GameObject("GameManager").AddComponent<GameManager>();
            Instance = game;
            game.Data = GameDataLoader.Load();
            game._lasting.Add(game.gameObject);

            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            var canvas = new GameObject("HUD Canvas");
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<HudCanvas>();
            var banner = new GameObject("Boss banner");
            banner.AddComponent<RectTransform>();
            banner.AddComponent<BossBanner>();
            banner.transform.SetParent(canvas.transform);

            var vfx = new GameObject("Winged helmet VFX");
            vfx.SetActive(false);
            var helmet = vfx.AddComponent<VFXObject>();
            helmet.particleSystem = vfx.AddComponent<ParticleSystem>();
            vfx.AddComponent<Il2CppContent.Scripts.Utils.TemcardParticleSystem.TemcardParticleSystem>();
            vfx.AddComponent<Renderer>().materials = new[] { new Material("_Color", "_EmissionColor") };
            var sparks = new GameObject("Sparks");
            sparks.AddComponent<ParticleSystem>();
            sparks.AddComponent<Renderer>().materials = new[] { new Material("_TintColor") };
            sparks.transform.SetParent(vfx.transform);
            var provider = new VFXProvider();
            provider.Pool[VFXName.WINGED_HELMET] = helmet;
            game.Bind(provider);
            game._lasting.UnionWith(new[] { camera.gameObject, canvas, vfx });
            Output.Write($"[Game] loaded: {game.Data.Enemies.Count} enemy sheets, {game.Data.Pickups.All.Count()} pickups, language {language}");
            return game;
        }

        /// <summary>Starts a run: its players (luck from <paramref name="luck"/>), spawners, services and some pickups lying around.</summary>
        public void StartRun(RunMode mode, float luck = 0)
        {
            Stage = new StageSo { name = "Stage 1" };
            var coop = mode != RunMode.Solo;
            var players = new List<Player>();
            var stats = new PlayerStatsSystem();
            var system = coop ? new GameObject("GameSystemCoop").AddComponent<GameSystemCoop>() : null;
            for (uint id = 1; id <= (coop ? 2u : 1u); id++)
            {
                var go = new GameObject($"Player {id}");
                go.transform.position = new Vector3(6 * (id - 1), 0, 0);
                Player player = coop ? go.AddComponent<CoopPlayer>() : go.AddComponent<Player>();
                player.IngamePlayerID = id;
                player.RoomPlayerID = 10 + id;
                if (player is CoopPlayer c)
                {
                    c.IsLocalPlayer = id == (mode == RunMode.CoopHost ? 1u : 2u);
                    system.Players.Add(c);
                }
                players.Add(player);
                stats.AllPlayerStats[id] = new PlayerStats();
                stats.AllPlayerStats[id].ModifiedStats.Values[StatSo.StatType.Luck] = luck;
            }
            LocalPlayer = coop ? null : players[0];

            Spawners = new GameObject("Spawners").AddComponent<SpawnerManager>();
            var spawners = Spawners.gameObject;
            Spawners.Enemies = coop ? spawners.AddComponent<EnemySpawnerCoop>() : spawners.AddComponent<EnemySpawner>();
            Spawners.Enemies.EnemyPool = coop ? spawners.AddComponent<UnifiedEnemyPool>() : spawners.AddComponent<EnemyPool>();
            Spawners.Pickups = coop ? spawners.AddComponent<PickupSpawnerCoop>() : spawners.AddComponent<PickupSpawner>();
            Spawners.Breakables = spawners.AddComponent<BreakableSpawner>();
            var crate = new GameObject("Crate prefab");
            crate.SetActive(false);
            crate.AddComponent<Breakable>();
            crate.transform.SetParent(spawners.transform);
            Spawners.Breakables.BreakableContent = crate;
            if (coop) spawners.AddComponent<ItemServiceCoop>();
            Bind(new ItemService());
            Bind(stats);

            // Loose pickups around the first player, one owned by a player who left; the chest cannot be attracted.
            var loose = Data.Pickups.recoveryPickups.Take(5).Append(Data.Pickups.chestPickups[0]).ToList();
            for (var i = 0; i < loose.Count; i++)
            {
                var a = i * 2 * MathF.PI / loose.Count;
                PickupSpawner.Create(loose[i], new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * (9 + i), -1, coop ? (uint)(i % 3 == 2 ? 9 : 1 + i % 2) : null);
            }
            Output.Write($"[Game] run started: {mode}, {players.Count} player(s), luck {luck:0.#}, {loose.Count} pickup(s) lying around");
        }

        /// <summary>Ends the run: everything it made is gone.</summary>
        public void EndRun()
        {
            Stage = null;
            LocalPlayer = null;
            foreach (var go in Engine.Scene.Where(g => g.transform.parent == null && !_lasting.Contains(g)).ToArray()) DestroyImmediate(go);
            Output.Write("[Game] run ended");
        }
    }
}
