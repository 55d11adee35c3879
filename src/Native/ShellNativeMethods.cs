/*
 * Calls the two Windows entry points the program uses: the shell's association-changed notice,
 * sent after every registry write so Explorer rereads its menus, and the cue banner that shows a
 * grey hint in an empty text box.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ContextMenuManager.Native;

internal static class ShellNativeMethods
{
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;
    private const int EM_SETCUEBANNER = 0x1501;

    public static void NotifyAssociationsChanged() =>
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);

    /// <summary>
    /// A wParam of 1 keeps the hint visible while the box has focus.
    /// </summary>
    public static void SetCueBanner(TextBox textBox, string text) =>
        SendMessage(textBox.Handle, EM_SETCUEBANNER, (IntPtr)1, text);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
