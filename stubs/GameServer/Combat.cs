using System.Globalization;
using WorldKernel;
using WorldOfDalnozoCraft.Entities;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Systems;

namespace GameServer;

/// <summary>A mob: where it stands, its health, who it fights and the heavy strike it winds up.</summary>
public sealed class Mob
{
    public string Id = "", Type = "";
    public string? Elite;
    public bool Boss, Respawns = true;
    public double X, Y, Z, Health, MaxHealth;
    public int Level, Phase, Telegraphs;
    public long RespawnAt, NextSwing, NextTelegraph, WeakUntil;
    /// <summary>Players it fights, with the damage each dealt to it.</summary>
    public Dictionary<string, double> Aggro { get; } = new();
    public Strike? Pending;
}

/// <summary>A telegraphed heavy attack: it lands at <see cref="At"/> on the players who stood in
/// its radius when it was announced.</summary>
public sealed record Strike(long At, string Attack, string Label, double Radius, double Damage, bool Big, List<string> Targets);

public sealed partial class World
{
    private const double MeleeReach = 5, MobReach = 4, LeashRange = 24, TelegraphAudience = 30;
    private const int SwingMs = 1600, GuardMs = 1200, GuardCooldownMs = 4000;
    private readonly List<Mob> _mobs = new();
    private int _lastMobId;

    /// <summary>
    /// Mobs of every type a kill quest names, on the island of the quest's giver, outside the safe
    /// zones: three of each, one of a boss. The island that holds the Deep Mine keeps its givers'
    /// mobs in the mine, on Dungeon.Info's mob spots and boss spot.
    /// </summary>
    private void SpawnQuestMobs()
    {
        var rng = new Random((int)WorldConfig.WorldSeed);
        var mine = IslandAt(Dungeon.Info.EntranceX, Dungeon.Info.EntranceZ);
        var kills = QuestData.All.Concat(DailyQuests.ForToday()).Where(q => q.Type == "kill" && q.Mob != null);
        foreach (var island in kills.GroupBy(q => IslandOf(q.Giver), q => q.Mob))
        {
            var types = island.Distinct().ToList();
            if (island.Key == mine)
            {
                var fighters = types.Where(t => !MobVisuals.For(t).Boss).ToList();
                var spots = Dungeon.Info.MobSpots;
                for (var i = 0; i < spots.Length && fighters.Count > 0; i++)
                    AddMob(fighters[i % fighters.Count], spots[i].Item1 + 0.5, Dungeon.Info.FloorY, spots[i].Item2 + 0.5, island.Key.Zone);
                foreach (var boss in types.Where(t => MobVisuals.For(t).Boss))
                    AddMob(boss, Dungeon.Info.BossX + 0.5, Dungeon.Info.FloorY, Dungeon.Info.BossZ + 0.5, island.Key.Zone);
                continue;
            }
            foreach (var type in types)
                for (var n = MobVisuals.For(type).Boss ? 1 : 3; n > 0; n--)
                {
                    var (x, z) = FreeSpot(island.Key, rng);
                    AddMob(type, x, _height.GetSurfaceHeight(x, z), z, island.Key.Zone);
                }
        }
    }

    private static Island IslandAt(double x, double z) =>
        Zones.Islands.MinBy(i => (i.X - x) * (i.X - x) + (i.Z - z) * (i.Z - z))!;

    private static Island IslandOf(string giver)
    {
        var npc = Village.QuestGivers.Select(g => (g.Id, g.X, g.Z)).Concat(Village.Vendors.Select(v => (v.Id, v.X, v.Z)))
            .FirstOrDefault(n => n.Id == giver);
        return npc.Id == null ? Zones.IslandA : IslandAt(npc.X, npc.Z);
    }

    /// <summary>A dry cell of the island, outside every safe zone with room to spare.</summary>
    private (double X, double Z) FreeSpot(Island island, Random rng)
    {
        for (var i = 0; i < 1000; i++)
        {
            var x = Math.Floor(island.X + (rng.NextDouble() * 2 - 1) * island.Radius) + 0.5;
            var z = Math.Floor(island.Z + (rng.NextDouble() * 2 - 1) * island.Radius) + 0.5;
            if (IslandAt(x, z) == island && !Village.IsInsideVillage(x, z, 4)
                && _height.GetSurfaceHeight(x, z) > WorldConfig.WaterLevel + 1)
                return (x, z);
        }
        return (island.X + island.Radius / 2, island.Z);
    }

    /// <summary>One mob in four that is neither a boss nor admin-spawned comes as an elite.</summary>
    private Mob AddMob(string type, double x, double y, double z, int level, bool respawns = true)
    {
        var boss = MobVisuals.For(type).Boss;
        var mob = new Mob
        {
            Id = "m" + ++_lastMobId, Type = type, Boss = boss, Level = level, X = x, Y = y, Z = z, Respawns = respawns,
            Elite = !boss && respawns && _lastMobId % 4 == 0 ? "champion" : null,
        };
        mob.MaxHealth = mob.Health = boss ? 250 * level : (30 + 15 * (level - 1)) * (mob.Elite != null ? 2 : 1);
        _mobs.Add(mob);
        return mob;
    }

    private List<MobSnapshot> MobSnapshots() => _mobs.Where(m => m.Health > 0).Select(Snapshot).ToList();

    private static MobSnapshot Snapshot(Mob m) => new()
    {
        Id = m.Id, Type = m.Type, Elite = m.Elite, X = m.X, Y = m.Y, Z = m.Z, Health = m.Health, MaxHealth = m.MaxHealth,
    };

    private static double Distance(Player p, Mob m) => Distance(p.X, p.Y, p.Z, m.X, m.Y, m.Z);

    private Mob? LiveMob(string? id) => _mobs.FirstOrDefault(m => m.Id == id && m.Health > 0);

    private void Attack(Player p, AttackMsg m)
    {
        var mob = LiveMob(m.MobId);
        if (mob == null) { Error(p, "abilityError", "That target is gone."); return; }
        if (Distance(p, mob) > MeleeReach) { Error(p, "abilityError", "Too far away to attack."); return; }
        var bonuses = Bonuses(p.Hero);
        var crit = _rng.Next(100) < (bonuses.Crit ?? 0);
        Damage(p, mob, (p.C.Attack + (bonuses.Attack ?? 0)) * (0.85 + _rng.NextDouble() * 0.3) * (crit ? 1.5 : 1));
    }

    /// <summary>An ability of the player's class (Classes.cs), its damage and cooldown shaped by the
    /// talents picked; a heal restores the server's health and answers heal.</summary>
    private void Ability(Player p, AbilityMsg m)
    {
        var ability = Classes.AbilityById(p.C.ClassId, m.AbilityId ?? "");
        if (ability == null) { Error(p, "abilityError", "Your class has no such ability."); return; }
        var now = Now;
        if (now < p.Cooldowns.GetValueOrDefault(ability.Id)) { Error(p, "abilityError", $"{ability.Name} is not ready yet."); return; }
        var talent = Talents.BonusFor(p.C.ClassId, p.Hero.Talents);
        var target = LiveMob(m.MobId);
        if (ability.Kind is "target" or "aoe_target" && m.MobId != null && (target == null || Distance(p, target) > ability.Range + 2))
        {
            Error(p, "abilityError", "No target in range.");
            return;
        }
        var victims = ability.Kind switch
        {
            "target" => target == null ? [] : [target],
            "aoe" => _mobs.Where(x => x.Health > 0 && Distance(p, x) <= ability.Radius + 1).ToList(),
            "aoe_target" => _mobs.Where(x => x.Health > 0 && (target == null ? Distance(p, x) : Distance(x.X, x.Y, x.Z, target.X, target.Y, target.Z)) <= ability.Radius + 1).ToList(),
            _ => new List<Mob>(),
        };
        if (ability.Kind != "selfheal" && victims.Count == 0) { Error(p, "abilityError", "No target in range."); return; }
        p.Cooldowns[ability.Id] = now + (long)(ability.Cooldown * 1000 * (1 - talent.CdPct / 100));
        if (ability.Kind == "selfheal")
        {
            var amount = Classes.EstimateHeal(ability, p.C.Level);
            p.Health = Math.Min(p.C.MaxHealth, p.Health + amount);
            Send(p, "heal", new HealMessage { Amount = amount });
        }
        foreach (var mob in victims)
            if (mob.Health > 0) Damage(p, mob, Classes.EstimateDamage(ability, p.C.Level) * (1 + talent.DmgPct / 100));
    }

    private void Damage(Player p, Mob mob, double amount)
    {
        var now = Now;
        var weak = now < mob.WeakUntil;
        mob.Health = Math.Max(0, mob.Health - Math.Round(amount * (weak ? 1.5 : 1)));
        mob.Aggro[p.Id] = mob.Aggro.GetValueOrDefault(p.Id) + amount;
        if (mob.NextSwing < now) mob.NextSwing = now + SwingMs / 2;
        if (mob.NextTelegraph < now) mob.NextTelegraph = now + 3000;
        Broadcast("mobUpdate", new MobUpdateMessage { Mob = Snapshot(mob), Weak = weak ? true : null });
        if (mob.Health <= 0) { Kill(p, mob); return; }
        var phase = mob.Health <= mob.MaxHealth / 3 ? 2 : mob.Health <= mob.MaxHealth * 2 / 3 ? 1 : 0;
        if (mob.Boss && phase > mob.Phase)
        {
            mob.Phase = phase;
            SendAll(Fighters(mob), "bossPhase", new BossPhaseMessage
            {
                Phase = phase == 1 ? "enraged" : "desperate",
                DurationMs = 3000,
                Message = phase == 1 ? $"{NameOf(mob)} is enraged - its strikes come faster!" : $"{NameOf(mob)} is desperate - finish it!",
            });
        }
    }

    /// <summary>Death: mobDeath to all, loot to the killer, party XP to its party, and for a boss the
    /// bonus gold to everyone who fought it.</summary>
    private void Kill(Player killer, Mob mob)
    {
        Broadcast("mobDeath", new MobDeathMessage { Id = mob.Id });
        var scale = mob.Boss ? 10 : mob.Elite != null ? 2 : 1;
        var xp = 8 * mob.Level * scale;
        var gold = _rng.Next(1, 5) * mob.Level * (mob.Boss ? 5 : scale);
        killer.C.Gold += gold;
        OwnedGear? drop = null;
        if (_rng.NextDouble() < (mob.Boss ? 1 : mob.Elite != null ? 0.5 : 0.15))
        {
            drop = NewGear(Slots[_rng.Next(Slots.Length)], RollTier(mob.Boss ? [0, 0, 50, 35, 15] : [60, 28, 9, 3, 0]));
            killer.Hero.Gear.Add(drop);
        }
        Send(killer, "lootAward", new LootAwardMessage
        {
            MobType = mob.Type, Boss = mob.Boss, Xp = xp, Gold = gold, GoldTotal = killer.C.Gold,
            X = mob.X, Y = mob.Y, Z = mob.Z, Item = drop?.Item,
        });
        if (killer.Party != null)
            SendAll(killer.Party.Members.Where(m => m != killer), "partyXp",
                new PartyXpMessage { Xp = Math.Round(xp / 2.0), MobType = mob.Type, Boss = mob.Boss });
        if (mob.Boss)
            foreach (var fighter in Fighters(mob).Append(killer).Distinct())
            {
                var bonus = 25 * mob.Level;
                fighter.C.Gold += bonus;
                Send(fighter, "bossDefeated", new BossDefeatedMessage { MobType = mob.Type, BonusGold = bonus, GoldTotal = fighter.C.Gold });
            }
        (mob.Pending, mob.Phase, mob.WeakUntil) = (null, 0, 0);
        mob.Aggro.Clear();
        if (mob.Respawns) mob.RespawnAt = Now + (mob.Boss ? 60000 : 20000);
        else _mobs.Remove(mob);
    }

    /// <summary>Per tick: the dead come back; fighters who left (or died) are dropped and a boss left
    /// alone heals; the others swing at whoever is near and wind up telegraphed strikes.</summary>
    private void UpdateMobs(long now)
    {
        foreach (var mob in _mobs)
        {
            if (mob.Health <= 0)
            {
                if (now >= mob.RespawnAt) mob.Health = mob.MaxHealth;
                continue;
            }
            foreach (var id in mob.Aggro.Keys.ToList())
                if (Online(id) is not { } p || p.Health <= 0 || Distance(p, mob) > LeashRange) mob.Aggro.Remove(id);
            if (mob.Aggro.Count == 0)
            {
                if (mob.Boss) (mob.Health, mob.Phase) = (mob.MaxHealth, 0);
                mob.Pending = null;
                continue;
            }
            if (mob.Pending is { } strike && now >= strike.At) Resolve(mob, strike, now);
            if (now >= mob.NextSwing)
            {
                mob.NextSwing = now + SwingMs;
                foreach (var p in Fighters(mob).Where(p => Distance(p, mob) <= MobReach))
                    HitPlayer(p, mob, Math.Max(1, Math.Round(MobPower(mob) - (p.C.Defense + (Bonuses(p.Hero).Defense ?? 0)) / 2)));
            }
            if ((mob.Boss || mob.Elite != null) && mob.Pending == null && now >= mob.NextTelegraph) Telegraph(mob, now);
        }
    }

    private double MobPower(Mob mob) =>
        (3 + 3 * mob.Level) * (mob.Boss ? 2 : mob.Elite != null ? 1.5 : 1) * (_bloodMoon ? 1.5 : 1);

    private IEnumerable<Player> Fighters(Mob mob) => mob.Aggro.Keys.Select(Online).OfType<Player>().ToList();

    private void HitPlayer(Player p, Mob mob, double damage)
    {
        if (p.Health <= 0) return;
        p.Health = Math.Max(0, p.Health - damage);
        Send(p, "mobAttack", new MobAttackMessage { MobType = mob.Type, Damage = damage });
    }

    /// <summary>Announces a heavy strike to everyone near: a boss's Slam, every third time its big
    /// Stomp, an elite's Heavy Blow. It targets the fighters standing in its radius now.</summary>
    private void Telegraph(Mob mob, long now)
    {
        mob.Telegraphs++;
        var big = mob.Boss && mob.Telegraphs % 3 == 0;
        var (attack, label, radius, ms) = big ? ("stomp", "Stomp", 5.5, 2200) : mob.Boss ? ("slam", "Slam", 3.5, 1500) : ("heavy_blow", "Heavy Blow", 3.0, 1200);
        var targets = Fighters(mob).Where(p => Distance(p, mob) <= radius).Select(p => p.Id).ToList();
        if (targets.Count == 0) { mob.NextTelegraph = now + 1000; return; }
        mob.Pending = new Strike(now + ms, attack, label, radius, Math.Round(MobPower(mob) * (big ? 2.5 : 1.6)), big, targets);
        mob.NextTelegraph = now + ms + (mob.Boss ? 6000 - 1500 * mob.Phase : 7000);
        SendAll(_players.Values.Where(p => Distance(p, mob) <= TelegraphAudience), "mobTelegraph", new MobTelegraphMessage
        {
            MobId = mob.Id, MobType = mob.Type, Elite = mob.Elite, DurationMs = ms, Radius = radius,
            Attack = attack, Label = label, Big = big ? true : null,
        });
    }

    /// <summary>The strike lands: dodged by who left its radius, guarded (a quarter) by a raised
    /// guard, else a full hit. After the big Stomp the boss is dizzy and takes bonus damage.</summary>
    private void Resolve(Mob mob, Strike strike, long now)
    {
        mob.Pending = null;
        foreach (var p in strike.Targets.Select(Online).OfType<Player>())
        {
            var (outcome, damage) = Distance(p, mob) > strike.Radius ? ("dodged", 0.0)
                : now < p.GuardUntil ? ("guarded", Math.Round(strike.Damage / 4)) : ("hit", strike.Damage);
            Send(p, "bossHit", new BossHitMessage { MobId = mob.Id, Damage = damage, Attack = strike.Attack, Label = strike.Label, Outcome = outcome });
            if (damage > 0) HitPlayer(p, mob, damage);
        }
        if (!strike.Big) return;
        mob.WeakUntil = now + 3000;
        Broadcast("mobUpdate", new MobUpdateMessage { Mob = Snapshot(mob), Weak = true });
    }

    private static string NameOf(Mob mob) =>
        "The " + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(mob.Type.Replace('_', ' '));

    /// <summary>Guard is up for a moment, then rests; asked too soon it stays down with the wait.</summary>
    private void Guard(Player p)
    {
        var now = Now;
        if (now < p.GuardReadyAt)
        {
            Send(p, "guardState", new GuardStateMessage { Active = false, RetryInMs = (int)(p.GuardReadyAt - now) });
            return;
        }
        (p.GuardUntil, p.GuardReadyAt, p.GuardShown) = (now + GuardMs, now + GuardCooldownMs, true);
        Send(p, "guardState", new GuardStateMessage { Active = true, DurationMs = GuardMs });
    }

    /// <summary>The client died and respawned: full health again, and no mob fights it any more.</summary>
    private void Death(Player p)
    {
        p.Health = p.C.MaxHealth;
        p.C.Stats.Deaths++;
        foreach (var mob in _mobs) mob.Aggro.Remove(p.Id);
    }

    private void AdminSpawn(Player p, AdminSpawnMsg m)
    {
        if (!Accounts.IsAdmin(p.Hero)) { Error(p, "error", "Only admins can spawn mobs."); return; }
        if (m.MobType == null || !MobVisuals.All.ContainsKey(m.MobType)) { Error(p, "error", $"Unknown mob type '{m.MobType}'."); return; }
        var mob = AddMob(m.MobType, p.X + 2, p.Y, p.Z, IslandAt(p.X, p.Z).Zone, respawns: false);
        Broadcast("mobUpdate", new MobUpdateMessage { Mob = Snapshot(mob) });
    }
}
