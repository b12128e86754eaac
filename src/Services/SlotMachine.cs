/*
 * Shows a bottom-right panel of three masked reels that scroll random symbols, land one after
 * another on given results, then reveal a name. Spin stores the sprite sets, result indices and
 * name, builds the UI once and resets the reels. The caller then calls Tick every frame, which
 * runs the whole timeline from one clock and hides the panel when it ends. Each reel maps card
 * index to symbol index, so a card keeps its symbol while visible and the landing card can be
 * preset.
 */
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

using Il2CppTMPro;

using SwarmKit.Jackpot.Models;
using SwarmKit.UI.Services;
using Random = UnityEngine.Random;

namespace SwarmKit.Jackpot.Services;

/// <summary>Le rouleau au-dessus de ton écran (bas-droite) : trois colonnes de symboles, ralenties chacune après l'autre, qui bondissent en s'arrêtant.</summary>
internal sealed class SlotMachine
{
    private const float CardWidth = 104f;
    private const float CardHeight = 146f;
    private const float StartRange = 10f;
    private const float Gap = 12f;
    private const float LabelHeight = 34f;
    private const float SymbolSize = 84f;
    /// <summary>
    /// 12 + 3 × (104 + 12) = 360 px wide; Height is 146 + 34 + 24 = 204 px.
    /// </summary>
    private const float Width = Gap + 3 * (CardWidth + Gap);
    private const float Height = CardHeight + LabelHeight + 24f;

    private const float SlideTime = 0.3f;
    private const float SpinSpeed = 14f;          // cartes par seconde
    /// <summary>
    /// Reel i begins landing at 1.1 + i × 0.5 s: 1.1, 1.6 and 2.1.
    /// </summary>
    private const float FirstStop = 1.1f;
    private const float StopSpacing = 0.5f;
    private const float LandTime = 0.6f;
    private const float ShowTime = 2.5f;

    private const float Rim = 4f;
    private const float PunchTime = 0.35f;

    private static readonly Color Gold = new(1f, 0.82f, 0.25f);
    private static readonly Color ReelFill = new(0.02f, 0.02f, 0.04f, 1f);

    private GameObject? _root;
    private RectTransform? _rect;
    private TextMeshProUGUI? _label;
    private Image? _rim;
    private readonly SlotReel[] _reels = new SlotReel[3];

    /// <summary>
    /// _symbols[s] holds the sprites of symbol s; _results[i] is the symbol index reel i lands on.
    /// </summary>
    private Sprite[][] _symbols = [];
    private int[] _results = new int[3];
    private bool _lost;
    private string _name = "";
    private float _age;
    private bool _landed;

    internal bool Busy { get; private set; }

    internal void Spin(Sprite[][] symbols, int[] results, string name, bool lost = false)
    {
        _symbols = symbols;
        _results = results;
        _lost = lost;
        _name = name;
        _age = 0f;
        _landed = false;
        Busy = true;

        Build();
        foreach (SlotReel reel in _reels)
        {
            // Drops the previous spin's cards, including its preset landing symbols.
            reel.Cards.Clear();
            // Starting position anywhere in [0, 10) cards, drawn separately for each reel.
            reel.Pos = Random.Range(0, StartRange);
            reel.Stopping = false;
        }
        if (_label == null || _root == null)
            return;
        _label.text = "JACKPOT";
        _label.color = GameStyle.Text;
        _root.SetActive(true);
    }

    internal void Hide()
    {
        Busy = false;
        if (_root != null)
            _root.SetActive(false);
    }

    /// <summary>Vrai à la seule frame où le nom est dévoilé : le son s'y accroche plutôt qu'à une minuterie.</summary>
    internal bool Tick()
    {
        if (!Busy || _root == null || _rect == null || _rim == null || _label == null)
            return false;

        // Hidden while paused; deltaTime is then zero, so the timeline freezes instead of skipping
        // ahead.
        _root.SetActive(Time.timeScale > 0f);
        _age += Time.deltaTime;

        bool reveal = false;
        for (int i = 0; i < _reels.Length; i++)
        {
            SlotReel reel = _reels[i];
            float stop = FirstStop + i * StopSpacing;

            if (_age < stop)
                reel.Pos += SpinSpeed * Time.deltaTime;
            else
            {
                if (!reel.Stopping)
                {
                    reel.Stopping = true;
                    reel.From = reel.Pos;
                    // The landing card lies four to five cards ahead, beyond the two cards drawn
                    // (floor(Pos) and the next), so presetting its symbol causes no visible swap.
                    // Example: Pos 15.3 gives Land 20.
                    reel.Land = Mathf.FloorToInt(reel.Pos) + 5;
                    reel.Cards[reel.Land] = _results[i];      // c'est ce symbole-là qui fige au landing
                }
                float t = Mathf.Clamp01((_age - stop) / LandTime);
                // EaseOutBack overshoots slightly past Land before settling, which is the bounce;
                // from t = 1 the reel rests exactly on Land, with its symbol centred.
                reel.Pos = reel.From + (reel.Land - reel.From) * EaseOutBack(t);
            }
            Draw(reel);
        }

        // When the last reel lands: 1.1 + 2 × 0.5 + 0.6 = 2.7 s.
        float revealAt = FirstStop + (_reels.Length - 1) * StopSpacing + LandTime;
        if (!_landed && _age >= revealAt)
        {
            _landed = reveal = true;
            _label.text = _name;
            _label.color = _lost ? GameStyle.Text : Gold;
        }

        // Pop is 1 at the reveal and fades to 0 over 0.35 s, and is never applied for a loss:
        // scale peaks at 1.12 and the rim goes from white back to gold.
        float punch = _landed && !_lost ? 1f - Mathf.Clamp01((_age - revealAt) / PunchTime) : 0f;
        _rect.localScale = Vector3.one * (1f + 0.12f * punch * punch);
        _rim.color = Color.Lerp(Gold, Color.white, punch);

        float end = revealAt + ShowTime;
        // Smoothstepped slide in during the first 0.3 s and out during the last 0.3 s before 5.2
        // s; x = Width + 20 puts the right-pivoted panel fully off screen, and −16 sets it 16 px
        // from the corner.
        float frac = Mathf.Min(Mathf.Clamp01(_age / SlideTime), Mathf.Clamp01((end - _age) / SlideTime));
        _rect.anchoredPosition = new Vector2(Mathf.Lerp(Width + 20f, -16f, frac * frac * (3f - 2f * frac)), 16f);
        if (_age >= end)
            Hide();

        return reveal;
    }

    /// <summary>Deux cartes par colonne, la courante et la suivante : le rouleau est masqué, donc ce qui sort par la tranche est coupé sans couture.</summary>
    private void Draw(SlotReel reel)
    {
        // Cards move down as Pos grows: Pos 3.25 draws card 3 at y −36.5 and card 4 entering from
        // above at y 109.5.
        int k = Mathf.FloorToInt(reel.Pos);
        float frac = reel.Pos - k;
        Show(reel.Current, Symbol(reel, k), y: -frac * CardHeight);
        Show(reel.Next, Symbol(reel, k + 1), y: (1f - frac) * CardHeight);
    }

    private void Show(Image[] slots, int symbol, float y)
    {
        Sprite[] sprites = _symbols[symbol];
        int n = sprites.Length;
        // On recalcule la taille et la place à chaque frame : une même case affiche tour à tour des symboles d'un, deux ou plusieurs sprites.
        float size = n == 1 ? SymbolSize : SymbolSize / 2;
        for (int i = 0; i < slots.Length; i++)
        {
            Image slot = slots[i];
            bool visible = i < n && sprites[i] is not null;
            slot.sprite = i < n ? sprites[i] : null;
            slot.color = visible ? Color.white : Color.clear;

            // Two sprites sit side by side, three as two above and one centred below, and four in
            // a 2×2 grid of 42 px; slots past the count are cleared and sprites past the fourth
            // are not drawn.
            Vector2 offset = n switch
            {
                1 => Vector2.zero,
                2 => new((i == 0 ? -1 : 1) * size / 2, 0),
                3 when i == 2 => new(0, -size / 2),
                _ => new((i % 2 == 0 ? -1 : 1) * size / 2, (i >= 2 ? -1 : 1) * size / 2)
            };
            slot.rectTransform.sizeDelta = new Vector2(size, size);
            slot.rectTransform.anchoredPosition = new Vector2(offset.x, y + offset.y);
        }
    }

    /// <summary>Le symbole de la carte k du rouleau : tiré une fois, puis inchangé si la même rangée repasse sous le joueur.</summary>
    private int Symbol(SlotReel reel, int k)
    {
        // Unseen cards get a random index from 0 to _symbols.Length − 1; the preset landing card
        // is found here and kept.
        if (!reel.Cards.TryGetValue(k, out int value))
            reel.Cards[k] = value = Random.Range(0, _symbols.Length);
        return value;
    }

    private static float EaseOutBack(float u)
    {
        // Gives 0 at u = 0 and 1 at u = 1, with a peak near 1.099 at u = 0.6.
        float x = u - 1f;
        return 1f + 2.7f * x * x * x + 1.7f * x * x;
    }

    private void Build()
    {
        // Unity's object test: a destroyed root counts as missing and the UI is rebuilt; otherwise
        // it is reused across spins.
        if (_root)
        {
            return;
        }

        _root = UiBuilder.CreateChild(UiBuilder.Canvas.transform, "SwarmKit.Jackpot");
        _rect = _root.GetComponent<RectTransform>();
        _rect.pivot = _rect.anchorMin = _rect.anchorMax = new Vector2(1f, 0f);
        _rect.sizeDelta = new Vector2(Width, Height);

        _rim = UiSkin.Apply(UiBuilder.AddBackground(_root, Gold), UiSkin.Window);
        _rim.raycastTarget = false;
        GameObject panel = UiBuilder.CreateChild(_root.transform, "Fond");
        Stretch(panel.GetComponent<RectTransform>(), Rim);
        UiSkin.Apply(UiBuilder.AddBackground(panel, GameStyle.PanelBackground), UiSkin.Window).raycastTarget = false;

        for (int r = 0; r < _reels.Length; r++)
        {
            GameObject window = UiBuilder.CreateChild(_root.transform, $"Rouleau {r}");
            RectTransform rect = window.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(CardWidth, CardHeight);
            // Reel windows hang from the top-left at x = 12, 128 and 244, 12 px below the top.
            rect.anchoredPosition = new Vector2(Gap + r * (CardWidth + Gap), -Gap);

            // L'or se voit tout autour par écart : la carte sombre est posée dessus, en retrait.
            AddCard(window, Gold, 0f);
            GameObject fill = AddCard(window, ReelFill, 3f);

            window = UiBuilder.CreateChild(fill.transform, "Fenêtre");
            Stretch(window.GetComponent<RectTransform>(), 7f);
            // Clips symbols to the inner window so cards crossing its top or bottom are cut at the
            // edge.
            window.AddComponent<RectMask2D>();

            // Four slots per drawn card, the most a symbol can show: Current for the current card, Next
            // for the next.
            _reels[r] = new SlotReel { Current = [.. Enumerable.Range(0, 4).Select(k => Symbol(window.transform, $"A{k}"))], Next = [.. Enumerable.Range(0, 4).Select(k => Symbol(window.transform, $"B{k}"))] };
        }

        _label = UiBuilder.AddLabel(_root.transform, "Résultat", "", null, fontSize: 22f, alignment: TextAlignmentOptions.Center);
        RectTransform l = _label.rectTransform;
        l.anchorMin = new Vector2(0, 0);
        l.anchorMax = new Vector2(1, 0);
        l.pivot = new Vector2(0.5f, 0);
        l.sizeDelta = new Vector2(0, LabelHeight);
        l.anchoredPosition = new Vector2(0, 4);
    }

    /// <summary>Une carte teintée de la couleur donnée, étirée dans son parent ; inset écarte du bord.</summary>
    private static GameObject AddCard(GameObject parent, Color color, float inset)
    {
        GameObject card = UiBuilder.CreateChild(parent.transform, "Carte");
        Stretch(card.GetComponent<RectTransform>(), inset);
        Image background = UiBuilder.AddBackground(card, color);
        background.sprite = UiImages.LoadSprite(typeof(SlotMachine).Assembly, "card.png");
        background.raycastTarget = false;
        return card;
    }

    /// <summary>Tient dans sa carte en gardant les proportions d'origine.</summary>
    private static Image Symbol(Transform parent, string name)
    {
        GameObject g = UiBuilder.CreateChild(parent, name);
        RectTransform rect = g.GetComponent<RectTransform>();
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(SymbolSize, SymbolSize);
        Image image = g.AddComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    private static void Stretch(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }
}
