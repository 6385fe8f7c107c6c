/*
 * Maps the current UI culture to one of the app's three language choices, and defines the app
 * state record that carries the chosen language, the main window size and the splitter ratios.
 * Resolution tries exact culture names first and passes any other name to a prefix check.
 */
using System;
using System.Globalization;

namespace SoundManager.Model
{
    public static class LanguageTypeResolver
    {
        public static LanguageType ResolveFromCurrentCulture()
        {
            var cultureName = CultureInfo.CurrentUICulture.Name ?? string.Empty;
            // The exact arms compare case-sensitively, so an unlisted name such as "zh-MO" or
            // "fr-FR" falls through to the prefix check.
            return cultureName switch
            {
                "zh-CN" => LanguageType.CN,
                "zh-Hans" => LanguageType.CN,
                "zh-Hans-CN" => LanguageType.CN,
                "zh-SG" => LanguageType.CN,
                "zh-HK" => LanguageType.CN,
                "zh-TW" => LanguageType.CN,
                "en-US" => LanguageType.EN,
                "en-GB" => LanguageType.EN,
                "en" => LanguageType.EN,
                "ja-JP" => LanguageType.JPY,
                "ja" => LanguageType.JPY,
                _ => ResolveByLanguagePrefix(cultureName)
            };
        }

        /// <summary>
        /// Ignores case, so "ZH-mo" gives CN, and any name not starting with zh or ja, such as
        /// "fr-FR", gives EN.
        /// </summary>
        private static LanguageType ResolveByLanguagePrefix(string cultureName)
        {
            if (cultureName.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                return LanguageType.CN;
            }

            if (cultureName.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
            {
                return LanguageType.JPY;
            }

            return LanguageType.EN;
        }
    }

    public class AppState
    {
        public int Id { get; set; }
        public LanguageType LanguageType { get; set; }
        public double MainWindowWidth { get; set; }
        public double MainWindowHeight { get; set; }
        public double SplitTopRatio { get; set; }
        public double SplitLeftRatio { get; set; }
    }
}
