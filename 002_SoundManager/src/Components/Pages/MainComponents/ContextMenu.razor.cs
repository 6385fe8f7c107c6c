/*
 * Holds the parameters for a context menu. The parent sets the menu type, screen position and
 * visibility, and supplies the callbacks. The update item either runs UpdateLibrary or, while it
 * is locked, opens the VIP center instead, so one click handler serves both cases.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SoundManager.Components.Pages.MainComponents;

public partial class ContextMenu : ComponentBase
{
    public enum ContextType
    {
        Empty,
        Library,
        Folder
    }

    [Parameter]
    public ContextType Type { get; set; }

    [Parameter]
    public EventCallback ImportLibrary { get; set; }

    [Parameter]
    public EventCallback RemoveLibrary { get; set; }

    [Parameter]
    public EventCallback UpdateLibrary { get; set; }

    [Parameter]
    public EventCallback OpenVipCenter { get; set; }

    [Parameter]
    public bool IsVipAvailable { get; set; }

    [Parameter]
    public bool ShouldShowVipBadge { get; set; }

    [Parameter]
    public EventCallback ShowProperties { get; set; }

    [Parameter]
    public int X { get; set; }

    [Parameter]
    public int Y { get; set; }

    [Parameter]
    public bool Visible { get; set; }

    /// <summary>
    /// Locked only when a library or folder is the target and VIP is unavailable; with Type Empty
    /// the update is never locked and no badge shows.
    /// </summary>
    private bool IsUpdateLocked => Type != ContextType.Empty && !IsVipAvailable;
    private bool ShouldShowUpdateVipBadge => Type != ContextType.Empty && ShouldShowVipBadge;

    private Task OnUpdateLibraryClick()
    {
        if (IsUpdateLocked)
        {
            return OpenVipCenter.InvokeAsync();
        }

        return UpdateLibrary.InvokeAsync();
    }
}
