#pragma warning disable CS0436
using CommunityToolkit.Maui.Storage;
using FolderPicker = CommunityToolkit.Maui.Storage.FolderPicker;

namespace SoundManager;

public static class FolderPickerSystem
{
    public static Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
    {
        return FolderPicker.PickAsync(cancellationToken);
    }
}

public sealed class SystemFolderLauncher : IFolderLauncher
{
    public Task OpenFolderAsync(string folderPath)
    {
        // A blank or missing folder launches nothing and returns an already completed task.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return Task.CompletedTask;

        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{folderPath}\"",
            UseShellExecute = true
        };
        try
        {
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // Where Explorer cannot be started the folder stays closed; the app goes on.
            Log.Info($"Open folder failed, path:{folderPath}, reason:{ex.Message}");
        }
        return Task.CompletedTask;
    }
}
