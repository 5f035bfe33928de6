/*
 * Code-behind for a shared resource dictionary, with a numeric input filter for text boxes and two
 * comparison converters for bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace USP
{
    public partial class PumpDict : ResourceDictionary
    {
        public PumpDict()
        {
            InitializeComponent();
        }

        void CheckMenu(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("DIC CheckMenu");
        }

        void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var t = sender as TextBox;
            // Tests the text as it would be after the keystroke replaces the selection; e.g.
            // typing "5" over "12" selected in "123" tests "53".
            var s = t.Text.Remove(t.SelectionStart, t.SelectionLength).Insert(t.SelectionStart, e.Text);    // 入力後の文字列
            // Parsing uses the current culture, so the accepted decimal separator follows the
            // system settings.
            var ok = double.TryParse(s, out _);
            ok |= (s == "-");     // 負数を打ち込むのを許可する
            e.Handled = !ok;
        }
    }


    /// <summary>
    /// 流量値がポンプ最大値より大きくないかをチェックする
    /// </summary>
    public class IsGreaterThanConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double flow = System.Convert.ToDouble(value);
            // Returns false when the parameter is missing or not an integer, e.g. "99.5"; value
            // 1200 with parameter "1000" gives true.
            return int.TryParse(parameter as string, out int threshold) && flow > threshold;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// 体重が入力されているかを調べる
    /// </summary>
    public class IsLessThanConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double val = System.Convert.ToDouble(value);
            // The parameter must be a numeric string; anything else makes double.Parse throw.
            double threshold = double.Parse(parameter as string);
            return val < threshold;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
