/*
 * Generates plausible player names for population bots in several styles: invented syllable names,
 * compounds, jokes, first names, class jokes, stretched, decorated, numbered and lore names.
 * PickStyle picks a style by weighted roll, and Generate then draws candidates in that style. Each
 * candidate is capitalized where the style allows, swapped for a cheap variant when taken, and
 * checked against Allowed and the caller's taken and rejected predicates. The lazily built _words
 * set is shared by every IsChatWord call. LoadRejected turns a house-rules file into a predicate
 * suitable for Generate's rejected argument.
 */
using System.Text.RegularExpressions;

namespace OfflineDaoc.Shared;

// Era and faction flavoured plausible-player names for the population bots.
public static partial class EraBotNames {
    /// <summary>
    /// Walks the cumulative weights: with weights 50, 30 and 20, a roll of 65 fails the first,
    /// drops to 15 and returns the second style. Rolls beyond the weight total fall back to
    /// Invented.
    /// </summary>
    public static Style PickStyle(Random random) {
        var roll = random.Next(100);
        foreach (var (style, weight) in Mix) {
            if (roll < weight) return style;
            roll -= weight;
        }
        return Style.Invented;
    }

    // True if the given name is a listed chat word.
    public static bool IsChatWord(string name) {
        // The set is built on the first call and then reused; the comparer makes "LOL" match
        // "lol".
        _words ??= new HashSet<string>(WordList.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            StringComparer.OrdinalIgnoreCase);
        return _words.Contains(name);
    }

    // One name in the given style. `taken` and `rejected` are caller-supplied
    // predicates so this file never needs database access; `lore` provides
    // extra lore material.
    public static string? Generate(Style style, int realm, bool female, string? className,
                                   Random random, Func<string, bool> taken, Func<string, bool>? rejected,
                                   Func<string?>? lore) {
        // Allows up to 60 candidates and returns null if none passes. Attempts 5, 11, 17 and so on
        // of Invented try a variant up front.
        for (var attempt = 0; attempt < 60; attempt += 1) {
            var raw = style switch {
                Style.Invented => attempt % 6 == 5
                    ? TakenVariant(Invented(realm, female, random), random) ?? Invented(realm, female, random)
                    : Invented(realm, female, random),
                Style.Compound => Compound(random),
                Style.Joke => Joke(random),
                Style.FirstName => Pick(female ? FemaleFirstNames : MaleFirstNames, random),
                Style.ClassJoke => ClassJoke(realm, className, random),
                Style.Stretched => Stretch(random.Next(2) == 0 ? Invented(realm, female, random) : Pick(female ? FemaleFirstNames : MaleFirstNames, random), random),
                Style.Decorated => Decorated(random),
                Style.Numbered => Numbered(realm, female, random),
                Style.Lore => random.Next(10) < 3 ? Pick(LoreNames(realm, female), random) : lore?.Invoke(),
                _ => null,
            };
            // A style helper or the lore delegate can yield null; that attempt is simply skipped.
            if (raw == null) continue;
            // Decorated and Numbered keep their mixed case, such as XxWordxX or l33t letters,
            // which Allowed judges separately.
            if (style is not Style.Decorated and not Style.Numbered) raw = Capitalize(raw);
            // Only Invented and Lore names are varied when taken; a null variant keeps raw, which
            // then fails the taken check below.
            if (taken(raw) && style is Style.Invented or Style.Lore) raw = TakenVariant(raw, random) ?? raw;
            // Taken is checked again because the variant may itself be taken.
            if (Allowed(raw, style) && !taken(raw)) {
                if (rejected is null || !rejected(raw)) return raw;
            }
        }
        return null;
    }

    public static bool Allowed(string name, Style style = Style.Invented) {
        if (string.IsNullOrEmpty(name) || name.Length < 3 || name.Length > MaxLength || !char.IsUpper(name[0])) return false;
        if (LooksAnachronistic(name)) return false;
        // The letters test accepts only ASCII letters, so accented names fail every style except
        // Numbered.
        var letters = name.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z');
        var letterOnly = new string(name.Where(char.IsLetter).ToArray());
        // A listed number is rejected only as a whole digit run; if 12 were listed, Bob12 would
        // fail but Bob123 would not.
        return style switch {
            Style.Decorated => letters && !IsChatWord(letterOnly),
            Style.Numbered => name.All(char.IsLetterOrDigit)
                && name.Count(char.IsLetter) >= 3
                && name.Any(char.IsDigit)
                && name.Skip(1).All(c => !char.IsUpper(c))
                && !IsChatWord(name)
                && !BadNumbers.Any(n => Regex.IsMatch(name, $"(?<!\\d){n}(?!\\d)")),
            Style.FirstName => letters && name.Skip(1).All(char.IsLower) && !FirstNameWords.Contains(name),
            _ => letters && name.Skip(1).All(char.IsLower) && !IsChatWord(name),
        };
    }

    static bool LooksAnachronistic(string name) {
        var lower = name.ToLowerInvariant();
        // Only a trailing "lol" is rejected, so names containing it in the middle survive. Other
        // entries match as substrings with spaces removed.
        return lower.EndsWith("lol", StringComparison.Ordinal)
            || Anachronisms.Any(a => a != "lol" && lower.Contains(a.Replace(" ", string.Empty), StringComparison.Ordinal));
    }

    /// <summary>
    /// Never returns null; after 20 failed tries it falls back to Zarn plus a gendered ending.
    /// </summary>
    public static string Invented(int realm, bool female, Random random) {
        for (var attempt = 0; attempt < 20; attempt += 1) {
            var result = TryInvented(realm, female, random);
            if (result != null) return result;
        }
        return $"Zarn{Pick(female ? FemaleEnds : MaleEnds, random)}";
    }

    static string? TryInvented(int realm, bool female, Random random) {
        var sb = new System.Text.StringBuilder();
        // Has a 1 in 8 chance of a realm-specific onset when the realm has one.
        var onset = random.Next(8) == 0 && RealmOnsets.TryGetValue(realm, out var flavored)
            ? Pick(flavored, random) : Pick(Onsets, random);
        sb.Append(onset);
        // A vowel follows a consonant onset so the name opens with a pronounceable syllable.
        if (!EndsWithVowel(onset)) sb.Append(Pick(Vowels, random));
        var roll = random.Next(20);
        // Of 20 rolls, 0-2 give no middle syllable, 3-17 one and 18-19 two.
        var middles = roll < 3 ? 0 : roll < 18 ? 1 : 2;
        for (var index = 0; index < middles; index += 1) {
            sb.Append(Pick(Middles, random));
            sb.Append(Pick(Vowels, random));
        }
        var end = Pick(female ? FemaleEnds : MaleEnds, random);
        // Drops a trailing vowel before a vowel-initial ending: Kora plus iel gives Koriel rather
        // than Koraiel.
        if (EndsWithVowel(sb.ToString()) && StartsWithVowel(end)) sb.Length -= 1;
        sb.Append(end);
        var name = sb.ToString();
        // Rejects any character tripled in a row and any run of three vowels; the length must then
        // be between 3 and 9.
        if (Regex.IsMatch(name, "(.)\\1\\1") || Regex.IsMatch(name, "[aeiouy]{3}", RegexOptions.IgnoreCase)) return null;
        return name.Length is >= 3 and <= 9 ? name : null;
    }

    static bool EndsWithVowel(string s) => s.Length > 0 && "aeiouy".Contains(char.ToLowerInvariant(s[^1]));
    static bool StartsWithVowel(string s) => s.Length > 0 && "aeiouy".Contains(char.ToLowerInvariant(s[0]));

    // Cheap variants for taken names.
    public static string? TakenVariant(string name, Random random) {
        // Names over 17 characters are refused, so any variant is at most 18.
        if (string.IsNullOrEmpty(name) || name.Length > 17) return null;
        switch (random.Next(3)) {
            case 0: return name + name[^1]; // Alatarr -> Alatarrr
            case 1: {
                // Double the first vowel after the first letter.
                var pos = name.Skip(1).Select((c, i) => (c, i + 1)).Where(x => "aeiouy".Contains(x.c))
                    .Select(x => x.Item2).DefaultIfEmpty(-1).First();
                return pos >= 0 ? name.Insert(pos, name[pos].ToString()) : name + name[^1];
            }
            // Kitty becomes Kittyy, Mira becomes Mirah and Malor becomes Malore.
            default: return name.EndsWith('y') ? name + "y" : EndsWithVowel(name) ? name + "h" : name + "e";
        }
    }

    public static string? Compound(Random random) {
        var a = Pick(CompoundFirst, random);
        var b = Pick(CompoundSecond, random);
        // Rejects pairs that would repeat themselves, such as a word joined to itself.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) || a.EndsWith(b, StringComparison.OrdinalIgnoreCase) ? null : a + b;
    }

    /// <summary>
    /// A roll of 0-4 picks a listed joke, 5-7 joins a prefix and noun, and 8-9 builds a verb plus
    /// "alot".
    /// </summary>
    public static string? Joke(Random random) => random.Next(10) switch {
        < 5 => Pick(Jokes, random),
        < 8 => Pick(JokePrefixes, random) + Pick(JokeNouns, random),
        _ => Pick(AlotVerbs, random) + "alot",
    };

    public static string? ClassJoke(int realm, string? className, Random random) {
        var cls = string.IsNullOrWhiteSpace(className) ? null : new string(className.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        var race = Races.TryGetValue(realm, out var races) ? Pick(races, random).ToLowerInvariant() : null;
        // A class name, reduced to lowercase letters, is used two times in three; otherwise the
        // realm's race is used. The result is null when neither exists.
        var subject = cls != null && random.Next(3) > 0 ? cls : race;
        if (subject == null) return null;
        return random.Next(3) switch {
            0 => Pick(ClassJokeAdjectives, random) + subject,
            1 => subject + Pick(ClassJokeSuffixes, random),
            _ => subject.EndsWith('e') ? subject + "nie" : subject + "ie",
        };
    }

    public static string? Stretch(string name, Random random) {
        // Allows only short names without adjacent vowels, so a stretched name stays at most 12
        // characters.
        if (string.IsNullOrEmpty(name) || name.Length > 7 || Regex.IsMatch(name, "[aeiouy]{2}", RegexOptions.IgnoreCase)) return null;
        // Stretch a single vowel ("Malor" -> "Maaaalor").
        var positions = name.Select((c, i) => (c, i)).Where(x => x.i > 0 && "aeiouy".Contains(char.ToLowerInvariant(x.c))).Select(x => x.i).ToArray();
        // Index 0 is never stretched; with no later vowel, the last character is stretched
        // instead.
        var pos = positions.Length > 0 ? positions[random.Next(positions.Length)] : name.Length - 1;
        // Inserts 3 to 5 copies before pos, giving a run of 4 to 6: Malor at pos 1 with a count of
        // 3 becomes Maaaalor.
        var count = 3 + random.Next(3);
        return name.Insert(pos, new string(char.ToLowerInvariant(name[pos]), count));
    }

    public static string Decorated(Random random) {
        // One time in four the word is doubled; appending null adds nothing.
        var word = Pick(DecoratedWords, random) + (random.Next(4) == 0 ? Pick(DecoratedWords, random) : null);
        return random.Next(4) switch {
            0 => $"Xx{word}xX",
            1 => $"Xx{word.ToLowerInvariant()}xx",
            2 => $"X{word}X",
            _ => $"Xx{word}Xx",
        };
    }

    public static string? Numbered(int realm, bool female, Random random) {
        var baseWord = random.Next(3) switch {
            0 => Pick(GamerWords, random),
            1 => Compound(random),
            _ => Invented(realm, female, random),
        };
        if (baseWord == null) return null;
        baseWord = Capitalize(baseWord);
        // l33t is applied one time in five on bases of five or more characters. Each mappable
        // character after the first is swapped with a 50% chance, up to three.
        if (random.Next(5) == 0 && baseWord.Length >= 5) {
            // l33tspeak: two or three substitutions after the first letter.
            var chars = baseWord.ToCharArray();
            var subs = 0;
            for (var i = 1; i < chars.Length && subs < 3; i += 1) {
                if (!Leet.TryGetValue(chars[i], out var repl) || random.Next(2) != 0) continue;
                chars[i] = repl;
                subs += 1;
            }
            // With fewer than two swaps, the unchanged base gets a number instead.
            return subs >= 2 ? new string(chars) : baseWord + Pick(Numbers, random);
        }
        var number = Pick(Numbers, random);
        // Returns null when the base and number together exceed MaxLength.
        return baseWord.Length + number.Length > MaxLength ? null : baseWord + number;
    }

    static string[] LoreNames(int realm, bool female)
        => LoreNameLists.TryGetValue((realm, female), out var names) ? names : Array.Empty<string>();

    // Optional house rules: one entry per line, `#` comments,
    // entries starting and ending with `/` are case-insensitive regexes, and
    // anything else is a case-insensitive substring. A match rejects the name.
    public static Func<string, bool>? LoadRejected(string path) {
        // Returns null when there is no file, which tells Generate to skip the check.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
        var contains = new List<string>();
        var patterns = new List<Regex>();
        foreach (var raw in System.IO.File.ReadAllLines(path)) {
            // Strips a leading byte order mark so the first entry still matches.
            var entry = raw.Trim().TrimStart('\uFEFF');
            if (entry.Length == 0 || entry.StartsWith('#')) continue;
            if (entry.Length > 2 && entry.StartsWith('/') && entry.EndsWith('/')) {
                // An entry that is not a valid pattern is dropped without notice.
                try { patterns.Add(new Regex(entry[1..^1], RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)); } catch (ArgumentException) { }
            } else {
                contains.Add(entry.ToLowerInvariant());
            }
        }
        // Substrings are compared against the lowercased name, while patterns ignore case on the
        // name as given.
        return name => {
            var lower = name.ToLowerInvariant();
            return contains.Any(part => lower.Contains(part, StringComparison.Ordinal))
                || patterns.Any(regex => regex.IsMatch(name));
        };
    }

    /// <summary>
    /// Lowercases everything after the first letter, so McDonald becomes Mcdonald.
    /// </summary>
    static string Capitalize(string name) => string.IsNullOrEmpty(name) ? name : char.ToUpperInvariant(name[0]) + name[1..].ToLowerInvariant();

    static T Pick<T>(IReadOnlyList<T> items, Random random) => items[random.Next(items.Count)];
}
