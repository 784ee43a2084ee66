using System;

namespace GaldaTro.Common.Types
{
    /// <summary>
    /// Extensions for IPv4 values stored as 32-bit integers.
    /// </summary>
    public static class NetExtender
    {

        public static string FormatIp(this long value, bool invert = false)
        {
            var ret = "";
            for (int i = 0; i < 4; i++)
            {
                if (invert)
                    ret += ((ret == "") ? "" : ".") + ((value >> i*8)&0xFF).ToString();
                else
                    ret = (((value >> i*8)&0xFF)) + "." + ret;
            }
            return ret.Trim('.');
        }

        public static string FormatIp(this uint value)
        {
            return FormatIp((long) value);
        }

        /// <summary>
        /// Reverses the byte order, for example 0x01020304 becomes 0x04030201.
        /// </summary>
        public static uint Swap(this uint num)
        {
            uint result = 0;
            for (var i = 0; i < 4; i++)
                result = ((num >> i*8)&0xFF) << ((3 - i)*8) | result;
            return result;
        }

        /// <summary>
        /// Signed version. The &gt;&gt; is arithmetic, but the &amp;0xFF masks the sign bits away.
        /// </summary>
        public static int Swap(this int num)
        {
            int result = 0;
            for (var i = 0; i < 4; i++)
                result = ((num >> i*8)&0xFF) << ((3 - i)*8) | result;
            return result;
        }

    }
}
