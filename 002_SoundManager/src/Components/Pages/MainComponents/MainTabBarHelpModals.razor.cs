/*
 * Renders up to three overlay dialogs: a two-column keyboard shortcut table, a search tips card,
 * and a version and contact panel. Each dialog appears only while its boolean parameter from the
 * parent is true. The component keeps no state of its own, so opening and closing depend on the
 * parent. The parent receives close and link clicks through EventCallback parameters and must flip
 * the flags itself. BuildRenderTree wraps each dialog in its own region, so the helper methods can
 * restart sequence numbers at zero without clashing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SoundManager.Model;


namespace SoundManager.Components.Pages.MainComponents;

public class MainTabBarHelpModals : ComponentBase
{
    /// <summary>
    /// The three flags are checked independently, so if more than one is true, each matching dialog
    /// is rendered in turn in the same tree.
    /// </summary>
    [Parameter] public bool ShowShortcutModal { get; set; }
    [Parameter] public bool ShowSearchGuideModal { get; set; }
    [Parameter] public bool ShowVersionInfoModal { get; set; }

    /// <summary>
    /// These callbacks only notify the parent; nothing here sets a Show flag to false, so a dialog
    /// stays open unless the handler changes the flag and re-renders.
    /// </summary>
    [Parameter] public EventCallback OnCloseShortcutModal { get; set; }
    [Parameter] public EventCallback OnCloseSearchGuideModal { get; set; }
    [Parameter] public EventCallback OnCloseVersionInfoModal { get; set; }
    [Parameter] public EventCallback OnOpenOfficialWebsite { get; set; }
    [Parameter] public EventCallback OnOpenTiktokWebsite { get; set; }
    [Parameter] public EventCallback OnOpenXiaohongshuWebsite { get; set; }
    [Parameter] public EventCallback OnOpenBilibiliWebsite { get; set; }

    /// <summary>
    /// The string parameters default to empty, so any value the parent omits renders as blank text
    /// rather than null.
    /// </summary>
    [Parameter] public string VersionNumber { get; set; } = string.Empty;
    [Parameter] public string OfficialWebsiteText { get; set; } = string.Empty;
    [Parameter] public string SupportValue { get; set; } = string.Empty;
    [Parameter] public string AboutUsValue { get; set; } = string.Empty;
    [Parameter] public string ContactValue { get; set; } = string.Empty;
  

    /// <summary>
    /// Each entry pairs a label with its key sequence, and a "/" element is a visual divider rather
    /// than a key. List order sets both the display order and where the list splits into two
    /// columns.
    /// </summary>
    private static readonly List<(string Label, string[] Keys)> ShortcutItems = new()
    {
        ("打开快捷键列表", ["Ctrl", "F1"]),
        ("播放/暂停", ["Space"]),
        ("上一音频/下一音频", ["↑", "/", "↓"]),
        ("自动播放", ["Ctrl", "P"]),
        ("Loop开关", ["L"]),
        ("多声道转单声道", ["B"]),
        ("静音管理器", ["M"]),
        ("音量增加10", ["Ctrl", "Shift", "↑"]),
        ("音量减少10", ["Ctrl", "Shift", "↓"]),
        ("指针回到当前音频开头", ["Enter"]),
        ("走带光标向后移动一大格", ["+"]),
        ("走带光标向前移动一大格", ["-"]),
        ("显示/隐藏指针", ["F3"]),
        ("播放历史列表", ["H"]),
        ("翻页", ["PageDown", "/", "PageUp"]),
        ("搜索", ["Ctrl", "F"]),
        ("搜索确认", ["Enter"]),
        ("删除标签", ["Backspace"]),
        ("关闭小窗口", ["Escape"]),
        ("导出音频文件至自定义文件夹", ["Ctrl", "E"]),
        ("音效管理器置顶/取消置顶", ["Shift", "Ctrl", "T"]),
        ("弹窗确认", ["Y"]),
        ("弹窗取消", ["N"])
    };

    /// <summary>
    /// The left column takes the rounded-up half. For the 23 entries, (23 + 1) / 2 = 12 go left and
    /// 11 go right; an even count such as 22 would split 11 and 11.
    /// </summary>
    private IEnumerable<(string Label, string[] Keys)> ShortcutLeftItems => ShortcutItems.Take((ShortcutItems.Count + 1) / 2);
    private IEnumerable<(string Label, string[] Keys)> ShortcutRightItems => ShortcutItems.Skip((ShortcutItems.Count + 1) / 2);

    /// <summary>
    /// Regions 0, 1 and 2 give each dialog its own sequence-number scope, because all three helpers
    /// start numbering at 0 and would otherwise collide during diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ShowShortcutModal)
        {
            builder.OpenRegion(0);
            RenderShortcutModal(builder);
            builder.CloseRegion();
        }

        if (ShowSearchGuideModal)
        {
            builder.OpenRegion(1);
            RenderSearchGuideModal(builder);
            builder.CloseRegion();
        }

        if (ShowVersionInfoModal)
        {
            builder.OpenRegion(2);
            RenderVersionInfoModal(builder);
            builder.CloseRegion();
        }
    }

    private void RenderShortcutModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tabBarModalOverlay");
        // Clicking the backdrop closes the dialog; the parent's parameterless callback is wrapped
        // as a MouseEventArgs callback to match the onclick event.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseShortcutModal));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tabBarModal tabBarModal--shortcut");
        // Stopping propagation on the inner panel keeps clicks inside the dialog from bubbling to
        // the overlay, which would otherwise close it.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenRegion(6);
        RenderModalHeader(builder, "快捷键", OnCloseShortcutModal);
        builder.CloseRegion();

        // These whitespace markup frames only add text nodes between elements to match Razor-style
        // layout; they carry no behaviour.
        builder.AddMarkupContent(7, "\r\n            ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "shortcutGrid");

        // RenderShortcutColumn reuses sequence numbers 0 to 13, so each column call needs its own
        // region to keep the left and right frames distinct.
        builder.OpenRegion(10);
        RenderShortcutColumn(builder, ShortcutLeftItems);
        builder.CloseRegion();

        builder.AddMarkupContent(11, "\r\n                ");

        builder.OpenRegion(12);
        RenderShortcutColumn(builder, ShortcutRightItems);
        builder.CloseRegion();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderShortcutColumn(RenderTreeBuilder builder, IEnumerable<(string Label, string[] Keys)> items)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shortcutColumn");

        // Every row reuses the same sequence numbers and has no key, so the diff matches rows by
        // position; this works because ShortcutItems never changes at runtime.
        foreach (var (label, keys) in items)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "shortcutRow");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "shortcutLabel");
            builder.AddContent(6, LKeys.L(label));
            builder.CloseElement();

            builder.AddMarkupContent(7, "\r\n                            ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "shortcutKeys");
            foreach (var key in keys)
            {
                // A "/" entry becomes a plain divider span, so ["↑", "/", "↓"] renders as two key
                // badges with a slash between them.
                if (key == "/")
                {
                    builder.AddMarkupContent(10, "<span class=\"keyDivider\">/</span>");
                }
                else
                {
                    builder.OpenElement(11, "span");
                    // Only a "Ctrl" key on Mac Catalyst gets the extra command modifier class;
                    // every other key gets just the base badge class.
                    builder.AddAttribute(12, "class", "keyBadge " + (IsCommandKey(key) ? "keyBadge--command" : ""));
                    // The displayed text can differ from the stored key, because FormatShortcutKey
                    // swaps "Ctrl" for the command symbol on Mac Catalyst.
                    builder.AddContent(13, FormatShortcutKey(key));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderSearchGuideModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tabBarModalOverlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseSearchGuideModal));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tabBarModal tabBarModal--searchGuide");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenRegion(6);
        RenderModalHeader(builder, "搜索指引", OnCloseSearchGuideModal);
        builder.CloseRegion();

        builder.AddMarkupContent(7, "\r\n            ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "searchGuideCard");

        builder.OpenElement(10, "p");
        // Both guide paragraphs pass their whole sentence through LKeys.L, so that text is what
        // LKeys.L receives.
        builder.AddContent(11, LKeys.L("在进行搜索时，首先确定你要查找的具体内容，使用相关的关键词来缩小范围，避免过于广泛。"));
        builder.CloseElement();

        builder.AddMarkupContent(12, "\r\n                ");

        builder.OpenElement(13, "p");
        builder.AddContent(14, LKeys.L("可以尝试组合不同的词汇来优化结果，必要时利用引号将短语或具体词组固定。根据需求选择合适的搜索引擎或数据库，并使用筛选选项来进一步细化搜索。"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderVersionInfoModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tabBarModalOverlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseVersionInfoModal));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tabBarModal tabBarModal--versionInfo");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // This header is built inline instead of through RenderModalHeader because its title block
        // also holds a subtitle with the version number.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "tabBarModalHeader");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "tabBarModalTitle");
        builder.AddContent(11, LKeys.L("版本信息"));
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n                    ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "versionSubtitle");
        builder.AddContent(15, LKeys.L("版本号"));
        // The label, the ": " separator and VersionNumber are separate text frames, so an empty
        // VersionNumber leaves just the label and colon.
        builder.AddContent(16, ": ");
        builder.AddContent(17, VersionNumber);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n                ");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "tabBarModalClose");
        // This close button and the overlay click both invoke OnCloseVersionInfoModal, so either
        // one asks the parent to close the dialog.
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseVersionInfoModal));
        builder.AddMarkupContent(22, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(23, "\r\n            ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "versionList");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "versionItem");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "versionLabel");
        builder.AddContent(30, LKeys.L("官网地址"));
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n                    ");
        // The website entry is a button with type="button", and its action lives entirely in the
        // parent callback. The component holds no address and only shows OfficialWebsiteText as
        // the label.
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "versionValue versionLink");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenOfficialWebsite));
        builder.AddContent(36, OfficialWebsiteText);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(37, "\r\n                ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "versionItem");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "versionLabel");
        builder.AddContent(42, LKeys.L("客服支持"));
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n                    ");
        // SupportValue is shown as plain text with no click handling, unlike the website and
        // contact entries.
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "versionValue");
        builder.AddContent(46, SupportValue);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(47, "\r\n                ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "versionItem");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "versionLabel");
        builder.AddContent(52, LKeys.L("联系方式"));
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n                    ");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "versionContactLinks");

        // Each RenderContactLink call numbers its frames from 0 to 6, so every call is wrapped in
        // its own region to keep the three buttons apart.
        builder.OpenRegion(56);
        RenderContactLink(builder, "tiktok", "抖音", OnOpenTiktokWebsite);
        builder.CloseRegion();

        builder.AddMarkupContent(57, "\r\n                        ");

        builder.OpenRegion(58);
        RenderContactLink(builder, "xiaohongshu", "小红书", OnOpenXiaohongshuWebsite);
        builder.CloseRegion();

        builder.AddMarkupContent(59, "\r\n                        ");

        builder.OpenRegion(60);
        RenderContactLink(builder, "bilibili", "哔哩哔哩", OnOpenBilibiliWebsite);
        builder.CloseRegion();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This header is shared by the shortcut and search dialogs, and titleKey goes through LKeys.L
    /// before display. Callers must wrap it in a region because its sequence numbers start at 0.
    /// </summary>
    private void RenderModalHeader(RenderTreeBuilder builder, string titleKey, EventCallback onClose)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tabBarModalHeader");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tabBarModalTitle");
        builder.AddContent(4, LKeys.L(titleKey));
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n                ");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "tabBarModalClose");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClose));
        builder.AddMarkupContent(9, "×");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The modifier becomes a class suffix: "tiktok" yields "versionContactLink
    /// versionContactLink--tiktok". The icon span is empty and aria-hidden, so the localized label
    /// in aria-label and data-tooltip is the button's only text name.
    /// </summary>
    private void RenderContactLink(RenderTreeBuilder builder, string modifier, string labelKey, EventCallback onClick)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "versionContactLink versionContactLink--" + modifier);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "data-tooltip", LKeys.L(labelKey));
        builder.AddAttribute(4, "aria-label", LKeys.L(labelKey));
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddMarkupContent(6, "<span class=\"versionContactIcon\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Returns "⌘" only for "Ctrl" on Mac Catalyst and otherwise returns the key unchanged; for
    /// example "Shift" always stays "Shift".
    /// </summary>
    private static string FormatShortcutKey(string key)
    {
        if (IsCommandKey(key))
        {
            return "⌘";
        }

        return key;
    }

    private static bool IsCommandKey(string key)
    {
        // The operating system check runs on every call, and the ordinal comparison means only the
        // exact string "Ctrl" matches, so "ctrl" would not.
        return OperatingSystem.IsMacCatalyst() && string.Equals(key, "Ctrl", StringComparison.Ordinal);
    }
}
