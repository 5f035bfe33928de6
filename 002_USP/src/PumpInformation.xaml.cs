/*
 * Shows a pump's decoded items as an item-and-value list, filled by SetPumpInfo or reloaded from
 * the pump's GetDispItem, and copies them as tab-separated lines. Closing is cancelled and the
 * window only hides, so the instance survives for reuse; even the Close call on a missing pump
 * just hides it.
 */
using PpcCtrls;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace USP
{
    public partial class PumpInformation : Window
    {
        public SPump pump;

        public PumpInformation(SPump p)
        {
            InitializeComponent();
            pump = p;
            Loaded += delegate
            {
                if (pump == null)
                {
                    MessageBox.Show("ポンプが初期化されていません", "ポンプ情報エラー", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Close();
                    return;
                }
                // For example type TE, ID 12 and port COM3 give "ポンプ情報 - TE(12)  [COM3]"; without
                // an ID the parentheses are left out.
                Title = "ポンプ情報 - " + pump.PumpItem.PumpTypeStr + ((!string.IsNullOrEmpty(pump.PumpItem.PumpID)) ? ("(" + pump.PumpItem.PumpID + ")  [") : "  [") + pump.PumpItem.PortName + "]";
            };
			this.Closing += delegate (object o, System.ComponentModel.CancelEventArgs ev) {
				ev.Cancel = true;
				this.Hide();
			};
		}

        public void SetPumpInfo(List<DispItem> di)
        {
			this.PumpInfoListView.ItemsSource = di;
		}

        private void ListItem_DblClick(object sender, MouseButtonEventArgs e)
        {
            MessageBox.Show("DblClick");
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
			var dt = (PumpInfoListView.ItemsSource as List<DispItem>);
			if (dt == null) return;
			var sb = new StringBuilder(2048);
            foreach (var item in dt)
            {
                sb.AppendLine(item.Item + "\t" + item.Value);
            }
            Clipboard.SetText(sb.ToString());
        }

        private void ReloadMenuItem_Click(object sender, RoutedEventArgs e)
        {
			// A null result, as TEPump gives before any reply data exists, empties the list.
			PumpInfoListView.ItemsSource = pump.GetDispItem();
		}
	}
}
