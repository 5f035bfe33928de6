/*
 * Runs a TCP listener for pump connections and sends each new client a framed device-ID request.
 * Replies are read as framed messages: each burst is split at STX and ETX bytes, and each frame
 * goes to that connection's TSSClient for parsing. lstTSSClient ties each socket to its pumps,
 * which are told Disconnected when the read ends. Receiving is a chain of RecvDataAsync calls, one
 * per read burst, with any unfinished frame carried into the next call. MakeCmdBytes builds every
 * outgoing frame.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using PpcCtrls;

namespace USP
{
    public class TSSServer
    {
        private const string XML_REQUEST = "<?xml version=\"1.0\"?><REQ><DEVID></DEVID></REQ>";

        private TcpListener listener;
        private readonly byte[] initMessage;

        private List<TSSClient> lstTSSClient;

        /// <summary>
        /// The request frame is built once and reused for every new connection.
        /// </summary>
        public TSSServer()
        {
            lstTSSClient = new List<TSSClient>();
            initMessage = MakeCmdBytes(XML_REQUEST);
        }

        // 指定ポートでの接続受付を開始
        public void Start(int port)
        {
            IPAddress ipAddr = null;

            // ローカルホストを取得して、IPv4の有効なアドレスがあるかチェック
            foreach (var x in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (x.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddr = x;
                    break;
                }
            }
            // An IPv4 address on this host is required even though the listener binds to every
            // address.
            if (ipAddr == null)
            {
                Trace.WriteLine("このホストのIPv4アドレスが取得できません");
                return;
            }
            listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
            }
            catch(SocketException e)
            {
                Trace.WriteLine("指定ポートで待機を開始できませんでした - " + e.Message);
                return;
            }
            // The accept loop is not awaited; the continuation only logs when it faults.
            ListenAsync().ContinueWith(t => Trace.WriteLine("接続受付を終了しました - " + t.Exception.InnerException.Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }
        public void Stop()
        {
            // listener is set only once Start gets past the IPv4 check. Closing client sockets
            // makes their pending reads fail, and RecvDataAsync treats that as a disconnect.
            listener.Server.Close();
            listener.Stop();
            foreach (var x in lstTSSClient)
            {
                x.Tcp.Close();
            }
        }

        // 接続受付の非同期メソッド
        private async Task ListenAsync()
        {
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync();
                var tssc = new TSSClient();

                tssc.Tcp = tcp;
                // The client is listed before the request is sent; it is removed again if that
                // send fails.
                lstTSSClient.Add(tssc);

                // tcpクライアントのIPアドレスを取得
                IPEndPoint ipEnd = (IPEndPoint)tcp.Client.RemoteEndPoint;
                tssc.strIPAddr = ipEnd.Address.ToString();

                if (!tcp.Connected)
                    continue;

                try
                {
                    tcp.GetStream().Write(initMessage, 0, initMessage.Length);
                }
                catch (IOException e)
                {   // 接続直後に切れたクライアントは外して受付を続ける
                    Trace.WriteLine("接続要求を送信できませんでした - " + e.Message);
                    lstTSSClient.Remove(tssc);
                    tcp.Close();
                    continue;
                }
                // Not awaited, so one client's reads never hold up accepting the next client.
                _ = RecvDataAsync(tcp);     // 受信はクライアント毎に待つ（他の接続の受付を止めない）
            }
        }

        // 受信を処理する非同期メソッド
        private async Task RecvDataAsync(TcpClient tcp, byte[] rest = null)
        {
            // One read burst: bytes are collected until the stream reports nothing more available.
            // Bytes carried over in rest are placed in front of them.
            TSSClient tssc = lstTSSClient.Find(x => x.Tcp == tcp);
            if (tssc == null)
            {
                Trace.WriteLine("処理を行うための TSSClientが見つかりません");
            }
            byte[] buf = null;

            byte[] recv = new byte[1024];
            NetworkStream ns = tcp.GetStream();
            byte[] left = null;     // ETXがまだ来ていないメッセージ
            using (MemoryStream ms = new MemoryStream())
            {
                if (rest != null) ms.Write(rest, 0, rest.Length);   // 前回の続き
                do
                {
                    var rlen = 0;
                    try
                    {
                        rlen = await ns.ReadAsync(recv, 0, recv.Length);
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {   // 接続のリセットは切断として扱う
                        Trace.WriteLine(e.Message);
                    }
                    // A read of 0 bytes, or a reset or disposed socket, is a disconnect: the
                    // client's pumps are notified and the client is dropped.
                    if (rlen == 0)
                    {
                        Trace.WriteLine("Disconnect");
                        if (tssc != null)
                        {
                            tssc.Tcp = null;
                            foreach (var p in tssc.lstTSSPump)
                            {
                                p.Disconnected();
                            }
                            lstTSSClient.Remove(tssc);
                        }
                        tcp.Close();
                        ms.Close();
                        return;
                    }
                    ms.Write(recv, 0, rlen);
                } while (ns.DataAvailable);

                buf = ms.ToArray();
                ms.Close();
            }

            if (tssc != null && buf != null)
            {
                // Example: STX a ETX STX b ETX STX c gives two parsed frames, and STX c is kept in
                // left for the next read. A lone complete frame is passed whole. Parsing stops at
                // a position that does not hold STX, and the bytes from there on are not carried
                // over.
                int i = 0;      // STX位置のポインタ
                int j;          // ETX位置のポインタ
                int ln = buf.Length;

                // 1行にまとめられた複数メッセージの対応
                for (; i < ln; i = j + 1)
                {
                    if (buf[i] != Const.STX) break;      // チェック用STX出なければループ離脱

                    // ETX位置を探す(起点:既に位置確定しているSTX+1)
                    if ((j = Array.FindIndex(buf, i + 1, x => x == Const.ETX)) <= 0)
                    {
                        left = new byte[ln - i];    // 次の受信に続ける
                        Array.Copy(buf, i, left, 0, left.Length);
                        break;
                    }

                    if (j == ln - 1 && i == 0)
                    {
                        tssc.ParseRecvData(buf);
                        break;
                    }
                    // 処理コマンドのBYTE配列を切り出し（STX,ETXを含んだ）
                    byte[] cmd = new byte[j - i + 1];
                    Array.Copy(buf, i, cmd, 0, cmd.Length);
                    tssc.ParseRecvData(cmd);
                }
            }
            // Starts the next read burst, passing along any unfinished frame.
            _ = RecvDataAsync(tcp, left);
        }

        // 渡されたテキストをバイト列にして，TSSのコマンド形式に変換する
        public static byte[] MakeCmdBytes(string str)
        {
            // Frame layout is STX, the UTF-8 text, four upper-case hex digits of the CRC-16 over
            // the text, then ETX. That adds 6 bytes: a 10-byte text gives a 16-byte frame with the
            // CRC at positions 11 to 14 and ETX at 15.
            var cmd = Encoding.UTF8.GetBytes(str);
            var ans = new byte[cmd.Length + 6];
            ushort crc = CcittCrc.CalcCrc(cmd, cmd.Length, CcittCrc.START_XMODEM);
            var crc_chars = Encoding.UTF8.GetBytes(crc.ToString("X4"));

            ans[0] = Const.STX;
            Array.Copy(cmd, 0, ans, 1, cmd.Length);
            Array.Copy(crc_chars, 0, ans, cmd.Length + 1, 4);
            ans[cmd.Length + 5] = Const.ETX;

            return ans;
        }
    }

}
