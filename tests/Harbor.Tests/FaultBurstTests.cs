using Harbor.Services;
using Xunit;

namespace Harbor.Tests;

public class FaultBurstTests
{
    [Fact]
    public void ThreeFaultsWithinTenSecondsStopTheSession()
    {
        var faults = new FaultBurst();
        Assert.False(faults.Record(0));
        Assert.False(faults.Record(4000));
        Assert.True(faults.Record(9000));
    }

    [Theory]
    [InlineData(10_001)] // the third fault comes after the ten-second window
    [InlineData(-1)]     // the clock went back
    public void ALongerGapOrAClockThatGoesBackStartsOver(long third)
    {
        var faults = new FaultBurst();
        faults.Record(0);
        faults.Record(4000);
        Assert.False(faults.Record(third));
        // The count started over at the third fault, so two more are needed inside its window.
        Assert.False(faults.Record(third + 1000));
        Assert.True(faults.Record(third + 2000));
    }
}
