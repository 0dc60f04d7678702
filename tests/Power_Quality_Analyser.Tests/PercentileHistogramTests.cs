using Power_Quality_Analyser.Model;
using Xunit;

namespace Power_Quality_Analyser.Tests
{
    // The report's 95% values (and the 5% lower deviation) come from GetPercentile.
    public class PercentileHistogramTests
    {
        private static SparsePercentileHistogram Fill(params double[] values)
        {
            var histogram = new SparsePercentileHistogram(1);
            foreach (var v in values) histogram.AddValue(v);
            return histogram;
        }

        [Fact]
        public void PercentileIsMidpointOfBucketWhereSortedCountReachesRank()
        {
            // 20 values, added largest bucket first: rank 19 for 95%, rank 1 for 5%.
            var values = new double[20];
            for (int i = 0; i < 18; i++) values[i] = 2.0;
            values[18] = 9.0;
            values[19] = -0.5; // a negative value falls in the bucket below zero, [-1, 0)
            var histogram = Fill(values);

            Assert.Equal(2.5, histogram.GetPercentile(95));
            Assert.Equal(-0.5, histogram.GetPercentile(5));
        }

        [Fact]
        public void MidpointOutsideTheDataIsClampedToRealMaxAndMin()
        {
            // Both values sit in bucket [2, 3), whose midpoint 2.5 lies outside them.
            Assert.Equal(2.2, Fill(2.0, 2.2).GetPercentile(95));
            Assert.Equal(2.7, Fill(2.7, 2.9).GetPercentile(5));
        }

        [Fact]
        public void HistogramWithoutCountableValuesGivesZero()
        {
            Assert.Equal(0, Fill().GetPercentile(95));
            Assert.Equal(0, Fill(double.NaN, double.PositiveInfinity, double.NegativeInfinity).GetPercentile(95));
        }
    }
}
