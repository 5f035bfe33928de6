/*
 * Holds one step of a dose sequence: a dose, a duration, and a flow computed as factor × dose. The
 * public RecalcFlow stores the factor passed by AgentSequence.CalcSeqFlow. After that, setting
 * Dose recomputes Flow with the stored factor and raises PropertyChanged for Flow.
 */
using PpcCtrls;
using System.ComponentModel;

namespace USP
{
    /// <summary>
    /// マルチ投与にひとつつける
    /// もらいそびれ対応
    /// </summary>
    public class SeqAgentDose : INotifyPropertyChanged
    {
        public int No { get; set; }
        public double Flow { get; set; }

        double dose;
        double factor;

        /// <summary>
        /// Before any factor is stored it is 0, so Flow becomes 0 here; the constructor then
        /// overwrites Flow with f.
        /// </summary>
        public double Dose { get { return dose; } set { dose = value; RecalcFlow(); } }
        public int ReqTime { get; set; }
        public double Factor { set { factor = value; } }

        #region Interface
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public SeqAgentDose(int n, double d, int s, double f=0)
        { No = n; Dose = d; ReqTime = s; Flow = f; }

        public void RecalcFlow(double fac) // もらわれそびれたー
        { factor = fac; Flow =  fac*dose; NotifyPropertyChanged("Flow"); }
        private void RecalcFlow() // 片方はもらってもらいそびれ
        { Flow =  factor*dose; NotifyPropertyChanged("Flow"); }
    }
}
