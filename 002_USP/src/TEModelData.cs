/*
 * TE シリーズ各機種の応答デコーダ（TE131Data, TE161Data, TE332Data, TE352Data, TE371Data）。
 * 各機種の応答ペイロード（8 バイトのヘッダの後，TEData.Recv が RcvBuf に写す部分）の配置は
 * 手元に資料がないため，次の共通の配置を想定している（assumed）。数値はビッグエンディアン。
 *   サブコマンド 0（全機種，7 バイト）: 動作状態(0:停止 1:注入中 2:早送り)，流量(3, 0.01mL/h)，
 *                                       積算量(3, 0.01mL)
 *   サブコマンド 1（TE-332/352/371，4 バイト）: 投与モード(UspConst.TE3x_Mode の番号)，
 *                                       体重(2, 0.1kg)，年齢(歳)
 *   サブコマンド 2（TE-371 のみ，6 バイト）: TCI 目標濃度，血中濃度，効果部位濃度(各 2, 0.01μg/mL)
 * Recv は次に要求するサブコマンドを返し（無ければ 0），TEData.Recv が拒否したフレームは 0xFF を返して
 * 何も変えない。
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace USP
{
    /// <summary>
    /// TE-131: サブコマンド 0 のみ
    /// </summary>
    public class TE131Data : TEData
    {
        protected const string STAT_NAMES = "停止|注入中|早送り";
        protected int pmpState;
        protected double pmpFlow;
        protected double pmpAccum;

        public TE131Data(TEPump p) : this(p, new[] { 7 }, EN_PUMPTYPE.TE131, "TE-131") { }

        protected TE131Data(TEPump p, int[] len, EN_PUMPTYPE type, string name) : base(p)
        {
            RcvLen = len;
            RcvBuf = new byte[len.Sum()];
            lstItems = new List<DispItem>();
            p.SetPumpType(type, name);
        }

        public override byte Recv(byte[] bin)
        {
            if (base.Recv(bin) != 0x00)
            {
                return 0xFF;    // 拒否したフレームでは何も変えない
            }
            Decode(nSub);
            var items = new List<DispItem>();
            AddDispItems(items);
            lstItems = items;
            return NextSub(nSub);
        }

        /// <summary>
        /// RcvBuf の offs から len バイトを数値にする
        /// </summary>
        protected double BufDbl(double factor, int offs, int len)
        {
            var b = new byte[len];
            Array.Copy(RcvBuf, offs, b, 0, len);
            return Cal.Bin2Dbl(factor, b);
        }

        protected virtual void Decode(byte sub)
        {
            if (sub != 0)
            {
                return;
            }
            pmpState = RcvBuf[0];
            pmpFlow = BufDbl(0.01, 1, 3);
            pmpAccum = BufDbl(0.01, 4, 3);
            EN_PSTAT pstat = (pmpState == 1) ? EN_PSTAT.INJECT : (pmpState == 2) ? EN_PSTAT.FASTFWD : EN_PSTAT.STOP;
            SetStatus(pstat, pmpFlow, pmpAccum);
        }

        protected virtual void SetStatus(EN_PSTAT pstat, double flow, double accum)
        {
            pump.SetPumpStatFlowAccum(pstat, flow, accum);
        }

        /// <summary>
        /// 次に要求するサブコマンド（0 で一巡終了）
        /// </summary>
        protected virtual byte NextSub(byte sub)
        {
            return 0;
        }

        protected virtual void AddDispItems(List<DispItem> items)
        {
            items.Add(new DispItem("動作状態", Cal.Num2Str(pmpState, STAT_NAMES)));
            items.Add(new DispItem("流量", pmpFlow.ToString()));
            items.Add(new DispItem("積算量", pmpAccum.ToString()));
        }
    }

    /// <summary>
    /// TE-161: TE-131 と同じ
    /// </summary>
    public class TE161Data : TE131Data
    {
        public TE161Data(TEPump p) : base(p, new[] { 7 }, EN_PUMPTYPE.TE161, "TE-161") { }
    }

    /// <summary>
    /// TE-332: サブコマンド 0 の後に 1（投与モード，体重，年齢）
    /// </summary>
    public class TE332Data : TE131Data
    {
        protected int pmpMode = -1;

        public TE332Data(TEPump p) : this(p, new[] { 7, 4 }, EN_PUMPTYPE.TE332, "TE-332") { }

        protected TE332Data(TEPump p, int[] len, EN_PUMPTYPE type, string name) : base(p, len, type, name) { }

        protected override void Decode(byte sub)
        {
            base.Decode(sub);
            if (sub != 1)
            {
                return;
            }
            int offs = RcvLen[0];
            pmpMode = RcvBuf[offs];
            double w = BufDbl(0.1, offs + 1, 2);
            int age = RcvBuf[offs + 3];
            if (w != pmpWeight)
            {
                pump.PumpWeight = pmpWeight = w;
            }
            if (age != pmpAge)
            {
                pump.PumpAge = pmpAge = age;
            }
        }

        protected override byte NextSub(byte sub)
        {
            return (byte)(sub == 0 ? 1 : 0);
        }

        protected override void AddDispItems(List<DispItem> items)
        {
            base.AddDispItems(items);
            items.Add(new DispItem("投与モード", pmpMode < 0 ? "---" : Cal.Num2Str(pmpMode, string.Join("|", UspConst.TE3x_Mode))));
            items.Add(new DispItem("体重", pmpWeight.ToString()));
            items.Add(new DispItem("年齢", pmpAge));
        }
    }

    /// <summary>
    /// TE-352: TE-332 と同じ
    /// </summary>
    public class TE352Data : TE332Data
    {
        public TE352Data(TEPump p) : base(p, new[] { 7, 4 }, EN_PUMPTYPE.TE352, "TE-352") { }
    }

    /// <summary>
    /// TE-371: サブコマンド 1 の後に 2（TCI 濃度）．投与モードが mg/kg/hr + PFS の間は TCI 動作
    /// </summary>
    public class TE371Data : TE332Data
    {
        private double ct, cp, ce;
        private bool isTciMode;
        private EN_PSTAT tciStat = EN_PSTAT.STOP;
        private double tciFlow, tciAccum;

        public TE371Data(TEPump p) : base(p, new[] { 7, 4, 6 }, EN_PUMPTYPE.TE371, "TE-371") { }

        protected override void SetStatus(EN_PSTAT pstat, double flow, double accum)
        {
            tciStat = pstat;
            tciFlow = flow;
            tciAccum = accum;
            // TCI 中は濃度（サブコマンド 2）を受けてからまとめて設定する
            if (!isTciMode)
            {
                base.SetStatus(pstat, flow, accum);
            }
        }

        protected override void Decode(byte sub)
        {
            base.Decode(sub);
            if (sub == 1)
            {
                isTciMode = pmpMode == UspConst.TE3x_Mode.Length - 1;
                if (!isTciMode)
                {
                    pump.EndTciMode();
                }
            }
            else if (sub == 2)
            {
                int offs = RcvLen[0] + RcvLen[1];
                ct = BufDbl(0.01, offs, 2);
                cp = BufDbl(0.01, offs + 2, 2);
                ce = BufDbl(0.01, offs + 4, 2);
                if (isTciMode)
                {
                    pump.SetTciStatus(pump.AgentCbx, tciStat, tciFlow, tciAccum, ct, cp, ce);
                }
            }
        }

        protected override byte NextSub(byte sub)
        {
            return (byte)(sub == 0 ? 1 : sub == 1 ? 2 : 0);
        }

        protected override void AddDispItems(List<DispItem> items)
        {
            base.AddDispItems(items);
            items.Add(new DispItem("Ct", ct.ToString("f2")));
            items.Add(new DispItem("Cp", cp.ToString("f2")));
            items.Add(new DispItem("Ce", ce.ToString("f2")));
        }
    }
}
