/*
 * Renders the full-size login logo image and the brand name, along with an inline style block that
 * sizes them. It has no parameters or state, so it emits the same three markup frames on every
 * render. Because the style block is plain document CSS, it applies to any element with these
 * class names.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace SoundManager.Components.Pages.LoginComponents;

public class LoginLogo : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The image path is relative to the app's base address. The login-logo class is what the
        // style rules below target.
        builder.AddMarkupContent(0, "<div class=\"login-logo\"><img src=\"images/logo.svg\" alt=\"Logo\"></div>\r\n");
        // The brand text is painted with a gradient. The background is clipped to the glyphs and
        // the text fill is made transparent, so the green gradient shows through the letters.
        builder.AddMarkupContent(1, "<div class=\"login-brand\">SoundManage</div>\r\n\r\n");
        // Sizes shrink as the window gets shorter: the image is 75px by default, 60px at 600px
        // height or less, and 48px at 540px or less. Below 540px both queries match, and the later
        // rule wins at equal specificity. The brand margin steps the same way, 19px to 12px to
        // 8px.
        builder.AddMarkupContent(2,
            "<style>\r\n" +
            "    .login-logo img {\r\n" +
            "        width: 75px;\r\n" +
            "        height: 75px;\r\n" +
            "        margin-top: 26px;\r\n" +
            "        margin-bottom: 8px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .login-brand {\r\n" +
            "        height: 31px;\r\n" +
            "        font-size: 24px;\r\n" +
            "        font-weight: 900;\r\n" +
            "        background: linear-gradient(90deg, #99EC8C, #D4F88D);\r\n" +
            "        -webkit-background-clip: text;\r\n" +
            "        background-clip: text;\r\n" +
            "        -webkit-text-fill-color: transparent;\r\n" +
            "        margin-bottom: 19px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    @media (max-height: 600px) {\r\n" +
            "        .login-logo img {\r\n" +
            "            width: 60px;\r\n" +
            "            height: 60px;\r\n" +
            "            margin-top: 10px;\r\n" +
            "            margin-bottom: 6px;\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        .login-brand {\r\n" +
            "            margin-bottom: 12px;\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    @media (max-height: 540px) {\r\n" +
            "        .login-logo img {\r\n" +
            "            width: 48px;\r\n" +
            "            height: 48px;\r\n" +
            "            margin-top: 4px;\r\n" +
            "            margin-bottom: 4px;\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        .login-brand {\r\n" +
            "            height: 28px;\r\n" +
            "            font-size: 22px;\r\n" +
            "            margin-bottom: 8px;\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "</style>");
    }
}
