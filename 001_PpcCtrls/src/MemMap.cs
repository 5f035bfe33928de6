/*
 * Shares a list of running applications between processes through a named 4096-byte memory-mapped
 * region, opened or created once in the static constructor. ReadAppList parses the region into
 * MmfApp objects and also refreshes NvHwnd and StartTime. WriteAppList writes a list back together
 * with those two values, so a write should follow a read to carry them over. AddMmfApp,
 * RemoveMmfApp and DupCheckMmfApp each read the whole list and act on it, and the first two write
 * it back. The layout is an 8-byte handle, a 4-byte start time and a 4-byte count, then per app an
 * 8-byte handle and two length-prefixed UTF-16 strings, ending with an 8-byte zero.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PpcCtrls
{
    /// <summary>
    /// アプリ間連携：メモリマッピングファイル
    /// </summary>
    public static class MemMap
    {
        // メモリマッピングファイルの名前、データ格納域の長さの定義
        private const string MemMapFileName = "paperChartModule";
        /// <summary>
        /// Every byte WriteAppList stores must fit inside this size, and WriteAppList checks the
        /// total before writing anything.
        /// </summary>
        private const int MemMapDataLength = 4096;

        /// <summary>
        /// メモリマッピングファイル構造体
        /// </summary>
        private static readonly MemoryMappedFile memMapFile;

        /// <summary>
        /// NV-システムウインドウハンドル
        /// </summary>
        public static IntPtr NvHwnd { get; private set; } = IntPtr.Zero;
        /// <summary>
        /// Like NvHwnd, this is set only by ReadAppList from the shared region and is written back
        /// unchanged by WriteAppList.
        /// </summary>
        public static int StartTime { get; private set; } = 0;

        /// <summary>
        /// staticコンストラクタ
        /// </summary>
        static MemMap()
        {
            // CreateOrOpen lets every process that uses the same name see the same memory. A newly
            // created region is zero-filled, so the first read finds a zero count and returns an
            // empty list.
            memMapFile = MemoryMappedFile.CreateOrOpen(MemMapFileName, MemMapDataLength);
        }

        /// <summary>
        /// 起動中アプリリスト読み込みメソッド
        /// </summary>
        /// <returns>起動中アプリリスト</returns>
        public static List<MmfApp> ReadAppList()
        {
            if(memMapFile == null){ return null; }
            using (var acc = memMapFile.CreateViewAccessor())
            {
                var lst = new List<MmfApp>();
                int offs = 0;
                NvHwnd = ReadIntPtr(acc, ref offs);
                StartTime = ReadInt32(acc, ref offs);

                int cnt = ReadInt32(acc, ref offs);
                // The loop also stops at a zero handle, so the list ends there even if the count
                // says more.
                while (cnt-- > 0)
                {
                    IntPtr hwnd = ReadIntPtr(acc, ref offs);
                    if (hwnd == IntPtr.Zero) { break; }
                    var name = ReadStr(acc, ref offs);
                    var text = ReadStr(acc, ref offs);
                    lst.Add(new MmfApp(hwnd, name, text));
                }
                return lst;
            }
        }

        /// <summary>
        /// 文字列読み出し
        /// </summary>
        /// <param name="acc">MMFアクセサ</param>
        /// <param name="offs">オフセット</param>
        /// <returns>文字列</returns>
        private static string ReadStr(MemoryMappedViewAccessor acc, ref int offs)
        {
            // The length is a count of chars of two bytes each, so a 5-char string advances offs
            // by 4 + 10 = 14.
            int len = acc.ReadInt32(offs);
            offs += 4;
            var chs = new char[len];
            acc.ReadArray<char>(offs, chs, 0, chs.Length);
            offs += 2 * len;
            return new string(chs);
        }

        /// <summary>
        /// ポインタ読み出し
        /// </summary>
        /// <param name="acc">MMFアクセサ</param>
        /// <param name="offs">オフセット</param>
        /// <returns>ポインタ値</returns>
        private static IntPtr ReadIntPtr(MemoryMappedViewAccessor acc, ref int offs)
        {
            ulong v = acc.ReadUInt64(offs);
            offs += 8;
            // Handles are always stored in 8 bytes, matching the cast through long in
            // WriteAppList.
            return (IntPtr)(long)v;
        }

        /// <summary>
        /// 数値値の読み出し
        /// </summary>
        /// <param name="acc">MMFアクセサ</param>
        /// <param name="offs">オフセット</param>
        /// <returns>数値値</returns>
        private static int ReadInt32(MemoryMappedViewAccessor acc, ref int offs)
        {
            int v = acc.ReadInt32(offs);
            offs += 4;
            return v;
        }

        /// <summary>
        /// 起動中アプリリスト書き込みメソッド
        /// </summary>
        /// <param name="lst">起動中アプリリスト</param>
        /// <returns>false=データ格納域に収まらないため書き込まなかった</returns>
        public static bool WriteAppList(List<MmfApp> lst)
        {
            // 書き込む前に長さを確かめる（ヘッダ16，アプリ毎に16+文字列，終端8バイト）
            int size = 16 + 8;
            // Example: one app named "AB" with text "XYZ" needs 24 + 16 + 2 * 5 = 50 bytes. A
            // total above 4096 returns false and leaves the region untouched.
            foreach (var item in lst)
            {
                size += 16 + 2 * (item.AppName.Length + item.AppText.Length);
            }
            if (size > MemMapDataLength) { return false; }

            using (var acc = memMapFile.CreateViewAccessor())
            {
                int offs = 0;
                // NvHwnd and StartTime are written from the values the last ReadAppList left, so
                // the header survives a read-modify-write.
                ulong v = (ulong)(long)NvHwnd;
                acc.Write(offs, v);
                offs += 8;

                acc.Write(offs, StartTime);
                offs += 4;

                acc.Write(offs, lst.Count);
                offs += 4;
                foreach (var item in lst)
                {
                    v = (ulong)(long)item.AppHwnd;
                    acc.Write(offs, v);
                    offs += 8;
                    WriteStr(acc, ref offs, item.AppName);
                    WriteStr(acc, ref offs, item.AppText);
                }
                // The zero handle after the last entry lets ReadAppList stop there even if the
                // count it reads is larger.
                acc.Write(offs, (UInt64)0);
            }
            return true;
        }

        /// <summary>
        /// 文字列書き込み
        /// </summary>
        /// <param name="acc">MMFアクセサ</param>
        /// <param name="offs">オフセット</param>
        /// <param name="str">書き込む文字列</param>
        private static void WriteStr(MemoryMappedViewAccessor acc, ref int offs, string str)
        {
            var chs = str.ToCharArray();
            acc.Write(offs, chs.Length);
            offs += 4;
            acc.WriteArray<char>(offs, chs, 0, chs.Length);
            offs += (2 * chs.Length);
        }

        /// <summary>
        /// アプリリスト追加
        /// </summary>
        /// <param name="app">追加するアプリ情報</param>
        /// <returns>false=登録済み，または共有域に収まらない</returns>
        public static bool AddMmfApp(MmfApp app)
        {
            var lst = ReadAppList();
            // The app is added only when no entry has the same window handle. False means either a
            // duplicate handle or a list too large for the region.
            if (lst?.Find(x => x.AppHwnd == app.AppHwnd) is null)
            {
                lst.Add(app);
                return WriteAppList(lst);
            }
            else
                return false;
        }

        /// <summary>
        /// アプリリスト削除
        /// </summary>
        /// <param name="hwnd">アプリウインドウハンドル</param>
        /// <returns></returns>
        public static bool RemoveMmfApp(IntPtr hwnd)
        {
            var lst = ReadAppList();
            var app = lst?.Find(x => x.AppHwnd == hwnd);
            if (app is object)
            {
                lst.Remove(app);
                // True reports only that the handle was found and removed from the list passed to
                // WriteAppList.
                WriteAppList(lst);
                return true;
            }
            return false;
        }

        /// <summary>
        /// アプリリスト重複チェック
        /// </summary>
        /// <param name="appName">アプリ識別名</param>
        /// <returns>テストアプリウインドウハンドル（nullハンドルなら重複なし且つリストに登録および新規起動可）</returns>
        public static IntPtr DupCheckMmfApp(string appName, bool isConfirm = false)
        {
            var lst = ReadAppList();
            var app = lst?.Find(x => x.AppName == appName);
            if (app is null)
            {
                return IntPtr.Zero;
            }

            // With isConfirm set, answering Yes returns IntPtr.Zero so the caller may start
            // another instance. Otherwise, or without isConfirm, the existing window is shown and
            // brought to the front, and its handle is returned.
            if (isConfirm && MessageBox.Show($"{appName}は起動しています．新しいインスタンスを起動しますか", "起動チェック",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                return IntPtr.Zero;
            }
            app.Show();
            app.SetForground();
            return app.AppHwnd;
        }

    }
}
