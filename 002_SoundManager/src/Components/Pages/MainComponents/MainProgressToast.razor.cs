/*
 * Renders a progress toast: an optional circular percentage ring, a title and, when a file path is
 * given, a shortened path line, followed by the inline stylesheet for those classes. The ring's
 * fill comes from a CSS conic gradient whose stop is the custom property --progress-angle.
 * BuildProgressRingStyle computes that angle from ProgressPercent and sets it inline, overriding
 * the stylesheet's 0deg default. GetDisplayFilePath trims long paths to a fixed width, while the
 * full path stays available as the element's title tooltip.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SoundManager.Components.Pages.MainComponents;

public class MainProgressToast : ComponentBase
{
    private const string StyleMarkup = "<style>\r\n    .progress-toast-window {\r\n        position: relative;\r\n        width: 320px;\r\n        min-height: 220px;\r\n        border-radius: 10px;\r\n        color: white;\r\n        background: rgba(42, 42, 42, 0.82);\r\n        border: 1px solid rgba(88, 88, 88, 0.55);\r\n        backdrop-filter: blur(18px);\r\n        box-shadow: 0 24px 70px rgba(0, 0, 0, 0.42);\r\n        display: flex;\r\n        flex-direction: column;\r\n        justify-content: center;\r\n        align-items: center;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .progress-toast-body {\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        justify-content: center;\r\n        gap: 14px;\r\n        width: 100%;\r\n        padding: 28px 24px 24px;\r\n    }\r\n\r\n    .progress-toast-title {\r\n        font-size: 16px;\r\n        font-weight: 700;\r\n        color: #f1f1f1;\r\n    }\r\n\r\n    .progress-ring {\r\n        --progress-angle: 0deg;\r\n        width: 72px;\r\n        height: 72px;\r\n        border-radius: 50%;\r\n        background:\r\n            radial-gradient(circle at center, rgba(42, 42, 42, 1) 58%, transparent 59%),\r\n            conic-gradient(#99EC8C 0deg, #D4F88D var(--progress-angle), rgba(255, 255, 255, 0.12) var(--progress-angle), rgba(255, 255, 255, 0.12) 360deg);\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n    }\r\n\r\n    .progress-ring-inner {\r\n        width: 56px;\r\n        height: 56px;\r\n        border-radius: 50%;\r\n        background: rgba(22, 22, 22, 0.92);\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        box-shadow: inset 0 0 0 1px rgba(255, 255, 255, 0.06);\r\n    }\r\n\r\n    .progress-ring-value {\r\n        font-size: 15px;\r\n        font-weight: 700;\r\n        color: #f7f9f3;\r\n        font-variant-numeric: tabular-nums;\r\n    }\r\n\r\n    .progress-toast-file {\r\n        width: 100%;\r\n        min-height: 18px;\r\n        color: rgba(255, 255, 255, 0.82);\r\n        font-size: 12px;\r\n        line-height: 18px;\r\n        text-align: center;\r\n        white-space: nowrap;\r\n        overflow: hidden;\r\n        text-overflow: ellipsis;\r\n    }\r\n</style>";

    /// <summary>
    /// This is the default title; like any title passed in, it goes through LKeys.L before display.
    /// </summary>
    [Parameter] public string Title { get; set; } = "导入中";
    [Parameter] public int ProgressPercent { get; set; }
    [Parameter] public bool ShowProgress { get; set; } = true;
    [Parameter] public string CurrentFilePath { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "progress-toast-window");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "progress-toast-body");

        // With ShowProgress false the whole ring is omitted, so sequence numbers 4 to 13 simply do
        // not appear in that render.
        if (ShowProgress)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "progress-ring");
            builder.AddAttribute(6, "aria-hidden", "true");
            builder.AddAttribute(7, "style", BuildProgressRingStyle());

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "progress-ring-inner");

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "progress-ring-value");
            // The label shows ProgressPercent as given, unclamped, while the ring angle is
            // clamped: a value of 120 reads "120%" with a full ring.
            builder.AddContent(12, ProgressPercent);
            builder.AddContent(13, "%");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "progress-toast-title");
        builder.AddContent(16, LKeys.L(Title));
        builder.CloseElement();

        // The path row is left out for null, empty or whitespace paths.
        if (!string.IsNullOrWhiteSpace(CurrentFilePath))
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "progress-toast-file");
            // The tooltip gets the full path while the visible text is the shortened form.
            builder.AddAttribute(19, "title", LKeys.L(CurrentFilePath));
            builder.AddContent(20, LKeys.L(GetDisplayFilePath()));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, "\r\n\r\n");
        builder.AddMarkupContent(22, StyleMarkup);
    }

    private string BuildProgressRingStyle()
    {
        // Clamping to 0..100 and multiplying by 3.6 maps the percent onto 0..360 degrees: -5 gives
        // 0, 25 gives 90, and 150 gives 360.
        var angle = Math.Clamp(ProgressPercent, 0, 100) * 3.6;
        // "0.##" drops trailing zeros, so 33 renders as 118.8deg and 50 as 180deg. The invariant
        // culture keeps the dot that CSS needs whatever the app's culture.
        return FormattableString.Invariant($"--progress-angle: {angle:0.##}deg;");
    }

    private string GetDisplayFilePath()
    {
        if (string.IsNullOrWhiteSpace(CurrentFilePath))
        {
            return string.Empty;
        }

        // Paths of up to 38 characters are shown whole; longer ones keep their start and end
        // around an ellipsis, totalling exactly 38 characters.
        const int maxLength = 38;
        if (CurrentFilePath.Length <= maxLength)
        {
            return CurrentFilePath;
        }

        // (38 - 3) / 2 is 17 by integer division and the tail gets the remaining 18, so a
        // 50-character path becomes its first 17 characters, "...", then its last 18.
        var headLength = (maxLength - "...".Length) / 2;
        var tailLength = maxLength - headLength - "...".Length;
        var head = CurrentFilePath[..headLength];
        var tail = CurrentFilePath[^tailLength..];
        return $"{head}...{tail}";
    }
}
