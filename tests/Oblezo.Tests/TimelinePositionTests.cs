using Oblezo.App.Converters;

namespace Oblezo.Tests;

public sealed class TimelinePositionTests
{
    /// <summary>The studio's start-position box: French comma, one decimal, minutes past 60 s.</summary>
    [Fact]
    public void Format_WritesSecondsTheFrenchWay_AndMinutesPastOneMinute()
    {
        Assert.Equal("2,0", TimelinePosition.Format(2));
        Assert.Equal("2,5", TimelinePosition.Format(2.5));
        Assert.Equal("1:30,0", TimelinePosition.Format(90));
        // Rounding to the tenth carries into the minutes instead of showing "60,0".
        Assert.Equal("1:00,0", TimelinePosition.Format(59.96));
    }
}
