/*
 * Maps shortcut text to integer key codes and back through two tables that the static constructor
 * fills once. Aliases resolves any registered token regardless of letter case, and CanonicalNames
 * holds the single token used when a code is written out. ParseKeys splits text on '+', resolves
 * each piece and passes the list to NormalizeKeys. FormatKeys uses NormalizeKeys as well, so
 * parsed and formatted shortcuts share one key order. LocalizeKeys and KeyToName build display
 * text through a Localizer, and AllKeysMatch tests a key list against a pressed-key check that the
 * caller supplies.
 */
using System.Globalization;
using System.Linq;
using App.Text;

namespace Accounts;

public static class KeyCodes
{
    public const int MiddleButton = 0x04;
    public const int XButton1 = 0x05;
    public const int XButton2 = 0x06;
    public const int Shift = 0x10;
    public const int Control = 0x11;
    public const int Alt = 0x12;
    public const int Escape = 0x1B;
    public const int LeftShift = 0xA0;
    public const int RightShift = 0xA1;
    public const int LeftControl = 0xA2;
    public const int RightControl = 0xA3;
    public const int LeftAlt = 0xA4;
    public const int RightAlt = 0xA5;
    public const int LeftWin = 0x5B;
    public const int RightWin = 0x5C;

    /// <summary>
    /// Token-to-code lookup that ignores letter case, so any registered spelling parses in any
    /// case; registering the same token again overwrites its earlier code.
    /// </summary>
    private static readonly Dictionary<string, int> Aliases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Code-to-token lookup used when writing shortcuts; each code holds exactly one token, chosen
    /// by RegisterKey's canonical rule.
    /// </summary>
    private static readonly Dictionary<int, string> CanonicalNames = new();

    /// <summary>
    /// Registration order matters: the three non-canonical tokens registered first name Control,
    /// Shift and Alt only until the canonical tokens that follow replace them, while non-canonical
    /// aliases registered after a canonical one (codes 13, 20, 33, 34) leave that name in place.
    /// </summary>
    static KeyCodes()
    {
        RegisterKey(StringTable.CachedText222(), Control, canonical: false);
        RegisterKey(StringTable.CachedText223(), Shift, canonical: false);
        RegisterKey(StringTable.CachedText224(), Alt, canonical: false);
        RegisterKey(StringTable.CachedText225(), Control);
        RegisterKey(StringTable.CachedText226(), Shift);
        RegisterKey(StringTable.CachedText227(), Alt);
        RegisterKey(StringTable.CachedText228(), LeftControl);
        RegisterKey(StringTable.CachedText229(), RightControl);
        RegisterKey(StringTable.CachedText230(), LeftShift);
        RegisterKey(StringTable.CachedText231(), RightShift);
        RegisterKey(StringTable.CachedText232(), LeftAlt);
        RegisterKey(StringTable.CachedText233(), RightAlt);
        RegisterKey(StringTable.CachedText234(), LeftWin);
        RegisterKey(StringTable.CachedText235(), RightWin);
        RegisterKey(StringTable.CachedText236(), 93);
        RegisterKey(StringTable.CachedText237(), MiddleButton);
        RegisterKey(StringTable.CachedText238(), XButton1);
        RegisterKey(StringTable.CachedText239(), XButton2);

        // Registers codes 112 through 135, one for each number 1 to 24, each named by a shared
        // prefix followed by the number.
        for (int number = 1; number <= 24; number++)
        {
            RegisterKey(StringTable.CachedText240() + number.ToString(), 111 + number);
        }

        // Letter codes equal the uppercase character values, so 'A' registers as 65.
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            RegisterKey(letter.ToString(), letter);
        }

        // Each digit gets two codes, 0x30 + digit and 0x60 + digit, under two different prefixes;
        // digit 7 gives 55 and 103.
        for (int digit = 0; digit <= 9; digit++)
        {
            RegisterKey(StringTable.CachedText241() + digit.ToString(), 0x30 + digit);
            RegisterKey(StringTable.CachedText242() + digit.ToString(), 0x60 + digit);
        }

        RegisterKey(StringTable.CachedText243(), 32);
        RegisterKey(StringTable.CachedText244(), 9);
        RegisterKey(StringTable.CachedText245(), 13);
        RegisterKey(StringTable.CachedText246(), 13, canonical: false);
        RegisterKey(StringTable.CachedText247(), 8);
        RegisterKey(StringTable.CachedText248(), Escape);
        RegisterKey(StringTable.CachedText249(), 20);
        RegisterKey(StringTable.CachedText250(), 20, canonical: false);
        RegisterKey(StringTable.CachedText251(), 45);
        RegisterKey(StringTable.CachedText252(), 46);
        RegisterKey(StringTable.CachedText253(), 36);
        RegisterKey(StringTable.CachedText254(), 35);
        RegisterKey(StringTable.CachedText255(), 33);
        RegisterKey(StringTable.CachedText256(), 33, canonical: false);
        RegisterKey(StringTable.CachedText257(), 34);
        RegisterKey(StringTable.CachedText258(), 34, canonical: false);
        RegisterKey(StringTable.CachedText259(), 38);
        RegisterKey(StringTable.CachedText260(), 40);
        RegisterKey(StringTable.CachedText261(), 37);
        RegisterKey(StringTable.CachedText262(), 39);
        RegisterKey(StringTable.CachedText263(), 19);
        RegisterKey(StringTable.CachedText264(), 145);
        RegisterKey(StringTable.CachedText265(), 144);

        RegisterKey(StringTable.CachedText266(), 106);
        RegisterKey(StringTable.CachedText267(), 107);
        RegisterKey(StringTable.CachedText268(), 109);
        RegisterKey(StringTable.CachedText269(), 110);
        RegisterKey(StringTable.CachedText270(), 111);

        RegisterKey(StringTable.CachedText271(), 186);
        RegisterKey(StringTable.CachedText272(), 187);
        RegisterKey(StringTable.CachedText273(), 188);
        RegisterKey(StringTable.CachedText274(), 189);
        RegisterKey(StringTable.CachedText275(), 190);
        RegisterKey(StringTable.CachedText276(), 191);
        RegisterKey(StringTable.CachedText277(), 192);
        RegisterKey(StringTable.CachedText278(), 219);
        RegisterKey(StringTable.CachedText279(), 220);
        RegisterKey(StringTable.CachedText280(), 221);
        RegisterKey(StringTable.CachedText281(), 222);

        RegisterKey(StringTable.CachedText282(), 226);
    }

    /// <summary>
    /// True for the generic and left/right Shift, Control and Alt codes (0x10–0x12, 0xA0–0xA5) and
    /// for the two Win codes.
    /// </summary>
    public static bool IsModifierKey(int vk) => vk is >= LeftShift and <= RightAlt or >= Shift and <= Alt or LeftWin or RightWin;

    public static List<int> ParseKeys(string? s)
    {
        var result = new List<int>();
        // Null input is replaced by a fixed string before splitting; each piece is trimmed and
        // empty pieces are dropped.
        foreach (var raw in (s ?? StringTable.CachedText3()).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A known token adds its code once; a later piece that resolves to the same code is
            // skipped.
            if (Aliases.TryGetValue(raw, out var vk))
            {
                if (!result.Contains(vk))
                {
                    result.Add(vk);
                }

                continue;
            }

            // Pieces that are neither a registered token nor start with the numeric prefix are
            // ignored without error.
            if (!raw.StartsWith(StringTable.CachedText283(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var numberText = raw[2..];
            // The text after the first two characters must be an invariant-culture integer from 1
            // to 254; anything else, or a code already present, is dropped.
            if (int.TryParse(numberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out vk) && vk > 0 && vk < 255 && !result.Contains(vk))
            {
                result.Add(vk);
            }
        }

        // When nothing in the text resolves, the result falls back to the single code 120, so
        // ParseKeys never returns an empty list.
        if (result.Count == 0)
        {
            result.Add(120);
        }

        return NormalizeKeys(result);
    }

    /// <summary>
    /// Sorts into three groups: modifiers first, then ordinary keys, then the three mouse-button
    /// codes. Within each group Control comes before Shift before Alt, and the rest sort by code.
    /// Example: {65, LeftShift, Control, XButton1} becomes Control, LeftShift, 65, XButton1.
    /// </summary>
    public static List<int> NormalizeKeys(IEnumerable<int> keys)
    {
        return keys
            .Distinct()
            .OrderBy(key => IsModifierKey(key) ? 0 : key is MiddleButton or XButton1 or XButton2 ? 2 : 1)
            .ThenBy(key => key switch
            {
                Control or LeftControl or RightControl => 0,
                Shift or LeftShift or RightShift => 1,
                Alt or LeftAlt or RightAlt => 2,
                _ => 3
            })
            .ThenBy(key => key)
            .ToList();
    }

    /// <summary>
    /// Codes without a registered name are written as the same prefix ParseKeys checks for,
    /// followed by the decimal code; the separator here is a different table entry from the one
    /// LocalizeKeys joins with.
    /// </summary>
    public static string FormatKeys(IEnumerable<int> keys)
    {
        return string.Join(StringTable.CachedText284(), NormalizeKeys(keys).Select(key =>
            CanonicalNames.TryGetValue(key, out var name) ? name : StringTable.CachedText283() + key.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Goes through ParseKeys, so the displayed text is deduplicated and ordered, and it shows code
    /// 120 when the input resolves to nothing.
    /// </summary>
    public static string LocalizeKeys(string s, Localizer localizer)
    {
        return string.Join(StringTable.CachedText285(), ParseKeys(s).Select(key => KeyToName(key, localizer)));
    }

    /// <summary>
    /// Named modifiers, mouse buttons and a few common keys are translated. Codes 0x30–0x39 show as
    /// their own character, and codes 0x60–0x69 pass their digit (vk − 0x60) to the translation as
    /// an argument. Every other code falls back to the same naming FormatKeys uses.
    /// </summary>
    public static string KeyToName(int vk, Localizer localizer) => vk switch
    {
        Control => localizer.Translate(StringTable.CachedText286()),
        Shift => localizer.Translate(StringTable.CachedText287()),
        Alt => localizer.Translate(StringTable.CachedText288()),
        LeftControl => localizer.Translate(StringTable.CachedText289()),
        RightControl => localizer.Translate(StringTable.CachedText290()),
        LeftShift => localizer.Translate(StringTable.CachedText291()),
        RightShift => localizer.Translate(StringTable.CachedText292()),
        LeftAlt => localizer.Translate(StringTable.CachedText293()),
        RightAlt => localizer.Translate(StringTable.CachedText294()),
        LeftWin => localizer.Translate(StringTable.CachedText295()),
        RightWin => localizer.Translate(StringTable.CachedText296()),
        MiddleButton => localizer.Translate(StringTable.CachedText297()),
        XButton1 => localizer.Translate(StringTable.CachedText298()),
        XButton2 => localizer.Translate(StringTable.CachedText299()),
        32 => localizer.Translate(StringTable.CachedText300()),
        13 => localizer.Translate(StringTable.CachedText301()),
        9 => localizer.Translate(StringTable.CachedText302()),
        8 => localizer.Translate(StringTable.CachedText303()),
        Escape => localizer.Translate(StringTable.CachedText304()),
        20 => localizer.Translate(StringTable.CachedText305()),
        93 => localizer.Translate(StringTable.CachedText306()),
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => localizer.Translate(StringTable.CachedText307(), vk - 0x60),
        _ => CanonicalNames.TryGetValue(vk, out var name) ? name : StringTable.CachedText283() + vk.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// An empty list never matches. A generic Control, Shift or Alt in the list is also satisfied
    /// by either side's key, while a side-specific code needs that exact key.
    /// </summary>
    public static bool AllKeysMatch(IReadOnlyList<int> keys, Func<int, bool> isPressed)
    {
        return keys.Count > 0 && keys.All(key => key switch
        {
            Control => isPressed(Control) || isPressed(LeftControl) || isPressed(RightControl),
            Shift => isPressed(Shift) || isPressed(LeftShift) || isPressed(RightShift),
            Alt => isPressed(Alt) || isPressed(LeftAlt) || isPressed(RightAlt),
            _ => isPressed(key)
        });
    }

    /// <summary>
    /// A canonical call always takes over the code's name, while a non-canonical call only fills a
    /// name that is still missing.
    /// </summary>
    internal static void RegisterKey(string token, int vk, bool canonical = true)
    {
        Aliases[token] = vk;
        if (canonical || !CanonicalNames.ContainsKey(vk))
        {
            CanonicalNames[vk] = token;
        }
    }
}
