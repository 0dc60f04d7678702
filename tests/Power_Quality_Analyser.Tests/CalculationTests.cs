/*
 * Checks that ToStringTruncate keeps 0.57 intact at two decimals despite the floating-point error
 * from scaling it.
 */
using Xunit;

namespace Power_Quality_Analyser.Tests
{
    public class CalculationTests
    {
        [Fact]
        public void TruncateKeepsTheLastDigitOfAnExactDecimal()
        {
            // 0.57 * 100 is 56.99999999999999 in double arithmetic.
            Assert.Equal("0.57", 0.57.ToStringTruncate(2));
        }
    }
}
