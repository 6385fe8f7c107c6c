/*
 * Loads a language's translation table from a JSON file in the app package and looks up strings by
 * key, falling back to the key itself. SetLanguage loads the table first, then raises
 * OnSetLanguage, so listeners that redraw already see the new strings. The L extension methods are
 * shorthand for Get.
 */
using Newtonsoft.Json;
using SoundManager.Model;

namespace SoundManager;
public static class LocalizationSystem
{
    public static LanguageType currentLanguage { get; private set; }
    public static LocalizationConfig localizationConfig { get; private set; }
    public static event Action<LanguageType> OnSetLanguage;
    public static void SetLanguage(LanguageType languageType)
    {
        localizationConfig = LoadConfig(languageType);
        OnSetLanguage?.Invoke(languageType);
    }
    public static LocalizationConfig LoadConfig(LanguageType languageType)
    {
        // The language is recorded even if loading then fails, and a failed load yields an empty
        // table, so Get returns every key unchanged.
        currentLanguage = languageType;
        if (languageType == LanguageType.None)
        {
            return null;
        }
        else
        {
            try
            {
                // .Result blocks the calling thread until the package file is open.
                using var stream = FileSystem.OpenAppPackageFileAsync($"Configs/{languageType}.txt").Result;
                string str = new StreamReader(stream).ReadToEnd();
                LocalizationConfig config = JsonConvert.DeserializeObject<LocalizationConfig>(str);
                config ??= new LocalizationConfig();
                return config;
            }
            catch (Exception ex)
            {
                Log.Info($"语言配置加载失败,语言:{languageType},原因:{ex.Message}");
                return new();
            }

        }
    }
    public static string Get(string key)
    {
        if (currentLanguage == LanguageType.None || localizationConfig == null)
        {
            return key;
        }
        if (localizationConfig.Configuration == null ||
        !localizationConfig.Configuration.TryGetValue(key, out string res))
        {
            res = key;//如果没找到,或加载失败,返回原内容
        }
        return res;
    }
}

public static class LKeys
{
    public static string L(this string key) => LocalizationSystem.Get(key);
    /// <summary>
    /// The object argument is not used; only the key is looked up.
    /// </summary>
    public static string L(this object obj,string key) => LocalizationSystem.Get(key);
}

public class LocalizationConfig
{
    public Dictionary<string, string> Configuration { get; set; } = [];
}
