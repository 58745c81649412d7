/*
 * Tests StreakTracker.RecordLogin through a Login helper that logs in a given number of days after
 * a fixed first day. Each test instance uses its own random hero name and points GODOT_USER_DIR at
 * a temp folder for this process, so streak files from different tests don't mix. The expected
 * LoginStreak values carry two counts and two flags, which the tests pin for same day, next day,
 * skipped day and seventh day logins.
 */
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.Tests;

/// <summary>The daily login streak kept under user:// (GODOT_USER_DIR points at a temp folder).
/// In the main scene's collection, as both set that process-wide variable.</summary>
[Collection("main scene")]
public class StreakTrackerTests
{
    private static readonly DateTime Day1 = new(2026, 7, 4, 9, 0, 0);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh name and streak.
    /// </summary>
    private readonly string _name = "hero-" + Guid.NewGuid().ToString("N");

    public StreakTrackerTests()
    {
        var dir = Path.Combine(Path.GetTempPath(), "wodc-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", dir);
    }

    /// <summary>
    /// A login at the given hour, dayOffset days after the first day.
    /// </summary>
    private StreakTracker.LoginStreak Login(int dayOffset, int hour = 9) =>
        StreakTracker.RecordLogin(_name, Day1.Date.AddDays(dayOffset).AddHours(hour));

    [Fact]
    public void FirstLoginStartsAtOne()
    {
        Assert.Equal(new StreakTracker.LoginStreak(1, 1, true, false), Login(0));
    }

    [Fact]
    public void SecondLoginSameDayKeepsStreakAndIsNotNewDay()
    {
        Login(0, 8);
        // Logins at 8 and 23 fall on the same day, so the second isn't a new day.
        Assert.Equal(new StreakTracker.LoginStreak(1, 1, false, false), Login(0, 23));
    }

    [Fact]
    public void NextDayAddsOne()
    {
        Login(0);
        Assert.Equal(new StreakTracker.LoginStreak(2, 2, true, false), Login(1));
    }

    [Fact]
    public void MissedDayStartsAgainButKeepsBest()
    {
        Login(0);
        Login(1);
        // Day 3 skips day 2, so the streak goes back to 1 while the best stays 2.
        Assert.Equal(new StreakTracker.LoginStreak(1, 2, true, false), Login(3));
    }

    [Fact]
    public void SeventhDayInARowIsAMilestone()
    {
        // Days 0 to 5 are no milestone; day 6 is the seventh in a row.
        for (int d = 0; d < 6; d++)
            Assert.False(Login(d).Milestone);
        Assert.Equal(new StreakTracker.LoginStreak(7, 7, true, true), Login(6));
    }
}
