/*
 * Immutable records describe a playable class and the abilities it lists.
 */
using System;

namespace WorldOfDalnozoCraft.Systems;

/// <summary>
/// Damage, Heal, Range and Radius default to zero and Describe to empty when omitted.
/// </summary>
public sealed record AbilityData(
    string Id, string Name, string Icon, string Kind,
    double ManaCost, double Cooldown,
    double Damage = 0, double Heal = 0, double Range = 0, double Radius = 0,
    string Describe = "");

public sealed record ClassData(string Id, string Name, string Icon, string Tagline, AbilityData[] Abilities);
