/*
 * Renders the login form's agreement row: a checkbox, a sentence with links to the user agreement
 * and privacy terms, and an optional forgot-password link, followed by the component's inline CSS.
 * The checkbox is two-way bound: the checked attribute is read from Value, and a change event is
 * passed back to the parent through ValueChanged, so the parent must store the new value for the
 * box to stay in sync on the next render. Clicking either policy link closes any open window of
 * that kind before showing a fresh one.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SoundManager.Windows;

namespace SoundManager.Components.Pages.LoginComponents;

/// <summary>
/// 登录隐私协议
/// </summary>
public class LoginPolicy : BaseComponent
{
    /// <summary>
    /// 组件样式
    /// </summary>
    private const string Styles =
        "<style>\r\n" +
        "    .info-section {\r\n" +
        "        width: 100%;\r\n" +
        "        display: flex;\r\n" +
        "        align-items: center;\r\n" +
        "        margin-bottom: 32px;\r\n" +
        "    }\r\n\r\n" +
        "    .info-text {\r\n" +
        "        flex: 1;\r\n" +
        "        font-size: 14px;\r\n" +
        "        color: #999999;\r\n" +
        "    }\r\n\r\n" +
        "    .policy-link {\r\n" +
        "        color: #ffffff;\r\n" +
        "        cursor: pointer;\r\n" +
        "        text-decoration: none;\r\n" +
        "    }\r\n\r\n" +
        "    .policy-link:hover {\r\n" +
        "        text-decoration: underline;\r\n" +
        "        color: #ffffff;\r\n" +
        "    }\r\n\r\n" +
        "    .forgot-container {\r\n" +
        "        display: inline-flex;\r\n" +
        "        align-items: center;\r\n" +
        "        line-height: 16px;\r\n" +
        "    }\r\n\r\n" +
        "    .icon-info img {\r\n" +
        "        width: 16px;\r\n" +
        "        height: 16px;\r\n" +
        "        margin-right: 5px;\r\n" +
        "        margin-top: -2px;\r\n" +
        "    }\r\n\r\n" +
        "    .forgot-password {\r\n" +
        "        font-size: 14px;\r\n" +
        "        background: linear-gradient(90deg, #99EC8C, #D4F88D);\r\n" +
        "        -webkit-background-clip: text;\r\n" +
        "        background-clip: text;\r\n" +
        "        -webkit-text-fill-color: transparent;\r\n" +
        "        text-decoration: none;\r\n" +
        "    }\r\n\r\n" +
        "    .forgot-password:hover {\r\n" +
        "        text-decoration: underline;\r\n" +
        "    }\r\n" +
        "</style>";

    /// <summary>
    /// 构建组件内容
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals from 0 to 39, shared across the helper methods, so
        // the renderer can match frames between renders; each number is used only once.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "info-section");

        RenderCheckbox(builder);
        builder.AddMarkupContent(10, "\r\n    ");
        RenderPolicyText(builder);

        // When this is false, sequences 26–37 are simply not emitted. Because the numbers are
        // fixed, the following markup at 38–39 still diffs correctly.
        if (ShowForgotPassword)
        {
            RenderForgotPassword(builder);
        }

        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n\r\n");
        // The style block is written as raw markup after the row's div closes, so it is emitted
        // again on every render.
        builder.AddMarkupContent(39, Styles);
    }

    /// <summary>
    /// 勾选框
    /// </summary>
    private void RenderCheckbox(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "checkbox-group");

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "id", "agree");
        builder.AddAttribute(6, "type", "checkbox");
        // A false Value leaves the box unchecked. The component never changes Value itself; only
        // the parent's parameter update does.
        builder.AddAttribute(7, "checked", Value);
        // Binding onchange to OnValueChanged, rather than changing local state, hands the new
        // checked state to the parent.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnValueChanged));
        builder.CloseElement();

        // The empty label is tied to the input by for="agree", so clicking it also toggles the
        // checkbox.
        builder.AddMarkupContent(9, "\r\n        <label for=\"agree\"></label>");
        builder.CloseElement();
    }

    /// <summary>
    /// 协议说明文字与链接
    /// </summary>
    private void RenderPolicyText(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "info-text");
        // Each visible string, including the image alt text below, is passed through LKeys.L
        // before it is rendered.
        builder.AddContent(13, LKeys.L("请确认通过"));
        builder.AddMarkupContent(14, "\r\n        ");

        builder.OpenElement(15, "a");
        builder.AddAttribute(16, "class", "policy-link");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UserAgreement));
        builder.AddContent(18, LKeys.L("用户协议"));
        builder.CloseElement();

        builder.AddMarkupContent(19, "\r\n        ");
        builder.AddContent(20, LKeys.L("和"));
        builder.AddMarkupContent(21, "\r\n        ");

        builder.OpenElement(22, "a");
        builder.AddAttribute(23, "class", "policy-link");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrivacyPolicy));
        builder.AddContent(25, LKeys.L("隐私条款"));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// 忘记密码链接
    /// </summary>
    private void RenderForgotPassword(RenderTreeBuilder builder)
    {
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "forgot-container");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "icon-info");
        builder.OpenElement(30, "img");
        builder.AddAttribute(31, "src", "images/question_mark.svg");
        builder.AddAttribute(32, "alt", LKeys.L("帮助"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(33, "\r\n            ");

        builder.OpenElement(34, "a");
        builder.AddAttribute(35, "class", "forgot-password");
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ForgotPassword));
        builder.AddContent(37, LKeys.L("忘记密码"));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// 选中状态
    /// </summary>
    [Parameter]
    public bool Value { get; set; }
    
    /// <summary>
    /// 选中状态改变事件回调
    /// </summary>
    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }
    
    /// <summary>
    /// 选中状态改变
    /// </summary>
    private async Task OnValueChanged(ChangeEventArgs e)
    {
        // For a checkbox, Blazor supplies e.Value as a bool. The null-forgiving cast assumes this
        // and would throw if the value were null or of another type.
        await ValueChanged.InvokeAsync((bool)e.Value!);
    }

    private void UserAgreement()
    {
        // Closing the existing instance first leaves only one agreement window open when the link
        // is clicked again.
        if (AgreementWindow.Instance != null) AgreementWindow.Instance.Close();
        new AgreementWindow().Show(true, null);
    }

    private void PrivacyPolicy()
    {
        if (PrivacyWindow.Instance != null) PrivacyWindow.Instance.Close();
        // The new window is stored in the static Instance, so the next click can find and close
        // it.
        PrivacyWindow.Instance = new PrivacyWindow();
        PrivacyWindow.Instance.Show(true, null);
    }

    private void ForgotPassword()
    {
        // Switching to the forgot-password view goes through SetWindow, which is inherited from
        // BaseComponent.
        SetWindow(WindowType.ForgotPassword);
    }
    
    /// <summary>
    /// 是否显示忘记密码
    /// </summary>
    [Parameter]
    public bool ShowForgotPassword { get; set; } = true;
}
