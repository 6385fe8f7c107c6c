/*
 * A Blazor confirmation toast built by hand in BuildRenderTree rather than from Razor markup. It
 * draws a header with MainLogo, a main message, optional sub and detail lines, a confirm button
 * and an optional cancel button. Every text passes through LKeys.L before it is rendered. The
 * buttons only forward clicks to the OnConfirm and OnCancel callbacks supplied by the parent, so
 * the parent decides what confirming or cancelling does. A style block is emitted as markup after
 * the window on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;

namespace SoundManager.Components.Pages.MainComponents
{
    public class MainToast : ComponentBase
    {
        /// <summary>
        /// Main text, always rendered even when empty; the default is an overwrite prompt.
        /// </summary>
        [Parameter]
        public string Message { get; set; } = "此音效库已存在，要覆盖吗？";

        /// <summary>
        /// Shown only when not null or whitespace; setting it also switches the message area to its
        /// stacked padding.
        /// </summary>
        [Parameter]
        public string SubMessage { get; set; } = string.Empty;

        /// <summary>
        /// Shown only when not blank, independently of SubMessage, so a detail line can appear
        /// without a sub line.
        /// </summary>
        [Parameter]
        public string DetailMessage { get; set; } = string.Empty;

        /// <summary>
        /// Label of the confirm button, which is always rendered whatever this holds.
        /// </summary>
        [Parameter]
        public string ConfirmText { get; set; } = "覆盖";

        /// <summary>
        /// A null or whitespace value hides the cancel button entirely, leaving a single-button
        /// toast.
        /// </summary>
        [Parameter]
        public string CancelText { get; set; } = "取消";

        /// <summary>
        /// Raised by the confirm button; an unbound default callback completes without doing
        /// anything.
        /// </summary>
        [Parameter]
        public EventCallback OnConfirm { get; set; }

        /// <summary>
        /// Raised only by the cancel button, so it can never fire while CancelText is blank.
        /// </summary>
        [Parameter]
        public EventCallback OnCancel { get; set; }

        /// <summary>
        /// Whitespace-only text counts as absent, the same test used for CancelText below.
        /// </summary>
        private bool HasSubMessage => !string.IsNullOrWhiteSpace(SubMessage);

        private bool HasDetailMessage => !string.IsNullOrWhiteSpace(DetailMessage);

        /// <summary>
        /// Passed to EventCallback.Factory with this component as receiver, so Blazor re-renders
        /// the toast after the parent's handler finishes.
        /// </summary>
        private async Task OnConfirmClicked()
        {
            await OnConfirm.InvokeAsync();
        }

        private async Task OnCancelClicked()
        {
            await OnCancel.InvokeAsync();
        }

        /// <summary>
        /// The class names here must match the class attributes set in BuildRenderTree. The header
        /// and button bar are absolutely positioned over the window, so the message padding keeps
        /// text clear of them: the 52px top padding clears the 50px header, and the 68px bottom
        /// padding clears the 50px bar sitting 5px above the bottom edge (5 + 50 = 55).
        /// </summary>
        private const string ToastStyles = """
            <style>
                .toast-window {
                    position: relative;
                    width: 360px;
                    min-height: 220px;
                    border-radius: 10px;
                    color: white;
                    background-color: #1d1d1d;
                    border: 1px solid #333;
                    display: flex;
                    flex-direction: column;
                    justify-content: center;
                    align-items: center;
                }

                .toast-message {
                    padding: 52px 32px 68px;
                    box-sizing: border-box;
                    width: 100%;
                    text-align: center;
                    overflow-wrap: anywhere;
                }

                .toast-message--stacked {
                    padding-left: 34px;
                    padding-right: 34px;
                }

                .toast-message-main {
                    font-size: 20px;
                    font-weight: 700;
                    line-height: 1.35;
                    color: #ffffff;
                }

                .toast-message-sub {
                    margin: 10px auto 0;
                    max-width: 285px;
                    font-size: 15px;
                    font-weight: 600;
                    line-height: 1.35;
                    color: rgba(255, 255, 255, 0.82);
                }

                .toast-message-detail {
                    margin: 12px auto 0;
                    max-width: 285px;
                    font-size: 12px;
                    font-weight: 500;
                    line-height: 1.45;
                    color: rgba(255, 255, 255, 0.58);
                }

                .toast-header {
                    position: absolute;
                    top: 0;
                    width: 100%;
                    height: 50px;
                    background-color: black;
                    border-radius: 10px 10px 0 0;
                    display: flex;
                    justify-content: center;
                    align-items: center;
                }

                .buttons {
                    position: absolute;
                    bottom: 5px;
                    display: flex;
                    justify-content: space-evenly;
                    align-items: center;
                    width: 100%;
                    height: 50px;
                }

                .prime-btn {
                    width: 100px;
                    height: 40px;
                    border-radius: 5px !important;
                }

                .prime-btn-inner {
                    border-radius: 5px !important;
                }

                .normal-btn {
                    width: 100px;
                    height: 40px;
                    border-radius: 5px;
                }
            </style>
            """;

        /// <summary>
        /// Sequence numbers are fixed literals that rise in source order, and each conditional
        /// block keeps its own numbers. This lets render diffing match frames when the sub line,
        /// detail line or cancel button appear or vanish, so the numbers must not be computed or
        /// reused.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Outer window; every element opened below is nested inside it until the final
            // CloseElement.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "toast-window");

            // 顶部标题栏
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "toast-header");
            // Logo is centred within the header bar.
            builder.OpenComponent<MainLogo>(4);
            builder.AddComponentParameter(5, "Centered", true);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(6, "\r\n    ");

            // 消息区
            var messageClass = "toast-message " + (HasSubMessage ? "toast-message--stacked" : "");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", messageClass);

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "toast-message-main");
            builder.AddContent(11, LKeys.L(Message));
            builder.CloseElement();

            if (HasSubMessage)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "toast-message-sub");
                builder.AddContent(14, LKeys.L(SubMessage));
                builder.CloseElement();
            }

            // Checked separately from HasSubMessage, so either line, both or neither can appear.
            if (HasDetailMessage)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "toast-message-detail");
                builder.AddContent(17, LKeys.L(DetailMessage));
                builder.CloseElement();
            }

            // Closes the message area opened with sequence 7.
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n    ");

            // 按钮区
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "buttons");

            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "prime-btn");
            builder.AddAttribute(23, "type", "button");
            // The MouseEventArgs are discarded; the click only triggers OnConfirmClicked.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirmClicked));
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "prime-btn-inner");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "btn-text");
            builder.AddContent(29, LKeys.L(ConfirmText));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Uses the same blank test as HasSubMessage; when it fails, only the confirm button is
            // laid out in the bar.
            if (!string.IsNullOrWhiteSpace(CancelText))
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "normal-btn");
                builder.AddAttribute(32, "type", "button");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClicked));
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "btn-text");
                builder.AddContent(36, LKeys.L(CancelText));
                builder.CloseElement();
                builder.CloseElement();
            }

            // The first call closes the button bar and the second closes the toast window.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n");
            // Emitted after the window as sibling markup, so the style element is rendered again
            // on every render.
            builder.AddMarkupContent(38, ToastStyles);
        }
    }
}
