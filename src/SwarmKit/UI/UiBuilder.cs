/*
 * UI on the game's HUD canvas: children with a RectTransform, backgrounds, labels, the game's
 * window skin and colours, sprites from a mod's embedded images, and alerts in the boss banner.
 */
using System.Reflection;
using Il2CppContent.Scripts.UI.DisplayUI;
using Il2CppTMPro;
using SwarmKit.Services;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SwarmKit.UI.Services;

public static class UiBuilder
{
    /// <summary>The game's HUD canvas.</summary>
    public static GameObject Canvas => Object.FindObjectOfType<HudCanvas>()?.gameObject;

    public static GameObject CreateChild(Transform parent, string name)
    {
        var child = new GameObject(name);
        child.AddComponent<RectTransform>();
        child.transform.SetParent(parent);
        return child;
    }

    public static Image AddBackground(GameObject go, Color color)
    {
        var image = go.AddComponent<Image>();
        image.color = color;
        return image;
    }

    public static TextMeshProUGUI AddLabel(Transform parent, string name, string text, Color? color = null,
        float fontSize = 18f, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        var label = CreateChild(parent, name).AddComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        label.alignment = alignment;
        label.color = color ?? GameStyle.Text;
        label.text = text;
        return label;
    }
}

public static class UiSkin
{
    /// <summary>The frame of the game's windows.</summary>
    public static Sprite Window => Object.FindObjectOfType<HudCanvas>()?.WindowSprite;

    public static Image Apply(Image image, Sprite skin)
    {
        if (skin) image.sprite = skin;
        return image;
    }
}

/// <summary>The colours of the game's UI.</summary>
public static class GameStyle
{
    public static readonly Color Text = new(0.95f, 0.93f, 0.88f);
    public static readonly Color PanelBackground = new(0.08f, 0.07f, 0.12f, 0.92f);
}

public static class UiImages
{
    private static readonly Dictionary<(Assembly, string), Sprite> Loaded = new();

    /// <summary>A sprite of the image <paramref name="file"/> embedded in the assembly's Assets, loaded once; null when missing.</summary>
    public static Sprite LoadSprite(Assembly assembly, string file)
    {
        if (Loaded.TryGetValue((assembly, file), out var cached) && cached) return cached;
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(".Assets." + file, StringComparison.Ordinal));
        using var stream = resource == null ? null : assembly.GetManifestResourceStream(resource);
        if (stream == null) { SwarmKitLog.Warn($"SwarmKit : image « {file} » absente de {assembly.GetName().Name}."); return null; }

        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        var texture = new Texture2D(2, 2) { hideFlags = HideFlags.HideAndDontSave };
        if (!texture.LoadImage(bytes.ToArray())) { SwarmKitLog.Warn($"SwarmKit : image « {file} » illisible."); return null; }
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return Loaded[(assembly, file)] = sprite;
    }
}

public static class Hud
{
    /// <summary>Shows a title and a line in the game's boss banner.</summary>
    public static void ShowAlert(string title, string line)
    {
        var banner = Object.FindObjectOfType<BossBanner>();
        if (banner) banner.Show(title, line);
        else SwarmKitLog.Warn($"SwarmKit : pas de bannière pour « {title} ».");
    }
}
