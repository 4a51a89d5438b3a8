/*
 * Computes 16-bit CRCs one byte at a time from a 256-entry table that the static constructor fills
 * once, before any instance is used.
 */
using System;

namespace Jalbevel_Crc
{
    // CRC-16/CCITT-FALSE: polynomial 0x1021, most significant bit first, no final XOR
    public class JalbevelCrc
    {
        private const UInt16 polynomial = 0x1021;

        private static UInt16[] crcTable = new UInt16[256];

        static JalbevelCrc()
        {
            for (Int32 i = 0; i < 256; i++)
            {
                // Entry i is i moved to the top byte and shifted through 8 steps; for i = 1,
                // 0x0100 reaches 0x8000 and the last step yields 0x1021.
                UInt16 crc = (UInt16)(i << 8);

                for (Int32 bit = 0; bit < 8; bit++)
                {
                    crc = (UInt16)(((crc & 0x8000) != 0) ? ((crc << 1) ^ polynomial) : (crc << 1));
                }
                crcTable[i] = crc;
            }
        }

        public UInt16 FastCrc16(UInt16 seed, Byte[] data, Int32 length)
        {
            UInt16 crc = seed;

            for (Int32 i = 0; i < length; i++)
            {
                // (crc >> 8) ^ data[i] always falls in 0 to 255. length must not exceed
                // data.Length, and passing a result back as seed continues the CRC over more data.
                crc = (UInt16)((crc << 8) ^ crcTable[(crc >> 8) ^ data[i]]);
            }
            return crc;
        }
    }
}
