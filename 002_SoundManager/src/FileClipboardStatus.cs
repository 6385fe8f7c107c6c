/*
 * Outcome of putting files on the clipboard, with Unsupported kept distinct from Failed.
 */
namespace SoundManager
{
    public enum FileClipboardStatus
    {
        Success,
        Failed,
        Unsupported
    }
}
