using System.Text.Json;
using WorldKernel;
using WorldOfDalnozoCraft.Net.Protocol;

namespace GameServer;

public sealed class Party(string id)
{
    public string Id { get; } = id;
    public List<Player> Members { get; } = new();
}

/// <summary>Two players fighting until one has lost their duel health (their max health); nobody dies.</summary>
public sealed class Duel(Player a, Player b)
{
    public Player A { get; } = a;
    public Player B { get; } = b;
    public Dictionary<Player, double> Health { get; } = new() { [a] = a.C.MaxHealth, [b] = b.C.MaxHealth };
    public Player Other(Player p) => p == A ? B : A;
}

/// <summary>A guild: its members by key "email::characterId", the founder and the officers. It
/// outlives its members' connections.</summary>
public sealed class Guild(string id, string name, string founderKey)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string FounderKey { get; } = founderKey;
    public List<string> Members { get; } = [founderKey];
    public HashSet<string> Officers { get; } = new();
    public string RankOf(string key) => key == FounderKey ? "founder" : Officers.Contains(key) ? "officer" : "member";
}

/// <summary>A trade between A (who asked) and B: each side's offer and confirmation.</summary>
public sealed class Trade(Player a, Player b)
{
    public sealed class Offer
    {
        public int Gold;
        public List<string> ItemIds = new();
        public bool Confirmed;
    }

    public Player A { get; } = a;
    public Player B { get; } = b;
    public Offer OfA { get; } = new();
    public Offer OfB { get; } = new();
    public Offer Of(Player p) => p == A ? OfA : OfB;
}

public sealed partial class World
{
    private readonly List<Guild> _guilds = new();
    private int _lastPartyId, _lastGuildId;

    private bool HandleSocial(Player p, string type, JsonElement msg)
    {
        switch (type)
        {
            case "partyInvite": PartyInvite(p, Read<PartyInviteMsg>(msg)); break;
            case "partyRespond": PartyRespond(p, Read<PartyRespondMsg>(msg)); break;
            case "partyLeave": LeaveParty(p); break;
            case "duelRequest": DuelRequest(p, Read<DuelRequestMsg>(msg)); break;
            case "duelRespond": DuelRespond(p, Read<DuelRespondMsg>(msg)); break;
            case "attackPlayer": AttackPlayer(p, Read<AttackPlayerMsg>(msg)); break;
            case "guildCreate": GuildCreate(p, Read<GuildCreateMsg>(msg)); break;
            case "guildInvite": GuildInvite(p, Read<GuildInviteMsg>(msg)); break;
            case "guildRespond": GuildRespond(p, Read<GuildRespondMsg>(msg)); break;
            case "guildLeave": GuildLeave(p); break;
            case "guildDisband": GuildDisband(p); break;
            case "guildKick": GuildRank(p, Read<GuildKickMsg>(msg).TargetKey, "kick"); break;
            case "guildPromote": GuildRank(p, Read<GuildPromoteMsg>(msg).TargetKey, "promote"); break;
            case "guildDemote": GuildRank(p, Read<GuildDemoteMsg>(msg).TargetKey, "demote"); break;
            case "tradeRequest": TradeRequest(p, Read<TradeRequestMsg>(msg)); break;
            case "tradeRespond": TradeRespond(p, Read<TradeRespondMsg>(msg)); break;
            case "tradeOffer": OfferTrade(p, Read<TradeOfferMsg>(msg)); break;
            case "tradeConfirm": ConfirmTrade(p); break;
            case "tradeCancel": if (p.Trade is { } t) EndTrade(t, $"{p.C.Name} cancelled the trade."); else Error(p, "tradeError", "You are not trading."); break;
            case "chat": Chat(p, Read<ChatMsg>(msg)); break;
            default: return false;
        }
        return true;
    }

    private void JoinSocial(Player p)
    {
        if (GuildOf(p.Hero) is { } guild) SendGuild(guild);
    }

    /// <summary>A player who leaves ends their trade and duel (the other wins) and leaves their party.</summary>
    private void LeaveSocial(Player p)
    {
        if (p.Trade is { } trade) EndTrade(trade, $"{p.C.Name} left the game.");
        if (p.Duel is { } duel) EndDuel(duel, duel.Other(p));
        if (p.Party != null) LeaveParty(p);
        if (GuildOf(p.Hero) is { } guild) SendGuild(guild);
    }

    /// <summary>Records an invitation of <paramref name="kind"/> to the named player and sends it, or
    /// the refusal to the asker.</summary>
    private void Invite(Player from, string kind, string? targetName, Func<Player, string?> refusal, object message)
    {
        var to = OnlineByName(from, targetName);
        var reason = to == null ? $"{targetName} is not online." : refusal(to);
        if (reason != null) { Error(from, kind + "Error", reason); return; }
        to!.Invites.Add((kind, from.Id));
        Send(to, kind == "party" ? "partyInvite" : kind == "guild" ? "guildInvite" : kind + "Request", message);
    }

    /// <summary>The inviter of an open invitation that was answered, or null (with the reason sent)
    /// when there is none; a decline is told to the inviter.</summary>
    private Player? Answered(Player p, string kind, string? fromId, bool accept)
    {
        if (!p.Invites.Remove((kind, fromId ?? "")) || Online(fromId) is not { } from)
        {
            Error(p, kind + "Error", "That invitation is no longer open.");
            return null;
        }
        if (accept) return from;
        Error(from, kind + "Error", $"{p.C.Name} declined.");
        return null;
    }

    private InviteMessage InviteFrom(Player p) => new() { FromId = p.Id, FromName = p.C.Name };

    // ---------- Party ----------

    private void PartyInvite(Player p, PartyInviteMsg m) => Invite(p, "party", m.TargetName,
        to => to.Party != null ? $"{to.C.Name} is already in a party." : null, InviteFrom(p));

    private void PartyRespond(Player p, PartyRespondMsg m)
    {
        if (Answered(p, "party", m.FromId, m.Accept) is not { } from) return;
        if (p.Party != null) { Error(p, "partyError", "You are already in a party."); return; }
        if (from.Party == null) (from.Party = new Party("party" + ++_lastPartyId)).Members.Add(from);
        from.Party.Members.Add(p);
        p.Party = from.Party;
        SendParty(p.Party);
    }

    private void SendParty(Party party) => SendAll(party.Members, "partyUpdate", new PartyUpdateMessage
    {
        PartyId = party.Id,
        Members = party.Members.Select(m => new PartyMember { Name = m.C.Name, Level = m.C.Level }).ToList(),
    });

    /// <summary>The leaver gets an empty party; a party left with one member ends.</summary>
    private void LeaveParty(Player p)
    {
        if (p.Party is not { } party) { Error(p, "partyError", "You are not in a party."); return; }
        party.Members.Remove(p);
        p.Party = null;
        Send(p, "partyUpdate", new PartyUpdateMessage());
        if (party.Members.Count > 1) { SendParty(party); return; }
        foreach (var last in party.Members) { last.Party = null; Send(last, "partyUpdate", new PartyUpdateMessage()); }
    }

    // ---------- Duel ----------

    private static string? DuelRefusal(Player a, Player b) =>
        a.Duel != null ? "You are already in a duel."
        : b.Duel != null ? $"{b.C.Name} is already in a duel."
        : Village.IsInsideVillage(a.X, a.Z) || Village.IsInsideVillage(b.X, b.Z) ? "No duels inside a safe zone - step outside first."
        : null;

    private void DuelRequest(Player p, DuelRequestMsg m) => Invite(p, "duel", m.TargetName, to => DuelRefusal(p, to), InviteFrom(p));

    private void DuelRespond(Player p, DuelRespondMsg m)
    {
        if (Answered(p, "duel", m.FromId, m.Accept) is not { } from) return;
        if (DuelRefusal(from, p) is { } reason) { Error(p, "duelError", reason); Error(from, "duelError", reason); return; }
        from.Duel = p.Duel = new Duel(from, p);
        SendAll([from, p], "duelStart", new DuelStartMessage { AId = from.Id, AName = from.C.Name, BId = p.Id, BName = p.C.Name });
    }

    private void AttackPlayer(Player p, AttackPlayerMsg m)
    {
        if (p.Duel is not { } duel || duel.Other(p).Id != m.TargetId) { Error(p, "duelError", "You can only attack your duel opponent."); return; }
        var target = duel.Other(p);
        var bonuses = Bonuses(p.Hero);
        var crit = _rng.Next(100) < (bonuses.Crit ?? 0);
        var damage = Math.Round((p.C.Attack + (bonuses.Attack ?? 0)) * (0.85 + _rng.NextDouble() * 0.3) * (crit ? 1.5 : 1));
        duel.Health[target] -= damage;
        SendAll([p, target], "duelHit", new DuelHitMessage { TargetId = target.Id, Damage = damage });
        Send(target, "playerDamage", new PlayerDamageMessage { Damage = damage, FromName = p.C.Name, Crit = crit ? true : null });
        if (duel.Health[target] <= 0) EndDuel(duel, p);
    }

    private static void EndDuel(Duel duel, Player winner)
    {
        duel.A.Duel = duel.B.Duel = null;
        SendAll([duel.A, duel.B], "duelEnd", new DuelEndMessage { WinnerId = winner.Id, WinnerName = winner.C.Name });
    }

    // ---------- Guild ----------

    private Guild? GuildOf(Hero hero) => _guilds.FirstOrDefault(g => g.Members.Contains(hero.Key));

    private void GuildCreate(Player p, GuildCreateMsg m)
    {
        var name = m.Name?.Trim() ?? "";
        var reason = GuildOf(p.Hero) != null ? "Leave your guild first."
            : name.Length == 0 ? "Give the guild a name."
            : _guilds.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)) ? $"The name {name} is taken." : null;
        if (reason != null) { Error(p, "guildError", reason); return; }
        var guild = new Guild("guild" + ++_lastGuildId, name, p.Hero.Key);
        _guilds.Add(guild);
        SendGuild(guild);
    }

    private void GuildInvite(Player p, GuildInviteMsg m)
    {
        var guild = GuildOf(p.Hero);
        if (guild == null || guild.RankOf(p.Hero.Key) == "member")
        {
            Error(p, "guildError", guild == null ? "You are not in a guild." : "Only the founder and officers can invite.");
            return;
        }
        Invite(p, "guild", m.TargetName, to => GuildOf(to.Hero) != null ? $"{to.C.Name} is already in a guild." : null,
            new GuildInviteMessage { FromId = p.Id, FromName = p.C.Name, GuildName = guild.Name });
    }

    private void GuildRespond(Player p, GuildRespondMsg m)
    {
        if (Answered(p, "guild", m.FromId, m.Accept) is not { } from) return;
        var guild = GuildOf(from.Hero);
        var reason = guild == null ? "That guild no longer exists." : GuildOf(p.Hero) != null ? "You are already in a guild." : null;
        if (reason != null) { Error(p, "guildError", reason); return; }
        guild!.Members.Add(p.Hero.Key);
        SendGuild(guild);
    }

    private void GuildLeave(Player p)
    {
        var guild = GuildOf(p.Hero);
        if (guild == null || guild.FounderKey == p.Hero.Key)
        {
            Error(p, "guildError", guild == null ? "You are not in a guild." : "The founder can't leave - disband the guild instead.");
            return;
        }
        RemoveMember(guild, p.Hero.Key);
    }

    private void GuildDisband(Player p)
    {
        var guild = GuildOf(p.Hero);
        if (guild == null || guild.FounderKey != p.Hero.Key)
        {
            Error(p, "guildError", guild == null ? "You are not in a guild." : "Only the founder can disband the guild.");
            return;
        }
        _guilds.Remove(guild);
        SendAll(_players.Values.Where(x => guild.Members.Contains(x.Hero.Key)), "guildUpdate", new GuildUpdateMessage());
    }

    /// <summary>Kick (founder: anyone else; officer: plain members), promote a member to officer and
    /// demote an officer (founder only).</summary>
    private void GuildRank(Player p, string? targetKey, string action)
    {
        var guild = GuildOf(p.Hero);
        var rank = guild?.RankOf(p.Hero.Key);
        var target = targetKey != null && guild?.Members.Contains(targetKey) == true ? guild.RankOf(targetKey) : null;
        var allowed = action switch
        {
            "kick" => target != null && target != "founder" && (rank == "founder" || rank == "officer" && target == "member"),
            "promote" => rank == "founder" && target == "member",
            _ => rank == "founder" && target == "officer",
        };
        if (!allowed)
        {
            Error(p, "guildError", guild == null ? "You are not in a guild." : target == null ? "That player is not in your guild."
                : $"Your rank ({rank}) can't {action} a guild {target}.");
            return;
        }
        if (action == "kick") { RemoveMember(guild!, targetKey!); return; }
        if (action == "promote") guild!.Officers.Add(targetKey!); else guild!.Officers.Remove(targetKey!);
        SendGuild(guild);
    }

    private void RemoveMember(Guild guild, string key)
    {
        guild.Members.Remove(key);
        guild.Officers.Remove(key);
        SendAll(_players.Values.Where(x => x.Hero.Key == key), "guildUpdate", new GuildUpdateMessage());
        SendGuild(guild);
    }

    /// <summary>guildUpdate to every online member, each with their own founder/officer flags.</summary>
    private void SendGuild(Guild guild)
    {
        var members = guild.Members.Select(key => (key, hero: Accounts.HeroByKey(key))).Select(m => new GuildMember
        {
            Key = m.key, Name = m.hero?.Character.Name ?? "", Level = m.hero?.Character.Level ?? 0,
            ClassId = m.hero?.Character.ClassId ?? "", Online = _players.Values.Any(x => x.Hero.Key == m.key), Rank = guild.RankOf(m.key),
        }).ToList();
        foreach (var p in _players.Values.Where(x => guild.Members.Contains(x.Hero.Key)))
            Send(p, "guildUpdate", new GuildUpdateMessage
            {
                GuildId = guild.Id, Name = guild.Name, Members = members,
                IsFounder = guild.FounderKey == p.Hero.Key, IsOfficer = guild.Officers.Contains(p.Hero.Key),
            });
    }

    // ---------- Trade ----------

    private void TradeRequest(Player p, TradeRequestMsg m)
    {
        if (p.Trade != null) { Error(p, "tradeError", "You are already trading."); return; }
        Invite(p, "trade", m.TargetName, to => to.Trade != null ? $"{to.C.Name} is busy trading." : null, InviteFrom(p));
    }

    private void TradeRespond(Player p, TradeRespondMsg m)
    {
        if (Answered(p, "trade", m.FromId, m.Accept) is not { } from) return;
        if (from.Trade != null || p.Trade != null) { Error(p, "tradeError", "One of you is already trading."); return; }
        from.Trade = p.Trade = new Trade(from, p);
        SendAll([from, p], "tradeStart", new TradeStartMessage { AId = from.Id, AName = from.C.Name, BName = p.C.Name });
    }

    /// <summary>Replaces the player's offer; a changed offer clears both confirmations. Offering more
    /// than one holds ends the trade.</summary>
    private void OfferTrade(Player p, TradeOfferMsg m)
    {
        if (p.Trade is not { } trade) { Error(p, "tradeError", "You are not trading."); return; }
        var offer = new Trade.Offer { Gold = m.Gold, ItemIds = m.ItemIds?.Distinct().ToList() ?? [] };
        if (!Holds(p, offer)) { EndTrade(trade, $"{p.C.Name} offered more than they hold."); return; }
        (trade.Of(p).Gold, trade.Of(p).ItemIds) = (offer.Gold, offer.ItemIds);
        trade.OfA.Confirmed = trade.OfB.Confirmed = false;
        SendTrade(trade);
    }

    /// <summary>When both have confirmed, the gold and items change hands.</summary>
    private void ConfirmTrade(Player p)
    {
        if (p.Trade is not { } trade) { Error(p, "tradeError", "You are not trading."); return; }
        trade.Of(p).Confirmed = true;
        SendTrade(trade);
        if (!trade.OfA.Confirmed || !trade.OfB.Confirmed) return;
        if (!Holds(trade.A, trade.OfA) || !Holds(trade.B, trade.OfB)) { EndTrade(trade, "An offer is no longer held."); return; }
        Hand(trade.A, trade.B, trade.OfA);
        Hand(trade.B, trade.A, trade.OfB);
        trade.A.Trade = trade.B.Trade = null;
        foreach (var side in new[] { trade.A, trade.B })
        {
            var state = GearState(side.Hero);
            Send(side, "tradeEnd", new TradeEndMessage { Ok = true, Gold = side.C.Gold, Gear = state.Gear, Equipped = state.Equipped, Bonuses = state.Bonuses });
        }
    }

    private static bool Holds(Player p, Trade.Offer offer) =>
        offer.Gold >= 0 && offer.Gold <= p.C.Gold && offer.ItemIds.All(id => GearById(p.Hero, id) != null);

    private static void Hand(Player from, Player to, Trade.Offer offer)
    {
        from.C.Gold -= offer.Gold;
        to.C.Gold += offer.Gold;
        foreach (var gear in offer.ItemIds.Select(id => GearById(from.Hero, id)!))
        {
            from.Hero.Gear.Remove(gear);
            var worn = from.Hero.Equipped;
            (worn.Weapon, worn.Armor, worn.Trinket) = (worn.Weapon == gear.Item.Id ? null : worn.Weapon,
                worn.Armor == gear.Item.Id ? null : worn.Armor, worn.Trinket == gear.Item.Id ? null : worn.Trinket);
            to.Hero.Gear.Add(gear);
        }
    }

    private void SendTrade(Trade trade) => SendAll([trade.A, trade.B], "tradeUpdate", new TradeUpdateMessage
    {
        AOffer = OfferView(trade.A, trade.OfA), BOffer = OfferView(trade.B, trade.OfB),
        AConfirmed = trade.OfA.Confirmed, BConfirmed = trade.OfB.Confirmed,
    });

    private static TradeOffer OfferView(Player p, Trade.Offer offer) => new()
    {
        Gold = offer.Gold,
        Items = offer.ItemIds.Select(id => GearById(p.Hero, id)!.Item).Select(i => new TradeOfferItem
        {
            Icon = i.Icon, Name = i.Name, Rarity = i.Rarity,
            Equipped = i.Id == p.Hero.Equipped.Weapon || i.Id == p.Hero.Equipped.Armor || i.Id == p.Hero.Equipped.Trinket,
        }).ToList(),
    };

    private static void EndTrade(Trade trade, string reason)
    {
        trade.A.Trade = trade.B.Trade = null;
        SendAll([trade.A, trade.B], "tradeEnd", new TradeEndMessage { Ok = false, Message = reason });
    }

    // ---------- Chat ----------

    /// <summary>Global chat reaches everyone, guild chat the guild's members; the empty text is dropped.</summary>
    private void Chat(Player p, ChatMsg m)
    {
        var text = m.Text?.Trim() ?? "";
        if (text.Length == 0) return;
        if (m.Channel != "guild") { Broadcast("chat", new ChatMessage { Name = p.C.Name, Text = text, Channel = "global" }); return; }
        if (GuildOf(p.Hero) is not { } guild)
        {
            Send(p, "chat", new ChatMessage { Name = "System", Text = "You are not in a guild.", Channel = "system" });
            return;
        }
        SendAll(_players.Values.Where(x => guild.Members.Contains(x.Hero.Key)), "chat", new ChatMessage { Name = p.C.Name, Text = text, Channel = "guild" });
    }
}
