using OxyPlot;
using OxyPlot.Axes;
using Power_Quality_Analyser.ViewModels;
using Xunit;

namespace Power_Quality_Analyser.Tests
{
    // The trend chart's x axis lists its own major ticks from ActualMinimum up to ActualMaximum.
    public class TrendAxisTests
    {
        [Fact]
        public void MajorTickAtMaximumIsKeptWhenRepeatedStepsDriftAboveIt()
        {
            // 0.1 + 0.1 + 0.1 is 0.30000000000000004, a hair above the 0.3 maximum.
            var axis = new FixedStartLinearAxis { Position = AxisPosition.Bottom, Minimum = 0, Maximum = 0.3, MajorStep = 0.1, MinorStep = 0.05 };
            var model = new PlotModel();
            model.Axes.Add(axis);
            SvgExporter.ExportToString(model, 400, 300, false);

            axis.GetTickValues(out var labels, out var ticks, out _);

            Assert.Equal(new[] { 0, 0.1, 0.2, 0.3 }, ticks);
            Assert.Equal(new[] { 0, 0.1, 0.2, 0.3 }, labels);
        }

        [Fact]
        public void MinorTickAtMaximumAfterLastMajorIsKeptWhenStepsDriftAboveIt()
        {
            // Majors 0 and 0.2; past the last major, 0.2 + 0.1 is 0.30000000000000004.
            var axis = new FixedStartLinearAxis { Position = AxisPosition.Bottom, Minimum = 0, Maximum = 0.3, MajorStep = 0.2, MinorStep = 0.1 };
            var model = new PlotModel();
            model.Axes.Add(axis);
            SvgExporter.ExportToString(model, 400, 300, false);

            axis.GetTickValues(out _, out _, out var minor);

            Assert.Equal(new[] { 0.1, 0.3 }, minor);
        }
    }
}
