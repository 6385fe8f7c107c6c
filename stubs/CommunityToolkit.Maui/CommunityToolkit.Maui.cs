// Stand-in for CommunityToolkit.Maui (not served): the members SoundManager calls. The folder
// picker is a host dialog: it answers with the folder named by SOUNDMANAGER_PICK_FOLDER and is
// cancelled when that is unset.
using CommunityToolkit.Maui.Core.Primitives;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged in this stub, whereas the toolkit's own
        /// UseMauiCommunityToolkit registers its handlers and services on the builder.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core.Primitives
{
    public sealed record Folder(string Path, string Name);
}

namespace CommunityToolkit.Maui.Storage
{
    public sealed record FolderPickerResult(Folder? Folder, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null && Folder is not null;
    }

    public static class FolderPicker
    {
        public static Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Environment.GetEnvironmentVariable("SOUNDMANAGER_PICK_FOLDER");
            if (string.IsNullOrWhiteSpace(path))
            {
                return Task.FromResult(new FolderPickerResult(null, new OperationCanceledException("The folder picker was cancelled.")));
            }
            if (!Directory.Exists(path))
            {
                return Task.FromResult(new FolderPickerResult(null, new DirectoryNotFoundException(path)));
            }
            var full = Path.GetFullPath(path);
            var name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return Task.FromResult(new FolderPickerResult(new Folder(full, name), null));
        }
    }
}
