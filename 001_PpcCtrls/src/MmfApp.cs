/*
 * Holds one entry of the shared application list that MemMap reads and writes: a window handle, an
 * identifying name and the window title. Its show, hide, foreground and close requests for that
 * handle are passed to Win32Api.
 */
using System;

namespace PpcCtrls
{
    /// <summary>
    /// メモリマップトファイル登録用アプリ情報構造体
    /// </summary>
    public class MmfApp
    {
        /// <summary>アプリウインドウのハンドル</summary>
        public IntPtr AppHwnd { get; set; }
        /// <summary>アプリケーション名</summary>
        public string AppName { get; set; }
        /// <summary>ウインドウタイトル文字列</summary>
        public string AppText { get; set; }

        public bool IsWpfApp { get; set; }
        public MmfApp(IntPtr hwnd, string name, string text)
        {
            AppHwnd = hwnd;
            AppName = name;
            AppText = text;
        }

        public void Show()
        {
            Win32Api.ShowWindow(AppHwnd, 1);
        }

        public void Hide()
        {
            Win32Api.ShowWindow(AppHwnd, 0);
        }

        /// <summary>
        /// nCmd goes to Win32Api.ShowWindow unchanged, while Show and Hide pass fixed values.
        /// </summary>
        public void ShowWindow(int nCmd)
        {
            Win32Api.ShowWindow(AppHwnd, nCmd);
        }

        public void SetForground()
        {
            Win32Api.SetForegroundWindow(AppHwnd);
        }
        public void Close()
        {
            Win32Api.SendMessage(AppHwnd, 16, IntPtr.Zero, IntPtr.Zero);

        }
    }
}
