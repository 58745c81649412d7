using System;
using Godot;

namespace WorldOfDalnozoCraft.Systems;

/// <summary>
/// Daily login streak per character, persisted to user://login_streak.cfg via ConfigFile (one
/// section per character name). Days are local calendar days, as DailyQuests counts them.
/// </summary>
public static class StreakTracker
{
    private const string SavePath = "user://login_streak.cfg";

    /// <summary>Every 7th streak day is a milestone: the day the XP bonus reaches its cap of 7
    /// days, and every full week after it.</summary>
    public const int MilestoneEvery = 7;

    /// <summary>The streak after a login. IsNewDay is true only for the first login of a day;
    /// Milestone only on a new day whose streak is a multiple of <see cref="MilestoneEvery"/>.</summary>
    public readonly record struct LoginStreak(int Streak, int Best, bool IsNewDay, bool Milestone);

    /// <summary>
    /// Records a login for <paramref name="characterName"/> on <paramref name="today"/> (default:
    /// now). The same day again keeps the streak; the next day adds one; a missed day (or a clock
    /// set back) starts again at 1.
    /// </summary>
    public static LoginStreak RecordLogin(string characterName, DateTime? today = null)
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file is a first login for everyone; other characters' sections
        // are kept because the whole file is loaded before it is written back.
        cfg.Load(SavePath);
        int day = DateOnly.FromDateTime(today ?? DateTime.Now).DayNumber;
        int lastDay = (int)cfg.GetValue(characterName, "last_day", -1);
        int streak = (int)cfg.GetValue(characterName, "streak", 0);
        int best = (int)cfg.GetValue(characterName, "best", 0);
        if (day == lastDay)
            return new LoginStreak(streak, best, false, false);

        streak = day == lastDay + 1 ? streak + 1 : 1;
        best = Math.Max(best, streak);
        cfg.SetValue(characterName, "last_day", day);
        cfg.SetValue(characterName, "streak", streak);
        cfg.SetValue(characterName, "best", best);
        cfg.Save(SavePath);
        return new LoginStreak(streak, best, true, streak % MilestoneEvery == 0);
    }
}
