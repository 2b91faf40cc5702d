/*
 * Holds only fixed data: the style weights, the length limit, refusal lists and the word pools.
 * Some pools are shared, some are keyed by realm 1 to 3, and some by realm and sex, so whatever
 * reads a keyed table needs a realm in that range. Everything is static and readonly except
 * _words. The refusal lists (WordList, FirstNameWords, BadNumbers, Anachronisms) are internal,
 * while the pools themselves stay private to the class.
 */
namespace OfflineDaoc.Shared;

// The word lists EraBotNames picks from: names and words a player of a 2001-2003 online
// fantasy game would plausibly have typed. Realms: 1 Arthurian, 2 Norse, 3 Irish.
public static partial class EraBotNames {
    /// <summary>
    /// Mix, just below, lists each of these nine styles exactly once. A new style gets no share
    /// until it is given a weight there, and the weights must still add up to 100.
    /// </summary>
    public enum Style { Invented, Compound, Joke, FirstName, ClassJoke, Stretched, Decorated, Numbered, Lore }

    // PickStyle rolls over 100; the weights add up to 100.
    static readonly (Style Style, int Weight)[] Mix = {
        (Style.Invented, 38), (Style.Compound, 12), (Style.Numbered, 12), (Style.FirstName, 10), (Style.Lore, 8),
        (Style.Joke, 6), (Style.ClassJoke, 5), (Style.Decorated, 5), (Style.Stretched, 4),
    };

    /// <summary>
    /// The word lists below are sized against this limit. A class joke is at most a six-letter
    /// adjective plus a twelve-letter class, 6 + 12 = 18. A decorated name is at most 2 + 7 + 7 + 2
    /// = 18 letters.
    /// </summary>
    public const int MaxLength = 18;

    // Chat words that would read as a line of chat rather than a name.
    internal const string WordList = "afk brb lol rofl lmao omg wtf gg gj ty thx np plz pls ok okay yes no hi hey hello bye cya "
        + "lfg lfm pst wts wtb inc oom heal heals rez buff buffs help noob newb nub oops sorry thanks haha hehe kk nvm idk "
        + "imo btw hmm ugh woot";

    /// <summary>
    /// Has no initializer, so it is null until something assigns it.
    /// </summary>
    static HashSet<string>? _words;

    /// <summary>
    /// None of these names is in FirstNameWords, so the first-name style's refusal never removes
    /// one of them.
    /// </summary>
    static readonly string[] MaleFirstNames = {
        "Jason", "Brian", "Kevin", "Eric", "Jeff", "Steve", "Scott", "Derek", "Travis", "Dustin", "Justin", "Ryan",
        "Matt", "Dave", "Greg", "Kyle", "Shane", "Tony", "Jeremy", "Adam", "Brandon", "Corey", "Nathan", "Troy", "Chris",
    };

    /// <summary>
    /// As with the male list, no name here appears in FirstNameWords.
    /// </summary>
    static readonly string[] FemaleFirstNames = {
        "Jessica", "Jennifer", "Amanda", "Heather", "Tiffany", "Melissa", "Nicole", "Stacy", "Tara", "Becky", "Kim",
        "Lisa", "Sarah", "Megan", "Kelly", "Erin", "Carrie", "Shannon", "Kristen", "Angela", "Wendy", "Tina", "Jenny",
        "Michelle", "Rachel",
    };

    // First names that are also plain words; the first-name style refuses them.
    internal static readonly HashSet<string> FirstNameWords = new(StringComparer.OrdinalIgnoreCase) {
        "Amber", "Crystal", "Brandy", "Candy", "Ginger", "Holly", "Dawn", "Faith", "Hope", "Joy", "Grace", "Rose",
        "Ruby", "Summer", "Misty", "Sandy", "Bill", "Bob", "Rob", "Will", "Mark", "Jack", "Frank", "Pat", "Art",
        "Rich", "Nick", "Sue", "Chuck", "Hunter", "Chase", "Rusty", "Josh", "Chad", "Drew", "Gene",
    };

    /// <summary>
    /// These shared onsets serve any realm; RealmOnsets adds onsets for one realm only.
    /// </summary>
    static readonly string[] Onsets = {
        "Al", "Bal", "Bel", "Cal", "Cor", "Dar", "Del", "El", "Fal", "Gal", "Gor", "Hal", "Is", "Jor", "Kal", "Kor",
        "Lor", "Mal", "Mor", "Nal", "Or", "Ral", "Sar", "Tal", "Thal", "Tor", "Val", "Var", "Zan", "Ar", "Ber", "Dre",
        "Ka", "Le", "Ma", "Sa", "Ta", "Ri",
    };

    /// <summary>
    /// Has keys for realms 1, 2 and 3 only, the same keys as Races.
    /// </summary>
    static readonly Dictionary<int, string[]> RealmOnsets = new() {
        [1] = new[] { "Ald", "Ed", "Gar", "Wil", "Per", "Tris", "Bed", "Cad" },
        [2] = new[] { "Sig", "Thor", "Bjor", "Rag", "Ulf", "Grim", "Sven", "Hrol", "Ing" },
        [3] = new[] { "Aed", "Bri", "Con", "Dun", "Fin", "Lir", "Mael", "Nia", "Ron" },
    };

    /// <summary>
    /// "a" and "e" appear twice. If the seven entries are picked evenly, each of those two comes up
    /// 2 times in 7, against 1 in 7 for the others.
    /// </summary>
    static readonly string[] Vowels = { "a", "e", "i", "o", "u", "a", "e" };

    /// <summary>
    /// Mixes single consonants with two-letter clusters, so a middle adds one or two letters to a
    /// name.
    /// </summary>
    static readonly string[] Middles = { "l", "r", "n", "d", "th", "v", "m", "s", "nd", "rn", "ld", "dr", "g", "k", "st" };

    /// <summary>
    /// Male endings; FemaleEnds below is the female counterpart.
    /// </summary>
    static readonly string[] MaleEnds = {
        "or", "an", "as", "us", "ric", "dor", "wyn", "ath", "rim", "gar", "mir", "rak", "en", "on", "thas", "ros",
        "dan", "dil",
    };

    static readonly string[] FemaleEnds = {
        "a", "ia", "wen", "elle", "ara", "is", "ith", "yn", "anna", "ria", "ra", "la", "ys", "ena", "iel",
    };

    /// <summary>
    /// Each entry pairs with one from CompoundSecond, and both lists have 22 entries. The longest
    /// pairing, "Thunder" with "walker", makes "Thunderwalker", 13 letters, under MaxLength.
    /// </summary>
    static readonly string[] CompoundFirst = {
        "Shadow", "Storm", "Iron", "Dark", "Blood", "Frost", "Night", "Fire", "Stone", "Wolf", "Raven", "Grim",
        "Moon", "Star", "Thunder", "Silver", "Black", "Steel", "Oak", "Ash", "Dawn", "Swift",
    };

    static readonly string[] CompoundSecond = {
        "blade", "heart", "fist", "bane", "fang", "walker", "shield", "hammer", "song", "ward", "born", "mane",
        "claw", "helm", "brand", "thorn", "runner", "bow", "staff", "rider", "strike", "shade",
    };

    /// <summary>
    /// Complete names, already capitalised, that need no other part.
    /// </summary>
    static readonly string[] Jokes = {
        "Healbot", "Buffbot", "Notahealer", "Ihealyou", "Lagmonster", "Pewpew", "Nerfbat", "Gankme", "Ihatelag",
        "Tankyou", "Freeheals", "Nopants", "Deadagain", "Corpserun", "Imonfire", "Sheepdip",
    };

    /// <summary>
    /// A prefix and a noun together are at most 14 letters, for example "Captain" with "waffles".
    /// </summary>
    static readonly string[] JokePrefixes = {
        "Sir", "Mister", "Lord", "Captain", "Doctor", "Uncle", "Big", "Lil", "King", "Lady", "Madame", "Baron",
    };

    static readonly string[] JokeNouns = {
        "lag", "noob", "pants", "cheese", "bacon", "waffles", "pie", "toast", "llama", "nerf", "potato", "muffin",
        "pudding", "nachos", "turnip", "buffs",
    };

    /// <summary>
    /// Capitalised third-person verbs, at most six letters long ("Whines").
    /// </summary>
    static readonly string[] AlotVerbs = {
        "Heals", "Dies", "Lags", "Camps", "Whines", "Buffs", "Roots", "Tanks", "Sits", "Runs", "Kites", "Sleeps",
        "Fails", "Loots",
    };

    // Single words only: ClassJoke lower-cases them and uses them whole.
    static readonly Dictionary<int, string[]> Races = new() {
        [1] = new[] { "Briton", "Saxon", "Human", "Ogre" },
        [2] = new[] { "Norse", "Troll", "Dwarf", "Kobold" },
        [3] = new[] { "Celt", "Elf", "Firbolg", "Sidhe" },
    };

    // At most six letters, so the longest class name (twelve letters) still fits MaxLength.
    static readonly string[] ClassJokeAdjectives = {
        "Lil", "Uber", "Mad", "Fat", "Angry", "Drunk", "Lazy", "Evil", "Tiny", "Grumpy", "Mighty", "Sneaky",
    };

    /// <summary>
    /// Suffixes for class jokes; the longest is "tastic", six letters.
    /// </summary>
    static readonly string[] ClassJokeSuffixes = { "bot", "dude", "man", "zilla", "tastic", "pants", "king", "boy" };

    // At most seven letters, so two of them inside "Xx" and "xX" still fit MaxLength.
    static readonly string[] DecoratedWords = {
        "Dark", "Shadow", "Death", "Blood", "Angel", "Killer", "Slayer", "Demon", "Dragon", "Sniper", "Storm",
        "Reaper", "Venom", "Soul", "Fury", "Frost", "Raven", "Chaos",
    };

    /// <summary>
    /// "Sniper" and "Slayer" are also in DecoratedWords. The longest entry here is "Assassin",
    /// eight letters.
    /// </summary>
    static readonly string[] GamerWords = {
        "Pwnage", "Fragger", "Sniper", "Camper", "Ganker", "Killa", "Zerg", "Hax", "Gamer", "Tank", "Leet",
        "Slayer", "Assassin", "Raider", "Ninja", "Playa", "Dude",
    };

    // Lower-case letters to digits only, so a leet name passes the numbered style's rules.
    static readonly Dictionary<char, char> Leet = new() {
        ['a'] = '4', ['e'] = '3', ['i'] = '1', ['o'] = '0', ['s'] = '5', ['t'] = '7',
    };

    /// <summary>
    /// Kept as strings so that "00" to "03" keep their leading zero. The years 2001 to 2003 fall
    /// inside the era named at the top of this file.
    /// </summary>
    static readonly string[] Numbers = {
        "1", "2", "3", "7", "9", "11", "12", "13", "21", "22", "23", "77", "99", "101", "00", "01", "02", "03", "82",
        "83", "84", "85", "86", "87", "2001", "2002", "2003",
    };

    // Numbers with a crude or hateful meaning; none of them is in Numbers.
    internal static readonly string[] BadNumbers = { "69", "420", "666", "1337", "88", "1488", "187", "911", "6969" };

    // Words from after the era. "lol" is only refused at the end of a name (LooksAnachronistic).
    internal static readonly string[] Anachronisms = {
        "lol", "yolo", "swag", "selfie", "tweet", "hashtag", "emoji", "vape", "on fleek", "leeroy", "chuck norris",
        "roflcopter", "rick roll", "facebook", "youtube", "iphone", "noscope", "epic fail", "stonks", "rekt",
    };

    /// <summary>
    /// Six lists, one for each realm from 1 to 3 and each sex. The longest name, "Guinevere", has
    /// nine letters.
    /// </summary>
    static readonly Dictionary<(int Realm, bool Female), string[]> LoreNameLists = new() {
        [(1, false)] = new[] {
            "Arthur", "Lancelot", "Gawain", "Percival", "Galahad", "Tristan", "Bedivere", "Kay", "Merlin", "Mordred",
            "Gareth", "Uther", "Bors", "Lamorak",
        },
        [(1, true)] = new[] {
            "Guinevere", "Morgana", "Elaine", "Isolde", "Nimue", "Enid", "Lynette", "Igraine", "Morgause", "Vivien",
            "Ragnelle", "Laudine",
        },
        [(2, false)] = new[] {
            "Odin", "Thor", "Tyr", "Loki", "Baldur", "Heimdall", "Sigurd", "Ragnar", "Bjorn", "Ivar", "Frey", "Vidar",
            "Ullr", "Bragi",
        },
        [(2, true)] = new[] {
            "Freya", "Frigg", "Sif", "Idunn", "Skadi", "Brynhild", "Gudrun", "Sigrid", "Astrid", "Hilda", "Gerd", "Nanna",
        },
        [(3, false)] = new[] {
            "Fionn", "Oisin", "Diarmuid", "Lugh", "Nuada", "Bran", "Conall", "Fergus", "Cormac", "Dagda", "Ogma", "Oscar",
        },
        [(3, true)] = new[] {
            "Brigid", "Niamh", "Grainne", "Deirdre", "Etain", "Aoife", "Maeve", "Scathach", "Emer", "Fand", "Boann",
            "Cliodhna",
        },
    };
}
