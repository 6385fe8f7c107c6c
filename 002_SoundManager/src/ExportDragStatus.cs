/*
 * The three outcomes of an export drag: success, cancellation or failure.
 */
namespace SoundManager
{
    public enum ExportDragStatus
    {
        Success,
        Canceled,
        Failed
    }
}
