/*
 * Tracks one pump's connection state, its agent concentration and its flow, and converts between
 * mL/hr and weight-based dose rates for display. Setting PumpFlow copies the value into CFlow and
 * recomputes MgPkgPhr and MigPkgPmin, but only once SetBodyWeight has stored a non-zero weight and
 * AgentVolume is non-zero. The CalcFrom methods go the other way, from a dose rate to CFlow. Each
 * call to UpdatePumpStatStr advances a four-frame text animation chosen by PumpStat.
 */
using System.ComponentModel;

namespace USP
{
    /// <summary>
    /// ポンプの接続情報・送液情報を扱うクラス
    /// </summary>
    public class PumpInfo : INotifyPropertyChanged
    {
        EN_PUMPTYPE pumpType; /// メーカー
        EN_PSTAT pumpStat; //　ポンプの動作状態
        string pumpStatStr; /// UIバインディング用
        string portName; /// COMポート名
        string agentName; ///// "nnn.n_mg/mLnnnnnn"  
        double pumpFlow; //　mL/hr
        double accumAmount; // mL
        double agentDose; // mg or μg  (体重によるmg.kg/hrの計算でも使用)
        double agentVolume; // 50.0 or 10IU" etc.
        string unitName;     // "m/μg/kg/min", "mg/kg/hr" etc
        string pumpID;
        string pumpTypeStr;

        const string errStat = "-×-";
        /// <summary>
        /// Frame index 0 to 3. It is kept across state changes, so a new state starts at whatever
        /// frame the previous one reached.
        /// </summary>
        int nStatStrIndex;

        #region Property
        public EN_PUMPTYPE PumpType
        {
            get { return pumpType; }
            set
            {
                pumpType = value;
                NotifyPropertyChanged("PumpType");
            }
        }
        /// <summary>
        /// UIにバインドされる
        /// </summary>
        public EN_PSTAT PumpStat
        {
            get { return pumpStat; }
            set
            {
                pumpStat = value;
                // IsStopped is derived from PumpStat, so it is notified here as well.
                NotifyPropertyChanged("PumpStat", "IsStopped");
            }
        }

        public string PumpStatStr
        {
            get { return pumpStatStr; }
            set
            {
                pumpStatStr = value;
                NotifyPropertyChanged("PumpStatStr");
            }
        }

        public string PortName
        { get { return portName; } set { portName = value; NotifyPropertyChanged("PortName"); } }

        public string AgentName { get { return agentName; } set { agentName = value; NotifyPropertyChanged("AgentName"); } }

        // 流量(mL/h)
        public double PumpFlow
        {
            get { return pumpFlow; }
            set
            {
                // After this set, PumpFlow and CFlow are equal. Only CFlow changes when a dose
                // rate is converted back, so the two can later differ.
                CFlow = pumpFlow = value;
                NotifyPropertyChanged("PumpFlow", "CFlow");

                CalcFromFlow(CFlow);
            }
        }

        public double PumpAccum { get { return accumAmount; } set { accumAmount = value; NotifyPropertyChanged("PumpAccum"); } }
        public double AgentDose { get { return agentDose; } set { agentDose = value; NotifyPropertyChanged("AgentDose"); } }  // mg or μg
        public double AgentVolume { get { return agentVolume; } set { agentVolume = value; NotifyPropertyChanged("AgentVolume"); } }
        public string UnitName { get { return unitName; } set { unitName = value; NotifyPropertyChanged("UnitName"); } }
        public string PumpID { get { return pumpID; } set { pumpID = value; NotifyPropertyChanged("PumpID"); } }
        public string PumpTypeStr { get { return pumpTypeStr; } set { pumpTypeStr = value; NotifyPropertyChanged("PumpTypeStr"); } }
        #endregion

        /// <summary>
        /// 投与状態 
        /// </summary>
        public bool IsStopped
        {
            // Every state whose enum value is below INJECT counts as stopped.
            get { return PumpStat < EN_PSTAT.INJECT;  }
        }

        /// <summary>
        /// PortType
        /// </summary>
        public int PortType { get; set; }

        #region Interface Impl
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        private void NotifyPropertyChanged(params string[] properties)
        {
            foreach (string p in properties)
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(p));
        }
        #endregion

        #region static Method 患者情報が変わればこれらも
        // この下たちは本来はPumpInfoの仕事ではない……怪しく頭が割れそうに痛い……
        public SPump PumpClass { get; set; }
        #endregion
        public PumpInfo()
        {
            //　状態を更新するポーリング開始のトリガーに使うので
            this.PumpStat = EN_PSTAT.NOPORT;
            this.PortType = EN_PORTTYPE.COMPORT;
            this.PumpTypeStr = "unknown";
        }

        /// <summary>
        /// Rows are the port-open, stopped, injecting and fast-forward displays; columns are the
        /// four frames cycled by nStatStrIndex.
        /// </summary>
        static readonly string[,] arStatStr =
        {
            { "----", "-？-", "----", "-？-" },
            { "-□-", "-■-", "-□-", "-■-" },
            { ">---", "->--", "-->-", "--->" },
            { ">>--", "->>-", "-->>", ">-->" }
        };

        /// <summary>
        /// タイマーイベント毎に呼ばれる
        /// </summary>
        public void UpdatePumpStatStr() { PumpStatStr = GetStatStr(); }
        public void SetPumpStatErr() { PumpStatStr = errStat; }

        private string GetStatStr()
        {
            string s; //　表示文字列
            
            switch (PumpStat)
            {
                case EN_PSTAT.PORTOPEN:  s = arStatStr[0, nStatStrIndex]; break;
                case EN_PSTAT.DETECT:
                // DETECT uses the stopped row.
                case EN_PSTAT.STOP:      s = arStatStr[1, nStatStrIndex]; break;
                case EN_PSTAT.INJECT:    s = arStatStr[2, nStatStrIndex]; break;
                case EN_PSTAT.FASTFWD:   s = arStatStr[3, nStatStrIndex]; break;
                // Any other state shows the error text and leaves the frame index where it is.
                default: return errStat;
            }
            // 次のポジション
            if (++nStatStrIndex >= 4)
                nStatStrIndex = 0; // リセット

            return s;
        }

        #region PPCの積算支援
        /// <summary>
        /// Converts mg/kg/hr to μg/kg/min: ×1000 for mg to μg and ÷60 for hours to minutes, so
        /// 60000/3600 ≈ 16.67.
        /// </summary>
        const double CalcFactor = 60.0 * 1000.0 / 3600.0;
        /// <summary>
        /// Body weight in kg. Zero means unset and blocks every conversion.
        /// </summary>
        double bw = 0.0;

        public double CFlow { get; set; }
        public double MigPkgPmin { get; set; }
        public double MgPkgPhr { get; set; }

        /// <summary>
        /// 患者体重を設定する
        /// </summary>
        public void SetBodyWeight(double w)
        {
            // パラメータが代わるか
            if (w == 0 || bw == w) return;
            // Zero and an unchanged weight return early above, so repeated calls raise no
            // notifications.
            bw = w;

            CalcFromFlow(CFlow);
        }

        public void CalcFromFlow(double f)
        {
            if (bw == 0 || agentVolume == 0) return;
            // With AgentDose in mg, 5 mL/hr of 500 in 50 mL for 50 kg gives 5*500/50/50 = 1
            // mg/kg/hr and about 16.7 μg/kg/min. The early return covers both divisors, volume and
            // weight.
            MigPkgPmin =  CalcFactor * (MgPkgPhr = f * agentDose / agentVolume / bw);
            NotifyPropertyChanged("MigPkgPmin", "MgPkgPhr");
        }

        public void RecalcFromFlow()
        {
            CalcFromFlow(CFlow);
        }

        public void CalcFromMigPkgPmin(double mikm) // ug/kg/min
        {
            if (bw == 0 || agentDose == 0) return;
            // Inverse of CalcFromFlow: 16.67 μg/kg/min with the same syringe and weight gives 1
            // mg/kg/hr, then 1*50*50/500 = 5 mL/hr in CFlow.
            CFlow = (MgPkgPhr = mikm / CalcFactor) * bw * agentVolume / agentDose; 
            NotifyPropertyChanged("CFlow", "MgPkgPhr");
        }

        public void CalcFromMgPkgPhr(double mkh)
        {
            if (bw == 0 || agentDose == 0) return;
            MigPkgPmin = CalcFactor * mkh; // ug/kg/min
            // Same as the method above but starting from mg/kg/hr; agentDose is the divisor that
            // is checked for zero.
            CFlow = mkh * bw * agentVolume / agentDose;
            NotifyPropertyChanged("CFlow", "MigPkgPmin");

        }
        #endregion

    }
}
