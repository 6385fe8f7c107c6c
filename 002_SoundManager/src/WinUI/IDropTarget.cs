/*
 * COM import of the OLE drop-target interface, bound by its IID. The methods must stay in this
 * declaration order to match the COM method table. Data objects arrive as raw pointers, and
 * pdwEffect is passed by reference so the target can write back the effect it accepts.
 */
using System.Runtime.InteropServices;

namespace SoundManager.WinUI
{
    [ComImport]
    [Guid("00000122-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropTarget
    {
        void DragEnter(
            [In] nint pDataObj,
            [In] uint grfKeyState,
            [In] long pt,
            [In, Out] ref uint pdwEffect);

        void DragOver(
            [In] uint grfKeyState,
            [In] long pt,
            [In, Out] ref uint pdwEffect);

        void DragLeave();

        void Drop(
            [In] nint pDataObj,
            [In] uint grfKeyState,
            [In] long pt,
            [In, Out] ref uint pdwEffect);
    }
}
