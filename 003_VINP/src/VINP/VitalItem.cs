/*
 * Holds one input row's fixed settings and its entered Mean, Sys and Dia text. The three value
 * setters raise PropertyChanged only when the text actually changes, which keeps the bound text
 * boxes in step when the window clears the values.
 */
using System.ComponentModel;
/**
 * 記録用Itemクラス
 *      INotifyPropertyChanged実装のため、関連ライブラリを読み込む
 **/

namespace VINP
{
    public class VitalItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public uint Unit { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Decides which value boxes the window builds and how the row's values are sent.
        /// </summary>
        public int Type { get; set; }   // 0:N,1:SD,2:SDM

        public event PropertyChangedEventHandler PropertyChanged;

        string mean;
        public string Mean
        {
            get { return mean; }
            set
            {
                // Comparing first means setting the same text again raises no notice.
                if (mean != value)
                {
                    mean = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Mean"));
                }
            }
        }

        string sys;
        public string Sys
        {
            get { return sys; }
            set
            {
                if (sys != value)
                {
                    sys = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Sys"));
                }
            }
        }

        string dia;
        public string Dia
        {
            get { return dia; }
            set
            {
                if (dia != value)
                {
                    dia = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Dia"));
                }
            }
        }
    }
}
