/*
 * Holds a set of settings as public byte fields: clock values, format and option selectors, and
 * three per-instance byte arrays of 8, 70 and 20 entries. It has no behaviour of its own.
 */
using Microsoft.Win32;
using System.IO.Compression;

namespace Power_Quality_Analyser
{
    public class MacSetPara
    {
        public byte year;
        public byte month;
        public byte date;
        public byte hour;
        public byte min;
        public byte sec;
        public byte date_format;
        public byte compare_ratio;  //相位算法选择  0 傅里叶 1 PS3算法  2 PS2  3 IP_Q
        public byte light_ratio;
        public byte bat_cou;
        public byte calmeth;
        public byte elecon;
        public byte mode_vratio_sel;
        public byte[] line_color = new byte[8];
        public byte[] vratio = new byte[70];
        public byte[] clamp_sel = new byte[20];
    }
}
