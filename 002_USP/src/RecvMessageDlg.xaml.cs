/*
 * Shows received data as read-only text with a context menu that copies it to the clipboard and
 * toggles line wrapping.
 */
using System.Windows;
using System.Windows.Controls;

namespace USP
{
    public partial class RecvMessageDlg : Window
    {
        public ContextMenu ctxMenu;

        public RecvMessageDlg(string msg)
        {
            InitializeComponent();
            RecvDataTextBox.Text = msg;
            ctxMenu = new ContextMenu();
            var mi = new MenuItem { Header = "コピー" };
			mi.Click += delegate (object o, RoutedEventArgs e) {
				Clipboard.SetText(RecvDataTextBox.Text);
				MessageBox.Show("クリップボードへコピーしました", "データコピー", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			};
			ctxMenu.Items.Add(mi);
            // The check mark starts from the wrapping set in the XAML, which is Wrap.
            mi = new MenuItem
            {
                Header = "折り返し表示",
                IsChecked = RecvDataTextBox.TextWrapping == TextWrapping.Wrap
            };
			mi.Click += delegate (object o, RoutedEventArgs e) {
				// The current mode is read before flipping it, so the check mark ends up showing
				// the new mode.
				bool b = RecvDataTextBox.TextWrapping == TextWrapping.Wrap;
				RecvDataTextBox.TextWrapping = (b ? TextWrapping.NoWrap : TextWrapping.Wrap);
				(o as MenuItem).IsChecked = (!b);
			};
			ctxMenu.Items.Add(mi);
            RecvDataTextBox.ContextMenu = ctxMenu;
        }
	}
}
