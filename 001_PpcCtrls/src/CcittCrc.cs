/*
 * Computes a 16-bit CRC from a 256-entry lookup table that the static constructor builds once from
 * POLY_CCITT. Bits are shifted most significant first, with no bit reflection and no final XOR.
 * Both CalcCrc overloads run the bytes through that table from a starting value the caller picks,
 * so the START_ constants only choose the starting register.
 */
using System;

namespace PpcCtrls
{
    public static class CcittCrc
    {
        public const UInt16 POLY_16 = 0xA001;       // 16bit 標準多項式
        public const UInt16 POLY_CCITT = 0x1021;    // CCITT多項式 Default
        public const UInt16 POLY_DNP = 0xA6BC;      // DNP(Open SCADC3)多項式
        public const UInt16 POLY_KERMIT = 0x8408;   // Kermit多項式
        public const UInt16 POLY_SICK = 0x8005;     // Schick多項式

        public const byte START_8 = 0x00;   //  8bit初期値
        public const UInt16 START_16 = 0x0000;       // 16bit初期値
        public const UInt16 START_MODBUS = 0xFFFF;   // Modbus初期値
        public const UInt16 START_XMODEM = 0x0000;   // Xmodem初期値
        public const UInt16 START_CCITT_1D0F = 0x1D0F; // CCITT初期値
        public const UInt16 START_CCITT_FFFF = 0xFFFF; // CCITT初期値
        public const UInt16 START_KERMIT = 0x0000;   // Kermit初期値
        public const UInt16 START_SICK = 0x0000;   // Schick初期値
        public const UInt16 START_DNP = 0x0000;   // DNP初期値

        /// <summary>
        /// Entry n holds the remainder of byte n, placed in the high eight bits and divided by
        /// POLY_CCITT; it is filled before any CalcCrc call can run.
        /// </summary>
        static ushort[] CcittTable = new UInt16[256];   //  CCITT多項式演算テーブル

        /// <summary>
        /// CCITT多項式演算テーブル初期化
        /// </summary>
        static CcittCrc()
        {
            UInt16 rem;
            for (int i = 0; i < 256; ++i)
            {
                rem = 0;
                // The byte goes into the top bits and rem ^ a is tested one bit at a time. For i =
                // 1 the set bit reaches 0x8000 only on the eighth round, so CcittTable[1] =
                // 0x1021, while entry 0 stays 0.
                UInt16 a = (UInt16)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if (((rem ^ a) & 0x8000) != 0)
                    {
                        rem = (UInt16)((rem << 1) ^ POLY_CCITT);
                    }
                    else rem <<= 1;
                    a <<= 1;
                }
                CcittTable[i] = rem;
            }
        }

        /// <summary>
        /// CCITT多項式演算
        /// </summary>
        /// <param name="data">対象データ配列</param>
        /// <param name="len">対象データ配列の長さ</param>
        /// <param name="uStart">CCITT初期値</param>
        /// <returns>CRC算出値</returns>
        public static UInt16 CalcCrc(byte[] data, int len, UInt16 uStart = START_CCITT_FFFF)
        {
            UInt16 crc = uStart;
            for (int i = 0; i < len; ++i)
            {
                // The register's high byte XOR the data byte picks the table entry, and the cast
                // to UInt16 drops the byte shifted out. With start 0 and data {0x01}, kk = 1 and
                // the result is 0x1021. len must not exceed data.Length, and len 0 returns uStart
                // unchanged.
                byte kk = (byte)((crc >> 8) ^ data[i]);
                crc = (UInt16)((crc << 8) ^ CcittTable[kk]);

            }
            return crc;
        }

        /// <summary>
        /// CCITT多項式演算（その２）
        /// </summary>
        /// <param name="data">対象データ配列</param>
        /// <param name="offset">対象データ配列の開始点（オフセット）</param>
        /// <param name="len">対象データ配列の長さ</param>
        /// <param name="uStart">CCITT初期値</param>
        /// <returns></returns>
        public static UInt16 CalcCrc(byte[] data, int offset, int len, UInt16 uStart)
        {
            int end = offset + len;
            // The end is clamped to the array length, so a long len stops at the last byte, and an
            // offset past the end returns uStart.
            if (end > data.Length) end = data.Length;
            UInt16 crc = uStart;
            for (int i = offset; i < end; ++i)
            {
                byte kk = (byte)((crc >> 8) ^ data[i]);
                crc = (UInt16)((crc << 8) ^ CcittTable[kk]);

            }
            return crc;
        }
    }

}
