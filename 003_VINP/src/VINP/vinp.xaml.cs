/*
 * Builds one input row per configured item from the key list that wpc loads, binds each row's text
 * boxes to a VitalItem in ItemList, and on 登録 sends the filled-in values stamped with either the
 * current time or the preset time. Window_Loaded must run first: it creates wpc, builds the rows
 * in InitItem, starts the timer, and only then sets RootGrid.DataContext so the bindings made in
 * InitItem resolve. The timer handler closes the window once monitoring stops, resends a
 * placeholder reading from time to time, and flashes a reminder when the preset time has passed.
 * The preset time, manDTime, is shared by the timer, the time field and registration, which steps
 * it forward.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Timers;
using System.Runtime.CompilerServices;
using PpcCtrls;

namespace VINP
{
    /// <summary>
    /// vinp.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window,INotifyPropertyChanged
    {
        /// <summary>
        /// Read by the InpLbl and InpTbx styles through x:Static, so these set the label and value
        /// box widths.
        /// </summary>
        public static int TitleWidth { get; set; } = 160;
        public static int ValueWidth { get; set; } = 50;
        /// <summary>
        /// Passes straight through to Window.Topmost, so the 最前面 check box toggles the window's
        /// stay-on-top state.
        /// </summary>
        public bool IsTopMost { get { return Topmost; } set { Topmost = value; } }
        public bool IsClearData { get; set; }
        public bool IsUseManTime { get; set; }
        public bool IsNextAlert { get; set; }

        /// <summary>
        /// Preset entry time shared by the time field, the timer reminder and registration;
        /// InitItem and SetTimeNow_Click zero its seconds.
        /// </summary>
        private DateTime manDTime = new DateTime();
        public string ManDateTime
        {
            get { return manDTime.ToString("HH:mm"); }
            set
            {
                DateTime parsed;
                // Text without a date, such as 14:30, parses onto today's date; unparseable text
                // shows a warning and leaves the previous time in place.
                if(!DateTime.TryParse(value, out parsed))
                {
                    MessageBox.Show("時刻に変更することができません", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    manDTime = parsed;
                }
            }
        }

        /// <summary>
        /// Minutes added to manDTime after each registration that sends something.
        /// </summary>
        public int TimeInterval { get; set; }

        /// <summary>
        /// Index order matches the row order in ItemsGrid, since each row binds to its item by
        /// index path.
        /// </summary>
        public List<VitalItem> ItemList { get; set; }

        private WpfPpcCtrl wpc;
        private const string RegAppName = "VINP";


        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            wpc = new WpfPpcCtrl(this, RegAppName + ".txt");
            // A null key list means the settings could not be read; returning after shutdown keeps
            // the rest of the method from using it.
            if (wpc.KeyItemList == null)
            {
                wpc.Alert("設定ファイルを読むことができません．終了します", "設定ファイルエラー");
                Application.Current.Shutdown();
                return;
            }
            wpc.Init();

            // Keys starting with @ hold window settings rather than items; @TITLE replaces the
            // window title.
            if(wpc.KeyItemList.ContainsKey("@TITLE")){
                Title = wpc.KeyItemList["@TITLE"].Text;
            }
            InitItem();

            wpc.OnTimer += TimerEvent;
            wpc.SetTimer(2000);

            if (wpc.IsStartByPaperChart)
            {
                wpc.DisableCloseMenu();
            }
            else
            {
                wpc.AttachRunningNv();
            }

            wpc.InitStatBar(SSbar);
            // Set after InitItem because InitItem's assignments to manDTime, TimeInterval and
            // IsUseManTime raise no change notice, so the bindings must first read them here; the
            // ItemList[n] paths built there resolve at this point too.
            RootGrid.DataContext = this;

            // Sends one placeholder reading at start; the timer repeats it.
            SendDummyDataToPaperChart();
        }

        private void InitItem()
        {
            // Wraps the unit name in parentheses, or gives an empty string when the unit has no
            // name, so the label reads Name(unit) or just Name.
            string getItemUnit(PpcItemUnit aa)
            {
                string uu = Const.UnitName(aa.Unit);
                return string.IsNullOrWhiteSpace(uu) ? "" : "(" + uu + ")";
            }
            // Start the preset time at the current minute with seconds zeroed, e.g. 10:07:42
            // becomes 10:07:00.
            var now = DateTime.Now;
            manDTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            TimeInterval = 5;
            IsUseManTime = true;
            ItemList = new List<VitalItem>();
            var lblStyle = FindResource("InpLbl") as Style;
            var tbxStyle = FindResource("InpTbx") as Style;
            // Each non-@ key has the form label or label|kind: kind SD gives a Sys/Dia pair (Type
            // 1), SDM a pair plus Mean (Type 2), and any other kind or none a single Mean box
            // (Type 0).
            foreach (var kvKeyItem in wpc.KeyItemList)
            {
                if (!kvKeyItem.Key.StartsWith("@"))
                {
                    string[] kd = kvKeyItem.Key.Split('|');
                    VitalItem vitalItem = new VitalItem
                    {
                        Name = kvKeyItem.Value.Item,
                        Unit = kvKeyItem.Value.Unit,
                        Label = kd[0] + getItemUnit(kvKeyItem.Value),
                        Type = kd.Length == 1 ? 0 : kd[1] == "SD" ? 1 : kd[1] == "SDM" ? 2 : 0
                    };
                    ItemList.Add(vitalItem);
                    int j = ItemList.Count - 1;
                    // Binding path prefix for this item, e.g. ItemList[2]. for the third item,
                    // resolved against the window once it becomes the DataContext.
                    string itvb = "ItemList[" + j.ToString() + "]."; // ItemViewBind
                    StackPanel itemPanel = new StackPanel() { Orientation = Orientation.Horizontal };
                    TextBlock labelTbx = new TextBlock();
                    labelTbx.Text = vitalItem.Label;
                    labelTbx.Style = lblStyle;
                    itemPanel.Children.Add(labelTbx);
                    TextBox inputTbx;
                    // Types 1 and 2 get Sys and Dia boxes separated by a slash.
                    if (vitalItem.Type > 0)
                    {
                        inputTbx = new TextBox();
                        inputTbx.SetBinding(TextBox.TextProperty, new Binding(itvb + "Sys"));
                        inputTbx.Style = tbxStyle;
                        itemPanel.Children.Add(inputTbx);
                        Label Msep = new Label();
                        Msep.Content = "/";
                        Msep.FontSize = 14;
                        itemPanel.Children.Add(Msep);
                        inputTbx = new TextBox();
                        inputTbx.SetBinding(TextBox.TextProperty, new Binding(itvb + "Dia"));
                        inputTbx.Style = tbxStyle;
                        itemPanel.Children.Add(inputTbx);
                    }
                    // Type 2 puts a blank spacer between the pair and its Mean box.
                    if (vitalItem.Type == 2)
                    {
                        Label Msep = new Label();
                        Msep.Content = " ";
                        Msep.FontSize = 14;
                        itemPanel.Children.Add(Msep);
                    }
                    // Types 0 and 2 get a Mean box, so a Type 1 row has only the pair.
                    if (vitalItem.Type != 1)
                    {
                        inputTbx = new TextBox();
                        inputTbx.SetBinding(TextBox.TextProperty, new Binding(itvb + "Mean"));
                        inputTbx.Style = tbxStyle;
                        itemPanel.Children.Add(inputTbx);
                    }

                    ItemsGrid.Children.Add(itemPanel);
                }
            }
            SetFocusToFirstTbx();
        }

        /// <summary>
        /// Counts timer ticks between placeholder sends.
        /// </summary>
        private int nTimerCount = 0;
        private void TimerEvent(object sender, ElapsedEventArgs e)
        {
            // When started by the charting program, the window closes once that program is no
            // longer being monitored.
            if (wpc.IsStartByPaperChart && !CtrlBase.IsPpcMonitoring())
            {
                Close();
            }
            // The count must pass 30, so the placeholder goes out on every 31st tick and the count
            // restarts.
            if (++nTimerCount > 30)
            {
                SendDummyDataToPaperChart();
                nTimerCount = 0;
            }

            // Fires again on every tick while the preset time has been reached and a registration
            // has not yet stepped it forward.
            if (IsNextAlert && IsUseManTime && manDTime <= DateTime.Now)
            {
                // Dispatcher.Invoke puts the text changes on the window's thread; the one-second
                // delay keeps the message visible before it is cleared.
                Task.Run(async () =>
                {
                    Dispatcher.Invoke(() => { return MessageTbx.Text = "データ入力時刻"; });
                    SystemSounds.Asterisk.Play();
                    await Task.Delay(1000);
                    Dispatcher.Invoke(() => { return MessageTbx.Text = ""; });
                });
            }
        }

        /** *********************************
         * 左側の記録ウィンドウでＮＶデータを受け取れるようにとりあえずPpcNumDataをひとつ送り込む
         * ********************************* */
        private void SendDummyDataToPaperChart()
        {
            wpc.SendNumData(new PpcNumData("vinp", 512u, 0d, 0), DateTime.Now);
        }

        /// <summary>
        /// Collects one PpcNumData per row that has any value, sends them all with a single time
        /// stamp, then steps the preset time and optionally clears the fields.
        /// </summary>
        private void RegistButton_Click(object sender, RoutedEventArgs e)
        {
            List<PpcNumData> ppcNumDatas = new List<PpcNumData>();
            foreach (VitalItem vitalItem in ItemList)
            {
                PpcNumData pnd = null;
                if (vitalItem.Type == 0)
                {   // Mean
                    if (!string.IsNullOrWhiteSpace(vitalItem.Mean))
                    {
                        pnd = new PpcNumData(
                            vitalItem.Name,
                            vitalItem.Unit,
                            vitalItem.Mean,
                            0);
                    }
                }
                else
                {   // SD,SDM
                    // Slots are Mean, Sys, Dia in that order; empty fields stay null.
                    string[] vals = new string[3];
                    // Each filled field sets its own bit and only whether any bit is set matters,
                    // e.g. with just Sys filled the flag is 0b010 and the reading is sent with
                    // Mean and Dia null.
                    int flag = 0;
                    if (!string.IsNullOrWhiteSpace(vitalItem.Mean))
                    {
                        vals[0] = vitalItem.Mean;
                        flag |= 0b001;
                    }
                    if (!string.IsNullOrWhiteSpace(vitalItem.Sys))
                    {
                        vals[1] = vitalItem.Sys;
                        flag |= 0b010;
                    }
                    if (!string.IsNullOrWhiteSpace(vitalItem.Dia))
                    {
                        vals[2] = vitalItem.Dia;
                        flag |= 0b100;
                    }
                    if (flag > 0)
                    {
                        pnd = new PpcNumData(vitalItem.Name, vitalItem.Unit, vals);
                    }
                }
                if (pnd != null)
                {
                    ppcNumDatas.Add(pnd);
                }
            }
            // With nothing filled in, no time check or send happens and the preset time stays as
            // it is.
            if (ppcNumDatas.Count > 0)
            {
                DateTime cmt;
                var ctm = DateTime.Now;
                if (IsUseManTime)
                {
                    // A rejected time returns before sending, so the fields are neither cleared
                    // nor refocused.
                    if (manDTime > ctm)
                    {
                        MessageBox.Show("現在時刻よりも未来の時刻にセットはできません", "時刻設定エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // wpc.StartTime is converted from Unix time before the comparison.
                    if (manDTime < UnixTime.FromUnixTime(wpc.StartTime))
                    {
                        MessageBox.Show("開始時刻よりも前の時刻にセットはできません", "時刻設定エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    cmt = manDTime;
                }
                else
                {
                    cmt = ctm;
                }
                wpc.SendNumData(ppcNumDatas.ToArray(), cmt);
                wpc.SetStatBarTime(cmt);
                if (IsUseManTime)
                {
                    // The time steps only after a send, e.g. 10:00 with an interval of 5 becomes
                    // 10:05.
                    manDTime += new TimeSpan(0, TimeInterval, 0);
                    NotifyPropertyChanged("ManDateTime");
                }
            }
            // Clearing runs whether or not anything was sent.
            if (IsClearData)
            {
                foreach (VitalItem vitalItem in ItemList)
                {
                    vitalItem.Mean = vitalItem.Sys = vitalItem.Dia = null;
                }
                // An empty property name tells WPF that every property of the window changed, so
                // all its bindings refresh.
                NotifyPropertyChanged("");
            }
            SetFocusToFirstTbx();
        }

        /// <summary>
        /// Walks the rows in order and focuses the first visible text box, which is the first value
        /// field of the first row.
        /// </summary>
        private void SetFocusToFirstTbx()
        {
            foreach (StackPanel itemPanel in ItemsGrid.Children)
            {
                foreach (var cl in itemPanel.Children)
                {
                    var tbx = cl as TextBox;
                    if (tbx != null && tbx.IsVisible)
                    {
                        tbx.Focus();
                        return;
                    }
                }
            }
        }

        private void SetTimeNow_Click(object sender, RoutedEventArgs e)
        {
            var now = DateTime.Now;
            // Seconds are zeroed as in InitItem; the notice refreshes the time field, since
            // writing manDTime bypasses the property setter.
            manDTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            NotifyPropertyChanged("ManDateTime");
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (VitalItem vitalItem in ItemList)
            {
                vitalItem.Mean = vitalItem.Sys = vitalItem.Dia = null;
            }
            NotifyPropertyChanged("");
        }

        /** キー押下イベント 矢印キー+Returnでフォーカス移動できるようにする **/
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var tbx = sender as TextBox;
            if (tbx != null)
            {
                TraversalRequest traversal = null;
                switch (e.Key)
                {
                    // Return moves to the next field and Shift+Return to the previous one.
                    case Key.Return:
                        traversal = new TraversalRequest(
                            (Keyboard.Modifiers.Equals(ModifierKeys.Shift))
                            ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next);
                        break;
                    // Arrow keys leave the box only when the caret is at the matching edge, so
                    // they still move the caret inside the text: Left needs the caret at position
                    // 0, Right needs it at the end.
                    case Key.Left:
                        if (tbx.SelectionStart.Equals(0))
                        {
                            traversal = new TraversalRequest(FocusNavigationDirection.Left);
                        }
                        break;
                    case Key.Right:
                        if (tbx.SelectionStart.Equals(tbx.Text.Length))
                        {
                            traversal = new TraversalRequest(FocusNavigationDirection.Right);
                        }
                        break;
                    // Up and Down move at once when the box does not accept Return.
                    case Key.Up:
                        if (!tbx.AcceptsReturn || tbx.SelectionStart.Equals(0))
                        {
                            traversal = new TraversalRequest(FocusNavigationDirection.Up);
                        }
                        break;
                    case Key.Down:
                        if (!tbx.AcceptsReturn || tbx.SelectionStart.Equals(tbx.Text.Length))
                        {
                            traversal = new TraversalRequest(FocusNavigationDirection.Down);
                        }
                        break;
                }
                // Marking the event handled keeps the key from also reaching the text box.
                if (traversal != null)
                {
                    tbx.MoveFocus(traversal);
                    e.Handled = true;
                }
            }
        }

        #region コンテキスト処理
        /// <summary>
        /// CloseMenu が押された前処理 (paperChartから起動されていた場合は抑止される)
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing asks for confirmation only while monitoring is active; answering No cancels
            // the close.
            if (CtrlBase.IsPpcMonitoring() &&
                MessageBoxResult.No ==
                MessageBox.Show("paperChartが実行されています．それでも終了しますか", "終了確認", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                e.Cancel = true;
            }
        }
        #endregion
    }
}
