/*
 * Holds the game's fixed quest catalogue as static arrays of QuestDef entries: a ten-chapter main
 * story, a five-chapter Duskmere arc and a set of unordered side quests, joined into one array in
 * a set order. The story entries form a single chain through their Requires ids. The chain starts
 * at story_restless_heart, which has no Requires, runs through story_peacebringer into
 * vigil_shrouded_shore and ends at vigil_long_vigil. Two small helpers read a definition's Book
 * and Story to give its book title and chapter label. QuestState pairs one definition with a
 * mutable progress counter and three flags.
 */
namespace WorldOfDalnozoCraft.Systems;

using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Every table is a static readonly array built by field initializers, which run in the order they
/// are written. All is declared after StoryDefs, SideDefs and VigilDefs; moving it above any of
/// them would hand null to Enumerable.Concat and fail during type initialization. Readonly fixes
/// only the array references, so the elements inside can still be replaced. Main chapters are
/// linked only by id strings in Requires, so renaming a story id means updating the next chapter's
/// Requires as well. Only the two final chapters pass a third QuestReward argument, "Peacebringer"
/// and "Veilwarden".
/// </summary>
public static class QuestData
{
    // Main story quests belong to the main book; the Duskmere quests live in
    // their own book.
    public const string MainBook = "The Peacebringer's Path";
    /// <summary>
    /// Every VigilDefs entry passes Book: DuskmereBook, so BookOf returns this exact string for
    /// those five quests and MainBook for all the others, which leave Book unset. Being const, the
    /// value is copied at compile time into each place that uses it, so changing it requires
    /// rebuilding that code.
    /// </summary>
    public const string DuskmereBook = "The Shrouded Vigil";

    // Which book a quest belongs under; quests without a book go to the main one.
    public static string BookOf(QuestDef d) => d.Book ?? MainBook;

    // Chapter label for the journal and HUD. Duskmere quests count their
    // chapters from 1 again (Story - 10); side quests get no label.
    public static string StoryTag(QuestDef d)
    {
        // Any Story of zero or below yields an empty string rather than null, so a quest without a
        // chapter gets no label text at all, and negative values are treated the same as zero.
        if (d.Story <= 0)
            return "";
        // The offset depends on Book being null, not on what BookOf returns, so only quests that
        // leave Book unset keep their raw Story number. For example, story_courage_in_the_dark has
        // Story 4 and no Book, giving chapter 4. vigil_sunken_names has Story 13 and DuskmereBook,
        // giving 13 - 10 = 3. Nothing clamps the result, so a quest that has a Book and a Story of
        // 10 or less would come out as chapter 0 or below.
        int chapter = (d.Book == null) ? d.Story : d.Story - 10;
        // For main chapters this repeats the prefix already in the title, as with "Ch. 1" for "Ch.
        // 1 - A Restless Heart". Duskmere titles such as "The Sunken Names" carry no number, so
        // their 1 to 5 numbering is derived here from Story.
        return $"Ch. {chapter}";
    }

    // Story > 0 marks an ordered chapter; side quests use Story == 0.
    public static readonly QuestDef[] StoryDefs = new[] {
        new QuestDef("story_restless_heart", "Ch. 1 - A Restless Heart", "gather", 5, "elder_miriam", "wood",
            Reward: new QuestReward(60), Story: 1,
            Text: "Dalnozo... I have watched you since you were small. The same fire that stirred your father stirs in you: a heart too restless for these walls. If you must walk the world, do it with purpose - seek what makes people whole. Peace is not found, it is built. Start by gathering timber for your travel pack.",
            Done: "Five good branches, cut clean. You build before you wander - a fine start, Dalnozo."),
        new QuestDef("story_elders_blessing", "Ch. 2 - The Elder's Blessing", "kill", 3, "elder_miriam", null, "goblin",
            Reward: new QuestReward(80, new Dictionary<string,int>{{"health_potion",1}}), Story: 2, Requires: "story_restless_heart",
            Text: "The road east is not kind. Goblins prowl beyond our wall, and courage is a skill like any other. Show me you can protect yourself - and others - and you will leave with my blessing.",
            Done: "You fought without hatred. Remember that feeling - a Peacebringer only raises the sword to lower it again. Take my blessing, and this potion for the road."),
        new QuestDef("story_across_the_bridge", "Ch. 3 - Across the Bridge", "visit", 1, "brother_ossian", null, null,
            Place: "frosthold", Reward: new QuestReward(90), Story: 3, Requires: "story_elders_blessing",
            Text: "So Miriam's restless sparrow flies at last. I am Ossian; I keep the mountain's quiet. You seek peace? Then you must first meet its opposite - fear. It lives below us, in the dark of the Deep Mine.",
            Done: "The frost bites, but you came anyway. Good. The mountain respects those who arrive."),
        new QuestDef("story_courage_in_the_dark", "Ch. 4 - Courage in the Dark", "kill", 2, "brother_ossian", null, "deep_shade",
            Reward: new QuestReward(140), Story: 4, Requires: "story_across_the_bridge",
            Text: "Shades gather where miners once sang. Go down with a light and banish two of them. Fear shrinks when you walk toward it, Dalnozo - it always has.",
            Done: "You went down afraid and came up steady. That steadiness is the first stone of peace."),
        new QuestDef("story_embers_of_anger", "Ch. 5 - Embers of Anger", "visit", 1, "warden_ignis", null, null,
            Place: "emberreach", Reward: new QuestReward(100), Story: 5, Requires: "story_courage_in_the_dark",
            Text: "Hah - a traveler with mountain frost still on his boots! Emberreach burns, and so does everyone in it. Anger is a fire, boy. Useful, dangerous. Stay a while and learn to hold it without being burned.",
            Done: "Still here? Most run from the heat by now. Maybe Miriam sent me a real one this time."),
        new QuestDef("story_cooling_the_flames", "Ch. 6 - Cooling the Flames", "kill", 3, "warden_ignis", null, "salamander",
            Reward: new QuestReward(150, new Dictionary<string,int>{{"mana_potion",1}}), Story: 6, Requires: "story_embers_of_anger",
            Text: "The salamanders overrun the ash fields when no one tends the line. Thin them - not in fury, but with a cool hand. A calm strike lands truer than an angry one.",
            Done: "A cool hand indeed. You are learning what most warriors never do: the fight is won inside first."),
        new QuestDef("story_the_quiet_fields", "Ch. 7 - The Quiet Fields", "visit", 1, "old_tomas", null, null,
            Place: "sunmeadow", Reward: new QuestReward(110), Story: 7, Requires: "story_cooling_the_flames",
            Text: "Welcome, wanderer. No monsters roar here - only wind in the wheat. Most heroes ride straight past Sunmeadow. The wise ones stop. Sit, breathe, and see what quiet has to teach.",
            Done: "You stopped. That already puts you ahead of every hero who galloped by."),
        new QuestDef("story_seeds_of_peace", "Ch. 8 - Seeds of Peace", "gather", 6, "old_tomas", "wheat",
            Reward: new QuestReward(160), Story: 8, Requires: "story_the_quiet_fields",
            Text: "You want to know what peace is? It is not the absence of war, Dalnozo - it is bread on every table. Harvest with me. Feel how the field gives back what you tend. Peace is grown, not won.",
            Done: "Look at your hands - farmer's hands today, warrior's yesterday. Both can serve peace. Now go home. Joschiheim misses you."),
        new QuestDef("story_shield_of_joschiheim", "Ch. 9 - Shield of Joschiheim", "kill", 1, "elder_miriam", null, "troll_boss",
            Reward: new QuestReward(250), Story: 9, Requires: "story_seeds_of_peace",
            Text: "You return taller, Dalnozo. But while you wandered, a troll has taken to battering our gate at dusk. I do not ask you to hate it - I ask you to stop it. Peace, too, needs a shield.",
            Done: "The gate stands, and no one was lost. You fought for something, not against someone. Do you feel the difference?"),
        new QuestDef("story_peacebringer", "Ch. 10 - The Peacebringer", "build", 6, "elder_miriam", null, null,
            Reward: new QuestReward(300, new Dictionary<string,int>{{"health_potion",2},{"mana_potion",2}}, "Peacebringer"), Story: 10,
            Requires: "story_shield_of_joschiheim",
            Text: "One last task, and it is not a quest at all. Build something that will outlive you - a garden wall, a bench, a shelter for travelers. Anywhere in the world. When you are done, come back and tell me what you made.",
            Done: "Then it is done. Wood-gatherer, shade-walker, flame-cooler, wheat-binder, shield of the gate - and now a builder. The islands will know you as Dalnozo the PEACEBRINGER. Peace was never at the end of the road, little sparrow. It was the road."),
    };

    /// <summary>
    /// Side quests pass no Story, Requires or Book argument, so BookOf files them under the main book.
    /// Several of them share targets with story chapters, such as goblin, deep_shade, salamander,
    /// troll_boss, emberreach and sunmeadow.
    /// </summary>
    public static readonly QuestDef[] SideDefs = new[] {
        new QuestDef("meet_trader", "Meet Grimbold the Trader", "visit", 1, "grimbold", null, null, Place: "vendor", Reward: new QuestReward(30)),
        new QuestDef("first_purchase", "Buy something from Grimbold", "buy", 1, "grimbold", Reward: new QuestReward(40)),
        new QuestDef("earn_gold", "Earn 25 Gold", "gold", 25, "grimbold", Reward: new QuestReward(60)),
        new QuestDef("first_equip", "Equip a dropped item", "equip", 1, "grimbold", Reward: new QuestReward(50)),
        new QuestDef("gather_wood", "Gather 10 Wood", "gather", 10, "elder_miriam", "wood", Reward: new QuestReward(40)),
        new QuestDef("defeat_goblins", "Defeat 3 Goblins", "kill", 3, "elder_miriam", null, "goblin", Reward: new QuestReward(60)),
        new QuestDef("build_wall", "Craft something to help the village", "build", 5, "elder_miriam", Reward: new QuestReward(50)),
        new QuestDef("defeat_skeleton", "Defeat a Skeleton", "kill", 1, "elder_miriam", null, "skeleton", Reward: new QuestReward(45)),
        new QuestDef("hunt_wolves", "Hunt 2 Wolves", "kill", 2, "elder_miriam", null, "wolf", Reward: new QuestReward(40)),
        new QuestDef("defeat_dark_knight", "Defeat the Dark Knight", "kill", 1, "elder_miriam", null, "dark_knight", Reward: new QuestReward(120)),
        new QuestDef("squash_spiders", "Squash 3 Giant Spiders", "kill", 3, "elder_miriam", null, "spider", Reward: new QuestReward(45)),
        new QuestDef("topple_orc", "Topple an Orc Brute", "kill", 1, "elder_miriam", null, "orc_brute", Reward: new QuestReward(80)),
        new QuestDef("slay_troll", "Slay the Troll Boss", "kill", 1, "elder_miriam", null, "troll_boss", Reward: new QuestReward(300)),
        new QuestDef("rout_bandits", "Rout 3 Bandits", "kill", 3, "elder_miriam", null, "bandit", Reward: new QuestReward(55)),
        new QuestDef("hunt_boars", "Hunt 3 Boars", "kill", 3, "elder_miriam", null, "boar", Reward: new QuestReward(40)),
        new QuestDef("first_craft", "Craft something (press K)", "craft", 1, "grimbold", Reward: new QuestReward(50)),
        new QuestDef("win_duel", "Win a Duel", "duel", 1, "grimbold", Reward: new QuestReward(120)),
        new QuestDef("repair_watchtower", "Repair the Watchtower", "gather", 8, "mason_aldric", "wood", Reward: new QuestReward(70)),
        new QuestDef("clear_the_quarry", "Clear the Quarry", "gather", 10, "mason_aldric", "stone", Reward: new QuestReward(90)),
        new QuestDef("market_day", "Market Day", "buy", 1, "mason_aldric", Reward: new QuestReward(60)),
        new QuestDef("enter_deep_mine", "Enter the Deep Mine", "visit", 1, "brother_ossian", null, null, Place: "dungeon", Reward: new QuestReward(70)),
        new QuestDef("mine_crystals", "Mine 5 Crystals", "gather", 5, "brother_ossian", "crystal", Reward: new QuestReward(80)),
        new QuestDef("cull_crawlers", "Cull 3 Cave Crawlers", "kill", 3, "brother_ossian", null, "cave_crawler", Reward: new QuestReward(90)),
        new QuestDef("banish_shades", "Banish 2 Deep Shades", "kill", 2, "brother_ossian", null, "deep_shade", Reward: new QuestReward(100)),
        new QuestDef("slay_golem", "Slay the Stone Golem", "kill", 1, "brother_ossian", null, "stone_golem", Reward: new QuestReward(400)),
        new QuestDef("reach_emberreach", "Reach Emberreach", "visit", 1, "warden_ignis", null, null, Place: "emberreach", Reward: new QuestReward(90)),
        new QuestDef("thin_salamanders", "Thin the Salamanders (3)", "kill", 3, "warden_ignis", null, "salamander", Reward: new QuestReward(70)),
        new QuestDef("drive_off_reavers", "Drive Off 3 Ember Reavers", "kill", 3, "warden_ignis", null, "ember_reaver", Reward: new QuestReward(110)),
        new QuestDef("gather_sand", "Gather 12 Sand", "gather", 12, "warden_ignis", "sand", Reward: new QuestReward(60)),
        new QuestDef("slay_magma_titan", "Slay the Magma Titan", "kill", 1, "warden_ignis", null, "magma_titan", Reward: new QuestReward(350)),
        new QuestDef("reach_sunmeadow", "Reach Sunmeadow", "visit", 1, "old_tomas", null, null, Place: "sunmeadow", Reward: new QuestReward(100)),
        new QuestDef("harvest_wheat", "Harvest 8 Wheat", "gather", 8, "old_tomas", "wheat", Reward: new QuestReward(70)),
        new QuestDef("cull_raiders", "Cull 3 Field Raiders", "kill", 3, "old_tomas", null, "field_raider", Reward: new QuestReward(90)),
        new QuestDef("thin_razorbacks", "Thin the Razorback Boars (3)", "kill", 3, "old_tomas", null, "razorback_boar", Reward: new QuestReward(80)),
        new QuestDef("slay_harvest_reaper", "Slay the Harvest Reaper", "kill", 1, "old_tomas", null, "harvest_reaper", Reward: new QuestReward(380)),
    };

    /// <summary>
    /// Stories 11 to 15 display as chapters 1 to 5 of the Duskmere book. The first quest's Requires
    /// points at the last main chapter, which joins the two arcs into one chain. Each later quest
    /// names the id of the one before it, so renaming an id means updating the next quest's
    /// Requires as well.
    /// </summary>
    public static readonly QuestDef[] VigilDefs = new[] {
        new QuestDef("vigil_shrouded_shore", "The Shrouded Shore", "visit", 1, "seer_yorath", null, null,
            Place: "duskmere", Reward: new QuestReward(160), Story: 11, Requires: "story_peacebringer", Book: DuskmereBook,
            Text: "So the Peacebringer walks even to my grey shore. Welcome to Duskmere, where the mist keeps the names of everyone the other islands were too happy to remember. Peace found the whole road, they say - but it never found here. Will you stay a while, and see what peace looks like where no one is left to want it?",
            Done: "You did not flinch at the fog. Good. The dead here are not cruel, only unfinished. Stay, and help me finish them."),
        new QuestDef("vigil_whispers", "Whispers in the Mist", "kill", 3, "seer_yorath", null, "wraith",
            Reward: new QuestReward(200), Story: 12, Requires: "vigil_shrouded_shore", Book: DuskmereBook,
            Text: "The wraiths are only sorrow that forgot how to lie down. Do not hate them, and do not fear them - release them. Three wander close tonight. Give them the rest the living never did.",
            Done: "Listen - the whispering has thinned. Three fewer voices in the dark. You are not fighting here, Peacebringer. You are grieving on their behalf. That is harder, isn't it?"),
        new QuestDef("vigil_sunken_names", "The Sunken Names", "gather", 12, "seer_yorath", "stone",
            Reward: new QuestReward(220, new Dictionary<string,int>{{"health_potion",1}}), Story: 13, Requires: "vigil_whispers", Book: DuskmereBook,
            Text: "There was a memorial once, at the heart of Duskmere - a ring of standing stones, each cut with a name. The bog swallowed most of them. Bring me twelve good stones and we will raise the Vigil of Names again, so the dead have somewhere to be remembered instead of somewhere to haunt.",
            Done: "Look - the ring stands once more, pale in the mist. Every name has a stone again. This is the truest work of peace: not to win, not to forget, but to remember gently. The wraiths will come here now, to rest, not to wander."),
        new QuestDef("vigil_weight_of_grief", "The Weight of Grief", "kill", 3, "seer_yorath", null, "bog_lurker",
            Reward: new QuestReward(240, new Dictionary<string,int>{{"mana_potion",1}}), Story: 14, Requires: "vigil_sunken_names", Book: DuskmereBook,
            Text: "The bog lurkers are grief grown a body - heavy, slow, unwilling to be put down. Three of them drag at the memorial's edge, pulling the new stones back into the mud. Ease their weight from the world. Gently, but do it.",
            Done: "They sank without a struggle at the end - almost gratefully. Even grief wants, in time, to be laid down. You are learning the one lesson Duskmere had left to teach. There is one sorrow larger than all of these, and it has a name."),
        new QuestDef("vigil_long_vigil", "The Long Vigil", "kill", 1, "seer_yorath", null, "duskmourne",
            Reward: new QuestReward(500, new Dictionary<string,int>{{"health_potion",2},{"mana_potion",3}}, "Veilwarden"), Story: 15, Requires: "vigil_weight_of_grief", Book: DuskmereBook,
            Text: "Duskmourne is the shape all this grief takes when it is finally whole - the last unquiet thing on my shore. It cannot be reasoned with, only released, and only by someone who has learned that fighting and mourning can be the same open hand. That is you now, Peacebringer. Go to the Vigil of Names. End the long night. Bring the peace even here.",
            Done: "It is done. Duskmourne is at rest, the mist is only mist again, and the Vigil of Names keeps its quiet watch. You brought peace to the one place that had given up on it - so wear the last name this shore has to give: VEILWARDEN, keeper of the quiet dead. The road reached everywhere in the end, little sparrow. Even here. Even us."),
    };

    // All quests: main story first, then the Duskmere chapters, then the side quests.
    public static readonly QuestDef[] All =
        System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Concat(StoryDefs, VigilDefs), SideDefs));
}

/// <summary>
/// Holds one quest's tracking data as plain public fields with no constructor and no logic. A new
/// instance starts with Def null, Progress 0 and every flag false until other code assigns them.
/// Nothing in this class keeps the fields consistent with each other or with Def.
/// </summary>
public sealed class QuestState
{
    /// <summary>
    /// Reference to the definition being tracked. Because QuestState has no constructor, Def stays
    /// null until assigned, and reading a member such as Def.Story before then throws a
    /// NullReferenceException.
    /// </summary>
    public QuestDef Def;
    /// <summary>
    /// Plain int counter starting at 0. Nothing in this class stops it from going negative or
    /// passing the number a quest asks for, such as the 25 in earn_gold.
    /// </summary>
    public int Progress;
    /// <summary>
    /// Starts false and is set independently of the other flags, since this class does not require
    /// any flag to be set before another.
    /// </summary>
    public bool Accepted;
    /// <summary>
    /// Starts false. Nothing here clears Accepted or resets Progress when it becomes true, so those
    /// fields keep their last values.
    /// </summary>
    public bool TurnedIn;
    /// <summary>
    /// A third independent flag, false by default. This class places no rule linking it to
    /// Progress, Accepted or TurnedIn.
    /// </summary>
    public bool ReadyNotified;
}
