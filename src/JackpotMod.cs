/*
 * Runs a slot machine inside game runs. On the host, OnModUpdate counts play time, and once auto
 * spin is on and the next spin time is reached, Draw either picks a losing spin from the players'
 * average luck or picks an event by its configured weight, along with a horde species. The draw
 * goes to coop clients on one channel as index, species and flag. Both sides then call Spin, which
 * gives the slot every event's symbols and the reel row and keeps the event in _pending. When the
 * slot's Tick later returns true, Trigger runs the effect on the host, or only its visual part on
 * a client, and may raise an alert. Weights, alerts and timing are MelonPreferences entries
 * created in OnModInitialize; effects spawn enemy waves, drop rings of pickups, play FMOD sounds
 * or start coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Data_Management.Stats;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Entities.Enemies;
using Il2CppContent.Scripts.Instances.Spawners.Enemies;
using Il2CppContent.Scripts.Utils;
using Il2CppContent.Scripts.Utils.TemEnumHandler;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppFMOD;
using Il2CppFMODUnity;
using MelonLoader;
using SwarmKit.Data.Models;
using SwarmKit.Data.Services;
using SwarmKit.Jackpot.Models;
using SwarmKit.Jackpot.Services;
using SwarmKit.Net;
using SwarmKit.Services;
using UnityEngine;
using UnityEngine.UI;
using Hud = SwarmKit.UI.Services.Hud;
using Localization = SwarmKit.Data.Services.Localization;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Texts = System.Collections.Generic.Dictionary<string, (string French, string English, string Description)>;
using UiImages = SwarmKit.UI.Services.UiImages;

[assembly: MelonInfo(typeof(SwarmKit.Jackpot.JackpotMod), "Jackpot", SwarmKit.BuildStamp.Version, "SwarmKit")]

namespace SwarmKit.Jackpot;

/// <summary>
/// A slot machine during runs: every interval the host draws one of a few dozen events (a black hole, a horde, level-ups, fruit, …),
/// shows it on a slot and triggers it. In coop the clients with the mod see the same spin.
/// </summary>
public sealed class JackpotMod : SwarmKitMod
{
    private const KeyCode SpinKey = KeyCode.F6;
    /// <summary>
    /// Weight used for an event whose key is missing from DefaultWeights.
    /// </summary>
    private const float DefaultWeight = 10f;
    /// <summary>
    /// Key and French name of the losing spin, used for its own weight entry and in logs; it has no
    /// place in _events.
    /// </summary>
    private const string NothingKey = "Nothing";
    private const string NothingName = "Rien";
    /// <summary>
    /// Luck at which the losing chance reaches LossAtMaxLuck; LossChance clamps any higher average
    /// luck to this value.
    /// </summary>
    private const float MaxLuck = 95f;
    private const float LossAtMaxLuck = 0.05f;
    /// <summary>
    /// Key of the event that spawns three hordes in a row; IsHorde, Reels and Label handle it apart
    /// from the single hordes.
    /// </summary>
    private const string TripleKey = "TripleHorde";
    /// <summary>
    /// Seconds waited between the three waves of the triple horde.
    /// </summary>
    private const float TripleGap = 3f;
    /// <summary>
    /// Horde growth: GrowthUnits more enemies for each full GrowthSeconds of play, so at 650 s a
    /// horde of 8 spawns 8 + 2 × 2 = 12.
    /// </summary>
    private const int GrowthUnits = 2;
    private const float GrowthSeconds = 300f;
    /// <summary>
    /// Length of the grace effect for both the solo coroutine and the coop call; the solo coroutine
    /// restores item durations half a second after it.
    /// </summary>
    private const float GraceSeconds = 10f;
    /// <summary>
    /// Network channel the host's spins travel on; OnModInitialize subscribes OnHostSpin to it.
    /// </summary>
    private const string SpinChannel = "Jackpot.Spin";

    /// <summary>
    /// The default drawing weight of each event: its chance is its weight divided by the sum of all weights, 0 disables it.
    /// The Nothing weight is that of a losing spin at zero luck.
    /// </summary>
    private static readonly Dictionary<string, float> DefaultWeights = new()
    {
        ["BlackHole"] = 110,
        ["PigepicGrace"] = 30,
        ["KonstantinosDream"] = 10,
        ["MaxRevenge"] = 180,
        ["Smoothie"] = 10,
        ["Cherry"] = 80,
        ["Peach"] = 60,
        ["Dragonfruit"] = 30,
        ["Watermelon"] = 20,
        ["Banhammer"] = 240,
        ["Gambler"] = 240,
        ["Doping"] = 90,
        ["WellOfKnowledge"] = 120,
        ["LuckyCoin"] = 120,
        ["DivineProtection"] = 80,
        ["CargoDrop"] = 40,
        ["TateruGift"] = 100,
        ["FreezeChip"] = 200,
        ["BurnChip"] = 200,
        ["PoisonChip"] = 200,
        ["Horde8"] = 1030,
        ["Horde12"] = 550,
        ["Horde16"] = 260,
        ["HajimoResearch"] = 100,
        ["AgentSmith"] = 50,
        ["TripleHorde"] = 50,
        ["Nothing"] = 4800,
    };

    /// <summary>The mod's sounds, extracted from its resources into its folder under UserData.</summary>
    private static readonly string SoundDir = Path.Combine(Environment.CurrentDirectory, "UserData", "SwarmKit", "Jackpot");
    /// <summary>
    /// Extensions tried in this order by Play; ExtractSounds writes only .wav files, so the other
    /// formats are found only when placed in the folder by hand.
    /// </summary>
    private static readonly string[] SoundExtensions = { ".wav", ".ogg", ".mp3" };
    /// <summary>The localization terms already registered.</summary>
    private static readonly HashSet<string> Terms = [];

    /// <summary>Each event's displayed name, with an optional line under it in French and English.</summary>
    private static readonly Dictionary<string, (string Name, string French, string English)> Display = new()
    {
        ["BlackHole"] = ("Black hole", "Tout y passe !", "Nothing escapes!"),
        ["PigepicGrace"] = ("Pigepic's grace", null, null),
        ["KonstantinosDream"] = ("Konstantinos's dream", "Que le monde brûle !", "Let the world burn!"),
        ["MaxRevenge"] = ("Max's revenge", "Au pire moment !", "Worst timing!"),
        ["Smoothie"] = ("Smoothie!", null, null),
        ["Cherry"] = ("Snack time", null, null),
        ["Peach"] = ("Sweet tooth", null, null),
        ["Dragonfruit"] = ("Munchies", null, null),
        ["Watermelon"] = ("Picnic", null, null),
        ["Banhammer"] = ("Banhammer", null, null),
        ["Gambler"] = ("Gambler", null, null),
        ["Doping"] = ("Doping", null, null),
        ["WellOfKnowledge"] = ("Well of knowledge", null, null),
        ["LuckyCoin"] = ("Lucky coin", null, null),
        ["DivineProtection"] = ("Divine protection", null, null),
        ["CargoDrop"] = ("Cargo drop", null, null),
        ["TateruGift"] = ("Father Tateru's gift", null, null),
        ["FreezeChip"] = ("Cold snap", null, null),
        ["BurnChip"] = ("Blaze", null, null),
        ["PoisonChip"] = ("Venom", null, null),
        ["Horde"] = ("Horde", "déferle !", "incoming!"),
        ["HajimoResearch"] = ("Hajimo's research", "Plus de pression !", "More pressure!"),
        ["AgentSmith"] = ("Thank you, Agent Smith", null, null),
    };

    /// <summary>The species whose sheets were already logged.</summary>
    private static readonly HashSet<TemEnum> ListedEnemies = new();

    /// <summary>
    /// Names and descriptions of the general settings, registered for the settings menu in
    /// OnGameReady; the keys match the entry identifiers created in OnModInitialize.
    /// </summary>
    private static readonly Texts Texts = new()
    {
        ["Enabled"] = ("Activé", "Enabled", "Slot machine during runs. In coop, the host's settings decide: the host draws and creates the effects, other players with the mod (and SwarmKit Net) see the same spin."),
        ["AutoSpin"] = ("Tirage automatique", "Auto spin", "Spin on its own every Interval seconds. When off, only the keys spin it."),
        ["Interval"] = ("Intervalle (s)", "Interval (s)", "Seconds of play between two spins, 10 at least."),
        ["FirstSpin"] = ("Premier tirage (s)", "First spin (s)", "Seconds of play before the first spin of a run."),
    };

    /// <summary>
    /// Number keys in keyboard order with Alpha0 last, so index 9 is the 0 key, matching the (index
    /// % 10 + 1) % 10 digit in Shortcut.
    /// </summary>
    private static readonly KeyCode[] DigitKeys =
    {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
        KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0,
    };

    /// <summary>
    /// Preference categories and entries, created once in OnModInitialize; the code that reads them
    /// uses ?. and falls back to the same defaults while they are still null.
    /// </summary>
    private MelonPreferences_Category _category;
    private MelonPreferences_Entry<bool> _enabled;
    private MelonPreferences_Entry<bool> _autoSpin;
    private MelonPreferences_Entry<float> _interval;
    private MelonPreferences_Entry<float> _firstSpin;
    private MelonPreferences_Category _odds;
    /// <summary>
    /// Weight entry per event key; Weight reads it and falls back to DefaultWeightOf when a key is
    /// absent.
    /// </summary>
    private readonly Dictionary<string, MelonPreferences_Entry<float>> _weights = new();
    /// <summary>
    /// Weight of a losing spin, kept out of _weights because it belongs to no event.
    /// </summary>
    private MelonPreferences_Entry<float> _nothing;
    private MelonPreferences_Category _alertsCategory;

    /// <summary>The events, in slot order; the keyboard shortcuts follow that order.</summary>
    private readonly JackpotEvent[] _events;

    /// <summary>
    /// Per event key, whether Trigger shows the banner alert; each entry defaults to the event's
    /// Alert flag.
    /// </summary>
    private readonly Dictionary<string, MelonPreferences_Entry<bool>> _alerts = new();
    private readonly SlotMachine _slot = new();
    /// <summary>
    /// Shared by the BlackHole event's run and show actions, ticked every update and closed at the
    /// end of a run.
    /// </summary>
    private readonly BlackHole _hole = new();
    /// <summary>
    /// FMOD sounds created by Play, cached by name so each file is loaded once.
    /// </summary>
    private readonly Dictionary<string, Sound> _sounds = new();

    /// <summary>The spin being resolved, seen by the slot's end callback.</summary>
    private JackpotEvent _pending;

    /// <summary>
    /// Forced flag of the spin being resolved, handed to Trigger, which writes it in its log line.
    /// </summary>
    private bool _forced;
    /// <summary>
    /// Seconds of play since the run was armed; it only advances while the mod is enabled, a run is
    /// going and a local player exists. Grown and the spin schedule both read it.
    /// </summary>
    private float _clock;
    /// <summary>
    /// Clock time of the next automatic spin: FirstSpin after arming, then at least 10 s after each
    /// host spin.
    /// </summary>
    private float _next;

    /// <summary>A spin received from the host, played on the next update.</summary>
    private (JackpotEvent Event, TemEnum Species, bool Forced)? _received;

    /// <summary>
    /// Whether the current run's state has been reset; OnRunStarted and OnRunEnded clear it, and
    /// the first eligible update calls Arm.
    /// </summary>
    private bool _armed;

    /// <summary>The FMOD bus the sounds play on, so the game's sound volume applies to them.</summary>
    private const string SoundBus = "bus:/Master/Sound";

    /// <summary>
    /// Horde species of the current spin. The host draws it and clients take it from the message,
    /// so labels, cries and waves match on every machine.
    /// </summary>
    private TemEnum _species;
    /// <summary>
    /// Cache for HordeSpecies; it is reused only once it is non-empty, so an empty result is looked
    /// up again on the next call.
    /// </summary>
    private static List<TemEnum> _hordeSpecies;

    /// <summary>
    /// Builds the events in slot order. An event's index in _events is its symbol, its network
    /// index and its shortcut, so reordering the list changes all three.
    /// </summary>
    public JackpotMod()
    {
        // Each event takes a key, a French name, a symbol factory and the host's run action. The
        // following values are used as the horde size, the client show action and the default
        // alert flag, matching the Horde, Show and Alert members read elsewhere.
        _events = new[]
        {
            new JackpotEvent("BlackHole", "Trou noir", () => BlackHole.Vortex, player =>
            {
                // In coop the hole is spread over all players; solo, it opens on the local player
                // and the number of objects it pulled is logged. Clients call Open with false
                // through the show action.
                if (Game.IsCoop)
                    _hole.Spread(player, Coop.Players);
                else
                    SwarmKitLog.Info($"Jackpot : {_hole.Open(player, true)} objet(s) attiré(s).");
            }, 0, player => _hole.Open(player, false), true),
            new JackpotEvent("PigepicGrace", "Grâce de Pigepic", () => Portrait(TemEnum.Pigepic), player =>
            {
                // Coop goes through Coop.Grace for everyone; solo runs the item-duration coroutine
                // on the local player.
                if (Game.IsCoop) Coop.Grace(GraceSeconds);
                else MelonCoroutines.Start(Grace(player));
            }, 0, null, true),
            new JackpotEvent("KonstantinosDream", "Rêve de Konstantinos", () => Embedded("konstantinos.png"), _ => MelonCoroutines.Start(Dream()),
                0, _ => Play("konstantinos"), true),
            new JackpotEvent("MaxRevenge", "Vengeance de Max", () => Embedded("max.png"), _ =>
            {
                // Sound first, then 30 units whose WaveFx carries MaxBuff for the spawned enemies.
                Play("max");
                SpawnWave(TemEnum.RainbowBall, 30, false, new WaveFx(true, MaxBuff));
            }, 0, _ => Play("max"), true),
            new JackpotEvent("Smoothie", "Smoothie !", () => Embedded("smoothie.png"), _ => Drops.Ring(Drops.Recoveries, 3f), 0, null, true),
            Fruit("Cherry", "Petite faim", 0),
            Fruit("Peach", "Gourmandise", 1),
            Fruit("Dragonfruit", "Fringale", 2),
            Fruit("Watermelon", "Pique-nique", 3),
            LevelUp("Banhammer", "Banhammer", StatSo.StatType.Crit, 1, new Color(.9f, .3f, .3f)),
            LevelUp("Gambler", "Parieur", StatSo.StatType.LuckMultiplier, 1, new Color(.3f, .8f, .4f)),
            Item("Doping", "Dopage", ItemSo.ItemBehaviour.AttackSpeed, new Color(.9f, .6f, .2f)),
            Item("WellOfKnowledge", "Puits de savoir", ItemSo.ItemBehaviour.MovementSpeed, new Color(.3f, .6f, 1)),
            Item("LuckyCoin", "Sou fétiche", ItemSo.ItemBehaviour.XPMultiplier, new Color(1, .82f, .25f)),
            Item("DivineProtection", "Protection divine", ItemSo.ItemBehaviour.Immunity, new Color(.7f, .75f, .85f)),
            new JackpotEvent("CargoDrop", "Chute de cargo", () => Sprites.Crate,
                _ => SwarmKitLog.Info($"Jackpot : {Drops.Crates(12, 4.5f)} caisse(s) posée(s)."), 0, null, false),
            new JackpotEvent("TateruGift", "Cadeau du père Tateru", () => Drops.Symbol(Drops.Chests.FirstOrDefault(), new Color(.8f, .5f, .2f)),
                _ =>
                {
                    // Picks one chest at random among the known chest pickups.
                    var chests = Drops.Chests;
                    Drops.Ring([chests.Count > 0 ? chests[Random.Range(0, chests.Count)] : null], 3f);
                }, 0, null, false),
            Item("FreezeChip", "Coup de froid", ItemSo.ItemBehaviour.Stasis, new Color(.55f, .85f, 1)),
            Item("BurnChip", "Brasier", ItemSo.ItemBehaviour.Burning, new Color(1, .45f, .1f)),
            Item("PoisonChip", "Venin", ItemSo.ItemBehaviour.Poison, new Color(.7f, .35f, .95f)),
            Horde(8),
            Horde(12),
            Horde(16),
            new JackpotEvent("HajimoResearch", "Recherches d'Hajimo", () => Embedded("hajimo.png"), _ => Research(), 0, null, true),
            new JackpotEvent("AgentSmith", "Merci Agent Smith",
                () => Drops.Symbol(Drops.Glitches.FirstOrDefault(), new Color(.2f, .9f, .3f)),
                _ => Drops.Ring([Drops.Glitches.FirstOrDefault()], 2.5f), 0, null, false),
            new JackpotEvent(TripleKey, "Triple horde", () => Embedded("skull.png"), _ => MelonCoroutines.Start(TripleHorde()),
                0, _ => Cry(_species), true),
        };
    }

    /// <summary>
    /// A single horde event. Its key and label carry the size; the run plays the cry and spawns the
    /// grown horde of _species, clients only hear the cry, and only the 16 horde alerts by default.
    /// </summary>
    private JackpotEvent Horde(int size) => new(
        $"Horde{size}", $"Horde ×{size}", () => Embedded("skull.png"),
        _ => { Cry(_species); SpawnWave(_species, Grown(size), false); }, size, _ => Cry(_species), size >= 16);

    /// <summary>The horde's size once grown with the run's time.</summary>
    private int Grown(int size) => size + GrowthUnits * (int)(_clock / GrowthSeconds);

    /// <summary>
    /// Spawns the three sizes of TripleSizes with TripleGap seconds between them; each wave is
    /// grown by the clock at the moment it spawns.
    /// </summary>
    private IEnumerator TripleHorde()
    {
        // Species captured once, so a new spin that changes _species during the waits leaves the
        // remaining waves unchanged.
        var tem = _species;
        foreach (var size in TripleSizes)
        {
            Cry(tem);
            SpawnWave(tem, Grown(size), false);
            yield return new WaitForSeconds(TripleGap);
        }
    }

    /// <summary>
    /// Hordes are the events with a size, plus the triple horde, whose size is 0.
    /// </summary>
    private static bool IsHorde(JackpotEvent e) => e.Horde > 0 || e.Key == TripleKey;

    /// <summary>
    /// Fruit, item and level-up events share one shape: a tinted pickup symbol and a ring of that
    /// pickup around the player, with no client show action and no default alert.
    /// </summary>
    private static JackpotEvent Fruit(string key, string name, int index) => new(key, name,
        () => Drops.Symbol(Drops.Fruit(index), new Color(.9f, .2f, .3f)),
        _ => Drops.Ring([Drops.Fruit(index)], 2.5f), 0, null, false);

    private static JackpotEvent Item(string key, string name, ItemSo.ItemBehaviour behaviour, Color color) => new(key, name,
        () => Drops.Symbol(Drops.Item(behaviour), color),
        _ => Drops.Ring([Drops.Item(behaviour)], 2.5f), 0, null, false);

    /// <summary>
    /// Drops count copies of the stat's level-up pickup in a ring of radius 2.5; every call here
    /// passes 1.
    /// </summary>
    private static JackpotEvent LevelUp(string key, string name, StatSo.StatType stat, int count, Color color) => new(key, name,
        () => Drops.Symbol(Drops.LevelUp(stat), color),
        _ => Drops.Ring(Enumerable.Repeat(Drops.LevelUp(stat), count).ToList(), 2.5f), 0, null, false);

    /// <summary>
    /// Creates three categories with one weight entry and one alert entry per event key. A renamed
    /// key therefore gets a fresh entry with its default. It then extracts the sounds and listens
    /// for host spins.
    /// </summary>
    protected override void OnModInitialize()
    {
        _category = MelonPreferences.CreateCategory("SwarmKit_Jackpot", "Jackpot");
        _enabled = _category.CreateEntry("Enabled", true, "Activé");
        _autoSpin = _category.CreateDevEntry("AutoSpin", false, true, "Tirage automatique");
        _interval = _category.CreateEntry("Interval", 90f, "Intervalle (s)");
        _firstSpin = _category.CreateEntry("FirstSpin", 45f, "Premier tirage (s)");

        _odds = MelonPreferences.CreateCategory("SwarmKit_Jackpot_Odds", "Jackpot : probabilités");
        foreach (var e in _events)
            _weights[e.Key] = _odds.CreateDevEntry(e.Key, DefaultWeightOf(e), e.Name);
        // The losing spin has its own entry in the odds category; LossChance reads it, while
        // Weight does not.
        _nothing = _odds.CreateDevEntry(NothingKey, DefaultWeights[NothingKey], NothingName);

        _alertsCategory = MelonPreferences.CreateCategory("SwarmKit_Jackpot_Alerts", "Jackpot : alertes");
        foreach (var e in _events) _alerts[e.Key] = _alertsCategory.CreateDevEntry(e.Key, e.Alert, e.Name);

        // The sounds go under UserData, in the mod's own folder, where they can be replaced.
        Directory.CreateDirectory(SoundDir);
        ExtractSounds();
        // Subscribed outside any run, so spins can arrive at any time; OnHostSpin only stores
        // them.
        CoopNet.On(SpinChannel, OnHostSpin);
    }

    /// <summary>A spin sent by the host: the event's index (-1 for a losing spin), the horde species and the forced flag.</summary>
    private void OnHostSpin(int from, string data)
    {
        // The message is three space-separated numbers: event index (-1 for losing), species as
        // int, and 1 or 0 for forced, as built in OnModUpdate.
        var parts = data.Split(' ');
        // Only messages from sender 0 are accepted, and the index must be -1 or fit _events;
        // anything else is dropped with a warning. The species number is cast without a range
        // check.
        if (from != 0 || parts.Length != 3 || !int.TryParse(parts[0], out var index) || index < -1 || index >= _events.Length
            || !int.TryParse(parts[1], out var type))
        {
            SwarmKitLog.Warn($"Jackpot : tirage reçu illisible « {data} ».");
            return;
        }

        // A later message overwrites one not yet played; OnModUpdate plays it once the slot is
        // free.
        _received = (index < 0 ? null : _events[index], (TemEnum)type, parts[2] == "1");
    }

    /// <summary>
    /// Registers the menu texts after the game is ready and skips categories not yet created; odds
    /// and alert texts reuse each event's name as both name and English label.
    /// </summary>
    protected override void OnGameReady()
    {
        if (_category != null) PreferenceTexts.Register(_category, "Jackpot", Texts);
        if (_odds != null)
        {
            var texts = _events.ToDictionary(e => e.Key,
                e => (e.Name, e.Name, "Weight of this event: its chance is its weight divided by the sum of all weights. 0 disables it."));
            texts[NothingKey] = (NothingName, NothingKey, "Weight of a losing spin (three different symbols, nothing happens), "
                + $"at zero luck. The risk then drops linearly to {LossAtMaxLuck:P0} at {MaxLuck:0} luck (players' average).");
            PreferenceTexts.Register(_odds, "Jackpot: odds", texts);
        }
        if (_alertsCategory != null)
            PreferenceTexts.Register(_alertsCategory, "Jackpot: alerts",
                _events.ToDictionary(e => e.Key, e => (e.Name, e.Name, "Also show this event's name in the game's boss banner when it triggers.")));
    }

    /// <summary>
    /// Only disarms here; the reset happens in Arm on the first update that finds the mod enabled,
    /// a run going and a local player.
    /// </summary>
    protected override void OnRunStarted(StageSo stage)
    {
        _armed = false;
    }

    /// <summary>
    /// Resets the clock, any received spin and the schedule for a new run, then logs each event's
    /// win share with its shortcut. With default weights solo, Horde8 is 1030 / 4200 ≈ 24.5 % of
    /// winning spins.
    /// </summary>
    private void Arm()
    {
        _armed = true;
        _clock = 0;
        Visuals.Reset();
        _received = null;
        _next = _firstSpin?.Value ?? 45f;
        var total = _events.Sum(Weight);
        SwarmKitLog.Info("Jackpot : chances d'un tirage gagnant — " +
            string.Join(", ", _events.Select((e, i) => $"{e.Name} {(total > 0 ? 100 * Weight(e) / total : 0):0.#} % ({Shortcut(i)})"))
            + $" ; tirage perdant {100 * LossChance(0):0.#} % à chance nulle, {100 * LossChance(MaxLuck):0.#} % à {MaxLuck:0}");
    }

    /// <summary>
    /// Hides the slot and closes the hole so neither carries into the next run.
    /// </summary>
    protected override void OnRunEnded()
    {
        _armed = false;
        _received = null;
        _slot.Hide();
        _hole.Close();
    }

    /// <summary>
    /// Each frame, advances the hole and the slot first, even when the mod is off or no run is
    /// going, so a running spin still resolves. After that, eligible frames advance the clock: the
    /// host may start a spin, and a client only replays received ones.
    /// </summary>
    protected override void OnModUpdate()
    {
        var me = Coop.Me();
        // The beam and the wind do not wait for the spin to be over.
        _hole.Tick(me);
        // A true Tick is taken as the end of the spin: the pending event is triggered, or the
        // losing spin is logged.
        if (_slot.Tick())
        {
            if (_pending != null) Trigger(_pending, _forced);
            else SwarmKitLog.Info("Jackpot : Rien" + (Coop.Host ? "" : " (affichage)"));
        }

        // The clock stops while the mod is off, no run is going or there is no local player.
        if (_enabled?.Value == false || !Game.IsRunning || me == null) return;
        if (!_armed) Arm();
        _clock += Time.deltaTime;
        // One spin at a time: while the slot is busy, no new spin starts and a received spin
        // waits.
        if (_slot.Busy) return;

        if (!Coop.Host)
        {
            // The host decides for everyone: a client only plays the spins it receives.
            if (_received is not { } received) return;
            _received = null;
            _species = received.Species;
            Spin(received.Event, received.Forced);
            return;
        }

        var draw = Requested();
        var win = draw != null;
        // Without auto spin, only a key gets the host past here.
        var tick = Input.GetKeyDown(SpinKey) || (_autoSpin?.Value ?? false) && _clock >= _next;
        if (draw == null && !tick) return;
        var rng = new System.Random();
        if (draw == null)
        {
            // A losing spin gives a null event with loses true and still spins. Null with loses
            // false happens when every weight is 0: nothing spins, _next stays, and the draw is
            // retried on the next frame.
            var (chosen, loses) = Draw(rng);
            if (chosen == null && !loses) return; // rien ce tour-ci
            draw = chosen;
        }

        // A horde species for this spin, sent to the clients with it.
        var species = HordeSpecies();
        // A species is drawn for every spin, even a non-horde one, so clients always receive a
        // value; with no horde species the previous one stays.
        if (species.Count > 0) _species = species[rng.Next(species.Count)];
        // The interval has a floor of 10 s: a setting of 5 still gives 10.
        _next = _clock + Math.Max(10, _interval?.Value ?? 90);
        if (Game.IsCoop)
        {
            // Sends the event's position in _events, or -1 for a losing spin; clients index their
            // own _events, so both sides need the same order.
            var index = draw == null ? -1 : Array.IndexOf(_events, draw);
            var sent = CoopNet.SendToAll(SpinChannel, $"{index} {(int)_species} {(win ? 1 : 0)}");
            SwarmKitLog.Info($"Jackpot : tirage envoyé à {CoopNet.ModdedClients.Count} joueur(s){(sent ? "" : " (échec)")} — {(draw == null ? NothingName : Label(draw))}");
        }
        Spin(draw, win);
    }

    /// <summary>
    /// Stores the event and flag for the end of the slot, then starts the slot with every event's
    /// symbols and the reel row.
    /// </summary>
    private void Spin(JackpotEvent e, bool forced)
    {
        _forced = forced;
        _pending = e;
        if (e == null)
        {
            // Losing spin: no effect, symbols that do not line up.
            _slot.Spin(Symbols(), LosingReels(), Tr("Nothing/Name", "Perdu…", "No luck…"), true);
            return;
        }

        // Starts loading the enemy visuals during the spin, so the species is ready when the wave
        // spawns at the end.
        foreach (var tem in SpeciesOf(e)) Visuals.Prepare(tem); // ready its visuals while the slot runs
        _slot.Spin(Symbols(), Reels(e), Shown(e));
    }

    /// <summary>The triple horde's sizes, shortest to tallest: each once, so the reels spell out the horde.</summary>
    private static readonly int[] TripleSizes = [8, 12, 16];

    /// <summary>The three symbols of a winning spin.</summary>
    private int[] Reels(JackpotEvent e) => e.Key == TripleKey
        ? TripleSizes.Select(size => Array.FindIndex(_events, x => x.Horde == size)).ToArray()
        : Enumerable.Repeat(Array.IndexOf(_events, e), 3).ToArray();

    /// <summary>Three symbols that are not all the same, nor the triple horde's row.</summary>
    private int[] LosingReels()
    {
        // Row that would read as the triple horde, [20, 21, 22] with the current event order; it
        // is excluded from losing rows.
        var triple = Reels(_events.First(e => e.Key == TripleKey));
        // Up to 32 random tries. The fallback 0, 1, 2 is neither three of a kind nor the horde
        // row.
        for (var attempt = 0; attempt < 32; attempt++)
        {
            var reels = new[] { Random.Range(0, _events.Length), Random.Range(0, _events.Length), Random.Range(0, _events.Length) };
            if (reels.Distinct().Count() > 1 && !reels.SequenceEqual(triple)) return reels;
        }
        return new[] { 0, 1, 2 };
    }

    /// <summary>The event's label, with the horde's species and grown sizes.</summary>
    private string Label(JackpotEvent e)
    {
        // For example, at 650 s the triple horde reads as the species ×12/16/20, since each size
        // gains 4.
        if (e.Key == TripleKey)
            return $"{_species} ×{string.Join("/", TripleSizes.Select(Grown))}";
        // Non-hordes use their French name, which is the one written in logs.
        return e.Horde > 0 ? $"{_species} ×{Grown(e.Horde)}" : e.Name;
    }

    private string Shown(JackpotEvent e)
    {
        // Non-hordes are shown in the game's language through Tr, with the Display name as the
        // English text; hordes show the species label untranslated.
        if (!IsHorde(e)) return Display.TryGetValue(e.Key, out var display) ? Tr($"{e.Key}/Name", e.Name, display.Name) : e.Name;
        return Label(e);
    }

    private static string Subtitle(JackpotEvent e)
    {
        // All hordes share the Horde line; events with no French line fall back to the default
        // Jackpot line.
        var key = IsHorde(e) ? "Horde" : e.Key;
        return Display.TryGetValue(key, out var display) && display.French != null
            ? Tr($"{key}/Line", display.French, display.English ?? display.French) : Tr("Default/Line", "Jackpot !", "Jackpot!");
    }

    /// <summary>A text of the mod in the game's current language, English if none; each term is registered once.</summary>
    private static string Tr(string id, string french, string english)
    {
        // The term is added to Terms before registering, so each id is tried once; a failed
        // registration removes it so the next call tries again. Get falls back to the English
        // text.
        var term = "SwarmKit.Jackpot/" + id;
        if (Terms.Add(term) && !Localization.RegisterTerm(term,
                new Dictionary<GameLanguage, string> { [GameLanguage.fr] = french, [GameLanguage.en] = english }, english))
            Terms.Remove(term);
        return Localization.Get(term, english);
    }

    /// <summary>An event's drawing weight: 0 excludes it without changing the others' chances.</summary>
    private float Weight(JackpotEvent e)
    {
        // Hordes get 0 while no horde species is known, which spreads their share over the other
        // events.
        if (IsHorde(e) && HordeSpecies().Count == 0) return 0;
        // The cargo drop is left out in coop.
        if (Game.IsCoop && e.Key == "CargoDrop") return 0;
        // Negative settings count as 0.
        return _weights.TryGetValue(e.Key, out var entry) ? Math.Max(0, entry.Value) : Math.Max(0, DefaultWeightOf(e));
    }

    private static float DefaultWeightOf(JackpotEvent e) => DefaultWeights.TryGetValue(e.Key, out var weight) ? weight : DefaultWeight;

    /// <summary>The players' average luck.</summary>
    private static float Luck()
    {
        // Any failure reading the stats gives luck 0, which means the highest losing chance.
        try
        {
            var stats = Game.Resolve<PlayerStatsSystem>()?.AllPlayerStats;
            if (stats == null) return 0;

            var values = new List<float>();
            // Players without modified stats are left out of the average rather than counted as 0.
            foreach (var pair in stats) if (pair.Value?.ModifiedStats is { } stat) values.Add(stat.GetStatValue(StatSo.StatType.Luck));
            return values.Count == 0 ? 0 : values.Average();
        }
        catch (Exception ex)
        {
            SwarmKitLog.Error("Jackpot : chance des joueurs", ex);
            return 0;
        }
    }

    /// <summary>The chance of a losing spin: the Nothing weight's share at zero luck, dropping linearly to <see cref="LossAtMaxLuck"/> at <see cref="MaxLuck"/> luck.</summary>
    private float LossChance(float luck)
    {
        // Uses the same Weight sums as Draw, so a disabled event raises the losing share.
        var none = Math.Max(0, _nothing?.Value ?? DefaultWeights[NothingKey]);
        var total = _events.Sum(Weight) + none;
        if (total <= 0) return 0;

        // The floor is the smaller of the share and LossAtMaxLuck, so luck never raises the losing
        // chance. Default solo example: 4800 / 9000 ≈ 53.3 %; at 47.5 luck it is 53.3 + (5 − 53.3)
        // × 0.5 ≈ 29.2 %; at 95 luck or more, 5 %.
        var chance = none / total;
        var floor = Math.Min(chance, LossAtMaxLuck);
        return chance + (floor - chance) * Mathf.Clamp01(luck / MaxLuck);
    }

    /// <summary>The host's draw: a losing spin by the players' luck, otherwise an event picked by weight.</summary>
    private (JackpotEvent Event, bool Loses) Draw(System.Random rng)
    {
        var luck = Luck();
        var lost = LossChance(luck);
        SwarmKitLog.Info($"Jackpot : chance {luck:0.#}, tirage perdant {100 * lost:0.#} %");
        // The losing check comes first; only a win goes on to the weighted pick, whose weights no
        // longer include Nothing.
        if (rng.NextDouble() < lost) return (null, true);

        // Weighted pick by subtraction from a uniform value below the sum. With 150: BlackHole
        // (110) leaves 40, PigepicGrace (30) leaves 10, KonstantinosDream (10) leaves 0, which is
        // not below 0, and MaxRevenge then goes negative and wins.
        var draw = rng.NextDouble() * _events.Sum(Weight);
        foreach (var e in _events) if ((draw -= Weight(e)) < 0) return (e, false);
        // Reached only when the sum is 0 or rounding leaves a remainder.
        return (null, false);
    }

    /// <summary>The event picked by a modifier and a digit key this frame, if any.</summary>
    private JackpotEvent Requested()
    {
        var offset = ShortcutOffset();
        if (offset < 0) return null;
        for (var i = 0; i < DigitKeys.Length; i++)
            if (Input.GetKeyDown(DigitKeys[i]) && offset + i < _events.Length) return _events[offset + i];
        return null;
    }

    /// <summary>The first event reached by the held modifier: Ctrl, then Alt, then Shift, ten events each.</summary>
    private static int ShortcutOffset()
    {
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) return 0;
        if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return DigitKeys.Length;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return 2 * DigitKeys.Length;
        return -1;
    }

    /// <summary>
    /// Label used in the Arm log: index 9 gives Ctrl+0 and index 23 gives Maj+4.
    /// </summary>
    private static string Shortcut(int index)
    {
        var group = index < DigitKeys.Length ? "Ctrl" : index < 2 * DigitKeys.Length ? "Alt" : "Maj";
        return $"{group}+{(index % DigitKeys.Length + 1) % 10}";
    }

    /// <summary>
    /// Runs at the end of each spin on every machine; without a local player nothing happens, not
    /// even the alert.
    /// </summary>
    private void Trigger(JackpotEvent e, bool forced)
    {
        var player = Coop.Me();
        if (player == null) return;

        var host = Coop.Host;
        SwarmKitLog.Info($"Jackpot : {e.Name}{(IsHorde(e) ? $" — {_species}" : "")}{(forced ? " (forcé)" : "")}{(host ? "" : " (affichage)")}");
        // An exception in an effect is logged and does not stop the alert or the census.
        try
        {
            // The host runs the effect; a client only shows it.
            if (host) e.Run(player);
            else e.Show?.Invoke(player);
        }
        catch (Exception ex)
        { SwarmKitLog.Error("Jackpot : " + e.Name, ex); }

        // The alert setting wins; an event without an entry uses its own default.
        if (_alerts.TryGetValue(e.Key, out var entry) ? entry.Value : e.Alert)
            Hud.ShowAlert(Shown(e), Subtitle(e));

        // In coop, count the enemies of the event's species a little later.
        if (Game.IsCoop)
        {
            var tem = SpeciesOf(e).FirstOrDefault();
            // The KonstantinosDream wave comes after its sound, so its count waits 10 s instead of
            // 4.
            if (tem != default) MelonCoroutines.Start(Census(tem, e.Key == "KonstantinosDream" ? 10 : 4));
        }
    }

    /// <summary>The enemy species an event spawns.</summary>
    private TemEnum[] SpeciesOf(JackpotEvent e)
    {
        // Hordes spawn the spin's species. This list feeds visual preparation in Spin and the
        // census in Trigger, so a new spawning event belongs here.
        if (IsHorde(e)) return [_species];
        return e.Key switch
        {
            "MaxRevenge" => [TemEnum.RainbowBall],
            "KonstantinosDream" => [TemEnum.ArtBlob],
            "HajimoResearch" => [TemEnum.SlimeDash, TemEnum.StunnedVictor],
            _ => [],
        };
    }

    /// <summary>Logs how many enemies of that species are in the scene after <paramref name="delay"/> s.</summary>
    private static IEnumerator Census(TemEnum tem, float delay)
    {
        yield return new WaitForSeconds(delay);
        try
        {
            // Counts include inactive objects; enemies without a sheet are counted apart, and at
            // most four of each group are described.
            var all = Object.FindObjectsOfType<EnemyTem>(true);
            var same = all.Where(x => x.Tem?.temEnum == tem).ToList();
            var bare = all.Where(x => x.Tem == null).ToList();
            SwarmKitLog.Info($"Jackpot : recensement {(Coop.Host ? "hôte" : "client")} {delay:0} s après, « {tem} » : {same.Count} "
                + $"({string.Join(" ; ", same.Take(4).Select(Describe))}) ; sans fiche : {bare.Count} "
                + $"({string.Join(" ; ", bare.Take(4).Select(x => $"{x.name} {Describe(x)}"))}) ; ennemis en tout : {all.Length}.");
        }
        catch (Exception ex)
        { SwarmKitLog.Error("Jackpot : recensement", ex); }
    }

    private static void Research()
    {
        SpawnWave(TemEnum.SlimeDash, 8, false);
        SpawnWave(TemEnum.StunnedVictor, 1, false, new WaveFx(true, null));
    }

    /// <summary>
    /// Adds three times the current Hp and once the current Damage, so Hp becomes 4× and damage 2×,
    /// then multiplies speed by 1.25.
    /// </summary>
    private static void MaxBuff(EnemyTem enemy)
    {
        Boost(enemy, StatSo.StatType.Hp, 3);
        Boost(enemy, StatSo.StatType.Damage, 1);
        enemy.SpeedMultiplier *= 1.25f;
    }

    private static void Boost(EnemyTem enemy, StatSo.StatType stat, float boost)
    {
        // Adds a temporary additive modifier of stat × boost and leaves stats at 0 or below alone.
        var amount = enemy.GetStatByType(stat) * boost;
        if (amount <= 0) return;
        enemy.AddModifier(Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.Create(
            stat, amount, Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierMode.additive,
            Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierType.temporary, 0, 0, 0, false));
        // Heals by the same amount, so the added Hp starts full.
        if (stat == StatSo.StatType.Hp) enemy.Heal(amount, false);
    }

    private IEnumerator Dream()
    {
        // Konstantinos's sound plays first, then the wave comes.
        var duration = Play("konstantinos");
        // Waits the sound's length, at least 1 s, which also covers a missing sound returning 0.
        yield return new WaitForSeconds(Math.Max(duration, 1f));
        SpawnWave(TemEnum.ArtBlob, 12, true);
    }

    private static void SpawnWave(TemEnum tem, int units, bool powerful, WaveFx fx = null)
    {
        // One-shot wave with all units at once. The ID is 9,000,000 plus a value below 1,000,000
        // and keys WaveFx.Register.
        var wave = new RoundElementData
        {
            ID = 9_000_000 + Random.Range(0, 1_000_000),
            temEnum = tem,
            units = units,
            delay = 0,
            repetitions = 1,
            timeRate = 0,
            powerful = powerful,
            active = true,
        };

        if (fx != null) WaveFx.Register(wave.ID, fx);

        if (Game.IsCoop)
        {
            // In coop the wave goes through the coop spawner once the species is ready.
            MelonCoroutines.Start(SpawnWhenReady(wave));
            return;
        }

        // Solo uses Coop.Enemies and its WaveSpawnCoroutine; when it is missing, a warning is
        // logged.
        var spawner = Coop.Enemies;
        if (spawner != null)
        {
            spawner.StartCoroutine(spawner.WaveSpawnCoroutine(wave));
            return;
        }

        SwarmKitLog.Warn($"Jackpot : impossible de faire apparaître « {tem} ».");
    }

    private static IEnumerator SpawnWhenReady(RoundElementData data)
    {
        // Waits for the species' visuals for at most about 12 s of unscaled time, then 1 more real
        // second, and spawns even if they are still not ready. A species that is already ready
        // spawns at once.
        var tem = data.temEnum;
        if (!Visuals.Ready(tem))
        {
            Visuals.Prepare(tem);
            for (var waited = 0f; !Visuals.Ready(tem) && waited < 12f; waited += Time.unscaledDeltaTime) yield return null;
            yield return new WaitForSecondsRealtime(1);
        }

        var spawner = Object.FindObjectOfType<EnemySpawnerCoop>();
        if (spawner != null) spawner.StartCoroutine(spawner.WaveSpawnCoroutine(data));
        else SwarmKitLog.Warn($"Jackpot : impossible de faire apparaître « {tem} ».");
    }

    /// <summary>Extracts the embedded sounds to UserData if they are missing, without overwriting files already in place.</summary>
    private static void ExtractSounds()
    {
        var assembly = typeof(JackpotMod).Assembly;
        foreach (var resource in assembly.GetManifestResourceNames().Where(r => r.StartsWith("SwarmKit.Jackpot.Assets.", StringComparison.Ordinal) && r.EndsWith(".wav", StringComparison.Ordinal)))
        {
            // The name after the Assets. prefix becomes the file name, so a resource ending in
            // max.wav becomes max.wav in SoundDir. Existing files are kept, so replaced sounds
            // survive restarts.
            var target = Path.Combine(SoundDir, resource["SwarmKit.Jackpot.Assets.".Length..]);
            if (File.Exists(target)) continue;
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream == null) continue;
            using var file = File.Create(target);
            stream.CopyTo(file);
        }
    }

    /// <summary>Plays a sound from the mod's folder through FMOD, on the sound bus. Returns its length in seconds.</summary>
    private float Play(string name)
    {
        try
        {
            // On first use, finds the file, creates the FMOD sound and caches it; a failure
            // returns 0 without caching, so later calls retry.
            var core = RuntimeManager.CoreSystem;
            if (!_sounds.TryGetValue(name, out var sound))
            {
                // The first file found with one of the known extensions.
                var path = SoundExtensions.Select(e => Path.Combine(SoundDir, name + e)).FirstOrDefault(File.Exists);
                if (path == null) { SwarmKitLog.Warn($"Jackpot : son « {name} » absent de {SoundDir}."); return 0; }

                var result = core.createSound(path, MODE.DEFAULT, ref sound);
                if (result != RESULT.OK) { SwarmKitLog.Warn($"Jackpot : lecture de {path} impossible ({result})."); return 0; }
                _sounds[name] = sound;
            }

            // Plays unpaused on the sound group. The length is the whole sound's, in milliseconds,
            // converted to seconds for callers such as Dream.
            core.playSound(sound, SoundGroup(core), false, out _);
            sound.getLength(out var ms, TIMEUNIT.MS);
            return ms / 1000f;
        }
        catch (Exception e)
        { SwarmKitLog.Error($"Jackpot : son « {name} »", e); return 0; }
    }

    /// <summary>The sound bus's channel group, so the game's sound volume applies; the master channel group if it has none.</summary>
    private static ChannelGroup SoundGroup(Il2CppFMOD.System core)
    {
        var group = default(ChannelGroup);
        try
        {
            var bus = RuntimeManager.GetBus(SoundBus);
            if (bus.getChannelGroup(ref group) != RESULT.OK)
            {
                // No channel group yet: lock it and flush so it gets created.
                bus.lockChannelGroup();
                RuntimeManager.StudioSystem.flushCommands();
                bus.getChannelGroup(ref group);
            }
            if (group.hasHandle()) return group;
            SwarmKitLog.Warn($"Jackpot : bus « {SoundBus} » sans groupe de canaux, voix sur le canal maître (volume des options ignoré).");
        }
        catch (Exception e) { SwarmKitLog.Error($"Jackpot : bus « {SoundBus} »", e); }

        // Fallback when the bus has no group or throws; the sound then ignores the game's sound
        // volume setting.
        core.getMasterChannelGroup(out var master);
        return master;
    }

    /// <summary>The slot's symbols per event: one, two for the 12 horde, three for the bigger hordes.</summary>
    private Sprite[][] Symbols() => _events.Select(e =>
    {
        // A failing symbol factory gives a one-slot array holding a null sprite, so the symbol
        // indices stay aligned with _events.
        try
        {
            var sprite = e.Symbol();
            // Size 0 (non-hordes and the triple horde) and 8 get one sprite, 12 gets two, any
            // other size three.
            var count = e.Horde is 0 or 8 ? 1 : e.Horde == 12 ? 2 : 3;
            return Enumerable.Repeat(sprite, count).ToArray();
        }
        catch (Exception ex)
        { SwarmKitLog.Error($"Jackpot : symbole de « {e.Name} »", ex); return new Sprite[1]; }
    }).ToArray();

    /// <summary>A symbol made from one of the mod's embedded images.</summary>
    private static Sprite Embedded(string name)
        => UiImages.LoadSprite(typeof(JackpotMod).Assembly, name);

    /// <summary>The species a horde can be drawn from: group enemies that are neither resurrections nor playable.</summary>
    private static List<TemEnum> HordeSpecies()
    {
        if (_hordeSpecies is { Count: > 0 }) return _hordeSpecies;

        // Keeps only Group-category sheets that are not resurrections and whose species is not
        // playable, with duplicates removed because several sheets can share a species.
        var playable = GameDb.AllPlayables.Where(t => t != null).Select(t => t.temEnum).ToHashSet();
        _hordeSpecies = GameDb.AllEnemies
            .Where(t => t != null && t.category == EnemyTemSo.EnemyCategory.Group && !t.isResurrection && !playable.Contains(t.temEnum))
            .Select(t => t.temEnum).Distinct().ToList();
        if (_hordeSpecies.Count > 0)
            SwarmKitLog.Info($"Jackpot : {_hordeSpecies.Count} espèce(s) de horde — {string.Join(", ", _hordeSpecies)}");
        return _hordeSpecies;
    }

    private static void Cry(TemEnum tem)
    {
        try
        {
            // Uses the sheet chosen by Enemy; a missing or null cry event is only logged. The cry
            // plays at the local player, or at the origin without one.
            var cry = Enemy(tem)?.tempediaCrySfxEvent;
            if (cry is not { IsNull: false }) { SwarmKitLog.Info($"Jackpot : pas de cri pour « {tem} »."); return; }
            RuntimeManager.PlayOneShot(cry.Value, Coop.Me()?.transform.position ?? Vector3.zero);
        }
        catch (Exception e)
        { SwarmKitLog.Error($"Jackpot : cri de « {tem} »", e); }
    }

    private static EnemyTemSo Enemy(TemEnum tem)
    {
        // Logs every sheet of a species the first time it is asked for, then prefers a Group
        // non-Warrior sheet, then any Group sheet, then the first; the result is null if the
        // species has none.
        var sheets = GameDb.AllEnemies.Where(t => t != null && t.temEnum == tem).ToList();
        if (ListedEnemies.Add(tem))
            SwarmKitLog.Info($"Jackpot : fiches « {tem} » — {string.Join(", ", sheets.Select(t => $"{t.name} ({t.category}, {t.movementBehaviour})"))}");
        return sheets.FirstOrDefault(t => t.category == EnemyTemSo.EnemyCategory.Group && t.movementBehaviour != EnemyTemSo.MovementBehaviour.Warrior)
            ?? sheets.FirstOrDefault(t => t.category == EnemyTemSo.EnemyCategory.Group) ?? sheets.FirstOrDefault();
    }

    /// <summary>The species' base idle frame, from its enemy sheet or else its playable one.</summary>
    private static Sprite Portrait(TemEnum tem)
    {
        // Falls back to the playable sheet when no enemy sheet exists; the result is null when
        // neither has a Base idle frame.
        TemSo sheet = Enemy(tem);
        sheet ??= GameDb.AllPlayables.FirstOrDefault(t => t != null && t.temEnum == tem);
        return sheet?.idleFrames is { } frames && frames.ContainsKey(TemSo.SkinType.Base) ? frames[TemSo.SkinType.Base] : null;
    }

    /// <summary>Gives the player a short protection and attack speed, then restores the items' durations.</summary>
    private static IEnumerator Grace(Player player)
    {
        // Reads the item pickups from the item service; if either is unavailable, it logs and
        // stops without effect.
        var service = Game.Resolve<ItemService>();
        var items = service?._pickupProvider?.GetPickupsByType(PickupSo.PickupEnum.Item).ToManaged()
            .Select(p => p.TryCast<ItemSo>()).OfType<ItemSo>().ToList();
        if (service == null || items == null)
        {
            SwarmKitLog.Warn("Jackpot : service des objets introuvable.");
            yield break;
        }

        var saved = new List<(ItemSo Item, float Duration)>();
        foreach (var behaviour in new[] { ItemSo.ItemBehaviour.Immunity, ItemSo.ItemBehaviour.AttackSpeed })
        {
            var item = items.FirstOrDefault(i => i.itemBehaviour == behaviour);
            if (item == null)
            {
                SwarmKitLog.Warn($"Jackpot : aucun objet « {behaviour} ».");
                continue;
            }

            // Saves each item's duration, sets it to GraceSeconds, then feeds the pickup to the
            // service as if the player had picked it up; a missing item is skipped.
            saved.Add((item, item.duration));
            item.duration = GraceSeconds;
            service.OnItemPickedUp(item.id, player.IngamePlayerID, player.transform.position);
        }

        // Restores the durations after GraceSeconds plus half a second; Unity's bool check skips
        // items destroyed in the meantime.
        yield return new WaitForSeconds(GraceSeconds + 0.5f);
        foreach (var (item, duration) in saved)
            if (item) item.duration = duration;
    }

    internal static string Describe(EnemyTem x)
    {
        // Log text: active state, enabled and active renderers over all renderers, vertical world
        // scale, and distance to the local player (-1 without one).
        var rendered = x.GetComponentsInChildren<Renderer>(true);
        return $"{(x.gameObject.activeInHierarchy ? "actif" : "inactif")}, rendus {rendered.Count(r => r.enabled && r.gameObject.activeInHierarchy)}/{rendered.Length}, "
            + $"échelle {x.transform.lossyScale.y:0.##}, à {(Coop.Me() is { } me ? Vector3.Distance(me.transform.position, x.transform.position) : -1):0} m";
    }
}
