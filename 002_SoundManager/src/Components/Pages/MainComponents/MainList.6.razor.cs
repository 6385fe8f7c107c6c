/*
 * Draws waveform previews for list rows and the sample row, and builds the list view's whole
 * render tree. A row's preview starts from the sound's stored byte amplitudes when its status is
 * Ready, and from a flat row of zeros otherwise. The bars are resampled to a count derived from
 * the configured density and the column width, then turned into one SVG path of vertical strokes,
 * with a transparent button on top that routes clicks and double-clicks to the seek and play
 * handlers. BuildRenderTree picks between an empty-state header and a layout holding both the
 * virtualized normal list and the history list, and captures element references for the scroll
 * areas and custom scrollbars.
 */
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using SoundManager.Model;
using SoundManager.Systems;

namespace SoundManager.Components.Pages.MainComponents
{
    public partial class MainList
    {
        /// <summary>
        /// Builds one preview cell: a div with the SVG waveform and an overlaid button that catches
        /// the pointer. The sound, row index, history entry id and column width are captured in the
        /// lambdas, so each handler gets the values from the render that created it.
        /// </summary>
        private RenderFragment RenderWaveformPreview(Sound sound, int columnWidth, int? rowIndex, long? historyEntryId) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "waveform-preview");
            builder.AddAttribute(2, "style", BuildWaveformPreviewStyle());
            // The bar count depends on the current column width, so a resized column re-renders
            // with a different density.
            var displayCount = GetWaveformDisplayBarCount(columnWidth);
            RenderWaveformSvg(builder, GetWaveformBars(sound, displayCount));
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "waveform-preview-hitarea");
            // A single click asks for a seek; stopping propagation keeps the enclosing row's own
            // click handling from also running.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => RequestWaveformPreviewSeekAsync(sound, rowIndex, historyEntryId, columnWidth, e)));
            builder.AddEventStopPropagationAttribute(14, "onclick", true);
            // A double click asks for playback, and its propagation is stopped too, so a row-level
            // double-click action does not fire as well.
            builder.AddAttribute(15, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => RequestWaveformPreviewPlayAsync(sound, rowIndex, historyEntryId, columnWidth, e)));
            builder.AddEventStopPropagationAttribute(16, "ondblclick", true);
            builder.CloseElement();
            builder.CloseElement();
        };

        private RenderFragment RenderSampleWaveformPreview(int columnWidth) => builder =>
        {
            // A fixed amplitude array resampled like real data, so the sample row follows the same
            // density rules as live rows.
            var bars = ResampleWaveformBars(new byte[] { 28, 46, 62, 38, 74, 58, 34, 68, 82, 44, 30, 56, 72, 48, 36, 66 }, GetWaveformDisplayBarCount(columnWidth));
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "waveform-preview audio-term-sample-waveform");
            builder.AddAttribute(2, "style", BuildWaveformPreviewStyle());
            RenderWaveformSvg(builder, bars);
            builder.CloseElement();
        };

        /// <summary>
        /// Emits an SVG whose viewBox is 100×100 with preserveAspectRatio none, so the path
        /// coordinates stretch to whatever size CSS gives the element. It is hidden from assistive
        /// technology and kept out of keyboard focus.
        /// </summary>
        private static void RenderWaveformSvg(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder, IReadOnlyList<int> bars)
        {
            builder.OpenElement(3, "svg");
            builder.AddAttribute(4, "class", "waveform-preview-svg");
            builder.AddAttribute(5, "viewBox", "0 0 100 100");
            builder.AddAttribute(6, "preserveAspectRatio", "none");
            builder.AddAttribute(7, "aria-hidden", "true");
            builder.AddAttribute(8, "focusable", "false");
            builder.OpenElement(9, "path");
            builder.AddAttribute(10, "class", "waveform-preview-path");
            builder.AddAttribute(11, "d", BuildWaveformPath(bars));
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Turns bar heights (0–100) into SVG path data: one "M x top V bottom" segment per bar,
        /// centred vertically on y=50. Example: bars [40, 100] give step 50, so "M25 30V70 M75
        /// 0V100". An empty list yields an empty path.
        /// </summary>
        private static string BuildWaveformPath(IReadOnlyList<int> bars)
        {
            if (bars.Count == 0)
            {
                return string.Empty;
            }

            // Capacity is a rough per-bar guess for the segment text, so the builder seldom has to
            // grow.
            var sb = new StringBuilder(bars.Count * 18);
            var step = 100d / bars.Count;
            for (var i = 0; i < bars.Count; i++)
            {
                // Offsetting by half a step centres each stroke inside its slot instead of putting
                // the first one on the left edge.
                var x = (i + 0.5d) * step;
                // Values over 100 or below 0 are clamped, so a stroke never reaches outside the
                // 0–100 viewBox.
                var amplitude = Math.Clamp(bars[i], 0, 100) / 2.0;
                if (i > 0)
                {
                    sb.Append(' ');
                }

                // Invariant culture keeps the decimal separator a period; a comma-decimal culture
                // would otherwise produce path data the SVG parser cannot read.
                sb.Append('M')
                    .Append(x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(' ')
                    .Append((50 - amplitude).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                    .Append('V')
                    .Append((50 + amplitude).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses stored amplitudes only when the status is Ready and the array is non-empty; any
        /// other status, or a null or empty array, falls back to zeros, which draw as flat strokes
        /// at y=50.
        /// </summary>
        private int[] GetWaveformBars(Sound sound, int displayCount)
        {
            if (sound.WaveformPreviewStatus == WaveformPreviewStatus.Ready)
            {
                var bars = sound.WaveformPreview;
                if (bars != null && bars.Length > 0)
                {
                    return ResampleWaveformBars(sound.WaveformPreview, displayCount);
                }
            }

            return GetPlaceholderWaveformBars(displayCount);
        }

        /// <summary>
        /// A negative display count gives an empty array instead of throwing from
        /// Enumerable.Repeat.
        /// </summary>
        private static int[] GetPlaceholderWaveformBars(int displayCount)
        {
            return Enumerable.Repeat(0, Math.Max(0, displayCount)).ToArray();
        }

        /// <summary>
        /// Reloads the configured bar count from settings. A value below 1 is tolerated here
        /// because GetWaveformDisplayBarCount raises it to 1.
        /// </summary>
        private void LoadWaveformDensity()
        {
            _waveformBarCount = SettingsService.GetWaveformPreviewBarCount();
        }

        /// <summary>
        /// Bar width 2px and gap 1px mean each bar takes 3px, the same figure
        /// GetWaveformFitBarCount divides by; changing one without the other makes the computed
        /// count disagree with the CSS layout.
        /// </summary>
        private string BuildWaveformPreviewStyle()
        {
            const int barWidthPx = 2;
            const int barGapPx = 1;
            const int maxWidthPx = 500;
            return $"--waveform-bar-width:{barWidthPx}px;--waveform-bar-gap:{barGapPx}px;--waveform-preview-max-width:{maxWidthPx}px;";
        }

        /// <summary>
        /// In light-render mode the configured count is only capped to what fits. Otherwise the
        /// count is blended from the configured value toward a higher target as the column widens:
        /// width is clamped to [WaveformPreviewDefaultColumnWidth, 500], offset from the default,
        /// and divided by 344 to give t. Example: configured 20 gives target 100; at t = 0.5 the
        /// count is 20 + 80 × 0.5 = 60, then capped by the fit count.
        /// </summary>
        private int GetWaveformDisplayBarCount(int columnWidth)
        {
            var configuredCount = Math.Max(1, _waveformBarCount);
            var fitCount = GetWaveformFitBarCount(columnWidth);
            if (_isWaveformPreviewLightRender)
            {
                return Math.Clamp(configuredCount, 1, fitCount);
            }

            // The higher target is chosen by the configured density: below 30 it is 100, below 50
            // it is 130, and from 50 up it takes ListBackgroundPrefetchRows.
            var highDensity = configuredCount switch
            {
                < 30 => 100,
                < 50 => 130,
                _ => ListBackgroundPrefetchRows
            };
            var t = (Math.Clamp(columnWidth, WaveformPreviewDefaultColumnWidth, 500) - WaveformPreviewDefaultColumnWidth) / 344d;
            // The final clamp to [1, fitCount] keeps the bars from overflowing the cell even when
            // the blend asks for more.
            return Math.Clamp((int)Math.Round(configuredCount + ((highDensity - configuredCount) * t)), 1, fitCount);
        }

        /// <summary>
        /// Counts how many 3px bar slots fit: width is clamped to 0–500, 12px is taken off, and
        /// (inner + 1) / 3 lets the last bar skip its trailing gap. Examples: width 200 gives 188,
        /// so 63 bars; width 500 gives 163; width 0 still returns 1.
        /// </summary>
        private static int GetWaveformFitBarCount(int columnWidth)
        {
            var width = Math.Min(Math.Max(columnWidth, 0), 500);
            var innerWidth = Math.Max(0, width - 12);
            return Math.Max(1, (innerWidth + 1) / 3);
        }

        /// <summary>
        /// Maps the click's X offset to a 0–1 fraction of the clamped column width. For example,
        /// width 200 and offset 50 give 0.25. The width floor of 1 prevents division by zero.
        /// </summary>
        private static double GetWaveformPreviewClickRatio(MouseEventArgs args, int columnWidth)
        {
            var width = Math.Min(Math.Max(columnWidth, 1), 500);
            var offsetX = Math.Clamp(args.OffsetX, 0d, width);
            return Math.Clamp(offsetX / width, 0d, 1d);
        }

        /// <summary>
        /// Fits a byte amplitude array to targetCount bars. A non-positive target gives an empty
        /// array, an empty source gives zeros, an equal length only clamps, and a longer target
        /// interpolates. A shorter target takes the peak of each bucket, so short loud spikes
        /// survive downsampling.
        /// </summary>
        private static int[] ResampleWaveformBars(byte[] source, int targetCount)
        {
            if (targetCount <= 0)
            {
                return [];
            }

            if (source.Length == 0)
            {
                return Enumerable.Repeat(0, targetCount).ToArray();
            }

            if (source.Length == targetCount)
            {
                return source.Select(v => Math.Clamp((int)v, 0, 100)).ToArray();
            }

            if (targetCount > source.Length)
            {
                return InterpolateWaveformBars(source, targetCount);
            }

            var result = new int[targetCount];
            // Buckets are fractional: a source of 10 into 4 gives step 2.5 and ranges [0,2),
            // [2,5), [5,7), [7,10).
            var step = (double)source.Length / targetCount;
            for (var i = 0; i < targetCount; i++)
            {
                var start = (int)Math.Floor(i * step);
                var end = (int)Math.Floor((i + 1) * step);
                // Guards a bucket that rounds to zero width, so every output bar reads at least
                // one source value.
                if (end <= start)
                {
                    end = Math.Min(start + 1, source.Length);
                }

                start = Math.Clamp(start, 0, source.Length - 1);
                // With end at least start + 1 the inner loop always runs, so max is never left at
                // its 0 seed for lack of input.
                end = Math.Clamp(end, start + 1, source.Length);

                var max = 0;
                for (var j = start; j < end; j++)
                {
                    max = Math.Max(max, source[j]);
                }

                result[i] = Math.Clamp(max, 0, 100);
            }

            return result;
        }

        /// <summary>
        /// Linear interpolation between neighbouring source values, mapping the first and last
        /// targets exactly onto the first and last sources. Example: [0, 100] into 5 gives
        /// positions 0, 0.25, 0.5, 0.75, 1 and so 0, 25, 50, 75, 100. Callers reach this only with
        /// targetCount greater than the source length, so targetMaxIndex is at least 1.
        /// </summary>
        private static int[] InterpolateWaveformBars(byte[] source, int targetCount)
        {
            if (source.Length == 1)
            {
                return Enumerable.Repeat(Math.Clamp((int)source[0], 0, 100), targetCount).ToArray();
            }

            var result = new int[targetCount];
            var sourceMaxIndex = source.Length - 1;
            var targetMaxIndex = targetCount - 1;
            var step = (double)sourceMaxIndex / targetMaxIndex;

            for (var i = 0; i < targetCount; i++)
            {
                var sourcePosition = i * step;
                var leftIndex = (int)Math.Floor(sourcePosition);
                // At the final position leftIndex equals sourceMaxIndex, and capping rightIndex
                // keeps the read inside the array.
                var rightIndex = Math.Min(leftIndex + 1, sourceMaxIndex);
                var t = sourcePosition - leftIndex;
                var value = source[leftIndex] + ((source[rightIndex] - source[leftIndex]) * t);
                // Math.Round uses banker's rounding by default, so an exact .5 goes to the even
                // neighbour.
                result[i] = Math.Clamp((int)Math.Round(value), 0, 100);
            }

            return result;
        }

        /// <summary>
        /// Builds the list markup by hand with fixed sequence numbers. Blazor diffs frames by these
        /// numbers, so each call site should keep a stable number across renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sound-list-container " + (IsDirectoryCollapsed ? "directory-collapsed" : "") + " " + (IsAudioTermManagerOpen ? "audio-term-manager-open" : ""));
            if (IsDirectoryCollapsed)
            {
                builder.AddContent(2, RenderDirectoryToggleButton());
            }

            // A global tag search shows results even with no folder selected.
            var isGlobalSearch = HasSearchTags() && (_searchFilter?.IsGlobal ?? false);
            // The body layout appears in history mode, with a selection, during a global search,
            // or while the first view is still loading; otherwise only a header plus a tip or the
            // sample row is shown.
            var showList = IsHistoryMode || _hasSelection || isGlobalSearch || _isInitialViewLoading;
            if (!showList)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "sound-header-row");
                builder.AddAttribute(5, "style", "grid-template-columns:" + GetActiveGridTemplateColumns());
                // Right-clicking the header asks for the term manager; preventDefault suppresses
                // the browser's context menu and stopPropagation keeps outer handlers from
                // reacting.
                builder.AddAttribute(6, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, RequestAudioTermManagerAsync));
                builder.AddEventPreventDefaultAttribute(7, "oncontextmenu", true);
                builder.AddEventStopPropagationAttribute(8, "oncontextmenu", true);
                foreach (var column in GetActiveTermColumns())
                {
                    builder.AddContent(9, RenderHeaderCell(column, IsAudioTermManagerOpen));
                }
                builder.CloseElement();

                if (IsAudioTermManagerOpen)
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "class", "audio-term-sample-area");
                    builder.AddContent(12, RenderAudioTermSampleRow());
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(13, "div");
                    builder.AddAttribute(14, "class", "empty-tip-area");
                    builder.OpenElement(15, "div");
                    builder.AddAttribute(16, "class", "empty-tip");
                    builder.AddContent(17, LKeys.L("尚未选择文件夹"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "sound-pan-area");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "sound-list-layout");

                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "sound-header-viewport");
                // Reference to the header viewport, kept separately from the body scroll areas.
                builder.AddElementReferenceCapture(24, value => _headerScrollAreaRef = value);
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "sound-header-content");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "sound-header-row");
                builder.AddAttribute(29, "style", "grid-template-columns:" + GetActiveGridTemplateColumns());
                builder.AddAttribute(30, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, RequestAudioTermManagerAsync));
                builder.AddEventPreventDefaultAttribute(31, "oncontextmenu", true);
                builder.AddEventStopPropagationAttribute(32, "oncontextmenu", true);
                foreach (var column in GetActiveTermColumns())
                {
                    builder.AddContent(33, RenderHeaderCell(column, IsAudioTermManagerOpen));
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(34, "\r\n                ");
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "sound-body-shell");

                // Both the normal and history panes are always rendered and only toggled with
                // "is-hidden", so their element references and the Virtualize instance survive
                // mode switches.
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "sound-scroll-clip " + (IsHistoryMode ? "is-hidden" : ""));
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "sound-scroll-area");
                builder.AddElementReferenceCapture(41, value => _normalScrollAreaRef = value);
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "sound-scroll-content");
                if (IsAudioTermManagerOpen)
                {
                    builder.AddContent(44, RenderAudioTermSampleRow());
                }
                else
                {
                    // Rows are fetched on demand through LoadSoundsAsync, with a fixed 42px item
                    // height that Virtualize uses to position rows and size its spacers.
                    builder.OpenComponent<Virtualize<SoundListRow>>(45);
                    builder.AddAttribute(46, "ItemsProvider", new ItemsProviderDelegate<SoundListRow>(LoadSoundsAsync));
                    builder.AddAttribute(47, "ItemSize", 42f);
                    builder.AddAttribute(48, "OverscanCount", SoundRowOverscanCount);
                    builder.AddAttribute(49, "ItemContent", (RenderFragment<SoundListRow>)(row => rowBuilder =>
                    {
                        rowBuilder.AddContent(50, RenderSoundRow(row));
                    }));
                    // While an item is still loading, Virtualize draws a skeleton row with the
                    // same grid columns as real rows, so the layout does not shift when data
                    // arrives.
                    builder.AddAttribute(51, "Placeholder", (RenderFragment<PlaceholderContext>)(context => placeholderBuilder =>
                    {
                        placeholderBuilder.OpenElement(52, "div");
                        placeholderBuilder.AddAttribute(53, "class", "sound-list-skeleton-row");
                        placeholderBuilder.AddAttribute(54, "style", "grid-template-columns:" + GetActiveGridTemplateColumns());
                        placeholderBuilder.AddAttribute(55, "aria-hidden", "true");
                        foreach (var column in GetActiveTermColumns())
                        {
                            placeholderBuilder.OpenElement(56, "div");
                            placeholderBuilder.AddAttribute(57, "class", "sound-list-skeleton-cell " + column.CssClass);
                            placeholderBuilder.AddMarkupContent(58, "<span class=\"sound-list-skeleton-bar\"></span>");
                            placeholderBuilder.CloseElement();
                        }
                        placeholderBuilder.CloseElement();
                    }));
                    // Keeps the Virtualize instance so other code can act on it; the capture runs
                    // again whenever the component is recreated.
                    builder.AddComponentReferenceCapture(59, value => _virtualizeRef = (Virtualize<SoundListRow>)value);
                    builder.CloseComponent();
                }
                builder.CloseElement();
                builder.CloseElement();

                // During the first load, twelve skeleton rows are drawn inside the clip; the
                // empty-search tip shows only after loading ends and while the term manager is
                // closed.
                if (_isInitialViewLoading)
                {
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "sound-list-skeleton");
                    builder.AddAttribute(62, "aria-hidden", "true");
                    for (var rowNumber = 0; rowNumber < 12; rowNumber++)
                    {
                        builder.OpenElement(63, "div");
                        builder.AddAttribute(64, "class", "sound-list-skeleton-row");
                        builder.AddAttribute(65, "style", "grid-template-columns:" + GetActiveGridTemplateColumns());
                        foreach (var column in GetActiveTermColumns())
                        {
                            builder.OpenElement(66, "div");
                            builder.AddAttribute(67, "class", "sound-list-skeleton-cell " + column.CssClass);
                            builder.AddMarkupContent(68, "<span class=\"sound-list-skeleton-bar\"></span>");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else if (_showEmptySearchResult && !IsAudioTermManagerOpen)
                {
                    builder.OpenElement(69, "div");
                    builder.AddAttribute(70, "class", "empty-tip-area empty-search-tip-area");
                    builder.AddAttribute(71, "aria-live", "polite");
                    builder.OpenElement(72, "div");
                    builder.AddAttribute(73, "class", "empty-tip");
                    builder.AddContent(74, LKeys.L("没有找到匹配的音频"));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The custom vertical scrollbar track and thumb of the normal pane, captured as
                // element references.
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "sound-vertical-track");
                builder.AddElementReferenceCapture(77, value => _normalVerticalTrackRef = value);
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "sound-vertical-thumb");
                builder.AddElementReferenceCapture(80, value => _normalVerticalThumbRef = value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(81, "\r\n                    ");
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "sound-scroll-clip " + (IsHistoryMode ? "" : "is-hidden"));
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "sound-scroll-area");
                builder.AddElementReferenceCapture(86, value => _historyScrollAreaRef = value);
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "sound-scroll-content");
                if (IsAudioTermManagerOpen)
                {
                    builder.AddContent(89, RenderAudioTermSampleRow());
                }
                else
                {
                    // History rows are all rendered directly, without virtualization, each paired
                    // with its index.
                    for (var index = 0; index < HistorySounds.Count; index++)
                    {
                        var entry = HistorySounds[index];
                        builder.AddContent(90, RenderHistoryRow(entry, index));
                    }
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(91, "\r\n                        ");
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "sound-vertical-track");
                builder.AddElementReferenceCapture(94, value => _historyVerticalTrackRef = value);
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "sound-vertical-thumb");
                builder.AddElementReferenceCapture(97, value => _historyVerticalThumbRef = value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(98, "\r\n                ");
                // Two horizontal bars exist, one per pane, and class toggling shows only the one
                // for the current mode.
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "sound-horizontal-bar " + (IsHistoryMode ? "is-hidden" : ""));
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "sound-horizontal-track");
                builder.AddElementReferenceCapture(103, value => _normalHorizontalTrackRef = value);
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "sound-horizontal-thumb");
                builder.AddElementReferenceCapture(106, value => _normalHorizontalThumbRef = value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(107, "\r\n                ");
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "sound-horizontal-bar " + (IsHistoryMode ? "" : "is-hidden"));
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "sound-horizontal-track");
                builder.AddElementReferenceCapture(112, value => _historyHorizontalTrackRef = value);
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "sound-horizontal-thumb");
                builder.AddElementReferenceCapture(115, value => _historyHorizontalThumbRef = value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            // The stylesheet link sits after the container, so it is emitted on every render
            // whatever branch is taken.
            builder.AddMarkupContent(116, "\r\n<link href=\"css/MainList.css\" rel=\"stylesheet\">");
        }

        [Parameter]
        public EventCallback<SoundSelectionRequest> OnSoundSelectionRequested { get; set; }

        [Parameter]
        public int CurrentSoundId { get; set; }

        [Parameter]
        public bool IsDirectoryCollapsed { get; set; }

        [Parameter]
        public bool IsAudioTermManagerOpen { get; set; }

        [Parameter]
        public EventCallback OnToggleDirectory { get; set; }

        [Parameter]
        public bool IsHistoryMode { get; set; }

        [Parameter]
        public string TriggerPlayMode { get; set; } = "鼠标双击播放";

        /// <summary>
        /// Defaults to an empty list, so the history loop has something to iterate when the parent
        /// supplies nothing.
        /// </summary>
        [Parameter]
        public IReadOnlyList<PlaybackHistoryEntry> HistorySounds { get; set; } = [];

        [Parameter]
        public long CurrentHistoryEntryId { get; set; }

        [Parameter]
        public EventCallback<IReadOnlyList<Sound>> OnSoundExportDragRequested { get; set; }

        [Parameter]
        public EventCallback OnSelectionLimitReached { get; set; }

        [Parameter]
        public EventCallback OnAudioTermManagerRequested { get; set; }

        [Parameter]
        public EventCallback<SoundSortState> OnSortChanged { get; set; }

        /// <summary>
        /// Returns DefaultVirtualWindowSize unchanged; the derived window constants below are
        /// computed from it.
        /// </summary>
        private static int ResolveDebugVirtualWindowSize()
        {
            return DefaultVirtualWindowSize;
        }

        /// <summary>
        /// Returns 0, so DebugTotalCountOffset is zero.
        /// </summary>
        private static int ResolveDebugTotalCountOffset()
        {
            return 0;
        }

        private SearchFilter _searchFilter = new();
        private bool _termConfigDirty = true;
        private static readonly TimeSpan CoverLoadSettleDelay = TimeSpan.FromMilliseconds(140);
        /// <summary>
        /// Cover URIs keyed by album-art id, stored next to a node map and an order list over the
        /// same ids so an id's position in the order can be found without searching the list.
        /// </summary>
        private readonly Dictionary<int, string> _coverUriByAlbumArtId = new();
        private readonly Dictionary<int, LinkedListNode<int>> _coverCacheNodes = new();
        private readonly LinkedList<int> _coverCacheOrder = new();
        /// <summary>
        /// Allows only one holder at a time, so work done under this gate never overlaps.
        /// </summary>
        private readonly SemaphoreSlim _coverLoadGate = new(1, 1);
        private IReadOnlyList<Sound> _latestCoverListSounds = [];
        private IReadOnlyList<Sound> _latestVisibleWaveformSounds = [];
        /// <summary>
        /// Starting density before LoadWaveformDensity reads the setting.
        /// </summary>
        private int _waveformBarCount = 20;
        private string _activeViewKey = string.Empty;
        private readonly Dictionary<string, ScrollSnapshot> _scrollSnapshots = new();
        private readonly Dictionary<int, Sound> _dragSoundById = new();
        private readonly Dictionary<int, Sound> _loadedSoundById = new();
        /// <summary>
        /// Cached rows keyed by list index, alongside an order list, a node map over it, and a
        /// reverse map from sound id to index; the four have to be updated together to stay
        /// consistent.
        /// </summary>
        private readonly Dictionary<int, CachedSoundRow> _listPageCacheByIndex = new();
        private readonly LinkedList<int> _listPageCacheOrder = new();
        private readonly Dictionary<int, LinkedListNode<int>> _listPageCacheOrderNodeByIndex = new();
        private readonly Dictionary<int, int> _listPageCacheIndexBySoundId = new();
        private readonly Dictionary<int, Sound> _selectedSoundById = new();
        private readonly HashSet<int> _selectedSoundIds = [];
        private readonly LinkedList<int> _loadedSoundOrder = new();
        /// <summary>
        /// Static fields initialize in textual order, so VirtualWindowSize must stay above the
        /// fields derived from it, and the shift rows above the edge threshold; reversing them
        /// would read 0.
        /// </summary>
        private static readonly int VirtualWindowSize = ResolveDebugVirtualWindowSize();
        /// <summary>
        /// A window of 20000 uses fixed values; any other size scales. Example: size 1000 gives
        /// shift 250, edge threshold 25 and overscan 16; size 64 gives 32, 8 and 8.
        /// </summary>
        private static readonly int VirtualWindowShiftRows = VirtualWindowSize == 20000
            ? 5000
            : Math.Max(32, VirtualWindowSize / 4);
        private static readonly int VirtualWindowEdgeThresholdRows = VirtualWindowSize == 20000
            ? 500
            : Math.Max(8, VirtualWindowShiftRows / 10);
        private static readonly int SoundRowOverscanCount = VirtualWindowSize == 20000
            ? 16
            : Math.Max(4, Math.Min(16, VirtualWindowSize / 8));
        private static readonly int DebugTotalCountOffset = ResolveDebugTotalCountOffset();
        /// <summary>
        /// How long to wait before a failed preview may be retried once it is visible again.
        /// </summary>
        private static readonly TimeSpan FailedWaveformPreviewVisibleRetryCooldown = TimeSpan.FromMinutes(1);
        private string _queuedVirtualWindowShiftReason = string.Empty;
        /// <summary>
        /// Starts as a completed task, so awaiting it before any thumb drag returns at once.
        /// </summary>
        private Task _thumbDragJumpTask = Task.CompletedTask;
        private string _sortOrderBy = "Name";
        private bool _sortAscending = true;
        private readonly Dictionary<string, SoundListPageCacheSnapshot> _listViewCacheByKey = new();
        private readonly LinkedList<string> _listViewCacheOrder = new();
        [Inject]
        private SettingsService SettingsService { get; set; } = null!;
        [Inject]
        private IJSRuntime JS { get; set; } = null!;
        private readonly List<TermColumn> _termColumns = [];
        private readonly List<TermColumn> _previewTermColumns = [];
        /// <summary>
        /// Default seven-column grid template, used until the term columns are configured.
        /// </summary>
        private string _gridTemplateColumns = "2fr 1.3fr 1fr 1fr 1fr 1fr 1fr";
        private string _previewGridTemplateColumns = "2fr 1.3fr 1fr 1fr 1fr 1fr 1fr";

        private sealed partial class TermItem
        {
            /// <summary>
            /// Get-only auto-properties can be set only from a constructor of this class.
            /// </summary>
            public int Id { get; }
            public string Title { get; }
        }
    }
}
