/*
 * Serves a fixed list of file paths to OLE drag-and-drop or the clipboard. The receiver asks
 * QueryGetData or EnumFormatEtc which formats exist, then calls GetData, which allocates a new
 * HGLOBAL holding either the DROPFILES path list or the four-byte drop effect. Two formats are
 * offered, CF_HDROP and the registered "Preferred DropEffect" format, both as HGLOBAL content. Any
 * other format or medium gets DV_E_FORMATETC, and setting data and advise connections are not
 * supported. FileDropSource decides at each step of the drag, from the Escape key and the left
 * mouse button, whether to keep dragging, drop or cancel.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SoundManager.WinUI
{
    /// <summary>
    /// An OLE data object carrying files as CF_HDROP (a DROPFILES block of wide paths) and the
    /// "Preferred DropEffect" the receiver should use, for drags and the clipboard.
    /// </summary>
    public sealed class FileDropDataObject : IDataObject
    {
        private const int S_OK = 0;
        private const int DV_E_FORMATETC = unchecked((int)0x80040064);
        private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        private readonly string[] _paths;
        private readonly DropEffect _preferredEffect;
        /// <summary>
        /// Holds the id that RegisterClipboardFormatW returns. Windows gives the same id for the
        /// same name in every process, so the receiver recognizes the format. It is cast to short
        /// because FORMATETC.cfFormat is a short.
        /// </summary>
        private readonly short _preferredEffectFormat;

        public FileDropDataObject(IReadOnlyList<string> paths, DropEffect preferredEffect)
        {
            // ToArray copies the paths, so later changes to the caller's list do not change what
            // is dropped.
            _paths = paths.ToArray();
            _preferredEffect = preferredEffect;
            _preferredEffectFormat = (short)User32.RegisterClipboardFormatW("Preferred DropEffect");
        }

        private FORMATETC[] Formats =>
        [
            Format((short)ClipboardFormat.CF_HDROP),
            Format(_preferredEffectFormat),
        ];

        private static FORMATETC Format(short format) => new()
        {
            cfFormat = format,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            tymed = TYMED.TYMED_HGLOBAL,
        };

        public void GetData(ref FORMATETC format, out STGMEDIUM medium)
        {
            medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL };
            if (QueryGetData(ref format) != S_OK)
            {
                Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
            }
            // The STGMEDIUM has no release object, so the receiver frees the HGLOBAL. Each call
            // allocates a new block, so repeated GetData calls never share memory.
            medium.unionmember = format.cfFormat == (short)ClipboardFormat.CF_HDROP ? DropFiles() : Effect();
        }

        /// <summary>DROPFILES (pFiles, pt, fNC, fWide) followed by the null-separated wide paths.</summary>
        private IntPtr DropFiles()
        {
            // Size of DROPFILES: a 4-byte pFiles offset, an 8-byte POINT, then the 4-byte BOOLs
            // fNC and fWide (4 + 8 + 4 + 4 = 20).
            const int headerSize = 20;
            // Each path ends in a null, and one more null ends the list. For example, paths "a"
            // and "b" give "a\0b\0\0": 6 UTF-16 characters, or 12 bytes, making a 32-byte block.
            var text = string.Concat(_paths.Select(path => path + '\0')) + '\0';
            var bytes = System.Text.Encoding.Unicode.GetBytes(text);
            IntPtr block = Marshal.AllocHGlobal(headerSize + bytes.Length);
            // pFiles: the path list starts right after the 20-byte header.
            Marshal.WriteInt32(block, 0, headerSize);
            // pt (0,0) and fNC 0: no drop point is given.
            Marshal.WriteInt64(block, 4, 0);
            Marshal.WriteInt32(block, 12, 0);
            // fWide 1 marks the paths as UTF-16, matching the Encoding.Unicode bytes copied after
            // the header.
            Marshal.WriteInt32(block, 16, 1);
            Marshal.Copy(bytes, 0, block + headerSize, bytes.Length);
            return block;
        }

        private IntPtr Effect()
        {
            IntPtr block = Marshal.AllocHGlobal(4);
            // Preferred DropEffect is a 32-bit DROPEFFECT value, so four bytes hold all of it.
            Marshal.WriteInt32(block, (int)_preferredEffect);
            return block;
        }

        public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new NotSupportedException();

        public int QueryGetData(ref FORMATETC format)
        {
            var cf = format.cfFormat;
            // A request matches when its tymed includes HGLOBAL and its format id is one of the
            // two offered. Aspect and lindex are not checked.
            return (format.tymed & TYMED.TYMED_HGLOBAL) != 0 && Formats.Any(f => f.cfFormat == cf) ? S_OK : DV_E_FORMATETC;
        }

        public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            formatOut = formatIn;
            return DV_E_FORMATETC;
        }

        public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => throw new NotSupportedException();

        public IEnumFORMATETC EnumFormatEtc(DATADIR direction) =>
            direction == DATADIR.DATADIR_GET ? new FormatEnumerator(Formats) : throw new NotSupportedException();

        public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
        {
            connection = 0;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        public void DUnadvise(int connection) => Marshal.ThrowExceptionForHR(OLE_E_ADVISENOTSUPPORTED);

        public int EnumDAdvise(out IEnumSTATDATA? enumAdvise)
        {
            enumAdvise = null;
            return OLE_E_ADVISENOTSUPPORTED;
        }

        /// <summary>
        /// index is the position of the next format to hand out. Clone passes it on, so the copy
        /// continues from the same place.
        /// </summary>
        private sealed class FormatEnumerator(FORMATETC[] formats, int index = 0) : IEnumFORMATETC
        {
            public int Next(int celt, FORMATETC[] rgelt, int[]? pceltFetched)
            {
                int fetched = 0;
                while (fetched < celt && index < formats.Length)
                {
                    rgelt[fetched++] = formats[index++];
                }
                if (pceltFetched is { Length: > 0 })
                {
                    pceltFetched[0] = fetched;
                }
                // 1 is S_FALSE: fewer than celt formats were left. For example, with the two
                // formats and celt 3, rgelt gets both, pceltFetched[0] is 2 and the result is 1.
                return fetched == celt ? S_OK : 1;
            }

            public int Skip(int celt)
            {
                // Clamped so that index never runs past the end of the array, whatever celt is.
                index = Math.Min(formats.Length, index + celt);
                return index < formats.Length ? S_OK : 1;
            }

            public int Reset()
            {
                index = 0;
                return S_OK;
            }

            public void Clone(out IEnumFORMATETC newEnum) => newEnum = new FormatEnumerator(formats, index);
        }
    }

    /// <summary>Drops when the left button is released and cancels on Escape.</summary>
    public sealed class FileDropSource : IDropSource
    {
        private const uint MK_LBUTTON = 0x0001;

        public int QueryContinueDrag(bool fEscapePressed, uint grfKeyState)
        {
            // Escape is checked first, so it cancels even when the button has just been released.
            if (fEscapePressed)
            {
                return (int)DragDropResult.DRAGDROP_S_CANCEL;
            }
            // A cleared MK_LBUTTON bit means the left button was released, which drops. While it
            // is held, S_OK keeps the drag going.
            return (grfKeyState & MK_LBUTTON) == 0 ? (int)DragDropResult.DRAGDROP_S_DROP : (int)DragDropResult.S_OK;
        }

        public int GiveFeedback(uint dwEffect) => (int)DragDropResult.DRAGDROP_S_USEDEFAULTCURSORS;
    }
}
