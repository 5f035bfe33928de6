/*
 * Runs a syringe pump over a serial port and drives timed dose sequences on it. Init opens the
 * port and sends an identify request; RecvDone then moves through identify, software-version,
 * monitor and command replies, keyed by enWriteCmd. OnTimer is the clock: it retries
 * identification, polls the pump every fourth tick, drops the link after a long silence, and
 * advances the running sequence. Monitor polls and control commands share one port through
 * portLock and waitEvent, so only one request waits for a reply at a time. PumpControl blocks its
 * caller until the reply arrives or the wait times out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PpcCtrls;

/*
 * CSPumpクラス
 * CSP-100/110/120 用投与管理メニューウインドウ
 */

namespace USP
{
    using static Cal;
    /// <summary>
    /// CSPump.xaml の相互作用ロジック
    /// </summary>

    public partial class CSPump : SPump
    {
        /// <summary>
        /// Sent by CheckPump, and RecvDone tells the pump type apart by the length and prefix of
        /// the reply to it.
        /// </summary>
        private const string INIT_MSG = "<IDRE>";              // 初期化メッセージ
        /// <summary>
        /// RecvDone matches identify and software-version replies against this prefix and the
        /// CSP-120 prefix below.
        /// </summary>
        private const string PFX_CSP110 = "<0001";              // CSP-110情報応答プレフィックス
        private const string PFX_CSP120 = "<0003";              // CSP-120情報応答プレフィックス
        /// <summary>
        /// PumpCmdBase plus "MONI&gt;"; RecvDone builds it after identification and OnTimer sends
        /// it to poll the pump.
        /// </summary>
        private string PumpCmdMoni;                 // ポンプモニタコマンド

        /// <summary>
        /// Shows which request the next reply belongs to, so RecvDone parses it the right way;
        /// COM_NONE means no request is pending.
        /// </summary>
        protected enum EN_COM_CMD : int {
            COM_NONE = 0, COM_IDRE, COM_SOFT, COM_MONI, COM_CMD
        }

        /// <summary>
        /// Prefix for every per-pump command: the model prefix plus PumpItem.PumpID, or "&lt;" + ID
        /// + ":" for the CSP100 type; Disconnected clears it.
        /// </summary>
        private string PumpCmdBase;                 // ポンプ機器個別コマンドベース

        private string PumpSoftVer;
        /// <summary>
        /// Last monitor reply; the context menu and GetDispItem read fixed character positions from
        /// it.
        /// </summary>
        private string ReplyMsg;
        /// <summary>
        /// Set to 0 by every received message and raised by OnTimer, so it counts ticks since the
        /// pump last spoke.
        /// </summary>
        private int ElapseTime;                     // モニタタイマー0.5秒カウンタ
        public int CmdMode;

        private EN_PUMPTYPE PumpType { get { return PumpItem.PumpType; } }
        public PatientInfo Patient { get { return SPump.PtInfo; } }
        public List<PpcAgent> AgList { get { return SPump.AgentList; } }
        public List<string> AgUnitList { get { return UspConst.AgentUnitList; } }
        public List<string> AgFmtList { get { return UspConst.AgentFormatList; } }

        /// <summary>
        /// Written from the timer, the monitor task and the receive callback, hence volatile.
        /// </summary>
        private volatile EN_COM_CMD enWriteCmd;
        private const int EVT_TIMEOUT = 2000;    // イベント待ち時間MAX2秒

        /// <summary>
        /// True while a monitor poll or command waits for its reply; PumpMonitor skips polling
        /// while it is set.
        /// </summary>
        private volatile bool bWaitRes;
        /// <summary>
        /// Set by RecvDone from the reply suffix, or to 2 by PumpControl_impl on timeout;
        /// PumpControl reads it once the command finishes.
        /// </summary>
        private volatile int CmdResult;        // 0:成功 1:失敗 2:例外

        public List<AgentSequence> AgSeq { get { return MainWindow.AgentSeqList; } }
        private AgentSequence SelectedSequence;

        /// <summary>
        /// Ticks of two OnTimer calls left in the current sequence step; when it drops below 1 the
        /// next step starts.
        /// </summary>
        private int seqRestTime;
        /// <summary>
        /// Counts OnTimer ticks while a sequence runs, so that SeqRestTime drops only on even
        /// ticks.
        /// </summary>
        private int SeqElapseTime;
        private bool isSeqStarted;

        /// <summary>
        /// Raises change notification so the remaining time shown on screen follows the countdown.
        /// </summary>
        public int SeqRestTime { 
            get { return seqRestTime; } 
            set { 
                seqRestTime = value;
                NotifyPropertyChanged("SeqRestTime");
            }
        }
        public bool IsSeqStarted { 
            get { return isSeqStarted; } 
            set {
                isSeqStarted = value;
                NotifyPropertyChanged("IsSeqStarted");
            }
        }

        /// <summary>
        /// Last flow from a monitor reply; a different value clears IsInputData.
        /// </summary>
        private double preFlow;
        /// <summary>
        /// Set by PauseTime for a fixed window after each monitor write; polls and commands hold
        /// off until it clears.
        /// </summary>
        private volatile bool IsPauseTime = false;
        /// <summary>
        /// Local on/off state for the sleep-mode menu entry; it is flipped on each click and not
        /// read back from the pump.
        /// </summary>
        private bool oyas = false;

        /// <summary>
        /// Initial count 1: RecvDone calls Signal once to release the waiter, and Reset restores
        /// the count before each new request.
        /// </summary>
        private CountdownEvent waitEvent = new CountdownEvent(1);
        private readonly SemaphoreSlim portLock = new SemaphoreSlim(1, 1);  // モニタとコマンドのポート使用権（一度に一つ）
        /// <summary>
        /// Index of the current sequence row; -1 means no sequence step is active.
        /// </summary>
        public int SeqStep = -1;

        /// <summary>
        /// Starts as a blank so that the first monitor reply always refreshes the start/stop
        /// button.
        /// </summary>
        private char preStat = ' ';

        /// <summary>
        /// Binds the window to itself and lists the shared sequences; the default agent is chosen
        /// only once the window has loaded.
        /// </summary>
        public CSPump() {
            InitializeComponent();
            PumpItem.PumpType = EN_PUMPTYPE.CSP;
            this.DataContext = this;

            ASeqLbx.ItemsSource = AgSeq;

            Loaded += (o, e) => {
                SetDefaultAgent(AgentCbx);
            };
        }


        /// <summary>
        /// Sets up the port as 9600 baud, even parity, 8 data bits, one stop bit, with '&lt;' and
        /// '&gt;' as frame start and end, then sends the identify request if the port opens.
        /// </summary>
        public override void Init() {
            base.Init();

            pumpCom = new PumpComPort(PortParam, 9600, System.IO.Ports.Parity.Even,
                                     System.IO.Ports.StopBits.One, 8);
            pumpCom.SetDataReceivedDefProc();
            pumpCom.ReadBufferSize = 128;
            pumpCom.StxChr = 0x3c;
            pumpCom.EtxChr = 0x3e;
            // Every framed message goes to RecvDone, which is where all parsing and state changes
            // happen.
            pumpCom.RecvDone = RecvDone;
          
            if(Open()) {
                CheckPump();                // ポートオープン時ポンプを検査する
            }
        }

        /// <summary>
        /// On success the state becomes PORTOPEN, which makes OnTimer retry identification; on
        /// failure it becomes NOPORT, which makes OnTimer do nothing.
        /// </summary>
        public override bool Open() {
            if (pumpCom.Open()) {
                enWriteCmd = EN_COM_CMD.COM_NONE;
                PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                return true;
            }

            PumpItem.PumpStat = EN_PSTAT.NOPORT;
            PumpItem.SetPumpStatErr();
            return false;
        }

        // override SPump
        public override void OnTimer() {
            // With no port there is nothing to poll or time, and sequences are not advanced
            // either.
            if(PumpStat == EN_PSTAT.NOPORT)
                return;
           
            PumpItem.UpdatePumpStatStr();
            ElapseTime++;
            // While unidentified, the identify request is sent again after 11 ticks with no reply.
            if(PumpStat == EN_PSTAT.PORTOPEN && ElapseTime > 10) {
                ElapseTime = 0;
                CheckPump();
            }
            // Relies on the enum order: states past PORTOPEN are the identified ones. ElapseTime
            // resets on each reply, so Disconnected runs only when it reaches 24 ticks, the first
            // multiple of 4 above 20.
            if(PumpStat > EN_PSTAT.PORTOPEN && ElapseTime % 4 == 0) {
                if(ElapseTime > 20) {
                    Disconnected();
                    ElapseTime = 0;
                } else if(enWriteCmd != EN_COM_CMD.COM_CMD) {
                    PumpMonitor(PumpCmdMoni);
                }
            }

            // Example: with SeqRestTime 3 the countdown reaches 0 after 6 ticks, and SetSeqStep
            // then moves to the next row.
            if(IsSeqStarted && (++SeqElapseTime)%2 == 0) {
                if(--SeqRestTime < 1) {
                    SetSeqStep(++SeqStep);
                }
            }
        }

        /// <summary>
        /// Marks the request as COM_IDRE only if the write succeeds, so RecvDone treats the next
        /// reply as identification.
        /// </summary>
        private bool CheckPump() {
            if(pumpCom == null)
                return false;

            if(pumpCom.Write(INIT_MSG)) {
                enWriteCmd = EN_COM_CMD.COM_IDRE;
                return true;
            }

            return false;
        }

        // override SPump
        public override void Disconnected() {
            ReplyMsg = null;
            if(pumpCom.IsOpen) {
                pumpCom.Close();
            }
            SetPumpStatFlowAccum(EN_PSTAT.NOPORT, 0.0, 0.0);
            SetPumpType(EN_PUMPTYPE.CSP, "CSP", null);
            PumpItem.SetPumpStatErr();
            IsInputData = false;
            PumpItem.PumpID = PumpCmdBase = null;
        }

        // override SPump
        public override string GetRecvMessage() {
            return ReplyMsg;
        }

        // PumpComPort 受信完了
        public void RecvDone(byte[] buf, int len) {
            ElapseTime = 0;
            string message = Encoding.ASCII.GetString(buf, 0, len);

            // A 22-character reply takes its 8-character ID from offset 5. An 11-character reply
            // starting with "<" is the CSP100 form, with a 4-character ID at offset 1. Any other
            // reply is ignored, and OnTimer sends the identify request again.
            if(enWriteCmd == EN_COM_CMD.COM_IDRE) {
                if(message.StartsWith(PFX_CSP120)
                    && message.Length == 22) {
                    SetPumpType(EN_PUMPTYPE.CSP120, "CSP-120", message.Substring(5, 8));
                    // The base is read from PumpItem.PumpID just after SetPumpType was given the
                    // ID, so commands become, for example, the prefix, the ID and "STAT>".
                    PumpCmdBase = PFX_CSP120 + PumpItem.PumpID;
                } else if(message.StartsWith(PFX_CSP110)
                    && message.Length == 22) {
                    SetPumpType(EN_PUMPTYPE.CSP110, "CSP-110", message.Substring(5, 8));
                    PumpCmdBase = PFX_CSP110 + PumpItem.PumpID;
                } else if(message.StartsWith("<")
                    && message.Length == 11) {
                    SetPumpType(EN_PUMPTYPE.CSP100, "CSP-100", message.Substring(1, 4));
                    PumpCmdBase = "<" + PumpItem.PumpID + ":";
                } else {
                    return;
                }

                PumpCmdMoni = PumpCmdBase + "MONI>";

                // Asks for the software version next; setting STOP here moves the state past
                // PORTOPEN, so OnTimer starts polling.
                pumpCom.Write(PumpCmdBase + "SOFT>");
                enWriteCmd = EN_COM_CMD.COM_SOFT;
                PumpItem.PumpStat = EN_PSTAT.STOP;
            } else if(enWriteCmd == EN_COM_CMD.COM_SOFT) {
                // Each version sits at a fixed offset for its model; a reply too short for its
                // Substring throws and is reported, and the version is shown as "Error".
                try {
                    if(message.StartsWith(PFX_CSP120)) {
                        PumpSoftVer = message.Substring(13, 8);
                    } else if(message.StartsWith(PFX_CSP110)) {
                        PumpSoftVer = message.Substring(21, 4);
                    } else if(message[0] == '<' && message[5] == ':') {
                        PumpSoftVer = message.Substring(6, 4);
                    } else {
                        PumpSoftVer = "unknown";
                    }
                } catch(Exception e) {
                    SetInfoMessage("ソフトウェアバージョン取得エラー: " + e.Message, 0);
                    PumpSoftVer = "Error";
                }
            } else if(enWriteCmd == EN_COM_CMD.COM_CMD) {
                string msg = null;

                // Only the ending of the reply decides the result; a reply ending in neither "OK>"
                // nor "NG>" counts as result 2.
                if(message.EndsWith("OK>")) {
                    CmdResult = 0;  // 成功
                    msg = "コマンドは正常終了しました";
                } else if(message.EndsWith("NG>")) {
                    CmdResult = 1;  // 失敗
                    msg = "コマンドは正常に終了しませんでした";
                } else {
                    CmdResult = 2;  // ?
                    msg = "Recv";
                }
                enWriteCmd = EN_COM_CMD.COM_NONE;

                // Signalling a CountdownEvent whose count is already zero throws, so the waiter is
                // released only if it has not been set already.
                if(!waitEvent.IsSet) {
                    bWaitRes = false;
                    waitEvent.Signal();
                }
                SetInfoMessage($"{msg}: {message}", EVT_TIMEOUT);
            } else if(enWriteCmd == EN_COM_CMD.COM_MONI && message.Length > 15) {
                ReplyMsg = message;
                char stat = '0';
                double flow = 0.0;
                double accum = 0.0;

                // Each model has its own field positions and scale. The CSP120 flow uses 8 digits
                // at 0.0001, the same scale DoPumpFlow uses when it multiplies by 10000. If the
                // length check fails, stat stays '0' and flow and total are 0.
                if(PumpType == EN_PUMPTYPE.CSP120 && message.Length > 36) {
                    flow = Str2Dbl(0.0001, message, 20, 8);     // 流量設定値
                    accum = Str2Dbl(0.0001, message, 28, 8);    // 積算量
                    stat = message[13];
                } else if(PumpType == EN_PUMPTYPE.CSP110 && message.Length > 29) {
                    flow = Str2Dbl(0.1, message, 20, 5);    // 流量設定値
                    accum = Str2Dbl(0.1, message, 25, 4);    // 積算量
                    stat = message[13];
                } else if(PumpType == EN_PUMPTYPE.CSP100 && message.Length > 15) {
                    flow = Str2Dbl(0.1, message, 6, 5);     // 流量設定値
                    accum = Str2Dbl(0.1, message, 11, 4);    // 積算量
                    stat = message[15];
                }

                EN_PSTAT status;
                // '2' and '3' both count as fast forward; '0' and any unknown code count as
                // stopped.
                switch(stat) {
                    case '1': status = EN_PSTAT.INJECT; break;      // inject
                    case '2':                                       // fastforward
                    case '3': status = EN_PSTAT.FASTFWD; break;     // injff
                    default: status = EN_PSTAT.STOP; break;         // offline
                }
                // 各種セット
                SetPumpStatFlowAccum(status, flow, accum);

                if(!waitEvent.IsSet) {
                    bWaitRes = false;
                    waitEvent.Signal();
                }

                // A flow or state that differs from the one last seen clears IsInputData.
                if(preFlow != flow) {
                    IsInputData = false;
                    preFlow = flow;
                }

                if(preStat != stat) {
                    IsInputData = false;
                    preStat = stat;

                    // The receive callback is not bound to the UI thread, so the button is updated
                    // through Dispatcher.Invoke.
                    Dispatcher.Invoke(() => {
                        StatButton.IsEnabled = (PumpStat >= EN_PSTAT.STOP);
                        StatButton.Content = (PumpStat == EN_PSTAT.STOP) ? "注入開始" : (PumpStat >= EN_PSTAT.INJECT) ? "注入停止" : "---";
                    });
                }
            }
        }

        // 手動：注入開始 / 注入停止
        private void StatButton_Click(object sender, RoutedEventArgs e) {
            // Uses the enum order: INJECT and later states count as running, so the button stops
            // the pump; from STOP it starts the pump; in other states it does nothing.
            if(PumpStat >= EN_PSTAT.INJECT) {        // 動作中
                DoPumpStop();
            } else if(PumpStat == EN_PSTAT.STOP) {  // 停止中
                DoPumpStart();
            }
        }

        // 流量変更 リターンキー
        private void FlowTbx_PreviewKeyDown(object sender, KeyEventArgs e) {
            double f;
            if(e.Key == Key.Return && double.TryParse(FlowTbx.Text, out f)) {
                if(f >= 0.0 && f < 1000.0) {
                    string msgStr = (DoPumpFlow(f))
                        ? "流量を" + f.ToString() + "に変更しました"
                        : "流量の変更ができませんでした" + CmdResult.ToString();
                    SetInfoMessage(msgStr, EVT_TIMEOUT);
                    e.Handled = true;
                }
            }
        }

        // btn: シーケンス開始
        private void SeqStartBtn_Click(object sender, RoutedEventArgs e) {
            // Sequence rows come from ASeqItemLv, filled when a sequence is picked in
            // ASeqLbx_SelectionChanged.
            if(ASeqItemLv.Items.Count == 0) {
                MessageBox.Show("シーケンスを選んでください");
                return;
            }

            string uname = AdmAgent.AgentUnitName;
            // 投与量単位から投与液量への変換係数
            double f = (uname == "μg/kg/min") ? 0.06
                     : (uname == "mg/kg/min") ? 60.0
                     : 1.0;
            // Example: μg/kg/min, weight 50, AgentVolume 50 and AgentDose 150 give g = 0.06 × 50 ×
            // 50 / 150 = 1.0, so a row with dose 3 gets flow 3.0.
            double g = f * SPump.PtInfo.Weight * AdmAgent.AgentVolume / AdmAgent.AgentDose;

            foreach(SeqAgentDose x in ASeqItemLv.Items) {
                x.Flow = g * x.Dose;                            // 必要投与量から投与液量に変換
                x.NotifyPropertyChanged("Flow");
            }

            // If no row is selected, the sequence starts from the first row.
            if(ASeqItemLv.SelectedIndex < 0) {
                ASeqItemLv.SelectedIndex = 0;
            }

            SeqStep = ASeqItemLv.SelectedIndex;
            SeqAgentDose v = ASeqItemLv.SelectedItem as SeqAgentDose;
            SeqRestTime = v.ReqTime;
            PumpItem.CFlow = v.Flow;
            PumpItem.NotifyPropertyChanged("CFlow");
            IsInputData = true;     // SPump
            // The flow is sent before the start command, so the pump starts at the first step's
            // rate. A zero flow step sets the rate but does not start the pump.
            DoPumpFlow(v.Flow);
            if (PumpStat != EN_PSTAT.INJECT && v.Flow > 0.0) {  // 流量ゼロでは開始しない
                DoPumpStart();
            }
            // The countdown in OnTimer begins only from here, with SeqElapseTime reset so the
            // first decrement comes two ticks later.
            IsSeqStarted = true;
            SeqElapseTime = 0;
        }

        /// <summary>
        /// Runs one sequence row, or ends the sequence once step passes the last row. OnTimer, the
        /// Next button and a double-click all call it.
        /// </summary>
        private void SetSeqStep(int step) {
            if(step < ASeqItemLv.Items.Count) {
                ASeqItemLv.SelectedIndex = step;
                SeqAgentDose s = ASeqItemLv.Items[step] as SeqAgentDose;
                // A zero flow is sent as the raw count 1, which is 0.0001 on the CSP120 scale or
                // 0.1 on the CSP110 scale, so the pump keeps a minimal rate rather than 0.
                if (s.Flow == 0.0)
                    DoPumpFlow(1);
                else
                    DoPumpFlow(s.Flow);
                PumpItem.CFlow = s.Flow;
                PumpItem.NotifyPropertyChanged("CFlow");
                IsInputData = true;
                if (PumpStat != EN_PSTAT.INJECT && s.Flow > 0.0) {  // 流量ゼロでは開始しない
                    DoPumpStart();
                }
                // A row with ReqTime 0 has no duration: the countdown stops here and the pump
                // keeps this row's flow until changed by hand.
                if ((SeqRestTime = s.ReqTime) == 0) {
                    IsSeqStarted = false;
                    SeqElapseTime = 0;
                    ASeqItemLv.SelectedIndex = -1;
                }
            } else {
                // Running past the last row stops the pump and resets all sequence state.
                DoPumpStop();
                SeqStep = -1;
                IsSeqStarted = false;
                SeqRestTime = 0;
                SeqElapseTime = 0;
                ASeqItemLv.SelectedIndex = -1;  // ガード
            }
        }

        private void NextSeqBtn_Click(object sender, RoutedEventArgs e) {
            SetSeqStep(++SeqStep);
        }

        /// <summary>
        /// The countdown halts at once; stopping the pump is a separate choice made in the dialog.
        /// </summary>
        private void SeqStopBtn_Click(object sender, RoutedEventArgs e) {
            IsSeqStarted = false;       // 即応性を優先するので後で確認

            if(MessageBox.Show("ポンプも停止しますか", "停止確認",
                               MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                DoPumpStop();
            }
        }

        // シーケンスがクリックされた
        private void ASeqLbx_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Showing a sequence loads its rows and, when it names an agent, switches to that
            // agent and unit. Its flows are then worked out from the current weight. If the weight
            // is below 1 the flows are not computed, but the sequence stays selected.
            if(((sender as ListBox).SelectedItem is AgentSequence aSeq)) {
                ASeqItemLv.ItemsSource = aSeq.SeqDose;
                if(aSeq.AgentName != null) {
                    /* シーケンスの薬剤が現在の薬剤と異なれば切り替える */
                    if(aSeq.AgentName != AdmAgent.AgentName) {
                        // If the named agent is not in the agent list, the current agent is kept.
                        PpcAgent newAg = SPump.AgentList.Find(x => x.AgentName.Equals(aSeq.AgentName));
                        if(newAg != null) {
                            SetNewAgent(newAg);
                        }
                    }
                    if(!string.IsNullOrEmpty(aSeq.AgentUnitName)) {
                        AdmAgent.AgentUnitName = aSeq.AgentUnitName;
                        NotifyPropertyChanged("AdmAgent");
                    }
                    /* 選択したシーケンスをフィールドにセット */
                    SelectedSequence = aSeq;

                    if(Patient.Weight < 1.0) {
                        MessageBox.Show("シーケンス投与を行うためには体重が必要です\r\n体重を入力してください",
                                        "体重入力エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    aSeq.CalcSeqFlow(AdmAgent, SPump.PtInfo.Weight);
                } else {
                    // A sequence with no agent name clears the selection and stops the countdown,
                    // but its rows stay listed.
                    SeqRestTime = 0;    // 停止
                    SelectedSequence = null;
                }
            }
        }

        // 手動でシーケンスを切り替え
        private void ListViewItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if(!IsSeqStarted) {
                SeqAgentDose v = (sender as ListViewItem).DataContext as SeqAgentDose;
                SeqRestTime = v.ReqTime;
                PumpItem.CFlow = v.Flow;
                PumpItem.NotifyPropertyChanged("CFlow");
                IsInputData = true;
            }
        }

        //　シーケンス実行中にこっちから手動で切り替え
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // While running, a double-click jumps the sequence to the selected row at once.
            if(IsSeqStarted) {
                SetSeqStep(SeqStep = ASeqItemLv.SelectedIndex);
            }
        }

        /// <summary>
        /// The base handler runs first; then the selected sequence's flows are recomputed from the
        /// new weight, if the text parses.
        /// </summary>
        protected override void WeightTbx_TextChanged(object sender, TextChangedEventArgs e) {
            TextBox t = sender as TextBox;
            base.WeightTbx_TextChanged(sender, e);

            double w;
            if(double.TryParse(t.Text, out w)) {
                SelectedSequence?.CalcSeqFlow(AdmAgent, w);     // nullあり
            }
        }

        /// <summary>
        /// Sends one monitor poll without blocking. It returns if a reply is awaited, the pause
        /// window is open, or portLock cannot be taken at once. The background task keeps portLock
        /// until the reply arrives or 2 s pass.
        /// </summary>
        protected void PumpMonitor(string req) {
            if(bWaitRes || IsPauseTime || !portLock.Wait(0))
                return;

            Task.Run(() => {
                bWaitRes = true;
                waitEvent.Reset();
                pumpCom.Write(req);
                enWriteCmd = EN_COM_CMD.COM_MONI;
                // Opens a 600 ms window after the write; polls and commands hold back until it
                // closes.
                PauseTime(600);
                if(!waitEvent.Wait(EVT_TIMEOUT)) {
                    Trace.WriteLine("Time Out PumpControl - Cmd: " + req);
                }
                waitEvent.Reset();
                bWaitRes = false;
                portLock.Release();
            });
        }

        /// <summary>
        /// Returns to the caller at the await, so the flag clears 600 ms later while the caller
        /// goes on.
        /// </summary>
        async void PauseTime(int n) {
            IsPauseTime = true;
            await Task.Delay(n);
            IsPauseTime =false;
        }

        // モニタスレッドとのコンフリクト防止
        public bool PumpControl(string cmd) {
            if(PumpType == EN_PUMPTYPE.CSP100)
                return false;

            Task.Run(() => {
                return PumpControl_impl(PumpCmdBase + cmd + ">", 600);
            }).Wait();                  // このコマンドの応答（またはタイムアウト）を待ってから結果を返す

            return CmdResult == 0;  // 成功
        }

        // PumpControl()のasync分割(待機)
        async Task PumpControl_impl(string pmpcmd, int n) {
            // Waits on a pool thread for a running monitor poll to release the port.
            await Task.Run(() => {       // もう一個共用で動いてるやつを待つ
                portLock.Wait();
            });

            // Spins until the pause window that follows the last monitor write closes.
            await Task.Run(() => {
                while(IsPauseTime) ;
            });

            bWaitRes = true;
            // Set before the write so that RecvDone reads the reply as a command result and
            // OnTimer stops polling meanwhile.
            enWriteCmd = EN_COM_CMD.COM_CMD;
            waitEvent.Reset();
            pumpCom.Write(pmpcmd);
            // On timeout the result is forced to 2, so PumpControl reports failure.
            if(!waitEvent.Wait(EVT_TIMEOUT)) {          // 応答待ち
                Trace.WriteLine("Time Out PumpControl - Cmd: " + pmpcmd);
                CmdResult = 2;
            }
            waitEvent.Reset();
            bWaitRes = false;
            portLock.Release();
        }

        private bool DoPumpStart() {
            return PumpControl("STAT");
        }

        private bool DoPumpStop() {
            return PumpControl("STOP");
        }

        private bool DoPumpStartFastFwd() {
            return PumpControl("FFON");
        }

        private bool DoPumpStopFastFwd() {
            return PumpControl("FFOF");
        }

        private bool DoPumpClear() {
            return PumpControl("CLER");
        }

        private bool DoPumpAlarmOff() {
            return PumpControl("ALOF");
        }

        private bool DoPumpLockCancel() {
            return PumpControl("SCLC");
        }

        /// <summary>
        /// The character selects the setting; the context menu sends '0', '1' or '2' for the
        /// prefilled-syringe choices.
        /// </summary>
        private bool DoPumpPrefilledSyringe(char c) {
            return PumpControl("PFSC" + c);
        }

        private bool DoPumpKeyLock(char c) {
            return PumpControl("KEYL" + c);
        }

        private bool DoPumpOyasumiMode(char c) {
            return PumpControl("OYAS" + c);
        }

        private bool DoPumpStandBy(char c) {
            return PumpControl("STAN" + c);
        }

        /// <summary>
        /// Encodes the flow at the model's resolution. Example: 2.5 becomes 25000 and
        /// "FLOW00025000" on the CSP120, or 25 and "FLOW0025" on the CSP110. For other types it
        /// returns false.
        /// </summary>
        public bool DoPumpFlow(double x) {
            if(PumpType == EN_PUMPTYPE.CSP120) {
                return PumpControl("FLOW" + ((int)Math.Round(10000.0 * x)).ToString("D8"));
            } else if(PumpType == EN_PUMPTYPE.CSP110) {
                return PumpControl("FLOW" + ((int)Math.Round(10.0 * x)).ToString("D4"));
            } else
                return false;
        }

        /// <summary>
        /// Sends n as a raw count at the model's resolution, with no scaling; SetSeqStep uses it to
        /// send the smallest step.
        /// </summary>
        public bool DoPumpFlow(int n) {
            if(PumpType == EN_PUMPTYPE.CSP120) {
                return PumpControl("FLOW" + n.ToString("D8"));
            } else
                return PumpType == EN_PUMPTYPE.CSP110
                  ? PumpControl("FLOW" + n.ToString("D4")) : false;
        }

        // 右クリックメニュー
        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            ContextMenu pumpMenu = base.MakePumpContextMenu();

            this.ContextMenu = pumpMenu;
            // True when stopped or not yet running, which enables start, clear and standby and
            // disables stop.
            bool statbtn = (PumpStat <= EN_PSTAT.STOP);

            if(PumpType == EN_PUMPTYPE.CSP120 || PumpType == EN_PUMPTYPE.CSP110) {
                // The prefilled-syringe code sits at offset 37 in CSP120 replies and at 30 in
                // CSP110 replies, the same positions GetDispItem reads. If the reply is too short
                // none of the three entries is checked.
                char pfSyr = (ReplyMsg != null && ReplyMsg.Length > ((PumpType == EN_PUMPTYPE.CSP120) ? 37 : 30))
                    ? ReplyMsg[(PumpType == EN_PUMPTYPE.CSP120) ? 37 : 30]
                    : '\0';

                pumpMenu.Items.Add(new Separator());
                pumpMenu.Items.Add(makeMenuItem("ポンプ注入開始(_S)", statbtn,
                                                 (o, a) => {
                                                     DoPumpStart();
                                                 }));
                pumpMenu.Items.Add(makeMenuItem("ポンプ注入停止(_X)", !statbtn,
                                                  (o, a) => {
                                                      DoPumpStop();
                                                  }));
                pumpMenu.Items.Add(new Separator());
                pumpMenu.Items.Add(makeMenuItem("積算クリア(_C)", statbtn,
                                                  (o, a) => {
                                                      DoPumpClear();
                                                  }));
                pumpMenu.Items.Add(makeMenuItem("アラームオフ(_A)", true,
                                                  (o, a) => {
                                                      DoPumpAlarmOff();
                                                  }));
                pumpMenu.Items.Add(new Separator());
                pumpMenu.Items.Add(makeChkMenuItem("プレフィルド未使用(_N)", pfSyr == '0',
                                                   (o, a) => {
                                                       DoPumpPrefilledSyringe('0');
                                                   }));
                pumpMenu.Items.Add(makeChkMenuItem("ディプリバンPFS(_D)", pfSyr == '1',
                                                   (o, a) => {
                                                       DoPumpPrefilledSyringe('1');
                                                   }));
                pumpMenu.Items.Add(makeChkMenuItem("イノバン・ドブポンPFS(_P)", pfSyr == '2',
                                                   (o, a) => {
                                                       DoPumpPrefilledSyringe('2');
                                                   }));
            }
            if(PumpType == EN_PUMPTYPE.CSP120) {
                // Key lock code from offset 43; a click sends the opposite of the state last
                // reported.
                char lck = (ReplyMsg != null && ReplyMsg.Length > 43) ? ReplyMsg[43] : '\0';

                pumpMenu.Items.Add(new Separator());
                pumpMenu.Items.Add(makeChkMenuItem("キーロック(_K)", lck == '1',
                                                  (o, a) => {
                                                      DoPumpKeyLock(lck == '1' ? '0' : '1');
                                                  }));
                pumpMenu.Items.Add(makeChkMenuItem("おやすみモード(_O)", oyas,
                                                   (o, a) => {
                                                       DoPumpOyasumiMode(oyas ? '0' : '1');
                                                       oyas = !oyas;
                                                   }));
                pumpMenu.Items.Add(makeMenuItem("スタンバイモード(_Q)", statbtn,
                                                   (o, a) => {
                                                       DoPumpStandBy('1');
                                                   }));
            }
        }

        // override SPump
        public override List<DispItem> GetDispItem() {
            // Returns null when there is no monitor reply yet, or when it is too short for its
            // model's fields, so no partial list is shown.
            if(ReplyMsg == null)
                return null;

            List<DispItem> items = null;

            // Each model has its own field layout. Every status character goes to Char2Str
            // together with a '|'-separated label list, and numbers use the same offsets and
            // scales as RecvDone.
            if(PumpType == EN_PUMPTYPE.CSP120 && ReplyMsg.Length > 43) {      // 短い応答では項目を出さない
                items = new List<DispItem> {
                    new DispItem("PumpType", "CSP120")
                    , new DispItem("SoftVersion", PumpSoftVer)
                    , new DispItem("PumpID", PumpItem.PumpID)
                    , new DispItem("輸液状態", Char2Str(ReplyMsg[13],
                                  "輸液停止状態|輸液開始状態|早送り状態|輸液開始中の早送り状態"))
                    , new DispItem("警報状態", Char2Str(ReplyMsg[14],
                                  "警報なし|警報あり(高優先度)|警報あり(中優先度)"))
                    , new DispItem("シリンジサイズ状態", Char2Str(ReplyMsg[15],
                                  "シリンジサイズ未検出|シリンジサイズ10mL|検出シリンジサイズ20mL検出|シリンジサイズ30mL検出||シリンジサイズ50mL検出"))
                    , new DispItem("クラッチ状態", Char2Str(ReplyMsg[16],
                                  "|シリンジ内筒未検出|シリンジ内筒検出|クラッチ開き検出"))
                    , new DispItem("閉塞状態", Char2Str(ReplyMsg[17],
                                  "閉塞未検出|閉塞モニターランプ1個点灯|閉塞モニターランプ2個点灯|閉塞モニターランプ3個点灯|閉塞モニターランプ4個点灯|閉塞検出"))
                    , new DispItem("薬液残量状態", Char2Str(ReplyMsg[18],
                                  "薬液残量なし|薬液残量が最低薬液残量|薬液残量なしの6,30,60分前|薬液残量あり"))
                    , new DispItem("操作忘れ状態", Char2Str(ReplyMsg[19],
                                  "操作忘れ未発生|操作忘れ発生"))
                    , new DispItem("流量", Str2DblStr(0.0001, ReplyMsg, 20, 8))
                    , new DispItem("積算量", Str2DblStr(0.0001, ReplyMsg, 28, 8))
                    , new DispItem("使用シリンジメーカー", Char2Str(ReplyMsg[36],
                                  "未使用(プレフィルドシリンジ使用)|テルモ||ジェイ・エム・エス|トップ|ニプロ|日本ベクトン・デッキンソン|ビーブラウン・エースクラップ|日本シャーウッド"))
                    , new DispItem("使用プレフィルドシリンジ", Char2Str(ReplyMsg[37],
                                  "未使用|1%ディプリバン注キット|イノバン・ドブポン注シリンジ"))
                    , new DispItem("閉塞検出圧レベル設定値", Char2Str(ReplyMsg[38],
                                  "|L(40±20kPa)|M(70±25kPa)|H(100±30kPa)|A(自動)"))
                    , new DispItem("薬液残量警報タイミング設定値", Char2Str(ReplyMsg[39],
                                  "|6分前|30分前|60分前||||||オフ"))
                    , new DispItem("バッテリー容量", ReplyMsg.Substring(40, 3))
                    , new DispItem("キーロック状態", Char2Str(ReplyMsg[43],
                                  "キーロック オフ|キーロック オン|外部コントロールロック オン"))
                };
            } else if(PumpType == EN_PUMPTYPE.CSP110 && ReplyMsg.Length > 35) {
                // CSP110 layout: after the 5-digit flow and the 4-digit total come the syringe,
                // prefill, pressure and alarm codes, then a 3-character battery field at offset
                // 33.
                items = new List<DispItem> {
                    new DispItem("PumpType", "CSP110")
                    , new DispItem("SoftVersion", PumpSoftVer)
                    , new DispItem("PumpID", PumpItem.PumpID)
                    , new DispItem("輸液状態", Char2Str(ReplyMsg[13],
                                  "輸液停止状態|輸液開始状態|早送り状態|輸液開始中の早送り状態"))
                    , new DispItem("警報状態", Char2Str(ReplyMsg[14],
                                  "警報なし|警報あり(高優先度)|警報あり(中優先度)"))
                    , new DispItem("シリンジサイズ状態", Char2Str(ReplyMsg[15],
                                  "シリンジサイズ未検出|シリンジサイズ10mL検出|シリンジサイズ20mL検出|シリンジサイズ30mL検出||シリンジサイズ50mL検出"))
                    , new DispItem("クラッチ状態", Char2Str(ReplyMsg[16],
                                  "|シリンジ内筒未検出|シリンジ内筒検出|クラッチ開き検出"))
                    , new DispItem("閉塞状態", Char2Str(ReplyMsg[17],
                                  "閉塞未検出|摺動抵抗検出|||閉塞検出"))
                    , new DispItem("薬液残量状態", Char2Str(ReplyMsg[18],
                                  "薬液残量なし|薬液残量が最低薬液残量|薬液残量なしの6,30,60分前|薬液残量あり"))
                    , new DispItem("操作忘れ状態", Char2Str(ReplyMsg[19],
                                  "操作忘れ未発生|操作忘れ発生"))
                    , new DispItem("流量", Str2DblStr(0.1, ReplyMsg, 20, 5))
                    , new DispItem("積算量", Str2DblStr(0.1, ReplyMsg, 25, 4))
                    , new DispItem("使用シリンジメーカー", Char2Str(ReplyMsg[29],
                                  "未使用(プレフィルドシリンジ使用)|テルモ||ジェイ・エム・エス|トップ|ニプロ|日本ベクトン・デッキンソン|ビーブラウン・エースクラップ|日本シャーウッド"))
                    , new DispItem("使用プレフィルドシリンジ", Char2Str(ReplyMsg[30],
                                  "未使用|1%ディプリバン注キット|イノバン・ドブポン注シリンジ"))
                    , new DispItem("閉塞検出圧レベル設定値", Char2Str(ReplyMsg[31],
                                  "|L(40±20kPa)|M(70±25kPa)|H(100±30kPa)|A(自動)"))
                    , new DispItem("薬液残量警報タイミング設定値", Char2Str(ReplyMsg[32],
                                  "|6分前|30分前|60分前"))
                    , new DispItem("バッテリー容量", ReplyMsg.Substring(33, 3))
                };
            } else if(PumpType == EN_PUMPTYPE.CSP100 && ReplyMsg.Length > 26) {      // 昔のポンプ
                // CSP100 layout: flow and total come first, at offsets 6 and 11, then the status
                // codes from offset 15. The battery is a single code rather than three characters.
                items = new List<DispItem> {
                    new DispItem("PumpType", "CSP100")
                    , new DispItem("SoftVersion", PumpSoftVer)
                    , new DispItem("PumpID", PumpItem.PumpID)
                    , new DispItem("流量", Str2DblStr(0.1, ReplyMsg, 6, 5))
                    , new DispItem("積算量", Str2DblStr(0.1, ReplyMsg, 11, 4))
                    , new DispItem("輸液状態", Char2Str(ReplyMsg[15],
                                  "輸液停止状態|輸液開始状態|早送り状態|輸液開始中の早送り状態"))
                    , new DispItem("警報状態", Char2Str(ReplyMsg[16],
                                  "警報なし|警報あり(連続音)|警報あり(断続音)"))
                    , new DispItem("シリンジサイズ状態", Char2Str(ReplyMsg[17],
                                  "シリンジサイズ未検出|シリンジサイズ10mL|検出シリンジサイズ20mL検出|シリンジサイズ30mL検出||シリンジサイズ50mL検出"))
                    , new DispItem("クラッチ状態", Char2Str(ReplyMsg[18],
                                  "|シリンジ内筒未検出|シリンジ内筒検出|クラッチ開き検出"))
                    , new DispItem("閉塞状態", Char2Str(ReplyMsg[19],
                                  "閉塞未検出|閉塞検出"))
                    , new DispItem("薬液残量状態", Char2Str(ReplyMsg[20],
                                  "薬液残量なし|薬液残量が最低薬液残量|薬液残量なしの6,30,60分前|薬液残量あり"))
                    , new DispItem("操作忘れ状態", Char2Str(ReplyMsg[21],
                                  "操作忘れ未発生|操作忘れ発生"))
                    , new DispItem("バッテリー容量", Char2Str(ReplyMsg[22],
                                  "バッテリー未装着|バッテリ残量ランプ赤1個|バッテリ残量ランプ緑1個|バッテリ残量ランプ緑2個|バッテリ残量ランプ緑3個"))
                    , new DispItem("使用シリンジメーカー", Char2Str(ReplyMsg[23],
                                    "未使用(プレフィルドシリンジ使用)|テルモ|ニプロ従来品|ジェイ・エム・エス|トップ|ニプロ新形状品|日本ベクトン・デッキンソン|ビーブラウン・エースクラップ|日本シャーウッド"))
                    , new DispItem("使用プレフィルドシリンジ", Char2Str(ReplyMsg[24],
                                  "未使用|1%ディプリバン注キット|イノバン・ドブポン注シリンジ"))
                    , new DispItem("閉塞検出圧レベル設定値", Char2Str(ReplyMsg[25],
                                  "|L(40±20kPa)|M(70±25kPa)|H(100±30kPa)"))
                    , new DispItem("薬液残量警報タイミング設定値", Char2Str(ReplyMsg[26],
                                  "|6分前|30分前|60分前"))
                };
            }
            return items;
        }
    }
}
