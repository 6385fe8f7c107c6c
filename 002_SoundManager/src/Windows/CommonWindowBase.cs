/*
 * Base class for windows that host a CommonPage. After the base setup step, the page is given the
 * window and the subclass's DefaultNavigateTo route.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;
using MauiBlazorToolkit;
using MauiBlazorToolkit.Extensions;

namespace SoundManager.Windows;

public abstract class CommonWindowBase<T> : WindowBase<T, CommonPage> where T : CommonWindowBase<T>
{
    protected override void InitPage()
    {
        base.InitPage();
        page.Init(window, DefaultNavigateTo);
    }
}
