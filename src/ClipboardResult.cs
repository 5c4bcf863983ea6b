/*
 * Puts text on the Windows clipboard as Unicode text, but only if the clipboard's sequence number
 * still equals the value the caller captured earlier. The text is copied into movable global
 * memory first. Then up to five attempts, 40 ms apart, try to open the clipboard. Returns false
 * when allocation fails, the clipboard stays busy, or its content has changed in the meantime.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BrilaVel;

/// <summary>
/// Writes converted text only when <c>GetClipboardSequenceNumber</c> confirms that the
/// clipboard still holds the copied selection.
/// </summary>
internal static class ClipboardResult
{
    private const uint MovableMemory = 0x0002;
    private const uint UnicodeText = 13;

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    internal static async Task<bool> TryWriteAsync(
        nint owner, uint sequence, string text, CancellationToken cancellationToken)
    {
        // CF_UNICODETEXT needs a terminating null, so "ab" becomes 6 bytes.
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        var memory = GlobalAlloc(MovableMemory, (nuint)bytes.Length);
        if (memory == 0) return false;
        try
        {
            var locked = GlobalLock(memory);
            if (locked == 0) return false;
            try { Marshal.Copy(bytes, 0, locked, bytes.Length); }
            finally { GlobalUnlock(memory); }

            for (var attempt = 0; attempt < 5; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (OpenClipboard(owner))
                {
                    try
                    {
                        // The sequence is compared while the clipboard is open, so no other writer
                        // can change it between the check and the write.
                        if (GetClipboardSequenceNumber() != sequence ||
                            !EmptyClipboard() || SetClipboardData(UnicodeText, memory) == 0)
                            return false;
                        // After a successful SetClipboardData the system owns the memory, so
                        // clearing the handle stops the finally block from freeing it.
                        memory = 0;
                        return true;
                    }
                    finally { CloseClipboard(); }
                }
                // There is no wait after the last attempt, so failure costs at most four 40 ms
                // delays. A cancellation during a delay still frees the memory.
                if (attempt < 4) await Task.Delay(40, cancellationToken);
            }
            return false;
        }
        finally { if (memory != 0) GlobalFree(memory); }
    }
}
