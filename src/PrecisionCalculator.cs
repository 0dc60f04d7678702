/*
 * Turns a meter setup byte block into per-channel display precision levels, then uses those levels
 * to format voltage, current and power readings as short strings with unit prefixes.
 * UpdatePrecision unpacks the block into macset_para and clamp_aratio, then calls CalAPrecision,
 * CalVPrecision and CalPowerDisPrecision, which fill the static arrays g_a_precision, v_precision
 * and pow_precision. The *DataToStr wrappers take such an array, pick the largest level among the
 * lines in use, and pass it to a Get*unitdot method that chooses the starting prefix and decimal
 * count. TestDataToString and the Tran* methods format by magnitude alone and ignore levels.
 * Values past the largest prefix come back as a fixed OL text instead of a number.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using static System.Math;
using static Power_Quality_Analyser.Utils;
//精度计算类

namespace Power_Quality_Analyser
{
    /// <summary>
    /// Static holder for the meter's setup data and the per-channel display precisions derived from
    /// it. The arrays are indexed 0 to 2 for the phases and 3 for the fourth channel. Each
    /// UpdatePrecision call overwrites them all.
    /// </summary>
    public class PrecisionCalculator
    {
        //指示标志
        public const byte CLAMP008 = 0;//008
        /// <summary>
        /// Clamp model codes. They are read from the first of each channel's five clamp bytes.
        /// UpdatePrecision turns any code above 3 into CLAMP068, so only 0 to 3 reach the precision
        /// rules.
        /// </summary>
        public const byte CLAMP040 = 1;//040
        public const byte CLAMP068 = 2;//068-RC
        public const byte CLAMP_OTHER = 3;//其他
        /// <summary>
        /// Voltage ratio modes held in mode_vratio_sel. CalVPrecision writes any value above 3 back
        /// as MODE_VRATIO_1_1. Each mode decodes its own slice of the 70-byte vratio block: 1:1
        /// reads nothing, SAME reads bytes 0 to 9, L_N reads bytes 10 to 29, and L3_N reads bytes
        /// 30 to 69.
        /// </summary>
        public const byte MODE_VRATIO_1_1 = 0;
        public const byte MODE_VRATIO_SAME = 1;
        public const byte MODE_VRATIO_L_N = 2;
        public const byte MODE_VRATIO_L3_N = 3;
        /// <summary>
        /// Parameter type codes. TestDataToString uses them to pick a formatter, PowerDataToStr
        /// uses them to pick a unit suffix, and GetAlarmParaType returns them. para_type_list maps
        /// display names onto these same codes.
        /// </summary>
        public const byte PARA_TYPE_VOLTAGE = 0;
        public const byte PARA_TYPE_CURRENT = 1;
        public const byte PARA_TYPE_PERCENT = 2;
        public const byte PARA_TYPE_FACTOR = 3;					//比率
        public const byte PARA_TYPE_PHASE = 4;						//角度
        public const byte PARA_TYPE_PF = 5;	//	功率因数和cos φ，三角函数
        public const byte PARA_TYPE_FREQ = 6;
        public const byte PARA_TYPE_W = 7;							//有功功率
        public const byte PARA_TYPE_VAR = 8;//无功功率
        public const byte PARA_TYPE_VA = 9;							//视在功率
        public const byte PARA_TYPE_WH = 10;					//电能
        public const byte PARA_TYPE_CUR_TIME = 11;//浪涌时间为毫秒级别

        /// <summary>
        /// Prefix steps where adding 1 means a factor of 1000. The formatters rely on this ordering
        /// when they write intunit++, += 2 or += 3. The voltage, current and power scales reuse
        /// small numbers with different meanings, so an index only makes sense inside the formatter
        /// that set it.
        /// </summary>
        private const int UNIT_V = 0;
        private const int UNIT_KV = 1;
        private const int UNIT_MV = 2;
        private const int UNIT_GV = 3;
        private const int UNIT_mA = 0;
        private const int UNIT_A = 1;
        private const int UNIT_KA = 2;
        /// <summary>
        /// On the power scale UNIT_W is 1 rather than 0. This lets GetWunitdot step from W up to GW
        /// by adding 1, 2 or 3, and it keeps UNIT_mW below the starting unit.
        /// </summary>
        private const byte UNIT_mW = 0;
        private const byte UNIT_W = 1;
        private const byte UNIT_KW = 2;
        private const byte UNIT_LMW = 3;
        private const byte UNIT_GW = 4;

        /// <summary>
        /// One channel's clamp setup, unpacked by UpdatePrecision from five bytes: a model code,
        /// then two big-endian 16-bit values. CalAPrecision divides aratio_p by aratio_n as
        /// integers to get the ratio that it grades.
        /// </summary>
        public struct ClampAratio
        {
            public byte clamp_no;		//采用钳表型号
            public int aratio_p;			//电流钳比（正极）  1mV/A
            public int aratio_n;			//电流钳比（负极）  1mV/A
        }

        /// <summary>
        /// One channel's voltage ratio: two 32-bit values, each with a flag byte. In CalVPrecision,
        /// a non-zero flag on only one side scales the quotient by 1.73 or by 1/1.73. When both
        /// flags are set, or both are zero, the plain quotient is used.
        /// </summary>
        public struct VRatio
        {
            public Int64 ratio_p;		//机内变比（正极）
            public byte ratcal3_p;	//是否带根号3
            public Int64 ratio_n;		//机内变比（负极）
            public byte ratcal3_n;
        }

        //key表示参数代码，如U1，A1，L1，N，∑ value为对应的序号
        //前3，参数对应的线序号
        public static Dictionary<string, byte> lineIndex = new Dictionary<string, byte>()
        {
            { "U1", 0}, { "U2", 1 }, { "U3", 2 },//系统测试
            { "V1", 0 }, { "V2", 1 }, { "V3", 2 }, { "VN", 3 },//电压
            { "A1", 0 }, { "A2", 1 }, { "A3", 2 }, { "AN", 3 },//电流
            { "L1", 0 }, { "L2", 1 }, { "L3", 2 }, { "N", 3 }, { "∑", 3 }//有功功率 N当做总功率使用
        };

        //sel_para显示值
        public static Dictionary<string, byte> para_type_list = new Dictionary<string, byte>
        {
            {"Urms",PARA_TYPE_VOLTAGE},{"Uthd",PARA_TYPE_PERCENT},{ "Ucf",PARA_TYPE_FACTOR},{"Uunb",PARA_TYPE_PERCENT},
            {"Hz",PARA_TYPE_FREQ},{"Vrms",PARA_TYPE_VOLTAGE},{ "Vthd",PARA_TYPE_PERCENT},{"Vcf",PARA_TYPE_FACTOR},
            {"Vunb",PARA_TYPE_PERCENT},{ "PST",PARA_TYPE_FACTOR},{"Arms",PARA_TYPE_CURRENT},
            {"Athd",PARA_TYPE_PERCENT},{ "Acf",PARA_TYPE_FACTOR},{"Aunb",PARA_TYPE_PERCENT},
            {"KF",PARA_TYPE_FACTOR},{"W",PARA_TYPE_W},{"VAR",PARA_TYPE_VAR},{"VA",PARA_TYPE_VA},{"PF",PARA_TYPE_PF},
            {"cosɸ",PARA_TYPE_PF},{"tanɸ",PARA_TYPE_PF},{ "Uh01",PARA_TYPE_VOLTAGE},{"Vh01",PARA_TYPE_VOLTAGE},
            {"Ah01",PARA_TYPE_CURRENT}
        };

        //dis_precision数据
        public static float[] vratio_dif_precision_data = { 0.1f, 1.0f, 10.0f, 100.0f, 1000.0f, 10000.0f, 100000.0f, 1000000.0f, 10000000.0f };//电压，kv
        /// <summary>
        /// Index is the current precision level 0 to 6, matching JudgeAJPrecision's output range.
        /// </summary>
        public static float[] clamp_dif_precision_data = { 1.0f, 10.0f, 100.0f, 1000.0f, 10000.0f, 100000.0f, 1000000.0f };//电流
        public static float[] clamp_dif_minA_data = { 200.0f, 500.0f, 8000.0f, 8000.0f };
        /// <summary>
        /// Ten entries from 0.001 to 1000000, each ten times the one before. GetWunitdot accepts
        /// the same number of levels, 0 to 9.
        /// </summary>
        public static float[] power_dif_precision_data = {
                                0.001f, 0.01f, 0.1f, 1.0f, 10.0f, 100.0f, 1000.0f, 10000.0f, 100000.0f, 1000000.0f
        };//功率

        /// <summary>
        /// Voltage level per channel, 0 to 8, as produced by JudgeVJPrecision. CalVPrecision writes
        /// it. CalPowerDisPrecision and the unbalance flag test read it, as do callers that pass it
        /// to VoltageDataToStr or GetVWavePeakY.
        /// </summary>
        public static byte[] v_precision = new byte[4];
        /// <summary>
        /// Current level per channel, 0 to 6, from JudgeAJPrecision. CalAPrecision fills it before
        /// CalVPrecision compares its first three entries for aunb_notdis_flag.
        /// </summary>
        public static byte[] g_a_precision = new byte[4];
        /// <summary>
        /// Power level per channel. Entries 0 to 2 come from each phase's voltage level shifted by
        /// its clamp model. Entry 3 is the largest of those three, not a value computed from
        /// channel 3.
        /// </summary>
        public static byte[] pow_precision = new byte[4];

        /// <summary>
        /// Raw setup unpacked from the byte block. UpdatePrecision copies into the arrays
        /// line_color, vratio and clamp_sel that this object already holds, so those must be at
        /// least 8, 70 and 20 long or Array.Copy throws.
        /// </summary>
        public static MacSetPara macset_para = new MacSetPara();
        /// <summary>
        /// Per-channel clamp setup after cleanup. The model code here is already limited to 0 to 3.
        /// </summary>
        public static ClampAratio[] clamp_aratio = new ClampAratio[4];
        /// <summary>
        /// Each channel's model code after the same cleanup as clamp_aratio, written in the
        /// UpdatePrecision loop.
        /// </summary>
        public static byte[] g_clamp_sel = new byte[4];

        /// <summary>
        /// Written only in MODE_VRATIO_SAME. The other modes leave whatever it last held.
        /// </summary>
        public static VRatio one_vratio;//单相机内变比
        public static VRatio[] ln_vratio = new VRatio[3];//星形机内变比
        /// <summary>
        /// Written only in MODE_VRATIO_L3_N, with one entry per channel including the fourth.
        /// </summary>
        public static VRatio[] dif_vratio = new VRatio[4];//三相独立机内变比
        /// <summary>
        /// Both are set at the end of every CalVPrecision call. A flag is 0 when channels 0 to 2
        /// share one level and 1 otherwise: aunb compares the current levels and vunb the voltage
        /// levels.
        /// </summary>
        public static byte aunb_notdis_flag, vunb_notdis_flag;//电压和电流不平衡都相同标志，用来判断是否显示不平衡比

        #region 刷新精度计算

        /// <summary>
        /// Expects a block of at least 111 bytes. Bytes 0 to 5 are the clock fields and 6 to 8
        /// single settings. Bytes 9 to 16 are line colours, and 17 to 20 are four single bytes, the
        /// last being the ratio mode. 70 ratio bytes start at 21 and 20 clamp bytes at 91, ending
        /// at index 110.
        /// </summary>
        public static void UpdatePrecision(byte[] bytes)
        {
            // 111 covers the furthest read, index 110. A shorter block leaves every static field,
            // including the three precision arrays, exactly as it was.
            if (bytes.Length < 111)
            {
                return;
            }
            macset_para.year = bytes[0];
            macset_para.month = bytes[1];
            macset_para.date = bytes[2];
            macset_para.hour = bytes[3];
            macset_para.min = bytes[4];
            macset_para.sec = bytes[5];
            macset_para.date_format = bytes[6];
            macset_para.compare_ratio = bytes[7];
            macset_para.light_ratio = bytes[8];
            Array.Copy(bytes, 9, macset_para.line_color, 0, 8);
            macset_para.bat_cou = bytes[17];
            macset_para.calmeth = bytes[18];
            macset_para.elecon = bytes[19];
            macset_para.mode_vratio_sel = bytes[20];
            // The ratio bytes are copied raw here. CalVPrecision decodes only the slice that the
            // current mode needs.
            Array.Copy(bytes, 21, macset_para.vratio, 0, 70);
            Array.Copy(bytes, 91, macset_para.clamp_sel, 0, 20);
            //整理资料
            for (byte i = 0; i <= 3; i++)
            {
                // Channel i owns the five clamp bytes starting at 5*i, so channel 3 reads bytes 15
                // to 19. The first of the five is the model code.
                byte data = macset_para.clamp_sel[5 * i];
                // An unknown model code falls back to CLAMP068. JudgeAJPrecision and
                // CalPowerDisPrecision therefore only ever see codes 0 to 3 from this path.
                if (data > 3)
                {
                    clamp_aratio[i].clamp_no = CLAMP068;
                }
                else
                {
                    clamp_aratio[i].clamp_no = data;
                }
                // Two bytes form a big-endian 16-bit value. For example, bytes 0x01 and 0xF4 give
                // 1*256+244 = 500.
                clamp_aratio[i].aratio_p = macset_para.clamp_sel[5 * i + 1] * 256 + macset_para.clamp_sel[5 * i + 2];
                clamp_aratio[i].aratio_n = macset_para.clamp_sel[5 * i + 3] * 256 + macset_para.clamp_sel[5 * i + 4];
                g_clamp_sel[i] = clamp_aratio[i].clamp_no;
            }
            // The order matters. CalVPrecision sets the current unbalance flag from g_a_precision,
            // and CalPowerDisPrecision reads v_precision, so current comes first, then voltage.
            CalAPrecision();
            CalVPrecision();
            // Besides v_precision, this reads the clamp model codes set in the loop above, so it
            // has to follow both that loop and CalVPrecision.
            CalPowerDisPrecision();
        }

        // CalVPrecision function
        // This function calculates the voltage precision and updates the global variables

        /// <summary>
        /// 计算电压精度
        /// </summary>
        public static void CalVPrecision()
        {
            byte i;
            Int64 ratio;
            byte result = 0;
            // The corrected mode is stored back into macset_para, so later code that reads
            // mode_vratio_sel sees the 1:1 value too.
            if (macset_para.mode_vratio_sel > 3)
            {
                macset_para.mode_vratio_sel = MODE_VRATIO_1_1;
            }
            // 根据变比模式进行不同的计算
            if (macset_para.mode_vratio_sel == MODE_VRATIO_1_1)
            {
                // 模式0:1:1变比
                for (i = 0; i <= 3; i++)
                {
                    // A 1:1 ratio gives every channel level 0, the finest voltage step, without
                    // going through JudgeVJPrecision.
                    v_precision[i] = 0;  // 设置默认精度
                }
            }
            else if (macset_para.mode_vratio_sel == MODE_VRATIO_SAME)
            {
                // 单相变比(相同变比)
                ratio = macset_para.vratio[0] * 16777216L;
                // Bytes 0 to 3 form a big-endian 32-bit ratio. The L suffix on the first two
                // multipliers makes the top bytes multiply as 64-bit values. For example, bytes 0,
                // 0, 0x27, 0x10 give 10000.
                ratio += macset_para.vratio[1] * 65536L;
                ratio += macset_para.vratio[2] * 256;
                ratio += macset_para.vratio[3];
                one_vratio.ratio_p = ratio;
                one_vratio.ratcal3_p = macset_para.vratio[4];
                // Byte 4 is the flag for the first ratio. Bytes 5 to 8 form the second ratio the
                // same way, and byte 9 is its flag.
                ratio = macset_para.vratio[5] * 16777216L;
                ratio += macset_para.vratio[6] * 65536L;
                ratio += macset_para.vratio[7] * 256;
                ratio += macset_para.vratio[8];
                one_vratio.ratio_n = ratio;
                one_vratio.ratcal3_n = macset_para.vratio[9];

                // 根据根号3修正
                if (one_vratio.ratcal3_p == 0)
                {
                    // The ratio is multiplied by 1000 before dividing so that integer division
                    // keeps three decimals. For example, 10000 / 100 gives 100000, and
                    // JudgeVJPrecision maps that to 5.
                    ratio = one_vratio.ratio_p * 1000;
                    if (one_vratio.ratcal3_n == 0)
                    {
                        ratio /= one_vratio.ratio_n;
                    }
                    else
                    {
                        // Only the second side is flagged, so the quotient is divided by 1.73 as
                        // ratio*100/(n*173). With p=10000 and n=100: 10000000*100/17300 = 57803,
                        // which is level 5.
                        ratio = ratio * 100 / (one_vratio.ratio_n * 173);
                    }
                }
                else
                {
                    // The first side's value is multiplied by 1000 in both flag branches, before
                    // any division.
                    ratio = one_vratio.ratio_p * 1000;
                    if (one_vratio.ratcal3_n == 0)
                    {
                        // Only the first side is flagged, so the quotient is multiplied by 1.73.
                        // Multiplying before dividing keeps integer truncation small. With p=10000
                        // and n=100: 10000000*173/10000 = 173000, which is level 6.
                        ratio = ratio * 173 / (one_vratio.ratio_n * 100);
                    }
                    else
                    {
                        // Both sides are flagged, so the two factors cancel and the plain quotient
                        // is used.
                        ratio /= one_vratio.ratio_n;
                    }
                }
                // 判断精度
                JudgeVJPrecision(ratio, out result);
                // In shared-ratio mode one level is copied to all four channels, so the phase
                // levels are always equal here.
                for (i = 0; i <= 3; i++)
                {
                    v_precision[i] = result;
                }
            }
            else if (macset_para.mode_vratio_sel == MODE_VRATIO_L_N)
            {
                // 模式2:星型变比
                byte index;

                // 先处理L1和L2
                for (index = 0; index <= 1; index++)
                {
                    // Star mode reads two 10-byte records. The record at offset 10 feeds the three
                    // phase channels, and the record at offset 20 feeds channel 3.
                    ratio = macset_para.vratio[10 + 10 * index] * 16777216L;
                    ratio += macset_para.vratio[10 + 10 * index + 1] * 65536L;
                    ratio += macset_para.vratio[10 + 10 * index + 2] * 256;
                    ratio += macset_para.vratio[10 + 10 * index + 3];
                    ln_vratio[index].ratio_p = ratio;
                    ln_vratio[index].ratcal3_p = macset_para.vratio[10 + 10 * index + 4];
                    ratio = macset_para.vratio[10 + 10 * index + 5] * 16777216L;
                    ratio += macset_para.vratio[10 + 10 * index + 6] * 65536L;
                    ratio += macset_para.vratio[10 + 10 * index + 7] * 256;
                    ratio += macset_para.vratio[10 + 10 * index + 8];
                    ln_vratio[index].ratio_n = ratio;
                    ln_vratio[index].ratcal3_n = macset_para.vratio[10 + 10 * index + 9];
                }

                // 计算L1的变比和精度(对应电压精度1-3)
                if (ln_vratio[0].ratcal3_p == 0)
                {
                    // Same flag rules as the shared mode, applied to the first record.
                    ratio = ln_vratio[0].ratio_p * 1000;
                    if (ln_vratio[0].ratcal3_n == 0)
                    {
                        ratio /= ln_vratio[0].ratio_n;
                    }
                    else
                    {
                        ratio = ratio * 100 / (ln_vratio[0].ratio_n * 173);
                    }
                }
                else
                {
                    ratio = ln_vratio[0].ratio_p * 1000;
                    if (ln_vratio[0].ratcal3_n == 0)
                    {
                        ratio = ratio * 173 / (ln_vratio[0].ratio_n * 100);
                    }
                    else
                    {
                        ratio /= ln_vratio[0].ratio_n;
                    }
                }
                JudgeVJPrecision(ratio, out result);
                // The first record's level is copied to channels 0 to 2, so all three phases match
                // in this mode.
                for (i = 0; i <= 2; i++)
                {
                    v_precision[i] = result;
                }

                // 计算L2的变比和精度(对应电压精度4)
                if (ln_vratio[1].ratcal3_p == 0)
                {
                    // Same flag rules for the second record. Its level goes only to channel 3,
                    // which the unbalance tests below do not compare.
                    ratio = ln_vratio[1].ratio_p * 1000;
                    if (ln_vratio[1].ratcal3_n == 0)
                    {
                        ratio /= ln_vratio[1].ratio_n;
                    }
                    else
                    {
                        ratio = ratio * 100 / (ln_vratio[1].ratio_n * 173);
                    }
                }
                else
                {
                    ratio = ln_vratio[1].ratio_p * 1000;
                    if (ln_vratio[1].ratcal3_n == 0)
                    {
                        ratio = ratio * 173 / (ln_vratio[1].ratio_n * 100);
                    }
                    else
                    {
                        ratio /= ln_vratio[1].ratio_n;
                    }
                }
                JudgeVJPrecision(ratio, out result);
                v_precision[3] = result;
            }
            else
            {
                // 模式3:三相独立变比
                for (i = 0; i <= 3; i++)
                {
                    // Independent mode reads four 10-byte records from offset 30, with channel i
                    // at 30+10*i. For example, channel 2 uses bytes 50 to 59, and channel 3 ends
                    // at byte 69.
                    ratio = macset_para.vratio[30 + 10 * i] * 16777216L;
                    ratio += macset_para.vratio[30 + 10 * i + 1] * 65536L;
                    ratio += macset_para.vratio[30 + 10 * i + 2] * 256;
                    ratio += macset_para.vratio[30 + 10 * i + 3];
                    dif_vratio[i].ratio_p = ratio;
                    dif_vratio[i].ratcal3_p = macset_para.vratio[30 + 10 * i + 4];
                    ratio = macset_para.vratio[30 + 10 * i + 5] * 16777216L;
                    ratio += macset_para.vratio[30 + 10 * i + 6] * 65536L;
                    ratio += macset_para.vratio[30 + 10 * i + 7] * 256;
                    ratio += macset_para.vratio[30 + 10 * i + 8];
                    dif_vratio[i].ratio_n = ratio;
                    dif_vratio[i].ratcal3_n = macset_para.vratio[30 + 10 * i + 9];
                }
                // 分别计算每个通道的精度
                for (i = 0; i <= 3; i++)
                {
                    // 根据根号3修正计算变比
                    if (dif_vratio[i].ratcal3_p == 0)
                    {
                        // Each channel applies the same flag rules to its own record. This mode is
                        // the only one where the three phase levels can differ.
                        ratio = dif_vratio[i].ratio_p * 1000;
                        if (dif_vratio[i].ratcal3_n == 0)
                        {
                            ratio /= dif_vratio[i].ratio_n;
                        }
                        else
                        {
                            ratio = ratio * 100 / (dif_vratio[i].ratio_n * 173);
                        }
                    }
                    else
                    {
                        ratio = dif_vratio[i].ratio_p * 1000;
                        if (dif_vratio[i].ratcal3_n == 0)
                        {
                            ratio = ratio * 173 / (dif_vratio[i].ratio_n * 100);
                        }
                        else
                        {
                            ratio /= dif_vratio[i].ratio_n;
                        }
                    }
                    // 判断精度
                    JudgeVJPrecision(ratio, out result);
                    v_precision[i] = result;
                }
            }
            // 判断电流和电压是否需要显示不平衡比(如果三相精度相同,则不显示)
            if (g_a_precision[0] == g_a_precision[1] && g_a_precision[0] == g_a_precision[2])
            {
                // Only channels 0 to 2 are compared, and channel 3 never affects the flag. For
                // example, levels 3,3,3 give 0 and levels 3,3,4 give 1.
                aunb_notdis_flag = 0; // 不需要显示
            }
            else
            {
                aunb_notdis_flag = 1; // 需要显示
            }

            // The voltage test works the same way. In 1:1, shared and star modes the phase levels
            // are equal by construction, so vunb_notdis_flag can be 1 only in independent mode.
            if (v_precision[0] == v_precision[1] && v_precision[0] == v_precision[2])
            {
                vunb_notdis_flag = 0; // 不需要显示
            }
            else
            {
                vunb_notdis_flag = 1; // 需要显示
            }
        }

        /// <summary>
        /// Maps a ratio scaled by 1000 to a level 0 to 8, one level per decade, with each upper
        /// bound inclusive. For example, 1000 (equal sides) gives 3, 1001 gives 4, 100000 gives 5,
        /// and anything above 10000000 gives 8. Zero and negative ratios give 0. Level 8 is also
        /// the highest level that GetVunitdot accepts.
        /// </summary>
        private static void JudgeVJPrecision(Int64 ratio, out byte precision)
        {
            precision = 0;
            if (ratio <= 1)
            {
                precision = 0;
            }
            else if (ratio <= 10)
            {
                precision = 1;
            }
            else if (ratio <= 100)
            {
                precision = 2;
            }
            else if (ratio <= 1000)
            {
                precision = 3;
            }
            else if (ratio <= 10000)
            {
                precision = 4;
            }
            else if (ratio <= 100000)
            {
                precision = 5;
            }
            else if (ratio <= 1000000)
            {
                precision = 6;
            }
            else if (ratio <= 10000000)
            {
                precision = 7;
            }
            else
            {
                precision = 8;
            }
        }

        /// <summary>
        /// Fills g_a_precision for all four channels from clamp_aratio. UpdatePrecision must have
        /// unpacked the clamp bytes first, or stale values are graded.
        /// </summary>
        public static void CalAPrecision()
        {
            for (int i = 0; i <= 3; i++)
            {
                // Integer division drops the fraction, so ratios 500/1 give 500 and 1/2 gives 0. A
                // result of 0 falls into the lowest band of each model.
                g_a_precision[i] = JudgeAJPrecision(clamp_aratio[i].aratio_p / clamp_aratio[i].aratio_n,
                                                     clamp_aratio[i].clamp_no);
            }
        }

        /// <summary>
        /// 计算电流精度
        /// </summary>
        /// <param name="ratio">电流比例</param>
        /// <param name="clamp_no">钳形电流表型号</param>
        /// <returns>电流精度等级</returns>
        public static byte JudgeAJPrecision(int ratio, byte clamp_no)
        {
            // Each model uses the same decade ladder shifted by one level: CLAMP008 gives 0 to 4,
            // CLAMP040 gives 1 to 5, and CLAMP068 gives 2 to 6. CLAMP_OTHER is fixed at 3. A code
            // outside 0 to 3 matches no case and returns 0.
            byte precision = 0;  // 电流精度等级
            // 根据钳形电流表型号和电流比例判断电流精度
            switch (clamp_no)
            {
                case CLAMP008:
                    // CLAMP008型号的判断条件
                    if (ratio <= 1) precision = 0;
                    else if (ratio <= 10) precision = 1;
                    else if (ratio <= 100) precision = 2;
                    else if (ratio <= 1000) precision = 3;
                    else precision = 4;
                    break;
                // For example, a ratio of 50 gives level 2 under CLAMP008, 3 here and 4 under
                // CLAMP068. A ratio of 1001 gives 4, 5 and 6.
                case CLAMP040:
                    // CLAMP040型号的判断条件
                    if (ratio <= 1) precision = 1;
                    else if (ratio <= 10) precision = 2;
                    else if (ratio <= 100) precision = 3;
                    else if (ratio <= 1000) precision = 4;
                    else precision = 5;
                    break;
                case CLAMP068:
                    // CLAMP068型号的判断条件
                    if (ratio <= 1) precision = 2;
                    else if (ratio <= 10) precision = 3;
                    else if (ratio <= 100) precision = 4;
                    else if (ratio <= 1000) precision = 5;
                    else precision = 6;
                    break;
                // This model ignores the ratio entirely. Any ratio gives 3.
                case CLAMP_OTHER:
                    // 其他型号固定精度3
                    precision = 3;
                    break;
            }
            return precision;
        }

        /// <summary>
        /// 计算功率显示精度
        /// </summary>
        /// 本函数用于计算功率的显示精度,根据电压精度、电流精度和钳形电流表型号来确定功率显示精度。
        private static void CalPowerDisPrecision()
        {
            byte i;
            byte maxprecision = 0;
            // Phase power levels come from each phase's voltage level, offset by its clamp model:
            // CLAMP008 one lower, CLAMP040 the same, CLAMP068 one higher, any other two higher.
            // For example, v=3 gives 2, 3, 4 or 5.
            for (i = 0; i <= 2; i++)
            {
                if (clamp_aratio[i].clamp_no == CLAMP008)
                {
                    // Voltage levels 0 and 1 both map to 0, so the subtraction never goes below
                    // zero.
                    if (v_precision[i] < 2)
                    {
                        pow_precision[i] = 0;
                    }
                    else
                    {
                        pow_precision[i] = (byte)(v_precision[i] - 1);
                    }
                }
                else if (clamp_aratio[i].clamp_no == CLAMP040)
                {
                    pow_precision[i] = v_precision[i];
                }
                else if (clamp_aratio[i].clamp_no == CLAMP068)
                {
                    //cs8058增加该判断情况
                    pow_precision[i] = (byte)(v_precision[i] + 1);
                }
                else
                {
                    pow_precision[i] = (byte)(v_precision[i] + 2);
                }
            }

            // Channel 3's power level is the largest of the three phase results, not derived from
            // channel 3's own settings. For example, phase levels 2, 4, 3 give 4.
            for (i = 0; i <= 2; i++)
            {
                if (pow_precision[i] > maxprecision)
                {
                    maxprecision = pow_precision[i];
                }
            }
            pow_precision[3] = maxprecision;
        }

        #endregion

        #region 波形峰值

        /// <summary>
        /// 获取电压波形峰值y坐标
        /// </summary>
        /// <param name="l_no">线路编号</param>
        /// <param name="line_num">线路数量</param>
        /// <param name="peak_data">峰值数据</param>
        /// <param name="vprecision">电压精度数组</param>
        /// <returns>峰值y坐标</returns>
        public static float GetVWavePeakY(byte l_no, byte line_num, float peak_data, byte[] vprecision)
        {
            byte i;
            byte maxprecision = 0;
            float yaxisstep, peakdata;
            // With more than one line, the largest level among the lines in use is taken. With
            // line_num 2 the loop jumps from index 0 to index 2 and skips index 1. With line_num 3
            // or 4 it reads indexes 0 to line_num-1. With one line only l_no's level is used.
            if (line_num > 1)
            {
                for (i = 0; i <= line_num - 1; i++)
                {
                    if (line_num == 2 && i == 1) i++;

                    if (vprecision[i] > maxprecision) maxprecision = vprecision[i];
                }
            }
            else
            {
                maxprecision = vprecision[l_no];
            }

            // The grid step is 0.1 at level 0 and grows tenfold per level up to 10000000 at level
            // 8. Any other level uses 1.0.
            switch (maxprecision)
            {
                case 0:
                    yaxisstep = 0.1f; break;
                case 1:
                    yaxisstep = 1.0f; break;
                case 2:
                    yaxisstep = 10.0f; break;
                case 3:
                    yaxisstep = 100.0f; break;
                case 4:
                    yaxisstep = 1000.0f; break;
                case 5:
                    yaxisstep = 10000.0f; break;
                case 6:
                    yaxisstep = 100000.0f; break;
                case 7:
                    yaxisstep = 1000000.0f; break;
                case 8:
                    yaxisstep = 10000000.0f; break;
                default:
                    yaxisstep = 1.0f; break;
            }
            // The axis top is at least 79 steps, or the peak if that is higher, plus one more
            // step. At level 2 (step 10), a peak of 500 gives 790+10 = 800, and a peak of 1200
            // gives 1210.
            peakdata = yaxisstep * 79;
            if (peak_data >= peakdata) peakdata = peak_data;
            peakdata = peakdata + yaxisstep;
            return peakdata;
        }

        /// <summary>
        /// 计算电流波形峰值
        /// </summary>
        /// <param name="l_no">线路编号</param>
        /// <param name="line_num">线路数量</param>
        /// <param name="peak_data">峰值数据</param>
        /// <param name="aprecision">电流精度数组</param>
        /// <returns>电流波形峰值</returns>
        public static float GetAWavePeakY(byte l_no, byte line_num, float peak_data, byte[] aprecision)
        {
            byte i;
            byte maxprecision = 0;
            float peakdata;
            float yaxisstep = 0;
            float peaktoyaxismin = 0;
            // Lines are chosen the same way as in GetVWavePeakY. With line_num 2, indexes 0 and 2
            // are compared.
            if (line_num > 1)
            {
                for (i = 0; i <= line_num - 1; i++)
                {
                    if (line_num == 2 && i == 1) i++;

                    if (aprecision[i] > maxprecision) maxprecision = aprecision[i];
                }
            }
            else
            {
                maxprecision = aprecision[l_no];
            }

            // Each level sets a step of 10 to the power of the level and a floor of 200 steps. For
            // example, level 3 gives step 1000 and floor 200000. A level outside 0 to 6 leaves
            // both at 0, so the peak is returned unchanged.
            switch (maxprecision)
            {
                case 0:
                    yaxisstep = 1.0f; peaktoyaxismin = 200; break;
                case 1:
                    yaxisstep = 10.0f; peaktoyaxismin = 2000; break;
                case 2:
                    yaxisstep = 100.0f; peaktoyaxismin = 20000; break;
                case 3:
                    yaxisstep = 1000.0f; peaktoyaxismin = 200000; break;
                case 4:
                    yaxisstep = 10000.0f; peaktoyaxismin = 2000000; break;
                case 5:
                    yaxisstep = 100000.0f; peaktoyaxismin = 20000000; break;
                case 6:
                    yaxisstep = 1000000.0f; peaktoyaxismin = 200000000; break;
            }
            // For example, at level 2 (step 100, floor 20000), a peak of 15000 gives 20100 and a
            // peak of 30000 gives 30100.
            if (peak_data >= peaktoyaxismin) peakdata = peak_data;
            else peakdata = peaktoyaxismin;
            peakdata = peakdata + yaxisstep;
            return peakdata;
        }
        #endregion

        #region 显示转换

        /// <summary>
        /// 获取电压单位和小数点位数
        /// </summary>
        /// <param name="precision_no">精度编号</param>
        /// <param name="data">数据</param>
        /// <param name="dis_str">显示字符串</param>
        public static void GetVunitdot(byte precision_no, float data, out string dis_str)
        {
            // Formats a value given in volts. The level fixes the starting prefix, the magnitude
            // may move it higher, and the level or magnitude then fixes the decimal count. Only
            // the prefix letter is appended; the V suffix is left to VoltageDataToStr.
            int intunit = 0;    // 整数单位
            int sign = 0;       // 符号
            int overflow_flag = 0;  // 溢出标志
            string unitstr = "";    // 单位字符串
            int in_start_unit = 0;  // 未换单位标志
            float newdata = data;   // 数据

            // 处理负数,转为正数
            if (newdata < 0f)
            {
                // The value is formatted as a magnitude. The sign is restored as a leading minus
                // only on the non-overflow path.
                sign = 1;
                newdata = Math.Abs(newdata);
            }

            // 参数检查
            if (precision_no > 8)
            {
                // Levels above 8 return an empty string before any unit work.
                dis_str = "";
                return;
            }

            // 单位初始化
            switch (precision_no)
            {
                // Starting prefix by level: 0 and 1 stay in V, 2 to 4 divide by 1000 into k, 5 to
                // 7 divide by 1000000 into M, and 8 divides by 10^9 into G. For example, level 3
                // with 12345 gives 12.345 in k.
                case 0:
                case 1:
                    intunit = UNIT_V;
                    break;

                case 2:
                case 3:
                case 4:
                    intunit = UNIT_KV;
                    newdata = newdata / 1000;
                    break;

                case 5:
                case 6:
                case 7:
                    intunit = UNIT_MV;
                    newdata = newdata / 1000000;
                    break;

                case 8:
                    intunit = UNIT_GV;
                    newdata = newdata / 1000000000;
                    break;
            }
            // in_start_unit is set only when the value already fits below 1000 in the starting
            // unit. Only then do the level-specific decimal rules apply. Values that were moved up
            // use the plain magnitude rules further down.
            if (newdata < 1000)
            {
                in_start_unit = 1;
            }
            else if (newdata < 1000000)
            {
                // A value of 1000 or more in its starting unit moves up one prefix and is divided
                // by 1000. A value already in G is out of range. For example, level 0 with 250000
                // becomes 250 in k and is shown with no decimals.
                if (intunit < UNIT_GV)
                {
                    intunit++;
                    newdata /= 1e3f;
                }
                else
                {
                    overflow_flag = 1;
                }
            }

            else if (newdata < 1000000000)
            {
                // Values from 10^6 to 10^9 move up two prefixes. Only V or k can do this; from M
                // or G they are out of range.
                if (intunit < UNIT_MV)
                {
                    intunit += 2;
                    newdata /= 1e6f;
                }
                else
                {
                    overflow_flag = 1;
                }
            }
            else if (newdata < 1000000000000)
            {
                // Values from 10^9 to 10^12 move up three prefixes, which is only possible from V.
                if (intunit < UNIT_KV)
                {
                    intunit += 3;
                    newdata /= 1e9f;
                }
                else
                {
                    overflow_flag = 1;
                }
            }
            else
            {
                // Anything from 10^12 up is out of range at every level.
                intunit = UNIT_GV;
                overflow_flag = 1;
            }

            if (overflow_flag == 1)
            {
                // The overflow text gets no sign here. VoltageDataToStr may still append V to it.
                dis_str = "OL G";
            }
            else
            {
                if (in_start_unit != 0)
                {
                    // In the starting unit, values of 100 or more, and every value at levels 1, 4
                    // and 7, get 0 decimals. For example, level 4 with 12345 becomes 12.345 in k
                    // and is shown with 0 decimals.
                    if (newdata >= 100f || precision_no == 1 || precision_no == 4 || precision_no == 7)
                    {
                        dis_str = ToStringTruncate(newdata, 0);
                    }
                    else if (newdata < 10f)
                    {
                        // Below 10 in the starting unit: V shows 2 decimals, levels 3 and 6 show
                        // 1, and levels 2, 5 and 8 show 2. For example, level 3 with 5678 becomes
                        // 5.678 k with one decimal, and level 2 with the same input keeps two.
                        if (intunit == UNIT_V)
                        {
                            dis_str = ToStringTruncate(newdata, 2);
                        }
                        else if (precision_no == 0 || precision_no == 3 || precision_no == 6)
                        {
                            dis_str = ToStringTruncate(newdata, 1);
                        }
                        else
                        {
                            dis_str = ToStringTruncate(newdata, 2);
                        }
                    }
                    else
                    {
                        // Values from 10 to under 100 in the starting unit, at levels without a
                        // fixed rule above, get one decimal.
                        dis_str = ToStringTruncate(newdata, 1);
                    }
                }
                else if (newdata < 10f)
                {
                    // Values that moved to a higher prefix ignore the level and follow magnitude
                    // only: 2 decimals below 10, 1 below 100, none from 100 up.
                    dis_str = ToStringTruncate(newdata, 2);
                }
                else if (newdata < 100f)
                {
                    dis_str = ToStringTruncate(newdata, 1);
                }
                else if (newdata < 1000f)
                {
                    dis_str = ToStringTruncate(newdata, 0);
                }
                else
                {
                    dis_str = ToStringTruncate(newdata, 0);
                }
                // Only the prefix letter is added here, with nothing for plain V.
                switch (intunit)
                {
                    case (UNIT_V):
                        unitstr = "";
                        break;

                    case (UNIT_KV):
                        unitstr = "k";
                        break;

                    case (UNIT_MV):
                        unitstr = "M";
                        break;

                    case (UNIT_GV):
                        unitstr = "G";
                        break;
                }
                dis_str = dis_str + unitstr;
                if (sign != 0)
                {
                    dis_str = "-" + dis_str;
                }
            }
        }

        #region 解释，调用函数的作用
        /// <summary>
        /// 获取电压数据,转换为字符
        /// 公式调用，左边为正常电压，右边为并线后的电压
        /// A相：U1->V1     
        /// B相：U3->V2
        /// C相：U2->V3     
        /// N  ： U4->VN
        /// </summary>
        /// <param name="l_no">线序号</param>
        /// <param name="data">数据</param>
        /// <param name="with_unit_flag">带单位标志</param>
        /// <param name="line_num">线数量</param>
        /// <param name="vprecision">精度信息</param>
        /// <returns></returns>
        #endregion
        public static string VoltageDataToStr(byte l_no, float data, byte with_unit_flag, byte line_num, byte[] vprecision)
        {
            byte i;
            byte maxprecision = 0;
            string result = "";

            // The multi-line choice matches the wave peak methods: with line_num 2, indexes 0 and
            // 2 are compared. The reading is therefore formatted at the largest level among the
            // lines in use.
            if (line_num > 1)
            {
                for (i = 0; i < line_num; i++)
                {
                    if (line_num == 2 && i == 1) i++;
                    if (vprecision[i] > maxprecision) maxprecision = vprecision[i];
                }
            }
            else
            {
                maxprecision = vprecision[l_no];
            }
            result = "";
            // Only the chosen level is passed on. l_no matters only when line_num is 1 or less.
            GetVunitdot(maxprecision, data, out result);

            if (with_unit_flag != 0)
            {
                result = result + "V";
            }
            return result;

        }

        /// <summary>
        /// 获取电流数据,转换为字符
        /// </summary>
        /// <param name="l_no">线序号</param>
        /// <param name="data">数据</param>
        /// <param name="with_unit_flag">带单位标志</param>
        /// <param name="aprecision_ptr">电流精度指针</param>
        /// <returns>转换后的字符串</returns>
        public static string CurrentDataToStr(byte l_no, float data, byte with_unit_flag, byte line_num, byte[] aprecision_ptr)
        {
            byte i;
            byte maxprecision;
            string disp_str;

            // The level is chosen as in VoltageDataToStr. With line_num 2, indexes 0 and 2 are
            // compared; with a single line only l_no is used.
            if (line_num > 1)
            {
                maxprecision = 0;
                for (i = 0; i <= line_num - 1; i++)
                {
                    if (line_num == 2 && i == 1)
                    {
                        i++;
                    }
                    if (aprecision_ptr[i] > maxprecision)
                    {
                        maxprecision = aprecision_ptr[i];
                    }
                }
            }
            else
            {
                maxprecision = aprecision_ptr[l_no];
            }
            disp_str = "";
            // The data passed here is in mA, as GetAunitdot's prefix thresholds show.
            GetAunitdot(maxprecision, data, out disp_str);
            if (with_unit_flag != 0)
            {
                disp_str = disp_str + "A";
            }
            return disp_str;

        }

        /// <summary>
        /// 获取电流单位和小数点位数
        /// </summary>
        /// <param name="aprecision_no">电流精度序号</param>
        /// <param name="data">数据</param>
        /// <param name="dis_str">显示字符串</param>
        private static void GetAunitdot(byte aprecision_no, float data, out string dis_str)
        {
            int intunit = UNIT_mA;  // 单位类型,0 mA / 1 A / 2 kA
            byte sign = 0;// 符号,0正 / 1负

            string unitstr;

            float newdata = data;

            // 处理负数,转换为正数
            if (newdata < 0f)
            {
                sign = 1;
                newdata = System.Math.Abs(newdata);
            }
            unitstr = "";
            // The input is in mA, and the unit depends on both magnitude and level. Below 1000,
            // level 0 stays in mA, levels 1 to 3 go to A and levels 4 and up go to kA. For
            // example, level 2 with 500 gives 0.5 A.
            if (newdata < 1000f)
            {
                if (aprecision_no < 1)
                {
                    intunit = UNIT_mA;
                }
                else if (aprecision_no < 4)
                {
                    intunit = UNIT_A;
                    newdata = newdata / 1000f;
                }
                else
                {
                    intunit = UNIT_KA;
                    newdata = newdata / 1000000f;
                }
            }
            else if (newdata < 1000000)
            {
                // From 1000 to under 10^6, levels below 4 use A and the rest use kA, so mA is
                // never used above 999.
                if (aprecision_no < 4)
                {
                    intunit = UNIT_A;
                    newdata = newdata / 1000f;
                }
                else
                {
                    intunit = UNIT_KA;
                    newdata = newdata / 1000000f;
                }
            }
            else if (newdata < 1000000000)
            {
                // From 10^6 to under 10^9, the value is always shown in kA.
                intunit = UNIT_KA;
                newdata = newdata / 1000000f;
            }
            else
            {
                // From 10^9 up, the method returns the fixed overflow text at once, without sign
                // or prefix.
                dis_str = "OL K";
                intunit = UNIT_KA;
                newdata = newdata / 1000000f;
                return;
            }
            // 根据精度和单位来格式化数据
            if (intunit != UNIT_mA)
            {
                // Once the value is in A or kA, the level picks the decimals. Levels 0, 1 and 4
                // use 2, 1 and 0 decimals below 10, 100 and 1000. Level 5 shows one decimal below
                // 100, and level 6 shows none. Values left in mA always get 0 decimals.
                switch (aprecision_no)
                {
                    case 0:
                        if (newdata < 10f)
                        {
                            dis_str = ToStringTruncate(newdata, 2);
                        }
                        else if (newdata < 100f)
                        {
                            dis_str = ToStringTruncate(newdata, 1);
                        }
                        else if (newdata < 1000f)
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        else
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        break;
                    case 1:
                        if (newdata < 10f)
                        {
                            dis_str = ToStringTruncate(newdata, 2);
                        }
                        else if (newdata < 100f)
                        {
                            dis_str = ToStringTruncate(newdata, 1);
                        }
                        else if (newdata < 1000f)
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        else
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        break;
                    case 2:
                        // Level 2 in A drops the two-decimal case. For example, 12345 mA becomes
                        // 12.345 A with one decimal, while 5000 mA becomes 5 A, also with one
                        // decimal.
                        if (intunit == UNIT_A)
                        {
                            if (newdata < 100f)
                            {
                                dis_str = ToStringTruncate(newdata, 1);
                            }
                            else if (newdata < 1000)
                            {
                                dis_str = ToStringTruncate(newdata, 0);
                            }
                            else
                            {
                                dis_str = ToStringTruncate(newdata, 0);
                            }
                        }
                        else
                        {
                            if (newdata < 10)
                            {
                                dis_str = ToStringTruncate(newdata, 2);
                            }
                            else if (newdata < 100)
                            {
                                dis_str = ToStringTruncate(newdata, 1);
                            }
                            else if (newdata < 1000)
                            {
                                dis_str = ToStringTruncate(newdata, 0);
                            }
                            else
                            {
                                dis_str = ToStringTruncate(newdata, 0);
                            }

                        }
                        break;
                    case 3:
                        // Level 3 in A always shows 0 decimals. For example, 12345 mA gives 12
                        // before the suffix is added.
                        if (intunit == UNIT_A)
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        else
                        {
                            if (newdata < 10f)
                            {
                                dis_str = ToStringTruncate(newdata, 2);
                            }
                            else if (newdata < 100f)
                            {
                                dis_str = ToStringTruncate(newdata, 1);
                            }
                            else if (newdata < 1000f)
                            {
                                dis_str = ToStringTruncate(newdata, 0);
                            }
                            else
                            {
                                dis_str = ToStringTruncate(newdata, 0);
                            }
                        }
                        break;
                    case 4:
                        if (newdata < 10f)
                        {
                            dis_str = ToStringTruncate(newdata, 2);
                        }
                        else if (newdata < 100)
                        {
                            dis_str = ToStringTruncate(newdata, 1);
                        }
                        else if (newdata < 1000)
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        else
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        break;
                    case 5:
                        // For example, level 5 with 2500000 mA gives 2.5 in kA, shown with one
                        // decimal.
                        if (newdata < 100f)
                        {
                            dis_str = ToStringTruncate(newdata, 1);
                        }
                        else if (newdata < 1000f)
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        else
                        {
                            dis_str = ToStringTruncate(newdata, 0);
                        }
                        break;
                    case 6:
                        dis_str = ToStringTruncate(newdata, 0);
                        break;
                    default:
                        // 默认单位 显示为0位小数
                        dis_str = ToStringTruncate(newdata, 0);
                        break;
                }
            }
            else
            {
                // 单位毫安
                dis_str = ToStringTruncate(newdata, 0);
            }
            // Prefix letter: m for mA, nothing for A, k for kA. CurrentDataToStr appends the A.
            switch (intunit)
            {
                case UNIT_mA: unitstr = "m"; break;
                case UNIT_A: unitstr = ""; break;
                default: unitstr = "k"; break;
            }
            dis_str = dis_str + unitstr;
            if (sign != 0)
            {
                dis_str = "-" + dis_str;
            }
        }

        /// <summary>
        /// 获取功率数据转换为字符
        /// </summary>
        /// <param name="test_type">测试功能类型，功率、功率因数等</param>
        /// <param name="precision_no">精度编号，根据功率数据显示功率显示精度</param>
        /// <param name="data">功率数据</param>
        /// <param name="with_unit_flag">带单位显示</param>
        public static string PowerDataToStr(byte test_type, byte precision_no, float data, byte with_unit_flag = 0)
        {
            string disp_str;
            disp_str = "";
            // The level comes straight from the caller, for example a pow_precision entry. Unlike
            // the voltage and current wrappers, no maximum is taken over lines.
            GetWunitdot(precision_no, data, out disp_str);
            if (with_unit_flag != 0)
            {
                // Any type other than W and VAR gets the VA suffix.
                if (test_type == PARA_TYPE_W)
                {
                    disp_str = disp_str + "W";
                }
                else if (test_type == PARA_TYPE_VAR)
                {
                    disp_str = disp_str + "VAR";
                }
                else
                {
                    disp_str = disp_str + "VA";
                }
            }
            return disp_str;
        }

        private static void GetWunitdot(byte powprecision_no, float data, out string dis_str)
        {
            int intunit;
            byte sign = 0;
            byte overflow_flag = 0, in_start_unit = 0;
            string str_unit;
            intunit = UNIT_W;
            // Starting with an empty string means the early return below yields an empty string.
            dis_str = "";
            if (data < 0f)
            {
                sign = 1;
                data = System.Math.Abs(data);
            }
            // Levels above 9 give an empty string, matching the ten entries of
            // power_dif_precision_data.
            if (powprecision_no > 9)
            {
                dis_str = "";
                return;
            }
            // Starting prefix by level: 0 to 3 stay in W, 4 to 6 divide by 1000 into k, and 7 to 9
            // divide by 1000000 into M. For example, level 5 with 45000 gives 45 in k, shown with
            // one decimal.
            switch (powprecision_no)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                    intunit = UNIT_W;
                    break;
                case 4:
                case 5:
                case 6:
                    intunit = UNIT_KW;
                    data = data / 1000f;
                    break;
                default:
                    intunit = UNIT_LMW;
                    data = data / 1000000f;
                    break;
            }
            if (data < 1000f)
            {
                in_start_unit = 1;
            }
            else if (data < 1000000f)
            {
                // Moving up one prefix is possible from W, k or M. Two prefixes is possible from W
                // or k, and three only from W; anything else is out of range.
                if (intunit < UNIT_GW)
                {
                    intunit++;
                    data /= 1000f;
                }
                else
                {
                    overflow_flag = 1;
                }
            }
            else if (data < 1000000000)
            {
                if (intunit < UNIT_LMW)
                {
                    intunit += 2;
                    data /= 1000000.0f;
                }
                else
                {
                    overflow_flag = 1;
                }
            }
            else if (data < 1000000000000)
            {
                if (intunit < UNIT_KW)
                {
                    intunit += 3;
                    data /= 1000000000.0f;
                }
                else
                {
                    overflow_flag = 1;
                }
            }
            else
            {
                intunit = UNIT_GW;
                overflow_flag = 1;
            }
            if (overflow_flag == 1)
            {
                dis_str = "OL G";
                return;
            }
            else
            {
                // Values that moved up a prefix, and every value at level 0, use magnitude rules:
                // 3 decimals below 10, 2 below 100, then 1. For example, level 3 with 250000
                // becomes 250 in k with one decimal.
                if (in_start_unit == 0 || powprecision_no == 0)
                {
                    if (data < 10)
                    {
                        dis_str = ToStringTruncate(data, 3);
                    }
                    else if (data < 100)
                    {
                        dis_str = ToStringTruncate(data, 2);
                    }
                    else if (data < 1000)
                    {
                        dis_str = ToStringTruncate(data, 1);
                    }
                    else
                    {
                        dis_str = ToStringTruncate(data, 1);
                    }
                }
                else
                {
                    // In the starting unit, a level's place in its group of three sets the
                    // decimals. The last level of a group (3, 6, 9) shows none and the middle (2,
                    // 5, 8) shows one. The first (1, 4, 7) shows two below 100 and one above.
                    switch (powprecision_no)
                    {

                        case 3:
                        case 6:
                        case 9:
                            dis_str = ToStringTruncate(data, 0);
                            break;
                        case 2:
                        case 5:
                        case 8:
                            dis_str = ToStringTruncate(data, 1);
                            break;
                        case 1:
                        case 4:
                        case 7:
                            if (data < 100f)
                            {
                                dis_str = ToStringTruncate(data, 2);
                            }
                            else
                            {
                                dis_str = ToStringTruncate(data, 1);
                            }
                            break;
                        default:
                            dis_str = ToStringTruncate(data, 1);
                            break;
                    }  // Switch
                }
                // Only the prefix letter is added here. PowerDataToStr appends W, VAR or VA.
                switch (intunit)
                {
                    case UNIT_mW:
                        str_unit = "m";
                        break;
                    case UNIT_KW:
                        str_unit = "k";
                        break;
                    case UNIT_LMW:
                        str_unit = "M";
                        break;
                    case UNIT_GW:
                        str_unit = "G";
                        break;
                    default:
                        str_unit = "";
                        break;
                }
                dis_str = dis_str + str_unit;
                if (sign != 0)
                {
                    dis_str = "-" + dis_str;
                }

            }
        }
        #endregion

        /// <summary>
        /// Formats a value by parameter type without precision levels. Voltage, current, W and
        /// energy go to the magnitude-only Tran helpers, and the other types get fixed decimals.
        /// Codes without a case, VAR and VA among them, return an empty string.
        /// </summary>
        public static string TestDataToString(byte datatype, float data)
        {
            switch (datatype)
            {
                case PARA_TYPE_VOLTAGE:
                    return TranVstring(data);
                case PARA_TYPE_CURRENT:
                    return TranAstring(data);
                case PARA_TYPE_PERCENT:
                    return ToStringTruncate(data, 1);
                case PARA_TYPE_FACTOR:
                    return ToStringTruncate(data, 2);
                case PARA_TYPE_PHASE:
                    // Angles of 360 or more are shown as 360. Smaller angles, including negative
                    // ones, get 0 decimals.
                    if (data < 360f)
                    {
                        return ToStringTruncate(data, 0);
                    }
                    else
                    {
                        return "360";
                    }
                case PARA_TYPE_PF:
                    return ToStringTruncate(data, 3);
                case PARA_TYPE_FREQ:
                    return ToStringTruncate(data, 2);
                case PARA_TYPE_W:
                    return TranWstring(data);
                case PARA_TYPE_WH:
                    return TranWHstring(data);
                case PARA_TYPE_CUR_TIME:
                    // The value is scaled by 20/256 and shown with one decimal. For example, 128
                    // gives 10.0.
                    return (data * 20 / 256).ToString("0.0");
                default:
                    return string.Empty;
            }
        }

        public static string TranVstring(float data)
        {
            byte intunit = UNIT_V;
            byte signal = 0;
            string strunit = "", disp_str;
            float newdata = data;
            if (newdata < 0)
            {
                signal = 1;
                newdata = System.Math.Abs(newdata);
            }
            // The prefix depends on magnitude alone: none below 1000, then k, M and G for each
            // further factor of 1000. From 10^12 up the fixed overflow text is returned without a
            // sign.
            if (newdata < 1000f)
            {
                intunit = UNIT_V;
            }
            else if (newdata < 1000000f)
            {
                intunit = UNIT_KV;
                strunit = "k";
                newdata = newdata / 1000f;
            }

            else if (newdata < 1000000000f)
            {
                intunit = UNIT_MV;
                strunit = "M";
                newdata = newdata / 1000000.0f;
            }
            else if (newdata < 1000000000000f)
            {
                intunit = UNIT_GV;
                strunit = "G";
                newdata = newdata / 1000000000.0f;
            }
            else
            {
                return "OL G";
            }
            // Decimals shrink as the value grows: 2 below 10, 1 below 100, 0 below 1000. For
            // example, 23456 becomes 23.456 k with one decimal, and -5.5 becomes -5.5 with two
            // decimals.
            if (newdata < 10)
            {
                if (intunit == UNIT_V)
                {
                    disp_str = ToStringTruncate(newdata, 2);
                }
                else
                {
                    disp_str = ToStringTruncate(newdata, 2);
                }
            }
            else if (newdata < 100f)
            {
                disp_str = ToStringTruncate(newdata, 1);
            }
            else if (newdata < 1000)
            {
                disp_str = ToStringTruncate(newdata, 0);
            }
            else
            {
                disp_str = "";
            }
            if (signal == 0)
            {
                return disp_str + strunit;
            }
            return "-" + disp_str + strunit;
        }

        public static string TranAstring(float data)
        {
            byte intunit = UNIT_mA, sign = 0;
            string unitstr = "", dis_str;
            float newdata = data;
            if (newdata < 0f)
            {
                sign = 1;
                newdata = System.Math.Abs(newdata);
            }
            // The input is in mA. Below 1000 it keeps the m prefix, below 10^6 it is divided into
            // A with no prefix, and below 10^9 it is divided into kA. From 10^9 up a lower-case
            // overflow text is returned.
            if (newdata < 1000f)
            {
                intunit = UNIT_mA;
                unitstr = "m";
            }
            else if (newdata < 1000000f)
            {
                intunit = UNIT_A;
                newdata = newdata / 1000f;
            }
            else if (newdata < 1000000000)
            {
                intunit = UNIT_KA;
                unitstr = "k";
                newdata = newdata / 1000000.0f;
            }
            else
            {
                return "OL k";
            }
            // Below 10, mA shows one decimal while A and kA show two. For example, 5000 becomes 5
            // A with two decimals, and 5 stays 5 mA with one.
            if (newdata < 10f)
            {
                if (intunit == UNIT_mA)
                {
                    dis_str = ToStringTruncate(newdata, 1);
                }
                else
                {
                    dis_str = ToStringTruncate(newdata, 2);
                }
            }
            else if (newdata < 100f)
            {
                dis_str = ToStringTruncate(newdata, 1);
            }
            else if (newdata < 1000f)
            {
                dis_str = ToStringTruncate(newdata, 0);
            }
            else
            {
                dis_str = "";
            }
            if (sign == 0)
            {
                return dis_str + unitstr;
            }
            return "-" + dis_str + unitstr;
        }

        public static string TranWstring(float data)
        {
            byte intunit = UNIT_W;
            byte sign = 0;
            string unitstr = "";
            string dis_str;
            float newdata = data;
            if (newdata < 0f)
            {
                sign = 1;
                newdata = System.Math.Abs(newdata);
            }
            // Values below 1000 are left unscaled with no prefix. Larger values step up by 1000 to
            // k, M and G, and from 10^12 the overflow text is returned.
            if (newdata < 1000f)
            {
            }
            else if (newdata < 1000000f)
            {
                intunit = UNIT_KW;
                unitstr = "k";
                newdata = newdata / 1000f;
            }
            else if (newdata < 1000000000)
            {
                intunit = UNIT_LMW;
                unitstr = "M";
                newdata = newdata / 1000000.0f;
            }
            else if (newdata < 1000000000000)
            {
                intunit = UNIT_GW;
                unitstr = "G";
                newdata = newdata / 1000000000.0f;
            }
            else
            {
                return "OL G";
            }
            // Power keeps one more decimal than TranVstring at each magnitude: 3 below 10, 2 below
            // 100, 1 below 1000. For example, 1500 becomes 1.5 k with three decimals.
            if (newdata < 10f)
            {
                dis_str = ToStringTruncate(newdata, 3);
            }
            else if (newdata < 100f)
            {
                dis_str = ToStringTruncate(newdata, 2);
            }
            else if (newdata < 1000f)
            {
                dis_str = ToStringTruncate(newdata, 1);
            }
            else
            {
                dis_str = "";
            }
            if (sign == 0)
            {
                return dis_str + unitstr;
            }
            return "-" + dis_str + unitstr;
        }

        public static string TranWHstring(float data)
        {
            byte intunit = UNIT_W, sign = 0;
            string unitstr = "", dis_str;
            float newdata = data;
            if (newdata < 0f)
            {
                sign = 1;
                newdata = System.Math.Abs(newdata);
            }
            // The thresholds are ten times those of TranWstring. Values stay unscaled below 10000,
            // are shown in k below 10^7 and in M below 10^11, and are marked with an M overflow
            // text above that. For example, 25000 becomes 25 k.
            if (newdata < 10000f)
            {
            }
            else if (newdata < 10000000)
            {
                intunit = UNIT_KW;
                unitstr = "k";
                newdata = newdata / 1000f;
            }
            else if (newdata < 100000000000)
            {
                intunit = UNIT_LMW;
                unitstr = "M";
                newdata = newdata / 1000000.0f;
            }
            else
            {
                return "OL M";
            }
            // Decimals: 3 below 100, 2 below 1000, 1 below 10000, so up to four integer digits are
            // shown. For example, 9999 unscaled gets one decimal, and 25 k gets three.
            if (newdata < 100f)
            {
                dis_str = ToStringTruncate(newdata, 3);
            }
            else if (newdata < 1000f)
            {
                dis_str = ToStringTruncate(newdata, 2);
            }
            else if (newdata < 10000f)
            {
                dis_str = ToStringTruncate(newdata, 1);
            }
            else
            {
                dis_str = "";
            }
            if (sign == 0)
            {
                return dis_str + unitstr;
            }
            return "-" + dis_str + unitstr;
        }

        //报警参数类型
        public static byte GetAlarmParaType(byte para_no)
        {
            byte result;
            // Alarm parameter numbers map by range: 0 to 3 percent, 4 to 6 factor, 7 VA, 8 VAR, 9
            // W, 10 to 12 percent, 13 factor, 14 frequency, 15 and 16 percent, 17 to 20 factor, 21
            // current, and 22 or more voltage.
            if (para_no < 4) result = PARA_TYPE_PERCENT;
            else if (para_no < 7) result = PARA_TYPE_FACTOR;
            else if (para_no < 8) result = PARA_TYPE_VA;
            else if (para_no < 9) result = PARA_TYPE_VAR;
            else if (para_no < 10) result = PARA_TYPE_W;
            else if (para_no < 13) result = PARA_TYPE_PERCENT;
            else if (para_no < 14) result = PARA_TYPE_FACTOR;
            else if (para_no < 15) result = PARA_TYPE_FREQ;
            else if (para_no < 17) result = PARA_TYPE_PERCENT;
            else if (para_no < 21) result = PARA_TYPE_FACTOR;
            else if (para_no < 22) result = PARA_TYPE_CURRENT;
            else result = PARA_TYPE_VOLTAGE;
            return result;

        }

        /// <summary>
        /// 获取功率最大显示范围
        /// </summary>
        /// <param name="aprecision_ptr"></param>
        /// <param name="v_precision"></param>
        /// <returns></returns>
        public static byte[] CalRecPowerDisPrecision(byte[] aprecision_ptr, byte[] v_precision)
        {
            byte i, maxprecision;
            // Returns a new array and leaves the static pow_precision untouched. Both input arrays
            // must hold at least three entries.
            byte[] pow_recprecision = new byte[4];

            // Unlike CalPowerDisPrecision, the offset comes from each phase's current level rather
            // than its clamp model. Current level 0 gives the voltage level minus 1, floored at 0.
            // Otherwise the result is voltage plus current minus 1. For example, v=3 and a=2 give
            // 4; v=1 and a=0 give 0.
            for (i = 0; i <= 2; i++)
            {
                if (aprecision_ptr[i] < 1)
                {
                    if (v_precision[i] < 2)
                    {
                        pow_recprecision[i] = 0;
                    }
                    else
                    {
                        pow_recprecision[i] = (byte)(v_precision[i] - 1);
                    }
                }
                else
                {
                    pow_recprecision[i] = (byte)(v_precision[i] + aprecision_ptr[i] - 1);
                }
            }

            maxprecision = 0;
            for (i = 0; i <= 2; i++)
            {
                if (pow_recprecision[i] > maxprecision)
                {
                    maxprecision = pow_recprecision[i];
                }
            }
            // Entry 3 is the largest of the three phase results, as in CalPowerDisPrecision. For
            // example, 4, 2, 5 give 5.
            pow_recprecision[3] = maxprecision;

            return pow_recprecision;
        }
    }
}
