using System.IO;
using System.Runtime.InteropServices;

namespace PostgresBackup.Desktop;

/// <summary>
/// Puts a file in the Recycle Bin through the shell, which is the same operation
/// Explorer's Delete performs.
/// </summary>
public static class RecycleBin
{
    public static void Send(string path)
    {
        const uint FO_DELETE = 3;
        const ushort FOF_SILENT = 0x0004;
        const ushort FOF_NOCONFIRMATION = 0x0010;
        const ushort FOF_ALLOWUNDO = 0x0040;
        const ushort FOF_NOERRORUI = 0x0400;

        // pFrom has to end with two nulls, and SHFILEOPSTRUCT marshals as ANSI unless
        // told otherwise.
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_SILENT | FOF_NOCONFIRMATION | FOF_NOERRORUI,
        };
        var result = SHFileOperation(ref operation);
        // SHFileOperation returns its own error codes rather than Win32 errors, so the hex value
        // is reported as given.
        if (result != 0) throw new IOException($"Could not move '{path}' to the Recycle Bin (error 0x{result:X}).");
        // A nonzero result is not the only failure: the operation can report success yet still
        // have been aborted.
        if (operation.fAnyOperationsAborted) throw new IOException($"Moving '{path}' to the Recycle Bin was cancelled.");
    }

    /// <summary>
    /// Field order and the Unicode charset must match the native struct, or pFrom is read as the
    /// wrong string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);
}
