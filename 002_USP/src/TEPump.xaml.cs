/*
 * Drives a TE-series syringe pump over a serial link. Init opens the port and sends an
 * identification request, OnTimer repeats it for the next model while nothing answers, and
 * RecvDone picks a TEData decoder from the model code in the reply. After that OnTimer polls every
 * fourth tick and RecvDone hands replies to the decoder, sending a follow-up subcommand when
 * asked. TpCode holds the identified model; zero means none is known yet.
 */
using PpcCtrls;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace USP
{
    public partial class TEPump : SPump
    {
        public PatientInfo Patient { get { return PtInfo; } }
        public List<PpcAgent> AgList { get { return AgentList; } }
        public List<string> AgUnitList { get { return UspConst.AgentUnitList; } }
        public List<string> AgFmtList { get { return UspConst.AgentFormatList; } }
        public bool IsSeqStarted { get { return false; } }

		const byte STX = 0xFF;
		const byte ETX = 0x00;

		byte TpCode;
		/// <summary>
		/// Index 0 is replaced by TpCode, index 5 by the SEQ and index 7 by the subcommand before
		/// each send.
		/// </summary>
		private byte[] NegoMessage = new byte[] { STX,0,0,0,0,0,1,0};
		private byte[] InitNego = new byte[] { UspConst.TE371, 0, 0, 0, 0, 0, 1, 0};
		TEData te;
		int ElapseTime;

		readonly byte[] TPList = { UspConst.TE371, UspConst.TE352, UspConst.TE332, UspConst.TE161, UspConst.TE131 };
		int nTPListIndex;
		byte bSeq;

		public TEPump()
        {
            InitializeComponent();
            PumpItem.PumpType = EN_PUMPTYPE.TE;
            this.DataContext = this;
            this.Loaded += delegate {
                SetDefaultAgent(AgentCbx);
            };
        }

        /// <summary>
        /// シリアルポートをオープンして、初期化する
        /// </summary>
        public override void Init()
		{
			base.Init();
			pumpCom = new PumpComPort(PortParam,9600,Parity.None, StopBits.Two, 8);
			pumpCom.SetDataReceivedDefProc();
			pumpCom.ReadBufferSize = 256;
			pumpCom.StxChr = STX;
			pumpCom.EtxChr = ETX;
            pumpCom.RecvDone = RecvDone;
            // CheckPump only sends while PumpStat is PORTOPEN, which Open sets, so Open must
            // succeed first.
            if (Open())
            {	// ポートオープンを確実に実施できたら、CheckPumpで接続を確認する
                CheckPump();
            }
        }

		public override bool Open()
		{
			if (pumpCom.Open())
			{
				PumpItem.PumpStat = EN_PSTAT.PORTOPEN;
				return true;
			}
			else
			{
				PumpItem.PumpStat = EN_PSTAT.NOPORT;
				PumpItem.SetPumpStatErr();
				return false;
			}
		}

		public override void Disconnected()
		{
			if (pumpCom.IsOpen) pumpCom.Close();
			TpCode = 0;
			SetPumpStatFlowAccum(EN_PSTAT.NOPORT, 0, 0);
			SetPumpType(EN_PUMPTYPE.TE, "TE");
			PumpItem.SetPumpStatErr();
		}

		/// <summary>
		/// ポンプの接続確認処理
		/// イニシャルシーケンス
		/// 受信結果がない場合はタイムアウト（別途OnTimerで処理）して、検査再送を行う
		/// </summary>
		bool CheckPump()
		{
			if (this.PumpStat != EN_PSTAT.PORTOPEN || pumpCom == null) return false;
			TpCode = 0;
			byte c = InitNego[0] = NextTpCode();
			pumpCom.BaudRate = ( c == UspConst.TE352 ? 38400 : 9600);	// 352はボーレートが9600と違うため接続失敗してしまう
			return pumpCom.Write(ByteToNibble(InitNego));
		}

		byte NextTpCode()
		{
			var b = TPList[nTPListIndex];
			if (++nTPListIndex >= TPList.Length) nTPListIndex = 0;
			return b;
		}

		void RecvDone(byte[] buf, int len)
		{
			ElapseTime = 0;
			byte[] b = NibbleToByte(buf, len);
			if (b == null || b.Length < 8)
			{
				Trace.WriteLine("受信データが不正です");
				return;
			}
			byte c = b[5];	// SEQ

			// SEQ zero answers an identification request, and byte 0 of the reply is the model
			// code.
			if (0 == c || 0 == TpCode)
			{
				c = TpCode = b[0];
				switch (c)
				{
					case UspConst.TE371:  te = new TE371Data(this); break;
					case UspConst.TE352:  te = new TE352Data(this); break;
					case UspConst.TE332:  te = new TE332Data(this); break;
					case UspConst.TE161:  te = new TE161Data(this); break;
					case UspConst.TE131:  te = new TE131Data(this); break;
					default:
						SetPumpType(EN_PUMPTYPE.TE, "TE-???");
						te = null;
						Trace.WriteLine("TE識別エラー: " + TpCode.ToString("X2"));
						break;
				}
				SetPumpStatFlowAccum(EN_PSTAT.STOP, 0, 0);
			}
			else if (0xFF == c)
			{
				// SEQ 0xFF marks an error report whose two error bytes follow the 8-byte header.
				if (te != null && b.Length >= 10) te.OnRecvError(b[ 8], b[ 9]);
			}
			else if (null != te)
			{
				byte d = te.Recv(b);
				// Results 1 and 2 request the next subcommand at once; 0 and the 0xFF failure
				// value send nothing.
				if (d > 0 && d < 3) SendCmdData(d);
			}
		}

		public override void OnTimer()
		{
			if (PumpStat == EN_PSTAT.NOPORT) return;
			PumpItem.UpdatePumpStatStr();
			ElapseTime++;
			if( PumpStat == EN_PSTAT.PORTOPEN)
			{
				// While unidentified, a request for the next model in TPList goes out every second
				// tick.
				if ((ElapseTime % 2) == 0)
				{
					ElapseTime = 0;
					CheckPump();
				}
			}
			else if (PumpStat > EN_PSTAT.PORTOPEN)
			{
				// Once identified, polling runs every fourth tick. Since each reply resets
				// ElapseTime, 24 silent ticks pass before 24 > 20 triggers Disconnected, after
				// which OnTimer does nothing until the port is opened again.
				if ((ElapseTime % 4) == 0)
				{
					if (ElapseTime > 20)
					{
						Disconnected();
						ElapseTime = 0;
						return;
					}
					SendCmdData();
				}
			}
		}

		public bool SendCmdData(byte sub = 0)
		{
			if (0 == TpCode) return false;
			NegoMessage[0] = TpCode;
			NegoMessage[6] = 1;	// cmd
			// SEQ counts from 1 to 0xFE and wraps from 0xFE back to 1, so it never takes 0 or
			// 0xFF, which RecvDone reserves for identification and error replies.
			NegoMessage[5] = ((++bSeq) > 0xFE ? bSeq = 1 : bSeq);	// SEQ
			NegoMessage[7] = sub;	// SubCmd
			return pumpCom.Write(ByteToNibble(NegoMessage));
		}

		public override List<DispItem> GetDispItem()
		{
			if (te == null || null == te.RcvBuf) return null;
			return te.GetDispItem();
		}

		public override string GetRecvMessage()
		{
			return (te == null ? null : te.GetRecvMessage());
		}

		private void DockPanel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			this.ContextMenu = MakePumpContextMenu();
		}
		#region Utility Methods
		byte NibblePairToByte(byte hi, byte lo)
		{
			// Example: the pair 0xC3, 0x5A gives a = b = 0x30 and c = d = 0x0A, so the byte is
			// 0x3A; on a mismatch a message is shown and the combined value is still returned.
			byte a = (byte)((~hi & 0xF0));		//反転戻しニブル
			byte b = (byte)(((hi << 4)) & 0xF0);//正転ニブル
			byte c = (byte)((~lo >> 4) & 0x0F);	//反転戻しニブル
			byte d = (byte)(lo & 0x0F);			//正転ニブル

			if ((a != b) || (c != d))
				MessageBox.Show("ニブルデータが不正です", "通信エラー");

			return (byte)(b | d);
		}

		public byte[] NibbleToByte(byte[] nib, int len = 0)
		{
			if( len==0) len = nib.Length;
			if (len < 4)
			{
				MessageBox.Show("通信のデータ長が不正(4バイト以下)です", "通信エラー");
				return null;
			}
			if (nib[0] != STX || nib[len - 1] != ETX)
			{
				MessageBox.Show("通信のSTX, ETXが不正です", "通信エラー");
				return null;
			}

			// STX and ETX are dropped and each pair of bytes becomes one; an odd leftover byte is
			// ignored.
			int l = (len - 2) / 2;
			var dat = new byte[l];
			for (int i = 0; i < l; i++)
			{
				dat[i] = NibblePairToByte(nib[i * 2 + 1], nib[i * 2 + 2]);
			}
			return dat;
		}

		public byte[] ByteToNibble(byte[] data, int len = 0)
		{
			if (0 == len) len = data.Length;
			if (len < 1)
			{
				MessageBox.Show("データを指定してください");
				return null;
			}

			int l = len * 2 + 2;
			var nib = new byte[l];
			nib[0] = STX;
			nib[l - 1] = ETX;
			for (int i = 0; i < len; i++)
			{
				byte b = data[i];
				// Each half carries its nibble complemented in the upper four bits and plain in
				// the lower four, so 0x3A becomes 0xC3, 0x5A; no encoded byte can be 0xFF or 0x00,
				// so STX and ETX stay unambiguous.
				nib[i * 2 + 1] = (byte)((~b & 0xF0) | ((b >> 4) & 0x0F));
				nib[i * 2 + 2] = (byte)((~b << 4) & 0xF0| (b & 0x0F));
			}
			return nib;
		}
		#endregion
	}
}
