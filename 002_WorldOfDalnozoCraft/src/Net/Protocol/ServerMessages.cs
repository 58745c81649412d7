using System.Collections.Generic;
using System.Text.Json;

namespace WorldOfDalnozoCraft.Net.Protocol;

// Server -> client messages. Each arrives as one JSON object whose "type" is the GameSocket
// event name without "On", first letter lower-cased; the members below sit beside "type".

// ---------- World state ----------

/// <summary>
/// First message on a new connection: the player's own id and the whole world state.
/// </summary>
public sealed class WelcomeMessage
{
    public string Id { get; set; } = "";
    public List<RosterEntry> Roster { get; set; } = new();
    public List<MobSnapshot> Mobs { get; set; } = new();
    /// <summary>Rows of <c>["x,y,z", blockType]</c>; block type 0 means harvested.</summary>
    public List<List<JsonElement>> BlockDeltas { get; set; } = new();
    /// <summary>Rows of <c>["x,y,z", blockType]</c> for blocks players have placed.</summary>
    public List<List<JsonElement>> PlacedBlocks { get; set; } = new();
    /// <summary>Day fraction in [0,1).</summary>
    public double WorldTime { get; set; }
    public List<GearItem> Gear { get; set; } = new();
    public EquippedSlots Equipped { get; set; } = new();
    public GearBonuses GearBonuses { get; set; } = new();
    public Dictionary<string, int> Talents { get; set; } = new();
    public int SkillPoints { get; set; }
    /// <summary>Biome (forest, mountain, desert) to whether its weather is active.</summary>
    public Dictionary<string, bool> Weather { get; set; } = new();
}

public sealed class TickMessage
{
    public List<RosterEntry> Roster { get; set; } = new();
    public List<MobSnapshot> Mobs { get; set; } = new();
    public double WorldTime { get; set; }
}

public sealed class MobUpdateMessage
{
    public MobSnapshot Mob { get; set; } = new();
    public bool? Weak { get; set; }
}

public sealed class MobDeathMessage
{
    public string Id { get; set; } = "";
}

/// <summary>
/// A block change made by someone; the same members as the client's <see cref="BlockChangeMsg"/>.
/// </summary>
public sealed class BlockChangeMessage
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public int BlockType { get; set; }
}

/// <summary>
/// The server refused a block change; the client only reports it.
/// </summary>
public sealed class BlockChangeRejectedMessage
{
}

public sealed class WeatherMessage
{
    public string Biome { get; set; } = "";
    public bool Active { get; set; }
}

/// <summary>
/// Kind "bloodmoon" and "dawn" switch the blood moon; other kinds only show Message.
/// </summary>
public sealed class WorldEventMessage
{
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class PlayerJoinMessage
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class PlayerLeaveMessage
{
    public string Id { get; set; } = "";
}

// ---------- Combat ----------

/// <summary>
/// Gold and the position are null when the server omits them; GoldTotal is the new gold total.
/// </summary>
public sealed class LootAwardMessage
{
    public string MobType { get; set; } = "";
    public bool Boss { get; set; }
    public double Xp { get; set; }
    public int? Gold { get; set; }
    public int? GoldTotal { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Z { get; set; }
    public GearItem? Item { get; set; }
}

/// <summary>
/// A mob hit the player. Main also builds one locally for the test dummy.
/// </summary>
public sealed class MobAttackMessage
{
    public string MobType { get; set; } = "";
    public double Damage { get; set; }
}

public sealed class PlayerDamageMessage
{
    public double Damage { get; set; }
    public string? FromName { get; set; }
    public bool? Crit { get; set; }
}

public sealed class HealMessage
{
    public double Amount { get; set; }
}

// ---------- Gear, shop, crafting, talents ----------

public sealed class GearUpdateMessage
{
    public List<GearItem> Gear { get; set; } = new();
    public EquippedSlots Equipped { get; set; } = new();
    public GearBonuses Bonuses { get; set; } = new();
}

/// <summary>
/// Action is "buy" or "sell"; Gold is the new total.
/// </summary>
public sealed class ShopResultMessage
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string Action { get; set; } = "";
    public string? ItemId { get; set; }
    public int? Qty { get; set; }
    public int? Gold { get; set; }
}

/// <summary>
/// On success the gear members carry the new state when the craft changed it.
/// </summary>
public sealed class CraftResultMessage
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string RecipeId { get; set; } = "";
    public GearItem? Item { get; set; }
    public List<GearItem>? Gear { get; set; }
    public EquippedSlots? Equipped { get; set; }
    public GearBonuses? Bonuses { get; set; }
}

public sealed class TalentUpdateMessage
{
    public Dictionary<string, int> Talents { get; set; } = new();
    public int SkillPoints { get; set; }
}

// ---------- Social: duel, party, guild, trade, chat ----------

/// <summary>
/// An invitation from another player: duelRequest, partyInvite and tradeRequest.
/// </summary>
public sealed class InviteMessage
{
    public string FromId { get; set; } = "";
    public string FromName { get; set; } = "";
}

public sealed class DuelStartMessage
{
    public string AId { get; set; } = "";
    public string AName { get; set; } = "";
    public string BId { get; set; } = "";
    public string BName { get; set; } = "";
}

public sealed class DuelHitMessage
{
    public string TargetId { get; set; } = "";
    public double Damage { get; set; }
}

/// <summary>
/// A null winner means a draw.
/// </summary>
public sealed class DuelEndMessage
{
    public string? WinnerId { get; set; }
    public string? WinnerName { get; set; }
}

/// <summary>
/// A null PartyId means the player is in no party.
/// </summary>
public sealed class PartyUpdateMessage
{
    public string? PartyId { get; set; }
    public List<PartyMember> Members { get; set; } = new();
}

public sealed class PartyMember
{
    public string Name { get; set; } = "";
    public int Level { get; set; }
}

public sealed class PartyXpMessage
{
    public double Xp { get; set; }
    public string MobType { get; set; } = "";
    public bool Boss { get; set; }
}

public sealed class GuildInviteMessage
{
    public string FromId { get; set; } = "";
    public string FromName { get; set; } = "";
    public string GuildName { get; set; } = "";
}

/// <summary>
/// A null GuildId means the player is in no guild.
/// </summary>
public sealed class GuildUpdateMessage
{
    public string? GuildId { get; set; }
    public string Name { get; set; } = "";
    public bool IsFounder { get; set; }
    public bool IsOfficer { get; set; }
    public List<GuildMember> Members { get; set; } = new();
}

/// <summary>
/// Key is "email::characterId"; Rank is "founder", "officer" or "member".
/// </summary>
public sealed class GuildMember
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public string ClassId { get; set; } = "";
    public bool Online { get; set; }
    public string Rank { get; set; } = "";
}

public sealed class TradeStartMessage
{
    public string AId { get; set; } = "";
    public string AName { get; set; } = "";
    public string BName { get; set; } = "";
}

public sealed class TradeUpdateMessage
{
    public TradeOffer AOffer { get; set; } = new();
    public TradeOffer BOffer { get; set; } = new();
    public bool AConfirmed { get; set; }
    public bool BConfirmed { get; set; }
}

public sealed class TradeOffer
{
    public int Gold { get; set; }
    public List<TradeOfferItem> Items { get; set; } = new();
}

public sealed class TradeOfferItem
{
    public string Icon { get; set; } = "";
    public string Name { get; set; } = "";
    public string Rarity { get; set; } = "";
    public bool Equipped { get; set; }
}

/// <summary>
/// On success the members carry the player's new state; a null member is unchanged.
/// </summary>
public sealed class TradeEndMessage
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public int? Gold { get; set; }
    public List<GearItem>? Gear { get; set; }
    public EquippedSlots? Equipped { get; set; }
    public GearBonuses? Bonuses { get; set; }
}

/// <summary>
/// Channel is global, guild or system.
/// </summary>
public sealed class ChatMessage
{
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public string Channel { get; set; } = "";
}

/// <summary>
/// A refusal for the player: error, abilityError, talentError, duelError, partyError,
/// guildError and tradeError.
/// </summary>
public sealed class ErrorMessage
{
    public string Message { get; set; } = "";
}
