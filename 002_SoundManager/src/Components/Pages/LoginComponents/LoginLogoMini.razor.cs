/*
 * Renders a smaller variant of the login logo and brand name, with its own inline style block. The
 * -mini class names keep its rules from matching elements of the full-size logo, so both can
 * appear in one document without one restyling the other. It holds no state and emits fixed markup
 * each render.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace SoundManager.Components.Pages.LoginComponents;

public class LoginLogoMini : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Uses the same image file as the full-size logo. Only the wrapper class differs, which is
        // what sizes it.
        builder.AddMarkupContent(0, "<div class=\"login-logo-mini\"><img src=\"images/logo.svg\" alt=\"Logo\"></div>\r\n");
        // Uses the same gradient-through-text technique as the full-size brand. The bottom margin
        // is 16px here, compared with 19px there.
        builder.AddMarkupContent(1, "<div class=\"login-brand-mini\">SoundManage</div>\r\n\r\n");
        // Breakpoints match the full-size logo, but each size is smaller: the image is 55px by
        // default, 48px at 600px height or less, and 40px at 540px or less. Under 540px both media
        // blocks apply, and the later one sets the final 40px. The brand shrinks to 28px height
        // and 22px font only in the smallest case.
        builder.AddMarkupContent(2,
            "<style>\r\n" +
            "    .login-logo-mini img {\r\n" +
            "        width: 55px;\r\n" +
            "        height: 55px;\r\n" +
            "        margin-top: 26px;\r\n" +
            "        margin-bottom: 8px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-brand-mini {\r\n" +
            "        height: 31px;\r\n" +
            "        font-size: 24px;\r\n" +
            "        font-weight: 900;\r\n" +
            "        background: linear-gradient(90deg, #99EC8C, #D4F88D);\r\n" +
            "        -webkit-background-clip: text;\r\n" +
            "        background-clip: text;\r\n" +
            "        -webkit-text-fill-color: transparent;\r\n" +
            "        margin-bottom: 16px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    @media (max-height: 600px) {\r\n" +
            "        .login-logo-mini img {\r\n" +
            "            width: 48px;\r\n" +
            "            height: 48px;\r\n" +
            "            margin-top: 10px;\r\n" +
            "            margin-bottom: 6px;\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        .login-brand-mini {\r\n" +
            "            margin-bottom: 12px;\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    @media (max-height: 540px) {\r\n" +
            "        .login-logo-mini img {\r\n" +
            "            width: 40px;\r\n" +
            "            height: 40px;\r\n" +
            "            margin-top: 4px;\r\n" +
            "            margin-bottom: 4px;\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        .login-brand-mini {\r\n" +
            "            height: 28px;\r\n" +
            "            font-size: 22px;\r\n" +
            "            margin-bottom: 8px;\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "</style>");
    }
}
