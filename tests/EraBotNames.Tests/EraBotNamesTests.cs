/*
 * Checks EraBotNames in four ways. Generation must give allowed, distinct names for every style in
 * each of realms 1 to 3. Taken and rejected names are skipped, with null once none is left. Reject
 * lists are read from a file. Chat words, anachronisms, bad numbers and first-name words are
 * refused.
 */
using Style = OfflineDaoc.Shared.EraBotNames.Style;

namespace OfflineDaoc.Shared.Tests;

public class EraBotNamesTests
{
    public static TheoryData<Style, int> StylesAndRealms()
    {
        var data = new TheoryData<Style, int>();
        foreach (Style style in Enum.GetValues(typeof(Style)))
            for (int realm = 1; realm <= 3; realm++)
                data.Add(style, realm);
        return data;
    }

    [Theory]
    [MemberData(nameof(StylesAndRealms))]
    public void GenerateGivesAnAllowedNameNotYetTaken(Style style, int realm)
    {
        var taken = new HashSet<string>();
        for (int seed = 0; seed < 20; seed++)
        {
            // The seed varies the boolean flag and whether the class "Cleric" is passed.
            // taken.Contains makes every earlier name count as taken, so each call has to produce
            // a new one.
            string? name = EraBotNames.Generate(style, realm, seed % 2 == 0, seed % 3 == 0 ? null : "Cleric",
                new Random(seed), taken.Contains, null, null);
            Assert.NotNull(name);
            Assert.True(EraBotNames.Allowed(name!, style), name);
            // HashSet.Add returns false for a name already seen, so a repeated name fails here.
            Assert.True(taken.Add(name!), name);
        }
    }

    [Fact]
    public void TakenAndRejectedNamesAreSkippedAndNullComesWhenNothingIsLeft()
    {
        // Only Jason and Brian are free, and Brian is rejected.
        Assert.Equal("Jason", EraBotNames.Generate(Style.FirstName, 1, false, null, new Random(1),
            name => name != "Jason" && name != "Brian", name => name == "Brian", null));

        // When every name reports as taken, Generate runs out and gives null instead of looping
        // forever.
        Assert.Null(EraBotNames.Generate(Style.Invented, 1, false, null, new Random(1), _ => true, null, null));
        // Rejecting every name also gives null, even though the last argument supplies "Ulfrun".
        Assert.Null(EraBotNames.Generate(Style.Lore, 2, true, null, new Random(1), _ => false, _ => true, () => "Ulfrun"));
    }

    [Fact]
    public void LoadRejectedReadsSubstringsAndRegexesAndSkipsCommentsAndBadRegexes()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            // A file that does not exist yet gives null rather than an empty filter.
            Assert.Null(EraBotNames.LoadRejected(path));
            // The "#" line is a comment and the blank line is skipped. "Orc" is trimmed and
            // matched as a substring, text between slashes is a regex, and the unclosed pattern is
            // dropped instead of throwing.
            File.WriteAllLines(path, new[] { "#bob", "", "  Orc  ", "/^gr[a-z]+$/", "/[unclosed/" });
            var rejected = EraBotNames.LoadRejected(path)!;

            Assert.True(rejected("BigORCus"));
            Assert.True(rejected("Grimnar"));
            // "Grimnar" passes a lower-case pattern, so regexes ignore case. "Agrim" fails because
            // the pattern is anchored with ^.
            Assert.False(rejected("Agrim"));
            Assert.False(rejected("#bob"));
            Assert.False(rejected("/[unclosed/"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ListedChatWordsAnachronismsBadNumbersAndWordNamesAreRefused()
    {
        foreach (string word in EraBotNames.WordList.Split(' '))
        {
            Assert.True(EraBotNames.IsChatWord(word.ToUpperInvariant()), word);
            Assert.False(EraBotNames.Allowed(char.ToUpperInvariant(word[0]) + word.Substring(1)), word);
        }
        foreach (string word in EraBotNames.Anachronisms)
            Assert.False(EraBotNames.Allowed("Sir" + word.Replace(" ", "")), word);
        foreach (string number in EraBotNames.BadNumbers)
        {
            Assert.False(EraBotNames.Allowed("Killa" + number, Style.Numbered), number);
            // Appending a digit makes the name allowed again, so a bad number is refused only when
            // it is the whole trailing number.
            Assert.True(EraBotNames.Allowed("Killa" + number + "5", Style.Numbered), number);
        }
        foreach (string name in EraBotNames.FirstNameWords)
            Assert.False(EraBotNames.Allowed(name, Style.FirstName), name);

        Assert.False(EraBotNames.IsChatWord("Gawain"));
        // "lol" is refused only at the end.
        Assert.True(EraBotNames.Allowed("Lolwen"));
        Assert.False(EraBotNames.Allowed("Kilol"));
    }
}
