using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SoundManager.Systems.SoundSystem.Waveform;
using SoundManager.Systems;
using SoundManager.Windows;
using SoundManager.NAudio;
using SoundManager.Model;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SoundManager.Components.Pages.MainComponents;

public class MainContent : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Message shown in the waveform error overlay and stored as the unavailable reason when a
    /// decode produces zero duration or zero points. TryStartPlayback also shows it when it refuses
    /// a sound already blocked for that reason.
    /// </summary>
    private const string NoAudioDataMessage = "音频时长为零或无有效音频数据";

    //耦合的类
    private AudioPlaybackService _audio = new();

    /// <summary>
    /// Ticker that drives position updates during playback. StartPlaybackTimer replaces it, and
    /// StopPlaybackTimer disposes it together with _playbackCts, which ends the loop waiting on it.
    /// </summary>
    private PeriodicTimer? _playbackTimer;
    private CancellationTokenSource? _playbackCts;

    /// <summary>
    /// Current sound. Null switches the render tree to the empty card and makes OnParametersSet
    /// stop the audio and reset every per-sound cache. A different instance, compared by reference
    /// and not by Id, counts as a new sound.
    /// </summary>
    [Parameter] public Sound Sound { get; set; }
    [Parameter] public EventCallback<Sound> SoundChanged { get; set; }
    /// <summary>
    /// Raised after previous/next navigation with the history entry id of the target. The id is 0
    /// when the target came from a folder or a search query.
    /// </summary>
    [Parameter] public EventCallback<long> OnAdjacentSoundNavigated { get; set; }
    [Parameter] public EventCallback<Sound> OnPlaybackStarted { get; set; }
    [Parameter] public EventCallback<Sound> OnSoundMissingDetected { get; set; }
    [Parameter] public EventCallback<Sound> OnSoundRecoveredDetected { get; set; }
    [Parameter] public EventCallback<Sound> OnSoundUnavailableDetected { get; set; }
    [Parameter] public EventCallback<Sound> OnSoundUnavailableRecovered { get; set; }
    /// <summary>
    /// Folder used for navigation outside history mode. A value of 0 or below disables folder
    /// navigation, and also disables tag-search navigation unless the search is global.
    /// </summary>
    [Parameter] public int CurrentFolderId { get; set; }
    [Parameter] public string TriggerPlayMode { get; set; } = "鼠标双击播放";
    [Parameter] public SearchFilter SearchFilter { get; set; } = new SearchFilter();
    [Parameter] public string SoundSortOrderBy { get; set; } = "Name";
    [Parameter] public bool SoundSortAscending { get; set; } = true;
    [Parameter] public bool IsHistoryMode { get; set; }
    [Parameter] public long CurrentHistoryEntryId { get; set; }
    /// <summary>
    /// List walked by LoadAdjacentHistorySound when IsHistoryMode is set. Entries are located first
    /// by CurrentHistoryEntryId and then by sound Id.
    /// </summary>
    [Parameter] public IReadOnlyList<PlaybackHistoryEntry> HistorySounds { get; set; } = Array.Empty<PlaybackHistoryEntry>();
    [Parameter] public EventCallback<bool> OnHistoryModeChanged { get; set; }
    [Parameter] public EventCallback OnExportPathInvalid { get; set; }
    [Parameter] public EventCallback<bool> OnExportDragHintChanged { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Export drags go through this service. When it also implements IPreparableExportDragService,
    /// a request is prepared at pointer-down and cleared when the gesture ends.
    /// </summary>
    [Inject] private IExportDragService ExportDragService { get; set; } = default!;
    [Inject] private ISourceFileDragService SourceFileDragService { get; set; } = default!;
    [Inject] private ExportManager ExportManager { get; set; } = default!;
    [Inject] private SettingsService SettingsService { get; set; } = default!;
    [Inject] private IFileClipboardService FileClipboardService { get; set; } = default!;
    [Inject] private IMainWaveformService MainWaveformService { get; set; } = default!;

    /// <summary>
    /// Candidate major-tick intervals in seconds, in ascending order. ChooseNiceStep only picks
    /// from this list, so a major tick interval always lies between 0.005 and 60 seconds.
    /// </summary>
    private static readonly double[] NiceSteps = new[] { 0.005, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1.0, 2.0, 5.0, 10.0, 15.0, 20.0, 30.0, 60.0 };

    // ===== 数据保持不变 =====
    private double _speed = 1.0;
    /// <summary>
    /// Pitch is held in semitones in the range -12..12 and becomes a playback factor of
    /// 2^(pitch/12): 12 gives 2.0, -12 gives 0.5 and 0 gives 1.0.
    /// </summary>
    private const double DefaultPitch = 0;
    private const double MinPitch = -12;
    private const double MaxPitch = 12;
    private double _pitch = DefaultPitch;
    private const double DefaultSpeed = 1.0;
    /// <summary>
    /// Speed is clamped to 0.5..5.0 and passed to the player unchanged as its rate.
    /// </summary>
    private const double MinSpeed = 0.5;
    private const double MaxSpeed = 5.0;
    private const int DefaultVolume = 50;
    /// <summary>
    /// Volume as an integer percent from 0 to 100. The player receives _volume / 100f; the
    /// side-panel script receives _volume / TargetMajorPixel, which is also a 0..1 fraction because
    /// that constant is 100.
    /// </summary>
    private int _volume = 50;
    /// <summary>
    /// Last volume above zero, restored on unmute. Unmuting falls back to DefaultVolume when this
    /// is 0.
    /// </summary>
    private int _lastNonMutedVolume = 50;
    private bool _isMuted = false;
    private bool _isMonoMode = false;
    private bool _isAutoPlayEnabled = false;
    private bool _isLoopEnabled = false;
    private bool _isHistoryListEnabled = false;
    private bool _isPlayheadVisible = true;
    /// <summary>
    /// Set before the Sound parameter changes, either by navigation or by
    /// SetNextExternalSelectionAutoPlay. OnParametersSet reads and clears it on every call, and
    /// starts playback only when that same call also sees a new Sound instance.
    /// </summary>
    private bool _pendingAutoPlayForNextSoundChange = false;
    private bool _isPreviousPressed = false;
    private bool _isNextPressed = false;
    private const string DefaultCoverImageSource = "images/logo.svg";
    private string _coverImageSource = DefaultCoverImageSource;
    private CancellationTokenSource? _coverLoadCts;
    /// <summary>
    /// Incremented by every ResetCoverImage. A cover load captures the value when it starts and
    /// drops its result if the counter has moved on by the time it finishes.
    /// </summary>
    private long _coverLoadSequence;

    /// <summary>
    /// Shortest selection, in seconds, that dragging a handle can leave. It equals the smallest
    /// NiceSteps entry.
    /// </summary>
    private double MinSelectionLength = 0.005;
    /// <summary>
    /// Horizontal distance in pixels below which a press and release count as a tap rather than a
    /// drag.
    /// </summary>
    private double ClickThreshold = 5.0;

    /// <summary>
    /// Left edge of the timeline in client coordinates, refreshed by OnTimelineRectChanged and
    /// OnGlobalMouseMove. Every conversion from a pointer X to a time subtracts it.
    /// </summary>
    private double TimelineLeft = 0;
    private double TimelineWidth = 1000;

    // 状态变量
    private bool IsPlaying => _audio.IsPlaying;

    /// <summary>
    /// False until OnAfterRenderAsync has imported the timeline module and registered this
    /// component. OnParametersSet resets it when Sound becomes null, so the next sound repeats the
    /// set-up against freshly rendered elements.
    /// </summary>
    private bool _jsInitialized = false;
    private ElementReference TimelineBodyRef;
    private ElementReference WaveformCanvasRef;
    private ElementReference VolumeTextRef;
    private ElementReference VolumeBarRef;
    private ElementReference VolumeFillRef;
    private ElementReference VolumeLabelRef;
    private ElementReference SpeedInputRef;
    private ElementReference PitchInputRef;
    private ElementReference PitchGroupRef;
    private ElementReference SpeedGroupRef;
    private ElementReference VolumeGroupRef;
    private ElementReference AudioTitleRef;
    /// <summary>
    /// Module for the pitch, speed and volume controls. It is null until the first initialisation,
    /// and every call to it is skipped while it is null.
    /// </summary>
    private IJSObjectReference? _sidePanelJs;
    private IJSObjectReference? _jsModule;
    private IJSObjectReference? _titleJs;
    /// <summary>
    /// Created once and reused for every showing of a sound; the side panel and the timeline module
    /// receive the same reference.
    /// </summary>
    private DotNetObjectReference<MainContent>? _dotNetRef;
    private double _dragStartX;
    private bool _didActuallyDrag = false;
    /// <summary>
    /// Width of the timeline body in pixels, and the divisor of every X-to-time conversion. Until
    /// the first OnTimelineRectChanged it is 0, so the ruler has no ticks and waveform builds wait.
    /// </summary>
    private double TimelineViewportWidth;
    /// <summary>
    /// Length used by the timeline. It comes from the Sound metadata, or from the waveform decode
    /// when the metadata reports zero.
    /// </summary>
    private double DurationSeconds = 0;
    private double CurrentTime = 0;
    /// <summary>
    /// Selection bounds in seconds. With no visible selection they are normally 0 and
    /// DurationSeconds, which lets SelectEnd serve as the playback stop point in both cases.
    /// </summary>
    private double SelectStart = 0;
    private double SelectEnd = 0;
    private bool IsSelectionVisible = false;
    /// <summary>
    /// Time under the pointer at the press; a new selection is anchored here.
    /// </summary>
    private double CreateSelectionStart = 0;
    /// <summary>
    /// Snapshot of the playhead and the selection taken at pointer-down. Mouse-up and click
    /// handling consult it so that a short accidental drag can fall back to the state before the
    /// press.
    /// </summary>
    private double _originalCurrentTime;
    private bool _originalSelectionVisible = false;
    private double _originalSelectStart = 0;
    private double _originalSelectEnd = 0;
    /// <summary>
    /// _createSelectionDirection is 0 until the first qualifying move of a new selection, then 1
    /// when dragging right of the anchor or -1 when dragging left. DragTarget names what the
    /// pointer currently moves.
    /// </summary>
    private int _createSelectionDirection = 0; private enum DragTarget { None, Playhead, SelectLeft, SelectRight, CreateSelection, MovePlayheadInSelection }
    private DragTarget _dragTarget = DragTarget.None;
    /// <summary>
    /// While true, the playback ticker leaves CurrentTime alone, so the position set by the pointer
    /// is not overwritten by the player's position.
    /// </summary>
    private bool _isUserScrubbing = false;
    /// <summary>
    /// Sound instance seen by the previous OnParametersSet. Comparing references with it decides
    /// whether the selection, playhead and waveform are reset.
    /// </summary>
    private Sound? _lastSound = null;
    /// <summary>
    /// Pointer travel in pixels needed inside a selection before an export drag starts. It is
    /// measured as a straight-line distance over both axes.
    /// </summary>
    private const double ExportDragThreshold = 8d;
    private bool _wasPlayingBeforeDrag = false;
    /// <summary>
    /// Blocks a second export or source-file drag while a platform drag is running; the finally
    /// blocks clear it.
    /// </summary>
    private bool _exportDragInProgress = false;
    /// <summary>
    /// True when the press began on the playhead bubble rather than on the track. Moves inside a
    /// selection then scrub the playhead instead of starting an export drag.
    /// </summary>
    private bool _dragFromPlayhead = false;
    private double _lastMouseX;
    private double _lastMouseY;
    private double _dragStartY;
    /// <summary>
    /// Used by the tap filter in HandleDragMove, which ignores the first JS move event when it
    /// arrives within 30 ms of the press.
    /// </summary>
    private long _mouseDownTicks;
    private int _moveEventsSinceDown = 0;
    /// <summary>
    /// Set on pointer-down and cleared once a selection drag really begins or the mouse-up is
    /// handled. OnTimelineClick acts only while it is still set.
    /// </summary>
    private bool _pendingTapClick = false;
    /// <summary>
    /// Preferred spacing between major ticks. It is also the divisor of 100 in the volume and
    /// preview amplitude conversions.
    /// </summary>
    private const double TargetMajorPixel = 100;
    /// <summary>
    /// Accepted spacing range for major ticks. ChooseNiceStep moves to a neighbouring step when the
    /// spacing falls outside it.
    /// </summary>
    private const double MinMajorPixel = 60;
    private const double MaxMajorPixel = 140;
    /// <summary>
    /// Tick labels closer together than this many pixels are thinned out.
    /// </summary>
    private const double MinLabelPixel = 40;
    /// <summary>
    /// Preview amplitudes are scaled so that the loudest preview value reaches 0.72 of full height.
    /// </summary>
    private const float WaveformPreviewPlaceholderAmplitudeScale = 0.72f;

    /// <summary>
    /// Waveform data currently drawn: either the real build result or the resampled preview, and
    /// null while nothing is drawn.
    /// </summary>
    private WaveformData? _waveform;
    private bool _isWaveformLoading;
    /// <summary>
    /// Id of the sound whose decode produced no duration or no points. TryStartPlayback refuses to
    /// play it until a later build for the same id succeeds.
    /// </summary>
    private int? _noAudioDataSoundId;
    /// <summary>
    /// Canvas width in pixels, used as the point count for waveform builds. OnTimelineRectChanged
    /// and OnWaveformCanvasResized set it.
    /// </summary>
    private int WaveformPixelWidth = 0;  // JS 实际像素宽度
    private CancellationTokenSource? _waveformCts;
    /// <summary>
    /// Incremented for each waveform request. Builds and preview draws compare against it after
    /// each await and drop their result once it has moved on.
    /// </summary>
    private long _waveformSeq;
    /// <summary>
    /// Together with _lastWaveformWidth and _lastWaveformPath, this records the last requested
    /// build. RequestWaveformBuildIfChanged starts a new build only when one of them differs.
    /// </summary>
    private int? _lastWaveformSoundId;
    private int _lastWaveformWidth;
    private bool _waveformDirty = true;
    /// <summary>
    /// A non-empty message here replaces the loading overlay with the error overlay in the render
    /// tree.
    /// </summary>
    private string _waveformErrorMessage = string.Empty;
    private string _lastWaveformPath = string.Empty;
    /// <summary>
    /// The public shortcut entry points wrap the private handlers and then request a render through
    /// InvokeAsync, because they are not Blazor event handlers that re-render on their own.
    /// </summary>
    public async Task TogglePlayPauseFromShortcutAsync()
    {
        await TogglePlayAsync();
        await InvokeAsync(StateHasChanged);
    }

    public async Task SelectPreviousFileFromShortcutAsync()
    {
        await PlayPreviousAsync();
        await InvokeAsync(StateHasChanged);
    }

    public async Task SelectNextFileFromShortcutAsync()
    {
        await PlayNextAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Always restarts from 0, whatever the playhead position; SelectEnd still bounds where
    /// playback stops.
    /// </summary>
    public async Task PlayCurrentFromExternalTriggerAsync()
    {
        if (Sound == null)
            return;

        CurrentTime = 0;

        if (TryStartPlayback(Sound.GetFullPath(), 0, SelectEnd))
        {
            StartPlaybackTimer();
            await NotifyPlaybackStartedAsync();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Maps a 0..1 ratio onto the sound's length, so 0.25 of a 40 s sound gives 10 s, then clamps
    /// into a visible selection. Without playAfterSeek, a sound that is already playing restarts at
    /// the new point and a paused one only moves its playhead.
    /// </summary>
    public async Task SeekToRatioFromPreviewAsync(double ratio, bool playAfterSeek)
    {
        if (Sound == null)
            return;

        var target = Math.Clamp(ratio, 0d, 1d) * DurationSeconds;
        CurrentTime = ClampPlayhead(target);

        if (playAfterSeek)
        {
            if (TryStartPlayback(Sound.GetFullPath(), CurrentTime, SelectEnd))
            {
                StartPlaybackTimer();
                await NotifyPlaybackStartedAsync();
            }
        }
        else
        {
            SeekIfPlaying();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Jumps to the selection start, or to 0 when there is no selection, and re-seeks only if audio
    /// is playing.
    /// </summary>
    public async Task JumpToClipStartFromShortcutAsync()
    {
        if (Sound == null)
            return;

        CurrentTime = IsSelectionVisible ? SelectStart : 0;
        SeekIfPlaying();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The delta is added to the current percent and clamped, so 95 + 10 gives 100; the change also
    /// leaves mute.
    /// </summary>
    public async Task AdjustVolumeFromShortcutAsync(int delta)
    {
        var targetVolume = Math.Clamp(_volume + delta, 0, 100);
        await SetVolumeFromShortcutAsync(targetVolume);
    }

    public async Task MuteFromShortcutAsync()
    {
        await ToggleMuteAsync();
    }

    /// <summary>
    /// Unlike the JS-originated volume changes, this path writes the new value back to the
    /// side-panel script as a 0..1 fraction, so 70 becomes 0.7 and the slider matches.
    /// </summary>
    private async Task SetVolumeFromShortcutAsync(int targetVolume)
    {
        SetVolumeState(targetVolume, exitMute: true);

        if (_sidePanelJs != null)
        {
            await _sidePanelJs.InvokeVoidAsync(
                "setVolumePercent",
                _volume / TargetMajorPixel
            );
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Muting remembers the current volume and sets 0; unmuting restores the remembered value. For
    /// example, at 35 muting stores 35 and sets 0, and unmuting returns to 35. If the volume is
    /// already 0 when muting, the earlier remembered value is kept.
    /// </summary>
    private async Task ToggleMuteAsync()
    {
        if (_isMuted)
        {
            var fallbackVolume = _lastNonMutedVolume > 0
                ? _lastNonMutedVolume
                : DefaultVolume;

            SetVolumeState(fallbackVolume, exitMute: true);
        }
        else
        {
            if (_volume > 0)
            {
                _lastNonMutedVolume = _volume;
            }

            _isMuted = true;
            _volume = 0;

            if (_audio != null)
                _audio.Volume = 0f;
        }

        if (_sidePanelJs != null)
        {
            await _sidePanelJs.InvokeVoidAsync(
                "setVolumePercent",
                _volume / TargetMajorPixel
            );
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Central volume setter. It clamps to 0..100, optionally clears the mute flag, remembers any
    /// non-zero value for unmute and forwards value/100 to the player. It neither renders nor
    /// updates the side panel.
    /// </summary>
    private void SetVolumeState(int value, bool exitMute)
    {
        _volume = Math.Clamp(value, 0, 100);

        if (exitMute)
        {
            _isMuted = false;
        }

        if (_volume > 0)
        {
            _lastNonMutedVolume = _volume;
        }

        if (_audio != null)
            _audio.Volume = _volume / 100f;
    }

    /// <summary>
    /// Returns Ignored when there is no sound, when VIP access is refused (after opening the user
    /// window) or when the snapshot is invalid. Returns InvalidExportPath when the configured
    /// folder is blank or absent. Otherwise it renders the selection, or the whole sound when there
    /// is none, to a new WAV in the export folder and hands that file to the clipboard service.
    /// </summary>
    public async Task<ShortcutExportResult> ExportSelectionToCustomFolderFromShortcutAsync()
    {
        if (Sound == null)
            return ShortcutExportResult.Ignored;

        if (!EnsureVipAccessForExport())
            return ShortcutExportResult.Ignored;

        var exportPath = SettingsService.GetExportPath();
        if (string.IsNullOrWhiteSpace(exportPath) || !Directory.Exists(exportPath))
            return ShortcutExportResult.InvalidExportPath;

        var snapshot = BuildShortcutExportSnapshot();
        if (!snapshot.IsValid)
            return ShortcutExportResult.Ignored;

        var baseName = string.IsNullOrWhiteSpace(snapshot.SuggestedFileName)
            ? "Export"
            : Path.GetFileNameWithoutExtension(snapshot.SuggestedFileName);

        // For a sound named Rain.mp3 the name is Rain_ followed by a local timestamp, an
        // underscore and a 32-digit GUID, with a .wav extension. The GUID keeps repeated exports
        // within the same second apart.
        var fileName = $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.wav";
        var outputPath = Path.Combine(exportPath, fileName);

        //原本的剪贴板存储时首先存储为temp文件，复用代码，先保存到输出目录下，再使用这里提供的复制到剪贴板的方法 用于实现输出与复制的同时进行

        await Task.Run(() =>
        {
            // Both access scopes are held for the whole write and released by using when the
            // lambda ends.
            using var sourceFileScope = ExternalFolderAccessSystem.OpenFileScope(snapshot.SourceFilePath);
            using var outputFolderScope = ExternalFolderAccessSystem.OpenFolderScope(exportPath);
            // SkipTime and TakeTime select the range: a 2.0–5.5 s selection skips 2.0 s and takes
            // 3.5 s, and a reversed range takes 0.
            var writer = new SoundFileWriter
            {
                Pitch = snapshot.Pitch,
                Rate = snapshot.Rate,
                Volume = snapshot.Volume,
                IsMono = snapshot.IsMono,
                SkipTime = snapshot.SelectStart,
                TakeTime = Math.Max(0, snapshot.SelectEnd - snapshot.SelectStart)
            };

            writer.Save(
                snapshot.SourceFilePath,
                outputPath
            );
        });

        //最后方法调用会自动复制输出到剪贴板
        var result = await FileClipboardService.SetCopiedFileAsync(
            new FileClipboardRequest
            {
                FilePath = outputPath
            });

        return result.Status == FileClipboardStatus.Success
            ? ShortcutExportResult.Success
            : ShortcutExportResult.Success;
    }

    /// <summary>
    /// Without a visible selection, the snapshot spans 0..DurationSeconds instead of using the
    /// stored SelectStart and SelectEnd.
    /// </summary>
    private ExportSelectionSnapshot BuildShortcutExportSnapshot()
    {
        var selectStart = 0d;
        var selectEnd = DurationSeconds;

        if (IsSelectionVisible)
        {
            selectStart = SelectStart;
            selectEnd = SelectEnd;
        }

        return new ExportSelectionSnapshot(
            sourceFilePath: Sound?.GetFullPath() ?? string.Empty,
            selectStart: selectStart,
            selectEnd: selectEnd,
            isMono: _isMonoMode,
            pitch: (float)Math.Pow(2, _pitch / MaxPitch),
            rate: (float)_speed,
            volume: _volume / 100f,
            suggestedFileName: Sound?.Name
        );
    }

    /// <summary>
    /// VIP users pass and trigger a background refresh of the user info. Others get the user
    /// window, and the method returns false.
    /// </summary>
    private bool EnsureVipAccessForExport()
    {
        if (IsVipAvailable)
        {
            UserSystem.RefreshUserInfoForVipUsageInBackground();
            return true;
        }

        OpenVipUserWindow();
        return false;
    }

    /// <summary>
    /// Single gate for starting or seeking playback, with a fixed order: existence check, then the
    /// no-audio-data block, then clearing the missing flag and the error overlay, and only then the
    /// player call. A failed player call shows the decode-failure state; a successful one clears
    /// the unavailable flag. Every failure path logs the elapsed time and returns false, so callers
    /// skip starting the ticker.
    /// </summary>
    private bool TryStartPlayback(string filePath, double startTimeSeconds, double playEnd = double.MaxValue)
    {
        var stopwatch = Stopwatch.StartNew();
        var soundId = Sound?.Id ?? 0;

        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                WaveformDiagnosticLog.Info($"PlaybackMissing soundId:{soundId}; elapsedMs:{stopwatch.ElapsedMilliseconds}; {WaveformDiagnosticLog.DescribePath(filePath)}");
                ShowMissingAudioFileState();
                return false;
            }

            // A sound whose last waveform build found no audio is refused here, and stays refused
            // until a later build clears _noAudioDataSoundId.
            if (_noAudioDataSoundId == soundId)
            {
                WaveformDiagnosticLog.Info($"PlaybackNoAudioDataBlocked soundId:{soundId}; elapsedMs:{stopwatch.ElapsedMilliseconds}; {WaveformDiagnosticLog.DescribePath(filePath)}");
                ShowAudioDecodeFailureState(NoAudioDataMessage);
                return false;
            }
            // Fire-and-forget because this method is synchronous; the state change is persisted
            // and reported in the background.
            _ = MarkCurrentSoundRecoveredAsync();
            ClearWaveformErrorState();

            if (!_audio.Play(filePath, startTimeSeconds, playEnd))
            {
                WaveformDiagnosticLog.Info($"PlaybackReaderUnavailable soundId:{soundId}; elapsedMs:{stopwatch.ElapsedMilliseconds}; {WaveformDiagnosticLog.DescribePath(filePath)}");
                ShowAudioDecodeFailureState();
                return false;
            }

            _ = MarkCurrentSoundUnavailableRecoveredAsync();
            return true;
        }
        catch (FileNotFoundException)
        {
            // Absence of the file or its folder leads to the missing-file state. Access denial and
            // any other exception lead to the decode-failure state.
            WaveformDiagnosticLog.Info($"PlaybackFileNotFound soundId:{soundId}; elapsedMs:{stopwatch.ElapsedMilliseconds}; {WaveformDiagnosticLog.DescribePath(filePath)}");
            ShowMissingAudioFileState();
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            WaveformDiagnosticLog.Info($"PlaybackDirectoryNotFound soundId:{soundId}; elapsedMs:{stopwatch.ElapsedMilliseconds}; {WaveformDiagnosticLog.DescribePath(filePath)}");
            ShowMissingAudioFileState();
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            WaveformDiagnosticLog.Info($"PlaybackUnauthorized soundId:{soundId}; elapsedMs:{stopwatch.ElapsedMilliseconds}; message:{ex.Message}; {WaveformDiagnosticLog.DescribePath(filePath)}");
            ShowAudioDecodeFailureState();
            return false;
        }
        catch (Exception ex)
        {
            WaveformDiagnosticLog.Info($"PlaybackException soundId:{soundId}; elapsedMs:{stopwatch.ElapsedMilliseconds}; type:{ex.GetType().Name}; message:{ex.Message}; {WaveformDiagnosticLog.DescribePath(filePath)}");
            ShowAudioDecodeFailureState();
            return false;
        }
    }

    private void ShowAudioDecodeFailureState(string message = "音频解码失败或格式不支持")
    {
        ShowAudioUnavailableState(message);
    }

    /// <summary>
    /// Replaces any running ticker, then polls every 30 ms on a pool thread. The loop works on
    /// local copies of the token source and timer, so a later restart, which cancels and replaces
    /// the fields, ends this loop instead of letting it pick up the new timer. While the user is
    /// scrubbing it neither reads the player position nor renders.
    /// </summary>
    private void StartPlaybackTimer()
    {
        _playbackCts?.Cancel();
        _playbackTimer?.Dispose();

        _playbackCts = new CancellationTokenSource();
        _playbackTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(30));

        var localCts = _playbackCts;
        var localTimer = _playbackTimer;

        _ = Task.Run(async () =>
        {
            try
            {
                // The loop ends with OperationCanceledException when StopPlaybackTimer or a
                // restart cancels the token; the catch below treats that as a normal exit.
                while (localTimer is not null && await localTimer.WaitForNextTickAsync(localCts.Token))
                {
                    if (!_isUserScrubbing)
                    {
                        if (_audio.IsPlaying)
                        {
                            // The position is read only while the player reports playing, so after
                            // a pause the loop keeps rendering the last CurrentTime.
                            CurrentTime = _audio.CurrentTime;
                        }

                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// Cancels and disposes, then clears both fields so the next StartPlaybackTimer starts clean
    /// and repeated stops do nothing.
    /// </summary>
    private void StopPlaybackTimer()
    {
        _playbackCts?.Cancel();
        _playbackTimer?.Dispose();
        _playbackCts = null;
        _playbackTimer = null;
    }

    /// <summary>
    /// Stops the audio and the ticker without touching CurrentTime or any state on the Sound.
    /// </summary>
    public void StopPlaybackImmediately()
    {
        if (_audio != null)
            _audio.Stop();

        StopPlaybackTimer();
    }

    /// <summary>
    /// Detaches OnPlaybackEnded before disposing the player, so no ended event reaches this
    /// component afterwards. _audio is not replaced here.
    /// </summary>
    public async ValueTask DisposeAudioAsync()
    {
        _audio.PlaybackEnded -= OnPlaybackEnded;
        StopPlaybackTimer();
        _audio.Dispose();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the cover load and the waveform build and stops the playback timer, then releases
    /// the JS modules. The timeline module is told to stop observing and to drop its .NET reference
    /// before it is disposed, and the .NET reference itself is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // ResetCoverImage also advances the cover sequence, so a cover load still in flight
        // discards its result.
        ResetCoverImage();
        _waveformCts?.Cancel();
        _waveformCts?.Dispose();
        StopPlaybackTimer();

        if (_jsModule != null)
        {
            await _jsModule.InvokeVoidAsync("unobserveTimelineRect");
            await _jsModule.InvokeVoidAsync("clearDotNetHelper");
            await _jsModule.DisposeAsync();
        }
        if (_sidePanelJs != null)
        {
            await _sidePanelJs.DisposeAsync();
        }
        if (_titleJs != null)
        {
            await _titleJs.DisposeAsync();
        }

        _dotNetRef?.Dispose();
    }

    /// <summary>
    /// Before playing, a playhead outside the selection moves to SelectStart, and a playhead at the
    /// end of an unselected sound moves to 0. Playback then runs to SelectEnd; for example, with a
    /// 2–5 s selection and the playhead at 7 s, play restarts at 2 s. While playing, it only pauses
    /// and leaves the ticker running.
    /// </summary>
    private async Task TogglePlayAsync()
    {
        if (Sound == null) return;

        if (!IsPlaying)
        {
            if (IsSelectionVisible && (CurrentTime < SelectStart || CurrentTime > SelectEnd))
            {
                CurrentTime = SelectStart;
            }
            else if (!IsSelectionVisible && CurrentTime >= DurationSeconds)
            {
                CurrentTime = 0;
            }
            else if (IsSelectionVisible && CurrentTime >= SelectEnd)
            {
                CurrentTime = SelectStart;
            }

            if (TryStartPlayback(Sound.GetFullPath(), CurrentTime, SelectEnd))
            {
                StartPlaybackTimer();
                await NotifyPlaybackStartedAsync();
            }
        }
        else
        {
            _audio.Pause();
        }
    }

    /// <summary>
    /// Reports the current sound to the parent after a start from a user, shortcut, navigation or
    /// external action. The loop restart in OnPlaybackEnded and the restarts in SeekIfPlaying do
    /// not call it.
    /// </summary>
    private async Task NotifyPlaybackStartedAsync()
    {
        if (Sound is not null)
        {
            await OnPlaybackStarted.InvokeAsync(Sound);
        }
    }

    /// <summary>
    /// Called by the side-panel script while the pitch control moves: it clamps and updates the
    /// player without rendering. The commit and reset variants reuse it and then request a render.
    /// </summary>
    [JSInvokable]
    public void OnPitchPreviewFromJs(double value)
    {
        _pitch = Math.Clamp(value, MinPitch, MaxPitch);

        if (_audio != null)
            _audio.Pitch = (float)Math.Pow(2, _pitch / MaxPitch);
    }

    [JSInvokable]
    public void OnPitchCommitFromJs(double value)
    {
        OnPitchPreviewFromJs(value);
        InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public void OnPitchResetFromJs()
    {
        OnPitchPreviewFromJs(DefaultPitch);
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Speed counterpart of the pitch callbacks: it clamps to 0.5..5.0 and passes the value
    /// straight to the player as its rate.
    /// </summary>
    [JSInvokable]
    public void OnSpeedPreviewFromJs(double value)
    {
        _speed = Math.Clamp(value, MinSpeed, MaxSpeed);

        if (_audio != null)
            _audio.Rate = (float)_speed;
    }

    [JSInvokable]
    public void OnSpeedCommitFromJs(double value)
    {
        OnSpeedPreviewFromJs(value);
        InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public void OnSpeedResetFromJs()
    {
        OnSpeedPreviewFromJs(DefaultSpeed);
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The script reports volume as a 0..1 fraction, which is rounded to a whole percent (0.456
    /// becomes 46). Any change clears mute.
    /// </summary>
    [JSInvokable]
    public void OnVolumePreviewFromJs(double percent)
    {
        SetVolumeState((int)Math.Round(percent * 100.0), exitMute: true);
    }

    [JSInvokable]
    public void OnVolumeCommitFromJs(double percent)
    {
        SetVolumeState((int)Math.Round(percent * 100.0), exitMute: true);
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Reset returns to 50 and also writes the value back to the script. That call is
    /// fire-and-forget because this callback is synchronous.
    /// </summary>
    [JSInvokable]
    public void OnVolumeResetFromJs()
    {
        SetVolumeState(DefaultVolume, exitMute: true);

        if (_sidePanelJs != null)
        {
            _ = _sidePanelJs.InvokeVoidAsync(
                "setVolumePercent",
                _volume / TargetMajorPixel
            );
        }

        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Imports the side-panel module once, then gives it the control elements, the .NET reference
    /// for callbacks and the current pitch, speed and volume fraction. _dotNetRef must exist first;
    /// OnAfterRenderAsync creates it before calling this method.
    /// </summary>
    private async Task InitSidePanelJsAsync()
    {
        if (_sidePanelJs is null)
        {
            _sidePanelJs = await JS.InvokeAsync<IJSObjectReference>(
                "import",
                "/js/MCSidePanel.js"
            );
        }

        await _sidePanelJs.InvokeVoidAsync(
            "initSidePanelControls",
            PitchGroupRef,
            PitchInputRef,
            SpeedGroupRef,
            SpeedInputRef,
            VolumeGroupRef,
            VolumeBarRef,
            VolumeFillRef,
            VolumeLabelRef,
            VolumeTextRef,
            _dotNetRef,
            _pitch,
            _speed,
            _volume / TargetMajorPixel
        );
    }

    private async Task PlayPreviousAsync()
    {
        await NavigateAdjacentSoundAsync(-1, playAfterNavigation: true);
    }

    private async Task PlayNextAsync()
    {
        await NavigateAdjacentSoundAsync(1, playAfterNavigation: true);
    }

    /// <summary>
    /// Moves to the previous (-1) or next (1) sound; outside history mode it needs a folder or a
    /// global search. It assigns Sound locally, raises SoundChanged and OnAdjacentSoundNavigated,
    /// then checks that the file exists. Playback is not started here: it is requested through
    /// _pendingAutoPlayForNextSoundChange and carried out by OnParametersSet. With no target
    /// nothing changes, and exceptions are only logged.
    /// </summary>
    private async Task NavigateAdjacentSoundAsync(
        int direction,
        bool playAfterNavigation = false)
    {
        var currentSound = Sound;

        if (currentSound is null)
            return;

        if (!IsHistoryMode && !CanLoadNavigationQueue())
            return;

        var navigateWatch = Stopwatch.StartNew();

        try
        {
            var target = await LoadAdjacentNavigationSoundAsync(currentSound.Id, direction);

            if (target is null)
                return;

            var newSound = target.Sound;

            Sound = newSound;
            _pendingAutoPlayForNextSoundChange = playAfterNavigation;

            await SoundChanged.InvokeAsync(newSound);
            await OnAdjacentSoundNavigated.InvokeAsync(target.HistoryEntryId);
            await VerifyCurrentSoundAvailabilityAsync();
            await InvokeAsync(StateHasChanged);

            // Without autoplay only the ticker stops here; the audio itself stops in
            // OnParametersSet when the new sound is applied.
            if (!playAfterNavigation)
                StopPlaybackTimer();

            WaveformDiagnosticLog.Slow(
                "NavigationAdjacentSound",
                navigateWatch,
                $"direction:{direction}; currentSoundId:{currentSound.Id}; soundId:{newSound.Id}"
            );
        }
        catch (Exception ex)
        {
            WaveformDiagnosticLog.Info(
                $"NavigationAdjacentException direction:{direction}; elapsedMs:{navigateWatch.ElapsedMilliseconds}; type:{ex.GetType().Name}; message:{ex.Message}"
            );
        }
    }

    /// <summary>
    /// Picks the source in a fixed order: the history list in history mode, the tag search when any
    /// tag is set, otherwise the current folder with the parent's sort order. Targets from outside
    /// history carry entry id 0.
    /// </summary>
    private async Task<AdjacentNavigationTarget?> LoadAdjacentNavigationSoundAsync(
        int currentSoundId,
        int direction)
    {
        if (IsHistoryMode)
        {
            return LoadAdjacentHistorySound(currentSoundId, direction);
        }

        if (HasSearchTags())
        {
            return await LoadSearchAdjacentNavigationSoundAsync(currentSoundId, direction);
        }

        if (CurrentFolderId <= 0)
            return null;

        var targetSound = await SoundSearchSystem.GetAdjacentFolderSoundAsync(
            CurrentFolderId,
            currentSoundId,
            direction,
            SoundSortOrderBy,
            SoundSortAscending
        );

        return targetSound is null ? null : new AdjacentNavigationTarget(targetSound, 0);
    }

    /// <summary>
    /// Finds the current entry by entry id, falling back to the first entry whose sound has the
    /// same Id. An entry without a Sound yields null.
    /// </summary>
    private AdjacentNavigationTarget? LoadAdjacentHistorySound(
        int currentSoundId,
        int direction)
    {
        if (HistorySounds is null || HistorySounds.Count == 0)
            return null;

        var currentIndex = -1;

        if (CurrentHistoryEntryId > 0)
        {
            for (var index = 0; index < HistorySounds.Count; index++)
            {
                if (HistorySounds[index].EntryId == CurrentHistoryEntryId)
                {
                    currentIndex = index;
                    break;
                }
            }
        }

        if (currentIndex < 0 && currentSoundId > 0)
        {
            for (var index = 0; index < HistorySounds.Count; index++)
            {
                if (HistorySounds[index].Sound?.Id == currentSoundId)
                {
                    currentIndex = index;
                    break;
                }
            }
        }

        // An unknown position starts at the first entry going forward or at the last going back.
        // There is no wrap-around: with 5 entries and the current one at index 4, next gives 5 and
        // the method returns null.
        var targetIndex = currentIndex < 0
            ? direction >= 0
                ? 0
                : HistorySounds.Count - 1
            : currentIndex + (direction >= 0 ? 1 : -1);

        if (targetIndex < 0 || targetIndex >= HistorySounds.Count)
            return null;

        var historyEntry = HistorySounds[targetIndex];

        return historyEntry?.Sound is null
            ? null
            : new AdjacentNavigationTarget(historyEntry.Sound, historyEntry.EntryId);
    }

    /// <summary>
    /// Splits the filter tags into include and exclude lists and searches either globally (folder
    /// null) or within the current folder. A non-global search without a folder yields null.
    /// </summary>
    private async Task<AdjacentNavigationTarget?> LoadSearchAdjacentNavigationSoundAsync(
        int currentSoundId,
        int direction)
    {
        var isGlobalSearch = SearchFilter?.IsGlobal == true;

        if (!isGlobalSearch && CurrentFolderId <= 0)
        {
            return null;
        }

        var folderId = isGlobalSearch
            ? (int?)null
            : CurrentFolderId;

        var includeTags = SearchFilter.Tags
            .Where(item => !item.IsExclude)
            .Select(item => item.Text)
            .ToList();

        var excludeTags = SearchFilter.Tags
            .Where(item => item.IsExclude)
            .Select(item => item.Text)
            .ToList();

        var nextSound = await SoundSearchSystem.SearchAdjacentSoundAsync(
            includeTags,
            excludeTags,
            folderId,
            true,
            currentSoundId,
            direction,
            SoundSortOrderBy,
            SoundSortAscending
        );

        return nextSound is null
            ? null
            : new AdjacentNavigationTarget(nextSound, 0);
    }

    private bool HasSearchTags()
    {
        return SearchFilter?.Tags is not null && SearchFilter.Tags.Count > 0;
    }

    /// <summary>
    /// Applies, up front, the same folder and global-search conditions that
    /// LoadAdjacentNavigationSoundAsync needs outside history mode.
    /// </summary>
    private bool CanLoadNavigationQueue()
    {
        if (!HasSearchTags())
        {
            return CurrentFolderId > 0;
        }

        return SearchFilter?.IsGlobal == true || CurrentFolderId > 0;
    }

    /// <summary>
    /// Below 1 MiB it shows kilobytes, so 512 bytes gives "0.50KB"; from 1 MiB on it shows
    /// megabytes, so 1,572,864 bytes gives "1.50MB". The decimal separator follows the current
    /// culture.
    /// </summary>
    private string FormatSize(long bytes)
    {
        if (bytes < 1024 * 1024)
        {
            double kb = bytes / 1024.0;
            return $"{kb:F2}KB";
        }
        double mb = bytes / (1024.0 * 1024.0);
        return $"{mb:F2}MB";
    }

    private string FormatDuration(TimeSpan? t)
    {
        if (!t.HasValue) return "--:--";
        return FormatClockTime(t.Value);
    }

    /// <summary>
    /// Timelines of 60 s or longer use clock text; shorter ones always show seconds with
    /// milliseconds. Negative times show as zero.
    /// </summary>
    private string FormatTick(double t)
    {
        if (t < 0)
            t = 0;

        if (DurationSeconds >= MinMajorPixel)
            return FormatClockTime(TimeSpan.FromSeconds(t));

        var totalSeconds = (int)Math.Floor(t);
        // Rounding can carry into the next second: 1.9996 s rounds to 1000 ms and is shown as
        // "02.000".
        var millis = (int)Math.Round((t - totalSeconds) * 1000.0);

        if (millis >= 1000)
        {
            totalSeconds += 1;
            millis = 0;
        }

        return $"{totalSeconds:00}.{millis:000}";
    }

    /// <summary>
    /// Under a minute it gives "SS.mmm", under an hour "MM:SS", otherwise "H:MM:SS". For example,
    /// 75.4 s gives "01:15" (seconds truncated) and 3725 s gives "1:02:05".
    /// </summary>
    private static string FormatClockTime(TimeSpan t)
    {
        if (t.TotalHours >= 1)
            return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";

        if (t.TotalMinutes < 1)
            return FormatSecondsWithMilliseconds(t);

        return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
    }

    /// <summary>
    /// Same carry rule as FormatTick: 59.9996 s becomes "60.000".
    /// </summary>
    private static string FormatSecondsWithMilliseconds(TimeSpan t)
    {
        var totalSeconds = (int)Math.Floor(t.TotalSeconds);
        var millis = (int)Math.Round((t.TotalSeconds - totalSeconds) * 1000.0);

        if (millis >= 1000)
        {
            totalSeconds += 1;
            millis = 0;
        }

        return $"{totalSeconds:00}.{millis:000}";
    }

    /// <summary>
    /// Position as a percentage of the duration, clamped to 0..100 and 0 while the duration is
    /// unknown; 15 s of 60 s gives 25.
    /// </summary>
    private double TimeToPercent(double time)
    {
        if (DurationSeconds <= 0) return 0;
        return Math.Clamp(time / DurationSeconds * 100, 0, 100);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in CSS whatever the user's locale. NaN and
    /// infinity fall back to "0%", and 33.3333333 becomes "33.333333%".
    /// </summary>
    private string FormatCssPercent(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return "0%";

        var clamped = Math.Clamp(value, 0d, 100d);
        return clamped.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// A seek is a fresh TryStartPlayback from CurrentTime and happens only while the player is
    /// playing; a paused player keeps the new CurrentTime for the next play. At or past the
    /// selection end it restarts the selection when looping, and otherwise pauses there.
    /// </summary>
    private void SeekIfPlaying()
    {
        if (Sound == null) return;
        if (_audio.IsPlaying)
        {
            if (IsSelectionVisible && CurrentTime >= SelectEnd)
            {
                if (IsLoopActiveForCurrentRange)
                {
                    CurrentTime = SelectStart;
                    TryStartPlayback(Sound.GetFullPath(), SelectStart, SelectEnd);
                }
                else
                {
                    CurrentTime = SelectEnd;
                    _audio.Pause();
                }
            }
            else
            {
                TryStartPlayback(Sound.GetFullPath(), CurrentTime, SelectEnd);
            }
        }
    }

    /// <summary>
    /// Handler for the player's ended event, run through InvokeAsync so state changes and rendering
    /// happen on the component's dispatcher. With loop on, it restarts at the selection start (or
    /// 0) and plays to the selection end (or the full duration). Otherwise it parks the playhead at
    /// the reported end time and, with autoplay on, moves to the next sound with autoplay.
    /// </summary>
    private void OnPlaybackEnded(double endTime)
    {
        InvokeAsync(async () =>
        {
            if (IsLoopActiveForCurrentRange && Sound != null)
            {
                var restartTime = IsSelectionVisible ? SelectStart : 0;
                var playEnd = IsSelectionVisible ? SelectEnd : DurationSeconds;

                CurrentTime = restartTime;
                if (TryStartPlayback(Sound.GetFullPath(), restartTime, playEnd))
                {
                    StartPlaybackTimer();
                }
            }
            else
            {
                CurrentTime = endTime;
                StopPlaybackTimer();

                if (_isAutoPlayEnabled && Sound != null)
                {
                    await NavigateAdjacentSoundAsync(
                        direction: 1,
                        playAfterNavigation: true
                    );
                }
            }

            StateHasChanged();
        });
    }

    // 控件事件
    private bool IsVipAvailable => UserSystem.userState?.IsVip ?? false;
    /// <summary>
    /// One switch covers looping both a selection and the whole sound; the playback-end and seek
    /// paths consult it.
    /// </summary>
    private bool IsLoopActiveForCurrentRange => _isLoopEnabled;

    /// <summary>
    /// Outcome returned to the shortcut caller: Ignored covers every silent refusal, and
    /// InvalidExportPath means the export folder is unset or absent.
    /// </summary>
    public enum ShortcutExportResult
    {
        Success,
        InvalidExportPath,
        Ignored
    }

    /// <summary>
    /// A typed pitch that does not parse is rejected by writing the last valid pitch back into the
    /// input through the script. Parsed values are clamped, so 20 becomes 12.
    /// </summary>
    private async Task OnPitchInputChanged(ChangeEventArgs e)
    {
        if (TryReadNumericInput(e, out var pitch))
        {
            await OnPitchChanged(pitch);
            return;
        }

        await RestorePitchInputValueAsync();
    }

    private async Task OnPitchChanged(double value)
    {
        _pitch = Math.Clamp(value, MinPitch, MaxPitch);

        if (_audio != null)
            _audio.Pitch = (float)Math.Pow(2, _pitch / MaxPitch);

        await InvokeAsync(StateHasChanged);
    }

    private async Task OnSpeedInputChanged(ChangeEventArgs e)
    {
        if (TryReadNumericInput(e, out var speed))
        {
            await OnSpeedChanged(speed);
            return;
        }

        await RestoreSpeedInputValueAsync();
    }

    private async Task OnSpeedChanged(double value)
    {
        _speed = Math.Clamp(value, MinSpeed, MaxSpeed);

        if (_audio != null)
            _audio.Rate = (float)_speed;

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Parsing uses the current culture, so the accepted decimal separator follows the user's
    /// locale.
    /// </summary>
    private static bool TryReadNumericInput(ChangeEventArgs e, out double value)
    {
        return double.TryParse(e.Value?.ToString(), out value);
    }

    private async Task RestorePitchInputValueAsync()
    {
        if (_sidePanelJs is not null)
        {
            await _sidePanelJs.InvokeVoidAsync("setPitchValue", _pitch);
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task RestoreSpeedInputValueAsync()
    {
        if (_sidePanelJs is not null)
        {
            await _sidePanelJs.InvokeVoidAsync("setSpeedValue", _speed);
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task OnVolumeChanged(int value)
    {
        SetVolumeState(Math.Clamp(value, 0, 100), exitMute: true);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Exposes the single player instance that every playback path in this component uses.
    /// </summary>
    public AudioPlaybackService GetAudioService => _audio;
    public bool IsAutoPlayEnabled => _isAutoPlayEnabled;

    // ===== 生命周期 =====
    protected override void OnInitialized()
    {
        // DurationSeconds is still 0 here, so the selection starts empty until OnParametersSet
        // sees a sound.
        SelectEnd = DurationSeconds;
        // Subscribed once for the component's lifetime; DisposeAudioAsync removes it.
        _audio.PlaybackEnded += OnPlaybackEnded;
    }

    /// <summary>
    /// A new Sound instance resets the selection and playhead, stops the current audio, starts
    /// loading the cover, and either autoplays from 0 or stops the ticker. The same instance only
    /// re-clamps the playhead. A waveform build is requested on every pass and does nothing unless
    /// the sound, path or width changed. A null Sound tears down the audio, cover and waveform
    /// caches.
    /// </summary>
    protected override void OnParametersSet()
    {
        try
        {
            if (Sound != null)
            {
                // A length decoded by the waveform build for a sound whose metadata gave none stays
                // while that sound is shown.
                if (!ReferenceEquals(Sound, _lastSound) || Sound.Duration.TotalSeconds > 0)
                    DurationSeconds = Math.Max(0, Sound.Duration.TotalSeconds);

                // The pending flag is consumed on every call, so a flag set before a call that
                // brings no new sound is lost.
                var shouldAutoPlayNewSound = _pendingAutoPlayForNextSoundChange;
                _pendingAutoPlayForNextSoundChange = false;

                bool changed = !ReferenceEquals(Sound, _lastSound);
                if (changed)
                {
                    // Drops the previous sound's waveform data and shows the loading overlay at
                    // once.
                    PrepareWaveformLoadingState();
                    SelectStart = 0;
                    SelectEnd = DurationSeconds;
                    IsSelectionVisible = false;
                    CurrentTime = 0;
                    _lastSound = Sound;

                    // A sound already flagged missing or unavailable keeps its error overlay until
                    // a later check or build clears it.
                    if (!Sound.IsMissing && !Sound.IsUnavailable)
                    {
                        ClearWaveformErrorState();
                    }

                    if (_audio != null)
                    {
                        _audio.Pitch = (float)Math.Pow(2, _pitch / MaxPitch);
                        _audio.Rate = (float)_speed;
                        _audio.Volume = _volume / 100f;
                    }

                    //应用参数
                    _audio.Stop();

                    if (Sound != null)
                    {
                        var filePath = Sound.GetFullPath();
                        StartCoverImageLoad(Sound, filePath);

                        _audio.Pitch = (float)Math.Pow(2, _pitch / MaxPitch);
                        _audio.Rate = (float)_speed;
                        _audio.Volume = _volume / 100f;

                        if (shouldAutoPlayNewSound)
                        {
                            // Autoplay plays to the end of the sound, because the selection was
                            // reset just above.
                            if (TryStartPlayback(filePath, 0, double.MaxValue))
                            {
                                StartPlaybackTimer();
                                // Queued through InvokeAsync because this lifecycle method is
                                // synchronous.
                                _ = InvokeAsync(NotifyPlaybackStartedAsync);
                            }
                        }
                        else
                        {
                            StopPlaybackTimer();
                            CurrentTime = 0;
                        }
                    }
                }

                // Re-clamping on every pass keeps the playhead inside the current duration and
                // selection.
                CurrentTime = ClampPlayhead(CurrentTime);
                RequestWaveformBuildIfChanged();
            }

            // No sound: everything tied to the previous sound is released, and the JS set-up is
            // marked to run again for the next one.
            if (Sound == null)
            {
                if (_audio != null)
                    _audio.Stop();

                StopPlaybackTimer();
                CurrentTime = 0;
                _jsInitialized = false;
                _lastSound = null;
                ResetCoverImage();
                _pendingAutoPlayForNextSoundChange = false;
                ResetWaveformBuildCache();
                ClearWaveformErrorState();
            }
        }
        catch (Exception)
        {
            // Forgetting the last sound makes the next call take the new-sound path again.
            _lastSound = null;
            ResetCoverImage();
        }
    }

    /// <summary>
    /// Resets first and then captures the new sequence value, so the previous load, which holds an
    /// older value, can no longer apply its result.
    /// </summary>
    private void StartCoverImageLoad(Sound sound, string filePath)
    {
        ResetCoverImage();

        var loadSequence = _coverLoadSequence;
        _coverLoadCts = new CancellationTokenSource();
        _ = LoadCoverImageAsync(sound, filePath, loadSequence, _coverLoadCts.Token);
    }

    /// <summary>
    /// Extraction errors other than cancellation leave coverImageSource null, which falls through
    /// to the default logo.
    /// </summary>
    private async Task LoadCoverImageAsync(
        Sound sound,
        string filePath,
        long loadSequence,
        CancellationToken cancellationToken)
    {
        string? coverImageSource = null;

        try
        {
            coverImageSource = await SoundSystem.GetCoverImageAsDataUriAsync(
                filePath,
                cancellationToken
            );
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // 封面提取失败时保持默认封面，避免影响播放器正常工作。
        }

        // The result is applied only if this load was not cancelled, no newer load has started and
        // the same Sound instance is still shown.
        if (cancellationToken.IsCancellationRequested
            || loadSequence != _coverLoadSequence
            || !ReferenceEquals(Sound, sound))
        {
            return;
        }

        var hasCoverImage = !string.IsNullOrWhiteSpace(coverImageSource);
        _coverImageSource = hasCoverImage
            ? coverImageSource!
            : DefaultCoverImageSource;

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Bound to the img onerror event: an image the browser cannot load reverts to the default
    /// logo, and the event re-renders on its own.
    /// </summary>
    private void HandleCoverLoadError()
    {
        _coverImageSource = DefaultCoverImageSource;
    }

    /// <summary>
    /// Invalidates any in-flight cover load by advancing the sequence and cancelling its token,
    /// then shows the default image.
    /// </summary>
    private void ResetCoverImage()
    {
        _coverLoadSequence++;
        _coverLoadCts?.Cancel();
        _coverLoadCts?.Dispose();
        _coverLoadCts = null;
        _coverImageSource = DefaultCoverImageSource;
    }

    /// <summary>
    /// Lets the parent request autoplay when it changes the Sound parameter itself; the request
    /// applies to the next OnParametersSet only.
    /// </summary>
    public void SetNextExternalSelectionAutoPlay(bool shouldAutoPlay)
    {
        _pendingAutoPlayForNextSoundChange = shouldAutoPlay;
    }

    /// <summary>
    /// A missing file switches to the missing state and stops playback. An existing file clears the
    /// missing flag and, unless the sound is also marked unavailable, the error overlay. If the
    /// file was missing before, the waveform is rebuilt with force, because an unchanged id, path
    /// and width would otherwise skip the build.
    /// </summary>
    public async Task VerifyCurrentSoundAvailabilityAsync()
    {
        if (Sound is null)
            return;

        if (!File.Exists(Sound.GetFullPath()))
        {
            await ShowMissingAudioFileStateAsync();
            return;
        }

        var wasMissing = Sound.IsMissing;
        await MarkCurrentSoundRecoveredAsync();
        if (!Sound.IsUnavailable)
        {
            ClearWaveformErrorState();
        }

        if (wasMissing)
        {
            RequestWaveformBuildIfChanged(force: true);
        }
    }

    /// <summary>
    /// JS set-up runs once per showing of a sound, after the elements exist: import the timeline
    /// module, register the .NET reference, start observing the timeline's size, then initialise
    /// the side panel. The title marquee is rebound after every render. JS failures are swallowed,
    /// and set-up that fails before _jsInitialized is set is retried on the next render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (Sound == null)
                return;

            if (!_jsInitialized)
            {
                _jsModule ??= await JS.InvokeAsync<IJSObjectReference>(
                    "import",
                    "/js/MCTimeline.js");

                // One .NET reference serves every showing; DisposeAsync releases it.
                _dotNetRef ??= DotNetObjectReference.Create(this);

                await _jsModule.InvokeVoidAsync(
                    "setDotNetHelper",
                    _dotNetRef);

                await _jsModule.InvokeVoidAsync(
                    "observeTimelineRect",
                    TimelineBodyRef);

                _jsInitialized = true;

                await InitSidePanelJsAsync();
            }

            if (_titleJs == null)
            {
                _titleJs = await JS.InvokeAsync<IJSObjectReference>(
                    "import",
                    "/js/MCTitleMarquee.js");
            }

            // AudioTitleRef.Id stays null until the title element has been rendered and captured.
            if (AudioTitleRef.Id != null)
            {
                await _titleJs.InvokeVoidAsync(
                    "bindTitleMarquee",
                    AudioTitleRef);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Mono mode is applied to the player and is also copied into export snapshots and drag
    /// requests.
    /// </summary>
    private async Task ToggleChannelModeAsync()
    {
        _isMonoMode = !_isMonoMode;

        if (_audio != null)
            _audio.IsMonoMode = _isMonoMode;

        await InvokeAsync(StateHasChanged);
    }

    public async Task ToggleChannelModeFromShortcutAsync()
    {
        await ToggleChannelModeAsync();
    }

    /// <summary>
    /// Closes any open user window first, then opens a new one owned by the main window instance.
    /// </summary>
    private void OpenVipUserWindow()
    {
        WindowBase<UserWindow, CommonPage>.Instance?.Close();
        new UserWindow().Show(
            openWindow: true,
            fromWindow: WindowBase<MainWindow, MainPage>.Instance
        );
    }

    private async Task ToggleAutoPlayAsync()
    {
        _isAutoPlayEnabled = !_isAutoPlayEnabled;
        await InvokeAsync(StateHasChanged);
    }

    public async Task ToggleAutoPlayFromShortcutAsync()
    {
        await ToggleAutoPlayAsync();
    }

    private async Task ToggleLoopAsync()
    {
        _isLoopEnabled = !_isLoopEnabled;
        await InvokeAsync(StateHasChanged);
    }

    public async Task ToggleLoopFromShortcutAsync()
    {
        await ToggleLoopAsync();
    }

    public async Task TogglePlayheadVisibilityFromShortcutAsync()
    {
        _isPlayheadVisible = !_isPlayheadVisible;

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Flips a local flag and reports it to the parent; IsHistoryMode itself only changes when the
    /// parent passes it back as a parameter.
    /// </summary>
    private async Task ToggleHistoryListButtonAsync()
    {
        _isHistoryListEnabled = !_isHistoryListEnabled;

        await OnHistoryModeChanged.InvokeAsync(_isHistoryListEnabled);
        await InvokeAsync(StateHasChanged);
    }

    public async Task ToggleHistoryListFromShortcutAsync()
    {
        await ToggleHistoryListButtonAsync();
    }

    private void OnPrevPointerDown()
    {
        _isPreviousPressed = true;
    }

    /// <summary>
    /// Also bound to pointer leave and cancel in the render tree, so the pressed image is released
    /// when the pointer leaves the button.
    /// </summary>
    private void OnPrevPointerUp()
    {
        _isPreviousPressed = false;
    }

    private void OnNextPointerDown()
    {
        _isNextPressed = true;
    }

    private void OnNextPointerUp()
    {
        _isNextPressed = false;
    }

    /// <summary>
    /// Starts a drag from a selection handle or the playhead. It records whether audio was playing,
    /// pauses it when a selection edge is grabbed, then calls startGlobalDrag in the timeline
    /// module without awaiting it.
    /// </summary>
    private void BeginDrag(DragTarget target)
    {
        _isUserScrubbing = true;
        _dragTarget = target;
        _wasPlayingBeforeDrag = _audio.IsPlaying;

        if (_wasPlayingBeforeDrag &&
            (target == DragTarget.SelectLeft || target == DragTarget.SelectRight))
        {
            // 拖选区边界时暂停
            _audio.Pause();
        }

        if (_jsModule != null)
        {
            _jsModule.InvokeVoidAsync("startGlobalDrag");
        }
    }

    /// <summary>
    /// Ends a drag: clears the drag state and the prepared export request, then re-seeks if audio
    /// is playing.
    /// </summary>
    private void OnMouseUp()
    {
        _dragTarget = DragTarget.None; _isUserScrubbing = false; _createSelectionDirection = 0; ClearPreparedExportDragRequest(); SeekIfPlaying();
    }

    /// <summary>
    /// Converts the press to a time: clientX 350 with the timeline at left 50 and 600 px wide over
    /// a 60 s sound gives 0.5 × 60 = 30 s. It snapshots the playhead and selection, then picks
    /// MovePlayheadInSelection inside a visible selection (and prepares an export request) or
    /// CreateSelection elsewhere (and collapses the selection onto the press point).
    /// </summary>
    private void OnTimelineMouseDown(PointerEventArgs e)
    {
        _pendingTapClick = true;
        _dragFromPlayhead = false;
        var clickTime = Math.Clamp(
            (e.ClientX - TimelineLeft) / TimelineViewportWidth,
            0, 1
        ) * DurationSeconds;

        _dragStartX = e.ClientX;
        _dragStartY = e.ClientY;
        _lastMouseX = _dragStartX;
        _lastMouseY = _dragStartY;
        _mouseDownTicks = Environment.TickCount64;
        _moveEventsSinceDown = 0;
        _originalCurrentTime = CurrentTime;
        _originalSelectionVisible = IsSelectionVisible;
        _originalSelectStart = SelectStart;
        _originalSelectEnd = SelectEnd;
        _dragTarget = ResolveDragTarget(clickTime);
        CreateSelectionStart = clickTime;

        if (_dragTarget == DragTarget.MovePlayheadInSelection)
        {
            PrepareExportDragRequest();
        }

        if (_dragTarget == DragTarget.CreateSelection)
        {
            _wasPlayingBeforeDrag = _audio.IsPlaying;
            InitializePendingSelection();
        }

        _isUserScrubbing = true;

        if (_jsModule != null)
        {
            _jsModule.InvokeVoidAsync("startGlobalDrag");
        }
    }

    /// <summary>
    /// Pressing the playhead bubble moves the playhead to the pointer at once. That position is
    /// clamped into any visible selection, so the drag is MovePlayheadInSelection whenever a
    /// selection is shown and Playhead otherwise.
    /// </summary>
    private void OnPlayheadMouseDown(PointerEventArgs e)
    {
        _dragTarget = DragTarget.None;
        _isUserScrubbing = false;
        _dragFromPlayhead = true;
        _originalSelectionVisible = IsSelectionVisible;
        _originalSelectStart = SelectStart;
        _originalSelectEnd = SelectEnd;
        _dragStartY = e.ClientY;
        _lastMouseY = e.ClientY;

        UpdatePlayheadFromMouse(e);

        if (IsSelectionVisible && CurrentTime >= SelectStart && CurrentTime <= SelectEnd)
        {
            BeginDrag(DragTarget.MovePlayheadInSelection);
        }
        else
        {
            BeginDrag(DragTarget.Playhead);
        }
    }

    /// <summary>
    /// Blazor-side move: it uses the cached TimelineLeft, treats a button as held, and neither
    /// counts moves, filters taps nor renders.
    /// </summary>
    private void OnMouseMove(PointerEventArgs e)
    {
        _lastMouseY = e.ClientY;

        HandleDragMove(
            e.ClientX,
            TimelineLeft,
            1,
            countMoveEvents: false,
            allowTapFilter: false,
            invokeStateChange: false
        );
    }

    private void UpdatePlayheadFromMouse(PointerEventArgs e)
    {
        double clickTime = Math.Clamp(
            (e.ClientX - TimelineLeft) / TimelineViewportWidth,
            0,
            1
        ) * DurationSeconds;

        CurrentTime = ClampPlayhead(clickTime);
    }

    /// <summary>
    /// Move reported by the timeline script with a fresh timeline position and the buttons bitmask.
    /// A bitmask of 0 (no button held) makes HandleDragMove ignore the move apart from recording X.
    /// </summary>
    [JSInvokable]
    public void OnGlobalMouseMove(double clientX, double timelineLeft, long buttons, double clientY)
    {
        TimelineLeft = timelineLeft;
        _lastMouseY = clientY;

        HandleDragMove(
            clientX,
            timelineLeft,
            buttons,
            countMoveEvents: true,
            allowTapFilter: true,
            invokeStateChange: true
        );
    }

    /// <summary>
    /// Resolves the gesture. For a new selection, or a press inside one, a release within 5 px
    /// counts as a tap: down at 300 and up at 303 is a tap, up at 310 a drag. A tap inside a
    /// selection restores it with the playhead at the release point, a tap elsewhere goes through
    /// HandleTimelineClick, and a finished new selection puts the playhead back where it was.
    /// Afterwards all drag state is cleared and global tracking stops.
    /// </summary>
    [JSInvokable]
    public async void OnGlobalMouseUp()
    {
        var dragTarget = _dragTarget;
        // An X of 0 is taken as "no move recorded" and falls back to the press position.
        var lastMouseX = _lastMouseX == 0 ? _dragStartX : _lastMouseX;
        var dragDistance = Math.Abs(_dragStartX - lastMouseX);
        var reverseToSinglePointTap = (dragTarget == DragTarget.CreateSelection || dragTarget == DragTarget.MovePlayheadInSelection) &&
            dragDistance < ClickThreshold;

        if (dragTarget == DragTarget.CreateSelection)
        {
            if (dragDistance >= ClickThreshold)
            {
                _didActuallyDrag = true;
            }
            else
            {
                IsSelectionVisible = false;
                _didActuallyDrag = false;
            }
        }
        else
        {
            // 不处理
        }

        if (dragTarget == DragTarget.MovePlayheadInSelection)
        {
            if (_dragFromPlayhead || reverseToSinglePointTap)
            {
                var clickTime = Math.Clamp(
                    (lastMouseX - TimelineLeft) / TimelineViewportWidth,
                    0,
                    1
                ) * DurationSeconds;

                CurrentTime = Math.Clamp(clickTime, _originalSelectStart, _originalSelectEnd);
                IsSelectionVisible = _originalSelectionVisible;
                SelectStart = _originalSelectStart;
                SelectEnd = _originalSelectEnd;
                SeekIfPlaying();
            }
        }
        else if (reverseToSinglePointTap)
        {
            HandleTimelineClick(lastMouseX, useOriginalSelection: true);
        }
        else if (_didActuallyDrag)
        {
            // 拖选完成：播放头保持不动，直接覆盖原有范围
            CurrentTime = _originalCurrentTime;
        }
        else
        {
            // 单击（无论是否有选区）：立即RESET
            SeekIfPlaying();
        }

        // Only gestures that can change the selection range schedule a prebuild for the new
        // snapshot.
        if (dragTarget == DragTarget.CreateSelection || dragTarget == DragTarget.SelectLeft || dragTarget == DragTarget.SelectRight)
        {
            ExportManager?.SchedulePrebuild(BuildExportSnapshot());
        }

        _dragTarget = DragTarget.None;
        _isUserScrubbing = false;
        _didActuallyDrag = false;
        _pendingTapClick = false;
        _wasPlayingBeforeDrag = false;
        _dragFromPlayhead = false;
        _createSelectionDirection = 0; ClearPreparedExportDragRequest();

        if (_jsModule != null)
        {
            await _jsModule.InvokeVoidAsync("stopGlobalDrag");
        }

        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Browser click after a press. It acts only while _pendingTapClick is still set;
    /// OnGlobalMouseUp and a started selection drag both clear that flag, so the click is then
    /// ignored.
    /// </summary>
    private void OnTimelineClick(MouseEventArgs e)
    {
        if (!_pendingTapClick)
            return;

        _pendingTapClick = false;

        HandleTimelineClick(e.ClientX, useOriginalSelection: true);
        ExportManager?.SchedulePrebuild(BuildExportSnapshot());

        _dragTarget = DragTarget.None;
        _isUserScrubbing = false;
        _didActuallyDrag = false;
        _wasPlayingBeforeDrag = false;
        _dragFromPlayhead = false;
        ClearPreparedExportDragRequest();

        if (_jsModule != null)
        {
            _ = _jsModule.InvokeVoidAsync("stopGlobalDrag");
        }

        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Judges the click against the selection as it was at the press. Inside it, the selection is
    /// restored and the playhead moves to the click. Outside it, the selection is removed and the
    /// canvas is updated at once. With no selection, the playhead moves and the bounds reset to
    /// 0..duration. It then re-seeks if audio is playing.
    /// </summary>
    private void HandleTimelineClick(double clientX, bool useOriginalSelection)
    {
        double clickTime = Math.Clamp(
            (clientX - TimelineLeft) / TimelineViewportWidth,
            0, 1
        ) * DurationSeconds;

        var selectionState = GetSelectionState(useOriginalSelection);
        bool isSelected = selectionState.IsSelected;
        double selectStart = selectionState.SelectStart;
        double selectEnd = selectionState.SelectEnd;

        if (isSelected)
        {
            if (clickTime >= selectStart && clickTime <= selectEnd)
            {
                // 点击在选区内 → 播放头移动到此处
                IsSelectionVisible = true;
                SelectStart = selectStart;
                SelectEnd = selectEnd;
                CurrentTime = Math.Clamp(clickTime, selectStart, selectEnd);
            }
            else
            {
                // 单击选区外：取消选区
                IsSelectionVisible = false;
                SelectStart = 0;
                SelectEnd = DurationSeconds;

                if (_jsModule != null && WaveformCanvasRef.Id != null)
                {
                    _ = _jsModule.InvokeVoidAsync(
                        "updateWaveformSelection",
                        WaveformCanvasRef,
                        SelectStart,
                        SelectEnd,
                        IsSelectionVisible
                    );
                }
            }
        }
        else
        {
            // 无选区：普通点击定位播放头
            CurrentTime = Math.Clamp(clickTime, 0, DurationSeconds);

            // 确保选区被清理
            SelectStart = 0;
            SelectEnd = DurationSeconds;
        }

        SeekIfPlaying();
    }
    /// <summary>
    /// Keeps the playhead within the visible selection, or within the whole sound when there is
    /// none; 7 s with a 2–5 s selection becomes 5 s.
    /// </summary>
    private double ClampPlayhead(double time)
    {
        if (IsSelectionVisible)
            return Math.Clamp(time, SelectStart, SelectEnd);

        return Math.Clamp(time, 0, DurationSeconds);
    }

    /// <summary>
    /// Shared by the Blazor and JS move events. It records X and ignores moves with no button held
    /// or no target. For a new selection it waits until the pointer has travelled 5 px before
    /// showing the selection and pausing audio that was playing at the press. It then converts X to
    /// a time, updates the field the target controls, and pushes the selection to the canvas.
    /// </summary>
    private void HandleDragMove(
        double clientX,
        double timelineLeft,
        long buttons,
        bool countMoveEvents,
        bool allowTapFilter,
        bool invokeStateChange)
    {
        _lastMouseX = clientX;

        if (countMoveEvents)
        {
            _moveEventsSinceDown++;
        }

        if (buttons == 0)
        {
            return;
        }

        if (_dragTarget == DragTarget.None)
        {
            return;
        }

        if (_dragTarget == DragTarget.CreateSelection)
        {
            var delta = Math.Abs(clientX - _dragStartX);
            var elapsedMs = Math.Max(0, Environment.TickCount64 - _mouseDownTicks);

            // Tap filter: ignores the first JS move when it arrives less than 30 ms after the
            // press.
            if (allowTapFilter && _moveEventsSinceDown == 1 && elapsedMs < 30)
            {
                return;
            }

            if (delta < ClickThreshold)
            {
                return;
            }

            IsSelectionVisible = true;
            _pendingTapClick = false;

            if (_wasPlayingBeforeDrag && _audio.IsPlaying)
            {
                _audio.Pause();
            }
        }

        double dragTime = Math.Clamp(
            (clientX - timelineLeft) / TimelineViewportWidth,
            0,
            1
        ) * DurationSeconds;

        // 确定拖动方向：第一次拖动时决定
        if (_dragTarget == DragTarget.CreateSelection && _createSelectionDirection == 0)
        {
            // The direction is fixed by the first qualifying move, so crossing back over the
            // anchor does not flip it.
            _createSelectionDirection = dragTime >= CreateSelectionStart ? 1 : -1;
        }

        switch (_dragTarget)
        {
            case DragTarget.Playhead:
                CurrentTime = ClampPlayhead(dragTime);
                break;

            case DragTarget.SelectLeft:
                // The left handle stays at least MinSelectionLength before the right one (with
                // SelectEnd at 4 s it stops at 3.995 s) and pushes the playhead along when the
                // playhead would fall outside.
                SelectStart = Math.Clamp(
                    dragTime,
                    0,
                    SelectEnd - MinSelectionLength
                );

                if (CurrentTime < SelectStart)
                {
                    CurrentTime = SelectStart;
                }

                break;

            case DragTarget.SelectRight:
                SelectEnd = Math.Clamp(
                    dragTime,
                    SelectStart + MinSelectionLength,
                    DurationSeconds
                );

                if (CurrentTime > SelectEnd)
                {
                    CurrentTime = SelectEnd;
                }

                break;

            // The fixed direction decides which edge follows the pointer: with the anchor at 10 s,
            // direction right and the pointer back at 8 s, the selection is 10–10 (zero length)
            // rather than 8–10.
            case DragTarget.CreateSelection:
                if (_createSelectionDirection >= 0)
                {
                    // 向右拖：起点固定，自动交换↺确保 start ≤ end
                    SelectStart = CreateSelectionStart;
                    SelectEnd = Math.Clamp(
                        Math.Max(dragTime, CreateSelectionStart),
                        CreateSelectionStart,
                        DurationSeconds
                    );
                }
                else
                {
                    // 向左拖：终点固定，自动交换↺确保 start ≤ end
                    SelectStart = Math.Clamp(
                        Math.Min(dragTime, CreateSelectionStart),
                        0,
                        CreateSelectionStart
                    );
                    SelectEnd = CreateSelectionStart;
                }
                break;

            case DragTarget.MovePlayheadInSelection:
                if (!_dragFromPlayhead)
                {
                    // Pressed on the track inside a selection: moving far enough turns the gesture
                    // into an export drag, and the rest of this handler is skipped once that
                    // starts.
                    if (TryStartExportDrag(clientX))
                    {
                        return;
                    }
                }
                else
                {
                    CurrentTime = Math.Clamp(
                        dragTime,
                        SelectStart,
                        SelectEnd
                    );
                }
                break;
        }

        // The canvas receives the selection on every move, including moves that changed only the
        // playhead.
        if (_jsModule != null && WaveformCanvasRef.Id != null)
        {
            _ = _jsModule.InvokeVoidAsync(
                "updateWaveformSelection",
                WaveformCanvasRef,
                SelectStart,
                SelectEnd,
                IsSelectionVisible
            );
        }

        if (invokeStateChange)
        {
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Needs a non-empty selection that was visible at the press, no drag already running, and a
    /// sound. The distance from the press is Euclidean: 6 px across and 6 px down is about 8.49 px,
    /// which reaches the 8 px threshold. If export saving is on and its folder is absent, the
    /// parent is told and nothing starts. Starting ends the timeline gesture and launches the
    /// platform drag in the background.
    /// </summary>
    private bool TryStartExportDrag(double clientX)
    {
        if (!_originalSelectionVisible || _originalSelectEnd <= _originalSelectStart)
            return false;

        if (_exportDragInProgress || ExportDragService is null || Sound is null)
            return false;

        var dx = clientX - _dragStartX;
        var dy = _lastMouseY - _dragStartY;

        if (Math.Sqrt(dx * dx + dy * dy) < ExportDragThreshold)
            return false;

        if (!IsExportBackupPathAvailableForDrag())
        {
            _ = OnExportPathInvalid.InvokeAsync();
            return false;
        }

        _exportDragInProgress = true;
        _dragTarget = DragTarget.None;
        _isUserScrubbing = false;
        _pendingTapClick = false;
        _didActuallyDrag = false;
        _wasPlayingBeforeDrag = false;

        if (_jsModule != null)
        {
            _ = _jsModule.InvokeVoidAsync("stopGlobalDrag");
        }

        _ = StartExportDragAsync();
        return true;
    }

    /// <summary>
    /// Runs only for services that support preparation. It builds the same request that
    /// StartExportDragAsync would, at pointer-down time, including any prebuilt file path the
    /// export manager holds for the current snapshot.
    /// </summary>
    private void PrepareExportDragRequest()
    {
        if (ExportDragService is not IPreparableExportDragService preparableExportDragService)
        {
            return;
        }

        if (!_originalSelectionVisible || _originalSelectEnd <= _originalSelectStart || Sound is null)
        {
            return;
        }

        if (!IsExportBackupPathAvailableForDrag())
        {
            return;
        }

        var snapshot = BuildExportSnapshot();
        var prebuiltPath = ExportManager?.GetPrebuiltPath(snapshot);
        var dragRequest = new ExportDragRequest
        {
            SourceFilePath = Sound.GetFullPath(),
            SelectStartSeconds = _originalSelectStart,
            SelectEndSeconds = _originalSelectEnd,
            IsMono = _isMonoMode,
            Pitch = (float)Math.Pow(2, _pitch / MaxPitch),
            Rate = (float)_speed,
            Volume = _volume / 100f,
            SuggestedFileName = Sound?.Name,
            PrebuiltFilePath = prebuiltPath // 复制Prebuilded信息
        };
        preparableExportDragService.PrepareDrag(dragRequest);
    }

    private void ClearPreparedExportDragRequest()
    {
        if (ExportDragService is IPreparableExportDragService preparableExportDragService)
        {
            preparableExportDragService.ClearPreparedDrag();
        }
    }

    /// <summary>
    /// Marks the main window as dragging for the whole platform drag; the finally block clears that
    /// mark, the hint and _exportDragInProgress even if the drag throws. The request range is the
    /// selection captured at the press. After a successful drop, the rendered temp file may be
    /// copied into the export folder.
    /// </summary>
    private async Task StartExportDragAsync()
    {
        WindowBase<MainWindow, MainPage>.Instance?.SetExportDragInProgress(true);

        try
        {
            var snapshot = BuildExportSnapshot();
            var prebuiltPath = ExportManager?.GetPrebuiltPath(snapshot);

            var dragRequest = new ExportDragRequest
            {
                SourceFilePath = Sound.GetFullPath(),
                SelectStartSeconds = _originalSelectStart,
                SelectEndSeconds = _originalSelectEnd,
                IsMono = _isMonoMode,
                Pitch = (float)Math.Pow(2, _pitch / MaxPitch),
                Rate = (float)_speed,
                Volume = _volume / 100f,
                SuggestedFileName = Sound?.Name,
                PrebuiltFilePath = prebuiltPath // 复制Prebuilded信息
            };

            await ShowExportDragHintBeforePlatformDragAsync();

            var result = await ExportDragService.StartDragAsync(dragRequest);
            if (result?.Status == ExportDragStatus.Success)
            {
                await TryAutoSaveExportCopyAsync(result.TempFilePath);
            }
        }
        finally
        {
            await HideExportDragHintAsync();
            WindowBase<MainWindow, MainPage>.Instance?.SetExportDragInProgress(false);
            _exportDragInProgress = false;
        }
    }

    /// <summary>
    /// Single-sound overload; a null sound is ignored.
    /// </summary>
    public async Task StartSourceFileDragAsync(Sound? sound)
    {
        if (sound is null)
        {
            return;
        }

        await StartSourceFileDragAsync(new[] { sound });
    }

    /// <summary>
    /// Drags the original files of up to 100 sounds; larger batches, an empty list or a running
    /// drag are ignored. Paths that cannot be resolved are skipped; absent files are marked missing
    /// and skipped; present files clear any missing flag. The first remaining file is the request's
    /// primary file, and after a successful drop each one is copied into the export folder when
    /// saving is on.
    /// </summary>
    public async Task StartSourceFileDragAsync(IReadOnlyList<Sound> sounds)
    {
        if (_exportDragInProgress || SourceFileDragService is null || sounds is null || sounds.Count == 0)
        {
            return;
        }

        if (sounds.Count > 100)
        {
            return;
        }

        if (!IsExportBackupPathAvailableForDrag())
        {
            await OnExportPathInvalid.InvokeAsync();
            return;
        }

        var dragItems = new List<SourceFileDragItem>();
        var sourceFilePaths = new List<string>();
        foreach (var sound in sounds)
        {
            string sourceFilePath;
            try
            {
                sourceFilePath = sound.GetFullPath();
            }
            catch
            {
                continue;
            }

            // The scope lasts until the end of this loop iteration, covering the existence check
            // for this sound.
            using var fileAccessScope = ExternalFolderAccessSystem.OpenFileScope(sourceFilePath);
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
            {
                await MarkSoundMissingAsync(sound);
                continue;
            }

            await MarkSoundRecoveredAsync(sound);
            sourceFilePaths.Add(sourceFilePath);
            dragItems.Add(new SourceFileDragItem
            {
                SourceFilePath = sourceFilePath,
                SuggestedFileName = sound.Name
            });
        }

        if (dragItems.Count == 0)
        {
            return;
        }

        _exportDragInProgress = true;
        WindowBase<MainWindow, MainPage>.Instance?.SetExportDragInProgress(true);

        try
        {
            var request = new SourceFileDragRequest
            {
                SourceFilePath = dragItems[0].SourceFilePath,
                SuggestedFileName = dragItems[0].SuggestedFileName,
                SourceFiles = dragItems
            };

            await ShowExportDragHintBeforePlatformDragAsync();

            var result = await SourceFileDragService.StartSourceFileDragAsync(request);
            if (result?.Status == ExportDragStatus.Success)
            {
                await TryAutoSaveSourceFileCopiesAsync(sourceFilePaths);
            }
        }
        finally
        {
            await HideExportDragHintAsync();
            WindowBase<MainWindow, MainPage>.Instance?.SetExportDragInProgress(false);
            _exportDragInProgress = false;
        }
    }

    /// <summary>
    /// A drag is blocked only when export saving is on and a non-blank folder path does not exist.
    /// Saving turned off, or a blank path, both allow the drag.
    /// </summary>
    private bool IsExportBackupPathAvailableForDrag()
    {
        if (!SettingsService.IsExportSaveEnabled())
        {
            return true;
        }

        var exportPath = SettingsService.GetExportPath();
        return string.IsNullOrWhiteSpace(exportPath) || Directory.Exists(exportPath);
    }

    private async Task ShowExportDragHintBeforePlatformDragAsync()
    {
        // WinUI 的拖拽源接管可能遮挡 WebView 内的 HTML 提示，因此由 C# 层原生提示逐个覆盖拖出的文件。
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform != Microsoft.Maui.Devices.DevicePlatform.WinUI)
        {
            return;
        }

        // The hint is shown by the timeline module when it is loaded; otherwise the parent is
        // asked to show it through OnExportDragHintChanged.
        if (_jsModule is not null)
        {
            await _jsModule.InvokeVoidAsync("showExportDragHint", LKeys.L("拖拽导出已就绪"), LKeys.L("拖动至软件外松开，随后点击目标窗口完成导出"));
            return;
        }

        await OnExportDragHintChanged.InvokeAsync(true);
    }

    private async Task HideExportDragHintAsync()
    {
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform != Microsoft.Maui.Devices.DevicePlatform.WinUI)
        {
            return;
        }

        if (_jsModule is not null)
        {
            await _jsModule.InvokeVoidAsync("hideExportDragHint");
            return;
        }

        await OnExportDragHintChanged.InvokeAsync(false);
    }

    /// <summary>
    /// Variant for any sound in a drag batch. Unlike the current-sound version, it marks and
    /// notifies again even when the sound is already flagged missing. Failures in persisting and in
    /// notifying are swallowed separately.
    /// </summary>
    private async Task MarkSoundMissingAsync(Sound sound)
    {
        if (sound is null || sound.Id <= 0)
        {
            return;
        }

        sound.IsMissing = true;
        sound.MissingDetectedAt = DateTime.UtcNow;

        try
        {
            await SoundSearchSystem.SetSoundMissingStateAsync(sound.Id, true);
        }
        catch
        {
            // 缺失状态落库失败不影响导出拖拽主流程。
        }

        try
        {
            await OnSoundMissingDetected.InvokeAsync(sound);
        }
        catch
        {
            // 通知关联视图失败也不应中断命令反馈。
        }
    }

    /// <summary>
    /// Acts only on sounds with a positive Id that are currently flagged missing; persistence and
    /// notification failures are swallowed separately.
    /// </summary>
    private async Task MarkSoundRecoveredAsync(Sound sound)
    {
        if (sound is null || sound.Id <= 0 || !sound.IsMissing)
        {
            return;
        }

        sound.IsMissing = false;
        sound.MissingDetectedAt = null;

        try
        {
            await SoundSearchSystem.SetSoundMissingStateAsync(sound.Id, false);
        }
        catch
        {
            // 恢复状态落库失败不影响当前播放。
        }

        try
        {
            await OnSoundRecoveredDetected.InvokeAsync(sound);
        }
        catch
        {
            // 通知关联视图失败也不应中断播放体验。
        }
    }

    /// <summary>
    /// Snapshot of the current fields, used for prebuild scheduling and prebuilt-path lookups.
    /// Unlike the shortcut snapshot, it uses SelectStart and SelectEnd even when no selection is
    /// visible.
    /// </summary>
    private ExportSelectionSnapshot BuildExportSnapshot()
    {
        return new ExportSelectionSnapshot(
            Sound?.GetFullPath() ?? "",
            SelectStart,
            SelectEnd,
            _isMonoMode,
            (float)Math.Pow(2, _pitch / MaxPitch),
            (float)_speed,
            _volume / 100f,
            Sound?.Name
        );
    }

    /// <summary>
    /// Boundaries count as inside: with a 2–5 s selection, a press at exactly 5 s moves the
    /// playhead instead of starting a new selection.
    /// </summary>
    private DragTarget ResolveDragTarget(double clickTime)
    {
        if (IsSelectionVisible && clickTime >= SelectStart && clickTime <= SelectEnd)
        {
            return DragTarget.MovePlayheadInSelection;
        }

        return DragTarget.CreateSelection;
    }

    /// <summary>
    /// Collapses the selection onto the anchor and hides it; HandleDragMove shows it again once the
    /// pointer has moved far enough.
    /// </summary>
    private void InitializePendingSelection()
    {
        IsSelectionVisible = false;
        SelectStart = CreateSelectionStart;
        SelectEnd = CreateSelectionStart;
        _createSelectionDirection = 0;
    }

    /// <summary>
    /// Returns either the snapshot taken at the press or the live fields.
    /// </summary>
    private (bool IsSelected, double SelectStart, double SelectEnd) GetSelectionState(bool useOriginalSelection)
    {
        if (useOriginalSelection)
        {
            return (_originalSelectionVisible, _originalSelectStart, _originalSelectEnd);
        }

        return (IsSelectionVisible, SelectStart, SelectEnd);
    }

    /// <summary>
    /// After a successful export drag, copies the temp file under its own name into the export
    /// folder when saving is on. If a file of that name already exists, nothing is copied and
    /// retention is not applied. A missing folder notifies the parent.
    /// </summary>
    private async Task TryAutoSaveExportCopyAsync(string? tempFilePath)
    {
        if (string.IsNullOrWhiteSpace(tempFilePath) || !File.Exists(tempFilePath))
        {
            return;
        }

        if (!SettingsService.IsExportSaveEnabled())
        {
            return;
        }

        var exportPath = SettingsService.GetExportPath();
        if (string.IsNullOrWhiteSpace(exportPath))
        {
            return;
        }

        if (!Directory.Exists(exportPath))
        {
            await OnExportPathInvalid.InvokeAsync();
            return;
        }

        var fileName = Path.GetFileName(tempFilePath);
        var destinationPath = Path.Combine(exportPath, fileName);
        if (File.Exists(destinationPath))
        {
            return;
        }

        await Task.Run(() => File.Copy(tempFilePath, destinationPath, false));
        // Retention runs on the whole export folder after the copy, using the configured count and
        // size limits.
        var maxCount = SettingsService.GetExportBackupMaxCount();
        var maxSizeMb = SettingsService.GetExportBackupMaxSizeMb();
        RefreshUserInfoForCustomExportBackupLimits(maxCount, maxSizeMb);
        await Task.Run(() => ExportBackupRetention.Enforce(exportPath, maxCount, maxSizeMb));
    }

    private async Task TryAutoSaveSourceFileCopyAsync(string? sourceFilePath)
    {
        await TryAutoSaveSourceFileCopiesAsync(new[] { sourceFilePath });
    }

    /// <summary>
    /// Copies each existing source file into the export folder. A source named Rain.mp3 becomes
    /// SoundManage_Export_Rain_ followed by a local timestamp, a GUID and .mp3; a file without an
    /// extension gets ".audio". Retention runs once, after all copies.
    /// </summary>
    private async Task TryAutoSaveSourceFileCopiesAsync(IReadOnlyList<string?> sourceFilePaths)
    {
        if (sourceFilePaths is null || sourceFilePaths.Count == 0)
        {
            return;
        }

        if (!SettingsService.IsExportSaveEnabled())
        {
            return;
        }

        var exportPath = SettingsService.GetExportPath();
        if (string.IsNullOrWhiteSpace(exportPath))
        {
            return;
        }

        if (!Directory.Exists(exportPath))
        {
            await OnExportPathInvalid.InvokeAsync();
            return;
        }

        foreach (var sourceFilePath in sourceFilePaths)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
            {
                continue;
            }

            var originalBaseName = Path.GetFileNameWithoutExtension(sourceFilePath);
            if (string.IsNullOrWhiteSpace(originalBaseName))
            {
                originalBaseName = "Export";
            }

            var extension = Path.GetExtension(sourceFilePath);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".audio";
            }

            //保持Export前缀 方便导入时剔除
            var fileName =
                $"SoundManage_Export_{originalBaseName}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}{extension}";

            var destinationPath = Path.Combine(exportPath, fileName);
            await Task.Run(() => File.Copy(sourceFilePath, destinationPath, false));
        }

        var maxCount = SettingsService.GetExportBackupMaxCount();
        var maxSizeMb = SettingsService.GetExportBackupMaxSizeMb();
        RefreshUserInfoForCustomExportBackupLimits(maxCount, maxSizeMb);
        await Task.Run(() => ExportBackupRetention.Enforce(exportPath, maxCount, maxSizeMb));
    }

    /// <summary>
    /// Starts a background refresh of the user info only for VIP users whose count or size limit
    /// differs from the pair 10 and 50.
    /// </summary>
    private static void RefreshUserInfoForCustomExportBackupLimits(int maxCount, int maxSizeMb)
    {
        if (UserSystem.userState?.IsVip != true)
        {
            return;
        }

        if (maxCount == 10 && maxSizeMb == 50)
        {
            return;
        }

        UserSystem.RefreshUserInfoForVipUsageInBackground();
    }

    /// <summary>
    /// Returns the path unchanged if it is free. Otherwise it tries name_1 up to name_9999 with the
    /// same extension (clip.wav, then clip_1.wav, and so on) and finally falls back to a GUID
    /// suffix.
    /// </summary>
    private string BuildUniqueDestinationPath(string destinationPath)
    {
        if (!File.Exists(destinationPath))
        {
            return destinationPath;
        }

        var directory = Path.GetDirectoryName(destinationPath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(destinationPath);
        var extension = Path.GetExtension(destinationPath);

        for (var index = 1; index < 10000; index++)
        {
            var candidate = Path.Combine(directory, $"{baseName}_{index}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine(directory, $"{baseName}_{Guid.NewGuid():N}{extension}");
    }
    /// <summary>
    /// Aims for about 100 px between major ticks. rawStep is the number of seconds that 100 px
    /// represent; the first NiceSteps entry at or above it is taken, then stepped one way until the
    /// spacing fits 60..140 px. For 30 s in 1000 px, rawStep is 3, the first pick 5 is too wide at
    /// 166.7 px, so 2 is used at 66.7 px. For 3600 s, rawStep 360 exceeds every entry, so 60 is
    /// used even at 16.7 px.
    /// </summary>
    private double ChooseNiceStep(double duration, double viewportWidth)
    {
        if (duration <= 0 || viewportWidth <= 0)
            return duration;

        var rawStep = duration * TargetMajorPixel / viewportWidth;

        var step = NiceSteps.Last();

        foreach (var candidate in NiceSteps)
        {
            if (candidate >= rawStep)
            {
                step = candidate;
                break;
            }
        }

        var px = viewportWidth * (step / duration);

        if (px > MaxMajorPixel)
        {
            var index = Array.IndexOf(NiceSteps, step);

            for (var i = index - 1; i >= 0; i--)
            {
                var candidate = NiceSteps[i];
                var candidatePx = viewportWidth * (candidate / duration);

                if (candidatePx <= MaxMajorPixel)
                {
                    step = candidate;
                    px = candidatePx;
                    break;
                }
            }
        }
        else if (px < MinMajorPixel)
        {
            var index = Array.IndexOf(NiceSteps, step);
            for (var i = index + 1; i < NiceSteps.Length; i++)
            {
                var candidate = NiceSteps[i];
                var candidatePx = viewportWidth * (candidate / duration);

                if (candidatePx >= MinMajorPixel)
                {
                    step = candidate;
                    px = candidatePx;
                    break;
                }
            }
        }

        return step;
    }

    /// <summary>
    /// Rebuilt on every render. Major ticks sit at multiples of the step, and labels are thinned to
    /// stay 40 px apart: for 3600 s in 1000 px the step is 60 s at 16.7 px, so every third tick
    /// (ceil(40/16.7) = 3) is labelled. When the duration is not a multiple of the step, a labelled
    /// tick is added at the exact end, and the label before it is hidden if the two are closer than
    /// 40 px.
    /// </summary>
    private List<TickInfo> Ticks
    {
        get
        {
            var ticks = new List<TickInfo>();

            if (DurationSeconds <= 0 || TimelineViewportWidth <= 0)
                return ticks;

            double step = ChooseNiceStep(DurationSeconds, TimelineViewportWidth);

            if (step <= 0)
                return ticks;

            int majorCount =
                (int)Math.Floor(DurationSeconds / step);

            double majorPixel =
                TimelineViewportWidth * (step / DurationSeconds);

            int labelEvery = majorPixel < MinLabelPixel
                ? (int)Math.Ceiling(MinLabelPixel / majorPixel)
                : 1;

            for (int i = 0; i <= majorCount; i++)
            {
                double time = i * step;

                ticks.Add(new TickInfo
                {
                    Time = time,
                    IsMajor = true,
                    ShowLabel = i % labelEvery == 0
                });
            }

            double lastMajor = majorCount * step;

            // The 1e-6 tolerance keeps floating-point leftovers from adding a duplicate end tick.
            // For 7.3 s with a 1 s step, a tick at 7.3 s is added next to the one at 7 s; at 1000
            // px they are 41 px apart, so both keep their labels.
            if (DurationSeconds - lastMajor > 1e-6)
            {
                ticks.Add(new TickInfo
                {
                    Time = DurationSeconds,
                    IsMajor = true,
                    ShowLabel = true
                });
            }

            if (ticks.Count >= 2)
            {
                var last = ticks[^1];
                var secondLast = ticks[^2];

                var lastPx =
                    TimelineViewportWidth * (last.Time / DurationSeconds);

                var secondLastPx =
                    TimelineViewportWidth * (secondLast.Time / DurationSeconds);

                if (lastPx - secondLastPx < MinLabelPixel)
                {
                    ticks[^2].ShowLabel = false;
                }
            }

            return ticks;
        }
    }

    /// <summary>
    /// One ruler mark: its time in seconds, whether it is major, and whether its label is drawn.
    /// </summary>
    private class TickInfo
    {
        public double Time { get; set; }
        public bool IsMajor { get; set; }
        public bool ShowLabel { get; set; }
    }

    /// <summary>
    /// Called from the timeline script with the body's position and size. The left edge is always
    /// updated, while width changes under half a pixel are ignored. A real width change sets the
    /// canvas point count to the rounded width, redraws the current data at once and requests a
    /// rebuild at that width.
    /// </summary>
    [JSInvokable]
    public void OnTimelineRectChanged(double left, double width)
    {
        bool widthChanged = Math.Abs(TimelineViewportWidth - width) >= 0.5;

        TimelineLeft = left;

        if (!widthChanged)
        {
            return;
        }

        // 更新滚动相关参数
        TimelineViewportWidth = width;

        //更新波形视图固有数据
        WaveformPixelWidth = (int)Math.Max(1, Math.Round(width));

        // 波形相关
        RedrawCurrentWaveformAsync();
        RequestWaveformBuildIfChanged();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Moves the playhead by one major tick, clamped to the selection or the sound; with 2 s ticks,
    /// forward from 9 s goes to 11 s.
    /// </summary>
    public async Task StepPlayheadByTickFromShortcutAsync(int direction)
    {
        if (Sound == null)
            return;

        var step = GetCurrentMajorTickStep();
        if (step <= 0)
            return;

        double delta = direction >= 0 ? step : -step;

        CurrentTime = ClampPlayhead(CurrentTime + delta);
        SeekIfPlaying();

        await InvokeAsync(StateHasChanged);
    }

    private double GetCurrentMajorTickStep()
    {
        if (DurationSeconds <= 0 || TimelineViewportWidth <= 0)
            return 0;

        return ChooseNiceStep(DurationSeconds, TimelineViewportWidth);
    }

    /// <summary>
    /// Captures the sequence number and token synchronously before the first await, so the build
    /// belongs to the request that started it, and drops results from superseded requests. A
    /// missing file shows the missing state and a failed build shows the decode-failure state. A
    /// zero-length result marks this sound as having no audio data, which also blocks playback. A
    /// good result clears those flags, supplies the duration if the metadata had none, and is drawn
    /// with the current selection.
    /// </summary>
    private async Task BuildWaveformAsync()
    {
        if (Sound == null)
            return;

        var seq = _waveformSeq;
        var cts = _waveformCts;

        var soundId = Sound.Id;
        var path = Sound.GetFullPath();

        try
        {
            if (TimelineViewportWidth <= 0)
                return;

            if (WaveformPixelWidth <= 0)
            {
                WaveformPixelWidth = (int)Math.Max(1, TimelineViewportWidth);
            }

            var targetPoints = WaveformPixelWidth;

            var token = cts?.Token ?? CancellationToken.None;
            var result = await MainWaveformService.BuildAsync(
                soundId,
                path,
                targetPoints,
                seq,
                token);

            if (token.IsCancellationRequested || seq != _waveformSeq)
                return;

            if (result.Status == MainWaveformBuildStatus.Missing)
            {
                await ShowMissingAudioFileStateAsync();
                return;
            }

            if (result.Status != MainWaveformBuildStatus.Ready || result.Data is null)
            {
                await ShowAudioUnavailableStateAsync("音频解码失败或格式不支持");
                return;
            }

            if (result.Data.DurationSeconds <= 0 || result.Data.PointCount <= 0)
            {
                WaveformDiagnosticLog.Info($"MainWaveformNoAudioData soundId:{soundId}; seq:{seq}; duration:{result.Data.DurationSeconds}; points:{result.Data.PointCount}; {WaveformDiagnosticLog.DescribePath(path)}");
                _noAudioDataSoundId = soundId;
                await ShowAudioUnavailableStateAsync(NoAudioDataMessage);
                return;
            }

            if (_noAudioDataSoundId == soundId)
            {
                _noAudioDataSoundId = null;
            }

            await MarkCurrentSoundRecoveredAsync();
            await MarkCurrentSoundUnavailableRecoveredAsync();
            ClearWaveformErrorState();

            _waveform = result.Data;

            // With no duration from the metadata, the decoded length becomes the timeline length
            // and the selection is reset to cover it.
            if (DurationSeconds <= 0 && result.Data.DurationSeconds > 0)
            {
                DurationSeconds = result.Data.DurationSeconds;
                SelectStart = 0;
                SelectEnd = DurationSeconds;
                CurrentTime = ClampPlayhead(CurrentTime);
            }

            _isWaveformLoading = false;

            if (_jsModule != null && WaveformCanvasRef.Id != null)
            {
                await _jsModule.InvokeVoidAsync(
                    "drawWaveform",
                    WaveformCanvasRef,
                    _waveform.Left,
                    _waveform.Right,
                    Sound.Channels,
                    SelectStart,
                    SelectEnd,
                    DurationSeconds,
                    IsSelectionVisible);
            }

            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors from superseded builds are dropped without logging or changing state.
            if (seq == _waveformSeq)
            {
                WaveformDiagnosticLog.Info($"MainWaveformUnhandled soundId:{soundId}; seq:{seq}; type:{ex.GetType().Name}; message:{ex.Message}; {WaveformDiagnosticLog.DescribePath(path)}");
                await ShowAudioUnavailableStateAsync("音频解码失败或格式不支持");
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly: it acts only when the sound id, the path (compared
    /// case-insensitively) or the target width changed, or when forced. With no width known yet, it
    /// returns and waits for a later width report. Each build cancels the previous one and advances
    /// the sequence. The loading and preview pass runs only for new source data, so a resize keeps
    /// the current picture until the new build arrives.
    /// </summary>
    private void RequestWaveformBuildIfChanged(bool force = false)
    {
        if (Sound == null)
            return;

        var targetWidth = GetCurrentWaveformBuildWidth();
        if (targetWidth <= 0)
        {
            _waveformDirty = true;
            return;
        }

        var path = Sound.GetFullPath();

        bool isNewSourceData = force
            || _lastWaveformSoundId != Sound.Id
            || !string.Equals(_lastWaveformPath, path, StringComparison.OrdinalIgnoreCase);
        bool shouldBuild = isNewSourceData || _lastWaveformWidth != targetWidth;

        if (!shouldBuild)
            return;

        _lastWaveformSoundId = Sound.Id;
        _lastWaveformPath = path;
        _lastWaveformWidth = targetWidth;

        _waveformDirty = true;

        _waveformCts?.Cancel();
        _waveformCts = new CancellationTokenSource();

        _waveformSeq++;

        if (isNewSourceData)
        {
            _ = BeginWaveformLoadingAsync(_waveformSeq);
        }

        _ = BuildWaveformAsync();
    }

    /// <summary>
    /// Shows the loading state, then draws the sound's stored preview at the target width, or
    /// clears the canvas when no preview could be drawn. The sequence is checked after each await
    /// so that this older request cannot overwrite a newer one.
    /// </summary>
    private async Task BeginWaveformLoadingAsync(long seq)
    {
        if (seq != _waveformSeq)
            return;

        PrepareWaveformLoadingState();

        var placeholderDrawn = await TryDrawWaveformPreviewPlaceholderAsync(seq);
        if (seq != _waveformSeq)
            return;

        if (!placeholderDrawn)
        {
            await ClearWaveformCanvasAsync();
        }

        if (seq != _waveformSeq)
            return;

        await InvokeAsync(StateHasChanged);
    }

    private void PrepareWaveformLoadingState()
    {
        _waveform = null;
        _waveformErrorMessage = string.Empty;
        _isWaveformLoading = true;
    }

    /// <summary>
    /// Renders only when the loading flag was actually set.
    /// </summary>
    private async Task EndWaveformLoadingAsync()
    {
        if (!_isWaveformLoading)
            return;

        _isWaveformLoading = false;
        await InvokeAsync(StateHasChanged);
    }

    private async Task ClearWaveformCanvasAsync()
    {
        if (_jsModule == null || WaveformCanvasRef.Id == null)
            return;

        try
        {
            await _jsModule.InvokeVoidAsync("clearWaveform", WaveformCanvasRef);
        }
        catch
        {
            // 清空失败也不影响数据查看。
        }
    }

    /// <summary>
    /// Redraws whatever data is held, without rebuilding. Callers start it without awaiting, and
    /// drawing errors are ignored.
    /// </summary>
    private async Task RedrawCurrentWaveformAsync()
    {
        if (_waveform == null || _jsModule == null || WaveformCanvasRef.Id == null || Sound == null)
            return;

        try
        {
            await _jsModule.InvokeVoidAsync(
                "drawWaveform",
                WaveformCanvasRef,
                _waveform.Left,
                _waveform.Right,
                Sound.Channels,
                SelectStart,
                SelectEnd,
                DurationSeconds,
                IsSelectionVisible);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uses Sound.WaveformPreview only when its status is Ready and it holds bytes. Returns true
    /// only if the draw finished under the current sequence; the preview then counts as the current
    /// waveform and the loading overlay is removed until the real build replaces it.
    /// </summary>
    private async Task<bool> TryDrawWaveformPreviewPlaceholderAsync(long seq)
    {
        // 波形预览可能是由NAudio生成的，取原长度向量，基于其长度均匀重采样
        if (Sound is null
            || _jsModule is null
            || WaveformCanvasRef.Id is null
            || Sound.WaveformPreviewStatus != WaveformPreviewStatus.Ready
            || Sound.WaveformPreview is null
            || Sound.WaveformPreview.Length == 0)
        {
            return false;
        }

        var targetWidth = GetCurrentWaveformBuildWidth();
        if (targetWidth <= 0)
            return false;

        var previewWaveform = BuildWaveformDataFromPreview(Sound.WaveformPreview, targetWidth);
        try
        {
            if (seq != _waveformSeq)
                return false;

            await _jsModule.InvokeVoidAsync(
                "drawWaveform",
                WaveformCanvasRef,
                previewWaveform.Left,
                previewWaveform.Right,
                Sound.Channels,
                SelectStart,
                SelectEnd,
                DurationSeconds,
                IsSelectionVisible);

            if (seq != _waveformSeq)
                return false;

            _waveform = previewWaveform;
            _isWaveformLoading = false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Left and Right share one array, so the preview draws the same shape on both channels.
    /// </summary>
    private WaveformData BuildWaveformDataFromPreview(byte[] preview, int targetPoints)
    {
        var samples = ResampleWaveformPreview(preview, targetPoints);
        return new WaveformData
        {
            Left = samples,
            Right = samples,
            PointCount = samples.Length,
            SampleRate = Sound?.SampleRate ?? 0,
            DurationSeconds = DurationSeconds
        };
    }

    /// <summary>
    /// Turns preview bytes into targetCount amplitudes: equal lengths map one to one, longer
    /// targets interpolate, and shorter targets take the peak of each bucket. For 10 bytes into 4
    /// points the bucket size is 2.5 and the ranges are [0,2), [2,5), [5,7) and [7,10). A single
    /// target point is the overall peak, and an empty source gives silence.
    /// </summary>
    private static float[] ResampleWaveformPreview(byte[] source, int targetCount)
    {
        if (targetCount <= 0)
        {
            return Array.Empty<float>();
        }

        if (source.Length == 0)
        {
            return new float[targetCount];
        }

        if (targetCount == 1)
        {
            return new[] { ToWaveformAmplitude(source.Max()) };
        }

        if (source.Length == targetCount)
        {
            return source.Select(value => ToWaveformAmplitude(value)).ToArray();
        }

        if (targetCount > source.Length)
        {
            // 目标长度比原来的采样数还高，需要插值
            return InterpolateWaveformPreview(source, targetCount);
        }

        float[] result = new float[targetCount];

        // 目标端点对应到原数组中的范围
        double bucketSize = (double)source.Length / targetCount;

        // 均匀分配内容并取最大值
        for (int i = 0; i < targetCount; i++)
        {
            // 目标范围 [i, i + 1) 映射到原数组范围 [start, end)
            int start = (int)Math.Floor(i * bucketSize);
            int end = (int)Math.Floor((i + 1) * bucketSize);

            // 防止空 bucket
            if (end <= start)
            {
                end = Math.Min(start + 1, source.Length);
            }

            start = Math.Clamp(start, 0, source.Length - 1);
            end = Math.Clamp(end, start + 1, source.Length);

            byte maxValue = 0;

            for (int j = start; j < end; j++)
            {
                maxValue = Math.Max(maxValue, source[j]);
            }
            result[i] = ToWaveformAmplitude(maxValue);

        }

        return result;
    }

    /// <summary>
    /// Spreads the points so the first and last land exactly on the first and last bytes. For 3
    /// bytes into 5 points the step is 0.5 and the positions are 0, 0.5, 1, 1.5 and 2; at 2 the
    /// right index is capped at 2. The caller guarantees targetCount is at least 2, so dividing by
    /// targetCount - 1 is defined.
    /// </summary>
    private static float[] InterpolateWaveformPreview(byte[] source, int targetCount)
    {
        if (source.Length == 1)
        {
            return Enumerable.Repeat(ToWaveformAmplitude(source[0]), targetCount).ToArray();
        }

        // i = origin.index + part
        float[] result = new float[targetCount];

        double bucketSize = (double)(source.Length - 1) / (double)(targetCount - 1);

        for (int i = 0; i < targetCount; i++)
        {
            double sourcePosition = i * bucketSize;

            int left = (int)Math.Floor(sourcePosition);
            int right = Math.Min(left + 1, source.Length - 1);

            double weight = sourcePosition - left;

            double leftValue = source[left];
            double rightValue = source[right];

            double interpolated = leftValue + (rightValue - leftValue) * weight;

            result[i] = ToWaveformAmplitude(interpolated);
        }

        return result;
    }

    /// <summary>
    /// Values are clamped to 0..100, divided by 100 and scaled by 0.72, so 50 gives 0.36 and
    /// anything from 100 up gives 0.72.
    /// </summary>
    private static float ToWaveformAmplitude(double value)
    {
        return (float)(Math.Clamp(value, 0d, TargetMajorPixel) / TargetMajorPixel)
            * WaveformPreviewPlaceholderAmplitudeScale;
    }

    /// <summary>
    /// Prefers the canvas pixel width, then the rounded timeline width (at least 1), and returns 0
    /// while neither is known.
    /// </summary>
    private int GetCurrentWaveformBuildWidth()
    {
        if (WaveformPixelWidth > 0)
        {
            return WaveformPixelWidth;
        }

        if (TimelineViewportWidth <= 0)
        {
            return 0;
        }

        return (int)Math.Max(1, Math.Round(TimelineViewportWidth));
    }

    /// <summary>
    /// Forgetting the last id, path and width makes the next sound's request always build.
    /// </summary>
    private void ResetWaveformBuildCache()
    {
        _lastWaveformSoundId = null;
        _lastWaveformPath = string.Empty;
        _lastWaveformWidth = 0;
        _waveform = null;
        _isWaveformLoading = false;
        _ = ClearWaveformCanvasAsync();
    }

    /// <summary>
    /// The unavailable flag is cleared here, so this path never leaves a sound flagged both missing
    /// and unavailable. Then the waveform is dropped, the overlay shows the missing-file message,
    /// and both playback and the ticker stop.
    /// </summary>
    private async Task ShowMissingAudioFileStateAsync()
    {
        await MarkCurrentSoundMissingAsync();
        await MarkCurrentSoundUnavailableRecoveredAsync();
        _waveform = null;
        _isWaveformLoading = false;
        _waveformErrorMessage = "音频文件丢失";
        await ClearWaveformCanvasAsync();
        StopPlaybackTimer();
        _audio?.Stop();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Same teardown as the missing state, with the given message stored as the unavailable reason
    /// and shown in the overlay.
    /// </summary>
    private async Task ShowAudioUnavailableStateAsync(string message)
    {
        await MarkCurrentSoundUnavailableAsync(message);
        _waveform = null;
        _isWaveformLoading = false;
        _waveformErrorMessage = message;
        await ClearWaveformCanvasAsync();
        StopPlaybackTimer();
        _audio?.Stop();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Synchronous wrappers for TryStartPlayback. They start the async state change without
    /// awaiting it, and its exceptions are swallowed.
    /// </summary>
    private void ShowMissingAudioFileState()
    {
        _ = SafeShowMissingAudioFileStateAsync();
    }

    private void ShowAudioUnavailableState(string message)
    {
        _ = SafeShowAudioUnavailableStateAsync(message);
    }

    private async Task SafeShowMissingAudioFileStateAsync()
    {
        try
        {
            await ShowMissingAudioFileStateAsync();
        }
        catch
        {
            // 播放失败提示不应影响现有播放器加载链路。
        }
    }

    private async Task SafeShowAudioUnavailableStateAsync(string message)
    {
        try
        {
            await ShowAudioUnavailableStateAsync(message);
        }
        catch
        {
            // 播放失败提示不应影响现有播放器加载链路。
        }
    }

    /// <summary>
    /// Renders only when there was a message, so calling it after every successful step costs
    /// nothing otherwise.
    /// </summary>
    private void ClearWaveformErrorState()
    {
        if (string.IsNullOrEmpty(_waveformErrorMessage))
            return;

        _waveformErrorMessage = string.Empty;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Flags, persists and reports the current sound once. Sounds without a positive Id, or already
    /// flagged, are left alone. Persistence and notification failures are swallowed separately, so
    /// the in-memory flag stays set either way.
    /// </summary>
    private async Task MarkCurrentSoundMissingAsync()
    {
        if (Sound is null || Sound.Id <= 0)
            return;

        if (Sound.IsMissing)
            return;

        Sound.IsMissing = true;
        Sound.MissingDetectedAt = DateTime.UtcNow;

        try
        {
            await SoundSearchSystem.SetSoundMissingStateAsync(Sound.Id, true);
        }
        catch
        {
            // 缺失状态落库失败时仍保留 UI 提示，下一轮扫描会继续补写。
        }

        try
        {
            await OnSoundMissingDetected.InvokeAsync(Sound);
        }
        catch
        {
            // 通知关联视图失败不影响当前播放器的缺失提示。
        }
    }

    /// <summary>
    /// Records the state again only when the reason text changes (ordinal comparison); the same
    /// reason twice does nothing.
    /// </summary>
    private async Task MarkCurrentSoundUnavailableAsync(string reason)
    {
        if (Sound is null || Sound.Id <= 0)
            return;

        if (Sound.IsUnavailable && string.Equals(Sound.UnavailableReason, reason, StringComparison.Ordinal))
            return;

        Sound.IsUnavailable = true;
        Sound.UnavailableDetectedAt = DateTime.UtcNow;
        Sound.UnavailableReason = reason;

        try
        {
            await SoundSearchSystem.SetSoundUnavailableStateAsync(Sound.Id, true, reason);
        }
        catch
        {
        }

        try
        {
            await OnSoundUnavailableDetected.InvokeAsync(Sound);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the missing flag only on a sound that has it, then persists and reports the change,
    /// ignoring failures in either step.
    /// </summary>
    private async Task MarkCurrentSoundRecoveredAsync()
    {
        if (Sound is null || Sound.Id <= 0)
            return;

        if (!Sound.IsMissing)
            return;

        Sound.IsMissing = false;
        Sound.MissingDetectedAt = null;

        try
        {
            await SoundSearchSystem.SetSoundMissingStateAsync(Sound.Id, false);
        }
        catch
        {
        }

        try
        {
            await OnSoundRecoveredDetected.InvokeAsync(Sound);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the unavailable flag and its reason only on a sound that has it, then persists and
    /// reports the change, ignoring failures in either step.
    /// </summary>
    private async Task MarkCurrentSoundUnavailableRecoveredAsync()
    {
        if (Sound is null || Sound.Id <= 0)
            return;

        if (!Sound.IsUnavailable)
            return;

        Sound.IsUnavailable = false;
        Sound.UnavailableDetectedAt = null;
        Sound.UnavailableReason = null;

        try
        {
            await SoundSearchSystem.SetSoundUnavailableStateAsync(Sound.Id, false, null);
        }
        catch
        {
        }

        try
        {
            await OnSoundUnavailableRecovered.InvokeAsync(Sound);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ignores zero and unchanged widths; otherwise redraws the current data and requests a rebuild
    /// at the new pixel width.
    /// </summary>
    [JSInvokable]
    public void OnWaveformCanvasResized(int pixelWidth)
    {
        if (pixelWidth <= 0 || pixelWidth == WaveformPixelWidth)
            return;

        WaveformPixelWidth = pixelWidth;

        RedrawCurrentWaveformAsync();
        RequestWaveformBuildIfChanged();
    }

    /// <summary>
    /// Builds the render tree in code. Sequence numbers are fixed per source position, and every
    /// tick in the loop reuses 120–126, as Blazor's diffing expects. The handles and the playhead
    /// bubble stop pointerdown from propagating, so pressing them does not also fire the timeline
    /// body's handler. The stylesheet links are emitted in both the empty and the filled branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Sound == null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "audio-card empty");
            builder.AddContent(2, LKeys.L("尚未选择音频"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "audio-card");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "audio-player-layout");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "audio-player-main");

            // 头部：封面、标题与控制按钮
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "audio-card-header");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "audio-info-block");
            builder.OpenElement(13, "img");
            builder.AddAttribute(14, "class", "audio-cover");
            builder.AddAttribute(15, "src", _coverImageSource);
            builder.AddAttribute(16, "alt", "");
            builder.AddAttribute(17, "draggable", "false");
            builder.AddAttribute(18, "decoding", "async");
            builder.AddAttribute(19, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, HandleCoverLoadError));
            builder.CloseElement();
            builder.AddMarkupContent(20, " ");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "audio-info-text");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "audio-title");
            builder.AddElementReferenceCapture(25, value => AudioTitleRef = value);
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "title-text");
            builder.AddContent(28, Sound?.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, " ");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "audio-meta");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "meta-item");
            builder.AddContent(34, FormatDuration(Sound?.Duration));
            builder.CloseElement();
            builder.AddMarkupContent(35, " ");
            builder.AddMarkupContent(36, "<span class=\"meta-divider\">|</span> ");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "meta-item");
            builder.AddContent(39, FormatSize(Sound?.Size ?? 0L));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, " ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "audio-controls");

            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "btn-circle toggle-button " + (_isMonoMode ? "active" : ""));
            builder.AddAttribute(45, "data-tooltip", LKeys.L("多声道转单声道"));
            builder.AddAttribute(46, "aria-label", LKeys.L("多声道转单声道"));
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleChannelModeAsync));
            builder.AddMarkupContent(48, "<span class=\"toggle-icon large channel-icon\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(49, " ");

            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "btn-circle toggle-button " + (_isAutoPlayEnabled ? "active" : ""));
            builder.AddAttribute(52, "data-tooltip", LKeys.L("自动播放"));
            builder.AddAttribute(53, "aria-label", LKeys.L("自动播放"));
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoPlayAsync));
            builder.AddMarkupContent(55, "<span class=\"toggle-icon large autoplay-icon\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(56, " ");

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "btn-circle toggle-button " + (IsLoopActiveForCurrentRange ? "active" : ""));
            builder.AddAttribute(59, "data-tooltip", LKeys.L("循环播放"));
            builder.AddAttribute(60, "aria-label", LKeys.L("循环播放"));
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLoopAsync));
            builder.AddMarkupContent(62, "<span class=\"toggle-icon loop-icon\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(63, " <div class=\"btn-circle btn-divider\"></div> ");

            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "class", "btn-circle accent-hover nav-button " + (_isPreviousPressed ? "pressed" : ""));
            builder.AddAttribute(66, "data-tooltip", LKeys.L("上一音频"));
            builder.AddAttribute(67, "aria-label", LKeys.L("上一音频"));
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayPreviousAsync));
            builder.AddAttribute(69, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPrevPointerDown));
            builder.AddAttribute(70, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnPrevPointerUp));
            builder.AddAttribute(71, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, OnPrevPointerUp));
            builder.AddAttribute(72, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, OnPrevPointerUp));
            builder.OpenElement(73, "img");
            builder.AddAttribute(74, "src", _isPreviousPressed ? "images/buttonPrevious_A.svg" : "images/buttonPrevious.svg");
            builder.AddAttribute(75, "alt", "Previous");
            builder.AddAttribute(76, "draggable", "false");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(77, " ");

            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "btn-circle toggle-button " + (IsPlaying ? "active" : ""));
            builder.AddAttribute(80, "data-tooltip", IsPlaying ? LKeys.L("暂停") : LKeys.L("播放"));
            builder.AddAttribute(81, "aria-label", IsPlaying ? LKeys.L("暂停") : LKeys.L("播放"));
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlayAsync));
            builder.OpenElement(83, "img");
            builder.AddAttribute(84, "src", IsPlaying ? "images/buttonPause.svg" : "images/buttonPlay.svg");
            builder.AddAttribute(85, "alt", "PlayPause");
            builder.AddAttribute(86, "draggable", "false");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(87, " ");

            builder.OpenElement(88, "button");
            builder.AddAttribute(89, "class", "btn-circle accent-hover nav-button " + (_isNextPressed ? "pressed" : ""));
            builder.AddAttribute(90, "data-tooltip", LKeys.L("下一音频"));
            builder.AddAttribute(91, "aria-label", LKeys.L("下一音频"));
            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayNextAsync));
            builder.AddAttribute(93, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnNextPointerDown));
            builder.AddAttribute(94, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnNextPointerUp));
            builder.AddAttribute(95, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, OnNextPointerUp));
            builder.AddAttribute(96, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, OnNextPointerUp));
            builder.OpenElement(97, "img");
            builder.AddAttribute(98, "src", _isNextPressed ? "images/buttonNext_A.svg" : "images/buttonNext.svg");
            builder.AddAttribute(99, "alt", "Next");
            builder.AddAttribute(100, "draggable", "false");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(101, " ");

            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "class", "btn-circle toggle-button history-button " + (_isHistoryListEnabled ? "active" : ""));
            builder.AddAttribute(104, "data-tooltip", LKeys.L("播放列表"));
            builder.AddAttribute(105, "aria-label", LKeys.L("播放列表"));
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHistoryListButtonAsync));
            builder.OpenElement(107, "img");
            builder.AddAttribute(108, "src", _isHistoryListEnabled ? "images/buttonHistoryOn.svg" : "images/buttonHistoryOff.svg");
            builder.AddAttribute(109, "alt", "History");
            builder.AddAttribute(110, "draggable", "false");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(111, " ");

            // 波形与时间轴
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "waveform-card");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "waveform-layout");
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "waveform-main");

            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "timeline-ruler");
            // Each tick is placed by its percentage of the duration and gets its label only when
            // Ticks marked it to show one.
            foreach (var tick in Ticks)
            {
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "tick " + (tick.IsMajor ? "major" : "minor"));
                builder.AddAttribute(122, "style", "left:" + FormatCssPercent(TimeToPercent(tick.Time)));
                if (tick.IsMajor && tick.ShowLabel)
                {
                    builder.OpenElement(123, "div");
                    builder.AddAttribute(124, "class", "tick-label");
                    builder.AddContent(125, FormatTick(tick.Time));
                    builder.CloseElement();
                }
                builder.AddMarkupContent(126, "<div class=\"tick-line\"></div>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(127, " ");

            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "timeline-body");
            builder.AddAttribute(130, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnTimelineMouseDown));
            builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTimelineClick));
            builder.AddElementReferenceCapture(132, value => TimelineBodyRef = value);
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "timeline-track");
            builder.OpenElement(135, "canvas");
            builder.AddAttribute(136, "class", "waveform-canvas");
            builder.AddElementReferenceCapture(137, value => WaveformCanvasRef = value);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_waveformErrorMessage))
            {
                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "waveform-error-overlay");
                builder.AddContent(140, LKeys.L(_waveformErrorMessage));
                builder.CloseElement();
            }
            else if (_isWaveformLoading)
            {
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "waveform-loading-overlay");
                builder.AddAttribute(143, "aria-label", LKeys.L("波形加载中"));
                builder.AddMarkupContent(144, "<span></span> <span></span> <span></span>");
                builder.CloseElement();
            }

            builder.OpenElement(145, "div");
            // The selection's left edge and width are both percentages of the duration; a hidden
            // selection stays in the tree with the hidden class.
            builder.AddAttribute(146, "class", "selection-wrapper " + (!IsSelectionVisible ? "hidden" : ""));
            builder.AddAttribute(147, "style", "left:" + FormatCssPercent(TimeToPercent(SelectStart)) + ";width:" + FormatCssPercent(TimeToPercent(SelectEnd - SelectStart)));

            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "selection-handle left");
            builder.AddEventStopPropagationAttribute(150, "onpointerdown", true);
            // The lambda captures which edge is grabbed, so both handles share BeginDrag.
            builder.AddAttribute(151, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => BeginDrag(DragTarget.SelectLeft)));
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "handle-time");
            builder.AddContent(154, FormatTick(SelectStart));
            builder.CloseElement();
            builder.AddMarkupContent(155, " ");
            builder.AddMarkupContent(156, "<div class=\"handle-arrows\"><span>◀</span> <span>▶</span></div>");
            builder.CloseElement();
            builder.AddMarkupContent(157, " ");

            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "selection-handle right");
            builder.AddEventStopPropagationAttribute(160, "onpointerdown", true);
            builder.AddAttribute(161, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => BeginDrag(DragTarget.SelectRight)));
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "handle-time");
            builder.AddContent(164, FormatTick(SelectEnd));
            builder.CloseElement();
            builder.AddMarkupContent(165, " ");
            builder.AddMarkupContent(166, "<div class=\"handle-arrows\"><span>◀</span> <span>▶</span></div>");
            builder.CloseElement();
            builder.CloseElement();

            if (_isPlayheadVisible)
            {
                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "playhead-wrapper");
                builder.AddAttribute(169, "style", "left:" + FormatCssPercent(TimeToPercent(CurrentTime)));
                builder.OpenElement(170, "div");
                builder.AddAttribute(171, "class", "playhead-bubble");
                builder.AddEventStopPropagationAttribute(172, "onpointerdown", true);
                builder.AddAttribute(173, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPlayheadMouseDown));
                builder.AddContent(174, FormatTick(CurrentTime));
                builder.CloseElement();
                builder.AddMarkupContent(175, " <div class=\"playhead-line\"></div>");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(176, " <div class=\"audio-divider\"></div> ");

            // 侧边面板：音调、速率、音量
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "audio-player-side");
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "waveform-side-panel");
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "side-panel-content");

            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "class", "control-group");
            builder.AddElementReferenceCapture(185, value => PitchGroupRef = value);
            builder.OpenElement(186, "img");
            builder.AddAttribute(187, "class", "control-icon control-icon--active");
            builder.AddAttribute(188, "src", "images/sidePanelTone.svg");
            builder.AddAttribute(189, "alt", LKeys.L("音调"));
            builder.AddAttribute(190, "draggable", "false");
            builder.CloseElement();
            builder.AddMarkupContent(191, " ");
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "control-label");
            builder.AddContent(194, LKeys.L("音调"));
            builder.CloseElement();
            builder.AddMarkupContent(195, " ");
            builder.OpenElement(196, "input");
            builder.AddAttribute(197, "type", "number");
            builder.AddAttribute(198, "class", "control-input control-input--draggable");
            builder.AddAttribute(199, "min", "-12");
            builder.AddAttribute(200, "max", "12");
            builder.AddAttribute(201, "step", "0.01");
            builder.AddAttribute(202, "value", _pitch);
            builder.AddAttribute(203, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPitchInputChanged));
            builder.AddElementReferenceCapture(204, value => PitchInputRef = value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(205, " ");

            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "class", "control-group");
            builder.AddElementReferenceCapture(208, value => SpeedGroupRef = value);
            builder.OpenElement(209, "img");
            builder.AddAttribute(210, "class", "control-icon control-icon--active");
            builder.AddAttribute(211, "src", "images/sidePanelSpeed.svg");
            builder.AddAttribute(212, "alt", LKeys.L("速率"));
            builder.AddAttribute(213, "draggable", "false");
            builder.CloseElement();
            builder.AddMarkupContent(214, " ");
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "control-label");
            builder.AddContent(217, LKeys.L("速率"));
            builder.CloseElement();
            builder.AddMarkupContent(218, " ");
            builder.OpenElement(219, "input");
            builder.AddAttribute(220, "type", "number");
            builder.AddAttribute(221, "class", "control-input control-input--draggable");
            builder.AddAttribute(222, "min", "0.5");
            builder.AddAttribute(223, "max", "5.0");
            builder.AddAttribute(224, "step", "0.01");
            builder.AddAttribute(225, "value", _speed);
            builder.AddAttribute(226, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSpeedInputChanged));
            builder.AddElementReferenceCapture(227, value => SpeedInputRef = value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(228, " ");

            builder.OpenElement(229, "div");
            builder.AddAttribute(230, "class", "control-group volume-group");
            builder.AddElementReferenceCapture(231, value => VolumeGroupRef = value);
            builder.OpenElement(232, "button");
            builder.AddAttribute(233, "class", "control-icon-button");
            builder.AddAttribute(234, "type", "button");
            builder.AddAttribute(235, "data-tooltip", _isMuted ? LKeys.L("取消静音") : LKeys.L("静音"));
            builder.AddAttribute(236, "aria-label", _isMuted ? LKeys.L("取消静音") : LKeys.L("静音"));
            builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMuteAsync));
            builder.OpenElement(238, "img");
            builder.AddAttribute(239, "class", "control-icon " + (_isMuted ? "control-icon--muted" : "control-icon--active"));
            builder.AddAttribute(240, "src", "images/sidePanelVolume.svg");
            builder.AddAttribute(241, "alt", LKeys.L("音量"));
            builder.AddAttribute(242, "draggable", "false");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(243, " ");
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "control-label");
            builder.AddElementReferenceCapture(246, value => VolumeLabelRef = value);
            builder.AddContent(247, LKeys.L("音量"));
            builder.CloseElement();
            builder.AddMarkupContent(248, " ");
            builder.OpenElement(249, "div");
            builder.AddAttribute(250, "class", "volume-bar");
            builder.AddElementReferenceCapture(251, value => VolumeBarRef = value);
            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "volume-fill");
            builder.AddElementReferenceCapture(254, value => VolumeFillRef = value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(255, " ");
            builder.OpenElement(256, "div");
            builder.AddAttribute(257, "class", "control-value");
            builder.AddElementReferenceCapture(258, value => VolumeTextRef = value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(259,
            "<link href=\"css/MainContent/MainContent.AudioCard.css\" rel=\"stylesheet\">\n" +
            "<link href=\"css/MainContent/MainContent.Waveform.css\" rel=\"stylesheet\">\n" +
            "<link href=\"css/MainContent/MainContent.Interaction.css\" rel=\"stylesheet\">\n" +
            "<link href=\"css/MainContent/MainContent.SidePanel.css\" rel=\"stylesheet\">");
    }

    /// <summary>
    /// Navigation result: the target sound and its history entry id, which is 0 when the target did
    /// not come from the history list.
    /// </summary>
    private sealed record AdjacentNavigationTarget(Sound Sound, long HistoryEntryId);
}
