/*
 * Helpers for MelonLoader's preferences: entries whose default differs for a developer (MelonLoader
 * in debug mode), and the names and descriptions of a category's entries in the game's language,
 * which MelonLoader writes into the preferences file.
 */
using MelonLoader;
using SwarmKit.Data.Models;
using SwarmKit.Data.Services;

namespace SwarmKit.Services;

public static class PreferenceEntries
{
    /// <summary>An entry as <c>CreateEntry</c> makes it.</summary>
    public static MelonPreferences_Entry<T> CreateDevEntry<T>(this MelonPreferences_Category category, string id, T value, string name)
        => category.CreateEntry(id, value, name);

    /// <summary>An entry whose default is <paramref name="debugValue"/> when MelonLoader runs in debug mode, <paramref name="value"/> otherwise.</summary>
    public static MelonPreferences_Entry<T> CreateDevEntry<T>(this MelonPreferences_Category category, string id, T debugValue, T value, string name)
        => category.CreateEntry(id, MelonDebug.IsEnabled() ? debugValue : value, name);
}

public static class PreferenceTexts
{
    /// <summary>Gives the category its title, and each entry that the texts name its name in the game's language and its description.</summary>
    public static void Register(MelonPreferences_Category category, string title, Dictionary<string, (string French, string English, string Description)> texts)
    {
        category.DisplayName = title;
        var french = Localization.Language == GameLanguage.fr;
        foreach (var (id, text) in texts)
        {
            if (category.GetEntry(id) is not { } entry) continue;
            entry.DisplayName = french ? text.French : text.English;
            entry.Description = text.Description;
        }
    }
}
