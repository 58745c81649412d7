using System.Collections.Generic;
using System.Linq;
using WorldOfDalnozoCraft.Net.Protocol;

namespace WorldOfDalnozoCraft.Systems;

// Holds quest accept/progress/turn-in state for the local player.
public sealed class QuestManager
{
    /// <summary>
    /// Replaced wholesale by Reset, so callers must not hold on to an older list.
    /// </summary>
    public List<QuestState> Quests { get; private set; } = new List<QuestState>();
    public QuestManager() { Reset(); }

    public void Reset()
    {
        // Rebuilds one fresh state per definition, so all progress and any dailies added by
        // InstallDailies are discarded.
        Quests = QuestData.All.Select(d => new QuestState { Def = d }).ToList();
    }

    /// <summary>
    /// Includes quests already at their target but not yet turned in.
    /// </summary>
    public List<QuestState> Active => Quests.Where(q => q.Accepted && !q.TurnedIn).ToList();
    public List<QuestState> Completed => Quests.Where(q => q.TurnedIn).ToList();

    // Daily quests come from the date (DailyQuests.ForToday): install them so the player can
    // progress/turn them in like any story quest. They start out accepted.
    public void InstallDailies(IEnumerable<QuestDef> defs)
    {
        // Ids already present are skipped, so installing the same daily twice keeps its existing
        // progress.
        foreach (var def in defs)
            if (Find(def.Id) == null) Quests.Add(new QuestState { Def = def, Accepted = true });
    }
    public List<QuestState> Dailies => Quests.Where(q => q.Def.Giver == DailyQuests.GiverId).ToList();

    // A quest with Def.Requires is unlocked only once that quest is turned in.
    public bool IsUnlocked(QuestState q) => q.Def.Requires == null || Find(q.Def.Requires)?.TurnedIn == true;
    public List<QuestState> StoryChapters =>
        Quests.Where(q => q.Def.Story > 0).OrderBy(q => q.Def.Story).ToList();
    /// <summary>
    /// An empty chapter list counts as not complete.
    /// </summary>
    public bool StoryComplete => StoryChapters is { Count: > 0 } s && s.All(q => q.TurnedIn);

    // Return (available, active, ready to turn in) quest tiers for a given NPC.
    public (List<QuestState> available, List<QuestState> active, List<QuestState> ready) QuestsFor(string giverId)
    {
        // Available excludes locked quests; accepted quests split into active or ready by
        // comparing Progress with Target.
        var all = Quests.Where(q => q.Def.Giver == giverId).ToList();
        return (
            all.Where(q => !q.Accepted && IsUnlocked(q)).ToList(),
            all.Where(q => q.Accepted && !q.TurnedIn && q.Progress < q.Def.Target).ToList(),
            all.Where(q => q.Accepted && !q.TurnedIn && q.Progress >= q.Def.Target).ToList()
        );
    }

    public void AcceptQuest(string id)
    {
        var q = Find(id);
        if (q != null && !q.Accepted) q.Accepted = true;
    }

    // Returns the quest definition on successful turn-in so callers can apply rewards.
    public QuestDef? TurnIn(string id)
    {
        var q = Find(id);
        // Null means nothing changed. A second turn-in of the same quest also returns null, so
        // rewards apply only once.
        if (q == null || q.TurnedIn || !q.Accepted || q.Progress < q.Def.Target) return null;
        q.TurnedIn = true;
        return q.Def;
    }

    // Fires onReady once when a quest crosses its target via a progress event.
    private void CheckReady(QuestState q, System.Action<QuestState>? onReady)
    {
        // ReadyNotified makes this one-shot, and it is not reset when progress changes later.
        if (!q.Accepted || q.TurnedIn || q.ReadyNotified || q.Progress < q.Def.Target) return;
        q.ReadyNotified = true;
        onReady?.Invoke(q);
    }

    public void RecordGather(string resource, int amount, System.Action<QuestState>? onReady = null)
    {
        // Progress is capped at Target. For example, target 10, progress 8, gather 5 gives 10.
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "gather" && q.Def.Resource == resource))
        { q.Progress = System.Math.Min(q.Def.Target, q.Progress + amount); CheckReady(q, onReady); }
    }

    public void RecordKill(string mobType, System.Action<QuestState>? onReady = null)
    {
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "kill" && q.Def.Mob == mobType))
        { q.Progress = System.Math.Min(q.Def.Target, q.Progress + 1); CheckReady(q, onReady); }
    }

    public void RecordBuild(int amount, System.Action<QuestState>? onReady = null)
    {
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "build"))
        { q.Progress = System.Math.Min(q.Def.Target, q.Progress + amount); CheckReady(q, onReady); }
    }

    // Visit quests complete immediately on entering the named place.
    public void RecordVisit(string place, System.Action<QuestState>? onReady = null)
    {
        // Jumps straight to Target whatever the earlier progress was.
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "visit" && q.Def.Place == place))
        { q.Progress = q.Def.Target; CheckReady(q, onReady); }
    }

    public void RecordEquip(System.Action<QuestState>? onReady = null)
    {
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "equip"))
        { q.Progress = System.Math.Min(q.Def.Target, q.Progress + 1); CheckReady(q, onReady); }
    }

    // A purchase from a vendor.
    public void RecordPurchase(System.Action<QuestState>? onReady = null)
    {
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "buy"))
        { q.Progress = System.Math.Min(q.Def.Target, q.Progress + 1); CheckReady(q, onReady); }
    }

    // An item crafted at the workbench.
    public void RecordCraft(System.Action<QuestState>? onReady = null)
    {
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "craft"))
        { q.Progress = System.Math.Min(q.Def.Target, q.Progress + 1); CheckReady(q, onReady); }
    }

    // A won arena duel.
    public void RecordDuelWin(System.Action<QuestState>? onReady = null)
    {
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "duel"))
        { q.Progress = System.Math.Min(q.Def.Target, q.Progress + 1); CheckReady(q, onReady); }
    }

    // Gold actually earned from selling items to vendors.
    public void RecordGoldEarned(int amount, System.Action<QuestState>? onReady = null)
    {
        foreach (var q in Quests.Where(q => q.Accepted && !q.TurnedIn && q.Def.Type == "gold"))
        { q.Progress = System.Math.Min(q.Def.Target, q.Progress + amount); CheckReady(q, onReady); }
    }

    /// <summary>
    /// ReadyNotified is not captured; RestoreProgress derives it instead.
    /// </summary>
    public List<QuestProgressEntry> Snapshot() =>
        Quests.Select(q => new QuestProgressEntry { Id = q.Def.Id, Progress = q.Progress, Accepted = q.Accepted, TurnedIn = q.TurnedIn }).ToList();

    // Re-apply saved quest progress for the local player. Matched by quest id;
    // saved quests we no longer define are ignored. ReadyNotified isn't saved,
    // so derive it from the restored progress so the ready notice doesn't fire again.
    public void RestoreProgress(List<QuestProgressEntry>? saved)
    {
        if (saved == null) return;
        foreach (var e in saved)
        {
            var q = Find(e.Id);
            if (q == null) continue;
            // Saved progress is applied as stored, without clamping to Target.
            q.Progress = e.Progress;
            q.TurnedIn = e.TurnedIn;
            q.Accepted = e.Accepted;
            // A quest already at its target on load never fires onReady again.
            q.ReadyNotified = q.Progress >= q.Def.Target;
        }
    }

    /// <summary>
    /// First match by id, or null when the id is unknown.
    /// </summary>
    private QuestState? Find(string id) => Quests.FirstOrDefault(q => q.Def.Id == id);
}
