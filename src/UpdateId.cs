/*
 * Packs a station number and a serial number into one 64-bit record id, computed as station × 2^32
 * + serial, and into a hex form made of "x" plus 8 hex digits for each part. The three
 * constructors start from the pair, the record id or the hex form.
 */
using System;

namespace mellaNex
{
    internal struct UpdateId
    {
        static double MagicNumber = Math.Pow(2, 32);
        public ushort StaNo;
        public uint SerNo;
        public long RecordId;
        public string hexId;

        public UpdateId(int staNo, int serNo)
        {
            StaNo = (ushort)staNo;
            SerNo = (uint)serNo;
            // For example, 5 and 1234 give 21474837714 and x00000005000004D2.
            RecordId = (long)(serNo + staNo * MagicNumber);
            string hserNo = SerNo.ToString("X").PadLeft(8, '0');
            string hstaNo = StaNo.ToString("X").PadLeft(8, '0');
            hexId = "x" + hstaNo + hserNo;
        }
        public UpdateId(long recordId)
        {
            RecordId = recordId;
            SerNo = (uint)(recordId - Math.Floor(recordId / MagicNumber) * MagicNumber);
            StaNo = (ushort)Math.Floor(recordId / MagicNumber);
            string hserNo = SerNo.ToString("X").PadLeft(8, '0');
            string hstaNo = StaNo.ToString("X").PadLeft(8, '0');
            hexId = "x" + hstaNo + hserNo;
        }
        /// <summary>
        /// Prefixing "0" turns the "x" form into "0x…", which Convert.ToInt64 with base 16 accepts.
        /// </summary>
        public UpdateId(string hexString)
        {
            string longHex = "0" + hexString;
            hexId = hexString;
            RecordId = Convert.ToInt64(longHex, 16);
            SerNo = (uint)(RecordId - Math.Floor(RecordId / MagicNumber) * MagicNumber);
            StaNo = (ushort)Math.Floor(RecordId / MagicNumber);
        }
    }
}
