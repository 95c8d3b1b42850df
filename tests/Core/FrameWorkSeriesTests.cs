/*
 * FrameWorkSeries sums the work added within a frame until EndFrame closes that frame with its own
 * frame time.
 */
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class FrameWorkSeriesTests
{
    [Fact]
    public void SumsWorkPerFrameAndReportsTheLongestFrameByFrameTime()
    {
        var series = new FrameWorkSeries();
        series.Add(1); series.Add(2);
        series.EndFrame(10);
        series.Add(5);
        series.EndFrame(30);
        series.EndFrame(20);
        // The three frames hold work of 3, 5 and 0, with frame times of 10, 30 and 20. The empty
        // frame still counts toward the average of 8 / 3.
        Assert.Equal((3, 2, 5.0), (series.Calls, series.PeakCalls, series.PeakMs));
        // The 30 ms frame is the longest by frame time, so its 5 of work and its single call are
        // reported.
        Assert.Equal((5.0, 1), (series.WorkOnLongestFrameMs, series.CallsOnLongestFrame));
        Assert.Equal(8 / 3.0, series.AverageMs, 6);
    }

    [Fact]
    public void P95IsTheNearestRank()
    {
        var series = new FrameWorkSeries();
        for (int i = 1; i <= 20; i++) { series.Add(21 - i); series.EndFrame(1); }
        // The frames hold work from 20 down to 1. The nearest rank is ceil(0.95 × 20) = 19, and
        // the 19th sorted value is 19.
        Assert.Equal(19, series.P95Ms());
    }
}
