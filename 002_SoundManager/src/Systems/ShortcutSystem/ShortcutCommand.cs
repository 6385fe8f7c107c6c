/*
 * Lists the in-app actions a shortcut can trigger, and None (0) means no registered shortcut
 * matched. Every member carries an explicit, distinct value from 0 to 23, so each existing number
 * stays tied to its command and a new command needs a new number.
 */
namespace SoundManager.Systems.ShortcutSystem
{
    /// <summary>
    /// 应用内系统快捷键的业务命令枚举。
    /// None 表示本次没有命中任何注册快捷键。
    /// </summary>
    public enum ShortcutCommand
    {
        None = 0,
        TogglePlayPause = 1,
        SelectPreviousFile = 2,
        SelectNextFile = 3,
        ToggleLoop = 4,
        ToggleChannelMode = 5,
        ToggleAutoPlay = 6,
        FocusSearch = 7,
        ClosePopup = 8,
        JumpToClipStart = 9,
        IncreaseVolumeBy10 = 10,
        DecreaseVolumeBy10 = 11,
        MuteVolume = 12,
        ConfirmOverwriteImport = 13,
        CancelOverwriteImport = 14,
        StepPlayheadForwardOneTick = 15,
        StepPlayheadBackwardOneTick = 16,
        PageDownMainList = 17,
        PageUpMainList = 18,
        TogglePlayheadVisibility = 19,
        ExportSelectionToCustomFolder = 20,
        ToggleWindowPin = 21,
        ToggleHistoryList = 22,
        OpenShortcutHelp = 23
    }
}
