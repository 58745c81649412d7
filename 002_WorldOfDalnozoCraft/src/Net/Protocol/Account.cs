using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WorldOfDalnozoCraft.Net.Protocol;

/// <summary>
/// The account as the server reports it on login and on a roster refresh. Token and IsAdmin are
/// only filled by the login replies; AccountClient keeps them.
/// </summary>
public sealed class AccountView
{
    public string? Token { get; set; }
    public string Email { get; set; } = "";
    public bool IsAdmin { get; set; }
    public int MaxCharacters { get; set; }
    public List<Character> Characters { get; set; } = new();
}

/// <summary>
/// A character as stored on the server. The progress members are written back by Main as the
/// player levels, and returned by the next select.
/// </summary>
public sealed class Character
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ClassId { get; set; }
    /// <summary>"#RRGGBB".</summary>
    public string AvatarColor { get; set; } = "";
    public string? Title { get; set; }
    public int Level { get; set; }
    public double Xp { get; set; }
    public double XpToLevel { get; set; }
    public double MaxHealth { get; set; }
    public double MaxMana { get; set; }
    public double Attack { get; set; }
    public double Defense { get; set; }
    public int Gold { get; set; }
    public Dictionary<string, int> Inventory { get; set; } = new();
    /// <summary>
    /// Named "quests" on the wire: the save sends quest progress as <c>Quests</c>, so the same
    /// name brings it back here on the next select.
    /// </summary>
    [JsonPropertyName("quests")]
    public List<QuestProgressEntry>? QuestProgress { get; set; }
    /// <summary>Unix milliseconds; null for a character never played.</summary>
    public long? LastPlayedAt { get; set; }
    public CharacterStats Stats { get; set; } = new();
    public double PlaytimeSeconds { get; set; }
}

/// <summary>
/// Lifetime counters shown on the character sheet.
/// </summary>
public sealed class CharacterStats
{
    public int BlocksMined { get; set; }
    public int BlocksPlaced { get; set; }
    public int Deaths { get; set; }
}

/// <summary>
/// One quest's saved state.
/// </summary>
public sealed class QuestProgressEntry
{
    public string Id { get; set; } = "";
    public int Progress { get; set; }
    public bool Accepted { get; set; }
    public bool TurnedIn { get; set; }
}
