/*
 * Generates 256×256 sprites from a shading function over the square −1..1. The crate and each
 * badge colour are cached, while Polar draws a new sprite on every call.
 */
using System.Collections.Generic;

using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SwarmKit.Jackpot.Services;

/// <summary>Les sprites dessinés en pixels : la caisse, les badges et les disques polaires.</summary>
internal static class Sprites
{
    private static Sprite? _crate;

    internal static Sprite Crate => _crate ??= Draw((x, y) =>
    {
        float dx = Mathf.Abs(x), dy = Mathf.Abs(y);
        if (dx > 0.8f || dy > 0.8f)                                     // la caisse n'occupe que la petite boîte
            return default;
        Color wood = new(0.62f, 0.4f, 0.2f), dark = new(0.35f, 0.2f, 0.09f);
        if (dx > 0.68f || dy > 0.68f)                                   // bord de la caisse
            return dark;
        if (Mathf.Abs(Mathf.Abs(x) - Mathf.Abs(y)) < 0.08f)             // croix en X
            return dark;
        float strake = ((y + 0.8f) * 4) % 1;                            // planches horizontales, joint sombre entre deux
        return strake < 0.06f ? dark : (wood * (0.9f + 0.1f * strake)) with { a = 1 };
    });

    /// <summary>Un disque de la couleur donnée, bordé de blanc, mis en cache par couleur.</summary>
    internal static Sprite Badge(Color color)
    {
        // Unity's truth test on the cached sprite means a destroyed one is drawn again and
        // replaces the entry.
        return Badges.TryGetValue(color, out Sprite s) && s ? s : Badges[color] = Draw((x, y) =>
        {
            float d = Mathf.Sqrt(x * x + y * y);
            // Transparent beyond radius 0.8, a white ring from 0.7 to 0.8, the given colour
            // inside.
            if (d > 0.8f)
                return default;
            return d > 0.7f ? Color.white : color;
        });
    }

    private static readonly Dictionary<Color, Sprite> Badges = [];

    /// <summary>Un disque entier dont la couleur est lue à (rayon, angle).</summary>
    internal static Sprite Polar(System.Func<float, float, Color> shade) =>
        Draw((x, y) => shade(Mathf.Sqrt(x * x + y * y), Mathf.Atan2(y, x)));

    internal static Sprite Draw(System.Func<float, float, Color> shade)
    {
        // Each pixel is shaded at its centre: column 0 maps to −0.996 and column 255 to 0.996.
        // SetPixels fills rows from the bottom, so y grows upward.
        Il2CppStructArray<Color> pixels = new(256*256);
        for (int row = 0; row < 256; row++)
        for (int col = 0; col < 256; col++)
            pixels[row * 256 + col] = shade((col - 128 + 0.5f) / 128, (row - 128 + 0.5f) / 128);

        // HideAndDontSave keeps the texture and sprite from being unloaded as unused assets, so
        // cached sprites stay valid.
        Texture2D texture = new(256, 256, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        texture.SetPixels(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
