/*
 * Terms added to the game's localization, and read back in the game's current language.
 */
using Il2CppContent.Scripts.Managers;
using SwarmKit.Data.Models;

namespace SwarmKit.Data.Models
{
    /// <summary>The game's languages, by their codes.</summary>
    public enum GameLanguage { en, fr }
}

namespace SwarmKit.Data.Services
{
    public static class Localization
    {
        /// <summary>The game's current language; English for any language without texts here.</summary>
        internal static GameLanguage Language =>
            Enum.TryParse<GameLanguage>(LocalizationManager.CurrentLanguageCode, out var language) ? language : GameLanguage.en;

        /// <summary>Adds a term in every language, <paramref name="fallback"/> where a text is missing; false when the game did not take it.</summary>
        public static bool RegisterTerm(string term, Dictionary<GameLanguage, string> texts, string fallback) =>
            LocalizationManager.AddTerm(term, Enum.GetValues<GameLanguage>().ToDictionary(l => l.ToString(),
                l => texts.TryGetValue(l, out var text) && text != null ? text : fallback));

        /// <summary>The term in the game's current language, or <paramref name="fallback"/>.</summary>
        public static string Get(string term, string fallback) =>
            LocalizationManager.TryGetTranslation(term, out var text) && !string.IsNullOrEmpty(text) ? text : fallback;
    }
}
