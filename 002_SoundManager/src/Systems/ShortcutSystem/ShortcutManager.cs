/*
 * Turns one keyboard event into at most one ShortcutCommand by testing the trimmed, lowercased key
 * text and physical key code against an ordered chain of rules. The first rule that matches sets
 * the command and returns true; if none matches, the method returns false and the command stays
 * None. A rule fires when either the key or the code matches, so a letter shortcut matches on its
 * character or on its physical key. TryResolve only unpacks a Blazor KeyboardEventArgs and
 * delegates to TryResolveRaw.
 */
using Microsoft.AspNetCore.Components.Web;

namespace SoundManager.Systems.ShortcutSystem;

public sealed class ShortcutManager
{
    /// <summary>
    /// A null event becomes null key and code with every modifier false. Both normalize to empty,
    /// so no rule matches and the call returns false.
    /// </summary>
    public bool TryResolve(KeyboardEventArgs? e, out ShortcutCommand command)
        => TryResolveRaw(e?.Key, e?.Code, e?.CtrlKey ?? false, e?.MetaKey ?? false, e?.AltKey ?? false, e?.ShiftKey ?? false, out command);

    public bool TryResolveRaw(string? keyRaw, string? codeRaw, bool ctrlKey, bool metaKey, bool altKey, bool shiftKey, out ShortcutCommand command)
    {
        // Set before any test so that every false return leaves None in the out value.
        command = ShortcutCommand.None;
        var key = NormalizeKey(keyRaw);
        var code = NormalizeCode(codeRaw);

        // Ctrl (or Cmd) with Shift and without Alt never overlaps with the plain primary-modifier
        // shortcuts below. The arrow checks run before any other modifier test, so up and down
        // arrows select files whatever modifiers are held, except this one, which changes the
        // volume below.
        var primaryModifierWithShift = (ctrlKey || metaKey) && shiftKey && !altKey;
        // Only Ctrl/Cmd+Shift without Alt is excluded here. For example, Alt+Up or Ctrl+Up still
        // resolves to SelectPreviousFile.
        if (!primaryModifierWithShift && (key is "arrowup" || code is "arrowup"))
        {
            command = ShortcutCommand.SelectPreviousFile;
            return true;
        }
        if (!primaryModifierWithShift && (key is "arrowdown" || code is "arrowdown"))
        {
            command = ShortcutCommand.SelectNextFile;
            return true;
        }

        // Shift is not counted, so the no-modifier rules below also fire with Shift held: Shift+M
        // gives MuteVolume and Shift+Space gives TogglePlayPause.
        var hasModifier = ctrlKey || metaKey || altKey;

        var isSpace = key is "space" || code is "space";
        // The numpad Enter key is caught through its code "numpadenter", and both Enter keys lead
        // to the same command.
        var isEnter = key is "enter" || code is "enter" || code is "numpadenter";

        if (!hasModifier && isSpace)
        {
            command = ShortcutCommand.TogglePlayPause;
            return true;
        }

        if (!hasModifier && isEnter)
        {
            command = ShortcutCommand.JumpToClipStart;
            return true;
        }

        // 无修饰键
        if (!hasModifier && (key is "f3" || code is "f3"))
        {
            command = ShortcutCommand.TogglePlayheadVisibility;
            return true;
        }

        if (!hasModifier && (key is "escape" || code is "escape"))
        {
            command = ShortcutCommand.ClosePopup;
            return true;
        }

        if (!hasModifier && (key is "pagedown" || code is "pagedown"))
        {
            command = ShortcutCommand.PageDownMainList;
            return true;
        }

        if (!hasModifier && (key is "pageup" || code is "pageup"))
        {
            command = ShortcutCommand.PageUpMainList;
            return true;
        }

        if (!hasModifier && (key is "l" || code is "keyl"))
        {
            command = ShortcutCommand.ToggleLoop;
            return true;
        }

        if (!hasModifier && (key is "m" || code is "keym"))
        {
            command = ShortcutCommand.MuteVolume;
            return true;
        }

        if (!hasModifier && (key is "h" || code is "keyh"))
        {
            command = ShortcutCommand.ToggleHistoryList;
            return true;
        }

        if (!hasModifier && (key is "y" || code is "keyy"))
        {
            command = ShortcutCommand.ConfirmOverwriteImport;
            return true;
        }

        if (!hasModifier && (key is "n" || code is "keyn"))
        {
            command = ShortcutCommand.CancelOverwriteImport;
            return true;
        }

        // Since Shift is ignored, a Shift+= press that reports key "+" matches here, as does the
        // numpad plus through its code. The minus rule below also matches on the physical Minus
        // key, whatever character it produces.
        if (!hasModifier && (key is "+" || code is "numpadadd"))
        {
            command = ShortcutCommand.StepPlayheadForwardOneTick;
            return true;
        }

        if (!hasModifier && (key is "-" || code is "minus" || code is "numpadsubtract"))
        {
            command = ShortcutCommand.StepPlayheadBackwardOneTick;
            return true;
        }

        if (!hasModifier && (key is "b" || code is "keyb"))
        {
            command = ShortcutCommand.ToggleChannelMode;
            return true;
        }

        // Cmd counts the same as Ctrl, but adding Shift or Alt disqualifies it, so Ctrl+Shift+P
        // does not toggle autoplay.
        var primaryModifier = (ctrlKey || metaKey) && !altKey && !shiftKey;
        if (primaryModifier && (key is "p" || code is "keyp"))
        {
            command = ShortcutCommand.ToggleAutoPlay;
            return true;
        }

        if (primaryModifier && (key is "f" || code is "keyf"))
        {
            command = ShortcutCommand.FocusSearch;
            return true;
        }

        if (primaryModifier && (key is "f1" || code is "f1"))
        {
            command = ShortcutCommand.OpenShortcutHelp;
            return true;
        }

        if (primaryModifier && (key is "e" || code is "keye"))
        {
            command = ShortcutCommand.ExportSelectionToCustomFolder;
            return true;
        }

        if (primaryModifierWithShift && (key is "t" || code is "keyt"))
        {
            command = ShortcutCommand.ToggleWindowPin;
            return true;
        }
        // These rules can only be reached because the arrow checks at the top skip this exact
        // modifier combination. For example, Ctrl+Shift+Down gives DecreaseVolumeBy10.
        if (primaryModifierWithShift && (key is "arrowup" || code is "arrowup"))
        {
            command = ShortcutCommand.IncreaseVolumeBy10;
            return true;
        }

        if (primaryModifierWithShift && (key is "arrowdown" || code is "arrowdown"))
        {
            command = ShortcutCommand.DecreaseVolumeBy10;
            return true;
        }

        // Reached, for example, by Ctrl+L, Alt+Space or Ctrl+Alt+F, which no rule covers.
        return false;
    }

    /// <summary>
    /// Returns empty for null or whitespace-only input and trimmed lowercase text otherwise, with
    /// "spacebar" rewritten to "space" so it passes the isSpace test.
    /// </summary>
    private static string NormalizeKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        return key.Trim().ToLowerInvariant() switch
        {
            " " => "space",
            "spacebar" => "space",
            _ => key.Trim().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Same trimming and lowercasing without aliases, so "KeyL" becomes "keyl" and "NumpadEnter"
    /// becomes "numpadenter".
    /// </summary>
    private static string NormalizeCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }

        return code.Trim().ToLowerInvariant();
    }
}
