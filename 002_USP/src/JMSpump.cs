/*
 * Drives a syringe pump over a serial line. It builds a fixed 16-byte request frame from an
 * 8-character pump ID, polls the pump from OnTimer, rebuilds reply frames from the port's
 * DataReceived events, and turns each accepted reply into status, flow, accumulated volume, weight
 * and drug text on the shared SPump base. Init creates pumpCom and has to run before Open, OnTimer
 * or any send. After the port opens, probes with alternating device codes go out until a valid
 * reply sets DETECT and switches PumpReqCmd to the status request. ReplyData keeps the last full
 * status reply for the settings button and the diagnostic views.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO.Ports;
using PpcCtrls;

namespace USP
{
    /// <summary>
    /// JMSPump.xaml の相互作用ロジック
    /// </summary>
    public partial class JMSPump : SPump
    {
        /// <summary>
        /// These wrappers expose base-class state and shared lists as public properties, because
        /// the constructor sets DataContext to this and the XAML binds to them directly.
        /// </summary>
        public PatientInfo Patient { get { return PtInfo; } }
        public List<PpcAgent> AgList { get { return AgentList; } }
        public List<string> AgUnitList { get { return UspConst.AgentUnitList; } }
        public List<string> AgFmtList { get { return UspConst.AgentFormatList; } }
        public bool IsSeqStarted { get { return false; } }         // ポンプ単独で動作シーケンスに入ることはない．ダミー．
        /// <summary>
        /// Counts OnTimer ticks since the last complete frame arrived; RecvDone resets it to zero,
        /// so it works as the reply watchdog.
        /// </summary>
        int ElapseTime;

        /// <summary>
        /// Single-bit flags tested against byte 15 of a status reply in RecvDone; only FFWDSUM,
        /// FFWDNSUM, BOLUS, INJSTOP and INJSTART change PumpStat.
        /// </summary>
        const uint JMSPSTAT_POWERON = 0x01;
        const uint JMSPSTAT_POWEROFF = 0x02;
        const uint JMSPSTAT_INJSTOP = 0x04;
        const uint JMSPSTAT_INJSTART = 0x08;
        const uint JMSPSTAT_FFWDSUM = 0x10;
        const uint JMSPSTAT_FFWDNSUM = 0x20;
        const uint JMSPSTAT_BOLUS = 0x40;
        const uint JMSPSTAT_MODWAIT = 0x80;

        string PumpID;
        const string JmsDefPumpID = "00000000";
        /// <summary>
        /// ASCII bytes of PumpID, copied into positions 3 to 10 of the request frame.
        /// </summary>
        byte[] PumpIDCode;
        /// <summary>
        /// Request frame reused for every send; CheckPump and RecvDone rewrite byte 2 (device code)
        /// and byte 13, then recompute the check byte at 15.
        /// </summary>
        byte[] PumpReqCmd;
        /// <summary>
        /// Copy of the last status reply of at least 48 bytes; it stays null until a reply arrives
        /// in DETECT state, and the button handler and display methods check for that.
        /// </summary>
        byte[] ReplyData;
        const byte STX = 0x02;
        const byte ETX = 0x03;

        //.....受信関連
        readonly byte[] tmpBuf = new byte[BufSize];     // 受信用一時バッファ
        /// <summary>
        /// Frame being assembled across DataReceived events; rcvOffs is the next write position,
        /// and 0 means no frame is in progress.
        /// </summary>
        readonly byte[] rcvBuf = new byte[BufSize];     // 受信バッファ
        /// <summary>
        /// Last device code sent by CheckPump, used to alternate the probe between 0x12 and 0x52.
        /// </summary>
        byte preDeviceCode;
        const int BufSize = 128;
        int rcvOffs;
        int rcvSize;
        /// <summary>
        /// Lowest index at which an ETX may end the frame: the length byte plus 2.
        /// </summary>
        int msgLen;
        /// <summary>
        /// Last drug text pushed to PumpTciInfo, so the property is set only when the text changes.
        /// </summary>
        string PreStatus;

        public JMSPump(string id = JmsDefPumpID)
        {
            InitializeComponent();
            // IDは8バイト
            if (string.IsNullOrWhiteSpace(id)) PumpID = JmsDefPumpID;
            else
            {
                // Shorter IDs are left-padded with zeros to 8 characters, e.g. "123" becomes
                // "00000" + "123" = "00000123"; longer IDs are cut to their first 8.
                var len = id.Length;
                if (len == 8) PumpID = id;
                else if (len > 8) PumpID = id.Substring(0, 8);
                else if (len < 8) PumpID = JmsDefPumpID.Substring(id.Length) + id;
            }
            SetPumpType(EN_PUMPTYPE.JMS, "JMS", PumpID);
            PumpIDCode = Encoding.ASCII.GetBytes(PumpID);
            // Frame layout is STX, length byte, device code, 8 ID bytes, three bytes at 11 to 13,
            // ETX, check byte. The length 12 counts bytes 2 to 13, the same span the check byte
            // covers.
            PumpReqCmd = new byte[16];
            PumpReqCmd[0] = STX;
            PumpReqCmd[1] = 12;
            PumpReqCmd[2] = 18;
            Array.Copy(PumpIDCode, 0, PumpReqCmd, 3, 8);
            PumpReqCmd[11] = 0x00;
            PumpReqCmd[12] = 0x08;
            PumpReqCmd[13] = 0x01;
            PumpReqCmd[14] = ETX;
            PumpReqCmd[15] = CalcBcc(PumpReqCmd, 2, 13);

            //.....画面初期化
            this.DataContext = this;
            // The default drug is chosen on Loaded, once the combo box from the XAML exists.
            Loaded += (o, e) => SetDefaultAgent(AgentCbx);
        }

        /// <summary>
        /// ポンプ接続
        /// </summary>
        /// <returns></returns>
        public override void Init()
        {
            base.Init();
            // 電文受信スレッドを立ち上げる
            pumpCom = new PumpComPort(PortParam, 115200, Parity.None, StopBits.One, 8);
            // The driver buffer is set to two frame buffers, 256 bytes.
            pumpCom.ReadBufferSize = BufSize * 2;
            pumpCom.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(OnDataRecv);
            // The first probe goes out at once instead of waiting for the timer.
            if (Open()) CheckPump();
        }

        /// <summary>
        /// ポートのオープンのみを行う
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            if (pumpCom.Open())
            {
                // PORTOPEN means the port works but no pump has answered yet; OnTimer keeps
                // probing in this state.
                PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                return true;
            }
            // 何かしらシリアルポートに異常があった
            PumpItem.PumpStat = EN_PSTAT.NOPORT;
            PumpItem.SetPumpStatErr();
            return false;
        }

        /// <summary>
        /// ポンプから切断する（ポートを閉じる）
        /// </summary>
        public override void Disconnected()
        {
            if (pumpCom.IsOpen) pumpCom.Close();
            // Flow and accumulated volume are zeroed and the type is reset without the ID, so the
            // display stops showing the lost pump's data.
            SetPumpStatFlowAccum(EN_PSTAT.NOPORT, 0, 0);
            SetPumpType(EN_PUMPTYPE.JMS, "JMS");
            PumpItem.SetPumpStatErr();
        }

        //==========================================================================
        //
        //  ポンプに対する処理
        //

        /// <summary>
        /// 生死確認をポンプに送る．
        /// </summary>
        bool CheckPump()
        {
            // Probing only applies before a pump is detected; after DETECT, OnTimer sends the
            // status request itself.
            if (PumpStat != EN_PSTAT.PORTOPEN || pumpCom == null) return false;

            // preDeviceCode starts at 0, so probes go 0x12, 0x52, 0x12 and so on; RecvDone adopts
            // whichever code the pump answers with.
            preDeviceCode = PumpReqCmd[2] = (byte)(preDeviceCode != 0x12 ? 0x12 : 0x52);
            PumpReqCmd[13] = 0x04;
            // Byte 13 changed, so the check byte is recomputed before sending.
            PumpReqCmd[15] = CalcBcc(PumpReqCmd, 2, 13);
            pumpCom.Write(PumpReqCmd);
            return true;
        }

        //*******************************************************
        //  受信処理
        //*******************************************************
        //.....シリアル受信イベント（:正確にはポーリングスレッドからのコール）
        public void OnDataRecv(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // 受信バイトがなくなるまで処理する
            int size;
            while ((size = pumpCom.BytesToRead) > 0 ) readData(size);
            return;

            //...............................
            //
            //   ここからローカル関数
            //

            void readData(int rdsz)
            {
                // 受信バイトがなくなるまで他のイベントハンドラはもちろんイベント発生元スレッドもブロック
                var rdLen = pumpCom.Read(tmpBuf, 0, Math.Min(rdsz, BufSize));
                // off walks tmpBuf, while rcvOffs carries over between events, so a frame split
                // across reads keeps building.
                var off = 0;
                // rcvOffs is 1 only when the previous read ended right after an STX, so the first
                // byte of this read is the length byte.
                if (rcvOffs == 1) msgLen = (rcvBuf[rcvOffs++] = tmpBuf[off++]) + 2;    // 前回はSTXまで：電文長を取得
                // With no frame in progress, bytes before the next STX are dropped; if there is
                // none, the whole read is discarded.
                if (rcvOffs == 0 && !seekHeader()) return;

                //.....受信処理を分析する
                while (off < rdLen)
                {
                    // A frame that would overflow rcvBuf is abandoned, and scanning resumes at the
                    // next STX in this read.
                    if (rcvOffs >= BufSize - 1)
                    {
                        rcvOffs = 0;
                        if (!seekHeader()) break;
                        continue;
                    }
                    rcvBuf[rcvOffs++] = tmpBuf[off++];
                    // An ETX stored before index msgLen is payload, not the end marker. For a
                    // length byte of 46, msgLen is 48, so the frame can only end at an ETX stored
                    // at index 48 or later.
                    if (rcvBuf[rcvOffs - 1] == ETX && rcvOffs > msgLen)
                    {
                        // The byte after ETX is the check byte, taken only if it arrived in the
                        // same read.
                        if (off < rdLen) rcvBuf[rcvOffs++] = tmpBuf[off++];
                        rcvSize = rcvOffs;
                        rcvOffs = 0;
                        // RecvDone receives rcvBuf itself, which the next frame overwrites, so it
                        // copies whatever it keeps.
                        RecvDone(rcvBuf, rcvSize);
                        // The rest of this read may hold another frame.
                        if (off < rdLen && !seekHeader()) break;
                    }
                }

                //.....STXを探し、電文長を取得する
                bool seekHeader()
                {
                    while (tmpBuf[off] != STX) if (++off >= rdLen) return false;
                    // Stores the STX; if the read ends here, rcvOffs stays 1 and the next read
                    // supplies the length byte.
                    rcvBuf[rcvOffs++] = tmpBuf[off++];
                    if (off >= rdLen) return false;
                    msgLen = (rcvBuf[rcvOffs++] = tmpBuf[off++]) + 2;
                    // Only length bytes 13 to 57 are accepted; otherwise the partial frame is
                    // dropped and a message is shown.
                    if (msgLen > 14 && msgLen < 60) return true;
                    SetInfoMessage("受信電文長でエラーが発生しました:" + (msgLen - 2).ToString(), 0);
                    rcvOffs = 0;
                    return false;
                }
            }
        }

        //.....受信完了のコールバック（ポンプ毎にオーバライドする）
        private void RecvDone(byte[] buf, int len)
        {
            // Any complete frame, even one rejected below, counts as a sign of life and resets the
            // watchdog.
            ElapseTime = 0;
            if (len < 16) return;
            int result;
            // Byte 14 is the result status; anything other than 0x01 is reported and ignored.
            if ((result = buf[14]) != 0x01)
            {
                SetInfoMessage("不正な応答を受信しました:" + result.ToString("X2"), 2000);
                return;
            }

            // The first good reply after the port opened identifies the pump and switches polling
            // to the status request.
            if (PumpStat == EN_PSTAT.PORTOPEN)
            {
                // The reply's device code is copied into the request, so later requests address
                // the same device type.
                var devcode = PumpReqCmd[2] = buf[2];
                PumpReqCmd[13] = 0x01;  // 注入停止状態の取得要求（ステータス送信）
                PumpReqCmd[15] = CalcBcc(PumpReqCmd, 2, 13);
                // ポンプのチェックを行えば、そのポンプがSP120/520であることが判別できる
                if (devcode == 0x12) SetPumpType(EN_PUMPTYPE.JMSSP120, "SP-120", PumpID);
                else if (devcode == 0x52) SetPumpType(EN_PUMPTYPE.JMSSP520, "SP-520", PumpID);
                else SetPumpType(EN_PUMPTYPE.JMS, "JMP Pump", PumpID);
                SetPumpStatFlowAccum(EN_PSTAT.DETECT, 0, 0);

            } else if (PumpStat >= EN_PSTAT.DETECT)
            {
                // Status decoding, including the alarm word in GetDispItem, reads up to byte 47,
                // so shorter replies are rejected.
                if (len < 48)
                {
                    SetInfoMessage("受信電文長でエラーが発生しました:" + len.ToString(), 2000);
                    return;
                }
                ReplyData = new byte[len];
                Array.Copy(buf, ReplyData, len);
                var ms = buf[15];
                var pstat = PumpStat;
                // Checks run in priority order, so a reply with both a fast-forward bit and the
                // stop bit counts as FASTFWD; with none of the four bits, PumpStat stays
                // unchanged.
                if ((ms & JMSPSTAT_FFWDSUM) != 0 || (ms & JMSPSTAT_BOLUS) != 0) pstat = EN_PSTAT.FASTFWD;     // 早送り
                else if ((ms & JMSPSTAT_FFWDNSUM) != 0) pstat = EN_PSTAT.PRIMING;                    // 早送り積算なし
                else if ((ms & JMSPSTAT_INJSTOP) != 0) pstat = EN_PSTAT.STOP;                       // 注入停止
                else if ((ms & JMSPSTAT_INJSTART) != 0) pstat = EN_PSTAT.INJECT;                     // 注入開始
                // Values are 16-bit little-endian in tenths: bytes 0x2C, 0x01 give 300, which is
                // 30.0.
                var Flow = 0.1 * (buf[28] + (buf[29]<<8));
                var Accum = 0.1 * (buf[30] + (buf[31]<<8));
                SetPumpStatFlowAccum(pstat, Flow, Accum);

                double wgt = 0.1 * (buf[22] + (buf[23] << 8));  // 体重
                // A zero weight is ignored, and PumpWeight is written only when it changes.
                if (wgt > 0 && wgt != PumpWeight) PumpWeight = wgt;

                var unit = buf[19];
                // Unit code 1 maps to μg/kg/min, 2 and 3 to mg/kg/hr, and 0 or any other value to
                // ml/hr; for 0 only the unit text is shown.
                var cu = unit == 1 ? "μg/kg/min" : (unit == 2 || unit == 3) ? "mg/kg/hr" : "ml/hr";
                // 薬剤表示
                var agentInfo = cu;
                if (unit != 0)
                {
                    var Dose = 0.1 * (buf[24] + (buf[25] << 8)); // 薬剤量
                    var MedVol = 0.1 * (buf[26] + (buf[27] << 8)); // 薬液量
                    // The dose rate is in hundredths, unlike the tenths used by the other fields.
                    var CurCC = 0.01 * (buf[20] + (buf[21] << 8)); // 投与量
                    agentInfo = CurCC.ToString() + " " + cu + ", [" + Dose.ToString() + "mg/" + MedVol.ToString() + "ml]"; // 投与量 単位, [薬剤量/薬液量]
                }
                if (agentInfo != PreStatus) PumpTciInfo = PreStatus = agentInfo;
			}
            return;
        }

        //==========================================================================
        //
        //  タイマイベント
        //

        //.....タイマーイベント：１秒毎に生きているかポンプに電文を送る
        public override void OnTimer()
        {
            if (PumpStat == EN_PSTAT.NOPORT) return;

            PumpItem.UpdatePumpStatStr();  // 経過時間表示を更新する

            // ElapseTime drops back to 0 only when a frame arrives or a probe is sent, so it
            // counts ticks of silence.
            ElapseTime += 1;
            // While no pump is detected, a probe goes out every second tick.
            if (PumpStat == EN_PSTAT.PORTOPEN  && (ElapseTime % 2) == 0)
            {
                ElapseTime = 0;
                CheckPump();
            }
            else if (PumpStat >= EN_PSTAT.DETECT && (ElapseTime % 4) == 0)
            {
                // This is checked only at multiples of 4, so the first value over 20 is 24: after
                // 24 silent ticks the pump is treated as lost, while at 4 to 20 the status request
                // is resent.
                if (ElapseTime > 20)
                {
                    // Disconnected sets NOPORT, which makes later OnTimer calls return at once.
                    Disconnected();
                    ElapseTime = 0;
                }
                else
                {
                    pumpCom.Write(PumpReqCmd);
                }
            }
        }

        //**************************************************
        //  BCC編集(異或演算:排他的論理和)
        //**************************************************
        byte CalcBcc(byte[] data, int s, int e)
        {
            // XOR of data[s..e] inclusive, with e clamped to the last index. For the request, s=2
            // and e=13 cover the device code, ID and bytes 11 to 13, but not STX, the length or
            // ETX.
            int dlen = data.Length;
            if (e >= dlen) e = dlen - 1;
            byte bcc = data[s];
            for (int i = s + 1; i <= e; i++) bcc ^= data[i];
            return bcc;
        }

        //===============================================================
        //
        //   禁止：ボタンイベントハンドラー
        //
        /// <summary>
        /// ポンプの設定をポンプに送信する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">現在の投与単位が操作になる．ポンプが単位情報を持っている場合、それに変更する．</param>
        protected override void SendPumpInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // After the base sends the settings, the unit data from the last status reply
            // overrides the drug setup; without a reply nothing more happens.
            base.SendPumpInfoButton_Click(sender, e);
            if (ReplyData == null) return;
            int pumpUnit;
            // Unit 3 replaces the drug with a new agent built from TciAgentName; units 1 and 2
            // copy the pump's dose, volume and unit into both PumpItem and AdmAgent; unit 0
            // changes nothing here.
            if ((pumpUnit = ReplyData[19]) == 0x03)
            {
                SetNewAgent(new PpcAgent(TciAgentName));
            }
            else if (pumpUnit == 0x01 || pumpUnit == 0x02)
            {
                double doseval = 0.1 * (ReplyData[24] + (ReplyData[25] << 8)); // 薬剤量
                double vtvol   = 0.1 * (ReplyData[26] + (ReplyData[27] << 8)); // 薬液量
                PumpItem.AgentDose = AdmAgent.AgentDose = doseval;
                PumpItem.AgentVolume = AdmAgent.AgentVolume = vtvol;
                PumpItem.UnitName = AdmAgent.AgentUnitName = (pumpUnit == 0x02 ? "mg/kg/hr" : pumpUnit == 0x01 ? "μg/kg/min" : "ml/hr");
                NotifyPropertyChanged("AdmAgent");  // 薬剤入力規制を更新する
                // Derived values are recomputed from the current flow with the new dose, volume
                // and unit.
                PumpItem.CalcFromFlow(PumpItem.CFlow);
            }
        }

        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is rebuilt each time it opens, replacing the previous one.
            ContextMenu = MakePumpContextMenu();
        }

        //.....ポンプの受信電文の内容を返す
        public override string GetRecvMessage()
        {
            // Hex bytes joined by dashes, e.g. 02-2E-12; empty before any status reply.
            if (ReplyData != null)
                return BitConverter.ToString(ReplyData);
            else
                return "";
        }

        //.....ポンプの受信電文を分析して表示リストを返す
        public override List<DispItem> GetDispItem()
        {
            // Every index below is at most 47, and ReplyData is set only for replies of 48 bytes
            // or more. Multi-byte fields are combined little-endian, as in RecvDone.
            if (ReplyData == null) return null;
            return new List<DispItem>
            {
                new DispItem("PumpType", ReplyData[2] == 0x52 ? "SP-520":ReplyData[2] == 0x12 ? "SP-120" : "-- 不明 --"),
                new DispItem("PumpID", PumpItem.PumpID),
                new DispItem("コマンド", ReplyData[12].ToString("X2")),
                new DispItem("コマンドID", ReplyData[13].ToString("X2")),
                new DispItem("リザルトステータス", ReplyData[14].ToString("X2")),
                new DispItem("ポンプステータス", Cal.Bit2Str( ReplyData[15] + (ReplyData[16]<<8) + (ReplyData[17]<<16) + (ReplyData[18]<<24),
                    "電源ON|電源OFF|注入停止|注入開始|早送り積算あり|早送り積算なし|ボーラス|待機モード|キーロック|夜間モード|タイトレーション|初期設定|日常点検|バッテリ点検|内部設定|テストモード|校正モード|シリンジパラメータ|バッテリシャットダウン")),
                new DispItem("投与単位", Cal.Num2Str(ReplyData[19], "ml/hr|μg/kg/min|mg/kg/h|mg/kg/h+Dip")),
                new DispItem("投与量", (ReplyData[20] + (ReplyData[21]<<8)), 0.01),
                new DispItem("体重", (ReplyData[22] + (ReplyData[23]<<8)), 0.1),
                new DispItem("薬剤量", (ReplyData[24] + (ReplyData[25]<<8)), 0.1),
                new DispItem("薬液量", (ReplyData[26] + (ReplyData[27]<<8)), 0.1),
                new DispItem("流量", (ReplyData[28] + (ReplyData[29]<<8)), 0.1),
                new DispItem("積算量", (ReplyData[30] + (ReplyData[31]<<8)), 0.1),
                new DispItem("予定量", (ReplyData[32] + (ReplyData[33]<<8)), 0.1),
                new DispItem("シリンジメーカ", Cal.Num2Str((ReplyData[34] + (ReplyData[35]<<8)), "JMS|テルモ|ニプロ|トップ|DipPFS|指定外1|指定外2|指定外3|PFS")),
                new DispItem("シリンジサイズ", Cal.Num2Str(ReplyData[36], "なし|5mL|10mL|20mL|30mL|50mL|100mL|20/50mL")),
                new DispItem("閉塞", (ReplyData[37] & 7)),
                new DispItem("フランジ検出", (ReplyData[37] & 0x10) != 0 ? "有" : "無"),
                new DispItem("押子検出", (ReplyData[37] & 0x20) != 0 ? "有" : "無"),
                new DispItem("シリンジ検出", (ReplyData[37] & 0x40) != 0 ? "有" : "無"),
                new DispItem("閉塞圧値", (ReplyData[38] + (ReplyData[39] << 8)), 0.1),
                new DispItem("閉塞設定", Cal.Num2Str(ReplyData[40], "L|M|H")),
                new DispItem("使用電源", ReplyData[41] == 0 ? "バッテリ駆動" : ReplyData[41] == 1 ? "AC/DC駆動" : "不明"),
                new DispItem("バッテリ残量", (ReplyData[42] & 0x7)),
                new DispItem("充電中", (ReplyData[42] & 0x10) != 0 ? "Yes" : "No"),
                new DispItem("バッテリ残量％", (int)ReplyData[43]),
                new DispItem("アラーム状態", Cal.Bit2Str( ReplyData[44] + (ReplyData[45]<<8) + (ReplyData[46]<<16) + (ReplyData[47]<<24),
                    "0|閉塞|残量|終了|バッテリ残量|バッテリ空|シリンジ外れ|押子外れ|フランジ外れ|クラッチ外れ|操作忘れ|再警報|システム①|システム②|システム③|システム④|システム⑤|システム⑥|システム⑦|システム⑧|システム⑨|シリンジ装着不良|流量設定不良|予定流量設定不良|流量＞予定量|予定量終了")),
            };
        }
    }
}
