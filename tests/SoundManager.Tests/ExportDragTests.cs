/*
 * Exercises the Windows export drag service and the export manager's prebuilt files where the OLE
 * drag step fails. The selection drag test still checks the WAV rendered into the export temp
 * folder. The source file test checks the error messages for empty and missing paths and that the
 * dragged files are left in place. FolderLauncherTests requires only that opening a folder
 * completes without throwing.
 */
using NAudio.Wave;
using SoundManager.WinUI;

namespace SoundManager.Tests;

/// <summary>The Windows export drag service up to its OLE step, which cannot run here.</summary>
[Collection("app")]
public class ExportDragTests
{
    public ExportDragTests() => _ = TestApp.Instance;

    [Fact]
    public async Task ASelectionDragRendersItsRangeThenFailsAtTheOleStep()
    {
        var source = AudioTests.Tone("drag.wav", seconds: 2);
        var service = new WindowsExportDragService();
        var request = new ExportDragRequest
        {
            SourceFilePath = source,
            SelectStartSeconds = 0.5,
            SelectEndSeconds = 1.25,
            Volume = 0.5f,
            IsMono = true,
            SuggestedFileName = "drag.wav",
        };
        service.PrepareDrag(request);
        var result = await service.StartDragAsync(request);

        Assert.Equal(ExportDragStatus.Failed, result.Status);
        Assert.StartsWith("DoDragDrop failed", result.ErrorMessage);
        // The newest drag_*.wav by creation time is taken, since earlier runs may leave others in
        // the folder.
        var rendered = Directory.GetFiles(ExportTempCleanup.GetTempDirectory(), "drag_*.wav").OrderBy(File.GetCreationTimeUtc).Last();
        using var reader = new WaveFileReader(rendered);
        Assert.Equal(1, reader.WaveFormat.Channels);
        // The selection from 0.5 to 1.25 is 0.75 s long.
        Assert.InRange(reader.TotalTime.TotalSeconds, 0.74, 0.76);
        var samples = new float[reader.SampleCount];
        reader.ToSampleProvider().Read(samples, 0, samples.Length);
        // Volume 0.5 times the mono mix of about 0.265 gives about 0.133, as in the export test.
        Assert.InRange(samples.Max(Math.Abs), 0.125f, 0.14f);
    }

    [Fact]
    public void APrebuiltExportIsReusedForTheSameSelection()
    {
        var manager = new ExportManager();
        var snapshot = new ExportSelectionSnapshot(AudioTests.Tone("prebuilt.wav"), 0.25, 0.75, false, 1f, 1f, 1f, "prebuilt.wav");
        manager.SchedulePrebuild(snapshot);
        var path = TestApp.WaitFor(() => manager.GetPrebuiltPath(snapshot));

        // Scheduling the same snapshot again keeps the path already built.
        manager.SchedulePrebuild(snapshot);
        Assert.Equal(path, manager.GetPrebuiltPath(snapshot));
        using var reader = new WaveFileReader(path);
        // The selection from 0.25 to 0.75 yields 0.5 s.
        Assert.InRange(reader.TotalTime.TotalSeconds, 0.49, 0.51);
    }

    [Fact]
    public async Task ASourceFileDragChecksItsFiles()
    {
        var service = new WindowsExportDragService();
        var empty = await service.StartSourceFileDragAsync(new SourceFileDragRequest());
        // Comparing a tuple checks the message and the status in one assert.
        Assert.Equal(("SourceFilePath is empty", ExportDragStatus.Failed), (empty.ErrorMessage, empty.Status));

        var a = AudioTests.Tone("src-a.wav", seconds: 0.1);
        var missing = await service.StartSourceFileDragAsync(new SourceFileDragRequest
        {
            SourceFiles = [new SourceFileDragItem { SourceFilePath = a }, new SourceFileDragItem { SourceFilePath = a + ".gone" }],
        });
        // One missing file among several fails the whole request, even though the first file
        // exists.
        Assert.Equal("SourceFilePath does not exist", missing.ErrorMessage);

        var b = AudioTests.Tone("src-b.wav", seconds: 0.1);
        var both = await service.StartSourceFileDragAsync(new SourceFileDragRequest
        {
            SourceFiles = [new SourceFileDragItem { SourceFilePath = a }, new SourceFileDragItem { SourceFilePath = b }],
        });
        Assert.Equal(ExportDragStatus.Failed, both.Status);
        Assert.StartsWith("DoDragDrop failed", both.ErrorMessage);
        // Both source files are still there after the failed drag.
        Assert.True(File.Exists(a) && File.Exists(b));
    }
}

[Collection("app")]
public class FolderLauncherTests
{
    [Fact]
    public async Task OpeningAFolderWithoutExplorerFailsQuietly()
    {
        _ = TestApp.Instance;
        // Passes as long as no exception escapes.
        await new SystemFolderLauncher().OpenFolderAsync(TestApp.DataRoot);
    }
}
