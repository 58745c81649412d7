/*
 * Defines immutable records, one per player action (gear, shop, talents, party, crafting, PvP,
 * guild, trade and chat), each pairing its positional data with a fixed Type string that names the
 * action. Type is an expression-bodied getter with no backing field, so it takes no part in record
 * equality, hashing or the positional Deconstruct. Two records of the same kind therefore compare
 * equal on their data alone.
 */
using System.Collections.Generic;

namespace WorldOfDalnozoCraft.Net.Protocol;

public sealed record EquipGearMsg(string ItemId, string Slot)
{
    public string Type => "equipGear";
}

/// <summary>
/// Qty becomes 1 when the constructor is called without it. The record puts no bound on the value,
/// so zero or negative counts pass through unchanged.
/// </summary>
public sealed record ShopBuyMsg(string VendorId, string ItemId, int Qty = 1)
{
    public string Type => "shopBuy";
}
public sealed record ShopSellMsg(string VendorId, string ItemId, int Qty = 1)
{
    public string Type => "shopSell";
}

public sealed record SpendTalentMsg(string TalentId)
{
    public string Type => "spendTalent";
}

// Party
public sealed record PartyInviteMsg(string TargetName)
{
    public string Type => "partyInvite";
}
public sealed record PartyRespondMsg(string FromId, bool Accept)
{
    public string Type => "partyRespond";
}
/// <summary>
/// Carries no data, so any two instances compare equal.
/// </summary>
public sealed record PartyLeaveMsg
{
    public string Type => "partyLeave";
}

// Crafting
public sealed record CraftMsg(string RecipeId)
{
    public string Type => "craft";
}

// PvP
public sealed record DuelRequestMsg(string TargetName)
{
    public string Type => "duelRequest";
}
public sealed record DuelRespondMsg(string FromId, bool Accept)
{
    public string Type => "duelRespond";
}
public sealed record AttackPlayerMsg(string TargetId, string Tool)
{
    public string Type => "attackPlayer";
}

// Guild
public sealed record GuildInviteMsg(string TargetName)
{
    public string Type => "guildInvite";
}
public sealed record GuildRespondMsg(string FromId, bool Accept)
{
    public string Type => "guildRespond";
}
public sealed record GuildCreateMsg(string Name)
{
    public string Type => "guildCreate";
}
public sealed record GuildLeaveMsg
{
    public string Type => "guildLeave";
}
public sealed record GuildDisbandMsg
{
    public string Type => "guildDisband";
}
/// <summary>
/// TargetKey is the member's "email::characterId", as in the guild roster; the same for promote
/// and demote.
/// </summary>
public sealed record GuildKickMsg(string TargetKey)
{
    public string Type => "guildKick";
}
public sealed record GuildPromoteMsg(string TargetKey)
{
    public string Type => "guildPromote";
}
public sealed record GuildDemoteMsg(string TargetKey)
{
    public string Type => "guildDemote";
}

// Trade
public sealed record TradeRequestMsg(string TargetName)
{
    public string Type => "tradeRequest";
}
public sealed record TradeRespondMsg(string FromId, bool Accept)
{
    public string Type => "tradeRespond";
}
/// <summary>
/// Replaces the player's whole offer: the gold and the gear item ids put on the table.
/// </summary>
public sealed record TradeOfferMsg(int Gold, List<string> ItemIds)
{
    /// <summary>
    /// Record equality compares ItemIds by list reference, not by its items. Two offers holding the
    /// same ids in separate List instances are therefore unequal.
    /// </summary>
    public string Type => "tradeOffer";
}
public sealed record TradeConfirmMsg
{
    public string Type => "tradeConfirm";
}
public sealed record TradeCancelMsg
{
    public string Type => "tradeCancel";
}

// Chat
/// <summary>
/// Channel is "global" or "guild".
/// </summary>
public sealed record ChatMsg(string Text, string Channel)
{
    public string Type => "chat";
}
