/*
 * Replaces OxyPlot's default tick positions with ones counted from the axis's actual minimum. The
 * base class fills the three tick lists first; unless ForceStartAtMinimum is false, the major
 * ticks and labels are then rebuilt by stepping from ActualMinimum up to ActualMaximum. Minor
 * ticks are filled between consecutive majors and past the last major, or left empty when
 * IncludeMinorTicks is false or the minor step is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot.Axes;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// 自定義線性軸，確保刻度從軸的最小值開始（而不是顯示的最小值）
    /// 這對於柱狀圖特別有用，因為柱狀圖從 0 開始繪製，但默認情況下刻度可能從其他值開始
    /// </summary>
    public class FixedStartLinearAxis : LinearAxis
    {
        /// <summary>
        /// 是否強制刻度從軸的最小值開始
        /// </summary>
        public bool ForceStartAtMinimum { get; set; } = true;

        /// <summary>
        /// 是否包含次刻度
        /// </summary>
        public bool IncludeMinorTicks { get; set; } = true;

        /// <summary>
        /// 獲取刻度值，確保從最小值開始
        /// </summary>
        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
        {
            // 先调用基类方法获取默认刻度
            base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);

            if (!ForceStartAtMinimum)
                return;

            // 获取轴的实际范围
            double actualMin = this.ActualMinimum;
            double actualMax = this.ActualMaximum;
            // Absolute values keep both loops stepping upward even if the actual step is negative.
            double majorStep = Math.Abs(this.ActualMajorStep);
            double minorStep = Math.Abs(this.ActualMinorStep);

            // 计算从最小值开始的主刻度
            var newMajorTicks = new List<double>();
            var newMajorLabels = new List<double>();

            double current = actualMin;
            // Comparing rounded values still admits a tick that drifts a hair past the maximum.
            // With min 0, max 10 and step 3 this yields 0, 3, 6, 9.
            while (Math.Round(current, 10) <= Math.Round(actualMax, 10))
            {
                // Rounding to 10 decimals drops float drift from repeated addition, e.g.
                // 0.1+0.1+0.1 gives 0.30000000000000004 but is tested and stored as 0.3.
                double rounded = Math.Round(current, 10);
                newMajorTicks.Add(rounded);
                newMajorLabels.Add(rounded);
                current += majorStep;
            }

            // 确保最后一个刻度不超出最大值
            if (newMajorTicks.Count > 0 && newMajorTicks.Last() > actualMax)
            {
                // The rounded test can leave the last tick above actualMax by rounding error, so
                // it is pinned to actualMax, keeping every tick and its label inside the range.
                newMajorTicks[newMajorTicks.Count - 1] = actualMax;
                newMajorLabels[newMajorLabels.Count - 1] = actualMax;
            }

            majorTickValues = newMajorTicks;
            majorLabelValues = newMajorLabels;

            // 计算从最小值开始的次刻度
            if (IncludeMinorTicks && minorStep > 0)
            {
                var newMinorTicks = new List<double>();

                // 次刻度应该在主刻度之间
                for (int i = 0; i < newMajorTicks.Count - 1; i++)
                {
                    double majorStart = newMajorTicks[i];
                    double majorEnd = newMajorTicks[i + 1];

                    // 在主刻度之间添加次刻度
                    double minorTick = majorStart + minorStep;
                    while (minorTick < majorEnd)
                    {
                        // 确保次刻度不与主刻度重叠
                        if (Math.Abs(minorTick - majorStart) > minorStep * 0.1 &&
                            Math.Abs(minorTick - majorEnd) > minorStep * 0.1)
                        {
                            newMinorTicks.Add(Math.Round(minorTick, 10));
                        }
                        minorTick += minorStep;
                    }
                }

                // 如果最后一个主刻度离轴的最大值还有空间，添加更多次刻度
                double lastMajorTick = newMajorTicks.Last();
                // Continues past the last major up to the maximum, so with max 10 above it adds
                // 10.
                double nextMinorTick = lastMajorTick + minorStep;
                while (Math.Round(nextMinorTick, 10) <= Math.Round(actualMax, 10))
                {
                    if (Math.Abs(nextMinorTick - lastMajorTick) > minorStep * 0.1)
                    {
                        newMinorTicks.Add(Math.Round(nextMinorTick, 10));
                    }
                    nextMinorTick += minorStep;
                }

                minorTickValues = newMinorTicks;
            }
            else
            {
                minorTickValues = new List<double>();
            }
        }
    }
}
