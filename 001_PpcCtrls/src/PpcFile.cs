using System;
using System.Collections.Generic;
using System.IO;

namespace PpcCtrls
{
    /// <summary>
    /// 記録プログラムのテキストファイル（Shift-JIS）から患者情報を読む
    /// /demographs/ の下のタブ字下げされた KEY==VALUE 行を項目とする
    /// </summary>
    public class PpcFile
    {
        private const string SEC_DEMOGRAPHS = "/demographs/";
        private const string ITEM_SEP = "==";

        /// <summary>患者情報項目（後から出た値が優先）</summary>
        private readonly Dictionary<string, string> items = new Dictionary<string, string>();

        /// <summary>
        /// テキストファイルを解析する
        /// </summary>
        /// <param name="path">ファイルのパス</param>
        /// <returns>読めなければ false</returns>
        public bool ParsePpcTextFile(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path, Const.SJIS);
            }
            catch (Exception e)
            {
                CtrlBase.Log("テキストファイルを読むことができません: " + e.Message);
                return false;
            }
            items.Clear();
            bool isDemographs = false;
            foreach (string line in lines)
            {
                if (line.StartsWith("/"))
                {
                    // レコードの見出し行
                    isDemographs = line.Trim() == SEC_DEMOGRAPHS;
                }
                else if (isDemographs && line.StartsWith("\t"))
                {
                    string s = line.Trim();
                    int pos = s.IndexOf(ITEM_SEP);
                    if (pos > 0)
                    {
                        items[s.Substring(0, pos).Trim()] = s.Substring(pos + ITEM_SEP.Length).Trim();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 項目の値を返す
        /// </summary>
        /// <param name="key">項目名</param>
        /// <returns>値，ファイルに無ければ null</returns>
        public string GetItemStr(string key)
        {
            return items.TryGetValue(key, out string v) ? v : null;
        }
    }
}
