/*
 * Wraps a serial port so that incoming bytes are cut into frames and handed to the application.
 * The DataReceived handler reads the bytes waiting and passes them to the ParseRecvData delegate.
 * That delegate is RecvRawData by default and can be swapped for RecvLineData, RecvStxEtxData or
 * RecvAdditionalByte, each of which copies bytes into RecvBuffer and calls RecvDone when a frame
 * ends. RecvDone passes the buffer and its length to EvtDataRecv through ctrlMain.Invoke. The
 * write offset and the nEtc and nRestLen flags are fields, so a frame can span several
 * DataReceived calls, and Open or InitReadBuffer must run first so that RecvBuffer exists.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;

namespace PpcCtrls
{
    /// <summary>　
    /// 通信用シリアルポートクラス
    /// </summary>
    public class PpcComm : SerialPort
    {
        /// <summary>制御用Baseクラス</summary>
        CtrlBase ctrlMain;

        /// <summary>環境変数クラス</summary>
        private PpcEnv env => ctrlMain.Env;

        /// <summary>受信バッファのサイズ</summary>
        private int iRecvBufferSize = 512;

        /// <summary>
        /// コミュニケーションステップ
        /// </summary>
        public enum CommStep
        {
            None = 0,
            Open = 1,
            Init = 10,
            Connect = 20,
            ReqSend = 30,
            ReqRecving = 31,
            ReqDone = 32
        };
        public CommStep Step;

        /// <summary> 内部受信バッファ </summary>
        private byte[] RecvBuffer;

        /// <summary>内部受信バッファ書き込みオフセット</summary>
        private int iRecvOffs;

        /// <summary>内部受信バッファ内データのサイズ</summary>
        private int iRecvSize;

        /// <summary>改行文字等メッセージ区切り文字コード配列</summary>
        public byte[] EOL = new byte[] { 0x0D, 0x0A };  // CR:LF

        /// <summary>
        /// データ受信時イベントハンドラ
        /// </summary>
        public Action<byte[],int> EvtDataRecv;

        /// <summary>
        /// シリアルポートエラー発生時イベントハンドラ
        /// </summary>
        public EventHandler<SerialErrorReceivedEventArgs> EvtErrorRecv;

        /// <summary>
        /// 受信データ処理デリゲート
        /// </summary>
        public Action<byte[], int> ParseRecvData;

        /// <summary>
        /// Set to 1 when a chunk ended right after EOL[0] in two-byte EOL mode, so the first byte
        /// of the next chunk is checked against EOL[1].
        /// </summary>
        int nEtc;
        /// <summary>
        /// Bytes still to collect after the EOL in RecvAdditionalByte before the frame is
        /// delivered.
        /// </summary>
        int nRestLen;
        /// <summary>
        /// Number of bytes RecvAdditionalByte adds to a frame after its EOL.
        /// </summary>
        public int AdditionalLength = 1;
        /// <summary>
        /// Index 0 is the byte that starts a frame in RecvStxEtxData, and index 1 is the byte that
        /// ends it.
        /// </summary>
        public byte[] StxEtx = new byte[] { 0x02, 0x03 };

        public PpcComm(CtrlBase ctrlBase)
        {
            ctrlMain = ctrlBase;

            DataReceived
                 += new SerialDataReceivedEventHandler(CommPort_DataReceived);
            ErrorReceived
                += new SerialErrorReceivedEventHandler(CommPort_ErrorReceived);
            ParseRecvData = RecvRawData;    // とりあえずRecvRawDadaで初期化

            Step = CommStep.None;

        }

        /// <summary>
        /// シリアルポートオープンメソッド
        /// </summary>
        public bool Open()
        {
            if (ctrlMain == null)
            {
                MessageBox.Show("コンポーネントが初期化されていません", "Init()エラー", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            try
            {
                // ReadBufferSize can only be set while the port is closed, so it is set before
                // base.Open.
                ReadBufferSize = 16384;
                base.Open();

                // Discarding both buffers drops bytes left from before this open, so parsing does
                // not begin in the middle of old data.
                DiscardInBuffer();
                DiscardOutBuffer();
                Step = CommStep.Open;
                // An existing buffer, such as one sized by InitReadBuffer, is kept.
                if (RecvBuffer == null) { RecvBuffer = new byte[iRecvBufferSize]; }
                return true;
            }
            catch (Exception ex)
            {
                Step = CommStep.None;
                ctrlMain.Alert(ex.Message, "シリアルポートオープンエラー");
                return false;
            }
        }

        public void Write(byte[] data)
        {
            base.Write(data, 0, data.Length);
        }

        /// <summary>
        /// データー受信イベントハンドラ
        /// </summary>
        private void CommPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises this on a secondary thread, not the UI thread. All bytes waiting
            // at this moment are read as one chunk.
            int len = BytesToRead;
            var buf = new byte[len];
            Read(buf, 0, len);
            // When the configuration has a RawDataFile entry, the unparsed chunk is appended to a
            // file named from that prefix, a timestamp and .dat.
            if (env != null && env.Conf.ContainsKey("RawDataFile"))
            {
                using (FileStream rawfile = new FileStream(env.Conf["RawDataFile"] + CtrlBase.NowToTimeStamp() + ".dat", FileMode.Append))
                { 
                    rawfile.Write(buf, 0, len);
                    rawfile.Close();
                }   // end of using
            }
            ParseRecvData(buf, len);
        }

        /// <summary>
        /// 受信データブロック完成時処理 
        /// </summary>
        /// <remarks>
        /// 受信データ取得と受信デリゲートイベントハンドラの呼び出し
        /// </remarks>
        public void RecvDone()
        {
            // The frame length comes from the write offset, which is then reset to 0 so the next
            // stored byte starts a new frame.
            iRecvSize = iRecvOffs;  // 完成した受信データのサイズ
            iRecvOffs = 0;
            if (env != null && env.Conf.ContainsKey("RecvDataFile"))
            {
                using (FileStream rcvfile = new FileStream(env.Conf["RecvDataFile"] + CtrlBase.NowToTimeStamp() + ".rcv", FileMode.Append))
                {
                        rcvfile.Write(RecvBuffer, 0, iRecvSize);
                        rcvfile.Close();
                }   // end of using
            }   // end if

            if (EvtDataRecv != null)
            {
                // Only the first iRecvSize bytes of RecvBuffer belong to this frame.
                ctrlMain.Invoke(EvtDataRecv, RecvBuffer, iRecvSize);
            }
            else
            {
                CtrlBase.Log("データ受信時のイベントハンドラが設定されていません");
            }


        }

        /// <summary>
        /// エラーイベント受信時の処理
        /// </summary>
        private void CommPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (EvtErrorRecv != null)
            {
                // Serial errors are forwarded the same way as data, and without a handler they are
                // only logged.
                ctrlMain.Invoke(EvtErrorRecv, sender, e);
            }
            else
            {
                CtrlBase.Log("シリアルポートエラー発生時のイベントハンドラが設定されていません");
            }

        }

        /// <summary>
        /// 受信データそのままデリゲートメソッドの呼び出し
        /// </summary>
        /// <param name="buf">受信バッファ</param>
        /// <param name="len">受信データのバイト長</param>
        public void RecvRawData(byte[] buf, int len)
        {
            int src = 0;
            // Chunks longer than the buffer go out in buffer-sized pieces: with a 512-byte buffer
            // and 1200 bytes received, RecvDone fires for 512, 512 and then 176 bytes. Each piece
            // overwrites RecvBuffer from index 0, and a zero-length chunk still calls RecvDone
            // with size 0.
            while (len > iRecvBufferSize)
            {   // 受信サイズが受信バッファサイズより大きい場合，
                Array.Copy(buf, src, RecvBuffer, 0, iRecvBufferSize);
                iRecvOffs = iRecvBufferSize;
                RecvDone();
                len -= iRecvBufferSize;
                src += iRecvBufferSize;
            }   // end of while
            Array.Copy(buf, src, RecvBuffer, 0, len);
            iRecvOffs = len;
            RecvDone();
        }

        /// <summary>
        /// 受信バッファへの1バイト書き込み（バッファが満杯の場合は先に受信完了処理を行う）
        /// </summary>
        /// <param name="b">書き込むバイト</param>
        private void StoreRecvByte(byte b)
        {
            // A full buffer is sent out as a frame before the byte is stored, so a message longer
            // than the buffer arrives over several EvtDataRecv calls.
            if (iRecvOffs >= RecvBuffer.Length)
            {
                RecvDone();
            }
            RecvBuffer[iRecvOffs++] = b;
        }

        /// <summary>
        /// Cuts frames at EOL, which may be one or two bytes, and keeps the EOL bytes at the end of
        /// each frame. Example with CR LF: the chunk "AB\r" stores A, B and CR and sets nEtc. The
        /// next chunk, "\nC", stores LF and delivers the four bytes "AB\r\n", then keeps C for the
        /// following frame.
        /// </summary>
        public void RecvLineData(byte[] buf, int len)
        {
            int iPos = 0;
            if (nEtc == 1)  //	「0x0D」をサーチ済みの場合
            {
                nEtc = 0;       // 状態クリア（次の文字がLFでなくても）
                StoreRecvByte(buf[iPos++]);
                if (buf[iPos - 1] == EOL[1])
                {
                    if (EOL.Length == 2)
                    {	// 2文字終端
                        RecvDone();   // 受信完了
                    }
                }   // end if 0x0a
            }   //? end   状態、「0x0D」をサーチ済み

            while (iPos < len)   // バッファサイズを超えるまでループ
            {
                StoreRecvByte(buf[iPos++]);
                if (buf[iPos - 1] == EOL[0])   //低位バイト（EOL[0]）チェック
                {
                    if (EOL.Length == 1)  // ?終端長が1の時
                    {
                        RecvDone();   // 受信完了
                    }
                    else if (EOL.Length == 2)   // ?終端文字長が2のとき
                    {
                        // EOL[0] was the last byte of this chunk, so the check for EOL[1] waits
                        // for the next call.
                        if (iPos >= len)	// 受信バッファ内部チェック
                        {
                            nEtc = 1;	// もう一文字分次のバッファを読む
                        }
                        else
                        { // 受信バッファ内の場合
                            StoreRecvByte(buf[iPos++]);	// 末尾文字代入
                            if (RecvBuffer[iRecvOffs - 1] == EOL[1])	// 高位バイト（EOL[1]）チェック
                            {
                                RecvDone();   // 受信完了		
                            }   // end if	EOL.buf[1]チェック
                        }   // end if	 受信バッファ内部チェック
                    }
                }   // EOL.buf[0]チェック
            }   // end while
        }

        /// <summary>
        /// Cuts frames that begin with StxEtx[0] and end with StxEtx[1], keeping both bytes in the
        /// frame. While no frame is open (offset 0), bytes before the start byte are dropped.
        /// Example: 'x', 0x02, 'A', 0x03 drops 'x' and delivers 0x02, 'A', 0x03. A frame not yet
        /// ended keeps its offset, so the next call skips the search and goes on storing.
        /// </summary>
        public void RecvStxEtxData(byte[] buf, int len)
        {
            int iPos = 0;
            while (iPos < len)
            {
                if (iRecvOffs == 0)
                {
                    // The search consumes the start byte, which is then written to index 0
                    // directly. Returning when the chunk runs out leaves the offset at 0, so the
                    // next call searches again.
                    while (buf[iPos++] != StxEtx[0])
                    {
                        if (iPos >= len) return;
                    }
                    RecvBuffer[0] = StxEtx[0]; iRecvOffs = 1;
                } 

                while (iPos < len)   // バッファサイズを超えるまでループ
                {
                    StoreRecvByte(buf[iPos++]);
                    if (RecvBuffer[iRecvOffs - 1] == StxEtx[1])   // STX以降でETXが検知されない限りループする
                    {
                        RecvDone();   // 受信完了
                        if (iPos >= len) return;
                        // After a frame ends, the outer loop searches the rest of the chunk for
                        // the next start byte.
                        break;  //  残りデータを先頭の定型メッセージ検索に使用する
                    }   // end if
                }   // end while
            }   // end while
        }

        /// <summary>
        /// Works like RecvLineData, but after the EOL it takes AdditionalLength more bytes and
        /// delivers the frame when nRestLen reaches 0. Example with CR LF and AdditionalLength 1:
        /// "AB\r\nX" gives one five-byte frame ending in X. nRestLen and nEtc carry over when the
        /// EOL or the extra bytes cross a chunk boundary.
        /// </summary>
        public void RecvAdditionalByte(byte[] buf, int len)
        {
            int iPos = 0;
            if (nEtc == 1)  //	前のバッファ末尾が「0x0D」だった場合
            {
                nEtc = 0;
                StoreRecvByte(buf[iPos++]);  // 第２終端文字;
                if (buf[iPos - 1] == EOL[1])
                {
                    // The deferred EOL[1] has arrived, so counting of trailing bytes starts now.
                    nRestLen = AdditionalLength;
                }
            }   //? end   状態、「0x0D」をサーチ済み

            while (iPos < len)   // バッファサイズを超えるまでループ
            {
                if (nRestLen > 0)   // 受信文字が残っている場合
                {
                    // Trailing bytes are stored without any EOL check, even when they equal an EOL
                    // byte.
                    StoreRecvByte(buf[iPos++]);  // 受信文字をそのまま受信バッファに書き込む
                    if (--nRestLen == 0)
                    {
                        RecvDone();
                    }
                }  // end if 受信データ残バイト数
                else
                {
                    StoreRecvByte(buf[iPos++]);
                    if (buf[iPos - 1] == EOL[0])   //低位バイト（EOL[0]）チェック
                    {
                        if (EOL.Length == 1)  // ?終端長が1の時
                        {
                            // With a one-byte EOL, the trailing count starts right after EOL[0].
                            nRestLen = AdditionalLength;
                        }
                        else if (EOL.Length == 2)   // ?終端文字長が2のとき
                        {
                            if (iPos >= len)	// 受信バッファ内部チェック
                            {
                                nEtc = 1;	// もう一文字分次のバッファを読む
                            }
                            else
                            { // 受信バッファ内の場合
                                StoreRecvByte(buf[iPos++]);	// 末尾文字代入
                                if (RecvBuffer[iRecvOffs - 1] == EOL[1])	// 高位バイト（EOL[1]）チェック
                                {
                                    nRestLen = AdditionalLength;
                                }   // end if	EOL.buf[1]チェック
                            }   // end if	 受信バッファ内部チェック
                        }   // 終端2文字チェック
                    }   // EOL.buf[0]チェック
                }  // end if
            }   // end while
        }

        /// <summary>
        /// 受信バッファ初期化
        /// </summary>
        /// <param name="iBufferSize">
        /// 受信バッファ初期化時の受信バッファサイズ指定（0の場合は512）
        /// </param>
        public void InitReadBuffer(int iBufferSize = 0)
        {
            // Zero selects the default of 512. The new array replaces any earlier buffer and the
            // offsets restart at 0, dropping a partly received frame.
            iRecvBufferSize = (iBufferSize == 0) ? 512 : iBufferSize;
            RecvBuffer = new byte[iRecvBufferSize];
            iRecvSize = iRecvOffs = 0;
        }

        /// <summary>
        /// 通信パラメーター（文字列形式）
        /// </summary>
        public string CommParameter
        {
            get
            {
                char par2char()
                {
                    switch (Parity)
                    {
                        case Parity.None: return 'n';
                        case Parity.Even: return 'e';
                        case Parity.Odd: return 'o';
                        case Parity.Space: return 's';
                        case Parity.Mark: return 'm';
                    }
                    return '?';
                }
                string stopbits2str()
                {
                    if (StopBits == StopBits.One) { return "1"; }
                    if (StopBits == StopBits.OnePointFive) { return "1.5"; }
                    if (StopBits == StopBits.Two) { return "2"; }
                    if (StopBits == StopBits.None) { return "0"; }
                    return "?";
                }
                // Example: COM3 at 9600 baud with no parity, one stop bit and 8 data bits gives
                // "COM3:/9600/n/1/8", which the setter reads back.
                return $"{PortName}:/{BaudRate:D}/{par2char()}/{stopbits2str()}/{DataBits}";
            }

            set
            {
                // The port name is everything before the last colon and must be at least three
                // characters long. If it is shorter or there is no colon, the whole value becomes
                // the port name and nothing else changes.
                var colonPos = value.LastIndexOf(':');

                if (colonPos > 2)
                {   // ポート名は最短でCOM1=4Bytes
                    PortName = value.Substring(0, colonPos);    // ポートを表す文字列を分離する
                    // The split covers the whole string, so array[0] is the port name with its
                    // colon and the settings start at array[1]. Example: "COM3:/19200/e/2/7" sets
                    // 19200 baud, even parity, two stop bits and 7 data bits.
                    var array = value.Split('/');
                    if (array.Length > 1)
                    {
                        // A baud rate that does not parse leaves BaudRate unchanged.
                        if (int.TryParse(array[1].Trim(), out int itmp))
                        {
                            BaudRate = itmp;
                        }
                    }
                    if (array.Length > 2)
                    {
                        // Only the first letter picks the parity, in either case, and an unknown
                        // letter falls back to None.
                        switch (array[2].ToLower()[0])
                        {
                            case 'n': Parity = Parity.None; break;
                            case 'e': Parity = Parity.Even; break;
                            case 'o': Parity = Parity.Odd; break;
                            case 's': Parity = Parity.Space; break;
                            case 'm': Parity = Parity.Mark; break;
                            default: Parity = Parity.None; break;
                        }
                    }
                    if (array.Length > 3)
                    {
                        // Unrecognised stop bit text falls back to One.
                        switch (array[3].Trim())
                        {
                            case "1": StopBits = StopBits.One; break;
                            case "1.5": StopBits = StopBits.OnePointFive; break;
                            case "2": StopBits = StopBits.Two; break;
                            default: StopBits = StopBits.One; break;
                        }
                    }
                    if (array.Length > 4)
                    {
                        if (int.TryParse(array[4].Trim(), out int itmp))
                        {
                            if (itmp < 6 || itmp > 8)
                            {
                                DataBits = 8;   // 6~8以外のビット長が指定されたらデフォルト値代入
                            }
                            else DataBits = itmp;   // 指定ビット長代入
                        }
                    }
                }

                else
                {    // ポート名が最短共に例外動作
                    PortName = value;
                }
            }
        }

        /// <summary>
        /// Parses param the same way as the CommParameter setter and returns the resulting
        /// PortName, which is the whole string when there is no usable colon.
        /// </summary>
        public string SetCommParameter(string param)
        {
            var colonPos = param.LastIndexOf(':');

            if (colonPos > 2)
            {   // ポート名は最短でCOM1=4Bytes
                PortName = param.Substring(0, colonPos);    // ポートを表す文字列を分離する
                var array = param.Split('/');
                if (array.Length > 1)
                {
                    if (int.TryParse(array[1].Trim(), out int itmp))
                    {
                        BaudRate = itmp;
                    }
                }
                if (array.Length > 2)
                {
                    switch (array[2].ToLower()[0])
                    {
                        case 'n': Parity = Parity.None; break;
                        case 'e': Parity = Parity.Even; break;
                        case 'o': Parity = Parity.Odd; break;
                        case 's': Parity = Parity.Space; break;
                        case 'm': Parity = Parity.Mark; break;
                        default: Parity = Parity.None; break;
                    }
                }
                if (array.Length > 3)
                {
                    switch (array[3].Trim())
                    {
                        case "1": StopBits = StopBits.One; break;
                        case "1.5": StopBits = StopBits.OnePointFive; break;
                        case "2": StopBits = StopBits.Two; break;
                        default: StopBits = StopBits.One; break;
                    }
                }
                if (array.Length > 4)
                {
                    if (int.TryParse(array[4].Trim(), out int itmp))
                    {
                        if (itmp < 6 || itmp > 8)
                        {
                            DataBits = 8;   // 6~8以外のビット長が指定されたらデフォルト値代入
                        }
                        else DataBits = itmp;   // 指定ビット長代入
                    }
                }
            }

            else
            {    // ポート名が最短共に例外動作
                PortName = param;
            }
            return PortName;
        }
    }
}
