using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Protocol;

namespace SoundManager.Tests;

[Collection("app")]
public partial class LanguageTests
{
    [GeneratedRegex("""(?:LKeys\.L\(|\.L\(|\bL\()"((?:[^"\\]|\\.)*)"|"((?:[^"\\]|\\.)*)"\.L\(\)""")]
    private static partial Regex KeyUse();

    private static string SourceRoot([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "002_SoundManager", "src"));

    /// <summary>Every literal key the sources pass to LKeys.L / .L(), doc comments left out.</summary>
    private static HashSet<string> SourceKeys() =>
        Directory.EnumerateFiles(SourceRoot(), "*.*", SearchOption.AllDirectories)
            .Where(file => file.EndsWith(".cs") || file.EndsWith(".razor"))
            .SelectMany(File.ReadLines)
            .Where(line => !line.TrimStart().StartsWith("///"))
            .SelectMany(line => KeyUse().Matches(line))
            .Select(match => Regex.Unescape(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value))
            .ToHashSet();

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
            Assert.DoesNotContain(keys, key => !config.ContainsKey(key));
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
