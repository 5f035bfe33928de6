/*
 * Shared constants: model codes for pump types, a TCI text format, unit and number-format choices,
 * the port-type values used by PumpInfo.PortType, and the client connection modes.
 */
using System.Collections.Generic;

namespace USP
{
    /// <summary>
    /// 定数の代わり
    /// </summary>
    internal static class UspConst
    {
        public const byte TE371 = 55;
        public const byte TE352 = 53;
        public const byte TE332 = 51;
        public const byte TE161 = 16;
        public const byte TE131 = 19;
        public const byte TENONE = 0;

        /// <summary>
        /// Example: 2, 1.234 and 0.56 format as Ct: 2.0, Cp: 1.2, Ce: 0.6.
        /// </summary>
        public const string TCI_PAR_FMT = "Ct: {0:f1}, Cp: {1:f1}, Ce: {2:f1}";

        public static readonly string[] TE3x_Mode = new string[] { "ml/hr", "μg/kg/min", "mg/kg/hr", "mg/kg/hr + PFS" };

        /// <summary>
        /// AgentSequence.CalcSeqFlow compares unit names with Equals, so its μg/kg/min and
        /// mg/kg/min cases apply only to exactly identical text.
        /// </summary>
        public static readonly List<string> AgentUnitList = new List<string>()
        {
            "ml/hr", "μg/kg/min", "mg/kg/hr", "mg/kg/min", "μg/kg/hr", "mg/hr", "μg/hr"
        };

        public static readonly List<string> AgentFormatList = new List<string>()
        {
            "1", "0.1", "0.01", "0.001"
        };
    }

    /// <summary>
    /// ポンプの接続ポート種別（PumpInfo.PortType）
    /// </summary>
    public static class EN_PORTTYPE
    {
        public const int COMPORT = 0;
        public const int TCPPORT = 1;
    }

    /// <summary>
    /// TSSClient の接続モード（1: ポンプ単体，2: ラック）
    /// </summary>
    public enum ID_MODE
    {
        NON = 0,
        TSS = 1,
        RAC = 2,
        /// <summary>
        /// COM takes the next value, 3.
        /// </summary>
        COM,
    }
}
