/*
 * Acts as the base window for one infusion pump. CheckPumpType turns a comma-separated
 * configuration line into a model-specific subclass. That subclass then feeds each reading into
 * SetPumpStatFlowAccum, or into SetTciStatus while in TCI mode. These methods update the shared
 * PumpItem and forward rate, bolus and concentration records through the static Wpc connection. A
 * record is resent only when it differs from a cached last value (fPrevFlow, fPrevCt, preFlow),
 * and the numeric order of EN_PSTAT decides which readings count as running or bolus.
 * IsAgentSelectByCode and IsSetMessage keep code-driven changes from being overwritten by
 * combo-box events or routine status text.
 */
using PpcCtrls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace USP
{
    /// <summary>
    /// Window base class for every pump model. Open, OnTimer, Init, Disconnected, GetDispItem,
    /// GetRecvMessage and the button handlers are virtual; the base versions do nothing or return
    /// placeholders.
    /// </summary>
    public class SPump : Window, INotifyPropertyChanged
    {
        #region --- 初期設定 ---
        public static MainWindow MainWin = null;
        /// <summary>
        /// Every send method below calls Wpc without a null check, so it must be assigned before
        /// any pump starts reporting.
        /// </summary>
        public static WpfPpcCtrl Wpc = null;

        static Random rand = null;

        /// <summary>
        /// GetRandom needs this to have run first. A fixed seed makes the sequence repeat from run
        /// to run.
        /// </summary>
        public static void InitRand(int seed)
        {
            rand = new Random(seed);
        }
        public static int GetRandom()
        {
            // Returns 0 to 999, because the upper bound of Random.Next is exclusive.
            return rand.Next(0, 1000);
        }
        /// <summary>
        /// Shared by all pumps. GetPatientInfo fills it from the patient text file, and
        /// SendPumpInfoButton_Click overwrites weight and age with positive values entered in the
        /// dialog.
        /// </summary>
        public static PatientInfo PtInfo { get; set; } = new PatientInfo { ID = "", Name = "" };       // 体重未入力時に使用するpaperChartファイルから取得した情報
        #endregion

        /// <summary>
        /// Created in the constructor with a back-reference to this window, so bindings have an
        /// object before the first reading arrives.
        /// </summary>
        public PumpInfo PumpItem { get; private set; }
        public EN_PSTAT PumpStat { get { return PumpItem.PumpStat;  } }     
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        /// <summary>
        /// Set true just before code changes the agent. AgentCbx_SelectionChanged then ignores the
        /// one selection event that follows instead of calling SetNewAgent again.
        /// </summary>
        public volatile bool IsAgentSelectByCode = false;

        #region --- バインドフィールド ---
        /// <summary>
        /// The second comma field of the configuration line. It is matched by exact string against
        /// AgentList names and against combo-box item text.
        /// </summary>
        public string DefaultAgent;
        private PpcAgent admAgent;
        public PpcAgent AdmAgent { 
            get { return admAgent; }
            set { admAgent = value; NotifyPropertyChanged("AdmAgent"); }
        }
        public string DlgMessage { get; set; }

        private int pumpAge;
        public int PumpAge {
            get { return pumpAge; }
            set { pumpAge = value; NotifyPropertyChanged("PumpAge"); }
        }
        private double pumpWeight = 0;
        public double PumpWeight {
            get { return pumpWeight; }
            // IsPumpInfoExist is derived from the weight, so it is notified here as well.
            set { pumpWeight = value; NotifyPropertyChanged("PumpWeight"); NotifyPropertyChanged("IsPumpInfoExist"); }
        }

        // 入力BOXからの入力を行っているかどうかのフラグ（入力中は他の変更でフロー変更されないようにする）
        private bool isInputData = false;
        /// <summary>
        /// Set by the KeyUp handlers while the user types a rate or dose. Cleared by SetAgentFlow
        /// when the pump's own rate changes. While it is true, SetPumpStatFlowAccum leaves CFlow
        /// alone.
        /// </summary>
        public bool IsInputData
        {
            get { return isInputData; }
            set { isInputData = value; NotifyPropertyChanged("IsInputData"); }
        }
        /// <summary>
        /// True only for a weight above 0; a weight of 0 or below counts as no patient data.
        /// </summary>
        public bool IsPumpInfoExist { get { return pumpWeight > 0; } }
        private string pumpTciInfo;
        public string PumpTciInfo {
            get { return pumpTciInfo; }
            set { pumpTciInfo = value; NotifyPropertyChanged("PumpTciInfo"); } 
        }
        #endregion

        #region --- 各シリアル機器のデフォルト値 (private/protected) ---
        protected PumpComPort pumpCom;
        /// <summary>
        /// Holds the whole upper-cased port field, such as "COM3:CH0", whereas PumpItem.PortName
        /// gets only the part before the first colon.
        /// </summary>
        protected string PortParam;

        // ポンプダイアログフィールド
        protected PumpInformation PumpInfoDlg = null;

        #region --- 流量とBolus値の積算除去用フィールド ---
        /// <summary>
        /// Last rate sent by SetAgentFlow. It starts at 0, so a pump that first reports zero flow
        /// sends nothing.
        /// </summary>
        double fPrevFlow;
        #endregion


        #region --- TCI継続mode用フィールド ---
        /// <summary>
        /// With more than two comma-separated fields this is parsed as a complete agent definition;
        /// otherwise it is looked up by name in AgentList.
        /// </summary>
        public static string TciAgentName = "0106?ﾃﾞｨﾌﾟﾘﾊﾞﾝ1%,500,50,mg/hr,1";
        /// <summary>
        /// Seconds per mean-flow window once the TCI ramp is over; it also caps the shorter ramp
        /// windows.
        /// </summary>
        public static int TciAverage = 300;
        /// <summary>
        /// Indexes 0 to 3 carry flow, Ct, Cp and Ce in SetTciMeanFlow. Index 1 is also used as the
        /// agent name for the Ct administration record.
        /// </summary>
        public static string[] TciParamName = { "Vdip", "CTdip", "CBdip", "CEdip" };

        /// <summary>
        /// preTime, preAccum and preFlow mark the start of the current averaging window and the
        /// last mean sent. nTciStep counts closed windows and picks the next window length.
        /// isTciFinalized lets the closing zero-flow record go out once.
        /// </summary>
        DateTime preTime;
        double preFlow, preAccum;
        double fPrevCt;
        int nTciStep = 0;
        bool isTciFinalized = false;
        #endregion
        #endregion

        #region --- Constructer ---
        static SPump()
        {
        }

        public SPump()
        {
            PumpItem = new PumpInfo()
            {
                PumpStatStr = "----", PumpFlow = 0, PumpAccum = 0, PumpClass = this
            };
        }
        /// <summary>
        /// Cancelling the close and hiding keeps this instance usable, so it can be shown again
        /// with its state intact.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;                                     // ウィンドウクローズキャンセル
        }
        #endregion

        #region --- Checking & Creating Serial-IO instance ---
        /// <summary>
        /// Example: "COM3:CH0, AgentX, CSP:2" gives pstr "COM3:CH0" and mstr "CSP:2". The result is
        /// a CSPump with CmdMode 2, PortType COMPORT, PortParam "COM3:CH0", DefaultAgent "AgentX"
        /// and PortName "COM3". A line with fewer than three fields, or an unknown model on a COM
        /// port, returns null.
        /// </summary>
        public static SPump CheckPumpType(string str)
        {
            // A limit of 3 means any further commas stay inside the model field.
            string[] sa = str.Split(new[] { ',' }, 3);   // 出力ポート，薬剤名で分割
            string pstr = sa[0].Trim().ToUpper();        // ポート名のみで，ポート番号を含む
            string mstr = (sa.Length > 2) ? sa[2].Trim().ToUpper() : "";   // 機種名が格納され，正規化

            // ポートが":CH*"という拡張を持っているときは、前半部分を切出し（:COM3:CH0 などの場合）
            string[] psa = pstr.Split(':');

            SPump pump = null;
            // Both branches require a model field; a port that starts with neither COM nor TCP
            // leaves pump null.
            if (pstr.StartsWith("COM") && sa.Length > 2)
            {
                if (mstr.StartsWith("TE"))
                {
                    pump = new TEPump();
                }
                else if (mstr.StartsWith("CSP"))
                {
                    var csp = new CSPump();
                    string[] akiLink = mstr.Split(':');
                    // "CSP:EX…" selects 9999 and "CSP:2" selects 2. A suffix that is not a number
                    // gives 0, because int.TryParse writes 0 on failure. No suffix also gives 0.
                    if (akiLink.Length > 1)
                    {
                        if (akiLink[1].StartsWith("EX"))
                            csp.CmdMode = 9999;
                        else
                            int.TryParse(akiLink[1], out csp.CmdMode);
                    }
                    else
                        csp.CmdMode = 0;
                    pump = csp;
                }
                else if (mstr.StartsWith("JMS"))
                {
                    string[] option = mstr.Split(':');
                    // The text after the first colon of the model, if any, is handed to the
                    // JMSPump constructor.
                    pump = new JMSPump( option.Length > 1 ? option[1] : null );
                }
                else if (mstr.StartsWith("TSS"))
                {
                    pump = new TSSPump();
                }
                else
                {
                    // Returning here skips the shared assignments below.
                    return null;        // TE，CSP，以外の機種名の場合
                }
                pump.PumpItem.PortType = EN_PORTTYPE.COMPORT;
            }else if (pstr.StartsWith("TCP") && sa.Length > 2) {
                TSSPump pump2 = new TSSPump();
                if (psa.Length > 1)
                {
                    if (psa[1].StartsWith("CH"))
                        pump2.CH = psa[1];
                    else
                        pump2.ClientIP = psa[1];
                }
                pump2.SetPumpID(mstr);
                pump = pump2;
                pump.PumpItem.PortType = EN_PORTTYPE.TCPPORT;
            }

            if (pump != null)
            {
                pump.PortParam = pstr;
                pump.DefaultAgent = sa[1].Trim();
                pump.PumpItem.PortName = psa[0];
            }
            return pump;
        }
        #endregion

        #region --- 抽象メソッド（派生クラスで継承する） ---
        public virtual bool Open() { return true; }
        public virtual void OnTimer() { }
        public virtual void Init() { }
        public virtual void Disconnected() { }
        public virtual List<DispItem> GetDispItem() { return null; }
        public virtual string GetRecvMessage() { return "---"; }
        #endregion

        #region --- Agentリストの作成とコンボボックスの表示内容作成 ---
        /// <summary>
        /// Static and shared by all pumps. MakePumpInfo and SetTciAgent search AgentList, so it
        /// must be loaded before they run.
        /// </summary>
        public static List<PpcAgent> AgentList;
        public static List<SPump> PumpList;


        /// <summary>
        /// マスタ薬剤連動起動で選択する薬剤を、PpcAgent凡例により設定
        /// </summary>
        protected bool SetDefaultAgent(ComboBox cbx)
        {
            // An existing selection wins: the default is applied only when nothing is selected
            // yet.
            if (cbx.SelectedIndex >= 0)
                return false;


            if (!string.IsNullOrEmpty(DefaultAgent) && cbx.Items.Count > 0)
            {
                for (int i = 0; i < cbx.Items.Count; i++)
                {
                    // Items are compared by ToString, so an item's text must equal the agent name
                    // exactly.
                    if (DefaultAgent == cbx.Items[i].ToString())
                    {
                        cbx.SelectedIndex = i;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 薬剤名(このソフト，ポンプ共通．比較用)によって，コンボボックスの初期値を設定
        /// </summary>
        public bool SetCbxListAgent(ComboBox cbx, string agent)
        {
            // Unlike SetDefaultAgent, this replaces an existing selection. The selection is set
            // through the Dispatcher, and because Invoke is synchronous, the captured loop index
            // still holds the matching position.
            if (!string.IsNullOrEmpty(agent) && cbx.Items.Count > 0)
            {
                for (int i = 0; i < cbx.Items.Count; i++)
                {
                    if (agent == cbx.Items[i].ToString())
                    {
                        this.Dispatcher.Invoke(() => { return cbx.SelectedIndex = i; }); 
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        public PumpInfo MakePumpInfo()
        {
            // A match causes a code-driven selection, so the flag is raised before SetNewAgent.
            // When nothing matches, the user is told, AdmAgent stays as it was, and the pump item
            // is still returned.
            PpcAgent pa = AgentList.Find(x => x.AgentName.Equals(DefaultAgent));
            if (pa != null)
            {
                IsAgentSelectByCode = true;
                SetNewAgent(pa);
                Trace.WriteLine("MakePumpInfo is called. Agent:" + pa.AgentName);
            }
            else
            {
                MessageBox.Show(DefaultAgent + " は，薬剤リストに存在しない薬剤です．\r\n" +
                    "正しい薬剤を選択してください", "薬剤エラー", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            // Flow and accumulated volume start from zero for every pump item handed out.
            PumpItem.PumpFlow = PumpItem.PumpAccum = 0;
            NotifyPropertyChanged("PumpItem");

            return PumpItem;
        }

        public void SetPumpType(EN_PUMPTYPE ptype, string str, string id=null)
        {
            PumpItem.PumpType = ptype;
            PumpItem.PumpTypeStr = str;
            PumpItem.PumpID = id;
        }

        /// <summary>
        /// ポンプからの流量とボーラスを使ってポンプ状態，流量を設定
        /// </summary>
        public void SetPumpStatFlowAccumTci(EN_PSTAT pstat, double flow, double accum)
        {
            // TCI path: the status, rate and accumulated volume are stored, but no rate record is
            // sent, because SetTciMeanFlow sends averaged values instead. Each field is written
            // only when it differs.
            if (PumpItem.PumpStat != pstat)
            {
                PumpItem.PumpStat = pstat;
            }
            // Only states above STOP (INJECT and higher) keep the reported flow; every other state
            // shows 0.
            double f = pstat > EN_PSTAT.STOP ? flow : 0;
            if (PumpItem.PumpFlow != f)
            {
                PumpItem.PumpFlow = f;
            }
            if (PumpItem.PumpAccum != accum)
            {
                PumpItem.PumpAccum = accum;
            }
            SetPumpStatus(pstat);
        }
        public void SetPumpStatFlowAccum(EN_PSTAT pstat, double flow, double accum)
        {
            // Rate and volume are updated only below HOB. During HOB, HFB or PRIMING they are
            // frozen, so PumpAccum still holds the total from before the bolus. PumpStat is read
            // here before the assignment at the end of the method, so it still holds the previous
            // state.
            if (pstat < EN_PSTAT.HOB)
            {
                // Leaving any state at or above HOB, PRIMING included, ends a bolus. Example:
                // PumpAccum held 12.0 when the bolus began and the pump now reports 12.8, so d =
                // 0.8 is sent as a 'B' record and shown for 2 seconds.
                if (PumpStat >= EN_PSTAT.HOB)
                {
                    // Flowは「Bolus前の値」にして積算bolus量を計算
                    SetAgentFlow(0);
                    double d = accum - PumpItem.PumpAccum;
                    if (d > 0)
                    {
                        Wpc.SendAdministration(AdmAgent, d, 'B', DateTime.Now);
                    }
                    SetInfoMessage("ボーラス投与量: " + d.ToString(), 2000);
                }

                SetAgentFlow(pstat > EN_PSTAT.STOP ? flow : 0);
                // CFlow holds the confirmed rate; it is not replaced while the user is editing.
                if (!IsInputData && PumpItem.CFlow != flow) 
                { 
                    // CFlowを確定前に変更してはならない
                    PumpItem.CFlow = flow; 
                    PumpItem.NotifyPropertyChanged("CFlow");
                } 
                if (PumpItem.PumpAccum != accum)
                {
                    PumpItem.PumpAccum = accum;
                }
            }
            // The status is stored for every state, including bolus and priming, where rate and
            // volume were left unchanged.
            PumpItem.PumpStat = pstat;

            SetPumpStatus(pstat);
        }

        private void SetAgentFlow(double f)
        {
            // Repeated readings at the same rate send nothing.
            if (fPrevFlow == f) return;
            PumpItem.PumpFlow = fPrevFlow = f;         // 表示はすべて変更
            // A rate change from the pump ends any edit in progress, so later readings may update
            // CFlow again.
            IsInputData = false;
            // fPrevFlow is updated even without an agent, so choosing an agent later sends no rate
            // until the rate changes.
            if (AdmAgent != null)
            {
                Wpc.SendAdministration(AdmAgent, f, 'P', DateTime.Now);
            }
        }
        // TCI continuous
        public void InitTciFlow()
        {
            // Runs once per TCI start (STOP to INJECT in SetTciStatus). It opens a new averaging
            // window at the current time with zero volume and resets the step count and the
            // closing flag.
            SetInfoMessage("TCI が開始されました", 2000);
            Trace.WriteLine("## TCI is Started for debug.");
            preTime = DateTime.Now;

            preFlow = preAccum = 0;
            nTciStep = 0;
            isTciFinalized = false;
        }
        public void SetTciMeanFlow(double flow, double accum, double Ct, double Cp, double Ce)
        {
            DateTime now = DateTime.Now;
            // Window lengths are 60, 120, 180, then TciAverage seconds, each capped at TciAverage.
            // With 300 this gives 60, 120, 180, 300, 300 and so on; with 100 it gives 60, 100,
            // 100, 100.
            int nWait = (nTciStep == 0) ? 60 : ((nTciStep == 1) ? 120 : ((nTciStep == 2) ? 180 : TciAverage));
            if (nWait > TciAverage)
                nWait = TciAverage;

            // Whole seconds since the current window opened.
            int nSec = (int)Math.Round((now - preTime).TotalSeconds);

            // PCAポンプと共通仕様化のため、SCH.TCIに乗せる量は直近のAGENTを使わず、TCI用Agentを作り送る
            // 薬剤が切り替わったらこのフィールドも変更する必要がある callback用 
            Action sendMeanFlow = () => {
                // Mean rate per hour over the window. Example: accum rising from 2.0 to 2.5 in 180
                // s gives 3600 × 0.5 / 180 = 10.00. It is sent only if it changed, and it is
                // stamped with the window's start time. The window then moves to now.
                var f = Math.Round(3600d * (accum - preAccum) / nSec, 2);
                if (preFlow != f)
                {
                    Wpc.SendAdministration(AdmAgent, f, 'P', preTime);
                }
                preFlow = f;
                preAccum = accum;
                // 時刻を更新
                preTime = now;
            };
           
            // dip関連は既存のままの流量送出を利用する。
            // 薬剤名Vdipを作りそれで送る。
            Wpc.SendNumData(new PpcNumData[] {
                new PpcNumData(TciParamName[0], 3122u, flow, 0),
                new PpcNumData(TciParamName[1], 2163u, Ct, 0),
                new PpcNumData(TciParamName[2], 2163u, Cp, 0),
                new PpcNumData(TciParamName[3], 2163u, Ce, 0)
            }, now);

            // CtがあらたにたったAgentを　CTdip={平均dose}で送る.これは投与量の設定のみで追加の時刻は不要。停止時は0
            double d = PumpStat > EN_PSTAT.STOP ? Ct : 0;
            
            // A new target Ct (or stopping) sends a CTdip administration. After step 0 it also
            // closes the current window early, so the mean rate is split at the change. It returns
            // without advancing nTciStep.
            if (fPrevCt != d)
            {
                fPrevCt = d;                      // d==0はセットする
                var ct_agent = new PpcAgent(TciParamName[1]); // CTdipに戻す
                Wpc.SendAdministration(ct_agent, d, 'P', now);

                if (nTciStep > 0) sendMeanFlow();       // 流量更新時 it's Step0...
                return;
            }

            // A normal window close advances the step, which lengthens the next window until
            // TciAverage is reached.
            if (nSec >= nWait)      // nTciStep==0:60秒　==1:120秒 ==2:180秒 Step2以降▲180秒毎に投与量の平均値送出(TF-700.TF-833はUPP通信は3分周期)
            {
                sendMeanFlow();

                nTciStep++;
                return;
            }

            // After Ct reaches 0 and at least four windows have closed, a single zero-rate record
            // is sent and the window and steps restart. isTciFinalized stays true until
            // InitTciFlow runs again.
            if (Ct == 0 && nTciStep > 3 && !isTciFinalized)
            {
                // 投与量0.0送出：1回だけflow=0を送る。
                isTciFinalized = true;

                // 最後の投与量1回だけ流量0で送出する
                Wpc.SendAdministration(AdmAgent, 0, 'P', now);

                // TCIデータの送出時刻リセット
                preFlow = 0;
                preAccum = accum;
                preTime = now;
                nTciStep = 0;
                return;
            }
        }
        /// <summary>
        /// isPreTciMode marks that the TCI agent has been set for this TCI session. isTciStart
        /// marks that averaging has begun. EndTciMode clears both.
        /// </summary>
        private bool isPreTciMode;
        private bool isTciStart;
        /// <summary>
        /// TCI モード中の状態：TCI 薬剤の設定，開始時の初期化，平均流量，ポンプ状態，濃度表示
        /// </summary>
        public void SetTciStatus(ComboBox agentCbx, EN_PSTAT pstat, double flow, double accum, double Ct, double Cp, double Ce)
        {
            // The agent is set up once per TCI session. SetTciAgent raises IsAgentSelectByCode,
            // and that flag absorbs the selection event the combo-box change below triggers.
            if (!isPreTciMode)
            {
                isPreTciMode = true;
                SetTciAgent(true);
                SetCbxListAgent(agentCbx, AdmAgent.AgentName);
            }
            // PumpStat still holds the previous state here, because SetPumpStatFlowAccumTci
            // updates it afterwards. This condition therefore catches the STOP to INJECT
            // transition.
            if (PumpStat == EN_PSTAT.STOP && pstat == EN_PSTAT.INJECT && !isTciStart)
            {
                isTciStart = true;
                InitTciFlow();
            }
            if (isTciStart)
            {
                SetTciMeanFlow(flow, accum, Ct, Cp, Ce);
            }
            SetPumpStatFlowAccumTci(pstat, flow, accum);
            PumpTciInfo = string.Format(UspConst.TCI_PAR_FMT, Ct, Cp, Ce);
        }
        /// <summary>
        /// TCI モードを抜けたとき
        /// </summary>
        public void EndTciMode()
        {
            // Does nothing unless TCI mode was entered. The TCI agent stays selected; only the
            // unit name and TCI text are reset.
            if (isPreTciMode)
            {
                isPreTciMode = false;
                isTciStart = false;
                SetTciAgent(false);
            }
        }
        /// <summary>
        /// TCI: AgentName Samples 
        /// </summary>
        /// <param name="isSetAgent"></param>
        public void SetTciAgent(bool isSetAgent)
        {
            if (isSetAgent)
            {
                // A null TciAgentName fails the length test and falls through to the list lookup.
                // If no agent is found, a built-in definition is used, so AdmAgent is never left
                // null here.
                PpcAgent pa = (TciAgentName?.Split(',').Length > 2) ?
                    new PpcAgent(TciAgentName) :
                    AgentList.Find(x => x.AgentName.Equals(TciAgentName));

                if (pa == null)
                    pa = new PpcAgent("0106?ﾃﾞｨﾌﾟﾘﾊﾞﾝ1%,500,50,mg/hr,1");

                IsAgentSelectByCode = true;
                SetNewAgent(pa);
            }
            else
            {
                PumpItem.UnitName = (AdmAgent != null) ? AdmAgent.AgentUnitName : "";
                PumpTciInfo = "";
            }
        }
        volatile bool IsSetMessage = false;
        /// <summary>
        /// Shows the text and blocks SetPumpStatus from replacing it for nTime ms (60 seconds when
        /// 0 is passed). Once the delay ends, the text stays until the next status update replaces
        /// it.
        /// </summary>
        public async void SetInfoMessage(string newMsg, int nTime=0)
        {
            DlgMessage = newMsg;
            NotifyPropertyChanged("DlgMessage");
            if (nTime == 0) nTime = 60 * 1000;
            IsSetMessage = true;
            await System.Threading.Tasks.Task.Delay(nTime);
            IsSetMessage = false;
        }

        public void SetPumpStatus(EN_PSTAT stat)
        {
            string msg;
            // A status change arriving while an info message is active is dropped, not queued.
            if (IsSetMessage) return;
            switch (stat)
            {
                case EN_PSTAT.NOPORT: msg = "ポートをオープンすることができません"; break;
                case EN_PSTAT.PORTOPEN: msg = "通信待機中です"; break; 
                case EN_PSTAT.STOP: msg = "ポンプは停止中です"; break;
                case EN_PSTAT.INJECT: msg = "ポンプは動作中です"; break;
                case EN_PSTAT.FASTFWD: msg = "早送り中です"; break;
                case EN_PSTAT.HOB: msg = "Hands On Bolus中です"; break;
                case EN_PSTAT.HFB: msg = "Hands Free Bolus中です"; break;
                case EN_PSTAT.PRIMING: msg = "プライミング中です．積算量は計算されません"; break;
                // DETECT and any unlisted state show empty text.
                default: msg = ""; break;
            }
            // Readings may arrive off the UI thread, so the bound text is set through the
            // Dispatcher.
            this.Dispatcher.Invoke(() =>
            {
                DlgMessage = msg;
                NotifyPropertyChanged("DlgMessage");
            });
        }
        #region --- ContextMenu for clicking (right high position) in the Pump Dialog ---
        protected MenuItem makeMenuItem(string hdr, RoutedEventHandler handler)
        {
            MenuItem mi = new MenuItem() { Header = hdr };
            mi.Click += handler;
            return mi;
        }
        protected MenuItem makeMenuItem(string hdr, bool b, RoutedEventHandler handler)
        {
            MenuItem mi = new MenuItem() { Header = hdr, IsEnabled = b };
            mi.Click += handler;
            return mi;
        }
        protected MenuItem makeChkMenuItem(string hdr, bool b, RoutedEventHandler handler)
        {
            MenuItem mi = new MenuItem() { Header = hdr, IsChecked = b };
            mi.Click += handler;
            return mi;
        }

        public virtual ContextMenu MakePumpContextMenu()
        {

            // The menu is rebuilt on each call, so headers and checks reflect the current Topmost
            // and PumpStat.
            var cm = new ContextMenu()
            {
                Items = {
                    makeChkMenuItem("常に前面に表示(_T)", Topmost, (o, e)=>{ Topmost = !Topmost; Show(); }),
                    new Separator(),
                    makeMenuItem("ポンプ情報表示(_I)", (o, e)=>{ ShowPumpInformation(); }),
                    makeMenuItem("通信メッセージ(_C)", (o, e)=>{
                        if (string.IsNullOrEmpty(GetRecvMessage()))
                        {
                            MessageBox.Show("メッセージが受信されていません", "メッセージエラー", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                        else
                        {
                            // string.Copy gives the dialog its own string instance of the last
                            // received text.
                            var rm = new RecvMessageDlg(string.Copy(GetRecvMessage()));
                            rm.Show();
                        }
                    })
                }
            };
            var mi = new MenuItem()
            {
                Header = (PumpStat == EN_PSTAT.NOPORT) ? "モニター開始(_M)" : "モニター停止(_M)"
            };
            // Without a port, the item opens it. Otherwise it disconnects, asking for confirmation
            // only when the state is above STOP.
            mi.Click += (o, e) => {
                if (PumpStat == EN_PSTAT.NOPORT)
                {
                    Open();
                }
                else
                {
                    if (PumpStat > EN_PSTAT.STOP  && MessageBox.Show("ポンプは動作中ですが，モニターを停止しますか",
                        "停止確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;
                    Disconnected();
                }
            };
            cm.Items.Add(mi);

            return cm;
        }
        #endregion

        public virtual void ShowPumpInformation()
        {
            // The dialog is created once and reused. Its items are refreshed from GetDispItem on
            // every show, and the base version returns null.
            if (PumpInfoDlg == null)
            {
                PumpInfoDlg = new PumpInformation(this);
            }
            PumpInfoDlg.SetPumpInfo(GetDispItem());
            PumpInfoDlg.Show();
        }
        #region --- ボタンの処理（派生クラスで変更を行う） ---
        /// <summary>
        /// ポンプ情報を非表示に
        /// </summary>
        protected virtual void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
        /// <summary>
        /// ここでの--AdmAgent--はDefaultは選択された薬剤によって変化
        /// </summary>
        protected virtual void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // AdmAgent must be set. The recalculated agent is copied into PumpItem, values are
            // recomputed from the confirmed CFlow, and the current rate is resent under the
            // updated agent.
            AdmAgent.RecalcAgent();
            PumpItem.AgentName = AdmAgent.AgentName;
            PumpItem.AgentDose = AdmAgent.AgentDose;
            PumpItem.AgentVolume = AdmAgent.AgentVolume;
            PumpItem.UnitName = AdmAgent.AgentUnitName;
            PumpItem.CalcFromFlow(PumpItem.CFlow);

            Wpc.SendAdministration(AdmAgent, PumpItem.PumpFlow, 'P', System.DateTime.Now);
            SetInfoMessage("薬剤情報を更新しました");
        }

        /// <summary>
        /// 薬剤をコンボボックスで変更した場合（TE，CSP，COMボーラス無しポンプ）
        /// </summary>
        public void SetNewAgent(PpcAgent pa)
        {
            // AdmAgent becomes a new instance built from pa, not pa itself. No rate record is sent
            // here; the next rate change or the update button sends one.
            AdmAgent = new PpcAgent(pa);
            PumpItem.AgentName = AdmAgent.AgentName;
            PumpItem.AgentDose = AdmAgent.AgentDose;
            PumpItem.AgentVolume = AdmAgent.AgentVolume;
            PumpItem.UnitName = AdmAgent.AgentUnitName;
            PumpItem.CalcFromFlow(PumpItem.CFlow);

            SetInfoMessage(AdmAgent.AgentName+" を選択しました", 1000);
        }
        /// <summary>
        /// 派生クラスでオーバーライドする．変更用Agentはここでのみ変更可能
        /// </summary>
        protected virtual void AgentCbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Consumes exactly one code-driven selection event.
            if (IsAgentSelectByCode)
            {
                IsAgentSelectByCode = false;
                return;
            }
            ComboBox cbx=(ComboBox)sender;

            if (cbx.SelectedItem is PpcAgent pa)
                SetNewAgent(pa);
            else
                MessageBox.Show("薬剤選択エラー");
        }

        protected virtual void PtInfoButton_Click(object sender, RoutedEventArgs e)
        {
            bool b = GetPatientInfo();
            SetInfoMessage(b ? "paperChartから患者情報を取得しました" : "患者情報の取得に失敗しました", 2000);
        }
        protected virtual bool GetPatientInfo(string path=null)
        {
            //誕生日から年齢を計算する
            int calcAge(string str)
            {
                // Takes full years and subtracts one when this year's birthday has not yet come; a
                // future date gives 0. Text that is not a date is read as a yyyyMMdd integer
                // between 19000000 and 21000000. Month and day sit in the low four digits, so an
                // integer difference of 300512 divided by 10000 gives 30.
                int age = 0;
                DateTime bday = DateTime.Today;
                if ( DateTime.TryParse(str, out var dt) )
                {
                    if (dt > bday) return 0;
                    age = bday.Year - dt.Year;
                    if (bday.Month < dt.Month || (bday.Month == dt.Month && bday.Day < dt.Day))
                        --age;
                }
                else
                {
                    if (int.TryParse(str, out var i) && i > 19000000 && i < 21000000 && 
                        int.TryParse(bday.ToString("yyyyMMdd"), out var j))
                        age = (j - i) / 10000;
                }
                return age;
            }
            // The path comes from the argument first, then from the PpcTextFileName setting, and
            // otherwise from a file dialog the user agrees to open.
            if (path == null && Wpc.Env.Conf.ContainsKey("PpcTextFileName"))
                path = Wpc.Env.Conf["PpcTextFileName"];

            if (path == null || !System.IO.File.Exists(path))
            {
                if (MessageBox.Show("paperChartファイルが正しく指定されていません\r\n" +
                        "正しいファイルを選択してください", "患者情報取得エラー", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    == MessageBoxResult.No)
                    return false;
                //手動選択
                Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Title = ("paperChartのデータファイルを選択してください");
                ofd.Filter = "paperChartデータファイル|*.txt|すべてのファイル|*.*";
                ofd.FilterIndex = 1;
                if (ofd.ShowDialog() == true)
                {
                    path = ofd.FileName;
                }
                else
                    return false;
            }
            PpcFile pf = new PpcFile();
            if (pf.ParsePpcTextFile(path))
            {
                PtInfo.ID = pf.GetItemStr("ID");
                PtInfo.Name = pf.GetItemStr("漢字姓名");
                // 1 for male, 2 for female, 0 for anything else or a missing field.
                PtInfo.Sex = (pf.GetItemStr("性別") == "男") ? 1 : (pf.GetItemStr("性別") == "女") ? 2 : 0;
                if (double.TryParse(pf.GetItemStr("身長"), out double rht))
                    PtInfo.Height = rht;
                if (double.TryParse(pf.GetItemStr("体重"), out double rwgt))
                    PtInfo.Weight = rwgt;
                string bday = pf.GetItemStr("生年月日");
                if (!string.IsNullOrEmpty(bday))
                {
                    PtInfo.Age = calcAge(bday);
                }

                // The weight is also pushed into PumpItem, and its derived values are recomputed
                // from the current flow.
                PumpItem.SetBodyWeight(rwgt);
                PumpItem.RecalcFromFlow();
                return true;
            }
            return false;
        }

        protected virtual void SendPumpInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Only positive dialog values replace the shared patient data. The weight is sent to
            // Wpc both as a weight value and as demographics text.
            if (PumpWeight > 0)
                PtInfo.Weight = PumpWeight;
            if (PumpAge > 0)
                PtInfo.Age = PumpAge;
            Wpc.SendBodyWeight(PumpWeight);
            Wpc.SendDemographs("体重==" + PumpWeight);
        }
        #endregion

        #region --- NumericBoxのContextMenuから入力する際の処理 --- 
        // 流量情報
        protected virtual void FlowTbx_KeyUp(object sender, KeyEventArgs e)
        {
            // The flag is raised before parsing so incoming pump readings don't overwrite CFlow
            // while the user types. Text that is not a number changes nothing.
            IsInputData = true;
            if (double.TryParse(((TextBox)sender).Text, out var d))
                PumpItem?.CalcFromFlow(d);
        }
        protected virtual void MigPkgPminTbx_KeyUp(object sender, KeyEventArgs e)
        {
            IsInputData = true;
            if (double.TryParse(((TextBox)sender).Text, out var d))
                PumpItem?.CalcFromMigPkgPmin(d);
        }
        protected virtual void MgPkgPhrTbx_KeyUp(object sender, KeyEventArgs e)
        {
            IsInputData = true;
            if (double.TryParse(((TextBox)sender).Text, out var d))
                PumpItem?.CalcFromMgPkgPhr(d);
        }
        protected virtual void WeightTbx_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Weight edits don't raise IsInputData, so they don't block CFlow updates.
            if (double.TryParse(((TextBox)sender).Text, out var d))
                PumpItem?.SetBodyWeight(d);
        }
        #endregion
    }

    /// <summary>
    /// ポンプのポート状態
    /// </summary>
    public enum EN_PSTAT {
        /// <summary>
        /// The numeric order carries meaning in SPump: above STOP (INJECT=12 and higher) counts as
        /// delivering, and HOB=15 or higher counts as bolus or priming. Unnumbered members continue
        /// from the previous one, so PORTOPEN=1, DETECT=2, FASTFWD=13 and HFB=16.
        /// </summary>
        NOPORT  = 0,    // ポートなし
        PORTOPEN,       // ポートオープン済
        DETECT,         // デバイスを検出した
        STOP    = 10,   // ポンプ停止中
        INJECT  = 12,   // 注入中
        FASTFWD,        // ファストフォワード動作中
        HOB     = 15,   // 高速後退（血液を吸い込む）中
        HFB,            // 高速注入（血液を戻す）中
        PRIMING = 20,   // プライミング中 未使用?
    }

    /// <summary>
    /// ポンプ機種識別
    /// </summary>
    public enum EN_PUMPTYPE {
        /// <summary>
        /// Each model family has a base value, with its models numbered near it.
        /// </summary>
        NONE = 0,

        // テルモ輸液ポンプ シリンジポンプ
        CSP = 100,

        CSP100  = 101,
        CSP110  = 110,
        CSP120  = 120,

        // Terumo STシリーズソフトシリンジポンプ
        TE = 300,

        TE332   = 332,
        TE352   = 352,
        TE371   = 371,
        TE161   = 316,
        TE131   = 313,

        // Terumo TSSシリーズソフトシリンジポンプ
        TSS = 800,

        TSS800N = 801,
        TSS830N = 830,
        /// <summary>
        /// Shares 830 with TSS830N, so the two names compare equal and converting 830 to text
        /// yields only one of them.
        /// </summary>
        TSS835N = 830,

        TSS830T = 831,
        /// <summary>
        /// Shares 831 with TSS830T, with the same effect.
        /// </summary>
        TSS835T = 831,

        TLM800  = 802,
        TLM830  = 833,

        // 日機装 JMS 輸液・シリンジポンプ
        JMS = 500,

        JMSSP520 = 520,
        JMSSP120 = 512,
    }
}
