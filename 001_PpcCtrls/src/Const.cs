/*
 * Holds the shared constants of PpcCtrls: ASCII control bytes, a base-36 digit helper, a Shift_JIS
 * encoding object, registry and name strings, command, item and menu code values, and a table of
 * numeric unit codes and their display strings. UnitName and UnitCode look that table up in both
 * directions, so a code read from data can be shown as text and a unit written as text can be
 * turned back into a code. Every member is static; the table is built once when the class is first
 * used and is shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PpcCtrls
{
    /// <summary>
    /// PpcCtrls共通の定数、および各種情報を定義するクラス
    /// </summary>
    public static class Const
    {
        /// <summary>
        /// SOH, STX, ETX and EOT are the ASCII control codes 1 to 4; being const, their values are
        /// copied into each assembly that uses them at compile time, so changing one here needs
        /// those assemblies rebuilt.
        /// </summary>
        public const Byte SOH = 0x01;
        public const Byte STX = 0x02;
        public const Byte ETX = 0x03;
        public const Byte EOT = 0x04;

        /// <summary>
        /// Horizontal tab, ASCII 9.
        /// </summary>
        public const Byte HT = 0x09;

        /// <summary>
        /// RS is the ASCII record separator, 30; LF (10) and CR (13) follow it out of numeric
        /// order, so the block is not sorted by value.
        /// </summary>
        public const Byte RS = 0x1E;
        public const Byte LF = 0x0A;
        public const Byte CR = 0x0D;

        /// <summary>
        /// NumberStyles.HexNumber accepts hex digits with leading and trailing white space but no
        /// "0x" prefix, so a prefixed string must be cut first, as PpcItemUnit does with
        /// Substring(2).
        /// </summary>
        public const NumberStyles HEX_STYLE = NumberStyles.HexNumber;
        /// <summary>
        /// Digit alphabet for base 36: positions 0 to 9 hold '0' to '9' and 10 to 35 hold 'A' to
        /// 'Z', 36 characters in all; a character's position is its digit value, so the order must
        /// not change.
        /// </summary>
        public const string NumChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Maps one base-36 digit value to its character: 11 gives 'B', 35 gives 'Z', and anything
        /// outside 0 to 35, such as 36 or -1, gives ext, which is '-' unless the caller passes
        /// another. It converts a single digit; building a multi-digit number is left to the
        /// caller.
        /// </summary>
        public static Char Num36Char(int n, Char ext = '-')
        {
            // The bound is NumChars.Length, so the accepted range follows the alphabet if it is
            // ever extended.
            return (n < 0 || n >= NumChars.Length) ? ext : NumChars[n];
        }

        /// <summary>
        /// One Encoding object created when the class is initialized and shared by every user, so
        /// callers do not look up the code page each time.
        /// </summary>
        public static readonly System.Text.Encoding SJIS = System.Text.Encoding.GetEncoding("Shift_JIS");

        /// <summary>
        /// Base registry path; it ends in a backslash so a subkey name can be appended directly
        /// without adding a separator.
        /// </summary>
        public const string REGKEY_BASE = @"SOFTWARE\vendor.example\";

        /// <summary>
        /// Value names for the saved window bounds and maximized flag; whatever writes and reads
        /// them must use the same strings, so after a rename, values stored under the old name are
        /// no longer read.
        /// </summary>
        public const string RK_WIN_LEFT = @"windowLeft";
        public const string RK_WIN_TOP = @"windowTop";
        public const string RK_WIN_RIGHT = @"windowRight";
        public const string RK_WIN_BOTTOM = @"windowBottom";
        public const string RK_WIN_MAXMIZE = @"windowMaximize";
        /// <summary>
        /// These strings are matched exactly wherever they are used, so each spelling, including
        /// the doubled n in the last three, has to be kept as it is or the names stop matching.
        /// </summary>
        public const string MUTEX_MONITORING = @"metaChartIsMonitoring";
        public const string MUTEX_TOPMOSTWND = @"metaChartHasTopmostWnd";
        public const string MUTEX_TERPUMP    = @"terpumpIsRunning";
        public const string MUTEX_OPENFILE   = @"openFileIsRunninng";
        public const string MUTEX_MANUATTR = @"manuAttrIsRunninng";
        public const string MUTEX_QUICKDELIVERY = @"quickDeliveryIsRunninng";

        // metaChart API のコマンド値
        public const uint PPC_CMD_TEXT = 0x15;
        /// <summary>
        /// The command values are uint, while the item codes below are byte and the menu codes int,
        /// so passing one where another integer type is expected needs an explicit conversion.
        /// </summary>
        public const uint PPC_CMD_BINARY = 0x0C;
        public const uint PPC_CMD_OPENFILE = 0x20;

        // metaChart の トレース・エレメント
        public const byte PPC_ITEM_NUMERIC = 0x01;
        /// <summary>
        /// The item codes 1, 4 and 8 each have a single bit set, while SEPARATOR is 0xFF with every
        /// bit set; a caller that tests these with a mask must check SEPARATOR by equality first,
        /// since 0xFF &amp; 0x04 is non-zero.
        /// </summary>
        public const byte PPC_ITEM_ALARM = 0x04;
        public const byte PPC_ITEM_WAVE = 0x08;
        public const byte PPC_ITEM_SEPARATOR = 0xFF;

        // NV.exe monitoring menu item codes.
        public const int PPC_MENU_START = 0x8003;
        /// <summary>
        /// START, RESTART, STOP, OPEN and SAVE run consecutively from 0x8003 to 0x8007; the
        /// remaining codes lie outside that run and cannot be derived from it.
        /// </summary>
        public const int PPC_MENU_RESTART = 0x8004;
        public const int PPC_MENU_STOP = 0x8005;
        public const int PPC_MENU_OPEN = 0x8006;
        public const int PPC_MENU_SAVE = 0x8007;
        public const int PPC_MENU_SETUPPRINTER = 0xE106;
        public const int PPC_MENU_EXIT = 0xE141;
        public const int PPC_MENU_PRINT = 0x812E;
        public const int PPC_MENU_PREVIEW = 0x8132;

        //
        // metaChart UnitCode definition -- from 別紙３_単位コードリスト
        // 
        public static Dictionary<UInt32, string> UnitCodeList = new Dictionary<uint, string>() {
{    1 ,  ""        } ,                                 // 0x0001単位なし
{    2 ,  "/"       } ,                                 // 0x0002単位なし（分母単位）
{  512 ,  ""       } ,                                 // 0x0200単位なし(リストにはないが)
{  544 ,  "%"      } ,                                 // 0x0220%
{  576 ,  "ppth"   } ,                                 // 0x0240千分率
{  608 ,  "ppm"    } ,                                 // 0x0260百万分率
{  672 ,  "ppb"    } ,                                 // 0x02A010億分率
{  704 ,  "ppt"    } ,                                 // 0x02C01兆分率
{  864 ,  "mol/mol" } ,                                // 0x0360
{  992 ,  "pH"     } ,                                 // 0x03E0
{ 1024 ,  "drop"   } ,                                 // 0x0400滴
{ 1056 ,  "rbc"    } ,                                 // 0x0420赤血球数
{ 1088 ,  "beat"   } ,                                 // 0x0440拍
{ 1120 ,  "breath" } ,                                 // 0x0460呼吸
{ 1152 ,  "cell"   } ,                                 // 0x0480カウント
{ 1184 ,  "cough"  } ,                                 // 0x04A0咳
{ 1216 ,  "sigh"   } ,                                 // 0x04C0ため息
{ 1248 ,  "%PCV"   } ,                                 // 0x04E0％PCV
{ 1280 ,  "m"      } ,                                 // 0x0500メートル
{ 1297 ,  "cm"     } ,                                 // 0x0511センチメートル
{ 1298 ,  "mm"     } ,                                 // 0x0512ミリメートル
{ 1299 ,  "μm"     } ,                                 // 0x0513マイクロメートル
{ 1376 ,  "in"     } ,                                 // 0x0560インチ
{ 1426 ,  "ml/m<sup>2</sup>"} ,                        // 0x0592m²当りのcm³
{ 1440 ,  "/m"     } ,                                 // 0x05A0/m
{ 1458 ,  "/mm"    } ,                                 // 0x05B2/mm
{ 1472 ,  "m<sup>2</sup>"} ,                          // 0x05C0平方メートル
{ 1504 ,  "in<sup>2</sup>" } ,                         // 0x05E0平方インチ
{ 1568 ,  "m<sup>3</sup>"} ,                          // 0x0620立方メートル
{ 1585 ,  "cm<sup>3</sup>"} ,                         // 0x0631cm³
{ 1600 ,  "L"      } ,                                 // 0x0640リットル
{ 1618 ,  "ml"     } ,                                 // 0x0652ミリリットル
{ 1650 ,  "ml/breath"}   ,                             // 0x0672ml/呼吸
{ 1681 ,  "/cm<sup>3</sup>"},                         // 0x0691cm³単位当たりのカウント数
{ 1696 ,  "/L"     } ,                                 // 0x06A0リットル単位当たりのカウント数
{ 1716 ,  "/nl"    } ,                                 // 0x06B2nl単位当たりのカウント数
{ 1728 ,  "g"      } ,                                 // 0x06C0g
{ 1731 ,  "kg"     } ,                                 // 0x06C3kg
{ 1746 ,  "mg"     } ,                                 // 0x06D2mg
{ 1747 ,  "μg"     } ,                                 // 0x06D3μg
{ 1748 ,  "ng"     } ,                                 // 0x06D4ng
{ 1760 ,  "lb"     } ,                                 // 0x06E0lb
{ 1792 ,  "oz"     } ,                                 // 0x0700oz
{ 1824 ,  "/g"     } ,                                 // 0x0720g単位当たりのカウント数
{ 1856 ,  "g･m"   } ,                                // 0x0740g･m
{ 1859 ,  "kg･m"} ,                                  // 0x0743kg･m
{ 1888 ,  "g･m/m<sup>2</sup>"} ,                     // 0x0760g･m／m²
{ 1891 ,  "kg･m/m<sup>2</sup>"} ,                    // 0x0763kg･m／m²
{ 1923 ,  "kg･m<sup>2</sup>"} ,                      // 0x0783kg･m²
{ 1955 ,  "kg/m<sup>2</sup>" }  ,                      // 0x07A3kg／m²
{ 1987 ,  "kg/m<sup>3</sup>"} ,                      // 0x07C3kg／m³
{ 2016 ,  "g/cm<sup>3</sup>"} ,                      // 0x07E0g／cm³
{ 2034 ,  "mg/cm<sup>3</sup>"} ,                     // 0x07F2mg／cm³
{ 2035 ,  "μg/cm<sup>3</sup>"} ,                     // 0x07F3μg／cm³
{ 2036 ,  "ng/cm<sup>3</sup>"} ,                     // 0x07F4ng／cm³
{ 2048 ,  "g/L"    } ,                                 // 0x0800g／L
{ 2112 ,  "g/dl"   } ,                                 // 0x0840g／dl
{ 2130 ,  "mg/dl"  } ,                                 // 0x0852mg／dl
{ 2144 ,  "g/ml"   } ,                                 // 0x0860g／ml
{ 2162 ,  "mg/ml"  } ,                                 // 0x0872mg／ml
{ 2163 ,  "μg/ml"  } ,                                 // 0x0873μg／ml
{ 2164 ,  "ng/ml"  } ,                                 // 0x0874ng／ml
{ 2176 ,  "sec"    } ,                                 // 0x0880sec
{ 2194 ,  "msec"   } ,                                 // 0x0892msec
{ 2195 ,  "μsec"   } ,                                // 0x0893μsec
{ 2208 ,  "min"  } ,                                // 0x08A0min
{ 2240 ,  "hrs"  }  ,                                 // 0x08C0時間
{ 2272 ,  "days"  }  ,                                // 0x08E0日
{ 2304 ,  "weeks"  } ,                                 // 0x0900週間
{ 2336 ,  "months" } ,                                 // 0x0920月
{ 2368 ,  "years"}   ,                                  // 0x0940年
{ 2400 ,  "TOD"}    ,                                   // 0x0960時刻
{ 2432 ,  "date"}   ,                                   // 0x0980日時
{ 2464 ,  "/sec"}   ,                                   // 0x09A0/sec
{ 2496 ,  "Hz"}     ,                                   // 0x09C0Hz
{ 2528 ,  "/min"}   ,                                   // 0x09E0/min
{ 2560 ,  "/hour"}  ,                                   // 0x0A00/hour
{ 2592 ,  "/day" }  ,                                   // 0x0A20/day
{ 2624 ,  "/week"}  ,                                   // 0x0A40/week
{ 2656 ,  "/month"} ,                                   // 0x0A60/month
{ 2688 ,  "/year"}  ,                                   // 0x0A80/year
{ 2720 ,  "bpm"}    ,                                   // 0x0AA0bpm
{ 2752 ,  "puls/min" },                                   // 0x0AC0パルス/min
{ 2784 ,  "rpm"}    ,                                   // 0x0AE0rpm
{ 2816 ,  "m/sec"}  ,                                   // 0x0B00m/sec
{ 2834 ,  "mm/sec"} ,                                   // 0x0B12mm/sec
{ 2848 ,  "L/min/m<sup>2</sup>"},                       // 0x0B20L/min/m²
{ 2866 ,  "ml/min/m<sup>2</sup>"} ,                   // 0x0B32ml/min／m²
{ 2880 ,  "m<sup>2</sup>/sec"},                       // 0x0B40m²/sec
{ 2897 ,  "cm<sup>2</sup>/sec"},                       // 0x0B51cm²／sec
{ 2912 ,  "m<sup>3</sup>/sec"},                       // 0x0B60m³/sec
{ 2929 ,  "cm<sup>3</sup>/sec"},                       // 0x0B71cm³／sec
{ 3040 ,  "L/sec"  } ,                                 // 0x0BE0L／sec
{ 3072 ,  "L/min"  } ,                                 // 0x0C00L／min
{ 3088 ,  "dl/min" } ,                                 // 0x0C10dl／min
{ 3090 ,  "ml/min" } ,                                 // 0x0C12ml／min
{ 3104 ,  "L/hour" } ,                                 // 0x0C20L／hr
{ 3122 ,  "ml/hour"} ,                                 // 0x0C32ml／hr
{ 3136 ,  "L/day"  } ,                                 // 0x0C40L／day
{ 3154 ,  "ml/day" } ,                             // 0x0C52ml／day
{ 3186 ,  "ml/kg"  } ,                                 // 0x0C72ml／kg
{ 3299 ,  "kg/sec" } ,                                 // 0x0CE3kg／sec
{ 3328 ,  "g/min"  } ,                                 // 0x0D00g／min
{ 3331 ,  "kg/min" } ,                             // 0x0D03kg／min
{ 3346 ,  "mg/min" } ,                                 // 0x0D12mg／min
{ 3347 ,  "μg/min" } ,                                // 0x0D13μg／min
{ 3348 ,  "ng/min" } ,                                 // 0x0D14ng／min
{ 3360 ,  "g/hour" } ,                                 // 0x0D20g／hour
{ 3363 ,  "kg/hour"} ,                                 // 0x0D23kg／hour
{ 3378 ,  "mg/hour"} ,                                 // 0x0D32mg／hour
{ 3379 ,  "μg/hour" } ,                                // 0x0D33μg／hour
{ 3380 ,  "ng/hr"  } ,                                 // 0x0D34ng／hr
{ 3395 ,  "kg/day" } ,                                 // 0x0D43kg／day
{ 3456 ,  "g/kg/min"},                                 // 0x0D80g／kg／min
{ 3474 ,  "mg/kg/min"},                                 // 0x0D92mg／kg／min
{ 3475 ,  "μg/kg/min"} ,                                 // 0x0D93μg／kg／min
{ 3476 ,  "ng/kg/min"} ,                                 // 0x0D94ng／kg／min
{ 3488 ,  "g/kg/hour"} ,                                 // 0x0DA0g／kg／hour
{ 3506 ,  "mg/kg/hour"} ,                                 // 0x0DB2mg／kg／hour
{ 3507 ,  "μg/kg/hour"} ,                                 // 0x0DB3μg／kg／hour
{ 3508 ,  "ng/kg/hour"} ,                                 // 0x0DB4ng／kg／hour
{ 3555 ,  "kg/L/sec"} ,                                 // 0x0DE3kg／L／sec
{ 3683 ,  "kg/m/sec"} ,                                 // 0x0E63kg／m／sec
{ 3715 ,  "kg･m/sec"} ,                                 // 0x0E83kg･m／sec
{ 3744 ,  "N･s"    } ,                                 // 0x0EA0N･s
{ 3776 ,  "N"      } ,                                 // 0x0EC0N
{ 3840 ,  "Pa"     } ,                                 // 0x0F00Pa
{ 3842 ,  "hPa"    } ,                                 // 0x0F02hPa
{ 3843 ,  "kPa"    } ,                                 // 0x0F03kPa
{ 3872 ,  "mmHg"   } ,                                 // 0x0F20mmHg
{ 3904 ,  "cmH<sub>2</sub>O"} ,                      // 0x0F40cmH₂O
{ 3954 ,  "mBar"   } ,                                 // 0x0F72mBar
{ 3968 ,  "J"      } ,                                 // 0x0F80J
{ 4000 ,  "eV"     } ,                                 // 0x0FA0eV
{ 4032 ,  "W"      } ,                                 // 0x0FC0W
{ 4050 ,  "mW"     } ,                                 // 0x0FD2mW
{ 4052 ,  "nW"     } ,                                 // 0x0FD4nW
{ 4053 ,  "pW"     } ,                                 // 0x0FD5pW
{ 4128 ,  "d･s/cm<sup>5</sup>"},                        // 0x1020d･s／cm5
{ 4160 ,  "A"      } ,                                 // 0x1040A
{ 4178 ,  "mA"     } ,                                 // 0x1052mA
{ 4192 ,  "C"      } ,                                 // 0x1060C
{ 4211 ,  "μC"     } ,                                 // 0x1073μC
{ 4256 ,  "V"      } ,                                 // 0x10A0全角Ｖに修正
{ 4274 ,  "mV"     } ,                                 // 0x10B2全角Ｖに修正
{ 4275 ,  "μV"     } ,                                 // 0x10B3μＶに修正
{ 4288 ,  "Ohm"    } ,                                 // 0x10C0Ｏｈｍ に修正
{ 4291 ,  "kOhm"   } ,                                 // 0x10C3kΩ に修正
{ 4352 ,  "F"      } ,                                 // 0x1100F
{ 4384 ,  "ﾟK"     } ,                                // 0x1120ﾟK
{ 4416 ,  "ﾟF"     } ,                                // 0x1140ﾟF
{ 4480 ,  "cd"     } ,                                 // 0x1180cd
{ 4530 ,  "mOsm"   } ,                                  // 0x11B2mOsm
{ 4544 ,  "mol"    } ,                                 // 0x11C0mol
{ 4562 ,  "mmol"   } ,                                // 0x11D2mmol
{ 4594 ,  "mEq"    } ,                                 // 0x11F2mEq
{ 4626 ,  "mOsm/L" } ,                             // 0x1212mOsm／L
{ 4722 ,  "mmol/L" } ,                                 // 0x1272mmol／L
{ 4723 ,  "μmol/L"} ,                                 // 0x1273μmol／L
{ 4850 ,  "mEq/L"  } ,                                 // 0x12F2mEq／L
{ 5202 ,  "mEq/day"} ,                                 // 0x1452mEq／day
{ 5472 ,  "iu"     } ,                                 // 0x1560iu
{ 5490 ,  "miu"    } ,                                 // 0x1572miu
{ 5504 ,  "iu/cm<sup>3</sup>"}  ,                      // 0x1580
{ 5522 ,  "miu/cm<sup>3</sup>"} ,                    // 0x1592miu／cm³
{ 5600 ,  "iu/ml"  } ,                                 // 0x15E0iu／ml
{ 5618 ,  "miu/ml" } ,                                 // 0x15F2miu／ml
{ 5664 ,  "iu/min" },                                   // 0x1620iu／min
{ 5682 ,  "miu/min"} ,                                 // 0x1632miu／min
{ 5696 ,  "iu/hour"} ,                                 // 0x1640iu／hr
{ 5714 ,  "miu/hour"} ,                                 // 0x1652miu／hr
{ 5792 ,  "iu/kg/min"} ,                                 // 0x16A0iu／kg／min
{ 5810 ,  "miu/kg/min"} ,                                 // 0x16B2miu／kg／min
{ 5824 ,  "iu/kg/hour"} ,                                 // 0x16C0iu／kg／hr
{ 5842 ,  "miu/kg/hour"} ,                                 // 0x16D2miu／kg／hr
{ 5906 ,  "ml/cmH<sub>2</sub>O"} ,                       // 0x1712ml／cmH₂O
{ 5920 ,  "cmH<sub>2</sub>O/L/sec"} ,                  // 0x1720cmH₂O／L／sec
{ 5970 ,  "ml<sup>2</sup>/sec"} ,                     // 0x1752ml²／sec
{ 5984 ,  "cmH<sub>2</sub>O/%"}  ,                        // 0x1760cmH₂O／%
{ 6016 ,  "d･s･m<sup>2</sup>/cm<sup>5</sup>"} ,           // 0x1780d･s･m²／cm5
{ 6048 ,  "ﾟC"      }   ,                                // 0x17A0ﾟC
{ 6098 ,  "mAh"     }   ,                              // 0x17D2mAh
{ 6144 ,  "cmH<sub>2</sub>O/L"}  ,                         // 0x1800cmH₂O／L
{ 6176 ,  "mmHg/%" }    ,                              // 0x1820mmHg／%
{ 6211 ,  "kPa/%"}      ,                              // 0x1843kPa／%
{ 6418 ,  "ml/dl"}      ,                              // 0x1912ml／dl
{ 6432 ,  "dB"}         ,                              // 0x1920dB
{ 6464 ,  "g/mg"}       ,                               // 0x1940g／mg
{ 6482 ,  "mg/mg"}      ,                              // 0x1952mg／mg
{ 6496 ,  "bpm/L"}      ,                              // 0x1960bpm／L
{ 6514 ,  "bpm/ml"}     ,                              // 0x1972bpm／ml
{ 6528 ,  "/min/L"}     ,                              // 0x1980／min／L
{ 6560 ,  "m/min"}      ,                              // 0x1A0Om／min
{ 6577 ,  "cm/min"}     ,                              // 0x1A11cm／min
{ 61440,  "complx"}     ,                              // 0xF000コンプレックス
{ 61441,  "count"}      ,                              // 0xF001カウント
{ 61442,  "part"}       ,                              // 0xF002パーセント
{ 61443,  "puls"}       ,                              // 0xF003パルス
{ 61444,  "μVp-p"  }    ,                             // 0xF004µVp-p
{ 61445,  "μV<sup>2</sup>"} ,                        // 0xF005μV²
{ 61447,  "lumen"}      ,                              // 0xF007ルーメン
{ 61448,  "lb/in<sup>2</sup>" } ,                       // 0xF008重量ポンド／平方インチ
{     0,  null }
        } ;

        /// <summary>
        /// Returns the display string for a unit code from UnitCodeList, whose keys are written in
        /// decimal while each trailing comment gives the same code in hex, so 1297 is 0x0511 and
        /// maps to "cm". Several strings carry HTML-style sup and sub tags, which a caller showing
        /// them as plain text sees literally. An unknown code returns null, and code 0 returns null
        /// as well because the table ends with a {0, null} entry.
        /// </summary>
        public static string UnitName(UInt32 uCode)
        {
            string ret;
            // TryGetValue does a single hashed lookup, and ret is used only when it succeeded.
            return UnitCodeList.TryGetValue(uCode, out ret) ? ret : null;
        }
        /// <summary>
        /// Reverse lookup from a display string to its code, with 0 when nothing matches. Matching
        /// is exact and case-sensitive, so "ml/hr" gives 0 while "ml/hour" gives 3122, and "m2"
        /// gives 0 while "m&lt;sup&gt;2&lt;/sup&gt;" gives 1472. A null argument finds the {0,
        /// null} entry and so also yields 0.
        /// </summary>
        public static UInt32 UnitCode(string un)
        {
            // ContainsValue and First each scan the table entry by entry, so the cost grows with
            // the table. Where one string belongs to several codes, as "" does for 1 and 512, the
            // key returned is the first one the enumeration reaches.
            return UnitCodeList.ContainsValue(un) ? UnitCodeList.First(x => x.Value == un).Key : 0;
        }
    }
}
