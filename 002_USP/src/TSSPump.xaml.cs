/*
 * Connects one syringe pump, reached through a TSSClient socket, to this pump panel. Inbound data
 * comes as either base64 binary replies (RecvCmdData) or gateway XML (RecvXmlData), and both end
 * in the shared status setters. Outbound commands go through SendTcpCmd. WaitSendCmd and
 * SetSoftKey block the caller until RecvCmdData signals the CountdownEvent with the reply status,
 * so they must run off the UI thread. Multi-step work such as library download, agent upload,
 * patient upload and reading the communication settings wraps its commands between a SOFTKEY1 and
 * a SOFTKEY_OFF soft-key command. The last pump-information reply is kept and decoded field by
 * field by GetDispItem.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Xml.Linq;
using PpcCtrls;

namespace USP
{
	/// <summary>
	/// TSSPump.xaml の相互作用ロジック
	/// </summary>
	public partial class TSSPump : SPump
	{
        /// <summary>
        /// These pass-through properties expose base-class data under the names the XAML bindings
        /// use, which works because the constructor sets DataContext to this instance.
        /// </summary>
        public PatientInfo Patient { get { return PtInfo; } }
        public List<PpcAgent> AgList { get { return AgentList; } }
        public List<string> AgUnitList { get { return UspConst.AgentUnitList; } }
        public List<string> AgFmtList { get { return UspConst.AgentFormatList; } }
        public TSSClient tss = null;
        public string DeviceID;
        public string CH;
        public string ClientIP;
        
        /// <summary>
        /// Returns null while no client is connected.
        /// </summary>
        public override string GetRecvMessage() { return tss?.RecvMessage; }
        public string sRecvMsg;
        public XElement xRecvMsg;
        public Byte[] ReplyData { get { return binReply; } }
        /// <summary>
        /// Always reports false; this pump type never reports a running sequence.
        /// </summary>
        public bool IsSeqStarted { get { return false; } }
        public ObservableCollection<LibAgent> LibAgentList { get; }

        /// <summary>
        /// Pairs a model display name with the pump-type enum that a four-character type code in
        /// the device ID selects.
        /// </summary>
        private class TSSPumpType
        {
            public string name;
            public EN_PUMPTYPE type;
            public TSSPumpType(string n,EN_PUMPTYPE t) { name = n; type = t; }
        }
        /// <summary>
        /// Keyed by the four characters at offset 4 of a 24-character device ID (see SetPumpID).
        /// Two codes map to the same name with type NONE. A code missing from this table leaves the
        /// pump type unchanged.
        /// </summary>
        private static readonly Dictionary<string, TSSPumpType> TssPumpTypeList = new Dictionary<string, TSSPumpType>()
        {
            {"0015",new TSSPumpType("TE-LF632N",EN_PUMPTYPE.TLM800)},
            {"0035",new TSSPumpType("TE-LM732A",EN_PUMPTYPE.TLM800)},
            {"0050",new TSSPumpType("TE-LM800A",EN_PUMPTYPE.TLM800)},
            {"0054",new TSSPumpType("TE-LM830A",EN_PUMPTYPE.TLM830)},
            {"0056",new TSSPumpType("TE-LM835A",EN_PUMPTYPE.TLM830)},
            {"0065",new TSSPumpType("TE-SS732N",EN_PUMPTYPE.TLM830)},
            {"0070",new TSSPumpType("TE-SS800N",EN_PUMPTYPE.TSS800N)},
            {"0074",new TSSPumpType("TE-SS830N",EN_PUMPTYPE.TSS830N)},
            {"0076",new TSSPumpType("TE-SS835N",EN_PUMPTYPE.TSS830N)},
            {"0084",new TSSPumpType("TE-SS830T",EN_PUMPTYPE.TSS830T)},
            {"0086",new TSSPumpType("TE-SS835T",EN_PUMPTYPE.TSS830T)},
            {"0100",new TSSPumpType("TE-RS800N",EN_PUMPTYPE.NONE)},
            {"0102",new TSSPumpType("TE-RS800N",EN_PUMPTYPE.NONE)},
        };
        /// <summary>
        /// LibAgentList is created here, before any binding reads it. The default agent is chosen
        /// only after Loaded, once the AgentCbx control exists.
        /// </summary>
        public TSSPump()
		{
			this.InitializeComponent();
            PumpItem.PumpType = EN_PUMPTYPE.TSS;
            this.DataContext = this;
            LibAgentList = new ObservableCollection<LibAgent>();
            this.Loaded += (o, e) => SetDefaultAgent(AgentCbx); 
		}
        /// <summary>
        /// Starts with a count of 1. A single Signal from the receive thread sets it, and each
        /// waiter calls Reset afterwards to restore the count for the next command.
        /// </summary>
        private CountdownEvent waitEvent = new CountdownEvent(1);
        /// <summary>
        /// Held by WaitSendCmd and SetSoftKey so that only one command at a time is waiting on
        /// waitEvent.
        /// </summary>
        private readonly object cmdLock = new object();
        /// <summary>
        /// Soft-key codes sent as the subcommand of command 0xEE. SOFTKEY1 is sent before a command
        /// sequence and SOFTKEY_OFF after it.
        /// </summary>
        public const ushort SOFTKEY1 = 0;
        public const ushort SOFTKEY2 = 85;
        public const ushort SOFTKEY_OFF = 255;
        private const int EVT_TIMEOUT = 2000;    // 待ち合わせイベント用タイムアウト値

        #region Main Code
        /// <summary>
        /// Each call advances ElapseTime, and every received message resets it to 0. Once the pump
        /// is in STOP or a later state and more than 120 calls pass with no data, the client is
        /// disposed and the panel drops to NOPORT.
        /// </summary>
        public override void OnTimer()
        {
            if (PumpStat == EN_PSTAT.NOPORT) return;
            PumpItem.UpdatePumpStatStr();
            ElapseTime++;
            if (PumpStat >= EN_PSTAT.STOP && ElapseTime > 120)
            {
                ElapseTime = 0;
                tss?.Dispose();
                Disconnected();
            }
        }
        /// <summary>
        /// Accepts two ID forms. A 24-character device ID carries the type code at characters 4–7
        /// and the pump ID at characters 14–23; for example, a type code of "0050" selects TLM800.
        /// A 10-character ID is the bare pump ID, with the generic TSS type and no device ID. Any
        /// other length is ignored.
        /// </summary>
        public void SetPumpID(string id)
        {
            if (id.Length == 24)
            {
                string type = id.Substring(4, 4);
                if (TssPumpTypeList.ContainsKey(type)) {
                    PumpItem.PumpType = TssPumpTypeList[type].type;
                    PumpItem.PumpTypeStr = TssPumpTypeList[type].name;
                }
                PumpItem.PumpID = id.Substring(14, 10);
                DeviceID = id;
            }
            else if (id.Length == 10)
            {
                PumpItem.PumpType = EN_PUMPTYPE.TSS;
                PumpItem.PumpID = id;
                DeviceID = null;
            }
        }
        /// <summary>
        /// Clears every cached reply and resets the type to TSS, so a later SetPumpID identifies
        /// the model afresh.
        /// </summary>
        public override void Disconnected()
        {
            tss = null;
            sRecvMsg = null;
            xRecvMsg = null;
            binReply = binInfo = null;
            SetPumpStatFlowAccum(EN_PSTAT.NOPORT, 0, 0);
            PumpItem.PumpType = EN_PUMPTYPE.TSS;
        }
        /// <summary>
        /// With no client, this shows a 10-second message and sends nothing, so a WaitSendCmd
        /// caller then times out with -1.
        /// </summary>
        public void SendTcpCmd(byte cmd,ushort subcmd,byte[] param)
        {
            if (tss == null) { SetInfoMessage("Socket が 作成されていません", 10000); return; }
            // Packs the request for trace output; for example, cmd 0x02 with subcmd 0x2000 becomes
            // 0x022000.
            nReqCmd = cmd << 16 | subcmd;
            tss.SendTcpCmd(this, cmd, subcmd, param);
        }
        /// <summary>
        /// NUL terminator appended to UTF-16BE agent names.
        /// </summary>
        public const Char NulChr = (Char)0x00;
        /// <summary>
        /// The '0' character; subtracting it turns an ID digit into its BCD nibble.
        /// </summary>
        public const Byte ZeroChr = 0x30;
        /// <summary>
        /// Set by the sending thread and cleared by the receive thread, so it is volatile. It tells
        /// RecvCmdData whether a caller is blocked on waitEvent.
        /// </summary>
        private volatile bool IsWaitResult = false;
        /// <summary>
        /// Most recent pump-information reply of at least 31 bytes, decoded by GetDispItem.
        /// </summary>
        private Byte[] binInfo;
        /// <summary>
        /// Most recent non-soft-key reply, read as ReplyData after a wait completes.
        /// </summary>
        private Byte[] binReply;
        private volatile int nReqCmd;
        private volatile int nExeCmd;
        /// <summary>
        /// Reply status passed to the waiting thread before the signal.
        /// </summary>
        private volatile int nEvtWaitStat;
        private int ElapseTime;
        private bool isTciMode;
        /// <summary>
        /// Returns the reply status byte (0 on success), or -1 if no reply signals within
        /// EVT_TIMEOUT (2000 ms).
        /// </summary>
        public int WaitSendCmd(byte cmd, ushort subcmd, byte[] param=null)
        {
            lock (cmdLock)      // 待ち合わせは一度に一つのコマンド
            {
                // Set before sending, so that even a reply arriving before Wait begins is routed
                // to this waiter.
                IsWaitResult = true;
                SendTcpCmd(cmd, subcmd, param);
                int rv;
                if (waitEvent.Wait(EVT_TIMEOUT))
                {
                    rv = nEvtWaitStat;
                }
                else
                {
                    Trace.WriteLine("Time Out WaitSendCmd - ReqCmd: " + nReqCmd.ToString("X6"));
                    rv = -1;
                }
                IsWaitResult = false;
                // Resets the count to 1 whether the wait succeeded or timed out, so the next
                // command waits on a fresh event.
                waitEvent.Reset();
                return rv;
            }
        }
        /// <summary>
        /// Sends command 0xEE with the key code as the subcommand and waits like WaitSendCmd. The
        /// default turns the soft key off.
        /// </summary>
        public int SetSoftKey(ushort key = SOFTKEY_OFF)
        {
            lock (cmdLock)      // 待ち合わせは一度に一つのコマンド
            {
                IsWaitResult = true;
                SendTcpCmd(0xEE, key, null);
                int rv = waitEvent.Wait(EVT_TIMEOUT) ? nEvtWaitStat : -1;
                waitEvent.Reset();
                IsWaitResult = false;
                return rv;
            }
        }
        /// <summary>
        /// Called with each base64 reply. Byte 1–3 hold the 24-bit reply command and byte 4 holds
        /// the status. The reply is either routed to the pump-info parser or stored as binReply and
        /// handed to a blocked WaitSendCmd or SetSoftKey.
        /// </summary>
        public void RecvCmdData(string b64Cmd,string tag)
        {
            // Any reply, even a malformed one, counts as activity for the OnTimer idle check.
            ElapseTime = 0;
            sRecvMsg = b64Cmd;
            Byte[] bin;
            try
            {
                bin = Convert.FromBase64String(b64Cmd);   // string -> Byte[]
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + " b64変換エラー文字列: " + b64Cmd);
                return;
            }
            // Five bytes is the minimum that holds the command bytes 1–3 and the status byte 4.
            if (bin.Length < 5)
            {
                Trace.WriteLine("返答データ長が不足しています: " + b64Cmd);
                return;
            }
            // For example, bytes 01 00 20 give 0x010020, one of the pump-information replies
            // handled below.
            int n = bin[1] << 16 | bin[2] << 8 | bin[3];   // 返答コマンド(1 + secn = 3byte)
            int stat = bin[4];            // 返答ステータス
            if(stat != 0x00)
            {
                switch (stat)
                {
                    case 0x0c: // 通信異常エラー
                    case 0x0d: // ポンプ動作中エラー
                    case 0x0e: // 予約済みエラー
                    case 0x0f: // 予定量未設定エラー
                    case 0x10: // 値範囲外エラー
                    case 0x11: // 流量未設定エラー
                    case 0x12: // コマンド追い越しエラー
                    case 0x13: // 単位無効エラー
                    case 0x14: // ポンプ送信不可能エラー
                    case 0x15: // ポンプ動作不適エラー（通信モニタ・処理モード・処理遷移・警報停止中・事
                        break;
                }
            }

            // Statuses of 14 (0x0e) and above end processing here. If a caller is waiting, it
            // receives that status as its result; otherwise the reply is dropped.
            if (stat >= 14)
            {
                if (IsWaitResult && !waitEvent.IsSet)
                {   // 待機側にエラー状態を返す
                    IsWaitResult = false;
                    nEvtWaitStat = stat;
                    waitEvent.Signal();
                }
                return;
            }
            // ポンプ情報取得                                
            if (n == 0x010020 || n == 0x010000 || n == 0x010002)
            {
                // Pump-information replies never signal waitEvent, so a WaitSendCmd for one of
                // these commands returns only through its timeout.
                RecvPumpInfomation(bin);
                return;
            }
            else if (n == 0x010300)    // 処理確認要求
            {
                // For 0x010300, bytes 5–7 carry the command the pump is executing; shorter replies
                // give 0.
                nExeCmd = bin.Length >= 8 ? bin[5] << 16 | bin[6] << 8 | bin[7] : 0;
                Trace.WriteLine("処理確認要求:" + nExeCmd.ToString("X6"));
            }
            else { nExeCmd = 0; }

            // 以下，応答・各処理コマンド応答データを格納する
            if (IsWaitResult)
            {
                // Status 0x0c or 0x0d means the pump is busy. The status request is re-sent
                // directly (nReqCmd is unchanged), and the waiter keeps waiting for that later
                // reply or its timeout.
                if (stat == 0x0c || stat == 0x0d)
                {
                    // ポンプ通信中．待機後再要求する
                    Trace.WriteLine("応答・待機状態のため，50msec待機し再実行する");
                    Thread.Sleep(50);
                    tss?.SendTcpCmd(this, 1, 0x0100, null);   // 現状取得
                    return;
                }
                else if (!waitEvent.IsSet)
                {
                    Trace.WriteLine("イベント待機フラグをリセットします");
                    // Soft-key replies (0xEE in byte 1) are not stored. This keeps the data reply
                    // of the preceding command readable through ReplyData after the closing
                    // SetSoftKey.
                    if(bin[1] != 0xee) binReply = bin;
                    IsWaitResult = false;
                    nEvtWaitStat = stat;
                    waitEvent.Signal();
                }
                else
                {
                    Trace.WriteLine("イベント待機されていない 待機状態？です");
                    IsWaitResult = false;
                }
            }
            // Stored again for replies that arrive with no waiter, applying the same soft-key
            // exclusion.
            if(bin[1] != 0xee) binReply = bin;
            Trace.WriteLine("Stat:" + stat.ToString("X2") + ", ReqCmd:" + nReqCmd.ToString("X6") + ", RcvCmd:" + n.ToString("X6") 
                + ",ExeCmd:" + nExeCmd.ToString("X6") + ", Length:" + bin.Length.ToString());
            if (bin.Length > 5)
                Trace.WriteLine("引き続き REPタグ内のデータがあれば処理を行います");
        }
        /// <summary>
        /// Decodes pump information: run state from the high nibble of byte 7, flow from bytes
        /// 16–18, accumulated volume from bytes 19–21 and weight from bytes 29–30. From 87 bytes on
        /// it also reads the TCI block, which decides whether TCI status or plain status is
        /// reported.
        /// </summary>
        void RecvPumpInfomation(Byte[] bin)
        {
            // 31 bytes is the length that covers the weight bytes 29–30.
            if (bin.Length < 31)
            {
                Trace.WriteLine("ポンプ情報のデータ長が不足しています: " + bin.Length.ToString());
                return;
            }
            binInfo = bin;
            EN_PSTAT pstat = EN_PSTAT.STOP;
            // High-nibble values 0 and 2 both map to STOP, and unknown values keep the STOP
            // default.
            switch (bin[7] >> 4)
            {
                case 0x0: pstat = EN_PSTAT.STOP; break;
                case 0x1: pstat = EN_PSTAT.INJECT; break;
                case 0x2: pstat = EN_PSTAT.STOP; break;//准備？ 
                case 0x3: pstat = EN_PSTAT.PRIMING; break;
                case 0x4: pstat = EN_PSTAT.HOB; break;
                case 0x5: pstat = EN_PSTAT.HFB; break;
                case 0x6: pstat = EN_PSTAT.PORTOPEN; break;
                default: break;
            }
            // Flow and accumulated volume are three-byte values scaled by 0.01.
            double flow = Cal.Bin2Dbl(0.01, new[] { bin[16], bin[17], bin[18] });
            double accm = Cal.Bin2Dbl(0.01, new[] { bin[19], bin[20], bin[21] });
            // Weight is in tenths; for example, bytes 02 8A give 650, stored as 65.0. Only raw
            // values from 1 to 1999 are applied.
            int nWeight = (bin[29] << 8) + bin[30];
            // Age is read only from replies longer than 60 bytes, and only values from 1 to 119
            // are applied.
            int nAge = bin.Length > 60 ? bin[56] : 0;
            if (nAge > 0 && nAge < 120 && PumpAge != nAge) PumpAge = nAge;
            if (nWeight > 0 && nWeight < 2000 && PumpWeight != nWeight)
                PumpWeight = 0.1 * nWeight;
            if (bin.Length >= 87)
            {
                TssTciStatus tci = new TssTciStatus(bin);
                // A nonzero TCI library number switches to TCI reporting and returns early, so
                // SetPumpStatFlowAccum is not called on that path.
                if (isTciMode = tci.TciLibraryNo != 0)
                {
                    SetTciStatus(AgentCbx, pstat, flow, accm, tci.TargetConc, tci.PlasmaConc, tci.EffectConc);
                    return;
                }
                else
                {
                    EndTciMode();
                }
            }
            SetPumpStatFlowAccum(pstat, flow, accm);
        }
        // 以下，OTランゲートウェイからの情報
        public void RecvXmlData(XElement xch)
        {
            // XML updates reset the idle counter just as binary replies do.
            ElapseTime = 0;
            EN_PSTAT pstat = EN_PSTAT.STOP;
            double flow = 0, accm = 0;
            xRecvMsg = xch;
            // 稼働状態取得 "NORMSTATUS"
            XElement xe;
            XElement xs = xch.Element("NORMSTATUS");
            if (xs != null)
            {
                string sv = xs.Value;
                string[] dat = sv.Split(',');
                // The status is used only when the comma list has more than six fields and field 6
                // is exactly "NO;". Field 1 selects the state, and an unmatched code keeps STOP.
                if (dat.Length > 6 && dat[6] == "NO;")
                {
                    switch (dat[1])
                    {
                        case "0":
                            pstat = EN_PSTAT.STOP;
                            break;
                        case "1":
                            pstat = EN_PSTAT.INJECT;
                            break;
                        case "4":
                            pstat = EN_PSTAT.PRIMING;
                            break;
                        case "5":
                            pstat = EN_PSTAT.FASTFWD;
                            break;
                        case "6":
                            pstat = EN_PSTAT.DETECT;
                            break;
                        case "X":
                            pstat = EN_PSTAT.PORTOPEN;
                            break;
                    }
                    // Field 4 is the flow; if parsing fails, flow stays 0.
                    double.TryParse(dat[4], out flow);
                }
            }
            // 投与量取得 "VTBISET"
            if ((xe = xch.Element("VTBISET")) != null)
            {
                // The first comma field is the accumulated volume, and it stays 0 if unparsable.
                string[] dat = xe.Value.Split(','); ;
                double.TryParse(dat[0], out accm);
            }
            // TCI情報取得 "OTCISET"
            xe = xch.Element("OTCISET");
            xs = xe?.Element("OTCISTATUS");
            // The mere presence of OTCISET/OTCISTATUS selects TCI mode. Its last comma field,
            // trimmed, is parsed by TssTciStatus.
            if (isTciMode = xs != null)
            {
                string[] dat = xs.Value.Split(',');
                TssTciStatus tci = new TssTciStatus(dat[dat.Length - 1].Trim());
                SetTciStatus(AgentCbx, pstat, flow, accm, tci.TargetConc, tci.PlasmaConc, tci.EffectConc);
                return;
            }
            else
            {
                EndTciMode();
            }
            SetPumpStatFlowAccum(pstat, flow, accm);
        }
        /// <summary>
        /// Runs one command inside the soft-key bracket: SOFTKEY1, the command, then SOFTKEY_OFF.
        /// If the first soft-key step fails, it returns -1 without sending the command. Otherwise
        /// it returns the command's own status. It blocks, so call it from a worker task.
        /// </summary>
        public int SendBinCmd(byte cmd,ushort subcmd,byte[] param)
        {
            if (SetSoftKey(SOFTKEY1) != 0) return -1;
            int nRes = WaitSendCmd(cmd, subcmd, param);
            if (nRes != 0) Trace.WriteLine($"エラー({nRes:X}), コマンド:{cmd:X}，サブコマンド:{subcmd:X}, データ長:{param.Length:D}");
            // Sent even after a failed command, so the pump is not left with the soft key on.
            SetSoftKey();
            return nRes;
        }
        /// <summary>
        /// Refills LibAgentList with three fixed entries and then downloads the pump's libraries on
        /// a worker task. The list is bound at once and fills as each record arrives.
        /// </summary>
        private void GetAgentLibrary()
        {
            if(LibAgentList.Count > 0) LibAgentList.Clear();
            // Fixed numbers 0, 4092 and 0x0fff. 0x0fff is the library that SetCommLibray switches
            // to after uploading an agent.
            LibAgentList.Add(new LibAgent() { LibNo = 0, LibName = "mL/hr" });
            LibAgentList.Add(new LibAgent() { LibNo = 4092, LibName = "単位切替 mg/kg/hr + Diprivan" });
            LibAgentList.Add(new LibAgent() { LibNo = 0x0fff, LibName = "通信設定薬剤ライブラリ" });
            Task.Run(() => {
                if(SetSoftKey(SOFTKEY1) != 0) return;
                // Requests the library header. Its count field decides how many per-library
                // requests follow.
                int nRes = WaitSendCmd(0x02, 0x2000);
                if (nRes != 0)
                {
                    SetInfoMessage("薬剤ライブラリヘッダの取得に失敗しました" + nRes.ToString("X2") ,EVT_TIMEOUT);
                    SetSoftKey(SOFTKEY_OFF);
                    return;
                }
                Byte[] rb = ReplyData;
                // When the reply header is 01 01 00 (a status reply, as after a busy retry), the
                // executed command sits in bytes 5–7 and the data starts at 8. Otherwise the data
                // starts at 5.
                int n = (rb[1] == 0x01 && rb[2] == 0x01 && rb[3] == 0x00) ? 8 : 5;
                int cnt = 0;
                // The header must hold at least 12 data bytes. The library count is big-endian at
                // data offsets 3–4; a shorter header leaves the count at 0 and skips the loop.
                if (rb.Length >= n + 12)
                {
                    cnt = rb[n + 3] << 8 | rb[n + 4];
                    string s = string.Format("Stat:{0:X2}, " +
                        "Libs:{1:D}, Profs:{2:D}, CAdv:{3:D}, ColTbl:{4:D}, Sum:{5:X4}", nRes,
                        rb[n + 3] << 8 | rb[n + 4], rb[n + 5], rb[n + 6], rb[n + 9], rb[n + 10] << 8 | rb[n + 11]);
                    Debug.WriteLine(s + "\r\n" + BitConverter.ToString(rb));
                }
                // ポンプ内薬剤のまとめリスト
                for (ushort i = 1; i <= cnt; i++)
                {
                    // Each library i is requested with command 0x02 and subcommand i. A failed
                    // request is skipped silently.
                    if (WaitSendCmd(0x02, i) == 0)
                    {
                        rb = ReplyData;
                        // Each library record is 97 bytes long, starting at the data offset.
                        if (rb == null || rb.Length < n + 97) continue;
                        // h points at the command bytes, which are the executed-command bytes in
                        // the status-reply form.
                        int h = (n == 8) ? 5 : 1;   // コマンドの位置（処理確認要求の形式では実行コマンド）
                        int nt = rb[h] << 16 | rb[h + 1] << 8 | rb[h + 2];
                        // The name occupies 48 bytes of UTF-16BE, that is 24 characters, with
                        // trailing NULs removed.
                        string nm = Encoding.BigEndianUnicode.GetString(rb, n + 1, 48).TrimEnd((Char)0);
                        // The library number is taken from the low two command bytes, which equal
                        // the requested subcommand.
                        var item = new LibAgent() { LibNo = (UInt16)(rb[h + 1] << 8 | rb[h + 2]), LibName = nm, LibData = new Byte[97] };
                        Array.Copy(rb, n, item.LibData, 0, 97);
                        // LibAgentList is bound to the UI, so items are added on the dispatcher
                        // thread rather than the worker.
                        this.Dispatcher.Invoke(() => LibAgentList.Add(item));
                        // The checksum is checked only for replies to commands 0x020001–0x020bb7.
                        // It covers record bytes 0–94 and is compared with the big-endian value in
                        // bytes 95–96. A mismatch is only traced, and the item is still listed.
                        if (nt >= 0x020001 && nt < 0x020bb8)
                        {
                            int sb = CalcCheckSum(rb, n, n + 95);
                            int ss = (rb[95+n] << 8) + rb[96+n];
                            Trace.WriteLineIf(sb != ss, "薬剤ライブラリ取得時にチェックサムエラーが発生しました:" + nm);
                        }
                    }
                }
                SetSoftKey();
            });  // end Task.Run 
            // Set on the UI thread before the worker adds items; the ObservableCollection then
            // updates the list as they arrive.
            LibAgentLbx.ItemsSource = LibAgentList;
        }
        /// <summary>
        /// Switches the pump to the selected library. Nothing happens when nothing is selected.
        /// </summary>
        private void SetLibraryAgent()
        {
            var lib = (LibAgent)LibAgentLbx.SelectedItem;
            if (lib == null) return;
            ushort nLibNo = lib.LibNo;
            // Library number in big-endian order followed by seven 0xff bytes; for example, 4092
            // (0x0FFC) gives 0F FC FF FF FF FF FF FF FF.
            var param = new byte[9] { (byte)(nLibNo >> 8 & 0xff), (byte)(nLibNo & 0xff), 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, };
            Task.Run(() =>
            {
                int nRes = SendBinCmd(3, 0x5002, param);
                string s = (nRes == 0) ? lib.LibName + "に変更されました" : "変更時にエラーが発生しました - " + nRes.ToString("X2");
                SetInfoMessage(s, EVT_TIMEOUT);
                if (nRes == 0) MessageBox.Show("ポンプの情報を更新しました．薬剤リストの設定を確認してください",
                    "薬剤リスト確認", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }
        /// <summary>
        /// Builds a 121-byte library record from the agent's name, unit, dose and volume, with a
        /// checksum in the last two bytes. A worker then uploads it with 3/0x5003 and, on success,
        /// selects library 0x0fff with 3/0x5002.
        /// </summary>
        private void SetCommLibray(PpcAgent pa)
        {
            // The NUL is appended before encoding, so a short name ends with a 2-byte terminator;
            // for example, "ABC" becomes 8 bytes.
            Byte[] bAgName = Encoding.BigEndianUnicode.GetBytes(pa.AgentName + NulChr);
            int n = bAgName.Length;
            // A name longer than 48 bytes is cut to 48, and its last character is replaced by NUL;
            // for example, a 30-character name keeps 23 characters plus the terminator.
            if(n > 48) { bAgName[46] = 0x00; bAgName[47] = 0x00; n = 48; }
            byte[] param = new byte[121];
            param[0] = 0x00;
            Array.Copy(bAgName, 0, param, 1, n);
            // Zeroes the bytes after the name up to param[48], so the name field 1–48 is
            // NUL-padded.
            while (n<48)
            {
                param[++n] = 0x00;
            }
            param[49] = 0x7f;
            param[50] = 0xff;
            param[51] = 0xff;
            param[52] = 254;
            param[53] = 0;
            param[54] = 0;
            param[55] = 0;
            param[56] = 0;
            param[57] = 0;
            param[58] = 0;
            param[59] = 0;
            param[60] = 0;
            param[61] = 0;

            string s = pa.AgentUnitName;
            // Only three unit strings are accepted, with codes 0, 4 and 8 (the same codes as
            // ml/hr, μg/kg/min and mg/kg/hr in dcInjUnit). Any other unit shows a dialog and falls
            // back to 0.
            byte b = (s == "ml/hr") ? (byte)0 : (s == "μg/kg/min") ? (byte)4 : (s == "mg/kg/hr") ? (byte)8 : (byte)255;
            if(b == 255) {
                MessageBox.Show("スマートポンプで使用できない単位が指定されました．ml/hrに設定します",
                    "設定単位エラー", MessageBoxButton.OK, MessageBoxImage.Information);
                b = 0;
            }
            param[62] = b;
            param[63] = 0;
            param[64] = 0;
            param[65] = 0;
            param[66] = 0;
            param[67] = 0;
            param[68] = 0;
            param[69] = 0;
            param[70] = 0;
            param[71] = 0;
            param[72] = 0;
            param[73] = 0;
            param[74] = 3;
            param[75] = 19;
            param[76] = 0;
            param[77] = 0;

            // Concentration in hundredths, truncated and stored as three big-endian bytes; for
            // example, 200 over 20 gives 1000, stored as 00 03 E8.
            int dv = (int)(100.0 * pa.AgentDose / pa.AgentVolume);
            param[78] = (Byte)((dv >> 16) & 0xff);
            param[79] = (Byte)((dv >> 8) & 0xff);
            param[80] = (Byte)(dv & 0xff);
            param[81] = 0;
            param[82] = 0;
            param[83] = 0;
            param[84] = 0;
            param[85] = 0;
            param[86] = 0;
            param[87] = 0;
            param[88] = 0;
            param[89] = 0;
            param[90] = 0;
            param[91] = 0;
            param[92] = 1;
            param[93] = 0;
            param[94] = 20;

            param[117] = 0xff;
            param[118] = 0xff;

            // The checksum covers bytes 0–118 and is stored big-endian in bytes 119–120.
            int ck = CalcCheckSum(param, 0, 119);
            param[119] = (Byte)((ck >> 8) & 0xff);
            param[120] = (Byte)(ck & 0xff);
            // Runs on a worker because SendBinCmd blocks. The unit dialog above runs on the
            // calling thread beforehand.
            Task.Run(() => {
                int r = SendBinCmd(3, 0x5003, param);
                string str = (r == 0) ? pa.AgentName + " に薬剤を変更しました" : pa.AgentName + " に変更できませんでした - " + r.ToString("X2");
                SetInfoMessage(str, EVT_TIMEOUT);
                if (r != 0) return;
                // Selects library number 0x0fff, the fixed list entry where the uploaded record is
                // placed.
                byte[] p = { 0x0f, 0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff };
                r = SendBinCmd(3, 0x5002, p);
                if(r != 0)
                {
                    SetInfoMessage("ライブラリの切り替えに失敗しました", EVT_TIMEOUT);
                }
            });
        }
        /// <summary>
        /// Adds the one's complement of each byte from start up to but not including end, then
        /// complements the sum and keeps 16 bits. For example, bytes 01 02 give 0xFE + 0xFD =
        /// 0x1FB, and the result is 0xFE04.
        /// </summary>
        int CalcCheckSum(byte[] x,int start,int end)
        {
            int sum = 0;
            for (int i = start; i < end; i++) {
                sum += (byte)~x[i];
            }
            return ~sum & 0xffff;
        }
        #endregion
        /// <summary>
        /// After the base class updates the administered agent, that agent is uploaded to the pump
        /// as the communication library.
        /// </summary>
        protected override void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            base.UpdateButton_Click(sender, e);
            SetCommLibray(AdmAgent);
        }

        private void GetLibBtn_Click(object sender, RoutedEventArgs e)
        {
            GetAgentLibrary();
        }

        private void SetLibBtn_Click(object sender, RoutedEventArgs e)
        {
            SetLibraryAgent();
        }
        private void LibAgentLbx_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SetLibraryAgent();
        }

        private void MessageButton_Click(object sender, RoutedEventArgs e)
        {
            SendConfirmMessage();
        }
        /// <summary>
        /// Sends a text message for the pump to display. A random number in the text lets the user
        /// match the pump screen with the confirmation dialog. The command is sent without waiting
        /// and without the soft-key bracket.
        /// </summary>
        private void SendConfirmMessage()
        {
            if (tss == null)
            {
                SetInfoMessage("ポンプと通信することができません", EVT_TIMEOUT);
                return;
            }
            // Layout: byte 0 is the display action, bytes 1–120 hold the UTF-16BE text and byte
            // 121 is the display time.
            byte[] param = new byte[122];
            param[0] = 0;   // メッセージ表示開始
            param[121] = 1;   // 表示時間
            string s = "確認(" + SPump.GetRandom().ToString() + ") " + AdmAgent.AgentName;
            byte[] msg = Encoding.BigEndianUnicode.GetBytes(s);
            // Text longer than 120 bytes (60 characters) is cut off.
            Array.Copy(msg, 0, param, 1, Math.Min(msg.Length, 120));   // 表示時間(param[121])の手前まで

            SendTcpCmd(0x01, 0x0201, param);
            MessageBox.Show("ポンプに以下のメッセージを送信しました\r\n" + s, "ポンプメッセージ確認", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void LibAgentLbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void GetPtInfoBtn_Click(object sender, RoutedEventArgs e)
        {
            var bRes = GetPatientInfo(null);
            SetInfoMessage(bRes ? "paperChartから患者情報を取得しました" : "患者情報の取得に失敗しました", EVT_TIMEOUT);
        }

        /// <summary>
        /// Packs patient data into a 65-byte record and uploads it with 3/0x5004. Bytes 0–9 hold
        /// the BCD ID, 11–58 the UTF-16BE name, then age, sex−1, weight in tenths (big-endian
        /// 61–62) and height.
        /// </summary>
        private void SetPtInfoBtn_Click(object sender, RoutedEventArgs e)
        {
            Byte[] param = new Byte[65];
            int i;
            // Unused ID nibbles stay 0xff, so the ID field is padded with F nibbles.
            for (i = 0; i < 10; i++) param[i] = 0xff;
            // A missing ID is sent as "0", which encodes to 0F.
            string strid = PtInfo.ID is null ? "0" : PtInfo.ID;
            int len = strid.Length;
            // Two digits go into each byte, high nibble first, and an odd last digit is paired
            // with F. For example, "12345" gives 12 34 5F FF…. An ID over 20 characters leaves the
            // whole field 0xff.
            if (len <= 20)
            {
                int n = 0;
                for (i = 0; i < len / 2; i++)
                    param[n++] = (byte)((strid[2 * i] - ZeroChr) << 4 & 0xf0 | (strid[2 * i + 1] - ZeroChr) & 0x0f);
                if (len % 2 == 1)
                    param[n++] = (byte)((strid[2 * i] - ZeroChr) << 4 & 0xf0 | 0x0f);
            }
            else
            {
                Trace.WriteLine("患者ID文字列が長すぎます: " + strid);
            }
            param[10] = 0x0;
            // At most 48 bytes, that is 24 characters, are copied into bytes 11–58; a missing name
            // leaves them zero.
            Byte[] bname = Encoding.BigEndianUnicode.GetBytes(PtInfo.Name is null ? "" : PtInfo.Name);
            Array.Copy(bname, 0, param, 11, Math.Min(bname.Length, 48));
            param[59] = (byte)PtInfo.Age;
            param[60] = (byte)(PtInfo.Sex - 1);
            // Weight in tenths; for example, 55.5 gives 555, stored as 02 2B.
            int n2 = (int)(10.0 * PtInfo.Weight);
            param[61] = (byte)(n2 >> 8 & 0xff);
            param[62] = (byte)(n2 & 0xff);
            param[63] = (Byte)PtInfo.Height;
            param[64] = 0x00;

            // TSSポンプが複数接続されていたら確認を問う
            int tssCount = PumpList.Count((pmp) => pmp is TSSPump);
            // The question dialog and the blocking sends run on a worker. If the user answers Yes,
            // each TSS pump in PumpList receives the same record in turn through its own
            // SendBinCmd.
            Task.Run(() =>
            {
                if (tssCount > 1 && MessageBox.Show("複数のスマートポンプが接続されています\r\n他のポンプにも同じ情報を設定しますか",
                    "送信確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    foreach (SPump pmp in PumpList)
                    {
                        if (pmp is TSSPump) send2tss(pmp as TSSPump);
                    }
                }
                else
                {
                    send2tss(this);
                }
            });
            // Sends the shared param to the given pump and reports the result on that pump's own
            // panel.
            void send2tss(TSSPump tss)
            {
                int nRes = tss.SendBinCmd(0x03, 0x5004, param);
                string s = (nRes == 0) ? "患者情報をポンプに送信しました" : "ポンプ送信中にエラーが発生しました - " + nRes.ToString("X2");
                tss.SetInfoMessage(s, 3000);
            }

        }
        // for debug temp 2021.7.21
        void GetColorTable()
        {
            // Requests table 0x02/0x2300 inside the soft-key bracket and traces the raw reply.
            // ReplyData may still hold an earlier reply if this one failed.
            Task.Run(() =>
            {
                SendBinCmd(0x02, 0x2300, null);
                Trace.WriteLine("GetColorTable Result: " + BitConverter.ToString(ReplyData));
            });
        }

        /// <summary>
        /// Maps the dose-unit byte of pump information (byte 28) to its display text.
        /// </summary>
        public static Dictionary<byte, string> dcInjUnit = new Dictionary<byte, string>()
        {
            {  0x00, "ml/hr"},{  0x01, "ng/kg/min"},{  0x02, "ng/kg/hr"},{  0x03, "ng/kg/day"},
            {  0x04, "μg/kg/min"} ,{  0x05, "μg/kg/hr"},{  0x06, "μg/kg/day"} ,{  0x07, "mg/kg/min"},
            {  0x08, "mg/kg/hr"} ,{  0x09, "mg/kg/day"},{  0x0a, "g/kg/min"}  ,{  0x0b, "g/kg/hr"},
            {  0x0c, "g/kg/day"} ,{  0x11, "ng/min"}   ,{  0x12, "ng/hr"} ,{  0x13, "ng/day"}   ,
            {  0x14, "μg/min"} ,{  0x15, "μg/hr"} ,{  0x16, "μg/day"}  ,{  0x17, "mg/min"},
            {  0x18, "mg/hr"} ,{  0x19, "mg/day"} ,{  0x1a, "g/min"}   ,{  0x1b, "g/hr"},
            {  0x1c, "g/day"} ,{  0x21, "munit/kg/min"} ,{  0x22, "munit/kg/hr"},
            {0x23, "munit/kg/day"} ,{  0x24, "unit/kg/min"} ,{  0x25, "unit/kg/hr"}  ,{  0x26, "unit/kg/day"},
            {  0x27, "kunit/kg/min"}  ,{  0x28, "kunit/kg/hr"}  ,{  0x29, "kunit/kg/day"} ,
            {  0x2a, "mEq/kg/min"} ,{  0x2b, "mEq/kg/hr"} ,{  0x2c, "mEq/kg/day"} ,{  0x31, "munit/min"},
            {  0x32, "munit/hr"} ,{  0x33, "munit/day"} ,{  0x34, "unit/min"} ,{  0x35, "unit/hr"},
            {  0x36, "unit/day"} ,{  0x37, "kunit/min"} ,{  0x38, "kunit/hr"},{  0x39, "kunit/day"},
            {  0x3A, "mEq/min"} ,{  0x3b, "mEq/hr"} ,{  0x3c, "mEq/day"} ,{  0x41, "mmol/kg/min"},
            {  0x42, "mmol/kg/hr"} ,{  0x43, "mmol/kg/day"},{  0x44, "mol/kg/min"},{  0x45, "mol/kg/hr"},
            {  0x46, "mol/kg/day"} ,{  0x51, "mmol/min"} ,{  0x52, "mmol/hr"}  ,{  0x53, "mmol/day"}  ,
            {  0x54, "mol/min"},{  0x55, "mol/hr"} ,{  0x56, "mol/day"}
        };

        /// <summary>
        /// Maps concentration-unit bytes (pump-information bytes 34 and 62) to display text.
        /// </summary>
        public static Dictionary<byte, string> dcAgentUnit = new Dictionary<byte, string>()
        {
            {  0x00, "" },{ 0x11, "ng/ml" }, {0x12, "ug/ml"},{0x13, "mg/ml"},{0x14, "g/ml"}, { 0x15, "munit/ml" },
            {0x16, "unit/ml"}, {0x17, "kunit/ml"},{0x18, "mEq/ml"},{0x19, "mmol/ml"},{0x1a, "mol/ml"}
        };

        /// <summary>
        /// Maps the accumulated-unit byte (pump-information byte 86) to display text.
        /// </summary>
        public static Dictionary<byte, string> dcAccumUnit = new Dictionary<byte, string>()
        {
            {  0x00, "" },{0x11, "ng"}, {0x12, "ug"},{0x13, "mg"},{0x14, "g"}, { 0x15, "munit" },
            {0x16, "unit"}, {0x17, "kunit"},{0x18, "mEq"},{0x19, "mmol"},{0x1a, "mol"}
        };

        // for out software
        public static Dictionary<byte, ushort> dcInjUnitPpc = new Dictionary<byte, ushort>()
        {
            {  0x00, 0xc32 }, {0x01, 0xa94}, {0x02, 0xdb4}, {0x04, 0xd93}, {0x05, 0xdb3}, {0x07, 0xd92},
            {0x08, 0xdb2}, {0x0a, 0xd80}, {0x0b, 0xda0}, {0x11, 0xd14}, {0x12, 0xd34}, {0x14, 0xd13},
            {0x15, 0xd33}, {0x17, 0xd12}, {0x18, 0xd32}, {0x1a, 0xd00}, {0x1b, 0xd20}, { 0x3c, 0x1452 }
        };
        /// <summary>
        /// Like dcInjUnitPpc above it, this maps the same unit bytes as the display tables to this
        /// program's own ushort unit codes.
        /// </summary>
        public static Dictionary<byte, ushort> dcAgentUnitPpc = new Dictionary<byte, ushort>()
        {
            {  0x00, 0x200 }, { 0x11, 0x874 },{0x12, 0x873},{0x13, 0x872},{0x14, 0x860}
        };

        public static Dictionary<byte, ushort> dcAccumUnitPpc = new Dictionary<byte, ushort>()
        {
            {  0x00, 0x200 },{ 0x11, 0x6d4 },{0x12, 0x6d3},{0x13, 0x6d2},{0x14, 0x6c0},{ 0x18, 0x11f2 },
            {0x19, 0x11d2}, {0x1a, 0x11c0}
        };

        /// <summary>
        /// Reads the communication setup in three stages: the active setting number (0x01/0x0300),
        /// a header word (0x04/0x0030) and ten setting blocks (0x04/0x31–0x3A). It appends them as
        /// text and shows the text in a dialog once the worker ends, even if the worker stopped
        /// early.
        /// </summary>
        private async void GetCommSetting()
        {
            // Filled on the worker and read only after the await, so the dialog sees the completed
            // text.
            var sb = new StringBuilder(2000);
            await Task.Run(() =>
            {
                // 通信環境設定番号
                int nRes = WaitSendCmd(0x01, 0x0300);
                if (nRes != 0)
                {
                    SetInfoMessage("通信環境設定番号の取得に失敗しました" + nRes.ToString("X2"), EVT_TIMEOUT);
                    return;
                }
                Byte[] rb = ReplyData;
                // The same data-offset rule as in GetAgentLibrary: 8 after a 01 01 00 status
                // reply, otherwise 5.
                int n = (rb[1] == 0x01 && rb[2] == 0x01 && rb[3] == 0x00) ? 8 : 5;
                if (rb.Length <= n)
                {
                    SetInfoMessage("通信環境設定番号の取得に失敗しました", EVT_TIMEOUT);
                    return;
                }
                int no = rb[n];
                sb.AppendLine("通信環境設定番号: " + no.ToString());
                if (SetSoftKey(SOFTKEY1) != 0) return;
                // 通信環境ヘッダ情報の取得
                nRes = WaitSendCmd(0x04, 0x0030);
                if (nRes != 0)
                {
                    SetInfoMessage("通信環境ヘッダの取得に失敗しました" + nRes.ToString("X2"), EVT_TIMEOUT);
                    SetSoftKey();
                    return;
                }
                rb = ReplyData;
                n = (rb[1] == 0x01 && rb[2] == 0x01 && rb[3] == 0x00) ? 8 : 5;
                if (rb.Length < n + 2)
                {
                    SetInfoMessage("通信環境ヘッダの取得に失敗しました", EVT_TIMEOUT);
                    SetSoftKey();
                    return;
                }
                // The header is a big-endian word shifted right by one bit before being shown in
                // hex.
                int hd = (rb[n] << 8 | rb[n + 1]) >> 1;
                Trace.WriteLine("Comm Header = " + hd.ToString("X4"));
                sb.AppendLine("通信有効設定状況: " + hd.ToString("X4"));

                // Any failed or short block aborts the remaining blocks and turns the soft key
                // off.
                for (int i = 0; i < 10; i++)
                {
                    nRes = WaitSendCmd(0x04, (ushort)(0x31 + i));
                    if (nRes != 0)
                    {
                        SetInfoMessage("通信環境の取得に失敗しました" + nRes.ToString("X2"), EVT_TIMEOUT);
                        SetSoftKey();
                        return;
                    }
                    rb = ReplyData;
                    n = (rb[1] == 0x01 && rb[2] == 0x01 && rb[3] == 0x00) ? 8 : 5;
                    // Each block must reach offset 0x6a, the last byte of the wait-time field.
                    if (rb.Length < n + 0x6b)
                    {
                        SetInfoMessage("通信環境の取得に失敗しました", EVT_TIMEOUT);
                        SetSoftKey();
                        return;
                    }
                    sb.AppendLine("======");
                    sb.AppendLine("No." + (i + 1).ToString());
                    sb.AppendLine("通信名称:" + Encoding.BigEndianUnicode.GetString(rb, n + 1, 48).TrimEnd((Char)0));
                    // Setting 1 is the high nibble of offset 0x31. Setting 2 is the whole byte at
                    // 0x32, indexing the security list. Bits 0x40 and 0x80 of offset 0x33 are the
                    // periodic and event report switches.
                    sb.AppendLine("設定１:" + Cal.Num2Str(rb[n + 0x31] >> 4, "OFF|11b|11g"));
                    sb.AppendLine("設定２:" + Cal.Num2Str(rb[n + 0x32], "OPEN/NONE|OPEN/WEP1|OPEN/WEP2|OPEN/WEP3|OPEN/WEP4|WPA-PSK/TKIP|WPA-PSK/AES|WPA2-PSK/TKIP|WPA2-PSK/AES"));
                    sb.AppendLine("定期通知:" + ((rb[n + 0x33] & 0x40) == 0 ? "OFF" : "ON"));
                    sb.AppendLine("イベント通知:" + ((rb[n + 0x33] & 0x80) == 0 ? "OFF" : "ON"));
                    sb.AppendLine("SSID:" + Encoding.ASCII.GetString(rb, n + 0x34, 32).TrimEnd((Char)0));
                    sb.AppendLine("IP:" + rb[n + 0x55].ToString() + "." + rb[n + 0x56].ToString() + "." + rb[n + 0x57].ToString() + "." + rb[n + 0x58].ToString());
                    sb.AppendLine("Subnet:" + rb[n + 0x59].ToString() + "." + rb[n + 0x5A].ToString() + "." + rb[n + 0x5B].ToString() + "." + rb[n + 0x5C].ToString());
                    sb.AppendLine("GW:" + rb[n + 0x5d].ToString() + "." + rb[n + 0x5e].ToString() + "." + rb[n + 0x5f].ToString() + "." + rb[n + 0x60].ToString());
                    sb.AppendLine("DestIP:" + rb[n + 0x61].ToString() + "." + rb[n + 0x62].ToString() + "." + rb[n + 0x63].ToString() + "." + rb[n + 0x64].ToString());
                    sb.AppendLine("DstPort:" + (rb[n + 0x65] << 8 | rb[n + 0x66]).ToString());
                    sb.AppendLine("定期通信間隔:" + (rb[n + 0x67] << 8 | rb[n + 0x68]).ToString());
                    // Ports, interval and wait time are big-endian words. The wait time is divided
                    // by 1000 with integer division.
                    sb.AppendLine("受信待期間:" + ((rb[n + 0x69] << 8 | rb[n + 0x6a]) / 1000).ToString());
                }
                SetSoftKey();
            });
            // Runs back on the UI thread after the await, so the modal dialog is created there.
            var w = new RecvMessageDlg(sb.ToString()) { Title="通信環境情報" };
            w.ShowDialog();
        }

        private void FlowTbx_PreviewKeyDown(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the context menu on every opening, so the items reflect the current pump state
        /// and connection mode.
        /// </summary>
        private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var contextMenu = MakePumpContextMenu();
            ContextMenu = contextMenu;
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(makeMenuItem("確認メッセージ送信(_M)", (o, a) =>
            {
                SendConfirmMessage();
            }));
            contextMenu.Items.Add(makeMenuItem("動作情報リクエスト(_Q)", (o, a) =>
            {
                SendTcpCmd(0x01, 0x0000, null);
            }));
            contextMenu.Items.Add(new Separator());
            // Reading the pump's communication settings is offered only in STOP or a later state.
            if(PumpStat >= EN_PSTAT.STOP)
            {
                contextMenu.Items.Add(makeMenuItem("ポンプ通信設定取得(_P)", (o, a) =>
                {
                    GetCommSetting();
                }));
            }
            // Rack items appear only when the client is in RAC mode; with no client they are
            // hidden.
            if(tss?.nMode == (int)ID_MODE.RAC)
            {
                contextMenu.Items.Add(makeMenuItem("ラック通信設定取得(_R)", (o, a) =>
                {
                    tss?.GetRacSetting();
                }));
            }
            if (tss?.nMode == (int)ID_MODE.RAC)
            {
                contextMenu.Items.Add(makeMenuItem("ラック通信サンプル設定(_S)", (o, a) =>
                {
                    tss?.SetRacSetting();
                }));
                contextMenu.Items.Add(makeMenuItem("ラック通信環境設定(_N)", (o, a) =>
                {
                    tss?.SetRacLanNumber(3);
                }));
            }
            // The settings dialog needs a live client and is hidden when the Wpc start flag is
            // set.
            if(tss != null && !Wpc.IsStartByPaperChart)
            {
                contextMenu.Items.Add(makeMenuItem("通信環境確認(_C)", (o, a) =>
                {
                    var dlg = new TSSSettingDlg(this);
                    dlg.Show();
                }));
            }
        }

        /// <summary>
        /// Lists identification and flow fields and, when pump information is cached, decodes it.
        /// The first block needs 51 bytes and the TCI block needs 87.
        /// </summary>
        public override List<DispItem> GetDispItem()
        {
            var rp = new List<DispItem>()
            {
                new DispItem("PumpType",PumpItem.PumpTypeStr),
                new DispItem("PumpID",PumpItem.PumpID),
                new DispItem("DeviceID",DeviceID),
                new DispItem("接続モード",tss?.nMode == (int)ID_MODE.TSS ? "ポンプ単体" : tss?.nMode == (int)ID_MODE.RAC ? "ラック接続" : "---"),
                new DispItem("クライアントIP",tss?.strIPAddr),
                new DispItem("流量",PumpItem.PumpFlow.ToString()),
                new DispItem("積算量",PumpItem.PumpAccum.ToString()),
            };
            // Copied to a local so a Disconnected call during decoding cannot null it partway
            // through.
            if (binInfo != null)
            {
                Byte[] b = binInfo;
                // Multi-byte fields are big-endian. Occlusion pressure maps raw values below 0x0a
                // by subtracting 1 and the rest by subtracting 0x81, so both 0x03 and 0x83 show
                // "3". Unknown unit bytes show placeholders.
                if (b.Length >= 51)
                    rp.AddRange( new[]
                    {
                        new DispItem("ソフトウェアバージョン",(b[5] << 8 | b[6]).ToString("X4")),
                        new DispItem("動作状態",Cal.Num2Str(b[7] >> 4 & 0x0f,"停止|開始|スタンバイ|プライミング|HOB|HFB|電源OFF|エラー")),
                        new DispItem("警報情報",Cal.Bit2Str(b[10] << 16 | b[11] << 8 | b[12],
                            "シャットダウン予告警報|連携中断警報|完了警報|閉塞警報|シリンジ外れ警報|押子外れ警報|クラッチ外れ警報|シリンジ検出警報|残量警報|||||電源異常警報||ACケーブル外れ警報|流量未設定警報|流量・予定量大小判定警報|予定量未設定警報|バッテリ低下警報|開始忘れ警報|閉塞プリコーション|メンテナンスタイマ|バッテリ交換時期")),
                        new DispItem("電源状態",Cal.Num2Str(b[13] & 0x07,"バッテリ残量０|バッテリ残量<25%|バッテリ残量<45%|バッテリ残量<55%|バッテリ残量<70%|バッテリ残量≧70%")),
                        new DispItem("電源種別",Cal.Num2Str(b[13] >> 4 & 0x03,"バッテリ駆動|AC電源駆動|サブバッテリ駆動(電源異常警報)")),
                        new DispItem("閉塞モニタ",Cal.Num2Str(b[14] & 0x03,"|25%|50%|75%")),
                        new DispItem("動作モニタ",Cal.Bit2Str(b[14] & 0xfc, "|||警報音鳴動状態|キーロック状態|押子未セット|シリンジタグ認識あり")),
                        new DispItem("シリンジサイズ",Cal.Num2Str(b[15],"なし||5ml|10ml|20ml|30ml|50ml|予備")),
                        new DispItem("投与単位",dcInjUnit.ContainsKey(b[28]) ? dcInjUnit[b[28]] : "- ? -"),
                        new DispItem("体重",Cal.Bin2DblStr(0.1,new []{b[29],b[30]})),
                        new DispItem("薬剤濃度",Cal.Bin2DblStr(0.01,new []{b[31],b[32],b[33]})),
                        new DispItem("濃度単位",dcAgentUnit.ContainsKey(b[34]) ? dcAgentUnit[b[34]] : "?"),
                        new DispItem("薬剤ライブラリVer",(b[35] << 8 | b[36]).ToString("X4")),
                        new DispItem("薬剤ライブラリ番号",(b[37] << 8 | b[38]).ToString("X4")),
                        new DispItem("閉塞圧設定",Cal.Num2Str(b[39] < 0x0a ? b[39] - 0x01 : b[39] - 0x81,"1|2|3|4|5|6|7|8|9|10")),
                        new DispItem("HOB流量",(b[40] << 8 | b[41]).ToString()),
                        new DispItem("HFB投与量",Cal.Bin2DblStr(0.01,new []{b[42],b[43],b[44]})),
                        new DispItem("HFB投与時間",(b[45] << 8 | b[46]).ToString()),
                        new DispItem("HFB流量",Cal.Bin2DblStr(0.01,new []{b[47],b[48],b[49]})),
                        new DispItem("ディスポブランド番号",b[50].ToString()),
                    });
                // A maximum-concentration byte of 0 shows "---", and any other value is shown plus
                // 100. Times are shown as two-digit groups joined by hyphens.
                if (b.Length >= 87)
                    rp.AddRange( new[]
                    {
                        new DispItem("TCIライブラリVer",(b[51] << 8 | b[52]).ToString("X4")),
                        new DispItem("TCIライブラリ番号",b[53].ToString()),
                        new DispItem("最新TCIヒストリ番号",b[54].ToString()),
                        new DispItem("年齢",b[56].ToString()),
                        new DispItem("性別",b[57].ToString()),
                        new DispItem("身長",b[58].ToString()),
                        new DispItem("患者状態",b[59].ToString()),
                        new DispItem("目標濃度",Cal.Bin2DblStr(0.01,new[]{b[60],b[61]})),
                        new DispItem("目標濃度単位",dcAgentUnit.ContainsKey(b[62]) ? dcAgentUnit[b[62]] : "?"),
                        new DispItem("減衰時濃度",Cal.Bin2DblStr(0.01,new[]{b[63],b[64]})),
                        new DispItem("最大血中濃度%",b[65] == 0 ? "---" : (b[65] + 100).ToString()),
                        new DispItem("最大流量",Cal.Bin2DblStr(0.01,new[]{b[66],b[67],b[68]})),
                        new DispItem("血中濃度",Cal.Bin2DblStr(0.01,new[]{b[69],b[70],b[71]})),
                        new DispItem("効果部位濃度濃度",Cal.Bin2DblStr(0.01,new[]{b[72],b[73]})),
                        new DispItem("予測減退時間",string.Format("{0:D2}-{1:D2}-{2:D2}",b[74],b[75],b[76])),
                        new DispItem("経過時間",string.Format("{0:D2}-{1:D2}-{2:D2}",b[77],b[78],b[79])),
                        new DispItem("初期注入量",Cal.Bin2DblStr(0.1,new[]{b[80],b[81]})),
                        new DispItem("初期注入時間",string.Format("{0:D2}-{1:D2}",b[82],b[83])),
                        new DispItem("TCI積算量", (b[84] << 8 | b[85]).ToString()),
                        new DispItem("TCI積算単位",dcAccumUnit.ContainsKey(b[86]) ? dcAccumUnit[b[86]] : "- ? -"),
                    });
            }
            return rp;
        }

    }
}
