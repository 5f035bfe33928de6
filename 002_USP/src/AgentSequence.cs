/*
 * Parses one comma-separated sequence line into a named list of SeqAgentDose steps, each holding a
 * dose and a duration in minutes. CalcSeqFlow must run after parsing, with a PpcAgent and a
 * patient weight, before the steps' Flow values are meaningful. The parameterless constructor
 * builds a placeholder entry with no step list.
 */
using PpcCtrls;
using System;
using System.Collections.Generic;

namespace USP
{
    /// <summary>
    /// TE-371マルチで扱う、投与量と所要時間の配性
    /// USP_XXX.ini 
    /// </summary>
    public class AgentSequence
    {
        public string SeqName { get; private set; }
        public string AgentName { get; private set; }
        public string AgentUnitName { get; private set; }
        public string AgentUnitCode { get; private set; }
        public double Weight { get; private set; }
        public double Factor { get; private set; } // mcg/kg/min表示に使う。
        /// <summary>
        /// この薬剤の投与シーケンス 50.4mL/hr:10minのようなのが10列ほどあるリストになっている
        /// </summary>
        public List<SeqAgentDose> SeqDose { get; set; } 


        /// <summary>
        /// iniファイルの中の１パターンを表す
        /// </summary>
        public AgentSequence(string str)
        {
            // SeqName,AgentName,AgentUnitName,0.3!10,...,0.5!20
            string[] sa = str.Split(',');
            // Fewer than four fields leaves every property at its default, including a null
            // SeqDose.
            if (sa.Length < 4)
                return;
            SeqName = sa[0];
            AgentName = sa[1];
            AgentUnitName = sa[2];

            SeqDose = new List<SeqAgentDose>();

            for (int i=3; i <sa.Length; i++)
            {
                string[] sa1 = sa[i].Split('!');
                double flow;
                int dur;
                // Each field after the third is dose!minutes. No counts from 1 by field position,
                // so a skipped malformed field leaves a gap: valid fields 3 and 5 give No 1 and 3.
                if (sa1.Length > 1 && double.TryParse(sa1[0], out flow) && int.TryParse(sa1[1], out dur))
                    SeqDose.Add(new SeqAgentDose(i-2, flow, dur));
            }
        }

        public AgentSequence()
        {
            SeqName = "-[ｼｰｹﾝｽ解除]-";
            AgentName = AgentUnitName = null;
            SeqDose = null;
        }

        public void CalcSeqFlow(PpcAgent pa, double weight) // 予め必要な定数を送る
        {
            Weight = weight;
            // Factor is weight times volume per dose amount, scaled by 60 for per-minute units and
            // by a further 0.001 for μg. Example: 50 kg and 500 in 50 mL with mg/kg/min give
            // 50*50/500*60 = 300, so 0.1 becomes 30 mL/hr.
            Factor = weight * pa.AgentVolume / pa.AgentDose;
            if (pa.AgentUnitName.Equals("μg/kg/min"))
                Factor *= 60 * 0.001;
            else if (pa.AgentUnitName.Equals("mg/kg/min"))
                Factor *= 60;
            foreach (SeqAgentDose sd in SeqDose)
                sd.RecalcFlow(Factor);
        }
    }
}
