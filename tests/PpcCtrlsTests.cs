using PpcCtrls;
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using Xunit;

namespace Tests
{
    public class PpcCtrlsTests
    {
        static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void CcittCrc_StartValuesAndOffsetOverload()
        {
            Assert.Equal(0x29B1, CcittCrc.CalcCrc(Check, Check.Length));
            Assert.Equal(0x31C3, CcittCrc.CalcCrc(Check, Check.Length, CcittCrc.START_XMODEM));
            Assert.Equal(0xE5CC, CcittCrc.CalcCrc(Check, Check.Length, CcittCrc.START_CCITT_1D0F));
            byte[] framed = Encoding.ASCII.GetBytes("x123456789");
            Assert.Equal(0x31C3, CcittCrc.CalcCrc(framed, 1, 9, CcittCrc.START_XMODEM));
            // 範囲を超える長さは配列の末尾で打ち切る
            Assert.Equal(0x31C3, CcittCrc.CalcCrc(framed, 1, 100, CcittCrc.START_XMODEM));
        }

        [Fact]
        public void UnixTime_BothWaysWithFixedNineHours()
        {
            Assert.Equal(3600, UnixTime.GetUnixTime(new DateTime(1970, 1, 1, 1, 0, 0, DateTimeKind.Utc)));
            Assert.Equal(new DateTime(1970, 1, 1, 9, 0, 0), UnixTime.FromUnixTime(0));
            Assert.Equal(new DateTime(1970, 1, 1, 10, 0, 0), UnixTime.FromUnixTime("3600"));
            Assert.Throws<FormatException>(() => UnixTime.FromUnixTime("x"));
            Assert.InRange(UnixTime.Now() - UnixTime.GetUnixTime(DateTime.UtcNow), -86400, 86400);

            // 日本時間の機械では往復で同じ値，Now も GetUnixTime と一致する
            string tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Equal(3600, UnixTime.GetUnixTime(UnixTime.FromUnixTime(3600)));
                Assert.Equal(UnixTime.FromUnixTime(0), UnixTime.FromUnixTime(0).ToLocalTime());
                Assert.InRange(UnixTime.Now() - UnixTime.GetUnixTime(DateTime.UtcNow), -2, 2);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void Const_UnitNameAndCode()
        {
            Assert.Equal("mmHg", Const.UnitName(3872));
            Assert.Null(Const.UnitName(9999));
            Assert.Equal(3122u, Const.UnitCode("ml/hour"));
            Assert.Equal(0u, Const.UnitCode("no-unit"));
        }

        [Fact]
        public void PpcFloat_FromDoubleAndText()
        {
            var f = new PpcFloat(12.5);
            Assert.Equal(125, f.Mantissa);
            Assert.Equal(-1, f.Exponent);
            f = new PpcFloat(-0.05);
            Assert.Equal(-5, f.Mantissa);
            Assert.Equal(-2, f.Exponent);
            f = new PpcFloat(" 36.50 ");
            Assert.Equal(3650, f.Mantissa);
            Assert.Equal(-2, f.Exponent);
            Assert.Equal(36.5, f.Value, 6);
            f = new PpcFloat("120");
            Assert.Equal(120, f.Mantissa);
            Assert.Equal(0, f.Exponent);
            Assert.Equal(0, new PpcFloat("abc").Mantissa);
            foreach (double v in new[] { 118, 100.1, 0.47 })
            {
                Assert.Equal(v, new PpcFloat(v).Value, 6);
            }
            Assert.Equal(0, new PpcFloat(0.0).Value);
            Assert.Equal(0, new PpcFloat(0.0).Exponent);
            Assert.Equal(1.0 / 3, new PpcFloat(1.0 / 3).Value, 6);
        }

        [Fact]
        public void PpcNumData_PairedSlots()
        {
            var pnd = new PpcNumData("NIBP", 3872u, new double?[] { 95, null, 60 });
            Assert.True(pnd.isPaired);
            Assert.Equal(95, pnd.Mantissa);
            Assert.Null(pnd.Data[1]);
            Assert.Equal(6, pnd.Data[2].Mantissa);
            Assert.Equal(1, pnd.Data[2].Exponent);

            pnd = new PpcNumData("NIBP", 3872u, new[] { "", "120", "80" });
            Assert.True(pnd.isPaired);
            Assert.Null(pnd.Data[0]);
            Assert.Equal(0, pnd.Mantissa);
            Assert.Equal(120, pnd.Data[1].Mantissa);

            Assert.False(new PpcNumData("HR", 2720u, new double?[] { 70 }).isPaired);
            // 範囲外の index はスロット 0 に入る
            pnd = new PpcNumData("HR", 2720u, "72", 5);
            Assert.Equal(72, pnd.Data[0].Mantissa);
            Assert.False(pnd.isPaired);
        }

        [Fact]
        public void PpcItemUnit_UnitFormsAndTransform()
        {
            var iu = new PpcItemUnit("HR, 0x0AA0");
            Assert.Equal("HR", iu.Item);
            Assert.Equal(2720u, iu.Unit);
            Assert.Equal("HR, 0x0AA0", iu.ToString());
            Assert.Equal(3872u, new PpcItemUnit("ART:mmHg").Unit);
            Assert.Equal(512u, new PpcItemUnit("COM3").Unit);
            Assert.Equal(512u, new PpcItemUnit("X, ").Unit);

            iu = new PpcItemUnit("T,ﾟC,LI|2|1");
            Assert.Equal(1, iu.TransMode);
            Assert.Equal(7.0, iu.TransformValue(3.0));
            Assert.Equal(7.0, iu.Trans("3"));
            Assert.Equal(0.0, iu.TransformValue("abc"));
            // 係数 0 は変換しない
            iu = new PpcItemUnit("T,ﾟC,LI|0|1");
            Assert.Equal(0, iu.TransMode);
            Assert.Equal(3.0, iu.TransformValue(3.0));
        }

        [Fact]
        public void PpcAgent_ParseUnitsFactorAndParam()
        {
            var pa = new PpcAgent("0106?ﾃﾞｨﾌﾟﾘﾊﾞﾝ1%,500,50,mg/hr,1");
            Assert.Equal("0106", pa.AgentCode);
            Assert.Equal("ﾃﾞｨﾌﾟﾘﾊﾞﾝ1%", pa.AgentName);
            Assert.Equal(500, pa.AgentDose);
            Assert.Equal(50, pa.AgentVolume);
            Assert.Equal(3378u, pa.AgentUnitCode);       // mg/hr は mg/hour として引く
            Assert.Equal(1, pa.AgentFactor);
            Assert.Equal(1000, pa.AgentConcentration);
            Assert.Equal("0106?ﾃﾞｨﾌﾟﾘﾊﾞﾝ1%,,,BP,mg/hr,1", pa.AgentParam);

            pa = new PpcAgent("ﾄﾞﾊﾟﾐﾝ,150,50,μg/kg/min");
            Assert.Null(pa.AgentCode);
            Assert.Equal(1000, pa.AgentFactor);
            Assert.Equal(3475u, pa.AgentUnitCode);
            Assert.Equal("ﾄﾞﾊﾟﾐﾝ,,,BP,μg/kg/min,", pa.AgentParam);

            pa = new PpcAgent("X,a,0");
            Assert.Equal(0, pa.AgentDose);
            Assert.Equal(0, pa.AgentConcentration);
            Assert.Equal(0u, pa.AgentUnitCode);
            var copy = new PpcAgent(new PpcAgent("A?B,1,2,mg/h"));
            Assert.Equal(3378u, copy.AgentUnitCode);
            Assert.Equal("A?B,,,BP,mg/h,", copy.AgentParam);
        }

        [Fact]
        public void PpcComm_PortParameterParsing()
        {
            using (var comm = new PpcComm(null))
            {
                Assert.Equal("COM3", comm.SetCommParameter("COM3:/19200/e/2/7"));
                Assert.Equal(19200, comm.BaudRate);
                Assert.Equal(Parity.Even, comm.Parity);
                Assert.Equal(StopBits.Two, comm.StopBits);
                Assert.Equal(7, comm.DataBits);
                Assert.Equal("COM3:/19200/e/2/7", comm.CommParameter);

                // 範囲外のデータ長は 8，数字でないボーレートは変えない
                comm.CommParameter = "COM12:/x/o/1/13";
                Assert.Equal("COM12:/19200/o/1/8", comm.CommParameter);
                // ポートが受け付けない 9 ビット，停止ビット 0 も既定値にする
                comm.CommParameter = "COM12:/x/o/0/9";
                Assert.Equal("COM12:/19200/o/1/8", comm.CommParameter);
                comm.SetCommParameter("COM3:/19200/e/0/9");
                Assert.Equal("COM3:/19200/e/1/8", comm.CommParameter);

                // コロンの無い短い指定はポート名だけ
                Assert.Equal("COM1", comm.SetCommParameter("COM1"));
                Assert.Equal(19200, comm.BaudRate);
            }
        }

        [Fact]
        public void PpcEnv_CheckConfFileName()
        {
            var env = new PpcEnv();
            string path = Path.GetTempFileName();
            try
            {
                Assert.Equal(Path.GetFullPath(path), env.CheckConfFileName(path));
                Assert.Null(env.CheckConfFileName("no_such_file.cfg"));
                Assert.Null(env.CheckConfFileName(null));    // paperChart.cfg は無い
            }
            finally
            {
                File.Delete(path);
            }
            string name = "ppcenv_test.cfg";
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            File.WriteAllText(beside, "port=COM1");
            try
            {
                Assert.Equal(Path.GetFullPath(beside), Path.GetFullPath(env.CheckConfFileName(name)));
            }
            finally
            {
                File.Delete(beside);
            }
        }

        [Fact]
        public void PpcEnv_ReadKeyItemUnit()
        {
            var env = new PpcEnv();
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, string.Join("\r\n",
                    "# comment", "// comment", "[SYSTEM]", "", "port = COM3 ",
                    "血圧|SDM=NIBP,mmHg // 非観血", "no equal sign", "=x", "HR=HR,0x0AA0"), Const.SJIS);
                var list = env.ReadKeyItemUnit(path);
                Assert.Equal(new[] { "port", "血圧|SDM", "HR" }, list.Keys);
                Assert.Equal("COM3", list["port"].Item);
                Assert.Equal("NIBP", list["血圧|SDM"].Item);
                Assert.Equal(3872u, list["血圧|SDM"].Unit);
                Assert.Equal("NIBP,mmHg", list["血圧|SDM"].Text);
                Assert.Equal("COM3", env.Conf["port"]);
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Null(env.ReadKeyItemUnit(path));
        }

        [Fact]
        public void MemMap_AddRemoveAndDupCheck()
        {
            var hwnd = (IntPtr)0x7A5C1;
            MemMap.RemoveMmfApp(hwnd);
            Assert.True(MemMap.AddMmfApp(new MmfApp(hwnd, "TestApp", "テスト")));
            Assert.False(MemMap.AddMmfApp(new MmfApp(hwnd, "TestApp2", "dup")));
            var app = MemMap.ReadAppList().Find(x => x.AppHwnd == hwnd);
            Assert.Equal("TestApp", app.AppName);
            Assert.Equal("テスト", app.AppText);
            Assert.Equal(IntPtr.Zero, MemMap.DupCheckMmfApp("NoSuchApp"));
            // 共有域に収まらない登録は断り，リストは壊さない
            Assert.False(MemMap.AddMmfApp(new MmfApp((IntPtr)0x7A5C2, "BigApp", new string('x', 2100))));
            Assert.Null(MemMap.ReadAppList().Find(x => x.AppName == "BigApp"));
            Assert.True(MemMap.RemoveMmfApp(hwnd));
            Assert.False(MemMap.RemoveMmfApp(hwnd));
            Assert.Null(MemMap.ReadAppList().Find(x => x.AppHwnd == hwnd));
        }
        [Fact]
        public void PpcFile_DemographItems()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, string.Join("\r\n",
                "/demographs/", "\tID==12345", "\t漢字姓名==山田 太郎", "\t性別==男",
                "/remarks/", "\t生年月日==2000/01/01", "\t\t()100,x",
                "/demographs/", "\t体重==60.5", "身長==170"), Const.SJIS);
            try
            {
                var pf = new PpcFile();
                Assert.True(pf.ParsePpcTextFile(path));
                Assert.Equal("12345", pf.GetItemStr("ID"));
                Assert.Equal("山田 太郎", pf.GetItemStr("漢字姓名"));
                Assert.Equal("60.5", pf.GetItemStr("体重"));
                Assert.Null(pf.GetItemStr("身長"));     // 字下げの無い行は項目ではない
                Assert.Null(pf.GetItemStr("生年月日"));   // /demographs/ 以外の記録は読まない
            }
            finally
            {
                File.Delete(path);
            }
            Assert.False(new PpcFile().ParsePpcTextFile(path));
        }
    }
}
