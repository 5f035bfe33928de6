/*
 * Connects this program to pump devices over TCP, either one pump talking directly (TSS mode) or a
 * rack that relays up to nine pump channels (RAC mode). Incoming frames go to ParseRecvData, which
 * checks the CRC, parses the XML, registers pumps found through FindPumpClass into lstTSSPump and
 * hands their payloads to each pump on a background task. Outgoing pump commands go through
 * SendTcpCmd, which wraps them differently depending on the mode the last received message set.
 * Rack settings commands use SendRacCmd, which blocks on waitRacEvent until ParseRecvData matches
 * the reply by lastRacCmd, so those calls run on worker tasks, one at a time.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.Threading;
using System.Windows;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading.Tasks;

using System.Xml;
using System.Xml.Linq;

namespace USP
{
    public class TSSClient
    {
        /// <summary>
        /// Prefixed to every outgoing XML message before it is framed by TSSServer.MakeCmdBytes.
        /// </summary>
        public const string XML_DEFINITION = "<?xml version=\"1.0\"?>";

        private const string NULL_STR = "";
        /// <summary>
        /// Separator for the comma-joined fields in rack status and settings values.
        /// </summary>
        private const char SPLIT_CHAR = ',';

        private const string WLAN_KEY = "YOUR_WLAN_KEY";

        /// <summary>
        /// Pumps already bound to this connection; the receive paths add to it and look pumps up in
        /// it by DeviceID.
        /// </summary>
        public List<TSSPump> lstTSSPump;
        /// <summary>
        /// Last DEVID seen for each rack channel CH1..CH9, index 0 being CH1, including the "X"
        /// placeholder.
        /// </summary>
        private string[] ChID = new string[9];

        public System.Net.Sockets.TcpClient Tcp { get; set; }

        public string DeviceID;

        private SerialPort com = null;

        public SerialPort Com
        {
            get { return com; }
            // Assigning a serial port switches the client into COM mode.
            set
            {
                com = value;
                nMode = (int)ID_MODE.COM;
            }
        }


        public string strIPAddr;

        /// <summary>
        /// Chosen by the last message type received: a CMD element sets TSS, a LIFECHK sets RAC;
        /// SendTcpCmd sends nothing in any other mode.
        /// </summary>
        public int nMode = (int)ID_MODE.NON;

        /// <summary>
        /// The whole received frame decoded as text, kept even when the frame is later rejected.
        /// </summary>
        public string RecvMessage { get; private set; }



        public TSSClient()
        {
            this.Tcp = null;
            this.com = null;
            this.lstTSSPump = new List<TSSPump>();
        }
        /// <summary>
        /// Closes the TCP connection only if still connected, and the serial port if one was
        /// assigned.
        /// </summary>
        public void Dispose()
        {
            if (this.Tcp != null && this.Tcp.Connected)
            {
                this.Tcp.Close();
            }
            if (this.Com != null)
            {
                this.Com.Close();
            }
        }

        /// <summary>
        /// Frame layout: one leading byte, the XML payload, four hex CRC characters, then one
        /// trailing byte. For a 20-byte frame the payload is bytes 1..14, the CRC text bytes
        /// 15..18. Six bytes is the minimum, leaving an empty payload.
        /// </summary>
        public void ParseRecvData(byte[] data)
        {
            RecvMessage = Encoding.UTF8.GetString(data);

            int len = data.Length;
            if (len < 6)
            {
                Trace.WriteLine(string.Format("TCP Recv Len:{0}", len));
                return;
            }
            string recvData = Encoding.UTF8.GetString(data, 1, len - 6);
            // CRC-CCITT (XMODEM start) over the payload, formatted as four uppercase hex digits
            // and compared as text, so received lowercase digits would not match.
            string clcSum = PpcCtrls.CcittCrc.CalcCrc(data, 1, len - 6, PpcCtrls.CcittCrc.START_XMODEM).ToString("X4");
            if (clcSum != Encoding.UTF8.GetString(data, len - 5, 4))
            {
                Trace.WriteLine(string.Format("TCP Recv Len:{0}, CalSum:{1}, RcvSum:{2}",
                    len, clcSum, Encoding.UTF8.GetString(data, len - 5, 4)));
                Trace.WriteLine("受信データ CRCエラーです．");
                return;
            }

            XDocument xdoc;
            try
            {
                xdoc = XDocument.Parse(recvData);
            }
            catch (XmlException ex)
            {
                Trace.WriteLine(ex.Message);
                return;
            }
            XElement xroot = xdoc.Root;
            string rootTag = xdoc.Root.Name.ToString();
            if (rootTag != "REP" && rootTag != "EVT")
            {
                Trace.WriteLine("サポートされていないROOTタグです");
                return;
            }

            /*      common      */
            XElement xdevid = xroot.Element("DEVID");
            if (xdevid == null)
            {
                Trace.WriteLine("デバイスIDが指定されていません");
                return;
            }
            // The device ID always follows the latest message, so later lookups in this method use
            // the sender's ID.
            if (xdevid.Value != this.DeviceID)
            {
                this.DeviceID = xdevid.Value;
            }
            /*  command common  */
            XElement xcmd = xroot.Element("CMD");
            if (xcmd != null)
            {
                TSSPump target_tssp = null;
                // The first direct pump message binds one pump via FindPumpClass; after that,
                // messages go only to a pump already in the list, and an unknown ID is dropped
                // silently.
                if (lstTSSPump.Count == 0)
                {
                    target_tssp  = FindPumpClass(DeviceID);
                    if (target_tssp == null)
                    {
                        Trace.WriteLine("一致するポンプクラスが見つかりません");
                        return;
                    }
                    target_tssp.tss = this;
                    target_tssp.SetPumpID(DeviceID);
                    target_tssp.PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                    lstTSSPump.Add(target_tssp);
                }
                else
                {
                    target_tssp = lstTSSPump.Find(x => x.DeviceID == DeviceID);
                }

                nMode = (int)ID_MODE.TSS;

                if (target_tssp != null)
                {
                    // Dispatched without waiting so the receive loop is not held up by pump
                    // processing.
                    Task.Run(() => target_tssp.RecvCmdData(xcmd.Value, rootTag));
                }
                return;
            }

            /*  rac/ch command  */
            XElement xracCmd = xroot.Element("RAC_CMD");
            XElement xracDat = xroot.Element("RAC_DAT");

            if (xracCmd?.Value == "LIFECHK" && xracDat != null)
            {
                nMode = (int)ID_MODE.RAC;

                XElement xracStat = xracDat.Element("RACSTATUS");
                if (xracStat != null)
                {
                    CheckRacStatus(xracStat.Value, out string err, out string stat);
                }
                // Each of the nine channel elements is handled independently; a failure on one
                // channel skips only that channel.
                for (int i = 0; i < 9; i++)
                {
                    XElement xch = xracDat.Element("CH" + (i + 1).ToString());
                    if (xch != null)
                    {
                        XElement xdev = xch.Element("DEVID");
                        if (xdev != null)
                        {
                            string devid = ChID[i] = xdev.Value;
                            // "X" marks an empty channel, which is recorded in ChID but not
                            // dispatched.
                            if (devid != "X")
                            {

                                TSSPump target_tssp = FindPumpClass(devid, xch.Name.ToString());

                                TSSPump found_tssp = lstTSSPump.Find(x => x.DeviceID == devid);
                                if (found_tssp == null)
                                {
                                    if (target_tssp != null)
                                    {
                                        target_tssp.tss = this;
                                        target_tssp.SetPumpID(devid);
                                        target_tssp.CH = xch.Name.ToString();
                                        target_tssp.PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
                                        lstTSSPump.Add(target_tssp);
                                    }
                                    else
                                    {
                                        Trace.WriteLine("一致するポンプクラスが見つかりません");
                                        continue;
                                    }
                                }
                                else
                                {
                                    // A registered pump is only fed when FindPumpClass still
                                    // resolves to the same object, so a channel whose ID now
                                    // matches another pump is skipped.
                                    if (target_tssp != found_tssp)
                                    {
                                        Trace.WriteLine("クラスに保存されているポンプと指定されたポンプが異なります");
                                        continue;
                                    }
                                }
                                Task.Run(() => target_tssp.RecvXmlData(xch));
                            }
                        }
                    }
                }
                return;
            }
            else if (xracCmd?.Value == "BRGPMPDAT" && xracDat != null)
            {
                XElement xnum = xracDat.Element("PMPCH");
                XElement xrep = xracDat.Element("REP");
                // A bridged pump reply carries its own REP with the pump's DEVID and base64 CMD,
                // passed on with the outer root tag.
                string sRepDevid = xrep?.Element("DEVID")?.Value;
                string sRepCmd = xrep?.Element("CMD")?.Value;
                TSSPump target_tssp = lstTSSPump.Find(x => x.DeviceID == sRepDevid);
                if (target_tssp != null)
                {
                    Task.Run(() => target_tssp.RecvCmdData(sRepCmd, rootTag));
                }
            }
            else if (xracCmd != null && xracCmd.Value == lastRacCmd)
            {
                lastRacDat = new XElement(xracDat);
                lastRacCmd = "";
                waitRacEvent.Signal();
            }

        }
        private byte bSeq = 0;
        /// <summary>
        /// Starts at 0, so the first call returns 1; after 126 it returns to 1, keeping the value
        /// in 1..126.
        /// </summary>
        public byte NextSeq()
        {
            this.bSeq = (byte)(this.bSeq + 1);
            if (this.bSeq > 126)
            {
                this.bSeq = 1;      // 0はイベント用
            }
            return this.bSeq;
        }
        
        private int nRacSeq = 0;
        /// <summary>
        /// Returns four digits: 1 gives "0001", and after "9999" the next call gives "0000".
        /// </summary>
        public string NextRacSeq()
        {
            this.nRacSeq ++;
            if (this.nRacSeq > 9999)
            {
                this.nRacSeq = 0;
            }
            return this.nRacSeq.ToString("0000");
        }

        /// <summary>
        /// Returns true only for "OK0" in the first field; every other code is traced. The four
        /// hardware, power, battery and rack fields are decoded only when exactly five fields
        /// arrive, e.g. "OK0,0,1,0,0" gives HW normal, AC powered, battery full, rack normal.
        /// </summary>
        private bool CheckRacStatus(string racs, out string errstr, out string statstr)
        {
            bool bret = false;
            string[] racSplit = racs.Split(SPLIT_CHAR);
            switch (racSplit[0])
            {
                case "OK0":
                    errstr = "正常動作";
                    bret = true;
                    break;
                case "BSY":
                    errstr = "BUSY状態につき実行不可";
                    break;
                case "E00":
                    errstr = "パラメータ異常";
                    break;
                case "E01":
                    errstr = "実行条件不成立による失敗";
                    break;
                case "E02":
                    errstr = "内部処理エラーによる失敗";
                    break;
                case "E03":
                    errstr = "外部からのエラー<ERR>タグによる応答タイムアウト";
                    break;
                case "E04":
                    errstr = "実行エラー内部データとの不整合";
                    break;
                case "E0M":
                    errstr = "内部メモリオーバーフロー";
                    break;
                case "SEQ":
                    errstr = "シーケンスNoエラー";
                    break;
                default:
                    errstr = "定義不明のエラー";
                    break;
            }
            if (bret != true)
            {
                Trace.WriteLine(errstr);
            }
            statstr = null;
            if (racSplit.Length == 5)
            {
                statstr = (racSplit[1] == "0") ? "HW正常動作時" :
                    (racSplit[1] == "1") ? "通信モジュール異常(WLAN)" :
                    (racSplit[1] == "2") ? "通信モジュール異常(LAN)" :
                    (racSplit[1] == "3") ? "通信モジュール異常(WLAN+LAN)" : "その他のHWエラー";
                statstr += ", ";
                statstr += (racSplit[2] == "0") ? "バッテリ駆動中" :
                    (racSplit[2] == "1") ? "AC駆動中" : "その他の電源";
                statstr += ", ";
                statstr += (racSplit[3] == "0") ? "バッテリ駆動中または満充電" :
                    (racSplit[3] == "1") ? "充電中" :
                    (racSplit[3] == "2") ? "バッテリ電圧低下" : "その他のバッテリ状態";
                statstr += ", ";
                statstr += (racSplit[4] == "0") ? "ラック正常" :
                    (racSplit[4] == "1") ? "ラックエラー" : "その他のラック状態";
            }
            if (statstr != null)
            {
                Trace.WriteLine(statstr);
            }

            return bret;
        }

        /// <summary>
        /// Binary packet: sequence byte, command byte, sub-command high then low byte (0x0102 gives
        /// 0x01, 0x02), then the data; it travels base64-encoded inside a REQ/CMD element.
        /// </summary>
        public async Task SendTcpCmd(TSSPump pump, byte cmd, UInt16 subcmd, byte[] data)
        {
            // 送信バイト配列作成
            int dlen = (data == null) ? 0 : data.Length;
            byte[] sbuf = new byte[4 + dlen];
            // SEQ=0-126 0はイベント用
            sbuf[0] = this.NextSeq();
            sbuf[1] = cmd;
            sbuf[2] = (byte)((subcmd >> 8) & 0xFF);
            sbuf[3] = (byte)(subcmd & 0xff);
            if (dlen > 0)
            {
                Array.Copy(data, 0, sbuf, 4, dlen);
            }

            // 送信するXMLを作成する
            string strCmd = "<REQ><DEVID>" + pump.DeviceID + "</DEVID>" +
                "<CMD>" + Convert.ToBase64String(sbuf) + "</CMD></REQ>";

            if (this.nMode == (int)ID_MODE.TSS)
            {
                byte[] wbuf = TSSServer.MakeCmdBytes(XML_DEFINITION + strCmd);
                await this.Tcp.GetStream().WriteAsync(wbuf, 0, wbuf.Length);
            }
            else if (this.nMode == (int)ID_MODE.RAC)
            {
                byte[] wbuf;
                // The channel number is the third character of the pump's CH name, so "CH3"
                // becomes "3"; the outer DEVID is the rack's own ID, not the pump's.
                string ch = pump.CH.Substring(2, 1);
                string xmlRacCmd = "<REQ><DEVID>" + this.DeviceID + "</DEVID>" +
                    "<SEQ_NO>" + this.NextRacSeq() + "</SEQ_NO>" +
                    "<RAC_CMD>BRGPMPDAT</RAC_CMD>" +
                    "<RAC_DAT><PMPCH>" + ch + "</PMPCH>"+ strCmd + "</RAC_DAT></REQ>";
                wbuf = TSSServer.MakeCmdBytes(XML_DEFINITION + xmlRacCmd);
                await this.Tcp.GetStream().WriteAsync(wbuf, 0, wbuf.Length);
                Trace.WriteLine("CH REQ:" + xmlRacCmd);
            }
        }
        /// <summary>
        /// Blocks the calling thread for up to EVT_TIMEOUT ms until ParseRecvData signals a reply
        /// with the same RAC_CMD. Because one lastRacCmd is shared, calls must not overlap; callers
        /// run them in sequence on a worker task.
        /// </summary>
        private void SendRacCmd(string cmd, string dat)
        {
            string xmlRacCmd = "<REQ><DEVID>" + this.DeviceID + "</DEVID>" +
                "<SEQ_NO>" + this.NextRacSeq() + "</SEQ_NO>" +
                "<RAC_CMD>" + cmd + "</RAC_CMD>" +
                "<RAC_DAT>" + dat + "</RAC_DAT></REQ>";
            byte[] wbuf = TSSServer.MakeCmdBytes(XML_DEFINITION + xmlRacCmd);
            lastRacDat = null;      // 応答が無ければ null のまま（前の応答を使わない）
            // Set before writing so a fast reply can already be matched.
            lastRacCmd = cmd;
            bWaitRes = true;
            this.Tcp.GetStream().WriteAsync(wbuf, 0, wbuf.Length);
            if (!waitRacEvent.Wait(EVT_TIMEOUT))
            {
                // Time Out
                lastRacCmd = "";    // 遅れて届いた応答は次のコマンドの応答にしない
                Trace.WriteLine("Time Out RacCmd - Cmd: " + cmd);
            }
            // Brings the count back to 1 so the next command waits again.
            waitRacEvent.Reset();
            bWaitRes = false;
        }

        /// <summary>
        /// Reads the active settings, marks SKY "1" to read the header and each numbered slot, then
        /// sets SKY back to "F". The text is collected on a worker task and shown in a dialog once
        /// that task completes.
        /// </summary>
        public async void GetRacSetting()
        {
            var sb = new StringBuilder(4000);
            await Task.Run(() => {
                SendRacCmd("GETCONNO", "");
                string err;
                XElement xstat = lastRacDat?.Element("RACSTATUS");
                if (xstat != null && CheckRacStatus(xstat.Value, out err, out string _))
                {
                    sb.AppendLine("[RAC選択中の通信環境設定]");
                    appendSettingValue(sb, lastRacDat);
                }

                SendRacCmd("SETSKY", "<SKY>1</SKY>");
            
                string[] acHead = null;
                SendRacCmd("GETCONHED", "");
                xstat = lastRacDat?.Element("RACSTATUS");
                if (xstat != null && CheckRacStatus(xstat.Value, out err, out string _))
                {
                    // EFFSET lists one flag per settings slot; its length decides how many
                    // GETCONFIG requests follow.
                    acHead = lastRacDat.Element("EFFSET").Value.Split(SPLIT_CHAR);
                    sb.Append("通信環境設定: ");
                    for (int i = 0; i<acHead.Length; i++)
                    {
                        sb.Append(rac_sta(acHead[i]));
                    }
                    sb.AppendLine("\r\n=====\r\n");
                }

                // 設定の読み込み
                for (int i = 0; acHead != null && i < acHead.Length; i++)
                {
                    // Slots are numbered from 1 with two digits, so index 0 requests "01".
                    SendRacCmd("GETCONFIG", "<SETNO>" + (i + 1).ToString("00") + "</SETNO>");
                    xstat = lastRacDat?.Element("RACSTATUS");
                    if (xstat != null && CheckRacStatus(xstat.Value, out err, out string _))
                    {
                        sb.AppendLine("[RAC通信環境設定" + (i + 1).ToString() + "] " + rac_sta(acHead[i]));
                        appendSettingValue(sb, lastRacDat);
                    }
                }
                SendRacCmd("SETSKY", "<SKY>F</SKY>");
            });
            var sdlg = new RecvMessageDlg(sb.ToString());
            sdlg.Title = "RAC通信環境情報";
            sdlg.ShowDialog();
       }
        /// <summary>
        /// Each element holds comma-separated fields; missing elements or fields print as empty
        /// strings via splitValue and item.
        /// </summary>
        private void appendSettingValue(StringBuilder sb, XElement x)
        {
            XElement xn = x.Element("SETNO");
            XElement xna = x.Element("SETNAME");
            XElement xlan = x.Element("LAN");
            XElement xwl = x.Element("WLAN");
            XElement xrf = x.Element("RF");
            XElement xs = x.Element("SERVER");

            sb.AppendLine("No.: " + xn?.Value);
            string[] nms = splitValue(xna);
            sb.AppendLine("設定名称: " + item(nms, 1));

            nms = splitValue(xlan);
            sb.AppendLine("有線LAN: " + rac_sta(item(nms, 0)) + item(nms, 1) + "/" + item(nms, 2) + " GW:" + item(nms, 3));

            nms = splitValue(xwl);
            sb.AppendLine("無線LAN: " + rac_sta(item(nms, 0)) + item(nms, 1) + "/" + item(nms, 2) + " GW:" + item(nms, 3));

            nms = splitValue(xrf);
            sb.AppendLine("無線設定: " + ((item(nms, 0)=="1")?"802.11b":"-") + " CH:" + item(nms, 1) + " SSID:" + item(nms, 2) + " 暗号化:" + rac_encyp(item(nms, 3)));

            nms = splitValue(xs);
            sb.AppendLine("接続先サーバ: " + item(nms, 0) + ":" + item(nms, 1));
            sb.AppendLine("定期通知: " + rac_onOff(item(nms, 2)));
            sb.AppendLine("イベント通知: " + rac_onOff(item(nms, 3)));
            sb.AppendLine("定期通知間隔: " + item(nms, 4));
            sb.AppendLine("受信待ち期間: " + item(nms, 5) + "msec");
            sb.AppendLine("=====");
        }

        /// <summary>
        /// A missing element yields an empty array rather than null.
        /// </summary>
        private static string[] splitValue(XElement x) => (x == null) ? new string[0] : x.Value.Split(SPLIT_CHAR);

        /// <summary>
        /// Out-of-range indices return "" instead of throwing.
        /// </summary>
        private static string item(string[] a, int i) => (i < a.Length) ? a[i] : "";


        internal static string rac_onOff(string x) => (x=="1")?"ON":(x=="0")?"OFF":"-";

        internal static string rac_sta(string x) => (x == "1") ? "有効 " : (x == "0") ? "無効 " : "-";

        internal static string rac_encyp(string x) => ( (x == "OP") ? "Open" :
            (x == "E1") ? "WEP1" :
            (x == "E2") ? "WEP2" :
            (x == "E3") ? "WEP3" :
            (x == "E4") ? "WEP4" :
            (x == "AT") ? "WPA/TKIP" :
            (x == "AA") ? "WPA/AES" :
            (x == "BT") ? "WPA2/TKIP" :
            (x == "BA") ? "WPA2/AES" : "?" );

        /// <summary>
        /// Writes a fixed configuration to slot 03 between SKY "1" and SKY "F"; the WLAN key is
        /// sent as hex and masked in the trace.
        /// </summary>
        public async void SetRacSetting()
        {
            await Task.Run(() => {
                SendRacCmd("SETSKY", "<SKY>1</SKY>");
                string key = ToHexString(WLAN_KEY);
                string xconf = "<SETNO>03</SETNO>" +
                    "<SETNAME>0,ORH3</SETNAME>" +
                    "<LAN>1,192.168.234.200,255.255.255.0,192.168.234.1</LAN>" +
                    "<WLAN>1,192.168.234.201,255.255.255.0,192.168.234.1</WLAN>" +
                    "<RF>1,AT,masuika,BA," + key + "</RF>" +
                    "<SERVER>192.168.234.30,50000,1,1,10,30000</SERVER>";
                Trace.WriteLine(xconf.Replace(key, "********"));
                SendRacCmd("SETCONFIG", xconf);
                XElement xstat = lastRacDat?.Element("RACSTATUS");
                if (xstat != null && CheckRacStatus(xstat.Value, out string err, out string stat))
                {
                    Trace.WriteLine("Err: " + err + ", Stat:" + stat);
                }
                SendRacCmd("SETSKY", "<SKY>F</SKY>");
            });
        }

        /// <summary>
        /// Numbers outside 1..10 are ignored. The header enabling slots 1 and 3 is written while
        /// SKY is "1", but the active slot is selected after SKY is set back to "F".
        /// </summary>
        public async void SetRacLanNumber(int n)
        {
            if (n<1 || n> 10)
            {
                return;
            }
            await Task.Run(() => {
                SendRacCmd("SETSKY", "<SKY>1</SKY>");
                SendRacCmd("SETCONHED", "<EFFSET>1,0,1,0,0,0,0,0,0,0</EFFSET>");
                SendRacCmd("SETSKY", "<SKY>F</SKY>");
                SendRacCmd("SETCONNO", "<SETNO>" + n.ToString("00") + "</SETNO>");
                XElement xstat = lastRacDat?.Element("RACSTATUS");
                if (xstat != null && CheckRacStatus(xstat.Value, out string err, out string stat))
                {
                    Trace.WriteLine("Err: " + err + ", Stat:" + stat);
                }
            });
 
        }

        /// <summary>
        /// Each ASCII byte becomes two uppercase hex digits, e.g. 'A' (0x41) becomes "41";
        /// characters outside ASCII are encoded as '?' first.
        /// </summary>
        string ToHexString(string str)
        {
            StringBuilder sb = new StringBuilder(128);
            byte[] bytes = Encoding.ASCII.GetBytes(str);
            for(int i=0; i < bytes.Length; i++)
            {
                sb.Append(HexChar[(bytes[i] >> 4) & 0xF]);
                sb.Append(HexChar[bytes[i] & 0xF]);
            }
            return sb.ToString();
        }
        private readonly char[] HexChar = {
            '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
        }; 

        /// <summary>
        /// Scans the global pump list for TSSPump entries. A 24-character ID supplies a pump ID
        /// from its last 10 characters. A match on DeviceID or that pump ID, channel name, or
        /// client IP is tested per pump, and the first pump in list order matching any of them
        /// wins.
        /// </summary>
        private TSSPump FindPumpClass(string id, string ch=null)
        {
            string pumpID = (id.Length == 24) ? id.Substring(14, 10) : null;
            foreach (SPump o in SPump.PumpList)
            {
                if (o is TSSPump)
                {
                    TSSPump t = (TSSPump)o;
                    if (pumpID != null)
                    {
                        if (t.DeviceID == id)
                        {
                            return t;
                        }
                        else if (t.PumpItem.PumpID == pumpID)
                        {
                            return t;
                        }
                    }
                    if (ch != null && t.CH == ch)
                    {
                        return t;
                    }
                    if (t.ClientIP == strIPAddr)
                    {
                        return t;
                    }
                }
            }
            return null;      
        }
        /// <summary>
        /// Count of 1: one Signal from ParseRecvData sets it, and SendRacCmd resets it afterwards.
        /// </summary>
        private readonly CountdownEvent waitRacEvent = new CountdownEvent(1);
        private const int EVT_TIMEOUT = 5000;

        /// <summary>
        /// Shared between the receive path and the thread blocked in SendRacCmd, hence volatile.
        /// </summary>
        private volatile bool bWaitRes = false;
        private volatile string lastRacCmd = null;
        private volatile XElement lastRacDat = null;
    }
}
