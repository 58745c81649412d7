using System;
using System.Text.Json;
using System.Text.Json.Serialization;

// WebSocket-Protokoll-Typen für Client→Server-Nachrichten.
// Jede Nachricht trägt ein string "type"-Feld.

namespace WorldOfDalnozoCraft.Net.Protocol;

// ---------- Client -> Server: Eingaben ----------

public sealed record MoveMsg(double X, double Y, double Z, double Yaw, double Health)
{
    /// <summary>
    /// Type is computed rather than passed to the constructor, so every MoveMsg carries the same
    /// tag and callers cannot change it.
    /// </summary>
    public string Type => "move";
}

public sealed record BlockChangeMsg(double X, double Y, double Z, int BlockType)
{
    public string Type => "blockChange";
}

/// <summary>
/// GuardMsg has no payload, so the type tag is its whole content.
/// </summary>
public sealed record GuardMsg
{
    public string Type => "guard";
}

/// <summary>Angriff auf das Mob mit der angegebenen MobId, mit dem angegebenen Tool.</summary>
public sealed record AttackMsg(string MobId, string Tool)
{
    public string Type => "attack";
}

/// <summary>Aktiviert die Fähigkeit AbilityId, optional gegen das Mob mit MobId.</summary>
public sealed record AbilityMsg(string AbilityId, string? MobId)
{
    public string Type => "ability";
}

// ---------- Client -> Server: weitere Eingaben ----------

/// <summary>Klassenwahl: setzt die aktive Klasse.</summary>
public sealed record SetClassMsg(string ClassId)
{
    public string Type => "setClass";
}

/// <summary>Der Spieler ist gestorben; Reason ist z. B. "defeated".</summary>
public sealed record DeathMsg(string Reason)
{
    public string Type => "death";
}

/// <summary>Admin: lässt ein Mob des Typs MobType beim Spieler erscheinen.</summary>
public sealed record AdminSpawnMsg(string MobType)
{
    public string Type => "adminSpawn";
}
