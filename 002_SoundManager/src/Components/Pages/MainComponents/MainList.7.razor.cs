/*
 * Defines the column and cache data holders, renders playback history rows, and applies click
 * selection to history rows and sound rows. Each history row is a grid whose cells follow
 * _termColumns, and its click and double-click events go to RequestHistorySelectionAsync. The two
 * Apply methods read Shift, Ctrl and Meta from the mouse event and then select a range, toggle one
 * sound, or clear the selection and select one sound. The toggle and single paths store the
 * clicked index and sound id in _selectionAnchorIndex and _selectionAnchorSoundId for a later
 * Shift range.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using SoundManager.Model;
using SoundManager.Systems;
namespace SoundManager.Components.Pages.MainComponents;

public partial class MainList:ComponentBase,IAsyncDisposable
{
    #region 主页列表栏目与排序状态

    /// <summary>栏目项：编号、标题与默认宽度。</summary>
    private sealed partial class TermItem
    {
        public int Width { get; }

        public TermItem(int id, string title, int width)
        {
            Id = id;
            Title = title;
            Width = width;
        }
    }

    /// <summary>D 表格栏目：宽度可调，排序字段为空时不可排序。</summary>
    private sealed class TermColumn
    {
        public int Id { get; }
        public string Title { get; }
        public string CssClass { get; }
        /// <summary>
        /// Width is the only settable property, so it can change after construction while every
        /// other column setting stays fixed.
        /// </summary>
        public int Width { get; set; }
        public int MinWidth { get; }
        public bool IsName { get; }
        public bool IsCover { get; }
        public bool IsWaveform { get; }
        public string SortField { get; }
        public bool IsSortable => !string.IsNullOrWhiteSpace(SortField);

        /// <summary>
        /// With only the first four arguments you get a plain, unsortable text column: MinWidth 72,
        /// all flags false and an empty sortField.
        /// </summary>
        public TermColumn(int id, string title, string cssClass, int width, int minWidth = 72, bool isName = false, bool isCover = false, bool isWaveform = false, string sortField = "")
        {
            Id = id;
            Title = title;
            CssClass = cssClass;
            Width = width;
            MinWidth = minWidth;
            IsName = isName;
            IsCover = isCover;
            IsWaveform = isWaveform;
            SortField = sortField;
        }
    }

    #endregion

    #region 滚动记忆与分页缓存

    /// <summary>单个视图记忆的横竖滚动条位置。</summary>
    private sealed class ScrollSnapshot
    {
        public double Horizontal { get; set; }
        public double Vertical { get; set; }
        /// <summary>
        /// A single shared instance whose Horizontal and Vertical both start at 0.
        /// </summary>
        public static ScrollSnapshot Empty { get; } = new ScrollSnapshot();
    }

    private sealed class SoundListRow
    {
        public Sound Sound { get; init; }
        public int Index { get; init; }
    }

    private sealed class CachedSoundRow
    {
        public Sound Sound { get; init; }
    }

    private sealed class SoundListCursorAnchor
    {
        public int Index { get; init; }
        public Sound Sound { get; init; }
        public int Distance { get; init; }
    }

    /// <summary>D 页分页缓存的完整快照。</summary>
    private sealed class SoundListPageCacheSnapshot
    {
        public int VirtualWindowStart { get; init; }
        public int KnownTotalSoundCount { get; init; }
        /// <summary>
        /// The nullable values stay null until the snapshot creator sets them, so null means no
        /// value was captured.
        /// </summary>
        public int? UnexpectedEmptyRangeTotalCeiling { get; init; }
        public int? DebugBaseTotalCount { get; init; }
        public bool DebugTotalCountOffsetConsumed { get; init; }
        public int? LastProviderAbsoluteStart { get; init; }
        public string ViewKey { get; init; } = string.Empty;
        /// <summary>
        /// Cached rows can be looked up by list index or by sound id, and CacheOrder holds ints in
        /// an array. All three default to empty rather than null.
        /// </summary>
        public Dictionary<int, CachedSoundRow> CacheByIndex { get; init; } = new Dictionary<int, CachedSoundRow>();
        public Dictionary<int, CachedSoundRow> CacheBySoundId { get; init; } = new Dictionary<int, CachedSoundRow>();
        public int[] CacheOrder { get; init; } = Array.Empty<int>();
    }

    #endregion

    #region D 表格区：列表渲染与选择判断

    /// <summary>播放历史行：按当前栏目逐格渲染。</summary>
    private RenderFragment RenderHistoryRow(PlaybackHistoryEntry entry, int index) => builder =>
    {
        // The sound is registered for dragging each time the row renders, not only when the row is
        // first created.
        RegisterDragSound(entry.Sound);
        bool isCurrentHistoryEntry = entry.EntryId == CurrentHistoryEntryId;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", BuildSoundRowClass(entry.Sound, isCurrentHistoryEntry, IsSoundMultiSelected(entry.Sound)));
        builder.AddAttribute(2, "style", "grid-template-columns:" + _gridTemplateColumns);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => RequestHistorySelectionAsync(entry, index, SoundSelectionSource.Click, e)));
        // Stops the click from reaching the onclick handlers of parent elements, so only this
        // row's selection logic runs.
        builder.AddEventStopPropagationAttribute(4, "onclick", true);
        builder.AddAttribute(5, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => RequestHistorySelectionAsync(entry, index, SoundSelectionSource.DoubleClick, e)));
        builder.AddAttribute(6, "onmouseover", EventCallback.Factory.Create(this, () => OnHistoryRowMouseOver(entry)));
        builder.AddAttribute(7, "onmouseout", EventCallback.Factory.Create(this, OnRowMouseOut));
        // When Sound is null the value is null, and Blazor then leaves out the data-sound-id
        // attribute.
        builder.AddAttribute(8, "data-sound-id", entry.Sound?.Id.ToString(CultureInfo.InvariantCulture));

        // Attributes 0–8 are fixed, and each column uses three sequence numbers. The first column
        // uses 9, 10 and 11, and the second uses 12, 13 and 14.
        int sequence = 9;
        foreach (TermColumn column in _termColumns)
        {
            builder.OpenElement(sequence++, "div");
            builder.AddAttribute(sequence++, "class", column.CssClass);
            // Cover and waveform columns get preview fragments, and the waveform also gets the
            // column width, row index and entry id. Other columns show text from GetCellValue.
            if (column.IsCover)
                builder.AddContent(sequence++, RenderCoverPreview(entry.Sound));
            else if (column.IsWaveform)
                builder.AddContent(sequence++, RenderWaveformPreview(entry.Sound, column.Width, index, entry.EntryId));
            else
                builder.AddContent(sequence++, GetCellValue(entry.Sound, column));
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>播放历史行点击：Shift 选范围，Ctrl/Meta 切换单条，否则只选当前条。</summary>
    private async Task<bool> ApplyHistoryRowSelectionAsync(PlaybackHistoryEntry entry, int index, MouseEventArgs? args)
    {
        // A null entry, a null sound or a non-positive id returns false and leaves the selection
        // unchanged.
        if (entry?.Sound is null || entry.Sound.Id <= 0)
            return false;

        // Shift is checked first, so Shift+Ctrl selects a range. A null args value takes the plain
        // single-select path.
        bool isRange = args?.ShiftKey ?? false;
        bool isToggle = (args?.CtrlKey ?? false) || (args?.MetaKey ?? false);

        if (isRange)
            return await SelectHistoryRangeAsync(entry, index);

        if (isToggle)
        {
            // If the toggle fails, the method returns false before the anchor is moved.
            if (!await ToggleSelectedSoundAsync(entry.Sound))
                return false;

            _selectionAnchorIndex = index;
            _selectionAnchorSoundId = entry.Sound.Id;
            return true;
        }

        // A plain click replaces the whole multi-selection with this one sound.
        ClearMultiSelection();
        AddSelectedSound(entry.Sound);
        _selectionAnchorIndex = index;
        _selectionAnchorSoundId = entry.Sound.Id;
        return true;
    }

    /// <summary>音效行点击：每次点击递增选择请求版本，避免旧范围结果覆盖新选择。</summary>
    private async Task<bool> ApplySoundRowSelectionAsync(SoundListRow row, MouseEventArgs? args)
    {
        if (row?.Sound is null || row.Sound.Id <= 0)
            return false;

        // The version is increased only after the guard, so clicking an invalid row does not make
        // a pending range out of date. Only the range path receives the version.
        long requestVersion = ++_selectionRequestVersion;
        bool isRange = args?.ShiftKey ?? false;
        bool isToggle = (args?.CtrlKey ?? false) || (args?.MetaKey ?? false);

        if (isRange)
            return await SelectRangeAsync(row, requestVersion);

        if (isToggle)
        {
            if (!await ToggleSelectedSoundAsync(row.Sound))
                return false;

            // The anchor uses the row's list index, which a later Shift click starts its range
            // from.
            _selectionAnchorIndex = row.Index;
            _selectionAnchorSoundId = row.Sound.Id;
            return true;
        }

        ClearMultiSelection();
        AddSelectedSound(row.Sound);
        _selectionAnchorIndex = row.Index;
        _selectionAnchorSoundId = row.Sound.Id;
        return true;
    }

    #endregion
}
