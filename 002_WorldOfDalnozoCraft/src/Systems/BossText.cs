namespace WorldOfDalnozoCraft.Systems;

/// <summary>Pure, headless-testable wording for the Stone Golem boss encounter: the telegraph
/// message, the guard/dodge outcome lines, and the defeat explanation.</summary>
public static class BossText
{
    /// <summary>
    /// A boss hit older than this no longer explains a defeat.
    /// </summary>
    private const double RecentSeconds = 8.0;

    public const string GuardHint = "Tip: press X (Guard) just before the red ring fills, or run out of the ring.";

    /// <summary>The attack-start callout: what's coming and what to do about it, with a bigger
    /// warning for the heavy attack.</summary>
    public static string Telegraph(string label, bool big) => big
        ? $"{label}! Run out of the big red ring, or press Guard just before it fills!"
        : $"{label} coming! Step out of the red ring.";

    /// <summary>
    /// First-person result of the telegraphed strike the player was inside.  Returns the message
    /// and whether the moment is a win.
    /// </summary>
    public static (string Message, bool Positive) Hit(string outcome, string label, double damage) => outcome switch
    {
        "dodged" => ($"Dodged the {label}!", true),
        "guarded" => ($"Guarded! The {label} only did {damage:F0} damage.", true),
        "hit" => ($"The {label} hit you for {damage:F0}.", false),
        _ => ($"The {(string.IsNullOrEmpty(label) ? "attack" : label)} is over.", false),
    };

    /// <summary>
    /// The "why did I lose?" line a defeat carries: how you were beaten and that it cost
    /// nothing.  Null when there was no killing blow from the boss, or the hit is too old.
    /// </summary>
    public static string DefeatExplanation(string label, string outcome, double secondsSinceHit)
    {
        // A dodge means the strike did not land, and a negative elapsed time is treated as no hit.
        if (string.IsNullOrEmpty(label) || outcome == "dodged" || secondsSinceHit < 0.0 || secondsSinceHit > RecentSeconds)
            return null;
        // The explanation always ends with GuardHint and the tip about hitting the Golem after its
        // Stomp.
        return "The Stone Golem's " + label + " knocked you out. " +
            "You didn't lose anything. You are safe in the village with full health, and the Golem heals when you leave. " +
            GuardHint + " After its big Stomp the Golem is dizzy: hit it then!";
    }

    /// <summary>The boss-defeated toast.</summary>
    public static string Defeated(int bonusGold) => bonusGold <= 0
        ? "Stone Golem defeated! Well done, team!"
        : $"Stone Golem defeated! Bonus reward: +{bonusGold} gold";
}
