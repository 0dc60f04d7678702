/*
 * Carries the limit values and voltage-level choices that the wizard's standard-values step
 * returns, grouped by measurement: voltage deviation, frequency, unbalance, harmonic voltage,
 * harmonic current and flicker. Each property starts with a default, and ToString renders the
 * whole set as a sectioned, numbered text block.
 */
using System;
using System.Text;

namespace Power_Quality_Analyser.Model
{
    public class StandardValues
    {
        /// <summary>
        /// ToString treats 0 as the maximum value and every other number as the 95% value.
        /// </summary>
        public int CompareMode { get; set; } = 1;                 //与国标比较取值，0：最大值；1：95%值

        public string DevVoltageClass { get; set; } = "三相20kV及以下";    // 电压偏差 - 供电电压等级
        public double DevNominalVoltage { get; set; } = 20.0;             // 电压偏差 - 标称电压 (kV)

        public string HvVoltageLevel { get; set; } = "10";    // 电压谐波 - 供电电压等级

        public string HcVoltageLevel { get; set; } = "10";    // 谐波电流 - 供电电压等级
        public Double HcCapacity { get; set; } = 100;                 // 谐波电流 - 基准容量 (MVA)

        public string FlickerVoltageLevel { get; set; } = "≤110kV";       // 闪变 - 供电电压等级

        public double VoltageDeviationUpperStandard { get; set; } = 7.0;   // 电压偏差国标上限值
        public double VoltageDeviationLowerStandard { get; set; } = -7.0;  // 电压偏差国标下限值

        public double FrequencyStandard { get; set; } = 0.2;              // 频率偏差国标值
        public double NominalFrequency { get; set; } = 50;                // 标称频率

        public double VoltageUnbalanceStandard1 { get; set; } = 2.0;      // A1级三相电压不平衡度
        public double VoltageUnbalanceStandard2 { get; set; } = 5.0;      // 每30分钟内超出限值1的累计时间限值(分钟)
        public double VoltageUnbalanceStandard3 { get; set; } = 72.0;          // 每日超出限值1的累计时间限值(分钟)

        public double THDStandard { get; set; } = 4.0;                    // 电压总谐波畸变率
        public double OddHarmonicStandard { get; set; } = 3.2;            // 奇次谐波含有率
        public double EvenHarmonicStandard { get; set; } = 1.6;           // 偶次谐波含有率
        /// <summary>
        /// Index i holds the limit for harmonic order i + 2, so the 24 slots cover orders 2 through
        /// 25; all slots are zero until filled.
        /// </summary>
        public double[] HarmonicCurrentStandards { get; set; } = new double[24]; // 2-25次电流谐波国标值

        public double FlickerStandard { get; set; } = 1.0;                // 闪变国标值

        /// <summary>
        /// Builds one line per setting under bracketed section headers; the returned text ends with
        /// a newline after the last line.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine("[全局设置] 与国标比较取值: " + (CompareMode == 0 ? "最大值" : "95%值"));
            sb.AppendLine($"[电压偏差] 等级: {DevVoltageClass}, 标称电压: {DevNominalVoltage}kV");
            sb.AppendLine($"1. 电压偏差国标上限值: {VoltageDeviationUpperStandard}");
            sb.AppendLine($"2. 电压偏差国标下限值: {VoltageDeviationLowerStandard}");

            sb.AppendLine("[频率国标值]");
            sb.AppendLine($"3a. 标称频率: {NominalFrequency} Hz");
            sb.AppendLine($"3b. 频率偏差国标值: {FrequencyStandard}");

            sb.AppendLine("[三相电压不平衡度国标值]");
            sb.AppendLine($"4. 三相电压不平衡度国标值1: {VoltageUnbalanceStandard1}");
            sb.AppendLine($"5. 三相电压不平衡度国标值2: {VoltageUnbalanceStandard2}");
            sb.AppendLine($"6. 三相电压不平衡度国标值3: {VoltageUnbalanceStandard3}");

            // HvVoltageLevel and HcVoltageLevel are printed with kV appended, whereas
            // FlickerVoltageLevel is printed as stored, since its default already carries its own
            // unit.
            sb.AppendLine($"[谐波电压] 电压等级: " + $"{HvVoltageLevel}kV");
            sb.AppendLine($"7. 电压总谐波畸变率国标值: {THDStandard}");
            sb.AppendLine($"8. 奇次谐波电压含有率国标值: {OddHarmonicStandard}");
            sb.AppendLine($"9. 偶次谐波电压含有率国标值: {EvenHarmonicStandard}");

            sb.AppendLine($"[谐波电流] 电压等级: {HcVoltageLevel}kV, 基准容量: {HcCapacity}MVA");
            // A null array prints no harmonic-current lines. Otherwise each entry prints its
            // order, so index 0 shows as order 2 and index 23 as order 25.
            if (HarmonicCurrentStandards != null)
            {
                for (int i = 0; i < HarmonicCurrentStandards.Length; i++)
                {
                    sb.AppendLine($"10-33: {i + 2}次电流谐波国标值 = {HarmonicCurrentStandards[i]}");
                }
            }

            sb.AppendLine("[闪变] 电压等级: " + $"{FlickerVoltageLevel}");
            sb.AppendLine($"34. 闪变国标值: {FlickerStandard}");

            return sb.ToString();
        }
    }
}
