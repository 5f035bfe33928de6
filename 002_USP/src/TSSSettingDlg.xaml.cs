/*
 * Shows a pump's network settings, one text line per list item, when the window loads. GetCommStat
 * runs on a worker task. It reads the setting number, enables a soft key, reads the header and
 * then ten setting records, each time with WaitSendCmd followed by ReplyData. Once the soft key is
 * enabled, it is switched off on every exit. The collected text is split into lines and bound to
 * NetSetNameLv after the await.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;

using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace USP
{
    /// <summary>
    /// TSSSettingDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class TSSSettingDlg : System.Windows.Window
    {
        TSSPump pump;
        public TSSSettingDlg(TSSPump tssp)
        {
            InitializeComponent();
            pump = tssp; // TE-371本体
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetCommStat();
        }

        private async void GetCommStat()
        {
            // Filled inside the task and read only after the await returns.
            StringBuilder sb = new StringBuilder(2000);
            await Task.Run(() =>
           {
               int ec = pump.WaitSendCmd(1, 0x300, null);
               if (ec != 0)
               {
                   // After an early return the list still shows whatever lines were appended
                   // before it.
                   pump.SetInfoMessage("通信環境設定番号の取得に失敗しました" + ec.ToString("X2"), 2000);
                   return;
               }
               byte[] ra = pump.ReplyData;
               // The payload offset depends on the reply header: bytes 1 to 3 equal to 01 01 00
               // put the data at 8, otherwise at 5.
               int offset = (ra[1] == 0x01 && ra[2] == 0x01 && ra[3] == 0x00 ? 3 + 5 : 3 + 2);

               int comSet = ra[offset];
               sb.AppendLine("通信環境設定番号: " + comSet.ToString());

               // ソフトキーを有効にする -- 
               if (pump.SetSoftKey(TSSPump.SOFTKEY1) != 0)
                   return;

               // 通信環境ヘッダー
               ec = pump.WaitSendCmd(4, 0x30, null);
               if (ec != 0)
               {
                   pump.SetInfoMessage("通信環境ヘッダの取得に失敗しました" + ec.ToString("X2"), 2000);
                   pump.SetSoftKey(TSSPump.SOFTKEY_OFF);
                   return;
               }
               ra = pump.ReplyData;
               offset = (ra[1] == 0x01 && ra[2] == 0x01 && ra[3] == 0x00 ? 3 + 5 : 3 + 2);
               // Two big-endian bytes shifted right by one bit, e.g. 0x00,0x06 gives 0x0003.
               int hdr = (ra[offset] << 8 | ra[offset + 1]) >> 1;
               Trace.WriteLine("Comm Header = " + hdr.ToString("X4"));
               sb.AppendLine("通信有効設定状況: " + hdr.ToString("X4"));

               // TE-371の記録は10件までの様子
               for (int i = 0; i < 10; i++)
               {
                   // Records are addressed 0x31 to 0x3A, one per pass.
                   ec = pump.WaitSendCmd(4, (ushort)(0x31 + i), null);
                   if (ec != 0)
                   {
                       pump.SetInfoMessage("通信環境の取得に失敗しました" + ec.ToString("X2"), 2000);
                       pump.SetSoftKey(TSSPump.SOFTKEY_OFF);
                       return;
                   }
                   ra = pump.ReplyData;
                   offset = (ra[1] == 0x01 && ra[2] == 0x01 && ra[3] == 0x00 ? 3 + 5 : 3 + 2);
                   sb.AppendLine("======");
                   sb.AppendLine("No." + (i + 1).ToString());
                   // The name is 48 bytes of big-endian UTF-16 (24 characters) with trailing NULs
                   // removed.
                   sb.AppendLine("通信名称:" + Encoding.BigEndianUnicode.GetString(ra, offset + 1, 48).TrimEnd('\0'));
                   // The upper nibble picks a label from the pipe-separated list handed to
                   // Cal.Num2Str.
                   sb.AppendLine("設定１:" + Cal.Num2Str(ra[offset + 49] >> 4, "OFF|11b|11g"));
                   sb.AppendLine("設定２:" + Cal.Num2Str(ra[offset + 50], "OPEN/NONE|OPEN/WEP1|OPEN/WEP2|OPEN/WEP3|OPEN/WEP4|WPA-PSK/TKIP|WPA-PSK/AES|WPA2-PSK/TKIP|WPA2-PSK/AES"));
                   // Bit 6 of this byte is the periodic notification and bit 7 the event
                   // notification.
                   sb.AppendLine("定期通知:" + ((ra[offset + 51] & 0x40) == 0 ? "OFF" : "ON"));
                   sb.AppendLine("イベント通知:" + ((ra[offset + 51] & 0x80) == 0 ? "OFF" : "ON"));
                   sb.AppendLine("SSID:" + Encoding.ASCII.GetString(ra, offset + 52, 32).TrimEnd('\0'));
                   // Each IPv4 address is four single bytes in order.
                   sb.AppendLine("IP:" + ra[offset + 85] + "." + ra[offset + 86] + "." + ra[offset + 87] + "." + ra[offset + 88]);
                   sb.AppendLine("Subnet:" + ra[offset + 89] + "." + ra[offset + 90] + "." + ra[offset + 91] + "." + ra[offset + 92]);
                   sb.AppendLine("GW:" + ra[offset + 93] + "." + ra[offset + 94] + "." + ra[offset + 95] + "." + ra[offset + 96]);
                   sb.AppendLine("DestIP:" + ra[offset + 97] + "." + ra[offset + 98] + "." + ra[offset + 99] + "." + ra[offset + 100]);
                   sb.AppendLine("DstPort:" + (ra[offset + 101] << 8 | ra[offset + 102]));
                   sb.AppendLine("定期通信間隔:" + (ra[offset + 103] << 8 | ra[offset + 104]));
                   // Integer division by 1000, so 2500 shows 2.
                   sb.AppendLine("受信待期間:" + ((ra[offset + 105] << 8 | ra[offset + 106]) / 1000));
               } // for i

               pump.SetSoftKey(TSSPump.SOFTKEY_OFF);

           });
            // Runs on the calling UI thread after the task; empty lines are dropped.
            NetSetNameLv.ItemsSource = sb.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        #region 
        private void ListViewItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }
        #endregion
    }
}
