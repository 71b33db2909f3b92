using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TimeLinkLauncher.Core;

// The launcher's own words: one JSON catalog per language, embedded in the binary as `Lang.<code>.json`. A catalog maps each
// English string to its translation, and each plural's English "other" text to an object of its forms by CLDR category; keys
// starting `@` are notes for humans and are never shown. A regional catalog backs what it lacks up with its language's —
// Canada to France, Latin America to Spain — and every chain ends in English. A catalog that fails to parse is treated as
// absent, so this can never take the launcher down.
public static class Tr
{
    // The launcher's own code for English. The `C` and `POSIX` locales mean English too.
    public const string English = "en-US";

    // The language chosen for the launcher, named the way a catalog names it; English until Use picks another.
    public static string Current => current;

    // Raised after every Use, once the new chain is in place.
    public static event System.Action Changed;

    // A code from All: `language-Region` or `language-Script` (`fr-CA`, `zh-Hant`) or a language alone (`fr`).
    static string current = "en-US";
    /// <summary>
    /// The catalogs T and P read, most specific first; a slot is null where the catalog is absent
    /// or broken. Swapped whole under the gate, so a reader sees either the old chain or the new
    /// one.
    /// </summary>
    static Catalog[] chain = System.Array.Empty<Catalog>();

    // The menu's languages with their own names, in native writing.
    public static readonly System.Collections.Generic.IReadOnlyList<(string Code, string Native)> All =
        new[]
        {
            ("en-US",   "English (US)"),
            ("en-GB",   "English (UK)"),
            ("fr",      "Français (France)"),
            ("fr-CA",   "Français (Canada)"),
            ("de",      "Deutsch"),
            ("it",      "Italiano"),
            ("es",      "Español (España)"),
            ("es-419",  "Español (Latinoamérica)"),
            ("pt-BR",   "Português (Brasil)"),
            ("nl",      "Nederlands"),
            ("pl",      "Polski"),
            ("ru",      "Русский"),
            ("ja",      "日本語"),
            ("ko",      "한국어"),
            ("zh-Hans", "简体中文"),
            ("zh-Hant", "繁體中文"),
        };

    /// <summary>
    /// Switches the launcher's language: an unknown or empty code falls back to English. Current
    /// and the chain change together under the gate, and Changed is raised outside it so a handler
    /// may call Load or Use without holding the lock.
    /// </summary>
    public static void Use(string code)
    {
        // Pick maps any locale spelling onto a code from All, so `fr_CA.UTF-8` and `FR-ca` land on
        // the same catalogs.
        var picked = Pick(code) ?? English;
        lock (gate)
        {
            current = picked;
            // Load takes the same gate again; C# locks are reentrant, so this does not deadlock.
            chain = ChainOf(picked).Select(Load).ToArray();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// One entry per code ever asked for, null included, so a missing catalog is looked up in the
    /// assembly only once.
    /// </summary>
    static readonly Dictionary<string, Catalog> loaded = new(StringComparer.Ordinal);
    static readonly object gate = new();

    // The language of a `LANGUAGE` priority list, else of the first of `LC_ALL`, `LC_MESSAGES`, `LANG` that is set, else null.
    // Only the language matters: locale `C` and `POSIX` mean English and return null.
    public static string FromEnvironment(System.Func<string, string> getenv)
    {
        // `LANGUAGE` is a colon-separated priority list; the first entry the launcher offers wins,
        // and an entry it doesn't offer is passed over rather than ending the search.
        var list = getenv("LANGUAGE") ?? "";
        foreach (var item in list.Split(':', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var picked = Pick(item);
            if (picked != null) return picked;
        }
        foreach (var name in new[] { "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            var value = getenv(name);
            // Unlike `LANGUAGE`, the first set variable decides even when its language is not
            // offered, so `LANG=xx` yields null instead of falling through to a later variable.
            if (value is { Length: > 0 }) return Pick(value);
        }
        return null;
    }

    // The code in All that a locale name means. Case, `_` for `-` and a trailing codeset or modifier make no difference. A
    // country picks the regional variant: any English outside the US is British, Canadian French is its own, any Spanish
    // outside Spain is Latin American, all Portuguese is Brazilian, and Chinese is Traditional when written so or from Taiwan,
    // Hong Kong or Macao, else Simplified. Another language is used when it is in All. `C`/`POSIX` and a language we don't
    // offer mean English and return null.
    public static string Pick(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // `fr_CA.UTF-8@euro` becomes `fr-CA`: the codeset and modifier are cut before `_` is
        // replaced.
        var code = name.Trim().Split('.', '@')[0].Replace('_', '-');
        if (code == "C" || code == "POSIX") return null;
        // An exact match keeps codes like `zh-Hans` and `es-419` as they are before the country
        // rules run.
        foreach (var (c, _) in All)
            if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) return c;
        var parts = code.Split('-');
        var language = parts[0].ToLowerInvariant();
        var subtags = parts.Skip(1).Select(p => p.ToUpperInvariant()).ToArray();
        // A region is two letters or three digits (`419`); a four-letter subtag is a script and is
        // not taken as the country.
        var country = subtags.FirstOrDefault(p => p.Length == 2 || (p.Length == 3 && p.All(char.IsAsciiDigit)));
        switch (language)
        {
            case "en": return country is "US" or null ? English : "en-GB";
            case "fr": return country == "CA" ? "fr-CA" : "fr";
            case "es": return country is null or "ES" ? "es" : "es-419";
            case "pt": return "pt-BR";
            // `zh-Hant-CN` is Traditional and `zh-TW` is too; `zh`, `zh-CN` and `zh-SG` are
            // Simplified.
            case "zh": return subtags.Contains("HANT") || country is "TW" or "HK" or "MO" ? "zh-Hant" : "zh-Hans";
            default: return All.Any(l => l.Code == language) ? language : null;
        }
    }

    // The catalogs a code reads, most specific first; English ends every chain and has no catalog of its own, and `fr-CA`
    // and `es-419` fall back to `fr` and `es`.
    public static IReadOnlyList<string> ChainOf(string code) => code switch
    {
        English => Array.Empty<string>(),
        "en-GB" => new[] { "en-GB" },
        "fr-CA" => new[] { "fr-CA", "fr" },
        "es-419" => new[] { "es-419", "es" },
        _ => new[] { code },
    };

    /// <summary>
    /// Joins the non-empty sentences with one space, except after a full-width `。！？`, since Chinese
    /// and Japanese put no space between sentences. Sentences("a.", "", "b.") gives "a. b.".
    /// </summary>
    public static string Sentences(params string[] each)
    {
        var line = new System.Text.StringBuilder();
        foreach (var one in each)
        {
            if (one.Length == 0) continue;     // a fact with nothing to say
            if (line.Length > 0 && !"。！？".Contains(line[^1])) line.Append(' ');
            line.Append(one);
        }
        return line.ToString();
    }

    // Text shown as it is in every language: build and release names, names shown as themselves. It has no catalog entry.
    public static string N(string english) => english;

    public sealed class Catalog
    {
        /// <summary>
        /// Keyed by the exact English text, so a changed English string loses its translation until
        /// the catalog is updated.
        /// </summary>
        public readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal);
        public readonly Dictionary<string, Dictionary<string, string>> Plurals = new(StringComparer.Ordinal);
    }

    // The first catalog down a chain that has the string; unfilled strings (and `en-US` itself, which ships none) come back
    // in English so a new string is never blank.
    public static string T(string english)
    {
        foreach (var catalog in chain)
            if (catalog is not null && catalog.Texts.TryGetValue(english, out var text)) return text;
        return english;
    }

    // For strings with interpolation: the English key is stable across languages while the format is each one's own; a
    // translated format that fails keeps the English rendering rather than a raw `{0}`.
    public static string F(string english, params object[] args)
    {
        var format = T(english);
        try { return string.Format(CultureInfo.InvariantCulture, format, args); }
        catch (FormatException) { return string.Format(CultureInfo.InvariantCulture, english, args); }
    }

    // A count-dependent string: the count is {0} and the other arguments follow it, so a translator may reorder them. The
    // first catalog holding a plural for the English `other` text gives the form of the current language's category, else its
    // `other` form; a missing or broken form falls back to English, `one` for a count of 1 and `other` for the rest.
    public static string P(long count, string one, string other, params object[] args)
    {
        // The count goes first so every form can use {0} for it, whatever the order of the other
        // arguments.
        var values = new object[args.Length + 1];
        values[0] = count;
        args.CopyTo(values, 1);
        // Categories follow the chosen language, not the catalog that answers: `fr-CA` reads `fr`
        // forms with French rules.
        var category = PluralOf(current, count);
        foreach (var catalog in chain)
        {
            if (catalog is not null && catalog.Plurals.TryGetValue(other, out var forms))
            {
                var format = forms.GetValueOrDefault(category) ?? forms.GetValueOrDefault("other");
                // A plural with neither the category nor `other` stops the search, so a less
                // specific catalog further down is not consulted.
                if (format is null) break;
                try { return string.Format(CultureInfo.InvariantCulture, format, values); }
                catch (FormatException) { break; }
            }
        }
        return string.Format(CultureInfo.InvariantCulture, count == 1 ? one : other, values);
    }

    // The count's CLDR cardinal category for the shipped languages: Japanese, Korean and Chinese have only "other"; Russian
    // and Polish "one", "few" and "many"; French and Portuguese "one" for 0 and 1, Spanish and Italian for 1 alone, all four
    // "many" for a non-zero multiple of a million; everything else "one" for 1 and "other" otherwise.
    public static string PluralOf(string code, long n)
    {
        var language = code.Split('-')[0];
        // Taken as an absolute value, so −1 counts as 1; long.MinValue has no positive value and
        // throws here.
        var value = Math.Abs(n);
        var last = value % 10;
        var lastTwo = value % 100;
        return language switch
        {
            "ja" or "ko" or "zh" => "other",
            "fr" or "pt" => value is 0 or 1 ? "one" : value != 0 && value % 1000000 == 0 ? "many" : "other",
            "ru" => last == 1 && lastTwo != 11 ? "one"
                : last is >= 2 and <= 4 && lastTwo is < 12 or > 14 ? "few" : "many",
            "pl" => value == 1 ? "one"
                : last is >= 2 and <= 4 && lastTwo is < 12 or > 14 ? "few" : "many",
            "es" or "it" => value == 1 ? "one" : value != 0 && value % 1000000 == 0 ? "many" : "other",
            _ => value == 1 ? "one" : "other",
        };
    }

    // The categories a language's plural forms may use, in CLDR order.
    public static IReadOnlyList<string> PluralCategories(string code) => code.Split('-')[0] switch
    {
        "ja" or "ko" or "zh" => new[] { "other" },
        "ru" or "pl" => new[] { "one", "few", "many", "other" },
        "pt" or "fr" or "es" or "it" => new[] { "one", "many", "other" },
        _ => new[] { "one", "other" },
    };

    // Entries whose key starts `@` are notes for humans and are never shown as words; a string value is a text, an object a
    // plural's forms (its non-string members dropped), and anything else is skipped.
    public static Catalog Parse(string json)
    {
        var catalog = new Catalog();
        // Comments and trailing commas are allowed so translators may annotate catalogs; other
        // malformed JSON throws JsonException, which Load absorbs.
        using var document = JsonDocument.Parse(json,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        foreach (var entry in document.RootElement.EnumerateObject())
        {
            // Checked before the value kind, so a note is skipped even when it is an object.
            if (entry.Name.StartsWith('@')) continue;
            if (entry.Value.ValueKind == JsonValueKind.String)
                catalog.Texts[entry.Name] = entry.Value.GetString();
            else if (entry.Value.ValueKind == JsonValueKind.Object)
                catalog.Plurals[entry.Name] = entry.Value.EnumerateObject()
                    .Where(f => f.Value.ValueKind == JsonValueKind.String)
                    .ToDictionary(f => f.Name, f => f.Value.GetString(), StringComparer.Ordinal);
        }
        return catalog;
    }

    // The catalog shipped for a code (embedded `Lang.<code>.json`), parsed once and then kept; a missing or unreadable one is
    // kept as null, which the lookups skip. Thread-safe, as a switch of language may load while other threads read.
    public static Catalog Load(string code)
    {
        lock (gate)
        {
            if (loaded.TryGetValue(code, out var cached)) return cached;
            Catalog catalog = null;
            try
            {
                using var resource = typeof(Tr).Assembly.GetManifestResourceStream($"Lang.{code}.json");
                if (resource is not null)
                {
                    using var reader = new StreamReader(resource);
                    catalog = Parse(reader.ReadToEnd());
                }
            }
            catch (Exception e) when (e is JsonException or IOException or InvalidOperationException or ArgumentException) { }
            // A failure is stored too, so a broken catalog is not parsed again on every switch.
            loaded[code] = catalog;
            return catalog;
        }
    }

    // The codes shipped in this binary (embedded `Lang.<code>.json`), in manifest order; a resource of another kind is no
    // language.
    public static IEnumerable<string> Embedded() =>
        typeof(Tr).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("Lang.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n[5..^5]);
}
