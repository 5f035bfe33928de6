/*
 * A SerialPort subclass that takes its settings from a "port:baud/parity/stop/data" string, turns
 * write failures into a false return plus a trace line, and resets its receive state on each Open.
 * Its optional OnDataRecv handler, attached through SetDataReceivedDefProc, collects bytes from
 * STX to the first ETX into RecvBuffer and passes each frame to the RecvDone delegate. Open has to
 * run first, because it allocates that buffer.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Diagnostics;


namespace USP
{
    public class PumpComPort : System.IO.Ports.SerialPort
    {
        /// <summary>
        /// Frame markers and buffer size used only by OnDataRecv; RecvBuffSize takes effect only if
        /// changed before the first Open, which allocates RecvBuffer once.
        /// </summary>
        public byte StxChr = 0x02;
        public byte EtxChr = 0x03;
        public int RecvBuffSize = 256;
        byte[] RecvBuffer;
        int iRecvOffs;
        int iRecvSize;
        /// <summary>
        /// Called with the shared RecvBuffer and the frame length, STX and ETX included; the buffer
        /// is reused for the next frame.
        /// </summary>
        public Action<byte[], int> RecvDone;

        //..........................
        //
        //    コンストラクタ
        //
        public PumpComPort(string para, int baudrate, Parity parity, StopBits stopbits, int databits)
        {
            // A write blocked longer than 100 ms throws TimeoutException, which Write turns into
            // false.
            base.WriteTimeout = 100;

            BaudRate = baudrate;
            Parity = parity;
            StopBits = stopbits;
            DataBits = databits;
            // Example: "COM3:9600/E/1/7" gives COM3, 9600 baud, even parity, one stop bit and 7
            // data bits; without a colon the arguments apply unchanged.
            string[] st = para.Split(':');     // [0]:ポート名　[1]:接続パラメータ
            PortName = st[0];
            if (st.Length > 1 && !string.IsNullOrWhiteSpace(st[1]))
            {
                // [1]の書式は "xxxx/n/s/n" の形式でxxxxがボーレート。/で区切ってn:パリティ ｓ:ストップビット n:データビット
                // デフォルトを設定して、n/s/nの３つ全部が有るならその値に書き換える
                string[] sp = st[1].Split('/');
                // An unparsable baud rate yields 0 from TryParse and fails the range check, as
                // does an out-of-range one, so the argument is used instead.
                int.TryParse(sp[0], out int br); BaudRate = (br >= 110 && br <= 256000) ? br : baudrate;
                // Only the first character of the parity field counts, and it must be upper case;
                // other characters keep the argument.
                if (sp.Length > 1) Parity = (sp[1][0] == 'N') ? Parity.None: (sp[1][0] == 'O') ? Parity.Odd : (sp[1][0] == 'E') ? Parity.Even : (sp[1][0] == 'M') ? Parity.Mark : (sp[1][0] == 'S') ? Parity.Space : parity;
                if (sp.Length > 2) StopBits = (sp[2] == "1") ? StopBits.One : (sp[2] == "2") ? StopBits.Two : (sp[2] == "1.5") ? StopBits.OnePointFive : stopbits;
                if (sp.Length > 3) { int.TryParse(sp[3], out int db); DataBits = (db >= 5 && db <= 8) ? db : databits; }
            }
        }

        //==========================================================
        //
        //      簡易送信
        //
        public bool Write(byte[] data, int off, int len)
        {
            try
            {
                base.Write(data, off, len);
            }
            catch (TimeoutException ex)
            {
                Trace.WriteLine("送信がタイムアウトになりました:" + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("送信時のエラーです:" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// データを送る
        /// </summary>
        /// <param name="data"></param>
        public bool Write(byte[] data)
        {
            return Write(data, 0, data.Length);
        }

        /// <summary>
        /// 文字列を送る
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool Write(string str)
        {
            if (str == null) return false;
            var data = System.Text.Encoding.ASCII.GetBytes(str);
            return Write(data, 0, data.Length);
        }

        //==========================================================
        //
        //      ポートのオープン
        //
        public bool Open()
        {
            // A second Open returns false instead of throwing and leaves the port as it is.
            if (IsOpen)
            {
                Trace.WriteLine("シリアルポートは既にオープンしています");
                return false;
            }

            try
            {
                base.Open();
                // Stale bytes are discarded and frame assembly restarts at offset 0.
                DiscardInBuffer();
                DiscardOutBuffer();
                if (RecvBuffer == null) RecvBuffer = new byte[RecvBuffSize];
                iRecvOffs = iRecvSize = 0;
            }
            catch (Exception ex)
            {
                // Any failure while opening is shown in a message box and reported as false.
                MessageBox.Show(ex.Message, "シリアルポートオープンエラー", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// デリゲートを使って受信と同時に動く関数を指定する
        /// </summary>
        /// <param name="fnc"></param>
        public void SetDataReceivedProc(SerialDataReceivedEventHandler fnc) { base.DataReceived += fnc; }

        /// <summary>
        /// このクラスの受信関数をデリゲートに登録
        /// </summary>
        public void SetDataReceivedDefProc() { base.DataReceived += OnDataRecv; }

        //==========================================================
        //
        //      受信処理
        //
        public void OnDataRecv(object sender, SerialDataReceivedEventArgs e)
        {
            int rdlen;
            if ((rdlen = BytesToRead) < 1) return;

            var buf = new byte[rdlen];
            int rdCnt = Read(buf, 0, rdlen);
            // STXが来るのを待つ
            int rdOff = 0;
            if (iRecvOffs == 0) while (buf[rdOff] != StxChr) if (++rdOff >= rdCnt) return;

            //.....受信処理を分析する
            while (rdOff < rdCnt)
            {
                // On overflow the partial frame is dropped, and scanning skips to the next STX.
                if (iRecvOffs >= RecvBuffer.Length)
                {
                    iRecvOffs = 0;
                    while (buf[rdOff] != StxChr) if (++rdOff >= rdCnt) return;
                }
                // The first ETX byte ends the frame, since this handler uses no length field.
                if ((RecvBuffer[iRecvOffs++] = buf[rdOff++]) == EtxChr)
                {
                    iRecvSize = iRecvOffs;
                    iRecvOffs = 0;
                    RecvDone?.Invoke(RecvBuffer, iRecvSize);
                    // Bytes after the ETX are skipped up to the next STX.
                    if (rdOff >= rdCnt) break;
                    while (buf[rdOff] != StxChr) if (++rdOff >= rdCnt) return;
                }
            }
        }
    }
}
