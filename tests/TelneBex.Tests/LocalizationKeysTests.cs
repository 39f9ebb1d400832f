using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace TelneBex.Tests;

public class LocalizationKeysTests
{
    // Get(...) without nested parentheses: every string literal inside counts, so
    // Get(flag ? "On" : "Off") yields both keys.
    private static readonly Regex GetCall = new(@"\bGet\(([^()]*)\)");
    /// <summary>
    /// Only word-character literals count as keys. Strings with spaces or punctuation are ignored.
    /// </summary>
    private static readonly Regex Literal = new("\"(\\w+)\"");
    /// <summary>
    /// Keys also come from AccountException("Key") calls and Loc_Key identifiers.
    /// </summary>
    private static readonly Regex Direct = new(@"\bAccountException\(\s*""(\w+)""|\bLoc_(\w+)");

    [Fact]
    public void EveryKeyUsedInSrcStandsInBothLanguageFiles()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it finds src/TelneBex.csproj.
        while (!File.Exists(Path.Combine(dir.FullName, "src", "TelneBex.csproj")))
            dir = dir.Parent ?? throw new InvalidOperationException("repo root not found");
        var src = Path.Combine(dir.FullName, "src");

        var used = new SortedSet<string>();
        // The obj and bin folders are skipped so generated files add no keys.
        var files = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml"))
                && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));
        foreach (var text in files.Select(File.ReadAllText))
        {
            foreach (Match call in GetCall.Matches(text))
                foreach (Match lit in Literal.Matches(call.Groups[1].Value))
                    used.Add(lit.Groups[1].Value);
            foreach (Match m in Direct.Matches(text))
                used.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        }
        // An empty set would mean the patterns stopped matching, and the check below would then
        // pass without testing anything.
        Assert.NotEmpty(used);

        var ru = Load(Path.Combine(src, "Languages", "ru.json"));
        var en = Load(Path.Combine(src, "Languages", "en.json"));
        var missing = used.Where(k => !ru.Contains(k) || !en.Contains(k)).ToList();
        Assert.True(missing.Count == 0, "Missing in ru.json or en.json: " + string.Join(", ", missing));
        // Both language files must hold the same keys, including keys no code uses.
        Assert.True(ru.SetEquals(en), "ru/en differ: " + string.Join(", ", ru.Except(en).Concat(en.Except(ru))));
    }

    private static HashSet<string> Load(string path) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!.Keys.ToHashSet();
}
