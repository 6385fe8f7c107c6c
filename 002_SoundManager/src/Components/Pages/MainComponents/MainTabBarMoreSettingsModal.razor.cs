/*
 * Renders the user-settings modal purely from its parameters. Every shown value and every open or
 * closed flag comes from the parent, and every click or edit is passed back through an
 * EventCallback, so the parent changes the state and re-renders. BuildRenderTree builds the
 * overlay, a header and four sections by hand. Small helpers emit labels, VIP badges and numeric
 * limit inputs, each taking a fixed range of sequence numbers. After each render while the modal
 * is visible, OnAfterRenderAsync imports a JS module once and binds it to the two captured path
 * elements. DisposeAsync releases that module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SoundManager.Model;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SoundManager.Components.Pages.MainComponents
{
    /// <summary>
    /// Implements IAsyncDisposable only to release the JS module imported in OnAfterRenderAsync.
    /// Besides that module and two element references, all state lives in the parent and arrives as
    /// parameters.
    /// </summary>
    public class MainTabBarMoreSettingsModal : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Raw markup for the non-interactive badge shown when a limit is already editable.
        /// aria-hidden keeps it out of the accessibility tree. When editing is locked, AddVipBadge
        /// renders a clickable button instead of this markup.
        /// </summary>
        private const string VipBadgeMarkup =
            "<span class=\"searchVipBadge searchVipBadge--display-only settingsVipBadge\" aria-hidden=\"true\"><img src=\"images/iconVIP.svg\" alt=\"VIP\"></span>";

        /// <summary>
        /// Master visibility flag. When it is false, BuildRenderTree and OnAfterRenderAsync both
        /// return at once, so the component stays mounted but renders nothing and binds no JS.
        /// </summary>
        [Parameter] public bool ShowMoreSettingsModal { get; set; }
        /// <summary>
        /// This component never flips the menu flags itself. The toggle and select callbacks only
        /// notify the parent, which must change these flags and re-render before a dropdown opens
        /// or closes.
        /// </summary>
        [Parameter] public bool ShowTriggerModeMenu { get; set; }
        [Parameter] public bool ShowWaveformDensityMenu { get; set; }
        /// <summary>
        /// Passed through LKeys.L before display, as are PlaybackDevice, SkinStyle and
        /// WaveformDensityText. ExportFormat and ExportHz are shown exactly as given.
        /// </summary>
        [Parameter] public string TriggerPlayMode { get; set; } = string.Empty;
        [Parameter] public string WaveformDensityText { get; set; } = string.Empty;
        [Parameter] public string PlaybackDevice { get; set; } = string.Empty;
        [Parameter] public bool AutoStartEnabled { get; set; }
        /// <summary>
        /// Rendered as the value attribute of the history-limit input. An edit goes out through
        /// OnHistoryLimitChanged and comes back only if the parent updates this parameter.
        /// </summary>
        [Parameter] public int HistoryLimit { get; set; }
        /// <summary>
        /// Enables the input and picks the badge style. ShouldShowHistoryLimitVipBadge alone
        /// decides whether any badge appears, so a badge can sit on an editable input
        /// (display-only) or on a locked one (clickable).
        /// </summary>
        [Parameter] public bool IsHistoryLimitEditable { get; set; }
        [Parameter] public bool ShouldShowHistoryLimitVipBadge { get; set; }
        [Parameter] public bool ExportSaveEnabled { get; set; }
        [Parameter] public int ExportBackupMaxCount { get; set; }
        [Parameter] public int ExportBackupMaxSizeMb { get; set; }
        /// <summary>
        /// One flag governs both backup limits, so the count and size inputs are enabled or locked
        /// together and their badges switch together.
        /// </summary>
        [Parameter] public bool IsExportBackupLimitEditable { get; set; }
        [Parameter] public bool ShouldShowExportBackupLimitVipBadge { get; set; }
        [Parameter] public string ExportFormat { get; set; } = string.Empty;
        [Parameter] public int ExportBit { get; set; }
        [Parameter] public string ExportHz { get; set; } = string.Empty;
        [Parameter] public string ExportPath { get; set; } = string.Empty;
        /// <summary>
        /// Only adds a warning icon beside the export path. It does not disable the open or select
        /// buttons.
        /// </summary>
        [Parameter] public bool ShowExportPathWarning { get; set; }
        [Parameter] public string SkinStyle { get; set; } = string.Empty;
        [Parameter] public WaveformDensityLevel WaveformDensityLevel { get; set; }
        [Parameter] public bool VipBadgeEnabled { get; set; }
        [Parameter] public bool IsVipBadgeSettingEditable { get; set; }
        /// <summary>
        /// Treated as a file path. OpenUserDataFolderAsync requests its containing directory, not
        /// the path itself.
        /// </summary>
        [Parameter] public string UserDataPath { get; set; } = string.Empty;
        [Parameter] public bool ShowUserDataPathWarning { get; set; }

        /// <summary>
        /// Wired to both the overlay and the × button, so a click outside the panel or on × ends up
        /// here.
        /// </summary>
        [Parameter] public EventCallback OnCloseModal { get; set; }
        /// <summary>
        /// Invoked by any click that bubbles up to the body. Dropdown buttons and menus stop
        /// propagation, so their own clicks do not also trigger it.
        /// </summary>
        [Parameter] public EventCallback OnCloseMenus { get; set; }
        [Parameter] public EventCallback OnToggleTriggerModeMenu { get; set; }
        [Parameter] public EventCallback OnToggleWaveformDensityMenu { get; set; }
        [Parameter] public EventCallback OnSelectTriggerPlayModeSingle { get; set; }
        [Parameter] public EventCallback OnSelectTriggerPlayModeDouble { get; set; }
        [Parameter] public EventCallback OnSelectTriggerPlayModeHover { get; set; }
        [Parameter] public EventCallback OnSetAutoStartTrue { get; set; }
        [Parameter] public EventCallback OnSetAutoStartFalse { get; set; }
        /// <summary>
        /// Receives only parsed values of at least 1. Empty or non-integer text never reaches it,
        /// and neither does input while IsHistoryLimitEditable is false.
        /// </summary>
        [Parameter] public EventCallback<int> OnHistoryLimitChanged { get; set; }
        [Parameter] public EventCallback OnOpenVipCenter { get; set; }
        [Parameter] public EventCallback OnSetExportSaveTrue { get; set; }
        [Parameter] public EventCallback OnSetExportSaveFalse { get; set; }
        [Parameter] public EventCallback<int> OnExportBackupMaxCountChanged { get; set; }
        [Parameter] public EventCallback<int> OnExportBackupMaxSizeMbChanged { get; set; }
        [Parameter] public EventCallback OnSetWaveformDensityHigh { get; set; }
        [Parameter] public EventCallback OnSetWaveformDensityMedium { get; set; }
        [Parameter] public EventCallback OnSetWaveformDensityLow { get; set; }
        [Parameter] public EventCallback OnSetVipBadgeEnabledTrue { get; set; }
        [Parameter] public EventCallback OnSetVipBadgeEnabledFalse { get; set; }
        [Parameter] public EventCallback OnPickExportPath { get; set; }
        [Parameter] public EventCallback OnRestoreDefaults { get; set; }
        /// <summary>
        /// Receives the directory part of UserDataPath, or an empty string when there is none.
        /// Opening that folder is left to the parent, unlike the export folder, which this
        /// component opens through FolderLauncher.
        /// </summary>
        [Parameter] public EventCallback<string> OnOpenUserDataFolderRequested { get; set; }
        /// <summary>
        /// Opens ExportPath directly from OpenExportFolderAsync.
        /// </summary>
        [Inject] private IFolderLauncher FolderLauncher { get; set; } = default!;
        /// <summary>
        /// Used only to import the marquee module in OnAfterRenderAsync.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// Sequence numbers are fixed per source position so the renderer can diff frames across
        /// renders. Each helper takes a range that starts at the number passed in, which is why the
        /// literal numbers jump after a helper call. For example, the label at 41 uses 41 to 43, so
        /// the next literal is 44.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Hidden means no frames at all. The element references keep their old values, but
            // OnAfterRenderAsync also checks this flag, so they are not used while hidden.
            if (!ShowMoreSettingsModal)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tabBarModalOverlay");
            // A click on the dim overlay closes the modal. The panel opened next stops onclick
            // propagation, so clicks inside the panel never reach this handler.
            builder.AddAttribute(2, "onclick", Click(OnCloseModal));
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "tabBarModal tabBarModal--super moreSettingsModal");
            // Both clicks and pointer-down events inside the panel stop here and do not bubble to
            // the overlay or to any handler above it.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.AddEventStopPropagationAttribute(6, "onpointerdown", true);

            // Header
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "tabBarModalHeader");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "moreSettingsTitle");
            builder.AddMarkupContent(11, "<span class=\"moreSettingsIcon\" aria-hidden=\"true\"></span>\r\n                    ");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "tabBarModalTitle");
            builder.AddContent(14, LKeys.L("用户设置"));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n                    ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "termActionButton");
            builder.AddAttribute(18, "type", "button");
            // Only forwards the click. This component holds no setting values of its own to reset,
            // so the restored values appear once the parent passes them back in.
            builder.AddAttribute(19, "onclick", Click(OnRestoreDefaults));
            builder.OpenElement(20, "img");
            builder.AddAttribute(21, "src", "images/buttonRefresh.svg");
            builder.AddAttribute(22, "alt", LKeys.L("恢复默认"));
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n                        ");
            builder.OpenElement(24, "span");
            builder.AddContent(25, LKeys.L("恢复默认"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                ");
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "tabBarModalClose");
            builder.AddAttribute(29, "onclick", Click(OnCloseModal));
            // Added as markup, so the × character goes into the DOM as written.
            builder.AddMarkupContent(30, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n            ");

            // Body
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "moreSettingsBody");
            // A click anywhere in the body closes open dropdowns, including clicks on unrelated
            // fields. Only the dropdown buttons and menus opt out by stopping propagation.
            builder.AddAttribute(34, "onclick", Click(OnCloseMenus));

            // Playback section
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "settingsSection");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "settingsRow");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "settingsField");
            // AddFieldLabel takes 41 to 43, leaving 44 for the whitespace markup that follows.
            AddFieldLabel(builder, 41, LKeys.L("触发播放模式"));
            builder.AddMarkupContent(44, "\r\n                            ");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "fieldDropdown");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", "fieldSelect");
            builder.AddAttribute(49, "type", "button");
            // Stopping propagation keeps this click from bubbling to the body. Otherwise the same
            // click that toggles the menu would also invoke OnCloseMenus.
            builder.AddEventStopPropagationAttribute(50, "onclick", true);
            builder.AddAttribute(51, "onclick", Click(OnToggleTriggerModeMenu));
            builder.AddContent(52, LKeys.L(TriggerPlayMode));
            builder.AddMarkupContent(53, "\r\n                                    <span class=\"fieldCaret\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
            // The menu exists in the tree only while the parent reports it open. It stops onclick
            // propagation, so picking an item does not also fire OnCloseMenus, and closing the
            // menu after a choice is left to the parent.
            if (ShowTriggerModeMenu)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "fieldMenu");
                builder.AddEventStopPropagationAttribute(56, "onclick", true);
                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", "fieldMenuItem");
                builder.AddAttribute(59, "type", "button");
                builder.AddAttribute(60, "onclick", Click(OnSelectTriggerPlayModeSingle));
                builder.AddContent(61, LKeys.L("鼠标单击播放"));
                builder.CloseElement();
                builder.AddMarkupContent(62, "\r\n                                        ");
                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "class", "fieldMenuItem");
                builder.AddAttribute(65, "type", "button");
                builder.AddAttribute(66, "onclick", Click(OnSelectTriggerPlayModeDouble));
                builder.AddContent(67, LKeys.L("鼠标双击播放"));
                builder.CloseElement();
                builder.AddMarkupContent(68, "\r\n                                        ");
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "class", "fieldMenuItem");
                builder.AddAttribute(71, "type", "button");
                builder.AddAttribute(72, "onclick", Click(OnSelectTriggerPlayModeHover));
                builder.AddContent(73, LKeys.L("鼠标悬停播放"));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the dropdown wrapper, then the field.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n                        ");

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "settingsField");
            AddFieldLabel(builder, 77, LKeys.L("播放设备"));
            builder.AddMarkupContent(80, "\r\n                            ");
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "settingsChip settingsChip--ghost settingsChip--wide");
            // Read-only chip. There is no callback, so the device cannot be changed from this
            // modal.
            builder.AddContent(83, LKeys.L(PlaybackDevice));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, "\r\n                        ");

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "settingsField");
            AddFieldLabel(builder, 87, LKeys.L("开机启动"));
            builder.AddMarkupContent(90, "\r\n                            ");
            // The segment always carries the disabled class, and both buttons get a bare disabled
            // attribute whatever AutoStartEnabled is. The browser therefore never fires their
            // onclick, and the segment only shows the current state.
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "fieldSegment fieldSegment--disabled");
            builder.OpenElement(93, "button");
            // Exactly one of the two buttons gets is-active, whichever matches the flag. When the
            // flag does not match, the class string just ends in a trailing space.
            builder.AddAttribute(94, "class", "segmentButton " + (AutoStartEnabled ? "is-active" : ""));
            builder.AddAttribute(95, "type", "button");
            builder.AddAttribute(96, "disabled");
            builder.AddAttribute(97, "onclick", Click(OnSetAutoStartTrue));
            builder.AddContent(98, LKeys.L("打开"));
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n                                ");
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "class", "segmentButton " + (!AutoStartEnabled ? "is-active" : ""));
            builder.AddAttribute(102, "type", "button");
            builder.AddAttribute(103, "disabled");
            builder.AddAttribute(104, "onclick", Click(OnSetAutoStartFalse));
            builder.AddContent(105, LKeys.L("关闭"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n                        ");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "settingsField");
            AddFieldLabel(builder, 109, LKeys.L("播放历史列表上限"));
            builder.AddMarkupContent(112, "\r\n                            ");
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "settingsInputVipWrapper");
            // Badge and input share one wrapper. The badge reserves 115 to 122, using 115 for the
            // markup branch or 116 to 122 for the button branch. The input therefore starts at 123
            // and uses 123 to 129, and the next literal is 130.
            if (ShouldShowHistoryLimitVipBadge)
            {
                AddVipBadge(builder, 115, IsHistoryLimitEditable);
            }
            AddLimitInput(builder, 123, IsHistoryLimitEditable, HistoryLimit, OnHistoryLimitInput);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The divider is markup inside the section, placed after the row has closed.
            builder.AddMarkupContent(130, "\r\n                    <div class=\"settingsDivider\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(131, "\r\n\r\n                ");

            // Export section
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "settingsSection");
            builder.OpenElement(134, "div");
            // The first export row holds the on/off toggle and the two backup limits. A second row
            // follows inside the same section.
            builder.AddAttribute(135, "class", "settingsRow settingsRow--exportBackup");

            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "settingsField");
            AddFieldLabel(builder, 138, LKeys.L("导出备份"));
            builder.AddMarkupContent(141, "\r\n                            ");
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "fieldSegment");
            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "class", "segmentButton " + (ExportSaveEnabled ? "is-active" : ""));
            builder.AddAttribute(146, "type", "button");
            builder.AddAttribute(147, "onclick", Click(OnSetExportSaveTrue));
            builder.AddContent(148, LKeys.L("打开"));
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n                                ");
            builder.OpenElement(150, "button");
            builder.AddAttribute(151, "class", "segmentButton " + (!ExportSaveEnabled ? "is-active" : ""));
            builder.AddAttribute(152, "type", "button");
            builder.AddAttribute(153, "onclick", Click(OnSetExportSaveFalse));
            builder.AddContent(154, LKeys.L("关闭"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(155, "\r\n                        ");

            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "settingsField");
            AddFieldLabel(builder, 158, LKeys.L("备份数量上限"));
            builder.AddMarkupContent(161, "\r\n                            ");
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "settingsInputVipWrapper");
            // Both backup-limit fields check the same badge and editable flags, so they always
            // show matching badges.
            if (ShouldShowExportBackupLimitVipBadge)
            {
                AddVipBadge(builder, 164, IsExportBackupLimitEditable);
            }
            // The count input uses 172 to 178, after the badge's 164 to 171.
            AddLimitInput(builder, 172, IsExportBackupLimitEditable, ExportBackupMaxCount, OnExportBackupMaxCountInput);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(179, "\r\n                        ");

            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "settingsField");
            AddFieldLabel(builder, 182, LKeys.L("备份大小上限 MB"));
            builder.AddMarkupContent(185, "\r\n                            ");
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "settingsInputVipWrapper");
            if (ShouldShowExportBackupLimitVipBadge)
            {
                AddVipBadge(builder, 188, IsExportBackupLimitEditable);
            }
            // The size input uses 196 to 202, after the badge's 188 to 195. The third close ends
            // the first export row.
            AddLimitInput(builder, 196, IsExportBackupLimitEditable, ExportBackupMaxSizeMb, OnExportBackupMaxSizeMbInput);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(203, "\r\n                    ");

            // The second export row holds read-only chips for format, bit depth and sample rate.
            // None of them has a callback.
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "settingsRow settingsRow--exportFormat");
            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "class", "settingsField");
            AddFieldLabel(builder, 208, LKeys.L("导出音频格式"));
            builder.AddMarkupContent(211, "\r\n                            ");
            builder.OpenElement(212, "div");
            builder.AddAttribute(213, "class", "settingsChip settingsChip--ghost");
            // Shown as given, without LKeys.L, unlike most other displayed values.
            builder.AddContent(214, ExportFormat);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(215, "\r\n                        ");
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "settingsField");
            AddFieldLabel(builder, 218, LKeys.L("导出音频 bit"));
            builder.AddMarkupContent(221, "\r\n                            ");
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "settingsChip settingsChip--ghost");
            // ExportBit is added as an int, and AddContent renders its string form.
            builder.AddContent(224, ExportBit);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(225, "\r\n                        ");
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "settingsField");
            AddFieldLabel(builder, 228, LKeys.L("导出音频 hz"));
            builder.AddMarkupContent(231, "\r\n                            ");
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "settingsChip settingsChip--ghost");
            builder.AddContent(234, ExportHz);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(235, "\r\n\r\n                ");

            // Paths section
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "settingsSection");
            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "settingsRow settingsRow--two");

            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "settingsField");
            AddFieldLabel(builder, 242, LKeys.L("导出备份地址"));
            builder.AddMarkupContent(245, "\r\n                            ");
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "pathField");
            builder.OpenElement(248, "button");
            builder.AddAttribute(249, "class", "pathIconButton");
            builder.AddAttribute(250, "type", "button");
            builder.AddAttribute(251, "data-tooltip", LKeys.L("打开文件夹"));
            builder.AddAttribute(252, "aria-label", LKeys.L("打开文件夹"));
            // Goes through the injected FolderLauncher, unlike the user-data button below, which
            // delegates to the parent.
            builder.AddAttribute(253, "onclick", Click(OpenExportFolderAsync));
            builder.AddMarkupContent(254, "<span class=\"pathIcon\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(255, "\r\n                                ");
            builder.OpenElement(256, "div");
            builder.AddAttribute(257, "class", "pathText pathMarquee");
            // The full path is repeated in title so it stays readable on hover when the text
            // overflows.
            builder.AddAttribute(258, "title", ExportPath);
            // Fills _exportPathRef once this element exists. Until then its Id is null and
            // OnAfterRenderAsync skips it.
            builder.AddElementReferenceCapture(259, value => _exportPathRef = value);
            builder.OpenElement(260, "span");
            builder.AddAttribute(261, "class", "title-text");
            builder.AddContent(262, ExportPath);
            builder.CloseElement();
            builder.CloseElement();
            // The warning icon sits between the path text and the select button, and only while
            // the parent flags it.
            if (ShowExportPathWarning)
            {
                builder.AddMarkupContent(263, "<span class=\"pathWarning\" aria-hidden=\"true\"></span>");
            }
            builder.OpenElement(264, "button");
            builder.AddAttribute(265, "class", "pathAction");
            builder.AddAttribute(266, "type", "button");
            // Choosing a folder is the parent's job. The new path comes back in as ExportPath.
            builder.AddAttribute(267, "onclick", Click(OnPickExportPath));
            builder.AddContent(268, LKeys.L("选择"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(269, "\r\n                        ");

            builder.OpenElement(270, "div");
            builder.AddAttribute(271, "class", "settingsField");
            AddFieldLabel(builder, 272, LKeys.L("用户数据保存地址"));
            builder.AddMarkupContent(275, "\r\n                            ");
            builder.OpenElement(276, "div");
            // The read-only variant has no select button. The user-data path can only be viewed
            // and opened.
            builder.AddAttribute(277, "class", "pathField pathField--readonly");
            builder.OpenElement(278, "button");
            builder.AddAttribute(279, "class", "pathIconButton");
            builder.AddAttribute(280, "type", "button");
            builder.AddAttribute(281, "data-tooltip", LKeys.L("打开文件夹"));
            builder.AddAttribute(282, "aria-label", LKeys.L("打开文件夹"));
            // Routed through OpenUserDataFolderAsync, which trims the path to its directory before
            // calling the parent.
            builder.AddAttribute(283, "onclick", Click(OpenUserDataFolderAsync));
            builder.AddMarkupContent(284, "<span class=\"pathIcon\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(285, "\r\n                                ");
            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "pathText pathMarquee");
            builder.AddAttribute(288, "title", UserDataPath);
            // Same capture pattern as the export path, filling _userDataPathRef for the second
            // marquee binding.
            builder.AddElementReferenceCapture(289, value => _userDataPathRef = value);
            builder.OpenElement(290, "span");
            builder.AddAttribute(291, "class", "title-text");
            builder.AddContent(292, UserDataPath);
            builder.CloseElement();
            builder.CloseElement();
            if (ShowUserDataPathWarning)
            {
                builder.AddMarkupContent(293, "<span class=\"pathWarning\" aria-hidden=\"true\"></span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(294, "\r\n                    <div class=\"settingsDivider\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(295, "\r\n\r\n                ");

            // Appearance section
            builder.OpenElement(296, "div");
            builder.AddAttribute(297, "class", "settingsSection");
            builder.OpenElement(298, "div");
            builder.AddAttribute(299, "class", "settingsRow");

            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "settingsField");
            AddFieldLabel(builder, 302, LKeys.L("皮肤样式选择"));
            builder.AddMarkupContent(305, "\r\n                            ");
            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "settingsChip settingsChip--ghost");
            // Read-only chip, passed through LKeys.L and with no callback attached.
            builder.AddContent(308, LKeys.L(SkinStyle));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(309, "\r\n                        ");

            builder.OpenElement(310, "div");
            builder.AddAttribute(311, "class", "settingsField");
            AddFieldLabel(builder, 312, LKeys.L("列表波形密度"));
            builder.AddMarkupContent(315, "\r\n                            ");
            builder.OpenElement(316, "div");
            builder.AddAttribute(317, "class", "fieldDropdown");
            builder.OpenElement(318, "button");
            builder.AddAttribute(319, "class", "fieldSelect");
            builder.AddAttribute(320, "type", "button");
            // Same pattern as the trigger-mode dropdown: stopping propagation keeps the toggle
            // click from also invoking OnCloseMenus.
            builder.AddEventStopPropagationAttribute(321, "onclick", true);
            builder.AddAttribute(322, "onclick", Click(OnToggleWaveformDensityMenu));
            builder.AddContent(323, LKeys.L(WaveformDensityText));
            builder.AddMarkupContent(324, "\r\n                                    <span class=\"fieldCaret\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
            if (ShowWaveformDensityMenu)
            {
                // Rendered only while the parent reports it open. Stopping propagation keeps an
                // item click away from the body's close handler.
                builder.OpenElement(325, "div");
                builder.AddAttribute(326, "class", "fieldMenu fieldMenu--up");
                builder.AddEventStopPropagationAttribute(327, "onclick", true);
                builder.OpenElement(328, "button");
                builder.AddAttribute(329, "class", "fieldMenuItem");
                builder.AddAttribute(330, "type", "button");
                builder.AddAttribute(331, "onclick", Click(OnSetWaveformDensityHigh));
                builder.AddContent(332, LKeys.L("高"));
                builder.CloseElement();
                builder.AddMarkupContent(333, "\r\n                                        ");
                builder.OpenElement(334, "button");
                builder.AddAttribute(335, "class", "fieldMenuItem");
                builder.AddAttribute(336, "type", "button");
                builder.AddAttribute(337, "onclick", Click(OnSetWaveformDensityMedium));
                builder.AddContent(338, LKeys.L("中"));
                builder.CloseElement();
                builder.AddMarkupContent(339, "\r\n                                        ");
                builder.OpenElement(340, "button");
                builder.AddAttribute(341, "class", "fieldMenuItem");
                builder.AddAttribute(342, "type", "button");
                builder.AddAttribute(343, "onclick", Click(OnSetWaveformDensityLow));
                builder.AddContent(344, LKeys.L("低"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(345, "\r\n                        ");

            builder.OpenElement(346, "div");
            builder.AddAttribute(347, "class", "settingsField settingsField--span-two");
            AddFieldLabel(builder, 348, LKeys.L("vip图标开关"));
            builder.AddMarkupContent(351, "\r\n                            ");
            builder.OpenElement(352, "div");
            // Unlike auto-start, this segment's locking follows IsVipBadgeSettingEditable. The
            // disabled class and both disabled attributes come from that one flag.
            builder.AddAttribute(353, "class", "fieldSegment " + (!IsVipBadgeSettingEditable ? "fieldSegment--disabled" : ""));
            builder.OpenElement(354, "button");
            builder.AddAttribute(355, "class", "segmentButton " + (VipBadgeEnabled ? "is-active" : ""));
            builder.AddAttribute(356, "type", "button");
            // A bool value lets the renderer omit disabled entirely when false and emit it when
            // true, so the same buttons switch between clickable and locked.
            builder.AddAttribute(357, "disabled", !IsVipBadgeSettingEditable);
            builder.AddAttribute(358, "onclick", Click(OnSetVipBadgeEnabledTrue));
            builder.AddContent(359, LKeys.L("打开"));
            builder.CloseElement();
            builder.AddMarkupContent(360, "\r\n                                ");
            builder.OpenElement(361, "button");
            builder.AddAttribute(362, "class", "segmentButton " + (!VipBadgeEnabled ? "is-active" : ""));
            builder.AddAttribute(363, "type", "button");
            builder.AddAttribute(364, "disabled", !IsVipBadgeSettingEditable);
            builder.AddAttribute(365, "onclick", Click(OnSetVipBadgeEnabledFalse));
            builder.AddContent(366, LKeys.L("关闭"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Closes, in order, the appearance row, its section, the body, the panel and the
            // overlay.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps the parent's untyped callback so it can be attached where an onclick handler of
        /// type EventCallback&lt;MouseEventArgs&gt; is expected.
        /// </summary>
        private EventCallback<MouseEventArgs> Click(EventCallback callback)
        {
            return EventCallback.Factory.Create<MouseEventArgs>(this, callback);
        }

        /// <summary>
        /// Wraps a local async method with this component as receiver. ComponentBase then
        /// re-renders after the handler's task completes.
        /// </summary>
        private EventCallback<MouseEventArgs> Click(Func<Task> handler)
        {
            return EventCallback.Factory.Create<MouseEventArgs>(this, handler);
        }

        /// <summary>
        /// Uses sequence through sequence + 2. Each caller's next literal number is therefore three
        /// higher than the one it passes.
        /// </summary>
        private static void AddFieldLabel(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "fieldLabel");
            builder.AddContent(sequence + 2, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Reserves sequence through sequence + 7. An editable field gets the static markup at
        /// sequence. A locked one gets a button at sequence + 1 onward that invokes
        /// OnOpenVipCenter.
        /// </summary>
        private void AddVipBadge(RenderTreeBuilder builder, int sequence, bool editable)
        {
            if (editable)
            {
                builder.AddMarkupContent(sequence, VipBadgeMarkup);
                return;
            }

            // Starting at sequence + 1 keeps the markup branch and the button branch from sharing
            // a sequence number for different frame types.
            builder.OpenElement(sequence + 1, "button");
            builder.AddAttribute(sequence + 2, "class", "searchVipBadge settingsVipBadge");
            builder.AddAttribute(sequence + 3, "onclick", Click(OnOpenVipCenter));
            builder.AddAttribute(sequence + 4, "data-tooltip", "VIP");
            builder.AddAttribute(sequence + 5, "aria-label", "VIP");
            builder.AddAttribute(sequence + 6, "type", "button");
            builder.AddMarkupContent(sequence + 7, "<img src=\"images/iconVIP.svg\" alt=\"VIP\">");
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence through sequence + 6. The value attribute is rebuilt from the parameter on
        /// every render, and onInput decides what reaches the parent.
        /// </summary>
        private void AddLimitInput(RenderTreeBuilder builder, int sequence, bool editable, int value, Func<ChangeEventArgs, Task> onInput)
        {
            builder.OpenElement(sequence, "input");
            builder.AddAttribute(sequence + 1, "class", "settingsInput " + (editable ? "settingsInput--editable" : "settingsInput--disabled"));
            builder.AddAttribute(sequence + 2, "type", "number");
            // min only guides the browser's spinner and validation. Typed values below 1 still
            // arrive and are clamped in the handlers.
            builder.AddAttribute(sequence + 3, "min", "1");
            // Passed as a bool, so disabled is present only when the field is locked.
            builder.AddAttribute(sequence + 4, "disabled", !editable);
            builder.AddAttribute(sequence + 5, "value", value);
            // oninput fires on each keystroke, not on blur, so the parent receives every parsable
            // intermediate value while the user types.
            builder.AddAttribute(sequence + 6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, onInput));
            builder.CloseElement();
        }

        /// <summary>
        /// Checks, parses, clamps, then forwards. The editable check repeats the input's disabled
        /// state, and a null Value returns early. For example, "0" or "-3" forwards 1 and "12"
        /// forwards 12. An empty string or "1.5" fails int.TryParse, so nothing is sent.
        /// </summary>
        private async Task OnHistoryLimitInput(ChangeEventArgs e)
        {
            if (!IsHistoryLimitEditable || e.Value == null)
            {
                return;
            }

            if (!int.TryParse(e.Value.ToString(), out var parsed))
            {
                return;
            }

            // The clamp enforces the same lower bound as the input's min attribute, so the parent
            // never receives 0 or a negative value.
            parsed = Math.Max(1, parsed);
            await OnHistoryLimitChanged.InvokeAsync(parsed);
        }

        /// <summary>
        /// Same parse-and-clamp as the history handler, gated by the shared backup flag and
        /// forwarding to OnExportBackupMaxCountChanged.
        /// </summary>
        private async Task OnExportBackupMaxCountInput(ChangeEventArgs e)
        {
            if (!IsExportBackupLimitEditable || e.Value == null)
            {
                return;
            }

            if (!int.TryParse(e.Value.ToString(), out var parsed))
            {
                return;
            }

            parsed = Math.Max(1, parsed);
            await OnExportBackupMaxCountChanged.InvokeAsync(parsed);
        }

        /// <summary>
        /// Same as the count handler, but the value is a size in MB. Any integer of 1 or more
        /// passes through without an upper bound.
        /// </summary>
        private async Task OnExportBackupMaxSizeMbInput(ChangeEventArgs e)
        {
            if (!IsExportBackupLimitEditable || e.Value == null)
            {
                return;
            }

            if (!int.TryParse(e.Value.ToString(), out var parsed))
            {
                return;
            }

            parsed = Math.Max(1, parsed);
            await OnExportBackupMaxSizeMbChanged.InvokeAsync(parsed);
        }

        /// <summary>
        /// Passes ExportPath as is, even when empty. Any checks on the path happen inside
        /// FolderLauncher.
        /// </summary>
        private Task OpenExportFolderAsync()
        {
            return FolderLauncher.OpenFolderAsync(ExportPath);
        }

        private Task OpenUserDataFolderAsync()
        {
            var path = string.IsNullOrWhiteSpace(UserDataPath)
                ? null
                : System.IO.Path.GetDirectoryName(UserDataPath);
            return OnOpenUserDataFolderRequested.InvokeAsync(path ?? string.Empty);
        }


        /// <summary>
        /// Cached across renders. It stays null until the first successful import, so a failed
        /// import is retried on the next render.
        /// </summary>
        private IJSObjectReference? _titleJs;
        /// <summary>
        /// A default ElementReference has a null Id. OnAfterRenderAsync uses that to tell whether
        /// the element has been captured yet.
        /// </summary>
        private ElementReference _exportPathRef;
        private ElementReference _userDataPathRef;

        /// <summary>
        /// Runs after every render, not only the first. The modal may be hidden on the first
        /// render, and the path elements exist only once ShowMoreSettingsModal is true. As a
        /// result, bindTitleMarquee is called again on each render while the modal is visible.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!ShowMoreSettingsModal)
            {
                return;
            }

            // Any JS failure is swallowed so rendering goes on. If the first bind throws, the
            // second bind is skipped for that render.
            try
            {
                // ??= imports the module only once per component instance, and later renders reuse
                // it.
                _titleJs ??= await JSRuntime.InvokeAsync<IJSObjectReference>("import", "/js/MCTitleMarquee.js");

                // Skips an element that has not been captured yet, rather than passing an empty
                // reference to the module.
                if (_exportPathRef.Id != null)
                {
                    await _titleJs.InvokeVoidAsync("bindTitleMarquee", _exportPathRef);
                }

                if (_userDataPathRef.Id != null)
                {
                    await _titleJs.InvokeVoidAsync("bindTitleMarquee", _userDataPathRef);
                }
            }
            catch
            {
                // ignore
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Nothing to release if no import ever succeeded, for example when the modal was never
            // opened.
            if (_titleJs == null)
            {
                return;
            }

            // Disposal errors are ignored, for example when the JS runtime is already gone during
            // teardown. _titleJs is not cleared afterwards.
            try
            {
                await _titleJs.DisposeAsync();
            }
            catch
            {
                // ignore
            }
        }

    }
}
