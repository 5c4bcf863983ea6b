/*
 * Tests of ClipboardResult's write, run against the clipboard stand-in in stubs/, which the test
 * project builds as user32.dll and kernel32.dll beside this assembly.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BrilaVel;

/// <summary>
/// The tests act as a second program with owner handle 2 that copies to the clipboard or holds it
/// open, call TryWriteAsync as window handle 1, and read the result back as that program. Each test
/// fixes when the sequence number is captured relative to the other program's copy: the write is
/// expected to succeed while the number is unchanged, and to fail without touching the clipboard
/// when it has changed or the clipboard is held open.
/// </summary>
public class ClipboardResultTests
{
    /// <summary>
    /// 13 is the Windows CF_UNICODETEXT format.
    /// </summary>
    private const uint UnicodeText = 13;
    private const nint Window = 1, OtherProgram = 2;

    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);

    private static void CopyInOtherProgram(string text)
    {
        // The trailing null lets PtrToStringUni find the end when the text is read back.
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        // Flag 2 is GMEM_MOVEABLE, the kind of memory SetClipboardData takes over.
        var memory = GlobalAlloc(2, (nuint)bytes.Length);
        Marshal.Copy(bytes, 0, GlobalLock(memory), bytes.Length);
        Assert.True(OpenClipboard(OtherProgram));
        Assert.True(EmptyClipboard());
        Assert.NotEqual(0, SetClipboardData(UnicodeText, memory));
        CloseClipboard();
    }

    private static string? ReadClipboard()
    {
        Assert.True(OpenClipboard(OtherProgram));
        try { return Marshal.PtrToStringUni(GlobalLock(GetClipboardData(UnicodeText))); }
        finally { CloseClipboard(); }
    }

    [Fact]
    public async Task WritesWhileTheClipboardStillHoldsTheCopy()
    {
        CopyInOtherProgram("zaznaczenie");
        var sequence = ClipboardResult.GetClipboardSequenceNumber();

        Assert.True(await ClipboardResult.TryWriteAsync(Window, sequence, "odpowiedź", default));
        Assert.Equal("odpowiedź", ReadClipboard());
    }

    [Fact]
    public async Task LeavesNewerContentInPlace()
    {
        // The sequence is captured before the other program's copy, so that copy makes it stale.
        var sequence = ClipboardResult.GetClipboardSequenceNumber();
        CopyInOtherProgram("nowsze");

        Assert.False(await ClipboardResult.TryWriteAsync(Window, sequence, "odpowiedź", default));
        Assert.Equal("nowsze", ReadClipboard());
    }

    [Fact]
    public async Task GivesUpWhileAnotherOpenerHoldsTheClipboard()
    {
        var sequence = ClipboardResult.GetClipboardSequenceNumber();
        Assert.True(OpenClipboard(OtherProgram));
        // The write is awaited while the other program still holds the clipboard, so TryWriteAsync
        // has to give up and return false rather than wait for the close.
        try { Assert.False(await ClipboardResult.TryWriteAsync(Window, sequence, "odpowiedź", default)); }
        finally { CloseClipboard(); }

        // An unchanged sequence number shows the failed attempt wrote nothing.
        Assert.Equal(sequence, ClipboardResult.GetClipboardSequenceNumber());
    }
}
