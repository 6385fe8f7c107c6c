using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Protocol;

namespace SoundManager.Tests;

[Collection("app")]
public class LanguageTests
{
    private const string Literal = @"(?<!\$)""(?:[^""\\]|\\.)*""";
    private const string Name = @"[A-Za-z_]\w*";

    private static string SourceRoot([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "002_SoundManager", "src"));

    /// <summary>
    /// Every key the sources hand to LKeys.L / .L(): a literal written in the call, or a literal
    /// given to a name whose value an L call reads, directly or through other names (a field, a
    /// property, a parameter, the tuple element a loop takes apart). Member names hold across
    /// files, lower-case names (locals, parameters) within their own file. Comments and logging
    /// lines are left out: a string that is only logged is no key.
    /// </summary>
    private static HashSet<string> SourceKeys()
    {
        var files = Directory.EnumerateFiles(SourceRoot(), "*.*", SearchOption.AllDirectories)
            .Where(file => file.EndsWith(".cs") || file.EndsWith(".razor"))
            .ToDictionary(file => file, file => File.ReadLines(file)
                .Where(line => !line.TrimStart().StartsWith("//") && !Regex.IsMatch(line, @"\b(Log|Logger|WaveformDiagnosticLog|Console)\.\w+\("))
                .ToList());
        string Scoped(string file, string name) => char.IsLower(name[0]) ? file + ":" + name : name;
        // The name a value reads: the last member of a plain a.b.C, ahead of any ??, "is" or ?:.
        string? Reads(string file, string value)
        {
            var head = Regex.Replace(value, Literal, "").Split("??")[0].Split(" is ")[0].Split('?')[0];
            var match = Regex.Match(head, $@"^\s*(?:{Name}\.)*({Name})\s*$");
            return match.Success ? Scoped(file, match.Groups[1].Value) : null;
        }

        var parameters = new Dictionary<string, (string File, string[] Names)>();
        foreach (var file in files.Keys)
        {
            foreach (Match declaration in Regex.Matches(File.ReadAllText(file), $@"\b({Name})\s*\(([^()]*)\)\s*(?:=>|\{{|\r?\n)"))
            {
                var declared = Arguments(declaration.Groups[2].Value).Select(p => p.Split('=')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();
                if (declared.All(p => p.Length >= 2))
                    parameters.TryAdd(declaration.Groups[1].Value, (file, declared.Select(p => p[^1]).ToArray()));
            }
        }

        var shown = new HashSet<string>();
        var keys = new HashSet<string>();
        var given = new List<(string Name, string File, string Value)>();
        foreach (var (file, lines) in files)
        {
            string? takenApart = null;
            foreach (var line in lines)
            {
                foreach (Match call in Regex.Matches(line, @"\bL\((.*?)\)(?=[;,)\s]|$)"))
                {
                    keys.UnionWith(Regex.Matches(call.Groups[1].Value, Literal).Select(literal => literal.Value));
                    if (Reads(file, call.Groups[1].Value) is { } read)
                        shown.Add(read);
                }
                keys.UnionWith(Regex.Matches(line, Literal + @"(?=\.L\(\))").Select(literal => literal.Value));
                if (Regex.Match(line, $@"foreach\s*\(\s*var\s*\(\s*({Name})") is { Success: true } loop)
                    takenApart = loop.Groups[1].Value;
                // name = value (assignments, initializers, defaults), name: value, nameof(T.Name), value
                foreach (Match set in Regex.Matches(line, $@"({Name})\s*(?:\{{[^{{}}]*\}}\s*)?(?<![=!<>+\-*/])=(?![=>])\s*(.+?)\s*[;,]?\s*$|({Name}):\s*({Literal})|nameof\((?:{Name}\.)*({Name})\)\s*,\s*(.+)\);"))
                {
                    var (name, value) = set.Groups[1].Success ? (set.Groups[1].Value, set.Groups[2].Value)
                        : set.Groups[3].Success ? (set.Groups[3].Value, set.Groups[4].Value) : (set.Groups[5].Value, set.Groups[6].Value);
                    given.Add((Scoped(file, name), file, value));
                }
                // the arguments of a call, given to the parameters it declares
                foreach (Match call in Regex.Matches(line, $@"\b({Name})\(([^()]*)\)"))
                {
                    if (parameters.TryGetValue(call.Groups[1].Value, out var callee))
                        given.AddRange(callee.Names.Zip(Arguments(call.Groups[2].Value), (parameter, argument) => (Scoped(callee.File, parameter), file, argument)));
                }
            }
            // the first element of each tuple written on a line of its own, in a file whose loop takes them apart
            if (takenApart != null)
            {
                foreach (var line in lines)
                {
                    if (Regex.Match(line, $@"^\s*\(({Literal})\s*,") is { Success: true } tuple)
                        given.Add((Scoped(file, takenApart), file, tuple.Groups[1].Value));
                }
            }
        }

        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var (name, file, value) in given.Where(g => shown.Contains(g.Name)))
            {
                if (Reads(file, value) is { } read)
                    grew |= shown.Add(read);
            }
        }
        keys.UnionWith(given.Where(g => shown.Contains(g.Name)).SelectMany(g => Regex.Matches(g.Value, Literal).Select(literal => literal.Value)));
        return keys.Select(key => Regex.Unescape(key[1..^1])).Where(key => Regex.IsMatch(key, @"\p{IsCJKUnifiedIdeographs}")).ToHashSet();
    }

    /// <summary>The comma-separated parts of an argument or parameter list, nesting and strings kept whole.</summary>
    private static IEnumerable<string> Arguments(string list)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < list.Length; i++)
        {
            if (list[i] == '"' && Regex.Match(list[i..], "^" + Literal) is { Success: true } literal)
                i += literal.Length - 1;
            else if ("([{".Contains(list[i]))
                depth++;
            else if (")]}".Contains(list[i]))
                depth--;
            else if (list[i] == ',' && depth == 0)
            {
                parts.Add(list[start..i].Trim());
                start = i + 1;
            }
        }
        parts.Add(list[start..].Trim());
        return parts;
    }

    private static Dictionary<string, string> Config(LanguageType language) =>
        JsonConvert.DeserializeObject<LocalizationConfig>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", "Configs", $"{language}.txt")))!.Configuration;

    [Fact]
    public void EveryKeyInTheSourcesHasAnEnglishAndAJapaneseText()
    {
        var keys = SourceKeys();
        Assert.True(keys.Count > 100);
        foreach (var language in new[] { LanguageType.EN, LanguageType.JPY })
        {
            var config = Config(language);
            Assert.Empty(keys.Where(key => !config.ContainsKey(key)).Order());
            Assert.DoesNotContain(config.Values, string.IsNullOrWhiteSpace);
        }
        Assert.Empty(Config(LanguageType.CN));
    }

    [Fact]
    public void TheLanguageSwitchChangesTheTextsAndNoneShowsTheKeys()
    {
        _ = TestApp.Instance;
        var before = LocalizationSystem.currentLanguage;
        try
        {
            LocalizationSystem.SetLanguage(LanguageType.EN);
            Assert.Equal("Sign in", "登录".L());
            Assert.Equal("Wrong password", LKeys.L(LoginErrorMessages.GetErrorMessage(LoginErrorType.PasswordIncorrect)));
            LocalizationSystem.SetLanguage(LanguageType.JPY);
            Assert.Equal("ログイン", "登录".L());
            LocalizationSystem.SetLanguage(LanguageType.CN);
            Assert.Equal("登录", "登录".L());
            LocalizationSystem.SetLanguage(LanguageType.None);
            Assert.Equal("登录", "登录".L());
        }
        finally
        {
            LocalizationSystem.SetLanguage(before);
        }
    }
}
