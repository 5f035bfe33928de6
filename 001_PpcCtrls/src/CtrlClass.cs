/*
 * Supplies the Windows Forms side of the control layer together with small data holders. PpcCtrl
 * overrides CtrlBase hooks with message boxes, a Shift-key check, marshalled calls onto the main
 * form, a status strip whose last label shows the last receive time, and form handlers for
 * drag-and-drop, closing and idle shutdown; dropped data becomes bytes handed to Comm.EvtDataRecv.
 * PpcFloat keeps a number as an integer mantissa and power-of-ten exponent, and PpcNumData holds
 * up to three of them with an item and unit code. PpcItemUnit parses an item, unit and optional
 * linear transform, and PpcAgent parses an agent description and derives its unit code,
 * concentration and parameter string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using System.Globalization;

namespace PpcCtrls
{
    /// <summary>
    /// frm is mainWindow cast with as, so it is null whenever mainWindow is not a Form.
    /// </summary>
    public class PpcCtrl : CtrlBase
    {
        /// <summary>
        /// Set by InitStatBar; it stays null until then, or when that call was given something
        /// other than a StatusStrip.
        /// </summary>
        private StatusStrip sbar;
        ToolStripStatusLabel tssRecvTime;

        public Form frm => mainWindow as Form;
        public PpcCtrl(object frm, string cnf = null) : base(frm, cnf)
        {
        }

        override public void Alert(string msg, string caption)
        {
            MessageBox.Show(msg, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns true only when the user presses OK; Cancel or closing the box gives false.
        /// </summary>
        override public bool AlertQ(string msg, string caption)
        {
            return MessageBox.Show(msg, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
        }

        /// <summary>
        /// Control.ModifierKeys reads the keyboard state at the moment of the call, not when some
        /// earlier event fired.
        /// </summary>
        override public bool IsShiftKeyDown()
        {
            return (Control.ModifierKeys & Keys.Shift) == (Keys.Shift);
        }

        /// <summary>
        /// Runs method on the form's UI thread and returns its result. When there is no window, the
        /// form is disposed or method is null, nothing runs and null comes back, so a null result
        /// does not by itself mean method returned null.
        /// </summary>
        override public object Invoke(Delegate method, params object[] args)
        {
            if (mainWindow == null || frm.IsDisposed || method == null) return null;
            return frm.Invoke(method, args);
        }

        /// <summary>
        /// The form is shown when IsStartByPaperChart is false, when IsShow is set, or when Shift
        /// is held; otherwise it is hidden and minimized, so holding Shift at this moment forces
        /// the window into view.
        /// </summary>
        override public void CheckFormHide()
        {
            bool b = (!IsStartByPaperChart || IsShow || IsShiftKeyDown());
            frm.Visible = b;
            frm.WindowState = (b ? FormWindowState.Normal : FormWindowState.Minimized) ;
        }

        /// <summary>
        /// The flag is set before Close because Close raises FormClosing synchronously, so it is
        /// already in place when Form_Closing runs.
        /// </summary>
        override public void FormCloseByProgram()
        {
            IsCloseByProgram = true;
            frm?.Close();
        }

        /// <summary>
        /// Adds four fixed labels (NvHwnd and MyHwnd as hex padded to six digits, StartTime, and
        /// "ppc" or "std"), then one label per extra item, then the time label. Each item is
        /// "text|tooltip": "12|rate" gives text 12 with tooltip rate, and an item without | gets an
        /// empty tooltip. Anything that is not a StatusStrip leaves sbar null and adds nothing.
        /// </summary>
        override public void InitStatBar(object sb, params string[] items)
        {
            if (sb is StatusStrip)
            {
                sbar = sb as StatusStrip;
                sbar.ShowItemToolTips = true;
                sbar.Padding = new System.Windows.Forms.Padding(2, 0, 13, 0);
                sbar.Items.Add(new ToolStripStatusLabel(NvHwnd.ToString("X6")) { BorderSides = ToolStripStatusLabelBorderSides.Right, ToolTipText = "NV.exeのウィンドウハンドル" });
                sbar.Items.Add(new ToolStripStatusLabel(StartTime.ToString()) { BorderSides = ToolStripStatusLabelBorderSides.Right, ToolTipText = "NV.exeが計測を開始したUNIX秒" });
                sbar.Items.Add(new ToolStripStatusLabel(MyHwnd.ToString("X6")) { BorderSides = ToolStripStatusLabelBorderSides.Right, ToolTipText = "このプログラムのウィンドウハンドル" });
                sbar.Items.Add(new ToolStripStatusLabel(IsStartByPaperChart ? "ppc" : "std") { BorderSides = ToolStripStatusLabelBorderSides.Right, ToolTipText = "paperChartから起動されたかどうか" });

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        // Only x[0] and x[1] are used, so anything after a second | is dropped.
                        var x = item.Split('|');
                        sbar.Items.Add(new ToolStripStatusLabel(x[0]) { BorderSides = ToolStripStatusLabelBorderSides.Right, ToolTipText = ((x.Length > 1) ? x[1] : "") });
                    }
                }

                // Added last so the receive time is the rightmost label; the field keeps the
                // reference for SetStatBarTime.
                sbar.Items.Add(tssRecvTime
                    = new ToolStripStatusLabel("00:00:00") { DisplayStyle = ToolStripItemDisplayStyle.Text, TextAlign = System.Drawing.ContentAlignment.MiddleRight, ToolTipText = "最終受信時刻" });
            }
            else
            {
                sbar = null;
            }
        }

        /// <summary>
        /// Shows the given time, or the current local time when none is passed, in 24-hour
        /// HH:mm:ss; nothing happens until InitStatBar has created the label.
        /// </summary>
        override public void SetStatBarTime(DateTime? tm = null)
        {
            if (tm == null)
                tm = DateTime.Now;
            if (tssRecvTime != null)
                tssRecvTime.Text = tm.Value.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Offers a copy for plain text or dropped files; any other data gets the no-drop effect.
        /// </summary>
        public void Form_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = (e.Data.GetDataPresent(typeof(string))
                                || e.Data.GetDataPresent(DataFormats.FileDrop))
                                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// Turns the drop into bytes and passes them with their length to Comm.EvtDataRecv, the
        /// same entry point received data uses. Text is encoded as ASCII, so each character outside
        /// ASCII becomes '?'; from a file drop only the first file is read, in full, after a notice
        /// when several were dropped.
        /// </summary>
        public void Form_DragDrop(object sender, DragEventArgs e)
        {
            byte[] data;
            if (e.Data.GetDataPresent(typeof(string)))
            {
                data = System.Text.Encoding.ASCII.GetBytes((string)e.Data.GetData(typeof(string)));
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                if (files.Length > 1)
                {
                    MessageBox.Show("最初のファイル以外は無視されます", "複数ファイル", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                data = System.IO.File.ReadAllBytes(files[0]);
            }
            else
            {
                return;
            }

            // The null-conditional call does nothing when no handler is attached.
            Comm.EvtDataRecv?.Invoke(data, data.Length);
        }

        public void Form_Closing(object sender, FormClosingEventArgs e)
        {
            if (!ConfirmCloseForm()) e.Cancel = true;
        }

        /// <summary>
        /// The position is saved only once the close is confirmed, so a cancelled close leaves the
        /// stored position as it was.
        /// </summary>
        public void Form_ClosingAndSavePos(object sender, FormClosingEventArgs e, string appName)
        {
            if (!ConfirmCloseForm())
            {
                e.Cancel = true;
                return;
            }
            PpcEnv.SaveWinPosition(frm, appName);
        }

        /// <summary>
        /// When IsStartByPaperChart is set and IsPpcMonitoring returns false, the handler removes
        /// itself before closing the form, so later idle events do not call Close again.
        /// </summary>
        public void Form_OnIdle(object s, EventArgs e)
        {
            if (IsStartByPaperChart && !IsPpcMonitoring())
            {
                System.Windows.Forms.Application.Idle -= Form_OnIdle;
                frm?.Close();
            }
        }

        /// <summary>
        /// DoubleBuffered is protected on Control, so it is set through reflection with NonPublic
        /// binding.
        /// </summary>
        public static void EnableDoubleBuffering(Control Ctrl)
        {
            // Set the value of the double-buffering style bits to true.
            Ctrl.GetType().InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic,
                null, Ctrl, new object[] { true });
        }
    }

    /// <summary>
    /// Item name, unit code and up to three values; Mantissa and Exponent come from Data[0] and are
    /// 0 while that slot is empty.
    /// </summary>
    public class PpcNumData
    {
        /// <summary>
        /// The string[] constructor sets this true even for a one-element array, the double?[] one
        /// only for more than one element, and the single double and string constructors leave it
        /// at false.
        /// </summary>
        public bool isPaired;                       // these are 'public' to avoid using getter/setter
        public string Item { get; private set; }
        public uint Unit { get; private set; }
        public PpcFloat[] Data { get; } = new PpcFloat[3];
        public int Mantissa { get { return Data[0] == null ? 0 : Data[0].Mantissa; } }
        public int Exponent { get { return Data[0] == null ? 0 : Data[0].Exponent; } }

        public PpcNumData(string item, uint unit, PpcFloat src, int index=0)
        {
            setItemCode(item, unit);
            isPaired = false;
            // An index outside 0 to 2 is moved to slot 0 rather than rejected, so index 5
            // overwrites the first value.
            if (index < 0 || index > 2) index = 0;
            Data[index] = src;
        }

        public PpcNumData(string item, uint unit, double x, int index = 0)
        {
            setItemCode(item, unit);
            if (index < 0 || index > 2) index = 0;
            Data[index] = new PpcFloat(x);
        }

        public PpcNumData(string item, uint unit, double?[] xx)
        {
            setItemCode(item, unit);
            // More than one element counts as paired even when the second is null; null elements
            // leave their slot empty and anything past the third is ignored.
            isPaired = xx.Length > 1;
            if (xx[0].HasValue) Data[0] = new PpcFloat((Double)xx[0]);
            if (xx.Length > 1 && xx[1].HasValue) Data[1] = new PpcFloat((Double)xx[1]);
            if (xx.Length > 2 && xx[2].HasValue) Data[2] = new PpcFloat((Double)xx[2]);
        }

        public PpcNumData(string item, uint unit, string vstr, int index = 0)
        {
            setItemCode(item, unit);
            if (index < 0 || index > 2) index = 0;
            Data[index] = new PpcFloat(vstr);
        }

        public PpcNumData(string item, uint unit, string[] ar)
        {
            setItemCode(item, unit);
            // Blank strings leave their slot null, so {"120", "", "80"} fills only Data[0] and
            // Data[2].
            isPaired = true;
            for (int i = 0; i < 3 && i < ar.Length; i++)
                if (!string.IsNullOrWhiteSpace(ar[i]))
                    Data[i] = new PpcFloat(ar[i]);
        }

        void setItemCode(string item, uint unit)
        {
            Item = item;
            Unit = unit;
        }
    }

    public class PpcItemUnit
    {
        private UInt32 unit;
        public string Item { get; }
        public UInt32 Unit => unit;
        public string Text { get; }
        /// <summary>
        /// Zero passes values through unchanged; any other value makes Trans apply fa * x + fb.
        /// </summary>
        public int TransMode;
        private Double fa, fb;

        public override string ToString() => Text;

        public PpcItemUnit(string s)
        {
            Text = s;       // keep the original string
            // At most three parts, so later commas or colons stay inside the options part.
            string[] ss = s.Split(new char[] { ',', ':' }, 3);
            Item = ss[0].Trim();
            if (ss.Length > 1 && !string.IsNullOrWhiteSpace(ss[1]))
            {
                string str = ss[1].Trim();
                // A "0x" unit is parsed as the code itself, so "0x0220" gives 544, and a failed
                // parse leaves 0; other text is looked up as a unit name, which also gives 0 when
                // unknown.
                if (str.StartsWith("0x"))
                    UInt32.TryParse(str.Substring(2), NumberStyles.HexNumber, null, out unit);
                else
                    unit = Const.UnitCode(str);
            }
            else
            {
                // A missing or blank unit therefore differs from an unknown name, which gives 0.
                unit = 512;         // 512=単位なし
            }
            if (ss.Length > 2)
            {
                // The first piece must contain LI and the second must parse, in the current
                // culture, to a non-zero factor: "LI|2|5" makes Trans(10) return 25. A zero or
                // unparsable factor leaves the transform off, and a missing or unparsable offset
                // leaves fb at 0.
                string[] lif = ss[2].Split('|');
                if (lif.Length > 1 && lif[0].IndexOf("LI") >= 0)
                {
                    if (Double.TryParse(lif[1], out fa) && fa != 0.0)
                    {
                        TransMode = 1;
                        if (lif.Length > 2) Double.TryParse(lif[2], out fb);
                    }
                }
            }
        }

        /// <summary>
        /// Trans and TransformValue perform the same calculation under two names.
        /// </summary>
        public Double Trans(Double x) => TransMode != 0 ? fa * x + fb : x;
        public Double TransformValue(Double x) => TransMode != 0 ? fa * x + fb : x;

        /// <summary>
        /// Unparsable text returns 0 without the offset, so it differs from Trans("0") whenever fb
        /// is non-zero.
        /// </summary>
        public Double Trans(string str)
        {
            Double x;
            if (Double.TryParse(str, out x))
                return TransMode != 0 ? fa * x + fb : x;
            return 0;
        }

        public Double TransformValue(string str)
        {
            Double x;
            if (Double.TryParse(str, out x))
                return TransMode != 0 ? fa * x + fb : x;
            return 0;
        }
    }

    /// <summary>
    /// A decimal number as an integer mantissa times a power of ten, so digits read from text are
    /// kept exactly; Value converts back to double.
    /// </summary>
    public class PpcFloat
    {
        public int Mantissa { get; private set; }
        public int Exponent { get; private set; }

        public Double Value => Mantissa * Math.Pow(10, Exponent);

        public PpcFloat(int mantissa, int exponent)
        {
            Mantissa = mantissa;
            Exponent = exponent;
        }

        /// <summary>
        /// Scales x by its decimal magnitude, then multiplies by 10 until it is within 0.0001 of an
        /// integer, the exponent reaches -16, or x passes a tenth of int.MaxValue. For 12.5: e = 1
        /// and x = 1.25, then 12.5 with e = 0, then 125 with e = -1, giving 125e-1.
        /// </summary>
        public PpcFloat(Double x)
        {
            int sign = 1;
            if (x < 0)
            {
                sign = -1;
                x = -x;
            }
            // The cast truncates toward zero, so 0.05 gives e = -1 and x becomes 0.5, and the loop
            // supplies the remaining factor; zero is kept out of Log10, which would return
            // negative infinity.
            int e = (x == 0) ? 0 : (int)Math.Log10(x);
            x *= Math.Pow(10, -e);
            // 仮数が int に収まる桁までで打ち切る（1/3 のような割り切れない値）
            for (; Math.Abs(x - Math.Round(x)) > 0.0001 && e > (-16) && x < int.MaxValue / 10.0; x *= 10, e--) ;
            Exponent = e;
            Mantissa = sign * (int)Math.Round(x);
        }

        /// <summary>
        /// The exponent is minus the number of digits after the point, so "12.34" gives 1234e-2 and
        /// "12." gives 12e0. Text that int.TryParse rejects, such as an exponent form or too many
        /// digits, leaves the mantissa 0.
        /// </summary>
        public PpcFloat(string vstr)
        {
            string str = vstr.Trim();
            int i = str.IndexOf('.');
            int mi;
            if (i == -1)
            {
                Exponent = 0;
                int.TryParse(str, out mi);
            }
            else
            {
                Exponent = i - str.Length + 1;
                Int32.TryParse(str.Remove(i, 1), out mi);
            }
            Mantissa = mi;
        }

        public PpcFloat(PpcFloat src)
        {
            Mantissa = src.Mantissa;
            Exponent = src.Exponent;
        }
    }

    public class PpcRemarks
    {
        public string Remark { get; }
        public string Comment { get; }
        public string RemType { get; }
        public PpcRemarks(string remark, string comment, string remtype = null)
        {
            Remark = remark;
            Comment = comment;
            RemType = remtype;
        }
    }

    public class PpcAgent
    {
        /// <summary>
        /// The whole first field, code and name together, reused at the start of AgentParam.
        /// </summary>
        private string codeName;

        public string AgentName { get; set; }
        public Double AgentDose { get; set; }
        public Double AgentVolume { get; set; }
        public Double AgentConcentration { get; set; }      // concentration in percent w/v
        public string AgentCode { get; set; }
        public string AgentUnitName { get; set; }
        public UInt32 AgentUnitCode { get; set; }
        public string AgentPrecision { get; set; }
        public string AgentParam { get; set; } // AgentCode,,,BP,AgentUnitName,AgentPrecision
        public double AgentFactor { get; private set; } // 1000 if the unit name starts with "μ"
        public PpcAgent(string str) => Init(str);
        /// <summary>
        /// codeName and every property are copied, so the copy's AgentParam matches without
        /// recalculation.
        /// </summary>
        public PpcAgent(PpcAgent pa)
        {
            AgentName = pa.AgentName;
            AgentDose = pa.AgentDose;
            AgentVolume = pa.AgentVolume;
            AgentConcentration = pa.AgentConcentration;
            AgentCode = pa.AgentCode;
            AgentUnitName = pa.AgentUnitName;
            AgentUnitCode = pa.AgentUnitCode;
            AgentPrecision = pa.AgentPrecision;
            AgentParam = pa.AgentParam;
            AgentFactor = pa.AgentFactor;
            codeName = pa.codeName;
        }

        public override string ToString() => AgentName;

        /// <summary>
        /// Missing fields keep their defaults (dose and volume 0, unit name and precision null,
        /// factor 1), and unparsable numbers become 0; "A?B,20,100,mEq" gives code A, name B, dose
        /// 20 and volume 100.
        /// </summary>
        private void Init(string str)       // str => AgentCode?AgentName,Dose,Volume,AgentUnit[,AgentPrecision]
        {
            AgentDose = AgentVolume = 0;
            AgentFactor = 1;
            string[] ss = str.Split(',');
            // Only the first ? separates code from name; without one AgentCode is null and the
            // whole field is the name.
            string[] aa = ss[0].Split('?');
            if (aa.Length > 1)
            {
                AgentCode = aa[0];
                AgentName = aa[1];
            }
            else
            {
                AgentName = ss[0];
                AgentCode = null;
            }
            codeName = ss[0];

            if (ss.Length > 1)
            {
                double d;
                AgentDose = Double.TryParse(ss[1], out d) ? d : 0;
            }

            if (ss.Length > 2)
            {
                double d;
                AgentVolume = Double.TryParse(ss[2], out d) ? d : 0;
            }

            if (ss.Length > 3)
                AgentUnitName = ss[3];           // must be a valid name in metaChart Table.
            if (ss.Length > 4)
                AgentPrecision = ss[4];

            RecalcAgent();
        }

        /// <summary>
        /// Recomputes derived values from the current properties; setting dose, volume, unit name
        /// or precision updates nothing else, so call this afterwards.
        /// </summary>
        public void RecalcAgent()
        {
            if (!String.IsNullOrEmpty(AgentUnitName))
            {
                AgentUnitCode = Const.UnitCode(AgentUnitName);
                // An unknown name ending in /hr or /h is rewritten to /hour and looked up again,
                // so "ml/hr" finds 3122 and "mg/h" finds 3378; a null or empty name leaves
                // AgentUnitCode as it was.
                if (AgentUnitCode == 0)
                {
                    if (AgentUnitName.EndsWith("/hr"))
                        AgentUnitCode = Const.UnitCode(AgentUnitName.Replace("/hr", "/hour"));
                    else if (AgentUnitName.EndsWith("/h"))
                        AgentUnitCode = Const.UnitCode(AgentUnitName.Replace("/h", "/hour"));
                }
            }

            // Only a leading μ counts, so "mg/hour" gives 1 and "μg/hour" gives 1000.
            AgentFactor = AgentUnitName != null && AgentUnitName.StartsWith("μ") ? 1000 : 1;    // mEq と区別するため
            // Percent of dose over volume: 20 and 100 give 20, and a volume of 0 gives 0 rather
            // than a division by zero.
            AgentConcentration = AgentVolume != 0 ? 100.0 * AgentDose / AgentVolume : 0;
            // A null unit name or precision appears as nothing between the commas.
            AgentParam = $"{codeName},,,BP,{AgentUnitName},{AgentPrecision}";
        }
    }
}
