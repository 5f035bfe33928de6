/*
 * Main window of the syringe pump data collection module. On load it reads a sectioned text
 * configuration, builds the agent, pump and sequence lists, shows each pump in a bound list view,
 * and hooks every pump's polling onto one shared 500 ms timer. SPump.MainWin and SPump.Wpc are set
 * before any pump is created or initialised, so pump code can reach the window and the control.
 * When launched by the host application, the window closes itself once monitoring stops; otherwise
 * it tries to attach to a running host. Closing unregisters the shared-memory entry and saves the
 * window position.
 */
using PpcCtrls;

using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Timers;
using System.Linq;
using System.Configuration;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace USP {
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Static, filled from [SEQ] lines; when any were read, one empty record is appended at the
        /// end of loading.
        /// </summary>
        public static List<AgentSequence>   AgentSeqList = new List<AgentSequence>();

        /// <summary>
        /// Passed to the control and used as the fallback when the environment has no
        /// "AppConfFileName" entry.
        /// </summary>
        private const string ConfFile = "pump.txt";
        /// <summary>
        /// Key for saving and restoring the window position, and the name registered in the
        /// shared-memory application list.
        /// </summary>
        private const string RegAppName = "USP";

        // ポンプリスト
        ObservableCollection<PumpInfo> PumpInfoList;

        // シリンジポンプのデバイス設定
        /// <summary>
        /// 設定ファイルの区分
        /// </summary>
        private enum EN_CONF_ITEM {NONE, SYSTEM, AGENT, PUMP, SEQ};

        public MainWindow() {
            InitializeComponent();

            PpcCtrls.PpcEnv.LoadWinPosition(this, RegAppName);
            this.Title = "シリンジポンプ データ収集モジュール for paperChart";

            this.AllowDrop = true;

            // ポンプリストの用意
            PumpInfoList = new ObservableCollection<PumpInfo>();
            // Because the source is observable, pumps added later in Window_Loaded appear without
            // any explicit refresh.
            PumpListView.ItemsSource = PumpInfoList;

            // 患者情報を登録する
            MainSBar.DataContext = SPump.PtInfo;
        }

        /// <summary>
        /// Created only when some pump uses a TCP port and a positive port number is configured.
        /// </summary>
        TSSServer TssSvr = null;
        /// <summary>
        /// dcInit 初期化用の各種 Dictionary
        /// </summary>
        Dictionary<string, string> dcInit = null;

        /// <summary>
        /// アプリケーション用色設定
        /// </summary>
        /// <param name="item">App.Resources 用キーワード</param>
        private void PumpColorFromAppConf(string item) {
            // A missing key leaves the existing resource untouched; a value ColorConverter cannot
            // parse is only traced, and the resource stays as it was.
            string v = ConfigurationManager.AppSettings[item];
            if (v != null) {
                try {
                    Color clr = (Color)ColorConverter.ConvertFromString(v);
                    Application.Current.Resources[item] = new SolidColorBrush(clr);
                } catch {
                    Trace.WriteLine("AppSettingからデータ変換エラー:" + v);
                }
            }
        }

        /// <summary>
        /// ポンプとの接続
        /// </summary>
        /// <param name="sender">イベントの発生源</param>
        /// <param name="e">発生したイベント</param>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            SPump.MainWin = this;

            // paperChart設定
            WpfPpcCtrl pc = new WpfPpcCtrl(this, ConfFile);
            SPump.Wpc = pc;
            // Handles are shown as eight uppercase hex digits, e.g. 0x1A2B becomes 00001A2B.
            MyHwndSBItem.Content = pc.MyHwnd.ToString("X8");
            PpcHwndSBItem.Content = pc.NvHwnd.ToString("X8");

            // A null key list means the configuration could not be read; the return stops the rest
            // of setup while shutdown proceeds.
            if (pc.KeyItemList == null) {
                MessageBox.Show("設定ファイルを読むことができません．終了します",
                            "設定ファイルエラー",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                Application.Current.Shutdown();
                return;
            }

            // 設定ファイルを読んでリストアップする
            string Fname = (pc.Env.Conf.ContainsKey("AppConfFileName")) ? pc.Env.Conf["AppConfFileName"] : ConfFile;
            dcInit = new Dictionary<string, string>();
            SPump.AgentList = new List<PpcAgent>();
            SPump.PumpList = new List<SPump>();

            // Lines that come before any section header are treated as SYSTEM entries.
            EN_CONF_ITEM conf = EN_CONF_ITEM.SYSTEM;
            foreach (string line in File.ReadAllLines(Fname, Const.SJIS)) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A line starting with "//" or "#" is skipped; a later "//" cuts off the rest, so
                // "Rate=5 // ml" becomes "Rate=5".
                int pos = line.IndexOf("//");
                if (pos == 0 || line[0] == '#') continue;   // コメント行を飛ばす
                string sLine = (pos > 0) ? line.Substring(0, pos) : line;
                sLine = sLine.Trim();
                if (sLine.Length == 0) continue;            // 字下げしたコメント行
                // Upper-casing is used only to match headers; entries keep their original case.
                string upperLine = sLine.ToUpper();

                if (upperLine == "[SYSTEM]" || upperLine == "[SETTING]") {
                    conf = EN_CONF_ITEM.SYSTEM;
                } else if (upperLine == "[DRUG]" || upperLine == "[AGENT]") {
                    conf = EN_CONF_ITEM.AGENT;
                } else if (upperLine == "[PUMP]") {
                    conf = EN_CONF_ITEM.PUMP;
                } else if (upperLine == "[SEQ]") {
                    conf = EN_CONF_ITEM.SEQ;
                } else if (upperLine.StartsWith("[")) {
                    conf = EN_CONF_ITEM.NONE;
                } else {
                    switch (conf) {
                    case EN_CONF_ITEM.SYSTEM:
                        // Splits at the first '=' only, so values may contain '='; lines without
                        // '=' are skipped, and a repeated key overwrites the earlier value.
                        string[] arg0 = sLine.Split(new char[] { '=' }, 2);
                        if (arg0.Length <= 1) continue;
                        dcInit[arg0[0].Trim()] = arg0[1].Trim();
                        break;
                    case EN_CONF_ITEM.AGENT:
                        SPump.AgentList.Add(new PpcAgent(sLine));
                        break;
                    case EN_CONF_ITEM.PUMP:
                        SPump PumpPort = SPump.CheckPumpType(sLine);
                        // A line that CheckPumpType rejects with null is dropped without a
                        // message.
                        if (PumpPort == null) continue;
                        SPump.PumpList.Add(PumpPort);
                        break;
                    case EN_CONF_ITEM.SEQ:
                        AgentSeqList.Add(new AgentSequence(sLine));
                        break;
                    default:
                        MessageBox.Show(sLine, "other mode");
                        break;
                    }
                }
            }

            if(dcInit.ContainsKey("TciAgent")) {
                SPump.TciAgentName = dcInit["TciAgent"];
            }
            //  平均化処理回数設定
            if(dcInit.ContainsKey("TciAverage")) {
                int sec = 0;
                // A non-numeric value leaves TciAverage unchanged.
                if(int.TryParse(dcInit["TciAverage"], out sec)) {
                    SPump.TciAverage = sec;
                }
            }
            // TCIパラメータ名を設定する
            if(dcInit.ContainsKey("TciParam")) {
                // At most five parts, and the fifth keeps any remaining commas: "a,b,c,d,e,f"
                // gives a, b, c, d and "e,f". Fewer than four parts leave the names unchanged.
                string[] arg0 = dcInit["TciParam"].Split(new char[] { ',' }, 5);
                if(arg0.Length >= 4) {
                    SPump.TciParamName = arg0;
                }
            }

            // 薬剤の書き戻し用データを，1レコード足す
            if (AgentSeqList.Count > 0) {
                AgentSeqList.Add(new AgentSequence());
            }

            // ポンプをリストアップしてタイマを登録する
            foreach (SPump pump in SPump.PumpList) {
                // The foreach variable is scoped to each iteration, so each closure polls its own
                // pump on every tick.
                pump.MakePumpInfo();
                PumpInfoList.Add(pump.PumpItem);
                pump.Init();
                pc.OnTimer += (sx, ev) => {
                    pump.OnTimer();
                };
            }

            // TCPの場合は 待ち受けを開始する
            if(SPump.PumpList.Any( c => c.PumpItem.PortType == EN_PORTTYPE.TCPPORT)) {
                // Tries TPSSPort, then TcpPort; the first that exists and parses wins. If neither
                // does, p stays 0 and the method returns, so the timer, the shared-memory
                // registration and the host attach are all skipped.
                int p = 0;
                foreach (string key in new string[] { "TPSSPort", "TcpPort"}) {
                    if(dcInit.ContainsKey(key) && int.TryParse(dcInit[key], out p)) {
                        break;
                    }
                }
                if (p > 0) {
                    TssSvr = new TSSServer();
                    TssSvr.Start(p);
                } else {
                    MessageBox.Show("TerumoSSシリーズで TCP接続を行うには，TPSSPortの設定を行ってください",
                                "設定エラー",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                    return;
                }
            }

            // 動作用タイマを動作とするのは 500msecに 1回
            pc.ReqInterval = 1;     // 内部で500msec 動かしていないので無視される
            pc.SetTimer(500);

            // 乱数の初期値設定
            DateTime tm = DateTime.Now;
            // The cast keeps the low 32 bits of Ticks, so the seed differs from run to run.
            SPump.InitRand((int)tm.Ticks);

            // 外部アプリケーションに登録する
            MemMap.AddMmfApp(new MmfApp(pc.MyHwnd, RegAppName, "シリンジポンプ データ収集用モジュール"));

            if (pc.IsStartByPaperChart) {
                // paperChartのサブメニューであれば，paperChartが動作している間はウィンドウを消さない
                pc.DisableCloseMenu();
                // paperChartが終了したらウィンドウを閉じる
                pc.OnTimer += (sx, ev) => {
                    // Checked on every timer tick; the window closes on the first tick where
                    // monitoring is reported as stopped.
                    if (PpcCtrls.CtrlBase.IsPpcMonitoring() == false) {
                        Close();
                    }
                };
            } else {
                // paperChartから独立していたら単独で動作する
                string Msg;
                // On success, the status bar is refreshed with the newly attached handle.
                if (pc.AttachRunningNv()) {
                    // paperChartが動作していたら，つなぐ
                    Msg = "Attach NV success";
                    PpcHwndSBItem.Content = pc.NvHwnd.ToString( "X8");
                } else {
                    // paperChartが見つからなかったとき
                    Msg = "No NV find";
                }
                PpcCtrls.CtrlBase.Log(Msg);
            }
        }

        /// <summary>
        /// ウィンドウクローズ時の処理
        /// </summary>
        /// <param name="sender">イベントの発生源</param>
        /// <param name="e">発生したイベント</param>
        private void Window_Closed(object sender, EventArgs e) {
            // Removes the entry that Window_Loaded registered under the same handle.
            MemMap.RemoveMmfApp(SPump.Wpc.MyHwnd);
            PpcCtrls.PpcEnv.SaveWinPosition(this, RegAppName);
        }

        #region ListBoxItemのイベント
        private void ListViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            ListViewItem item = sender as ListViewItem;
            // DataContext is the PumpInfo that Window_Loaded placed in PumpInfoList; the menu is
            // rebuilt each time it opens.
            PumpInfo info = item.DataContext as PumpInfo;
            item.ContextMenu = info.PumpClass.MakePumpContextMenu();
        }

        private void ListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            ListViewItem item = sender as ListViewItem;
            PumpInfo info = item.DataContext as PumpInfo;
            // A single click and a double click both open the pump's own window.
            info.PumpClass.Show();
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            ListViewItem item = sender as ListViewItem;
            PumpInfo info = item.DataContext as PumpInfo;
            info.PumpClass.Show();
        }
        #endregion

    }
}
