/*
 * Stand-in for the game's data: species, sheets, stats, modifiers, stages and waves, pickups and
 * items, and the loader that holds the content the mod looks up (the species it names and some
 * horde species, playable sheets, the pickups catalogue).
 */
using Il2CppContent.Scripts.Data_Management.Modifiers;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Stats;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Temtem;
using Il2CppContent.Scripts.Utils.TemEnumHandler;
using Il2CppFMODUnity;
using UnityEngine;

namespace Il2CppContent.Scripts.Utils.TemEnumHandler
{
    public enum TemEnum { None, Pigepic, RainbowBall, ArtBlob, SlimeDash, StunnedVictor, Kaku, Platox, Swali, Oree, Paharo, Tateru }
}

namespace Il2CppContent.Scripts.Data_Management.Stats
{
    public sealed class StatSo : ScriptableObject
    {
        public enum StatType { Hp, Damage, Speed, AttackSpeed, Crit, Luck, LuckMultiplier, XPMultiplier }
    }
}

namespace Il2CppContent.Scripts.Data_Management.Modifiers
{
    public sealed class Modifier
    {
        public enum ModifierMode { additive, multiplicative }
        public enum ModifierType { permanent, temporary }

        public StatSo.StatType Stat;
        public float Amount;
        public ModifierMode Mode;
        public ModifierType Type;

        public static Modifier Create(StatSo.StatType stat, float amount, ModifierMode mode, ModifierType type,
            float duration, float delay, int stacks, bool unique) => new() { Stat = stat, Amount = amount, Mode = mode, Type = type };
    }
}

namespace Il2CppContent.Scripts.Data_Management.Tems
{
    public class TemSo : ScriptableObject
    {
        public enum SkinType { Base, Luma }

        public TemEnum temEnum;
        public Dictionary<SkinType, Sprite> idleFrames = new();
    }

    public sealed class EnemyTemSo : TemSo
    {
        public enum EnemyCategory { Group, Elite, Boss }
        public enum MovementBehaviour { Follower, Warrior, Dasher }

        public int ID;
        public EnemyCategory category;
        public bool isResurrection;
        public MovementBehaviour movementBehaviour;
        public EventReference tempediaCrySfxEvent;
        public float hp = 100, damage = 10;
    }

    public sealed class TemVisualDataSo : ScriptableObject
    {
        public IngameTemInstance instanceCoop;
    }
}

namespace Il2CppContent.Scripts.Instances.Temtem
{
    /// <summary>A species' in-game look, the prefab that the coop pool registers.</summary>
    public sealed class IngameTemInstance : MonoBehaviour
    {
        public int VisualID;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Stages
{
    public sealed class StageSo : ScriptableObject { }

    public class WaveElementData
    {
        public int ID;
    }

    public sealed class RoundElementData : WaveElementData
    {
        public TemEnum temEnum;
        public int units;
        public float delay;
        public int repetitions;
        public float timeRate;
        public bool powerful;
        public bool active;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Pickups
{
    public class PickupSo : ScriptableObject
    {
        public enum PickupEnum { Recovery, Item, Chest, Glitch }

        public int id;
        public string pickupName;
        public Sprite sprite;
        public PickupEnum pickupType;
    }

    public class ItemSo : PickupSo
    {
        public enum ItemBehaviour
        {
            Active, Passive, LevelUp, AttackSpeed, MovementSpeed, XPMultiplier, Immunity, Stasis, Burning, Poison,
            INDULGENCE_CHARM, TEMPORARY_INVINCIBILITY,
        }

        public ItemBehaviour itemBehaviour;
        public float duration;
    }

    public sealed class LevelUpPickupSo : ItemSo
    {
        public StatSo.StatType levelUpStat;
    }
}

namespace Il2CppService.Scripts.Data_Management.Loaders
{
    using Il2CppSystem.Collections.Generic;

    /// <summary>The pickups catalogue, by kind.</summary>
    public sealed class PickupsData
    {
        public List<PickupSo> recoveryPickups = new();
        public List<ItemSo> itemPickups = new();
        public List<PickupSo> chestPickups = new();
        public List<PickupSo> glitchPickups = new();

        public IEnumerable<PickupSo> All =>
            recoveryPickups.Concat(itemPickups).Concat(chestPickups).Concat(glitchPickups);
    }

    /// <summary>The game's loaded data: the enemy and playable sheets and the pickups.</summary>
    public sealed class GameDataLoader
    {
        public System.Collections.Generic.List<EnemyTemSo> Enemies = new();
        public System.Collections.Generic.List<TemSo> Playables = new();
        public PickupsData Pickups = new();

        /// <summary>The content of the stand-in game.</summary>
        public static GameDataLoader Load()
        {
            var data = new GameDataLoader();
            var id = 0;
            void Enemy(TemEnum tem, EnemyTemSo.EnemyCategory category, EnemyTemSo.MovementBehaviour move = EnemyTemSo.MovementBehaviour.Follower,
                bool resurrection = false, float hp = 100, float damage = 10)
            {
                var sheet = new EnemyTemSo
                {
                    name = $"{tem}_{category}{(resurrection ? "_Res" : "")}", temEnum = tem, ID = ++id, category = category,
                    movementBehaviour = move, isResurrection = resurrection, hp = hp, damage = damage,
                    tempediaCrySfxEvent = new EventReference { Path = $"event:/Tempedia/Cries/{tem}" },
                };
                sheet.idleFrames[TemSo.SkinType.Base] = Picture($"{tem} idle");
                sheet.idleFrames[TemSo.SkinType.Luma] = Picture($"{tem} luma idle");
                data.Enemies.Add(sheet);
            }

            // The horde species: Group sheets, neither resurrections nor playable.
            Enemy(TemEnum.Kaku, EnemyTemSo.EnemyCategory.Group);
            Enemy(TemEnum.Kaku, EnemyTemSo.EnemyCategory.Group, EnemyTemSo.MovementBehaviour.Warrior);
            Enemy(TemEnum.Platox, EnemyTemSo.EnemyCategory.Group, hp: 80);
            Enemy(TemEnum.Swali, EnemyTemSo.EnemyCategory.Group, EnemyTemSo.MovementBehaviour.Dasher, hp: 60);
            // Not horde species: an elite, a resurrection, a playable one.
            Enemy(TemEnum.Oree, EnemyTemSo.EnemyCategory.Elite, hp: 600);
            Enemy(TemEnum.Paharo, EnemyTemSo.EnemyCategory.Group, resurrection: true);
            Enemy(TemEnum.Tateru, EnemyTemSo.EnemyCategory.Group);
            // The species the mod names.
            Enemy(TemEnum.RainbowBall, EnemyTemSo.EnemyCategory.Elite, hp: 100, damage: 20);
            Enemy(TemEnum.ArtBlob, EnemyTemSo.EnemyCategory.Elite, hp: 150, damage: 15);
            Enemy(TemEnum.SlimeDash, EnemyTemSo.EnemyCategory.Elite, EnemyTemSo.MovementBehaviour.Dasher, hp: 70);
            Enemy(TemEnum.StunnedVictor, EnemyTemSo.EnemyCategory.Boss, hp: 1500, damage: 30);

            foreach (var tem in new[] { TemEnum.Pigepic, TemEnum.Tateru })
            {
                var playable = new TemSo { name = $"{tem}_Playable", temEnum = tem };
                playable.idleFrames[TemSo.SkinType.Base] = Picture($"{tem} idle");
                data.Playables.Add(playable);
            }

            var p = data.Pickups;
            foreach (var (pid, name) in new[] { (1, "Small potion"), (2, "Potion"), (3, "Roast chicken"), (6, "Sakura cherry"), (7, "Momo peach"), (8, "Dragon fruit"), (9, "Watermelon") })
                p.recoveryPickups.Add(new PickupSo { id = pid, pickupName = name, name = name, sprite = Picture(name), pickupType = PickupSo.PickupEnum.Recovery });
            foreach (var (pid, name, behaviour, duration) in new[]
                     {
                         (20, "Doping syringe", ItemSo.ItemBehaviour.AttackSpeed, 8f), (21, "Well boots", ItemSo.ItemBehaviour.MovementSpeed, 8f),
                         (22, "Lucky coin", ItemSo.ItemBehaviour.XPMultiplier, 15f), (23, "Divine shield", ItemSo.ItemBehaviour.Immunity, 5f),
                         (24, "Freeze chip", ItemSo.ItemBehaviour.Stasis, 6f), (25, "Burn chip", ItemSo.ItemBehaviour.Burning, 6f),
                         (26, "Poison chip", ItemSo.ItemBehaviour.Poison, 6f), (27, "Indulgence charm", ItemSo.ItemBehaviour.INDULGENCE_CHARM, 0f),
                         (28, "Red heart", ItemSo.ItemBehaviour.Passive, 0f),
                     })
                p.itemPickups.Add(new ItemSo { id = pid, pickupName = name, name = name, sprite = Picture(name), itemBehaviour = behaviour, duration = duration, pickupType = PickupSo.PickupEnum.Item });
            foreach (var (pid, name, stat) in new[] { (30, "Crit level-up", StatSo.StatType.Crit), (31, "Luck level-up", StatSo.StatType.LuckMultiplier), (32, "Hp level-up", StatSo.StatType.Hp) })
                p.itemPickups.Add(new LevelUpPickupSo { id = pid, pickupName = name, name = name, sprite = Picture(name), itemBehaviour = ItemSo.ItemBehaviour.LevelUp, levelUpStat = stat, pickupType = PickupSo.PickupEnum.Item });
            foreach (var (pid, name) in new[] { (40, "Small chest"), (41, "Big chest") })
                p.chestPickups.Add(new PickupSo { id = pid, pickupName = name, name = name, sprite = Picture(name), pickupType = PickupSo.PickupEnum.Chest });
            p.glitchPickups.Add(new PickupSo { id = 50, pickupName = "Glitch", name = "Glitch", sprite = Picture("Glitch"), pickupType = PickupSo.PickupEnum.Glitch });
            return data;
        }

        private static Sprite Picture(string name)
        {
            var sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }
}
