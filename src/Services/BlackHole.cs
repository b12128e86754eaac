/*
 * Snapshots every visible, attractable pickup in the room as polar offsets from the player, then
 * moves them each Tick along an accelerating inward spiral centred on wherever the player now
 * stands. In co-op, Spread instead sends each pickup through its network behaviour to a point
 * around its owner or the nearest player, and then opens with pulling disabled so only the visual
 * runs. The visual is a recoloured copy of the game's invincibility VFX, parented to the player.
 * If that VFX cannot be found, a screen-space disc and ring are built instead and reprojected
 * every frame. Tick does nothing until Open sets Active, and it closes the effect itself once the
 * longest pull and the shrink time have passed.
 */
namespace SwarmKit.Jackpot.Services;

using Il2CppContent.Scripts.Data_Management.VFX.VfxSo;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Instances.Pickups;
using Il2CppContent.Scripts.Utils.TemcardParticleSystem;
using Il2CppContent.Scripts.Zenject.Systems.VFX.Providers;
using Il2CppInterop.Runtime;
using Il2CppMultiplayer.Scripts.Instances;
using Il2CppMirror;
using SwarmKit.Jackpot.Models;
using SwarmKit.Services;
using SwarmKit.UI.Services;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Le trou noir : un vortex de couleurs qui s'ouvre sous le joueur et photographie TOUT ce que la salle possède d'objets
/// pour les tirer vers lui en orbite décroissante. Il ne crée rien : il décale ce qui existe déjà, donc rien n'est compté deux
/// fois et rien n'apparaît en double. Le joueur peut se déplacer : l'aspiration suit.
/// </summary>
internal sealed class BlackHole
{
    /// <summary>
    /// Glow alternates these two colours across particle systems and materials so that neighbouring
    /// layers contrast.
    /// </summary>
    private static readonly Color Violet = new(0.55f, 0.12f, 0.95f, 1f);
    private static readonly Color Abyss = new(0.07f, 0.00f, 0.14f, 1f);
    /// <summary>
    /// One record per captured pickup; Open and Close clear it, and Tick prunes it as pickups
    /// arrive or vanish.
    /// </summary>
    private readonly List<BlackHolePull> _pulls = [];
    /// <summary>
    /// Root of the fallback UI disc and ring, built once by Build and only shown or hidden
    /// afterwards.
    /// </summary>
    private GameObject _root;
    private GameObject _glow; // la lueur du trou noir
    private RectTransform _disc;
    private RectTransform _ring;
    /// <summary>
    /// Seconds since Open; it drives the spiral in Tick and the scale in Draw.
    /// </summary>
    private float _age;
    /// <summary>
    /// Set to Grow plus the longest pull duration, and Tick closes at _closeAt + Shrink; durations
    /// 1.3 and 2.4 give 2.8, so closing happens at 3.3 s.
    /// </summary>
    private float _closeAt;
    private static Sprite _vortex;

    internal bool Active { get; private set; }

    private const float Size = 300f;
    /// <summary>
    /// Seconds the fallback disc takes to scale in (Grow) and out (Shrink) in Draw.
    /// </summary>
    private const float Grow = 0.40f;
    private const float Shrink = 0.50f;
    private const float GlowScale = 1.50f; // 50% plus grande
    /// <summary>
    /// Radius of the ring around the player that Tick pulls the pickups onto, and of the random
    /// circle around the target player where Spread places each pickup.
    /// </summary>
    private const float Reach = 5f;

    /// <summary>Ouvre le trou noir sous sa base et aspire tous les pickups existants. Ne crée rien.</summary>
    /// <param name = "pull">false en coop : on utilise plutôt <see cref = "Spread" />, natif.</param>
    internal int Open(Player player, bool pull = true)
    {
        // Clearing first means reopening while active replaces the earlier pulls instead of moving
        // the same pickups twice.
        _pulls.Clear();
        Vector3 origin = player.transform.position;
        // Autour du joueur où qu'il soit : on prend TOUS les pickups de la salle puis on se sert à partir de sa propre position.
        foreach (Pickup pickup in pull ? Object.FindObjectsOfType<Pickup>().ToArray() : [])
        {
            try
            {
                // Hidden or non-attractable pickups are left alone and never moved.
                if (!pickup.gameObject.activeInHierarchy || !pickup.canBePickedAndAttracted) continue;
                // Leur animation d'apparition est coupée : c'est le trou noir qui les déplace désormais.
                pickup.StopSpawnAnimation();
                // The offset is stored as radius and angle in the XZ plane plus height, so Tick
                // can rebuild it around a moving player; a delta of (3, 0, 4) gives Radius 5 and
                // Angle ≈ 0.93 rad.
                Vector3 delta = pickup.transform.position - origin;
                _pulls.Add(new BlackHolePull
                {
                    Pickup  = pickup,
                    Radius  = new Vector2(delta.x, delta.z).magnitude,
                    Angle   = Mathf.Atan2(delta.z, delta.x),
                    Height  = delta.y,
                    Duration = UnityEngine.Random.Range(1.3f, 2.4f), // ils n'arrivent pas tous ensemble
                    Turns    = UnityEngine.Random.Range(1.2f, 2.2f),
                });
            }
            catch (Exception e) { SwarmKitLog.Error("Jackpot : trou noir (capture)", e); }
        }

        // Le propre VFX d'invincibilité du jeu, copié, remis d'aplomb, teinté en violet et agrandi de 50%.
        if (_glow) { Release(_glow, 0f); Object.Destroy(_glow); }
        _glow = Glow(player);
        if (_glow == null) Build(); // repli : disque dessiné par SwarmKit
        else if (_root != null) _root.SetActive(false);
        _age = 0f;
        // DefaultIfEmpty avoids Max throwing on an empty capture, for example the co-op call with
        // pull false; the effect then runs 1.9 s before its shrink.
        _closeAt = Grow + _pulls.Select(p => p.Duration).DefaultIfEmpty(1.5f).Max();
        Active = true;
        return _pulls.Count;
    }

    // En coop : les objets viennent implosionner sous chaque joueur. Le propriétaire d'un pickup est connu :
    // il va vers SON joueur ; sans propriétaire présent, il va au joueur le plus proche. Il n'est recréé rien.
    internal void Spread(Player host, IReadOnlyList<Player> players)
    {
        // Per-player tally for the log; ToDictionary throws if two players share an
        // IngamePlayerID.
        Dictionary<uint, int> counts = players.ToDictionary(p => p.IngamePlayerID, _ => 0);
        var leftover = 0;
        foreach (Pickup pickup in Object.FindObjectsOfType<Pickup>())
        {
            try
            {
                if (!pickup.gameObject.activeInHierarchy || !pickup.canBePickedAndAttracted) continue;
                var net = pickup.GetComponent<PickupNetworkBehaviour>();
                // Covers both a missing component and a destroyed Unity object.
                if (net == null || !net) continue;
                Vector3 origin = pickup.transform.position;
                uint owner    = net.PlayerOwnerID;
                // The owner ID is matched against either the in-game or the room player ID.
                Player target = players.FirstOrDefault(p => p.IngamePlayerID == owner || p.RoomPlayerID == owner);
                if (target == null) // propriétaire absent ou déjà parti : on le donne au plus proche
                {
                    leftover++;
                    // Nearest by squared distance; if players is empty, First throws and the catch
                    // logs that pickup.
                    target = players.OrderBy(p => (p.transform.position - origin).sqrMagnitude).First();
                }
                float angle = UnityEngine.Random.Range(0f, 2f * MathF.PI);
                Vector3 at  = target.transform.position + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * Reach;
                // The new position is passed through the pickup's network behaviour with zero
                // deviation, rather than by setting the transform locally.
                net.RpcSetSpawnPositionAndAnimDeviation(at, 0f, 0f, false, pickup.TargetPlayerIndex);
                // The key always exists, because target comes from players.
                counts[target.IngamePlayerID]++;
            }
            catch (Exception e) { SwarmKitLog.Error("Jackpot : trou noir coop", e); }
        }
        SwarmKitLog.Info($"Jackpot : trou noir coop — {string.Join(", ", counts.Select(c => $"joueur {c.Key} : {c.Value}"))}"
            + $" ({leftover} sans propriétaire, donnés au plus proche).");
        // With pull false nothing is captured, so only the host's glow plays, for 1.9 s plus the
        // shrink.
        Open(host, false); // le VFX suit le joueur local ; les pickups sont déjà en route
    }

    /// <summary>
    /// Hides the fallback UI and lets the glow fade out; it can be called again, since every step
    /// checks for null.
    /// </summary>
    internal void Close()
    {
        Active = false;
        _pulls.Clear();
        if (_root != null) _root.SetActive(false);
        if (_glow != null)
        {
            // Les particules sont arrêtées avant destruction : il part en douceur au lieu de se couper.
            foreach (ParticleSystem p in _glow.GetComponentsInChildren<ParticleSystem>(true)) p.Stop(true);
            // The 1.5 s delay lets the stopped particles finish fading before the copy is
            // destroyed.
            Release(_glow, 1.5f);
            Object.Destroy(_glow, 1.5f);
        }
        // Clearing the field means a later Open will not destroy this still-fading copy.
        _glow = null;
    }

    /// <summary>Reading <c>materials</c> in Glow made the copy's own instances: Unity leaves them to us.</summary>
    private static void Release(GameObject glow, float delay)
    {
        foreach (Renderer renderer in glow.GetComponentsInChildren<Renderer>(true))
            foreach (Material material in renderer.materials) Object.Destroy(material, delay);
    }

    /// <summary>
    /// Le propre VFX d'invincibilité du jeu. On le copie, on le remet à ses pieds,
    /// on retire son rythme de battement, on le teinte en violet et on l'agrandit. Zéro asset maison.
    /// </summary>
    private static GameObject Glow(Player player)
    {
        try
        {
            // Any missing link in the chain yields null, which sends Open to the drawn fallback.
            GameObject source = Game.Resolve<VFXProvider>()?.GetVFX(VFXName.WINGED_HELMET)?.particleSystem?.gameObject;
            if (source == null) { SwarmKitLog.Warn("Jackpot : VFX d'invincibilité introuvable, vortex dessiné à la place."); return null; }

            // La source est désactivée le temps d'une copie propre, puis remise dans son état.
            bool active = source.activeSelf;
            // Copying an inactive source gives an inactive copy, so nothing plays before it is
            // retinted and reactivated below.
            source.SetActive(false);
            GameObject copy = Object.Instantiate(source, player.transform);
            source.SetActive(active);
            copy.name = "SwarmKit.Jackpot.TrouNoir";

            // Sa pulsation, c'est TemcardParticleSystem qui la donne : il est retiré, sinon le tween renvoie la taille d'avant.
            foreach (TemcardParticleSystem temcard in copy.GetComponentsInChildren<TemcardParticleSystem>(true))
                Object.DestroyImmediate(temcard);

            // Parented to the player, so the glow follows them without work in Tick.
            copy.transform.localPosition = Vector3.zero;                       // à ses pieds, plus sur le côté
            copy.transform.localScale    = Vector3.one * GlowScale;
            int i = 0;
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                Color tint = i++ % 2 == 0 ? Violet : Abyss;                    // en alternance : le vortex reste contrasté
                ParticleSystem.MainModule main = ps.main;
                // The original alpha is kept so that faded particles stay faded.
                float alpha = main.startColor.color.a;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(tint.r, tint.g, tint.b, alpha));
            }
            i = 0;
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.materials)
                    Tint(material, i++ % 2 == 0 ? Violet : Abyss);

            copy.SetActive(true);
            // Every system is iterated explicitly, so Play does not need to recurse into children.
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(false);
            return copy;
        }
        catch (Exception e) { SwarmKitLog.Error("Jackpot : lueur du trou noir", e); return null; }
    }

    /// <summary>Teinte en gardant la transparence d'origine : les volutes restent douces au lieu de devenir des blocs.</summary>
    private static void Tint(Material material, Color tint)
    {
        // Only the colour properties the shader actually has are changed.
        foreach (string property in new[] { "_Color", "_TintColor", "_BaseColor", "_MainColor" })
        {
            if (!material.HasProperty(property)) continue;
            float alpha = material.GetColor(property).a;
            material.SetColor(property, new Color(tint.r, tint.g, tint.b, alpha));
        }

        // L'éclat même du trou : c'est _EmissionColor qui donne la brillance, pas la couleur normale.
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", tint);
    }

    /// <summary>
    /// Meant to be called every frame with the local player; it returns immediately while inactive.
    /// </summary>
    internal void Tick(Player player)
    {
        if (!Active) return;
        // If the player is missing or destroyed, the effect ends rather than orbiting a stale
        // position.
        if (player == null || !player) { Close(); return; }
        _age += Time.deltaTime;
        Vector3 origin = player.transform.position; // il suit le joueur dans la salle

        // Iterating backwards lets RemoveAt drop entries without skipping the next one.
        for (int i = _pulls.Count - 1; i >= 0; i--)
        {
            BlackHolePull p = _pulls[i];
            try
            {
                if (p.Pickup == null || !p.Pickup.gameObject.activeInHierarchy) { _pulls.RemoveAt(i); continue; }
                // t runs from 0 at age 0.2 to 1 at 0.2 + Duration; with Duration 2, age 1.2 gives
                // t = 0.5 and e = 0.25.
                float t = Mathf.Clamp01((_age - 0.2f) / p.Duration);   // léger délai : on le voit partir
                float e = t * t;                                        // accélère en tombant dedans
                // Pickups converge on a ring of radius 5 around the player, not on its centre;
                // with Radius 13 and e = 0.25 the radius is 11.
                float radius = Mathf.Lerp(p.Radius, Reach, e);
                // Over the whole pull the angle decreases by Turns full revolutions.
                float angle  = p.Angle - p.Turns * 2f * MathF.PI * e;   // la spirale se resserre
                p.Pickup.transform.position = origin + new Vector3(
                    MathF.Cos(angle) * radius,
                    p.Height * (1f - e) + MathF.Sin(MathF.PI * t), // petit bond avant la chute
                    MathF.Sin(angle) * radius);
                // After arrival the pickup stays where it was last placed.
                if (t >= 1f) _pulls.RemoveAt(i);
            }
            catch (Exception e) { _pulls.RemoveAt(i); SwarmKitLog.Error("Jackpot : trou noir (aspiration)", e); }
        }

        if (_glow == null) Draw(origin);   // repli seulement : la lueur du jeu tourne toute seule
        // The shrink time is added so the fallback disc can finish scaling down before Close.
        if (_age >= _closeAt + Shrink) Close();
    }

    private void Draw(Vector3 origin)
    {
        // Only runs after Build has created all three objects.
        if (_root == null || _disc == null || _ring == null) return;
        // Hidden while the game is paused, when timeScale is 0.
        _root.SetActive(Time.timeScale > 0f);
        Camera cam = Camera.main;
        if (cam == null) return;
        // Suit le joueur : le cercle est reprojeté à sa position à chaque frame.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            UiBuilder.Canvas.GetComponent<RectTransform>(),
            cam.WorldToScreenPoint(origin), null, out Vector2 position);
        // The world position is converted to canvas-local coordinates with a null camera, so both
        // layers sit under the player on screen.
        _disc.localPosition = _ring.localPosition = position;

        // Takes the smaller of the grow-in and shrink-out ramps; with _closeAt 2.8, both age 0.2
        // and age 3.05 give s = 0.5.
        float s = Mathf.Min(Mathf.Clamp01(_age / Grow), Mathf.Clamp01((_closeAt + Shrink - _age) / Shrink));
        // Quadratic ease-out, so s = 0.5 becomes 0.75.
        float ease = 1f - (1f - s) * (1f - s);
        _disc.localScale = Vector3.one * ease;
        // The ring pulses by ±6% around the disc's scale.
        _ring.localScale = Vector3.one * (ease * (1f + 0.06f * MathF.Sin(_age * 9f)));
        // The disc turns at 220° per second and the ring at −90°, so the two layers
        // counter-rotate.
        _disc.localEulerAngles = new Vector3(0f, 0f, _age * 220f);
        _ring.localEulerAngles = new Vector3(0f, 0f, -_age * 90f);
    }

    private void Build()
    {
        // The root is built only once; later calls just reactivate it.
        if (_root == null)
        {
            _root = UiBuilder.CreateChild(UiBuilder.Canvas.transform, "SwarmKit.Jackpot.TrouNoir");
            RectTransform rt = _root.GetComponent<RectTransform>();
            // The root stretches over the whole canvas.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // As the first sibling, it draws behind the canvas's other UI.
            _root.transform.SetAsFirstSibling();
            _disc = Layer(_root.transform, "Disque", Vortex);
            _ring = Layer(_root.transform, "Horizon", RingSprite());
        }
        _root.SetActive(true);
    }

    private static RectTransform Layer(Transform parent, string name, Sprite sprite)
    {
        GameObject go = UiBuilder.CreateChild(parent, name);
        RectTransform rt = go.GetComponent<RectTransform>();
        // Centred anchors make the localPosition set in Draw relative to the canvas centre.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(Size, Size);
        var image = go.AddComponent<Image>();
        image.sprite = sprite;
        // The layers do not block clicks meant for the UI underneath.
        image.raycastTarget = false;
        return rt;
    }

    /// <summary>
    /// Generated once on first use and shared by every instance.
    /// </summary>
    internal static Sprite Vortex => _vortex ??= VortexSprite();

    private static Sprite VortexSprite() => Sprites.Polar((r, t) =>
    {
        // Outside r = 1 the colour is the default, fully transparent.
        if (r > 1f) return default;
        // Bands from sin(4t + 14r) fade as r grows; at r = 0 the factor is simply 0.5 +
        // 0.5·sin(4t).
        float swirl = (0.5f + 0.5f * MathF.Sin(4f * t + 14f * r)) * MathF.Pow(1f - r, 1.4f);
        var tint = new Color(0.55f - 0.25f * r, 0.20f + 0.60f * r, 1.00f, 0f);
        // Alpha gets a flat 0.5 boost inside r < 0.2, then a boost of 0.35·(1 − r) beyond it.
        float core = r < 0.20f ? 0.5f : 0.35f * (1f - r);   // la lueur au centre
        tint.r *= swirl; tint.g *= swirl; tint.b *= swirl;
        tint.a = Math.Clamp(swirl * 0.9f + core, 0f, 1f);
        return tint;
    });

    private static Sprite RingSprite() => Sprites.Polar((r, _) =>
    {
        // A Gaussian band around r = 0.22 with width 0.04; at r = 0.26, z = 1 and alpha ≈ 0.37.
        float z = MathF.Abs(r - 0.22f) / 0.04f;
        float a = MathF.Exp(-z * z);
        return new Color(0.9f, 0.8f, 1f, a);
    });
}
