/*
 * Connects a serial-port monitor reader to a separate record program. It reads the settings file
 * and command-line options, opens the serial port through PpcComm, and passes data to the record
 * program's windows as WM_COPYDATA or WM_COMMAND messages. Call the constructor first, then Init
 * to create Comm, then MonitorStart or OpenCommPort to open the port. The Send methods need NvHwnd
 * or FrameHwnd, which come from the hwnd option, AttachRunningNv or GetNvHwndWithExecNv. Text
 * records are Shift-JIS strings with a slash-delimited header, and numeric and alarm records are
 * byte buffers built by SetUnixTime, SetPpcNumData and _set_pnd.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using ErrorEventArgs = System.IO.ErrorEventArgs;
using Timer = System.Timers.Timer;

namespace PpcCtrls
{
    public class CtrlBase
    {
        /// <summary>
        /// The Forms Form or WPF Window this object serves. The constructor casts it to one of the
        /// two, so any other type makes the constructor throw when it reads the handle.
        /// </summary>
        public object mainWindow;
        /// <summary>
        /// Record start time in Unix seconds, from the start option or from AttachRunningNv.
        /// SetUnixTime measures every record's time offset from this value.
        /// </summary>
        private int unixStartTime = 0;
        public PpcComm Comm;
        public PpcEnv Env;
        private Timer timerMain;
        /// <summary>
        /// Settings from the config file, keyed by name. It stays null when no config file was
        /// found, so every lookup checks for null first.
        /// </summary>
        public Dictionary<string, PpcItemUnit> KeyItemList;
        /// <summary>
        /// True only when the hwnd option parsed as hex, which means this process was given a
        /// target handle at start.
        /// </summary>
        public bool IsStartByPaperChart { get; private set; } = false;
        public bool IsShow { get; private set; } = false;
        /// <summary>
        /// Protected so a subclass can set it; while it is true, ConfirmCloseForm closes without
        /// asking.
        /// </summary>
        protected bool IsCloseByProgram = false;
        /// <summary>
        /// Counts timer ticks since the last OnTimer call. With ReqInterval 3 and a 500 ms timer,
        /// OnTimer runs every 1.5 s.
        /// </summary>
        private int iTimerCount = 0;
        public int ReqInterval { get; set; } = 1;
        public IntPtr MyHwnd { get; set; }
        public int StartTime { get { return unixStartTime; } }
        /// <summary>
        /// NvHwnd receives WM_COPYDATA records. FrameHwnd is its parent window and receives
        /// WM_COMMAND menu IDs.
        /// </summary>
        public IntPtr NvHwnd { get; private set; } = IntPtr.Zero;
        public IntPtr FrameHwnd { get; private set; } = IntPtr.Zero;
        /// <summary>
        /// Port name from the port option. CheckPortName prefers it over the config file's port
        /// key.
        /// </summary>
        public string PpcPortName { get; private set; } = null;

        // コマンドライン引数文字列
        private const string ARG_HWND = "hwnd";
        /// <summary>
        /// Option names looked up in Env.Argv by ParseCommandLine; ARG_PORT is also the key for the
        /// config-file port setting.
        /// </summary>
        private const string ARG_START = "start";
        private const string ARG_PORT = "port";
        private const string ARG_LOG = "log";
        private const string ARG_RAW = "raw";
        private const string ARG_RECV = "recv";
        private const string ARG_SHOW = "show";

        /// <summary>
        /// Last body weight sent. It starts at zero, so the first valid weight is always sent and
        /// an unchanged repeat is dropped.
        /// </summary>
        private double fPrevWeight;
        public bool IsWpfWindow()
        {
            return mainWindow is System.Windows.Window;
        }

        #region virtual method

        /// <summary>
        /// UI hooks for a subclass to override. Here AlertQ always answers yes and Invoke returns
        /// null without calling the delegate, so OnTimer handlers run only when Invoke is
        /// overridden.
        /// </summary>
        public virtual void Alert(string msg, string caption) { }
        public virtual bool AlertQ(string msg, string caption) { return true; }
        public virtual bool IsShiftKeyDown() { return false; }
        public virtual void CheckFormHide() { }
        public virtual object Invoke(Delegate method, params object[] args) { return null; }
        public virtual void FormCloseByProgram() { }
        #endregion
        #region Event

        // acceptUnit()を呼び出すイベント
        public event EventHandler<ElapsedEventArgs> OnTimer;
        #endregion

        /// <summary>
        /// Order matters here. The config file is read before ParseCommandLine, so command-line
        /// values overwrite Env.Conf entries. The log listener is added after parsing, so the log
        /// option can name the file.
        /// </summary>
        public CtrlBase(object app, string file)
        {
            // アプリケーションのインスタンスを保存
            mainWindow = app;
            // WindowInteropHelper returns IntPtr.Zero for a WPF window that has not been created
            // yet, so MyHwnd is only valid if the window already exists.
            if (app is System.Windows.Window)
            {
                MyHwnd = new WindowInteropHelper(app as System.Windows.Window).Handle;
            }
            else
            {
                MyHwnd = (app as System.Windows.Forms.Form).Handle;
            }

            // コンフィグオブジェクト作成
            Env = new PpcEnv();

            // 設定ファイル名の取得・ファイルの確認
            file = Env.CheckConfFileName(file);

            // 設定ファイル名が確定している場合
            if (!string.IsNullOrEmpty(file))
            {
                // ファイル名をコンフィグオブジェクトへ登録
                Env.Conf["AppConfFileName"] = file;

                // キーワードリストを作成
                KeyItemList = Env.ReadKeyItemUnit(file);

                // 自動起動有無を確認
                if (KeyItemList != null)
                {
                    // A Startup value of show or visible, in any letter case, starts the window
                    // visible. The show option has the same effect during parsing.
                    if (KeyItemList.ContainsKey("Startup"))
                    {
                        string flg = KeyItemList["Startup"].Item.ToLower();
                        if (flg.Equals(ARG_SHOW) || flg.Equals("visible"))
                        {
                            IsShow = true;
                        }
                    }
                }
            }

            // コマンドラインを解析
            ParseCommandLine();

            // ログ出力オブジェクトを設定
            if (Env.Conf.ContainsKey("LogFileName"))
            {
                // AutoFlush is turned on so each Log line reaches the file at once and is kept
                // even on an abrupt exit.
                try
                {
                    // ログファイルのストリームを出力先に追加
                    Trace.Listeners.Add(new TextWriterTraceListener(Env.Conf["LogFileName"]));

                    // 自動フラッシュを追加
                    Trace.AutoFlush = true;

                    // ログファイルにタイムスタンプを出力
                    Log("Trace Start.");
                }
                catch (ArgumentNullException e)
                {
                    Alert(e.Message, "ログファイルエラー");
                }
            }
        }
        /// <summary>
        /// Close can run twice, once explicitly and once from here. Comm is set to null so the
        /// second pass skips disposing it.
        /// </summary>
        ~CtrlBase()
        {
            Close();
        }
        public void Close()
        {
            if (timerMain != null)
            {
                if (timerMain.Enabled)
                {
                    timerMain.Stop();
                }
                timerMain.Dispose();
            }

            Trace.Flush();
            Trace.Close();
            Comm?.Dispose();
            Comm = null;
        }
        /// <summary>
        /// 通信クラスの初期化
        /// </summary>
        public void Init()
        {
            // Creates the port object once, and a second call keeps the existing object and its
            // handlers. Call it before OpenCommPort, CheckPortName or the SetEvt methods, because
            // they use Comm without a null check.
            if (Comm == null)
            {
                Comm = new PpcComm(this)
                {
                    // データ受信時のイベントを設定
                    EvtDataRecv = new Action<byte[], int>(DefDataReceived),

                    // エラー受信時のイベントを設定
                    EvtErrorRecv = new EventHandler<SerialErrorReceivedEventArgs>(DefErrorReceived)
                };
            }
        }
        /// <summary>
        /// シリアルポートをオープンする
        /// </summary>
        /// <param name="port">ポート名</param>
        /// <returns>true=成功/false=失敗</returns>
        public bool OpenCommPort(string port = null)
        {
            // Refuses only when the port is both open and past the None step. An open port whose
            // step is None goes on to the open logic.
            if (Comm.IsOpen && Comm.Step != PpcComm.CommStep.None)
            {
                // オープン済みではエラー
                Log("シリアルポートはすでにオープンされています");
                return false;
            }
            // With no argument, a port name already on Comm is kept if the machine lists it.
            // Otherwise CheckPortName takes the name from the port option or the config file.
            // A given name (with its parameters) is set on Comm.
            if (string.IsNullOrEmpty(port))
            {
                if (Array.IndexOf(SerialPort.GetPortNames(), Comm.PortName) < 0)
                {
                    if (!CheckPortName())
                    {
                        Log("シリアルポートが指定されていません");
                        Alert("シリアルポートが正しく指定されていないため，処理を継続することができません．",
                            "シリアルポートエラー");
                        FormCloseByProgram();
                        return false;
                    }
                }
            }
            else
            {
                Comm.SetCommParameter(port);
            }

            // Checked again because CheckPortName may set a name the machine does not list, such
            // as COM9 when only COM1 and COM3 exist.
            if (Array.IndexOf(SerialPort.GetPortNames(), Comm.PortName) < 0)
            {
                Alert("シリアルポート" + Comm.PortName + "は使用することが出来ません", "ポート指定エラー");
                FormCloseByProgram();
                return false;
            }

            // Keeps retrying for as long as the user agrees. If the user declines, the form is
            // closed and false is returned.
            while (!Comm.Open())
            {
                Log(Comm.PortName + "のオープンに失敗しました");
                if (AlertQ(Comm.PortName + "をオープンすることができませんでした\r\n再度処理を実行しますか？",
                    Comm.PortName) == false)
                {
                    FormCloseByProgram();
                    return false;
                }
            }

            Log(Comm.PortName + "をオープンしました");
            Comm.Step = PpcComm.CommStep.Open;
            return true;
        }
        /// <summary>
        /// Takes the port from the port option first and the config file's port key second. The
        /// baud rate always comes from the config file, and a non-numeric value leaves Comm's rate
        /// unchanged. If neither port source exists, it returns false without touching Comm.
        /// </summary>
        public bool CheckPortName()
        {
            string sPort;
            if (!String.IsNullOrEmpty(PpcPortName))
            {
                sPort = PpcPortName;
            }
            else if (KeyItemList != null && KeyItemList.ContainsKey(ARG_PORT))
            {
                sPort = KeyItemList[ARG_PORT].Item;
            }
            else
            {
                return false;
            }
            // ついでにボーレートも設定
            if (KeyItemList != null && KeyItemList.ContainsKey("baud"))
            {
                int rate;
                if (int.TryParse(KeyItemList["baud"].Item, out rate))
                {
                    Comm.BaudRate = rate;
                }
            }
            Comm.SetCommParameter(sPort);
            return true;
        }
        /// <summary>
        /// Opens the port with the name resolved by OpenCommPort. A failure is logged here in
        /// addition to OpenCommPort's own messages.
        /// </summary>
        public bool MonitorStart()
        {
            if (OpenCommPort())     // ポート名はプロパティにセット
            {
                Comm.Step = PpcComm.CommStep.Open;
                return true;
            }
            Log("MonitorStart に失敗しました");
            return false;
        }
        /// <summary>
        /// Returns false when Init never ran or the port is already closed. Otherwise it closes the
        /// port and resets Step to None so OpenCommPort will open it again.
        /// </summary>
        public bool MonitorStop()
        {
            if (Comm == null)
            {
                return false;
            }
            if (Comm.IsOpen)
            {
                Comm.Close();
                Comm.Step = PpcComm.CommStep.None;
                return true;
            }
            Log("MonitorStop - シリアルポートはすでに閉じられています");
            return false;
        }
        /// <summary>
        /// EvtDataRecv に delegateを新規登録
        /// </summary>
        /// <param name="recv">登録するdelegate</param>
        public void SetEvtDataRecv(Action<byte[], int> recv)
        {
            // A new delegate for the same method can be removed because delegate equality compares
            // target and method. After the swap only recv handles data, and calling this twice
            // leaves both given handlers attached.
            Comm.EvtDataRecv -= new Action<byte[], int>(DefDataReceived);
            Comm.EvtDataRecv += recv;
        }
        /// <summary>
        /// EvtErrorRecv に delegateを新規登録
        /// </summary>
        /// <param name="err">登録する delegate</param>
        public void SetEvtErrorRecv(EventHandler<SerialErrorReceivedEventArgs> err)
        {
            // Swaps the default error handler for err in the same way as SetEvtDataRecv.
            Comm.EvtErrorRecv -= new EventHandler<SerialErrorReceivedEventArgs>(DefErrorReceived);
            Comm.EvtErrorRecv += err;
        }
        /// <summary>
        /// EvtDataRecv に既定データ受信処理を指定
        /// </summary>
        /// <param name="data">受信データ</param>
        /// <param name="len">受信データバイト数</param>
        public void DefDataReceived(byte[] data, int len)
        {
            // Logs only the first len bytes of data, decoded as Shift-JIS.
            Log("【" + Const.SJIS.GetString(data, 0, len) + "】");
        }
        /// <summary>
        /// On an overrun the input buffer is discarded, so reading resumes with fresh bytes; other
        /// error types are only logged. The sender is cast to SerialPort, so it must be one.
        /// </summary>
        private void DefErrorReceived(object s, SerialErrorReceivedEventArgs e)
        {
            Log(e.EventType.ToString());
            var port = (SerialPort)s;
            Log("ReadDataSize = " + port.BytesToRead.ToString());
            // なにかうまく処理できていないようだ．
            if (e.EventType == SerialError.Overrun)
            {
                port.DiscardInBuffer();
            }
        }
        /// <summary>
        /// Creates the timer on first use and reuses it afterwards. Each call resets the tick count
        /// and the interval, which restarts the ReqInterval count. It always returns true.
        /// </summary>
        public bool SetTimer(int msecTimer = 500)
        {
            if (timerMain == null)
            {
                timerMain = new Timer();
                timerMain.Elapsed += TimerEvent;
            }
            iTimerCount = 0;
            timerMain.Interval = msecTimer;
            timerMain.AutoReset = true;
            if (!timerMain.Enabled)
            {
                timerMain.Start();
            }
            return true;
        }
        /// <summary>
        /// Stops the timer without disposing it, so SetTimer can start it again.
        /// </summary>
        public void KillTimer()
        {
            if (timerMain != null && timerMain.Enabled)
            {
                timerMain.Stop();
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread. Ticks are counted only while OnTimer has subscribers, and
        /// an exception from a handler is logged.
        /// </summary>
        private void TimerEvent(object sender, ElapsedEventArgs e)
        {
            // イベントハンドラが接続されているか確認
            if (OnTimer != null)
            {
                // With ReqInterval 1, every tick calls OnTimer. With 4, the first call comes on
                // the fourth tick.
                if (++iTimerCount >= ReqInterval)
                {
                    iTimerCount = 0;
                    try
                    {
                        // Invoke()メソッドで指定したフォームのスレッドで処理を実行する
                        Invoke(OnTimer, this, e);
                    }
                    catch (Exception ex)
                    {
                        Log(ex.Message);
                    }
                }
            }
        }


        /// <summary>
        /// ウインドウを終了する直前に paperChart が動作中ならば確認する
        /// </summary>
        /// <returns>true=止める，false=止めない</returns>
        public bool ConfirmCloseForm()
        {
            // 異常終了状態の場合には確認しない
            if (IsCloseByProgram == false && IsPpcMonitoring() == true)
            {
                // Asks only when the close was not started by the program and the monitoring mutex
                // exists. Returning false tells the caller to keep the window open.
                if (AlertQ("paperChartが記録を継続しています．それでも終了しますか", "終了確認") == false)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// コマンドライン引数の解析. Env.Argv から設定値を取得
        /// </summary>
        /// <returns>NeuroVisor ハンドル</returns>
        private IntPtr ParseCommandLine()
        {
            // Both handles are cleared first, so without a valid hwnd option the Send methods
            // return false.
            this.NvHwnd = this.FrameHwnd = IntPtr.Zero;

            // hwnd is hex with no 0x prefix, so 1A2B gives 6699, and its parent window becomes
            // FrameHwnd. A value that does not parse leaves both handles at zero.
            if (Env.Argv.ContainsKey(ARG_HWND))
            {
                int tmp;
                // 16進数をバイナリ値に変換
                if (int.TryParse(
                    Env.Argv[ARG_HWND],
                    NumberStyles.HexNumber,
                    null, out tmp))
                {
                    NvHwnd = (IntPtr)tmp;
                    FrameHwnd = Win32Api.GetParent(NvHwnd);
                    IsStartByPaperChart = true;
                }
            }
            // start is decimal Unix seconds. If parsing fails, TryParse sets unixStartTime to
            // zero.
            if (Env.Argv.ContainsKey(ARG_START))
            {
                // PpcCtrl 例外時処理用
                int.TryParse(Env.Argv[ARG_START], out unixStartTime);
            }
            // Each option found here overwrites the matching Env.Conf entry that the config file
            // set.
            if (Env.Argv.ContainsKey(ARG_PORT))
            {
                Env.Conf["PpcPortName"] = PpcPortName = Env.Argv[ARG_PORT];
            }
            if (Env.Argv.ContainsKey(ARG_LOG))
            {
                Env.Conf["LogFileName"] = Env.Argv[ARG_LOG];
            }
            if (Env.Argv.ContainsKey(ARG_RAW))
            {
                Env.Conf["RawDataFile"] = Env.Argv[ARG_RAW];
            }
            if (Env.Argv.ContainsKey(ARG_RECV))
            {
                Env.Conf["RecvDataFile"] = Env.Argv[ARG_RECV];
            }
            if (Env.Argv.ContainsKey(ARG_SHOW))
            {
                IsShow = true;
            }
            if (Env.Argv.ContainsKey("textfile"))
            {
                Env.Conf["PpcTextFileName"] = Env.Argv["textfile"];
            }
            if (Env.Argv.ContainsKey("wnafile"))
            {
                Env.Conf["PpcWnaFileName"] = Env.Argv["wnafile"];
            }
            return NvHwnd;
        }
        /// <summary>
        /// 指定したミューテックスリソースが存在する場合に true を返す
        /// </summary>
        /// <param name="mutex">対象資源名</param>
        /// <returns>true:存在，false:存在しない</returns>
        public static bool CheckMutex(string mutex = Const.MUTEX_MONITORING)
        {
            // Opening the mutex by name only tests whether it exists. A zero handle means it is
            // missing or cannot be opened, and a real handle is closed at once.
            IntPtr mHandle;
            if ((mHandle = Win32Api.OpenMutex(0x001F0001, false, mutex)) == IntPtr.Zero)
            {
                return false;
            }
            Win32Api.CloseHandle(mHandle);
            return true;
        }
        /// <summary>
        /// Mutexを用いてmetaChartIsMonitoring資源の生存を確認し，
        /// ppc.exeが動作しているかを確認する．
        /// </summary>
        /// <returns>true:動作中，false:動作していない</returns>
        public static bool IsPpcMonitoring()
        {
            return CheckMutex(Const.MUTEX_MONITORING);
        }
        /// <summary>
        /// NeuroVisorを参照するハンドルを取得する
        /// </summary>
        /// <param name="path">起動する NeuroVisorのアプリケーションへのパス文字列</param>
        /// <returns>NeuroVisorを参照するハンドル</returns>
        public IntPtr GetNvHwndWithExecNv(string path)
        {
            // Starts the program, then polls in 1 ms steps until it has a main window or has
            // exited; one that exits first gives zero handles. WaitForInputIdle throws for a
            // process that has no message loop.
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = path;
                proc.StartInfo.Arguments = "";
                proc.StartInfo.UseShellExecute = false;
                proc.Start();

                // アイドル待ち
                proc.WaitForInputIdle();

                // メインウインドウのハンドルが取れるまで待つ（終了済みのプロセスは先に確かめる）
                while (proc.HasExited != true && proc.MainWindowHandle == IntPtr.Zero)
                {
                    System.Threading.Thread.Sleep(1);
                    proc.Refresh();
                }
                if (proc.HasExited)
                {
                    return this.NvHwnd = FrameHwnd = IntPtr.Zero;   // ウインドウを出さずに終了した
                }
                FrameHwnd = proc.MainWindowHandle;

                // 子ウインドウのハンドル取得
                IntPtr findChildHandle = IntPtr.Zero;
                // The callback returns false on the first child window, which ends the enumeration, so
                // NvHwnd becomes the first child found. With no children it is zero.
                Win32Api.EnumChildWindows(this.FrameHwnd,
                    (IntPtr hWnd, IntPtr lParam) =>
                    {
                        findChildHandle = hWnd;
                        return false;
                    },
                    IntPtr.Zero);

                // アイドル待ち
                proc.WaitForInputIdle();

                return this.NvHwnd = findChildHandle;
            }
        }
        /// <summary>
        /// NeuroVisor にメニュー指令メッセージを送る
        /// </summary>
        /// <param name="nCmd">メニューID</param>
        /// <returns>true:送信成功，false:失敗</returns>
        public bool SendMenuID(int nCmd)
        {
            // Sends the menu ID in wParam of WM_COMMAND. SendMessage blocks until the frame window
            // has handled it, and false means no live frame handle is known.
            if (FrameHwnd == IntPtr.Zero || Win32Api.IsWindow(FrameHwnd) == false)
            {
                return false;
            }
            Win32Api.SendMessage(FrameHwnd, Win32Api.WM_COMMAND, (IntPtr)nCmd, IntPtr.Zero);
            return true;
        }
        public static bool SendMenuID(IntPtr handle, int nCmd)
        {
            if (handle == IntPtr.Zero || Win32Api.IsWindow(handle) == false)
            {
                return false;
            }
            Win32Api.SendMessage(handle, Win32Api.WM_COMMAND, (IntPtr)nCmd, IntPtr.Zero);
            return true;
        }

        /// <summary>
        /// 既に起動している NeuroVisor を参照するハンドルを取得する
        /// </summary>
        /// <returns>成功時true</returns>
        public bool AttachRunningNv()
        {
            // プロセスの列挙子を生成
            using (ManagementClass mc = new ManagementClass(@"Win32_Process"))
            {
                // Scans every process's command line through WMI for an hwnd= hex value and a
                // start= decimal value, each read up to the next space. For example, "x.exe
                // hwnd=1A2B start=5000" gives NvHwnd 6699 and unixStartTime 5000.
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        // CommandLine プロパティの取得は awareカード対策
                        object result = mo.GetPropertyValue("CommandLine");

                        // CommandLineプロパティがなければcontinue
                        if (result == null)
                        {
                            continue;
                        }

                        // CommandLineプロパティの文字列にhwndがなければcontinue
                        string strCmsLine = result.ToString();
                        int pos = strCmsLine.IndexOf("hwnd=");
                        // A match at position 0 is skipped as well as no match at all.
                        if (pos <= 0)
                        {
                            continue;
                        }

                        pos += "hwnd=".Length;
                        // len is negative when no space follows, and the rest of the line is then
                        // taken.
                        int len = strCmsLine.IndexOf(' ', pos) - pos;
                        int tmp;

                        // 16進数をバイナリ値に変換
                        if (int.TryParse(
                                len > 0 ? strCmsLine.Substring(pos, len) : strCmsLine.Substring(pos),
                                NumberStyles.HexNumber,
                                null, out tmp))
                        {
                            // NeuroVisor のハンドルをクラスオブジェクトに保存
                            NvHwnd = (IntPtr)tmp;
                            FrameHwnd = Win32Api.GetParent(NvHwnd);
                        }

                        // 起動時刻の取りだし
                        if ((pos = strCmsLine.IndexOf("start=")) > 0)
                        {
                            pos += "start=".Length;
                            len = strCmsLine.IndexOf(' ', pos) - pos;
                            int.TryParse(
                                len > 0 ? strCmsLine.Substring(pos, len) : strCmsLine.Substring(pos),
                                out unixStartTime);
                        }

                        // 成否を返す
                        if (NvHwnd != IntPtr.Zero && unixStartTime > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// NeuroVisorにキャラクタ文字列データを送る
        /// </summary>
        /// <param name="text">送るデータ</param>
        /// <returns>TRUE</returns>
        public bool SendTextData(string text, uint uCmd = Const.PPC_CMD_TEXT)
        {
            // Sends Shift-JIS text with uCmd in dwData. The unmanaged copy gets a trailing zero
            // byte that cbData counts, so "abc" is sent as 4 bytes. The buffer can be freed right
            // after SendMessage because SendMessage returns only once the receiver has handled the
            // message.
            if (NvHwnd == IntPtr.Zero || Win32Api.IsWindow(NvHwnd) == false)
            {
                return false;
            }

            // バイナリ配列に変換
            byte[] data = Const.SJIS.GetBytes(text);

            // 文字列の長さを求める
            int nLength = data.Length;

            // 送信バッファ確保
            IntPtr pBuf = Marshal.AllocHGlobal(nLength + 1);

            // バッファにデータをコピー
            Marshal.Copy(data, 0, pBuf, nLength);
            Marshal.WriteByte(pBuf, nLength, 0x00);

            // 送信データ配列初期化
            Win32Api.COPYDATASTRUCT cData = new Win32Api.COPYDATASTRUCT
            {
                dwData = (IntPtr)uCmd,
                cbData = (uint)(nLength + 1),
                lpData = pBuf
            };

            // NeuroVisorにメッセージ送信
            Win32Api.SendMessage(NvHwnd, Win32Api.WM_COPYDATA, MyHwnd, ref cData);

            // 送信バッファ解放
            Marshal.FreeHGlobal(pBuf);

            return true;
        }
        /// <summary>
        /// NeuroVisorにデモグラフィックデータを送る
        /// </summary>
        /// <param name="dmg">送るデータ</param>
        /// <returns>成功でTRUE</returns>
        public bool SendDemographs(string dmg)
        {
            // The record is the header line, then the value on a tab-indented line.
            return SendTextData("/demographs/\r\n\t" + dmg);
        }
        public bool SendDemographs(string[] arDemographs)
        {
            // Each element goes on its own tab-indented line. An empty array sends the header
            // alone.
            StringBuilder sb = new StringBuilder("/demographs/");
            foreach (string dmg in arDemographs)
            {
                sb.Append("\r\n\t").Append(dmg);
            }
            return SendTextData(sb.ToString());
        }
        /// <summary>
        /// NeuroVisorにメモデータを送る
        /// </summary>
        /// <param name="rem">ターゲットおよび付記</param>
        /// <param name="time">発生時刻</param>
        /// <returns>成功でTRUE</returns>
        public bool SendRemarks(PpcRemarks rem, DateTime time)
        {
            // The record is the header, the remark on a tab line, then a two-tab line holding (),
            // the type, Unix seconds, a comma, control character 0x13 and the comment. With an
            // empty type, time 100 and comment x, the last line is ()100, then 0x13, then x. A
            // null type becomes empty.
            return SendTextData(string.Format(
                "/remarks/\r\n\t{0}\r\n\t\t(){1}{2},\u0013{3}",
            rem.Remark, rem.RemType ?? "", UnixTime.GetUnixTime(time), rem.Comment));
        }
        public bool SendRemarks(string remk, string comt, string typ, DateTime time)
        {
            return SendTextData(string.Format(
                "/remarks/\r\n\t{0}\r\n\t\t(){1}{2},\u0013{3}",
            remk, typ ?? "", UnixTime.GetUnixTime(time), comt));
        }
        /// <summary>
        /// NeuroVisorに薬物データを送る
        /// </summary>
        /// <param name="agent">薬物プロパティ</param>
        /// <param name="flow">速度</param>
        /// <param name="injtype">投与形態</param>
        /// <returns>成功でTRUE</returns>
        public bool SendAdministration(PpcAgent agent, double flow, char injtype, DateTime time)
        {
            // The dose is AgentDose times AgentFactor, so 2.5 and 1000 give 2500. The data line is
            // (), time, flow, an asterisk, dose, volume and injection type, separated by commas.
            double fDose = agent.AgentDose * agent.AgentFactor;
            string strAdm = string.Format("/administrations/\r\n\t{0}\r\n", agent.AgentParam);
            strAdm += string.Format("\t\t(){0},{1},*,{2},{3},{4}",
                UnixTime.GetUnixTime(time), flow, fDose, agent.AgentVolume, injtype);
            return SendTextData(strAdm);
        }
        public bool SendBodyWeight(double bw)
        {
            // Sends only a changed weight strictly between 0.5 and 200, with one decimal, so 70
            // goes out as 70.0. fPrevWeight is updated before sending, so the same value is not
            // resent even if that send failed.
            if (bw != fPrevWeight && bw > 0.5 && bw < 200.0)
            {
                fPrevWeight = bw;
                return SendTextData(string.Format(
                    "/adm_bw/\r\n\t{0:0.0}", bw));
            }
            return false;
        }
        /// <summary>
        /// NeuroVisorにファイル名を送る
        /// </summary>
        /// <param name="fname"></param>
        /// <returns>成功でTRUE</returns>
        public bool SendOpenFile(string fname)
        {
            // A name with .txt anywhere after its first character is cut there and .wna is
            // appended, so both a.txt and a.txt.bak become a.wna. Only a .wna file that exists is
            // sent, with command 32.
            int p;
            // 拡張子 .txt を末尾に持つ場合には .wna に変換する
            if ((p = fname.LastIndexOf(".txt", StringComparison.CurrentCultureIgnoreCase)) > 0)
            {
                fname = fname.Substring(0, p) + ".wna";
            }
            // .wna 以外の拡張子の場合には処理しない
            else if (!fname.EndsWith(".wna", StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }
            // ファイルが無い場合も処理しない
            if (!File.Exists(fname))
            {
                return false;
            }
            return SendTextData(fname, Const.PPC_CMD_OPENFILE);
        }
        /// <summary>
        /// 相対時刻[ms]をバイナリ配列に設定
        /// 開始時刻［秒］は事前に取りだし済みが前提
        /// </summary>
        /// <param name="buf">対象になるバイナリ配列</param>
        /// <param name="offs">インデックス値</param>
        /// <param name="time">絶対時刻</param>
        /// <returns>インデクックス値</returns>
        private int SetUnixTime(byte[] buf, ref int offs, DateTime time)
        {
            // Future times are clamped to now. The offset from unixStartTime is written as
            // big-endian milliseconds in 4 bytes, then a 0xff byte, five bytes in all. For
            // example, 90 s after the start gives 00 01 5F 90 FF, and a time before the start
            // gives 0.
            if (time > DateTime.Now)
            {
                time = DateTime.Now;
            }
            int t = UnixTime.GetUnixTime(time);
            uint ms = (uint)((t > unixStartTime) ? ((t - unixStartTime) * 1000) : 0);
            // 相対時刻[ms]4bytes
            buf[offs++] = (byte)((ms >> 24) & 0xff);
            buf[offs++] = (byte)((ms >> 16) & 0xff);
            buf[offs++] = (byte)((ms >> 8) & 0xff);
            buf[offs++] = (byte)((ms) & 0xff);
            buf[offs++] = 0xff;
            return offs;
        }
        /// <summary>
        /// For paired data, each non-null slot of three is written, with 0xff only between written
        /// items, so slots 0 and 2 give item0, FF, item2. Unpaired data writes slot 0 only.
        /// </summary>
        private int SetPpcNumData(byte[] buf, ref int offs, PpcNumData pnd)
        {
            if (pnd.isPaired)
            {
                for (byte i = 0; i < 3; i++)
                {
                    if (pnd.Data[i] != null)
                    {
                        _set_pnd(ref offs, i, pnd, ref buf);
                        if ((i == 0 && (pnd.Data[1] != null || pnd.Data[2] != null)) ||
                            (i == 1 && pnd.Data[2] != null))
                        {
                            buf[offs++] = Const.PPC_ITEM_SEPARATOR;
                        }
                    }
                }
            }
            else
            {
                _set_pnd(ref offs, 0, pnd, ref buf);
            }
            return offs;
        }
        /// <summary>
        /// NeuroVisorにバイナリデータを送る
        /// </summary>
        /// <param name="data">送信データのポインタ</param>
        /// <param name="len">データバイト数</param>
        /// <returns>TRUE</returns>
        public bool SendBinaryData(byte[] data, int len)
        {
            // Works like SendTextData, but dwData is 12 and the zero byte appended after the data
            // is not counted in cbData. data must hold at least len bytes.
            if (NvHwnd == IntPtr.Zero || Win32Api.IsWindow(NvHwnd) == false)
            {
                return false;
            }
            // 送信バッファ確保
            IntPtr pBuf = Marshal.AllocHGlobal(len + 1);

            // バッファにデータをコピー
            Marshal.Copy(data, 0, pBuf, len);
            Marshal.WriteByte(pBuf, len, 0x00);

            // 送信データ配列初期化
            Win32Api.COPYDATASTRUCT cData = new Win32Api.COPYDATASTRUCT
            {
                dwData = (IntPtr)Const.PPC_CMD_BINARY,
                cbData = (uint)len,
                lpData = pBuf
            };

            // NeuroVisorにメッセージ送信
            Win32Api.SendMessage(NvHwnd, Win32Api.WM_COPYDATA, MyHwnd, ref cData);

            // 送信バッファ解放
            Marshal.FreeHGlobal(pBuf);

            return true;
        }
        /// <summary>
        /// The record is byte 0x04, the five time bytes, the Shift-JIS alarm text and one zero
        /// byte. The buffer keeps 16 spare bytes, of which 6 are used, and blank text sends
        /// nothing.
        /// </summary>
        public bool SendAlarm(string alarm, DateTime time)
        {
            if (string.IsNullOrWhiteSpace(alarm))
            {
                return false;
            }
            byte[] ba = Const.SJIS.GetBytes(alarm);
            int aLen = ba.Length;
            byte[] abuf = new byte[aLen + 16];
            int i = 0;
            abuf[i++] = Const.PPC_ITEM_ALARM;
            SetUnixTime(abuf, ref i, time);
            // 項目名
            Buffer.BlockCopy(ba, 0, abuf, i, aLen);
            i += aLen;
            // 単位無し
            abuf[i++] = 0x00;
            return SendBinaryData(abuf, i);
        }
        /// <summary>
        /// NeuroVisor へ通常数値データを送信
        /// </summary>
        /// <param name="pnd">送信データのポインタ</param>
        /// <param name="time">バイタルの発生時刻</param>
        /// <returns>常に true</returns>
        public bool SendNumData(PpcNumData pnd, DateTime time)
        {
            // ポインタの代わりに実体を渡すと，メモリー開放による
            // 例外発生を防げるのでバイナリ配列を作成
            byte[] abuf = new byte[256];
            // The record is 0x01, five time bytes, then the item from SetPpcNumData. Only the aOfs
            // bytes actually filled are sent, not all 256.
            int aOfs = 0;
            abuf[aOfs++] = Const.PPC_ITEM_NUMERIC;
            SetUnixTime(abuf, ref aOfs, time);
            SetPpcNumData(abuf, ref aOfs, pnd);
            return SendBinaryData(abuf, aOfs);
        }
        public bool SendNumData(PpcNumData[] arPnd, DateTime time)
        {
            // Items follow one shared time stamp and are separated by 0xff. The buffer allows 128
            // bytes per item, and an empty array returns false.
            int i = arPnd.Length;
            if (i < 1)
            {
                return false;
            }
            byte[] abuf = new byte[128 * i];
            int aOfs = 0;
            // 項目終話
            abuf[aOfs++] = Const.PPC_ITEM_NUMERIC;
            // 時刻設定
            SetUnixTime(abuf, ref aOfs, time);
            // 先頭データ設定
            SetPpcNumData(abuf, ref aOfs, arPnd[0]);
            // 次データ以降
            for (int j = 1; j < i; j++)
            {
                abuf[aOfs++] = Const.PPC_ITEM_SEPARATOR;
                SetPpcNumData(abuf, ref aOfs, arPnd[j]);
            }
            // バイナリデータ送信
            return SendBinaryData(abuf, aOfs);
        }
        /// <summary>
        /// Removing SC_CLOSE by command from the system menu also disables the title-bar close
        /// button.
        /// </summary>
        public static void DisableCloseMenu(IntPtr handle)
        {
            Win32Api.RemoveMenu(Win32Api.GetSystemMenu(handle, 0), Win32Api.SC_CLOSE, 0x0000);
        }
        public void DisableCloseMenu()
        {
            DisableCloseMenu(this.MyHwnd);
        }
        /// <summary>
        /// Registers the hot key on this window and remembers the id in nHotKey for RemoveHotKey.
        /// It returns false when RegisterHotKey fails, for example when the combination is already
        /// taken.
        /// </summary>
        public bool SetHotKey(int ID, int MOD_KEY, int KEY)
        {
            // 登録済みならエラー
            return (Win32Api.RegisterHotKey(this.MyHwnd, nHotKey = ID, MOD_KEY, KEY) != 0);
        }
        /// <summary>
        /// The key code must be hex with a 0x prefix, so "0x70" gives 112. Any other text returns
        /// false without registering anything.
        /// </summary>
        public bool SetHotKey(int id, int modkey, string str)
        {
            int ck;
            if (str.StartsWith("0x") && int.TryParse(str.Substring(2),
                NumberStyles.HexNumber, null, out ck))
            {
                // 登録済みならエラー
                return (Win32Api.RegisterHotKey(this.MyHwnd, nHotKey = id, modkey, ck) != 0);
            }
            return false;
        }
        /// <summary>
        /// Id of the last registered hot key; zero means none has been registered. RemoveHotKey
        /// does not reset it.
        /// </summary>
        private int nHotKey = 0;
        /// <summary>
        /// Does nothing until a key has been registered. An id of 0 removes the last registered
        /// key, and a positive id removes that key.
        /// </summary>
        public void RemoveHotKey(int id = 0)
        {
            if (nHotKey > 0)
            {
                Win32Api.UnregisterHotKey(this.MyHwnd, id > 0 ? id : nHotKey);
            }
        }
        /// <summary>
        /// 現在時刻のTimestampを YYmmddHHMMSS 形式の文字列で返す
        /// </summary>
        /// <returns>Timestamp 文字列</returns>
        public static string NowToTimeStamp()
        {
            return DateTime.Now.ToString("yyMMddHHmmss");
        }
        /// <summary>
        /// 現在時刻を MM/dd HH:mm:ss 形式の文字列で返す
        /// </summary>
        /// <returns>時刻文字列</returns>
        public static string NowToString()
        {
            return DateTime.Now.ToString("MM/dd HH:mm:ss");
        }
        /// <summary>
        /// Writes through Trace, so a line reaches a file only when a log file name was set before
        /// the constructor added the listener.
        /// </summary>
        public static void Log(string m)
        {
            Trace.WriteLine(NowToTimeStamp() + ": " + m);
        }
        /// <summary>
        /// ppc 設定情報要素のトークン文字列を取得
        /// </summary>
        /// <returns>連想配列にした設定値</returns>
        public Dictionary<string, string> GetPpcSettingArray()
        {
            // Handles are formatted as 8 hex digits. Comm must exist, so call this after Init.
            return new Dictionary<string, string>
            {
                { "NvHwnd", NvHwnd.ToString("X8") },
                { "StartTime", StartTime.ToString() },
                { "PortName", Comm.PortName },
                { "BaudRate", Comm.BaudRate.ToString() },
                { "AppHwnd", this.MyHwnd.ToString("X8") },
                { "StartByPpc", IsStartByPaperChart ? "Yes" : "No" }
            };
        }
        /// <summary>
        /// Status-bar hooks that do nothing here; a subclass can override them.
        /// </summary>
        public virtual void InitStatBar(object sb, params string[] items) { }
        public virtual void SetStatBarTime(DateTime? tm) { }

        /// <summary>
        /// Writes one item: the Shift-JIS name, the raw slot index byte when it is not 0, a zero
        /// byte, the unit as 2 big-endian bytes, then the exponent and the low 24 bits of the
        /// mantissa, big-endian. A missing value or a zero mantissa is written as four zero bytes.
        /// For example, slot 1, unit 0x0102, exponent 2 and mantissa 0x1234 give name, 01, 00, 01
        /// 02, 02 00 12 34.
        /// </summary>
        private static int _set_pnd(ref int ofx, byte index, PpcNumData pnd, ref byte[] buf)
        {
            /* itemname */
            byte[] bTmp = Const.SJIS.GetBytes(pnd.Item);
            for (int i = 0; i < bTmp.Length; i++)
            {
                buf[ofx++] = bTmp[i];
            }
            /* SPACE(1) or ([0-9]\x00)(1bytes) */
            if (index != 0x00)
            {
                buf[ofx++] = index;
            }
            buf[ofx++] = 0x00;
            /* UNIT ID:uint16_t */
            buf[ofx++] = (byte)((pnd.Unit >> 8) & 0xff);
            buf[ofx++] = (byte)(pnd.Unit & 0xff);
            /* PpcFloat value:PpcFloat */
            PpcFloat pf = pnd.Data[index];
            /* value is ZERO */
            if (pf == null || pf.Mantissa == 0)
            {
                buf[ofx++] = 0x00;
                buf[ofx++] = 0x00;
                buf[ofx++] = 0x00;
                buf[ofx++] = 0x00;
            }
            /* value is not ZERO */
            else
            {
                buf[ofx++] = (byte)(pf.Exponent & 0xff);
                buf[ofx++] = (byte)((pf.Mantissa >> 16) & 0xff);
                buf[ofx++] = (byte)((pf.Mantissa >> 8) & 0xff);
                buf[ofx++] = (byte)(pf.Mantissa & 0xff);
            }
            return ofx;
        }
    }
}
