/*
 * Checks that the vital-input file beside the test assembly reads into ordered entries, where
 * @-prefixed keys hold settings such as the title and the rest are rows.
 */
using PpcCtrls;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class VinpTests
    {
        [Fact]
        public void ShippedVinpTxt_GivesRowsInFileOrder()
        {
            var list = new PpcEnv().ReadKeyItemUnit(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VINP.txt"));
            Assert.Equal("バイタル入力", list["@TITLE"].Text);
            // Row keys may carry a |-suffix, Item holds the short code and Unit a number.
            var rows = list.Where(x => !x.Key.StartsWith("@")).ToList();
            Assert.Equal(new[] { "心拍数", "血圧|SDM", "肺動脈圧|SD", "体温", "SpO2" }, rows.Select(x => x.Key));
            Assert.Equal(new[] { "HR", "NIBP", "PAP", "BT", "SpO2" }, rows.Select(x => x.Value.Item));
            Assert.Equal(new uint[] { 2720, 3872, 3872, 6048, 544 }, rows.Select(x => x.Value.Unit));
        }
    }
}
