namespace WorldOfDalnozoCraft.Net.Protocol;

public sealed record EquipGearMsg(string ItemId, string Slot)
{
    /// <summary>
    /// Type is computed with no backing field, so it can't be set and record equality ignores it;
    /// each record reports only its fixed tag.
    /// </summary>
    public string Type => "equipGear";
}

/// <summary>
/// Qty is 1 when omitted.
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
/// No fields, so all instances compare equal.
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
