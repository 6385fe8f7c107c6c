/*
 * Loads the privacy policy HTML for the current language from the app package when the page
 * initializes and keeps its text in privacyContent; if loading fails, privacyContent instead holds
 * a localized error message followed by the exception message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Storage;
using SoundManager.Model;
using System.Threading.Tasks;

namespace SoundManager.Components.Pages
{
    public partial class Privacy : ComponentBase
    {
        private string? privacyContent;

        protected override async Task OnInitializedAsync()
        {
            try
            {
                using var stream = await OpenPrivacyStreamAsync();
                using var reader = new System.IO.StreamReader(stream);
                privacyContent = await reader.ReadToEndAsync();
            }
            catch (Exception e)
            {
                privacyContent = LKeys.L("加载隐私条款失败") + ": " + e.Message;
            }
        }

        private static async Task<Stream> OpenPrivacyStreamAsync()
        {
            // EN and JPY map to their suffixed files; every other language uses the unsuffixed
            // default file.
            var filePath = LocalizationSystem.currentLanguage switch
            {
                LanguageType.EN => "Policy/privacy.EN.html",
                LanguageType.JPY => "Policy/privacy.JPY.html",
                _ => "Policy/privacy.html"
            };

            // If the chosen file cannot be opened, the default file is tried; if that also throws,
            // the exception reaches the catch in OnInitializedAsync.
            try
            {
                return await FileSystem.OpenAppPackageFileAsync(filePath);
            }
            catch
            {
                // 如果备选语言没有，则回退到简体中文
                return await FileSystem.OpenAppPackageFileAsync("Policy/privacy.html");
            }
        }
    }
}
