/*
 * Pins the pump and TCI helpers to fixed expected values. It covers numeric conversion and label
 * lookup in Cal, and STX/ETX framing with a hex checksum in TSSServer. It covers dose-sequence
 * parsing and flow calculation in AgentSequence, fixed-offset decoding in TssTciStatus, serial
 * spec parsing in PumpComPort, and key reading of a pump.txt copied beside the test assembly. Each
 * test builds its input inline and checks how bad or short input falls back to zero, null or
 * defaults.
 */
using PpcCtrls;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using USP;
using Xunit;

namespace Tests
{
    public class UspTests
    {
        [Fact]
        public void Cal_ConversionsAndOutOfRange()
        {
            // Substring(8,4) of the frame is "0123", and 123 times the 0.1 scale gives 12.3.
            Assert.Equal(12.3, Cal.Str2Dbl(0.1, "<0003xx00123>", 8, 4), 9);
            // Non-numeric text and a range past the end of the string both yield 0 instead of
            // throwing.
            Assert.Equal(0, Cal.Str2Dbl(0.1, "<ABCD>", 1, 4));
            Assert.Equal(0, Cal.Str2Dbl(0.1, "<12>", 1, 10));
            Assert.Equal("12.3", Cal.Str2DblStr(0.1, "0123", 0, 4));

            // Bytes are read big-endian and unsigned, so 0x0004D2 is 1234 and times 0.01 gives
            // 12.34, and three 0xFF bytes give 16777215, not -1.
            Assert.Equal(12.34, Cal.Bin2Dbl(0.01, new byte[] { 0x00, 0x04, 0xD2 }), 9);
            Assert.Equal(0xFFFFFF, Cal.Bin2Dbl(1, new byte[] { 0xFF, 0xFF, 0xFF }));
            Assert.Equal("1234.5", Cal.Bin2DblStr(0.1, new byte[] { 0x30, 0x39 }));

            // Pipe-separated labels are picked by zero-based index, and an index outside the list
            // returns the number itself as text.
            Assert.Equal("b", Cal.Num2Str(1, "a|b|c"));
            Assert.Equal("3", Cal.Num2Str(3, "a|b|c"));
            Assert.Equal("-1", Cal.Num2Str(-1, "a|b|c"));
            // A digit char indexes the same way, an empty label returns an empty string, and a
            // non-digit or out-of-range char comes back unchanged.
            Assert.Equal("c", Cal.Char2Str('2', "a|b|c"));
            Assert.Equal("", Cal.Char2Str('0', "|b"));
            Assert.Equal("9", Cal.Char2Str('9', "a|b|c"));
            Assert.Equal("A", Cal.Char2Str('A', "a|b|c"));

            // 0b11001 sets bits 0, 3 and 4, where bit 0 is a, bit 3 is d and bit 4 has no label,
            // so the result is "a d" joined by a space.
            Assert.Equal("a d", Cal.Bit2Str(0b11001, "a||c|d"));
            Assert.Equal("", Cal.Bit2Str(0, "a|b"));
        }

        [Fact]
        public void TssServer_FramesCarryXmodemCrc()
        {
            // A frame is STX, the payload, four hex checksum digits, then ETX.
            byte[] f = TSSServer.MakeCmdBytes("<?xml version=\"1.0\"?><REQ><DEVID></DEVID></REQ>");
            Assert.Equal("\u0002<?xml version=\"1.0\"?><REQ><DEVID></DEVID></REQ>8411\u0003", Encoding.UTF8.GetString(f));

            string status = TSSClient.XML_DEFINITION + "<REQ><DEVID>000100700000001201000001</DEVID><CMD>"
                + Convert.ToBase64String(new byte[] { 1, 1, 0, 0 }) + "</CMD></REQ>";
            f = TSSServer.MakeCmdBytes(status);
            Assert.Equal(0x02, f[0]);
            Assert.Equal(0x03, f[f.Length - 1]);
            Assert.Equal(status + "A9A4", Encoding.UTF8.GetString(f, 1, f.Length - 2));
        }

        [Fact]
        public void AgentSequence_ParseAndCalcSeqFlow()
        {
            // Fields are name, agent, unit, then dose!time pairs; "x!5", the bare "4" and empty
            // fields are dropped, leaving three steps.
            var seq = new AgentSequence("導入,ﾄﾞﾊﾟﾐﾝ,μg/kg/min,3!300,x!5,4,,5!600,3!0,");
            Assert.Equal("導入", seq.SeqName);
            Assert.Equal("ﾄﾞﾊﾟﾐﾝ", seq.AgentName);
            Assert.Equal(new[] { 3.0, 5.0, 3.0 }, seq.SeqDose.Select(x => x.Dose));
            Assert.Equal(new[] { 300, 600, 0 }, seq.SeqDose.Select(x => x.ReqTime));

            // 150mg/50mL を 50kg に 3μg/kg/min は 3mL/h
            seq.CalcSeqFlow(new PpcAgent("ﾄﾞﾊﾟﾐﾝ,150,50,μg/kg/min"), 50);
            // A factor of 1.0 means flow equals dose for this concentration and body weight.
            Assert.Equal(1.0, seq.Factor, 9);
            Assert.Equal(3.0, seq.SeqDose[0].Flow, 9);
            // With the agent given in mg/kg/min the factor grows a thousandfold, so dose 5 becomes
            // 5000.
            seq.CalcSeqFlow(new PpcAgent("ﾄﾞﾊﾟﾐﾝ,150,50,mg/kg/min"), 50);
            Assert.Equal(5000.0, seq.SeqDose[1].Flow, 6);

            // A line with only the three header fields leaves both name and steps null.
            var shortLine = new AgentSequence("名前,薬剤,mg/hr");
            Assert.Null(shortLine.SeqName);
            Assert.Null(shortLine.SeqDose);
        }

        [Fact]
        public void TssTciStatus_FromHexAndWrongLength()
        {
            // A 36-byte block with big-endian values holding two decimals, so 0x012C is 300, read
            // as 3.00.
            var b = new byte[36];
            b[2] = 3;                                   // ライブラリ番号
            b[9] = 0x01; b[10] = 0x2C;                  // 目標濃度 3.00
            b[18] = 0x00; b[19] = 0x00; b[20] = 0xFA;   // 血中濃度 2.50
            b[21] = 0x00; b[22] = 0xC8;                 // 効果部位濃度 2.00
            // Hours, minutes and seconds combine as 1*3600 + 2*60 + 3 = 3723.
            b[26] = 1; b[27] = 2; b[28] = 3;            // 経過時間 1:02:03
            var tci = new TssTciStatus(BitConverter.ToString(b).Replace("-", ""));
            Assert.Equal(3, tci.TciLibraryNo);
            Assert.Equal(3.0, tci.TargetConc, 9);
            Assert.Equal(2.5, tci.PlasmaConc, 9);
            Assert.Equal(2.0, tci.EffectConc, 9);
            Assert.Equal(3723, tci.ElapseTime);

            // Hex text of the wrong length leaves every field zero.
            tci = new TssTciStatus("0102");
            Assert.Equal(0, tci.TciLibraryNo);
            Assert.Equal(0, tci.TargetConc);

            // 状態応答の 51 バイト目からの TCI 情報：86 バイトでは足りない
            Assert.Equal(0, new TssTciStatus(new byte[86]).TciLibraryNo);
            // The block starts at byte 51 of a reply, so 51 + 36 = 87 bytes is the minimum.
            var reply = new byte[87];
            Array.Copy(b, 0, reply, 51, 36);
            Assert.Equal(3723, new TssTciStatus(reply).ElapseTime);
        }

        [Fact]
        public void PumpComPort_ParametersAndFallbacks()
        {
            // The spec is name:baud/parity/stop/data, and each valid part overrides the matching
            // constructor argument.
            using (var p = new PumpComPort("COM3:19200/E/2/7", 9600, Parity.None, StopBits.One, 8))
            {
                Assert.Equal("COM3", p.PortName);
                Assert.Equal(19200, p.BaudRate);
                Assert.Equal(Parity.Even, p.Parity);
                Assert.Equal(StopBits.Two, p.StopBits);
                Assert.Equal(7, p.DataBits);
            }
            // Each unusable part falls back to its own argument independently, while the name is
            // still taken.
            using (var p = new PumpComPort("COM4:50/x/3/9", 9600, Parity.Odd, StopBits.One, 8))
            {
                Assert.Equal("COM4", p.PortName);
                Assert.Equal(9600, p.BaudRate);
                Assert.Equal(Parity.Odd, p.Parity);
                Assert.Equal(StopBits.One, p.StopBits);
                Assert.Equal(8, p.DataBits);
            }
            // A bare port name keeps every argument.
            using (var p = new PumpComPort("COM5", 115200, Parity.None, StopBits.One, 8))
            {
                Assert.Equal("COM5", p.PortName);
                Assert.Equal(115200, p.BaudRate);
            }
        }

        [Fact]
        public void ShippedPumpTxt_GivesSystemKeys()
        {
            // The file is read from the test output directory, so the build has to copy it there.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pump.txt");
            var list = new PpcEnv().ReadKeyItemUnit(path);
            // Keys come back in file order, and each entry exposes Item and Text separately.
            Assert.Equal(new[] { "TPSSPort", "TciAgent", "TciAverage", "TciParam" }, list.Keys);
            Assert.Equal("50000", list["TPSSPort"].Item);
            Assert.Equal("0106?ﾃﾞｨﾌﾟﾘﾊﾞﾝ1%,500,50,mg/hr,1", list["TciAgent"].Text);
            Assert.Equal(4, list["TciParam"].Text.Split(',').Length);
        }
    }
}
