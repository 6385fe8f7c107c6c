/*
 * Renders a brand logo: a flex container holding an image and a gradient-filled brand text,
 * followed by an inline style block that defines those classes. The Centered parameter only adds a
 * modifier class that centers the content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SoundManager.Components.Pages.MainComponents;

public class MainLogo : ComponentBase
{
    private const string StyleMarkup = "<style>\r\n    .logo-container {\r\n        display: flex;\r\n        align-self: center;\r\n        justify-content: start;\r\n    }\r\n\r\n    .logo-container--centered {\r\n        justify-content: center;\r\n        align-items: center;\r\n    }\r\n\r\n    .logo img {\r\n        margin-right: 8px;\r\n        width: 22px;\r\n        height: 22px;\r\n        margin-top: 5px;\r\n        -webkit-user-drag: none;\r\n        user-drag: none;\r\n    }\r\n\r\n    .brand {\r\n        height: 31px;\r\n        font-size: 22px;\r\n        font-weight: 900;\r\n        background: linear-gradient(90deg, #99EC8C, #D4F88D);\r\n        -webkit-background-clip: text;\r\n        background-clip: text;\r\n        -webkit-text-fill-color: transparent;\r\n    }\r\n</style>";

    [Parameter] public bool Centered { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With Centered false the class is "logo-container " with a trailing space, which the
        // browser ignores; with true, both classes apply.
        var containerClass = "logo-container " + (Centered ? "logo-container--centered" : string.Empty);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", containerClass);
        builder.AddMarkupContent(2, "<div class=\"logo\"><img src=\"images/logo.svg\" alt=\"Logo\" draggable=\"false\"></div>\r\n    ");
        builder.AddMarkupContent(3, "<div class=\"brand\">SoundManage</div>");
        builder.CloseElement();

        // The style block is a sibling of the container, not inside it, so it is emitted on every
        // render alongside the markup.
        builder.AddMarkupContent(4, "\r\n");
        builder.AddMarkupContent(5, StyleMarkup);
    }
}
