/*
 * Contract for opening a folder, given its path, asynchronously.
 */
using System.Threading.Tasks;

namespace SoundManager
{
    public interface IFolderLauncher
    {
        Task OpenFolderAsync(string folderPath);
    }
}
