/*
 * PpcCtrls の使用例：シリアルポートから受けた "name,value" の行を，設定ファイルの同じ名前の
 * 項目（項目名，単位，変換式）で数値データにして記録プログラムへ送る．Windows でのみ動作する．
 */
using PpcCtrls;
using System;
using System.Windows.Forms;

namespace SerialReader
{
    public class MainForm : Form
    {
        private readonly PpcCtrl ppc;
        private readonly StatusStrip sbar = new StatusStrip();
        private readonly Label lastLine = new Label { Dock = DockStyle.Fill };

        public MainForm()
        {
            Text = "SerialReader";
            AllowDrop = true;
            Controls.Add(lastLine);
            Controls.Add(sbar);

            ppc = new PpcCtrl(this, "SerialReader.cfg");
            ppc.Init();
            ppc.CheckPortName();                                // port= の語，設定ファイルの port
            if (!ppc.IsStartByPaperChart)
            {
                ppc.AttachRunningNv();                          // 手で起動したときは動いている記録プログラムにつなぐ
            }
            ppc.Comm.ParseRecvData = ppc.Comm.RecvLineData;     // CR LF で区切る
            ppc.SetEvtDataRecv(DataReceived);
            ppc.InitStatBar(sbar);

            FormClosing += ppc.Form_Closing;
            FormClosed += (s, e) => ppc.Close();
            DragEnter += ppc.Form_DragEnter;
            DragDrop += ppc.Form_DragDrop;
            Shown += (s, e) =>
            {
                ppc.CheckFormHide();
                ppc.MonitorStart();
            };
        }

        // 受信した行（シリアルは 1 行，ドロップは複数行）を設定ファイルの項目に従って送る
        private void DataReceived(byte[] data, int len)
        {
            foreach (string l in Const.SJIS.GetString(data, 0, len).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = l.Trim();
                lastLine.Text = line;
                string[] nv = line.Split(',');
                if (nv.Length < 2 || ppc.KeyItemList == null || !ppc.KeyItemList.TryGetValue(nv[0].Trim(), out PpcItemUnit iu))
                {
                    continue;
                }
                ppc.SendNumData(new PpcNumData(iu.Item, iu.Unit, iu.TransformValue(nv[1].Trim())), DateTime.Now);
                ppc.SetStatBarTime(DateTime.Now);
            }
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
