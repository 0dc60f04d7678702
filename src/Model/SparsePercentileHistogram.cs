/*
 * Estimates percentiles of a stream of doubles without keeping the samples. AddValue counts each
 * finite value into a fixed-width bucket keyed by floor(value / resolution), and GetPercentile
 * walks the buckets in key order until the running count reaches the requested rank. It returns
 * that bucket's midpoint, clamped to the smallest and largest values seen. Only occupied buckets
 * are stored, so memory grows with the number of distinct buckets and not with the sample count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Power_Quality_Analyser.Model
{
    public class SparsePercentileHistogram
    {
        private readonly double _resolution; // 精度可调整
        private readonly Dictionary<long, long> _buckets;
        private long _totalCount;
        private double _actualMax;
        private double _actualMin;

        public SparsePercentileHistogram(double resolution = 0.01)
        {
            _resolution = resolution;
            _buckets = new Dictionary<long, long>();
            _totalCount = 0;
            _actualMax = double.MinValue;
            _actualMin = double.MaxValue;
        }

        public void AddValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return;

            // 更新实际的最大值和最小值
            if (value > _actualMax)
                _actualMax = value;
            if (value < _actualMin)
                _actualMin = value;

            // Math.Floor keeps negative values in the right bucket: with resolution 0.01, -0.005
            // gives key -1 (range -0.01 to 0), where a plain cast would give 0.
            long key = (long)Math.Floor(value / _resolution);
            if (_buckets.TryGetValue(key, out long count))
            {
                _buckets[key] = count + 1;
            }
            else
            {
                _buckets[key] = 1;
            }
            _totalCount++;
        }

        /// <summary>
        /// An empty histogram gives 0. The rank is (long)(count × percentile / 100): 10 values at
        /// percentile 95 give 9, so the first bucket whose running count reaches 9 is chosen, and
        /// percentile 0 picks the lowest bucket. The buckets are sorted again on every call.
        /// </summary>
        public double GetPercentile(double percentile)
        {
            if (_totalCount == 0)
                return 0;

            // 计算目标位置（向下取整）
            long targetIndex = (long)(_totalCount * (percentile / 100.0));
            long accumulated = 0;

            // 按区间键值排序（确保从小到大）
            var sortedBuckets = _buckets.OrderBy(b => b.Key).ToList();

            double result = 0;
            bool isFound = false;

            // 遍历找到目标百分位所在的区间
            foreach (var bucket in sortedBuckets)
            {
                accumulated += bucket.Value;
                if (accumulated >= targetIndex)
                {
                    // 使用区间中点作为估计值
                    result = bucket.Key * _resolution + (_resolution / 2);
                    isFound = true;
                    break;
                }
            }

            // 如果没找到（理论上不应该发生），返回最后一个区间的中点
            if (!isFound)
            {
                result = sortedBuckets.Last().Key * _resolution + (_resolution / 2);
            }

            // 确保返回的值在数据的实际范围内
            if (result > _actualMax)
                result = _actualMax;
            if (result < _actualMin)
                result = _actualMin;

            return result;
        }
    }
}
