/*
 * Holds the decoded reply data for one identified pump: Recv copies each subcommand's payload into
 * its own segment of RcvBuf, and GetRecvMessage and GetDispItem expose the result. RcvBuf, RcvLen
 * and lstItems are not set here, so until they are, Recv rejects every frame and the getters give
 * the no-data text or null.
 */
using PpcCtrls;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace USP
{
    /// <summary>
    /// TE-371 受信ごとのSEQ番号(あるいはTH番号)管理が面倒なので、
    /// 順番にサブコマンドを呼び出す方法を採用
    /// </summary>
    public class TEData
    {
        public TEPump pump;
        protected byte nCmd;
        protected byte nSub;
        protected byte nSeq;
        protected int pmpAge;
        protected double pmpWeight;
        protected const int OFFS = 8;
        private byte[] ReqMsg = new byte[] { 0xFF, 0, 0, 0, 0, 0, 1, 0 };
        public byte[] RcvBuf;
        protected int[] RcvLen;
		protected List<DispItem> lstItems;

		public TEData(TEPump p)
        {
            pump = p;
        }

        /// <summary>
        /// 受信データの格納
        /// </summary>
        public virtual byte Recv(byte[] bin)
        {
            // Payload length after the 8-byte header; bytes 5 to 7 carry SEQ, command and
            // subcommand.
            int n = bin.Length - 8;
            if (n < 0)
            {
                Trace.WriteLine("受信データが短すぎます");
                return 0xFF;
            }
            nSeq = bin[5];
            nCmd = bin[6];
            nSub = bin[7];
            if (null == RcvBuf)
            {
                Trace.WriteLine("受信データ用バッファが確保されていません");
                return 0xFF;
            }
            else
            {
                if (nSub >= RcvLen.Length)
                {
                    Trace.WriteLine("サブコマンドの範囲が不正です");
                    return 0xFF;
                }
                if (n != RcvLen[nSub])
                {
                    Trace.WriteLine("受信データ長が不正です");
                    return 0xFF;
                }
                // Segments sit back to back by subcommand: with RcvLen {10, 20, 5}, subcommand 2
                // needs exactly 5 bytes and copies them to RcvBuf[30..34].
                int i = (nSub == 0 ? 0 : nSub == 1 ? RcvLen[0] : nSub == 2 ? RcvLen[0] + RcvLen[1] : 0);
                Array.Copy(bin, OFFS, RcvBuf, i, n);
            }
            return 0x00;// 1: Poll 2: PollEnd
        }

        public virtual void OnRecvError(byte err1, byte err2)
        {
            Trace.WriteLine("通信エラーが発生しました．");
            string er = null;
            string[] ste1 = { "ニブル反転エラー", "ニブル分割エラー", "フェーズエラー", "パリティーエラー", "オーバーランエラー", "フレーミングエラー" };
            // Bits are read from the lowest up, one label each, so err1 of 0x05 reports the first
            // and third labels.
            foreach (var s in ste1)
            {
                if ((err1 & 0x01) == 0x01) er += s + " ";
                err1 >>= 1;
            }
            if (er != null) Trace.WriteLine("Error: " + er);

            er = null;
            string[] ste2 = { "コマンド識別不能", "コマンド実行不可", "ショートメッセージ", "ロングメッセージ" };
            foreach (var s in ste2)
            {
                if ((err2 & 0x01) == 0x01) er += s + " ";
                err2 >>= 1;
            }
            if (er != null) Trace.WriteLine("Error: " + er);
        }

        public virtual string GetRecvMessage()
        {
            if (null != RcvBuf)
            {
                // Gives hyphen-separated hex pairs, for example 0A-FF-3C.
                return BitConverter.ToString(RcvBuf);
            }
            return "-- no data --";
        }

        public virtual List<DispItem> GetDispItem()
        {
            return lstItems;
        }
    }
}
