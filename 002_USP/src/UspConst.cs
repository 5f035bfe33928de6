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

        public const string TCI_PAR_FMT = "Ct: {0:f1}, Cp: {1:f1}, Ce: {2:f1}";

        public static readonly string[] TE3x_Mode = new string[] { "ml/hr", "μg/kg/min", "mg/kg/hr", "mg/kg/hr + PFS" };

        public static readonly List<string> AgentUnitList = new List<string>()
        {
            "ml/hr", "μg/kg/min", "mg/kg/hr", "mg/kg/min", "μg/kg/hr", "mg/hr", "μg/hr"
        };

        public static readonly List<string> AgentFormatList = new List<string>()
        {
            "1", "0.1", "0.01", "0.001"
        };
    }
}
