using System.Collections.Generic;
using System.Globalization;

namespace USP
{
    /// <summary>
    /// ポンプ応答データの数値・文字列変換
    /// </summary>
    public static class Cal
    {
        /// <summary>
        /// 文字列の一部を数値として読み，係数を掛ける（数値でなければ 0）
        /// </summary>
        public static double Str2Dbl(double factor, string s, int start, int length)
        {
            if (s == null || start < 0 || length < 0 || start + length > s.Length)
            {
                return 0;
            }
            return double.TryParse(s.Substring(start, length), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                ? factor * d : 0;
        }

        public static string Str2DblStr(double factor, string s, int start, int length)
        {
            return Str2Dbl(factor, s, start, length).ToString();
        }

        /// <summary>
        /// バイト配列を符号なしビッグエンディアン整数として読み，係数を掛ける
        /// （例: 00 04 D2 に 0.01 で 12.34）
        /// </summary>
        public static double Bin2Dbl(double factor, byte[] b)
        {
            ulong n = 0;
            foreach (byte x in b)
            {
                n = (n << 8) | x;
            }
            return factor * n;
        }

        public static string Bin2DblStr(double factor, byte[] b)
        {
            return Bin2Dbl(factor, b).ToString();
        }

        /// <summary>
        /// '|' 区切りの名前の n 番目（範囲外なら n の文字列）
        /// </summary>
        public static string Num2Str(int n, string names)
        {
            string[] sa = names.Split('|');
            return (n >= 0 && n < sa.Length) ? sa[n] : n.ToString();
        }

        /// <summary>
        /// 数字 c の名前（'0' が先頭，範囲外なら c の文字列）
        /// </summary>
        public static string Char2Str(char c, string names)
        {
            string[] sa = names.Split('|');
            int n = c - '0';
            return (n >= 0 && n < sa.Length) ? sa[n] : c.ToString();
        }

        /// <summary>
        /// 立っているビットの名前を下位ビットから空白区切りで並べる（空の名前は飛ばす）
        /// </summary>
        public static string Bit2Str(int bits, string names)
        {
            string[] sa = names.Split('|');
            var lst = new List<string>();
            for (int i = 0; i < sa.Length && i < 32; i++)
            {
                if ((bits & (1 << i)) != 0 && sa[i].Length > 0)
                {
                    lst.Add(sa[i]);
                }
            }
            return string.Join(" ", lst);
        }
    }
}
