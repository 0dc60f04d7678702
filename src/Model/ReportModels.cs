/*
 * Holds the data for a power-quality report. MetricCalculationBuffer collects a running sum, a
 * count and a percentile histogram for one metric. Separate result classes hold the values for
 * each quantity: voltage deviation and harmonics keep one set per phase A, B and C, while
 * frequency, unbalance and flicker keep a single set. ReportBasicInfo holds the report header and
 * turns it into text. Every Max starts at double.MinValue and every Min at double.MaxValue, so the
 * first sample compared against them replaces them. Other numbers start at zero and the conclusion
 * strings start as null.
 */
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Model
{
    // 用于支持百分位计算的统计类
    public class MetricCalculationBuffer
    {
        public double Sum { get; set; } = 0;
        public int Count { get; set; } = 0;
        public SparsePercentileHistogram Histogram { get; set; }

        /// <summary>
        /// The resolution, 0.1 unless one is given, is passed straight to the histogram. Sum and
        /// Count start at zero, so for a buffer that saw no samples Sum / Count is 0.0 / 0, which
        /// gives NaN in double arithmetic.
        /// </summary>
        public MetricCalculationBuffer(double resolution = 0.1)
        {
            Histogram = new SparsePercentileHistogram(resolution);
        }
    }

    // 电压偏差数据项
    public class VoltageDeviationDataItem
    {
        /// <summary>
        /// Each phase keeps its own Max and Min. A phase that gets no samples still shows
        /// double.MinValue and double.MaxValue here rather than zero.
        /// </summary>
        public double MaxA { get; set; } = double.MinValue;
        public double MinA { get; set; } = double.MaxValue;
        public double AvgA { get; set; }
        /// <summary>
        /// The upper and lower 95th-percentile values, like the averages, stay 0 until something
        /// sets them.
        /// </summary>
        public double Upper95PercentileA { get; set; }
        public double Lower95PercentileA { get; set; }
        public string ConclusionA { get; set; }
        public double MaxB { get; set; } = double.MinValue;
        public double MinB { get; set; } = double.MaxValue;
        public double AvgB { get; set; }
        public double Upper95PercentileB { get; set; }
        public double Lower95PercentileB { get; set; }
        public string ConclusionB { get; set; }
        public double MaxC { get; set; } = double.MinValue;
        public double MinC { get; set; } = double.MaxValue;
        public double AvgC { get; set; }
        public double Upper95PercentileC { get; set; }
        public double Lower95PercentileC { get; set; }
        public string ConclusionC { get; set; }
        /// <summary>
        /// A single Standard limit applies to all three phases, and StandardDescription holds its
        /// text.
        /// </summary>
        public double Standard { get; set; }
        public string StandardDescription { get; set; }
    }

    // 频率偏差数据项
    public class FrequencyDeviationDataItem
    {
        /// <summary>
        /// This item has both an upper and lower percentile pair and a separate Percent95 value,
        /// and all three start at 0.
        /// </summary>
        public double Max { get; set; } = double.MinValue;
        public double Min { get; set; } = double.MaxValue;
        public double Avg { get; set; }
        public double Upper95Percentile { get; set; }
        public double Lower95Percentile { get; set; }
        public string Conclusion { get; set; }
        public double Standard { get; set; }
        public double Percent95 { get; set; } // 95%数值
    }

    // 电压不平衡度数据项
    public class VoltageUnbalanceDataItem
    {
        public double Max { get; set; } = double.MinValue;
        /// <summary>
        /// Like Max, Min starts from the opposite extreme, so the first sample sets it.
        /// </summary>
        public double Min { get; set; } = double.MaxValue;
        public double Avg { get; set; }
        public double Percent95 { get; set; } // 95%概率不超标的数值
        public string Conclusion { get; set; }
        public double Standard { get; set; }
    }

    // 谐波电压数据项
    public class HarmonicVoltageDataItem
    {
        /// <summary>
        /// Unlike the voltage deviation item, each phase here keeps a single Percent95 value
        /// instead of an upper and lower pair.
        /// </summary>
        public double MaxA { get; set; } = double.MinValue;
        public double MinA { get; set; } = double.MaxValue;
        public double AvgA { get; set; }
        public double Percent95A { get; set; } // 95%概率不超标数值
        public string ConclusionA { get; set; }

        public double MaxB { get; set; } = double.MinValue;
        public double MinB { get; set; } = double.MaxValue;
        public double AvgB { get; set; }
        public double Percent95B { get; set; } // 95%概率不超标数值
        public string ConclusionB { get; set; }

        public double MaxC { get; set; } = double.MinValue;
        public double MinC { get; set; } = double.MaxValue;
        public double AvgC { get; set; }
        public double Percent95C { get; set; } // 95%概率不超标数值
        public string ConclusionC { get; set; }

        public double Standard { get; set; }
    }

    // 谐波电流数据项
    public class HarmonicCurrentDataItem
    {
        /// <summary>
        /// This has the same per-phase layout as the harmonic voltage item, with one Standard limit
        /// shared by phases A, B and C.
        /// </summary>
        public double MaxA { get; set; } = double.MinValue;
        public double MinA { get; set; } = double.MaxValue;
        public double AvgA { get; set; }
        public double Percent95A { get; set; } // 95%概率不超标数值
        public string ConclusionA { get; set; }

        public double MaxB { get; set; } = double.MinValue;
        public double MinB { get; set; } = double.MaxValue;
        public double AvgB { get; set; }
        public double Percent95B { get; set; } // 95%概率不超标数值
        public string ConclusionB { get; set; }

        public double MaxC { get; set; } = double.MinValue;
        public double MinC { get; set; } = double.MaxValue;
        public double AvgC { get; set; }
        public double Percent95C { get; set; } // 95%概率不超标数值
        public string ConclusionC { get; set; }

        public double Standard { get; set; }
    }

    // 闪变数据项
    public class FlickerDataItem
    {
        /// <summary>
        /// Flicker is held as one channel, laid out like the unbalance item.
        /// </summary>
        public double Max { get; set; } = double.MinValue;
        public double Min { get; set; } = double.MaxValue;
        public double Avg { get; set; }
        public double Percent95 { get; set; } // 95%概率不超标数值
        public string Conclusion { get; set; }
        public double Standard { get; set; }
    }

    // 报告基本信息
    public class ReportBasicInfo
    {
        /// <summary>
        /// Most header fields start as an empty string. PTValue, CTValue and NominalVoltage start
        /// as null, which string interpolation prints as nothing.
        /// </summary>
        public string MonitoringLocation { get; set; } = "";
        public string MonitoringTime { get; set; } = "";
        public string MonitoringLine { get; set; } = "";
        public string VoltageLevel { get; set; } = "";
        public string PTValue { get; set; }
        public string CTValue { get; set; }
        public string NominalVoltage { get; set; }
        public string BaseShortCircuitCapacity { get; set; } = "";
        public string MinShortCircuitCapacity { get; set; } = "";
        public string UserAgreementCapacity { get; set; } = "";
        public string PowerSupplyCapacity { get; set; } = "";
        public string WorkingCondition { get; set; } = "";
        public string TestingUnit { get; set; } = "";

        public override string ToString()
        {
            // The lines are joined with \n, and NominalVoltage comes last with a " V" suffix even
            // though it is declared earlier. WorkingCondition is not part of this text, so setting
            // it does not change the output.
            return $"监测地点: {MonitoringLocation}\n监测时间: {MonitoringTime}\n监测线路: {MonitoringLine}\n电压等级: {VoltageLevel}\nPT 变比: {PTValue}\nCT 变比: {CTValue}\n基准短路容量: {BaseShortCircuitCapacity}\n最小短路容量: {MinShortCircuitCapacity}\n用户协议容量: {UserAgreementCapacity}\n供电容量: {PowerSupplyCapacity}\n检测单位: {TestingUnit}\n标称电压: {NominalVoltage} V";
        }
    }
}
