/*
 * Keeps a base dictionary of interface texts and a current dictionary for the chosen language; the
 * current one is the base dictionary itself when the language's embedded JSON resource is missing.
 * Translate looks a key up in the current dictionary, then the base one, then falls back to the
 * key itself, and formats any arguments with invariant culture. TranslatePlural builds a suffixed
 * key from the category that GetPluralCategory gives for the current code. ResolveLanguageCode
 * maps a CultureInfo to one of the listed codes.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using App.Text;
using Solronia.Core;

namespace Accounts;

public sealed class Localizer
{
    /// <summary>
    /// Index 0 is the fallback for unknown codes and uses the same code the base dictionary is
    /// loaded under; three of the entries are marked right-to-left.
    /// </summary>
    public static readonly LanguageInfo[] Languages = [
        new LanguageInfo(StringTable.CachedText135(), StringTable.CachedText167(), StringTable.CachedText167()),
        new LanguageInfo(StringTable.CachedText168(), StringTable.CachedText169(), StringTable.CachedText170()),
        new LanguageInfo(StringTable.CachedText148(), StringTable.CachedText171(), StringTable.CachedText172()),
        new LanguageInfo(StringTable.CachedText173(), StringTable.CachedText174(), StringTable.CachedText175()),
        new LanguageInfo(StringTable.CachedText158(), StringTable.CachedText176(), StringTable.CachedText177()),
        new LanguageInfo(StringTable.CachedText160(), StringTable.CachedText178(), StringTable.CachedText179()),
        new LanguageInfo(StringTable.CachedText157(), StringTable.CachedText180(), StringTable.CachedText181()),
        new LanguageInfo(StringTable.CachedText140(), StringTable.CachedText182(), StringTable.CachedText183()),
        new LanguageInfo(StringTable.CachedText156(), StringTable.CachedText184(), StringTable.CachedText185()),
        new LanguageInfo(StringTable.CachedText151(), StringTable.CachedText186(), StringTable.CachedText187(), true),
        new LanguageInfo(StringTable.CachedText188(), StringTable.CachedText189(), StringTable.CachedText190()),
        new LanguageInfo(StringTable.CachedText153(), StringTable.CachedText191(), StringTable.CachedText192(), true),
        new LanguageInfo(StringTable.CachedText159(), StringTable.CachedText193(), StringTable.CachedText194()),
        new LanguageInfo(StringTable.CachedText14(), StringTable.CachedText195(), StringTable.CachedText196()),
        new LanguageInfo(StringTable.CachedText150(), StringTable.CachedText197(), StringTable.CachedText198()),
        new LanguageInfo(StringTable.CachedText199(), StringTable.CachedText200(), StringTable.CachedText201()),
        new LanguageInfo(StringTable.CachedText202(), StringTable.CachedText203(), StringTable.CachedText204()),
        new LanguageInfo(StringTable.CachedText205(), StringTable.CachedText206(), StringTable.CachedText207()),
        new LanguageInfo(StringTable.CachedText152(), StringTable.CachedText208(), StringTable.CachedText209()),
        new LanguageInfo(StringTable.CachedText149(), StringTable.CachedText210(), StringTable.CachedText211()),
        new LanguageInfo(StringTable.CachedText142(), StringTable.CachedText212(), StringTable.CachedText212()),
        new LanguageInfo(StringTable.CachedText147(), StringTable.CachedText213(), StringTable.CachedText214()),
        new LanguageInfo(StringTable.CachedText154(), StringTable.CachedText215(), StringTable.CachedText216()),
        new LanguageInfo(StringTable.CachedText217(), StringTable.CachedText218(), StringTable.CachedText219(), true),
        new LanguageInfo(StringTable.CachedText155(), StringTable.CachedText220(), StringTable.CachedText221())
    ];

    private readonly Dictionary<string, string> baseStrings;
    private Dictionary<string, string> strings;
    private LanguageInfo currentLanguage;

    public LanguageInfo GetCurrentLanguage()
    {
        return currentLanguage;
    }

    private void SetCurrentLanguage(LanguageInfo language)
    {
        currentLanguage = language;
    }

    public Localizer(string language = "en")
    {
        // If the base resource is missing, this is an empty dictionary, and Translate then returns
        // keys unchanged.
        baseStrings = LoadStrings(StringTable.CachedText135()) ?? [];
        strings = baseStrings;
        currentLanguage = Languages[0];
        SetCurrentLanguage(Languages[0]);
        // An unlisted code leaves the first entry selected, with the base texts.
        SetLanguage(language);
    }

    public static Dictionary<string, string>? LoadStrings(string code)
    {
        // The resource name is CachedText136 + code + CachedText137, and the stream is disposed
        // when the method returns.
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(StringTable.CachedText136() + code + StringTable.CachedText137());
        if (stream is null) return null;

        // Malformed JSON throws JsonException to the caller, while a JSON null yields null, which
        // the null-conditional Remove tolerates.
        var dict = JsonSerializer.Deserialize(stream, SolroniaJson.Default.DictionaryStringString);
        dict?.Remove(StringTable.CachedText138());
        return dict;
    }

    public static LanguageInfo? FindLanguage(string code)
    {
        return Languages.FirstOrDefault(language => string.Equals(language.GetCode(), code, StringComparison.OrdinalIgnoreCase));
    }

    public static string ResolveLanguageCode(CultureInfo culture)
    {
        // The full culture name is tried first, so a listed region-specific code wins over the
        // plain language code.
        LanguageInfo? match = FindLanguage(culture.Name);
        if (match != null) return match.GetCode();
        string twoLetter = culture.TwoLetterISOLanguageName;
        // Two two-letter codes are mapped straight to listed codes before the general two-letter
        // lookup runs.
        if (twoLetter == StringTable.CachedText139()) return StringTable.CachedText140();
        if (twoLetter == StringTable.CachedText141()) return StringTable.CachedText142();
        string? code = FindLanguage(twoLetter)?.GetCode();
        // If there is no two-letter match, a three-letter name equal to CachedText142 returns that
        // code; anything else falls back to the base code.
        return code ?? (culture.ThreeLetterISOLanguageName == StringTable.CachedText142()
            ? StringTable.CachedText142()
            : StringTable.CachedText135());
    }

    public void SetLanguage(string code)
    {
        LanguageInfo language = FindLanguage(code) ?? Languages[0];
        // The base code reuses baseStrings without reloading. Any other code reads its resource
        // again on every call, and when that resource is missing the language is still selected
        // but the base texts are used.
        strings = language.GetCode() == StringTable.CachedText135() ? baseStrings : (LoadStrings(language.GetCode()) ?? baseStrings);
        SetCurrentLanguage(language);
    }

    public bool HasString(string key)
    {
        return strings.ContainsKey(key) || baseStrings.ContainsKey(key);
    }

    public string Translate(string key, params object[] args)
    {
        if (!strings.TryGetValue(key, out var result) && !baseStrings.TryGetValue(key, out result))
        {
            result = key;
        }

        // With no arguments the text is returned unformatted, so literal braces stay as written.
        if (args.Length == 0) return result!;

        try
        {
            // A FormatException comes from bad brace syntax or a placeholder index past the
            // arguments, for example "{0} of {1}" given one argument.
            return string.Format(CultureInfo.InvariantCulture, result!, args);
        }
        catch (FormatException)
        {
            // locale string hatalı arg sayısı bekliyorsa — temel sözlüğe fallback dene
            if (baseStrings.TryGetValue(key, out var tr))
            {
                try
                {
                    return string.Format(CultureInfo.InvariantCulture, tr, args);
                }
                catch (FormatException)
                {
                }
            }

            // If both formats fail, the raw text is returned with its placeholders, not an
            // exception.
            return result!;
        }
    }

    public string TranslatePlural(string key, long count, params object[] more)
    {
        // The current entry's own code is used, so its casing matches the exact == comparisons in
        // GetPluralCategory.
        var cat = GetPluralCategory(GetCurrentLanguage().GetCode(), count);
        // The count is always argument {0} and the extra arguments follow from {1}; for example,
        // count 3 with more ["x"] gives [3L, "x"].
        var args = new object[] { count }.Concat(more).ToArray();
        // Only the current dictionary is tested here: first the category key, then the form with
        // the second suffix.
        foreach (var candidate in new[] { key + StringTable.CachedText143() + cat, key + StringTable.CachedText144() })
            if (strings.ContainsKey(candidate))
                return Translate(candidate, args);

        // If neither was found, the category is recomputed with the base rules to match the base
        // keys. When that key is absent, the second suffix form is used even if it is missing too,
        // and Translate then returns the key itself.
        var trCat = GetPluralCategory(StringTable.CachedText135(), count);
        var trKey = baseStrings.ContainsKey(key + StringTable.CachedText143() + trCat) ? key + StringTable.CachedText143() + trCat : key + StringTable.CachedText144();
        return Translate(trKey, args);
    }

    public string TranslateUiString(string text)
    {
        // A text with its own prefixed entry is translated directly; otherwise the text becomes
        // argument {0} of a shared template key.
        return HasString(StringTable.CachedText145() + text) ? Translate(StringTable.CachedText145() + text) : Translate(StringTable.CachedText146(), text);
    }

    public static string GetPluralCategory(string language, long count)
    {
        // Negative counts follow the rules for their absolute value, and Math.Abs throws
        // OverflowException for long.MinValue; lastDigit and lastTwo are the last one and two
        // decimal digits.
        long abs = Math.Abs(count), lastDigit = abs % 10, lastTwo = abs % 100;
        if (language == StringTable.CachedText147() || language == StringTable.CachedText149())
        {
            // For example, 21 gives CachedText161 and 22 gives CachedText162, while 11, 12 and 111
            // fall through to CachedText163 because of the 11 to 14 exclusion.
            if (lastDigit == 1 && lastTwo != 11) return StringTable.CachedText161();
            if (lastDigit >= 2 && lastDigit <= 4 && (lastTwo < 12 || lastTwo > 14)) return StringTable.CachedText162();
            return StringTable.CachedText163();
        }

        if (language == StringTable.CachedText150())
        {
            // Only exactly 1 takes CachedText161, so 21 falls to CachedText163 while 22 still
            // gives CachedText162.
            if (abs == 1) return StringTable.CachedText161();
            if (lastDigit >= 2 && lastDigit <= 4 && (lastTwo < 12 || lastTwo > 14)) return StringTable.CachedText162();
            return StringTable.CachedText163();
        }

        if (language == StringTable.CachedText151())
        {
            // Traced: 0, 1 and 2 each get their own category; 105 (last two 05) gives
            // CachedText162, 111 gives CachedText163, and 100, 101 and 102 reach CachedText166.
            if (abs == 0) return StringTable.CachedText164();
            if (abs == 1) return StringTable.CachedText161();
            if (abs == 2) return StringTable.CachedText165();
            if (lastTwo >= 3 && lastTwo <= 10) return StringTable.CachedText162();
            if (lastTwo >= 11) return StringTable.CachedText163();
            return StringTable.CachedText166();
        }

        if (language == StringTable.CachedText148())
        {
            // 0 and counts whose last two digits are 02 to 19 give CachedText162, such as 5 and
            // 119; 20 and 101 give CachedText166.
            if (abs == 1) return StringTable.CachedText161();
            if (abs == 0 || (lastTwo >= 2 && lastTwo <= 19)) return StringTable.CachedText162();
            return StringTable.CachedText166();
        }

        if (language == StringTable.CachedText152() || language == StringTable.CachedText153() ||
            language == StringTable.CachedText154() || language == StringTable.CachedText155() ||
            language == StringTable.CachedText140() || language == StringTable.CachedText142())
        {
            // Here 0 and 1 share CachedText161, and only counts above 1 take CachedText166.
            return abs > 1 ? StringTable.CachedText166() : StringTable.CachedText161();
        }

        if (language == StringTable.CachedText156() || language == StringTable.CachedText157() ||
            language == StringTable.CachedText158() || language == StringTable.CachedText159() ||
            language == StringTable.CachedText160() || language == StringTable.CachedText14())
        {
            return StringTable.CachedText166();
        }

        // Codes not listed above split exactly 1 from every other count, 0 included.
        return abs == 1 ? StringTable.CachedText161() : StringTable.CachedText166();
    }
}
