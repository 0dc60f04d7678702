using OxyPlot;
using OxyPlot.Axes;
using Power_Quality_Analyser.ViewModels;
using Xunit;

namespace Power_Quality_Analyser.Tests
{
    // The trend chart's x axis lists its own major ticks from ActualMinimum up to ActualMaximum.
    public class TrendAxisTests
    {
        // An axis from 0 to 0.3, laid out by a render as the chart does.
        private static FixedStartLinearAxis RenderedAxis(double majorStep, double minorStep)
        {
            var axis = new FixedStartLinearAxis { Position = AxisPosition.Bottom, Minimum = 0, Maximum = 0.3, MajorStep = majorStep, MinorStep = minorStep };
            var model = new PlotModel();
            model.Axes.Add(axis);
            SvgExporter.ExportToString(model, 400, 300, false);
            return axis;
        }

        [Fact]
        public void MajorTickAtMaximumIsKeptWhenRepeatedStepsDriftAboveIt()
        {
            // 0.1 + 0.1 + 0.1 is 0.30000000000000004, a hair above the 0.3 maximum.
            RenderedAxis(0.1, 0.05).GetTickValues(out var labels, out var ticks, out _);

            Assert.Equal(new[] { 0, 0.1, 0.2, 0.3 }, ticks);
            Assert.Equal(new[] { 0, 0.1, 0.2, 0.3 }, labels);
        }

        [Fact]
        public void MinorTickAtMaximumAfterLastMajorIsKeptWhenStepsDriftAboveIt()
        {
            // Majors 0 and 0.2; past the last major, 0.2 + 0.1 is 0.30000000000000004.
            RenderedAxis(0.2, 0.1).GetTickValues(out _, out _, out var minor);

            Assert.Equal(new[] { 0.1, 0.3 }, minor);
        }
    }
}
