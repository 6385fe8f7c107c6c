/*
 * Loads the user agreement as an HTML file from the app package and shows it inside a styled,
 * scrollable box. OnInitializedAsync opens the file through OpenAgreementStreamAsync and reads all
 * of it into agreementContent. BuildRenderTree shows a placeholder paragraph while that field is
 * null and the raw HTML once it is set. When the language-specific file cannot be opened, the
 * default agreement file is used instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;
using SoundManager.Model;
using System.IO;

namespace SoundManager.Components.Pages
{
    [Route("/Agreements")]
    public class Agreements : ComponentBase
    {
        private const string PageStyle = "<style>\r\n    html,\r\n    body {\r\n        margin: 0;\r\n        padding: 0;\r\n        background-color: #272727;\r\n        height: 100%;\r\n    }\r\n\r\n    .login-page {\r\n        overflow: hidden;\r\n        height: 100vh;\r\n    }\r\n\r\n    .login-container {\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        min-height: 100vh;\r\n        background-color: #272727;\r\n        padding: 24px;\r\n    }\r\n\r\n    .title {\r\n        font-size: 20px;\r\n        text-align: center;\r\n        color: white;\r\n    }\r\n\r\n    .content-box {\r\n        width: 100%;\r\n        height: 83vh;\r\n        border: 2px dashed #424242;\r\n        border-radius: 10px;\r\n        padding: 16px;\r\n        margin: 0 auto;\r\n        color: white;\r\n        font-size: 14px;\r\n        box-sizing: border-box;\r\n        overflow: auto;\r\n    }\r\n</style>";

        /// <summary>
        /// Null means the file has not been read yet, so the placeholder is shown; a failed load
        /// also fills it, with error text.
        /// </summary>
        private string? agreementContent;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "login-page");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "login-container");
            // Blocks the browser's default wheel handling on the container; scrolling still
            // happens inside the content box through its overflow setting.
            builder.AddEventPreventDefaultAttribute(4, "onwheel", true);

            builder.OpenElement(5, "h1");
            builder.AddAttribute(6, "class", "title");
            builder.AddContent(7, LKeys.L("用户协议"));
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n        ");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "content-box");
            if (agreementContent != null)
            {
                // MarkupString makes the text render as raw HTML rather than escaped text, so the
                // agreement file's tags take effect.
                builder.AddContent(11, new MarkupString(agreementContent));
            }
            else
            {
                builder.OpenElement(12, "p");
                builder.AddContent(13, LKeys.L("正在加载..."));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n\r\n");
            // The style block is written after the page markup as a literal string on every
            // render.
            builder.AddMarkupContent(15, PageStyle);
        }

        /// <summary>
        /// Once this awaited work finishes, the component renders again, so the loaded text
        /// replaces the placeholder.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                using var stream = await OpenAgreementStreamAsync();
                using var reader = new StreamReader(stream);
                agreementContent = await reader.ReadToEndAsync();
            }
            catch (Exception e)
            {
                // Any failure, including failure of the fallback file, becomes visible text in the
                // content box instead of an unhandled exception.
                agreementContent = LKeys.L("加载用户协议失败") + ": " + e.Message;
            }
        }

        private static async Task<Stream> OpenAgreementStreamAsync()
        {
            // EN and JPY have their own files; every other language, including the default one,
            // uses the unsuffixed file.
            string path = LocalizationSystem.currentLanguage switch
            {
                LanguageType.EN => "Policy/agreement.EN.html",
                LanguageType.JPY => "Policy/agreement.JPY.html",
                _ => "Policy/agreement.html"
            };

            // If the language-specific file cannot be opened, the default file is tried once; an
            // exception from that second attempt goes to the caller.
            try
            {
                return await FileSystem.OpenAppPackageFileAsync(path);
            }
            catch
            {
                return await FileSystem.OpenAppPackageFileAsync("Policy/agreement.html");
            }
        }
    }
}
