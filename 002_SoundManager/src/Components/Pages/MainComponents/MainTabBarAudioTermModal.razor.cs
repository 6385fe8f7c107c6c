/*
 * Renders a modal for managing audio terms when ShowAudioTermModal is true, and nothing otherwise.
 * The modal shows a header with a restore-defaults button, a hint element, a hide legend and a
 * close button. Below that is one card per entry of OrderedTerms, each with an eye button that
 * reports the term's Id through OnToggleTermDisabled. Clicking the overlay or the close button
 * raises OnCloseAudioTermModal. After rendering, the component hands the captured grid element to
 * the parent once per showing through OnTermGridReady, tracking that with _termGridReported.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SoundManager.Components.Pages.MainComponents;

public class MainTabBarAudioTermModal : ComponentBase
{
    /// <summary>
    /// Filled by the element reference capture on the grid during render, and read in
    /// OnAfterRenderAsync, when it points at the rendered element.
    /// </summary>
    private ElementReference _termGridRef;
    /// <summary>
    /// True once the current showing's grid has been reported; reset while the modal is hidden.
    /// </summary>
    private bool _termGridReported;

    [Parameter] public bool ShowAudioTermModal { get; set; }
    [Parameter] public EventCallback OnCloseAudioTermModal { get; set; }
    [Parameter] public EventCallback OnRestoreDefaultAudioTerms { get; set; }
    [Parameter] public EventCallback<int> OnToggleTermDisabled { get; set; }
    [Parameter] public EventCallback<ElementReference> OnTermGridReady { get; set; }
    /// <summary>
    /// Defaults to an empty array so a modal shown without terms renders an empty grid.
    /// </summary>
    [Parameter] public IEnumerable<(int Id, string Title, bool Disabled)> OrderedTerms { get; set; } = Array.Empty<(int Id, string Title, bool Disabled)>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!ShowAudioTermModal)
        {
            return;
        }

        // One callback instance serves both the overlay click and the close button.
        var closeCallback = EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseAudioTermModal);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tabBarModalOverlay tabBarModalOverlay--audioTerms");
        builder.AddAttribute(2, "onclick", closeCallback);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tabBarModal tabBarModal--wide");
        // Stopping click and pointerdown propagation at the dialog keeps presses inside it from
        // reaching the overlay, whose click would close the modal.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.AddEventStopPropagationAttribute(6, "onpointerdown", true);

        // Header: title with restore button, swap hint, hidden legend and close button
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "tabBarModalHeader termHeader");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "termHeaderLeft");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "tabBarModalTitle");
        builder.AddContent(13, LKeys.L("音频词条管理"));
        builder.CloseElement();

        builder.AddMarkupContent(14, "\r\n                    ");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "termActionButton");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRestoreDefaultAudioTerms));

        builder.OpenElement(19, "img");
        builder.AddAttribute(20, "src", "images/buttonRefresh.svg");
        builder.AddAttribute(21, "alt", LKeys.L("恢复默认"));
        builder.AddAttribute(22, "draggable", "false");
        builder.CloseElement();

        builder.AddMarkupContent(23, "\r\n                        ");

        builder.OpenElement(24, "span");
        builder.AddContent(25, LKeys.L("恢复默认"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(26, "\r\n                ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "termSwapHint");
        // Both hint texts travel as data attributes, with the idle text rendered as the initial
        // content; this component only ever renders the idle text itself.
        builder.AddAttribute(29, "data-idle-text", LKeys.L("请点击要调整的词条"));
        builder.AddAttribute(30, "data-selected-text", LKeys.L("请点击要插入的位置"));
        builder.AddContent(31, LKeys.L("请点击要调整的词条"));
        builder.CloseElement();

        builder.AddMarkupContent(32, "\r\n                ");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "termHeaderRight");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "termHeaderToggle");

        builder.OpenElement(37, "img");
        builder.AddAttribute(38, "src", "images/buttonHidden.svg");
        builder.AddAttribute(39, "alt", LKeys.L("隐藏"));
        builder.AddAttribute(40, "draggable", "false");
        builder.CloseElement();

        builder.AddMarkupContent(41, "\r\n                        ");

        builder.OpenElement(42, "span");
        builder.AddContent(43, LKeys.L("隐藏"));
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(44, "\r\n                    ");

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "tabBarModalClose");
        builder.AddAttribute(47, "onclick", closeCallback);
        builder.AddMarkupContent(48, "×");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(49, "\r\n            ");

        // Term cards
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "termGrid");
        builder.AddElementReferenceCapture(52, value => _termGridRef = value);

        foreach (var term in OrderedTerms)
        {
            var cardClass = term.Disabled ? "termCard termCard--disabled" : "termCard";

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", cardClass);
            builder.AddAttribute(55, "data-term-id", term.Id);
            // Keying by Id lets the diff match cards by term rather than by position when the
            // order changes; duplicate Ids in OrderedTerms make Blazor throw during rendering.
            builder.SetKey(term.Id);

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "termCardTitle");
            builder.AddContent(58, LKeys.L(term.Title));
            builder.CloseElement();

            builder.AddMarkupContent(59, "\r\n                        ");

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "termCardIcons");

            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "termEyeButton");
            builder.AddAttribute(64, "type", "button");
            // Stopping propagation keeps a click on the eye button from bubbling to the enclosing
            // card.
            builder.AddEventStopPropagationAttribute(65, "onclick", true);
            // The lambda captures this iteration's term, so each button reports its own Id.
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleTermDisabled.InvokeAsync(term.Id)));

            builder.OpenElement(67, "span");
            // A disabled term shows the active eye state; enabled terms show the inactive one.
            builder.AddAttribute(68, "class", "termEye " + (term.Disabled ? "termEye--active" : "termEye--inactive"));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs after every render, not only the first, because the grid element is created anew each
    /// time the modal is shown. The grid is reported once per showing: the callback re-renders the
    /// parent, which renders this modal again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (ShowAudioTermModal && !_termGridReported)
        {
            // The flag is set before awaiting the callback, so a render triggered while the parent
            // handles it does not report the grid a second time.
            _termGridReported = true;
            await OnTermGridReady.InvokeAsync(_termGridRef);
        }
        else if (!ShowAudioTermModal)
        {
            // Clearing the flag while hidden lets the next showing report its newly created grid
            // element.
            _termGridReported = false;
        }
    }
}
