/*
 * Helpers that let a WinForms folder dialog be placed and adjusted from WPF through user32 calls.
 * The dialog's window is found by its class name and centered on the owner by reading both window
 * rectangles and moving the child. Its tree view is scrolled to the current selection by sending
 * tree-view messages. Wpf32Window wraps a WPF window or a raw handle as the IWin32Window these
 * WinForms APIs expect.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;

namespace SetupServerBootsrapGui.Dialogs
{
    /// <summary>
    /// Расширения для Dialog <code>System.Windows.Forms.CommonDialog</code>. Выравние окна, прокрутка и прочее.
    /// </summary>
    public static class DialogExtensions
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// GetWindowRect fills a RECT of left, top, right and bottom, which lands in Int32Rect's X,
        /// Y, Width and Height in that order, so Width and Height here hold the right and bottom
        /// edges, not sizes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, ref Int32Rect lpRect);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool bRepaint);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// Control IDs passed to GetDlgItem: the first reaches the browse control inside the
        /// dialog, the second reaches the tree view inside that control.
        /// </summary>
        private const int DlgItemBrowseControl = 0;
        private const int DlgItemTreeView = 0x64;
        /// <summary>
        /// Tree-view message numbers are offsets from TV_FIRST; the TVGN values choose which item
        /// TVM_GETNEXTITEM returns, with TVGN_CARET being the selected one.
        /// </summary>
        private const int TV_FIRST = 0x1100;
        private const int TVM_SELECTITEM = TV_FIRST + 11;
        private const int TVM_GETNEXTITEM = TV_FIRST + 10;
        private const int TVM_GETITEM = TV_FIRST + 12;
        private const int TVM_ENSUREVISIBLE = TV_FIRST + 20;
        private const int TVGN_ROOT = 0x0;
        private const int TVGN_NEXT = 0x1;
        private const int TVGN_CHILD = 0x4;
        private const int TVGN_FIRSTVISIBLE = 0x5;
        private const int TVGN_NEXTVISIBLE = 0x6;
        private const int TVGN_CARET = 0x9;

        /// <summary>
        /// Returns a top-level window of the standard dialog class "#32770" with any title; dlg
        /// itself is not consulted, so the result is whichever such window FindWindow finds first,
        /// and zero comes back when none exists.
        /// </summary>
        internal static IntPtr GetDialogHwnd(this CommonDialog dlg)
        {
            return DialogExtensions.FindWindow("#32770", null);
        }

        internal static void CenterToParent(IntPtr dialogWindowHwnd, System.Windows.Forms.IWin32Window win32Window)
        {
            CenterWindow(dialogWindowHwnd, win32Window, false);
        }

        /// <summary>
        /// Walks from the dialog to the browse control, the tree view and its selected item, then
        /// asks the tree view to scroll that item into view; if any lookup below the dialog yields
        /// zero it quietly does nothing, and only a zero dialog handle leads to the keystroke
        /// branch.
        /// </summary>
        internal static void EnsureVisibleSelection(IntPtr dialogWindowHwnd)
        {
            if (dialogWindowHwnd != System.IntPtr.Zero)
            {
                var parentWindow = DialogExtensions.GetDlgItem(dialogWindowHwnd, DlgItemBrowseControl);
                if (parentWindow != System.IntPtr.Zero)
                {
                    IntPtr treeViewHwnd = DialogExtensions.GetDlgItem(parentWindow, DlgItemTreeView);
                    if (treeViewHwnd != System.IntPtr.Zero)
                    {
                        IntPtr selectionItemHwnd = DialogExtensions.SendMessage(treeViewHwnd, TVM_GETNEXTITEM, new IntPtr(TVGN_CARET), IntPtr.Zero);
                        if (selectionItemHwnd != IntPtr.Zero)
                        {
                            DialogExtensions.SendMessage(treeViewHwnd, TVM_ENSUREVISIBLE, IntPtr.Zero, selectionItemHwnd);
                            return;
                        }
                    }
                }
            }
            else
            {
                // With no dialog handle, keystrokes go to whichever window has focus: two tabs,
                // then Down twice and Up twice, so the selection moves away and back.
                SendKeys.Send("{TAB}{TAB}{DOWN}{DOWN}{UP}{UP}");
            }
        }

        /// <summary>
        /// Centers a child window relative to an owner window.
        /// </summary>
        /// <param name="hChildWnd">Handle to child window</param>
        /// <param name="owner">IWin32Window wrapper implementation for WPF window</param>
        /// <param name="boundToScreen">Specify whether window can be offscreen</param>
        internal static void CenterWindow(IntPtr hChildWnd, System.Windows.Forms.IWin32Window owner, bool boundToScreen = false)
        {
            // Throws a plain Exception when either rectangle cannot be read, before anything
            // moves.
            var childRect = new Int32Rect(0, 0, 0, 0);

            if (!GetWindowRect(hChildWnd, ref childRect))
            {
                throw new Exception();
            }

            // Right minus left and bottom minus top give the size; for example, a child from
            // (200,100) to (600,400) is 400 by 300.
            var childWidth = childRect.Width - childRect.X;
            var childHeight = childRect.Height - childRect.Y;

            var ownerRect = new Int32Rect(0, 0, 0, 0);
            if (!GetWindowRect(owner.Handle, ref ownerRect))
            {
                throw new Exception();
            }

            // The owner's center is its left/top plus half its extent: an owner from (100,50) to
            // (900,650) centers at (500,350), so the 400 by 300 child above is placed at
            // (300,200).
            var ownerCoord = new Int32Rect(0, 0, 0, 0) { X = ownerRect.X + ((ownerRect.Width - ownerRect.X) / 2), Y = ownerRect.Y + ((ownerRect.Height - ownerRect.Y) / 2) };
            var childCoord = new Int32Rect(0, 0, 0, 0) { X = ownerCoord.X - (childWidth / 2), Y = ownerCoord.Y - (childHeight / 2) };

            // Only when boundToScreen is true is the position clamped to the desktop window: first
            // to no less than zero, then pulled back so the right and bottom edges stay within the
            // desktop's right and bottom; a child wider than the desktop ends up at a negative X.
            if (boundToScreen)
            {
                var screenRect = new Int32Rect(0, 0, 0, 0);
                if (!GetWindowRect(GetDesktopWindow(), ref screenRect))
                {
                    throw new Exception();
                }
                childCoord.X = childCoord.X < 0 ? 0 : childCoord.X;
                childCoord.Y = childCoord.Y < 0 ? 0 : childCoord.Y;

                childCoord.X = childCoord.X + childWidth > screenRect.Width ? screenRect.Width - childWidth : childCoord.X;
                childCoord.Y = childCoord.Y + childHeight > screenRect.Height ? screenRect.Height - childHeight : childCoord.Y;
            }

            // Keeps the child's size and changes only its position; bRepaint false asks Windows
            // not to repaint during the move.
            MoveWindow(hChildWnd, childCoord.X, childCoord.Y, childWidth, childHeight, false);
        }

        /// <summary>
        /// Sends WM_SETREDRAW with wParam 1, which turns redrawing back on for the window; it does
        /// not itself force a repaint.
        /// </summary>
        public static void RedrawWindow(IntPtr dialogHandle)
        {
            const uint WM_SETREDRAW = 0x000B;

            DialogExtensions.SendMessage(dialogHandle, WM_SETREDRAW, new IntPtr(1), new IntPtr(0));
        }
    }

    /// <summary>
    /// Adapts a WPF window, or a raw handle, to the WinForms IWin32Window interface; the handle is
    /// read once at construction.
    /// </summary>
    public class Wpf32Window : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; }

        public Wpf32Window(System.Windows.Window wpfWindow)
        {
            // WindowInteropHelper gives zero while the WPF window has no native handle yet, so
            // this wrapper is only useful once the window has been shown.
            this.Handle = new WindowInteropHelper(wpfWindow).Handle;
        }

        public Wpf32Window(IntPtr windowHandle)
        {
            this.Handle = windowHandle;
        }
    }
}
