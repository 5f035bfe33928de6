/*
 * Adapts the shared control logic of CtrlBase to a WPF Window, supplying message boxes, Shift-key
 * polling, UI-thread invocation, show/hide handling and closing. InitStatBar fills a given
 * StatusBar with fixed items built from base-class values, then any caller items, and keeps the
 * final receive-time item in sbRecvTime. SetStatBarTime later rewrites only that item. So
 * InitStatBar must run first for time updates to appear.
 */
namespace PpcCtrls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    /// <summary>
    /// paperChart.exeのプロセス内で動作する場合、paperChartに代わって記録動作を制御するメインクラス。
    /// WPF向け
    /// </summary>
    public class WpfPpcCtrl : CtrlBase
    {
        /// <summary>Window.</summary>
        public Window wpfMain => (Window)mainWindow;

        /// <summary>ステータスバー</summary>
        StatusBar sbar;
        /// <summary>
        /// Set only by InitStatBar; while it is null, SetStatBarTime changes nothing.
        /// </summary>
        StatusBarItem sbRecvTime;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="win">Windowインスタス</param>
        /// <param name="cnf">omitした場合、"paperChart.cfg"</param>
        public WpfPpcCtrl(Window win, string cnf = null) : base(win, cnf)
        {

        }

        /// <summary>
        /// メッセージダイアログ
        /// </summary>
        /// <param name="msg">メッセージ</param>
        /// <param name="caption">ダイアログのタイトル</param>
        public override void Alert(string msg, string caption)
        {
            // Shows an information dialog with a single OK button and returns nothing.
            MessageBox.Show(msg, caption,
            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// メッセージ問い合わせダイアログ
        /// </summary>
        /// <param name="msg">メッセージ</param>
        /// <param name="caption">ダイアログのタイトル</param>
        /// <returns>
        /// OK時、true
        /// cancel時、false
        /// </returns>
        public override bool AlertQ(string msg, string caption)
        {
            // Closing the dialog any way other than OK yields false.
            return MessageBox.Show(msg, caption,
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        /// <summary>
        /// シフトキー状態取得
        /// </summary>
        /// <returns>ダウン状態</returns>
        public override bool IsShiftKeyDown()
        {
            // Either Shift key counts.
            return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        }

        /// <summary>
        /// サムネールボタン操作用
        /// </summary>
        /// <param name="method">メソッド名</param>
        /// <param name="args">引数</param>
        /// <returns>メソッドの戻り値</returns>
        public override object Invoke(System.Delegate method, params object[] args)
        {
            // With no window or no delegate, nothing runs and the caller gets null.
            if (wpfMain == null || method == null)
            {
                return null;
            }
            // Dispatcher.Invoke runs the delegate synchronously on the window's UI thread and
            // returns its result.
            return wpfMain.Dispatcher.Invoke(method, args);
        }

        /// <summary>
        /// 画面表示と非表示
        /// </summary>
        public override void CheckFormHide()
        {
            // The window is shown unless it was started by paperChart; then it needs IsShow or a
            // held Shift key. Example: paperChart start, IsShow false, Shift up gives Hidden and
            // Minimized.
            var b = !IsStartByPaperChart || IsShow || IsShiftKeyDown();
            wpfMain.Visibility = b ? Visibility.Visible : Visibility.Hidden;
            wpfMain.WindowState = b ? WindowState.Normal : WindowState.Minimized;
        }

        /// <summary>
        /// ウィンドウを閉じる。
        /// </summary>
        public override void FormCloseByProgram()
        {
            // The flag is set before Close, so it is already true while the window closes.
            IsCloseByProgram = true;
            wpfMain?.Close();
        }

        /// <summary>
        /// ステータスバー初期化。
        /// </summary>
        /// <param name="sb">StatusBarのインスタンス</param>
        /// <param name="items">初期に表示するメッセージアイテム</param>
        public override void InitStatBar(object sb, params string[] items)
        {
            // Any other object, null included, leaves the class with no status bar.
            if (sb is StatusBar sbar)
            {
                this.sbar = sbar;
                // "X6" gives uppercase hex padded to six digits, e.g. 0x1A2B shows as "001A2B".
                sbar.Items.Add(new StatusBarItem() { Content = NvHwnd.ToString("X6"), ToolTip = "NV.exeのウィンドウハンドル" });
                sbar.Items.Add(new Separator());
                sbar.Items.Add(new StatusBarItem() { Content = $"{StartTime}", ToolTip = "NV.exeが計測を開始したUNIX秒" });
                sbar.Items.Add(new Separator());
                sbar.Items.Add(new StatusBarItem() { Content = MyHwnd.ToString("X6"), ToolTip = "このプログラムのウィンドウハンドル" });
                sbar.Items.Add(new Separator());
                sbar.Items.Add(new StatusBarItem() { Content = IsStartByPaperChart ? "ppc" : "std", ToolTip = "paperChartから起動されたかどうか" });
                sbar.Items.Add(new Separator());
                // A null items array adds only the fixed items and the time item.
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        // Each item is "text|tooltip": "Ready|状態" gives content "Ready" and
                        // tooltip "状態"; with no '|', the tooltip is empty, and parts after the
                        // second are ignored.
                        var spl = item.Split('|');
                        sbar.Items.Add(new StatusBarItem() { Content = spl[0], ToolTip = spl.Length > 1 ? spl[1] : "" });
                        sbar.Items.Add(new Separator());
                    }
                }
                // Added last with no separator after it, and kept so SetStatBarTime can update it.
                sbar.Items.Add(sbRecvTime = new StatusBarItem() { Content = "00:00:00", ToolTip = "最終受信時刻" });
            }
            else
            {
                this.sbar = null;
            }
        }

        /// <summary>
        /// ステータスバーの受信時刻更新
        /// </summary>
        /// <param name="tm">指定がない場合、DateTime.Now を引き数とする</param>
        public override void SetStatBarTime(System.DateTime? tm = null)
        {
            // A null argument means the current local time.
            if (tm == null)
            {
                tm = System.DateTime.Now;
            }
            if (sbRecvTime != null)
            {
                // HH is the 24-hour clock, so 2:05:09 pm shows as 14:05:09.
                sbRecvTime.Content = $"{tm.Value:HH:mm:ss}";
            }
        }
    }
}
