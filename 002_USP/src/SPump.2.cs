using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using PpcCtrls;

namespace USP {
    /// <summary>
    /// ポンプのポート状態
    /// </summary>
    public enum EN_PSTAT {
        NOPORT  = 0,    // ポートなし
        PORTOPEN,       // ポートオープン済
        DETECT,         // デバイスを検出した
        STOP    = 10,   // ポンプ停止中
        INJECT  = 12,   // 注入中
        FASTFWD,        // ファストフォワード動作中
        HOB     = 15,   // 高速後退（血液を吸い込む）中
        HFB,            // 高速注入（血液を戻す）中
        PRIMING = 20,   // プライミング中 未使用?
    }

    /// <summary>
    /// ポンプ機種識別
    /// </summary>
    public enum EN_PUMPTYPE {
        NONE = 0,

        // テルモ輸液ポンプ シリンジポンプ
        CSP = 100,

        CSP100  = 101,
        CSP110  = 110,
        CSP120  = 120,

        // Terumo STシリーズソフトシリンジポンプ
        TE = 300,

        TE332   = 332,
        TE352   = 352,
        TE371   = 371,
        TE161   = 316,
        TE131   = 313,

        // Terumo TSSシリーズソフトシリンジポンプ
        TSS = 800,

        TSS800N = 801,
        TSS830N = 830,
        TSS835N = 830,

        TSS830T = 831,
        TSS835T = 831,

        TLM800  = 802,
        TLM830  = 833,

        // 日機装 JMS 輸液・シリンジポンプ
        JMS = 500,

        JMSSP520 = 520,
        JMSSP120 = 512,
    }
}
