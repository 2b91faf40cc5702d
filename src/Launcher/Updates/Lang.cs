using System;
using System.Globalization;

namespace OfflineDaoc.Launcher.Updates;

/// <summary>
/// The launcher speaks German to German players and English to everyone else,
/// read from the Windows UI language and overridable for tests with
/// DAOC_SANDBOX_LANG=de|en.
/// The choice is made once and then fixed, because a text that changes with the
/// moment would make the sentence read in two languages.
/// </summary>
internal static class Lang
{
    /// <summary>
    /// Read once on first use and never again, so every text stays in one language even if the
    /// environment variable changes while the launcher runs.
    /// </summary>
    public static bool German { get; } = Pick();

    public static string T(string german, string english) =>
        German ? german : english;

    private static bool Pick()
    {
        string? forced = Environment.GetEnvironmentVariable("DAOC_SANDBOX_LANG")?.Trim().ToLowerInvariant();
        // Any other value, including an empty one, is ignored and the Windows UI language decides.
        if (forced is "de" or "en")
        {
            return forced == "de";
        }

        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
    }
}
