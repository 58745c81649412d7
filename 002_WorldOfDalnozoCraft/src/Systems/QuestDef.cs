using System;
using System.Collections.Generic;

namespace WorldOfDalnozoCraft.Systems;

/// <summary>Rewards granted when a quest is turned in — an XP amount plus optional items (key → count) and an optional title.</summary>
public sealed record QuestReward(int Xp = 0, Dictionary<string, int> Items = null, string Title = null);

/// <summary>One quest definition: what to do, who gives it, and what it rewards.</summary>
public sealed record QuestDef(
    string Id,
    string Name,
    string Type,     // "kill", "gather", …
    int Target,
    string Giver,
    string Resource = null, // gather target id
    string Mob = null,      // mob id for kill quests
    string Place = null,    // place id
    QuestReward Reward = null,
    int Story = 0,          // 0 = a regular quest; otherwise a step of the story quest line
    string Requires = null, // id of the quest that must be turned in first
    string Text = null,     // text shown while accepting
    string Done = null,     // text shown at turn-in
    string Book = null);    // book id
