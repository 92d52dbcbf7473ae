/*
 * Checks the trial's length by loading it again and again from one temporary folder, each time
 * with a clock moved to a later day.
 */
using VideoPhonePeer.Services;

namespace VideoPhonePeer.Tests;

public class TrialTests
{
    [Fact]
    public void The_trial_lasts_seven_days_counting_the_first_and_is_over_after()
    {
        var folder = Directory.CreateTempSubdirectory("vpp-trial-").FullName;
        var today = new DateTime(2026, 3, 1, 22, 0, 0);
        TrialPeriod.Load(folder, () => today).Start();

        // On(n) sets the clock n−1 days after the start, so On(1) is the starting day itself; the
        // start date has to carry over between separate loads of the same folder.
        TrialPeriod On(int day) => TrialPeriod.Load(folder, () => today.AddDays(day - 1));
        Assert.Equal(7, On(1).DaysLeft);
        Assert.Equal(1, On(7).DaysLeft);
        Assert.False(On(7).Over);
        Assert.True(On(8).Over);

        // Starting it again later does not give the week back.
        On(8).Start();
        Assert.True(On(8).Over);
        Directory.Delete(folder, recursive: true);
    }
}
