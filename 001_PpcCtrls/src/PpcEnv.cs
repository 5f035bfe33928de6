using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace PpcCtrls
{
    /// <summary>
    /// 実行環境クラス：コマンドライン引数，設定値，設定ファイルの読み込み，ウィンドウ位置の保存と復元
    /// </summary>
    public class PpcEnv
    {
        /// <summary>既定の設定ファイル名</summary>
        private const string DEF_CONF_FILE = "paperChart.cfg";

        /// <summary>コマンドライン引数（key=value は Argv[key]=value，= の無い語は Argv[語]=""）</summary>
        public Dictionary<string, string> Argv { get; } = new Dictionary<string, string>();

        /// <summary>設定値</summary>
        public Dictionary<string, string> Conf { get; } = new Dictionary<string, string>();

        /// <summary>
        /// コマンドライン引数を解析する（先頭はプログラム名なので飛ばす）
        /// </summary>
        public PpcEnv()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                int pos = args[i].IndexOf('=');
                if (pos > 0)
                {
                    Argv[args[i].Substring(0, pos)] = args[i].Substring(pos + 1);
                }
                else
                {
                    Argv[args[i]] = "";
                }
            }
        }

        /// <summary>
        /// 設定ファイルの確認
        /// </summary>
        /// <param name="file">ファイル名（null または空なら paperChart.cfg）</param>
        /// <returns>存在するファイルのフルパス，見つからなければ null</returns>
        public string CheckConfFileName(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                file = DEF_CONF_FILE;
            }
            // 指定どおりのパス
            if (File.Exists(file))
            {
                return Path.GetFullPath(file);
            }
            // プログラムと同じフォルダ
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// 設定ファイル（Shift-JIS）の key=value 行を読み込む
        /// 空行，# または // で始まる行，[セクション]行，= の無い行は飛ばし，// 以降は捨てる
        /// </summary>
        /// <param name="file">設定ファイル名</param>
        /// <returns>ファイル順のキーワードリスト，読めなければ null</returns>
        public Dictionary<string, PpcItemUnit> ReadKeyItemUnit(string file)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(file, Const.SJIS);
            }
            catch (Exception e)
            {
                CtrlBase.Log("設定ファイルを読むことができません: " + e.Message);
                return null;
            }
            var list = new Dictionary<string, PpcItemUnit>();
            foreach (string line in lines)
            {
                string sLine = line.Trim();
                if (sLine.Length == 0 || sLine.StartsWith("#") || sLine.StartsWith("//") || sLine.StartsWith("["))
                {
                    continue;   // 空行，コメント行，セクション行を飛ばす
                }
                int pos = sLine.IndexOf("//");
                if (pos > 0)
                {
                    sLine = sLine.Substring(0, pos);
                }
                pos = sLine.IndexOf('=');
                if (pos <= 0)
                {
                    continue;
                }
                string key = sLine.Substring(0, pos).Trim();
                Conf[key] = sLine.Substring(pos + 1).Trim();     // 設定値にも入れる
                list[key] = new PpcItemUnit(Conf[key]);
            }
            return list;
        }

        /// <summary>
        /// ウィンドウ位置の保存（Windows Forms）
        /// </summary>
        public static void SaveWinPosition(System.Windows.Forms.Form frm, string appName)
        {
            var rc = (frm.WindowState == System.Windows.Forms.FormWindowState.Normal) ? frm.Bounds : frm.RestoreBounds;
            SaveWinPosition(appName, rc.Left, rc.Top, rc.Right, rc.Bottom,
                frm.WindowState == System.Windows.Forms.FormWindowState.Maximized);
        }

        /// <summary>
        /// ウィンドウ位置の保存（WPF）
        /// </summary>
        public static void SaveWinPosition(System.Windows.Window win, string appName)
        {
            var rc = win.RestoreBounds;
            if (rc.IsEmpty)
            {
                // ウィンドウを閉じた後（Closed）は現在の位置と大きさを使う
                rc = new System.Windows.Rect(win.Left, win.Top, win.ActualWidth, win.ActualHeight);
            }
            if (double.IsNaN(rc.Left) || double.IsNaN(rc.Top))
            {
                return;     // 一度も表示されていない
            }
            SaveWinPosition(appName, (int)rc.Left, (int)rc.Top, (int)rc.Right, (int)rc.Bottom,
                win.WindowState == System.Windows.WindowState.Maximized);
        }

        private static void SaveWinPosition(string appName, int left, int top, int right, int bottom, bool isMax)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Const.REGKEY_BASE + appName))
            {
                key.SetValue(Const.RK_WIN_LEFT, left);
                key.SetValue(Const.RK_WIN_TOP, top);
                key.SetValue(Const.RK_WIN_RIGHT, right);
                key.SetValue(Const.RK_WIN_BOTTOM, bottom);
                key.SetValue(Const.RK_WIN_MAXMIZE, isMax ? 1 : 0);
            }
        }

        /// <summary>
        /// ウィンドウ位置の復元（WPF）保存されている値だけを適用する
        /// </summary>
        public static void LoadWinPosition(System.Windows.Window win, string appName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Const.REGKEY_BASE + appName))
            {
                if (key == null)
                {
                    return;
                }
                object left = key.GetValue(Const.RK_WIN_LEFT);
                object top = key.GetValue(Const.RK_WIN_TOP);
                object right = key.GetValue(Const.RK_WIN_RIGHT);
                object bottom = key.GetValue(Const.RK_WIN_BOTTOM);
                object max = key.GetValue(Const.RK_WIN_MAXMIZE);
                if (left is int l)
                {
                    win.Left = l;
                    if (right is int r && r > l)
                    {
                        win.Width = r - l;
                    }
                }
                if (top is int t)
                {
                    win.Top = t;
                    if (bottom is int b && b > t)
                    {
                        win.Height = b - t;
                    }
                }
                if (max is int m && m != 0)
                {
                    win.WindowState = System.Windows.WindowState.Maximized;
                }
            }
        }
    }
}
