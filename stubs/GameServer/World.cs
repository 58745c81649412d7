using System.Text.Json;
using System.Threading.Channels;
using WorldKernel;
using WorldOfDalnozoCraft.Net.Protocol;

namespace GameServer;

/// <summary>A connected player: the hero it plays, where it stands and what it is doing.</summary>
public sealed class Player(Hero hero)
{
    private static int _lastId;

    public string Id { get; } = "p" + Interlocked.Increment(ref _lastId);
    public Hero Hero { get; } = hero;
    public Character C => Hero.Character;
    /// <summary>Serialized messages waiting for the connection's writer.</summary>
    public Channel<string> Outbox { get; } = Channel.CreateUnbounded<string>();
    public double X = Village.SpawnX, Y, Z = Village.SpawnZ, Yaw, Health;
    public long JoinedAt, GuardUntil, GuardReadyAt;
    public bool GuardShown;
    public Dictionary<string, long> Cooldowns { get; } = new();
    public Party? Party;
    public Duel? Duel;
    public Trade? Trade;
    /// <summary>Open invitations to this player: (kind, id of the inviting player).</summary>
    public HashSet<(string Kind, string FromId)> Invites { get; } = new();
}

/// <summary>
/// The shared world: connected players, mobs, harvested resource nodes, the world clock and
/// weather. All state is guarded by <see cref="Gate"/>; the HTTP handlers, the sockets and the
/// clock each take it around their work.
/// </summary>
public sealed partial class World
{
    public static readonly object Gate = new();
    private const int TickMs = 200;

    public Accounts Accounts { get; set; } = null!;
    private readonly HeightField _height = new(WorldConfig.WorldSize, WorldConfig.WorldHeight, WorldConfig.WorldSeed);
    private readonly Dictionary<string, Player> _players = new();
    private readonly Random _rng = new();
    private readonly double _daySeconds, _weatherSeconds;
    private readonly long _start = Now;

    /// <summary>The kernel's resource node cells; a tree's cells all belong to its base cell.</summary>
    private readonly Dictionary<(int X, int Y, int Z), ResourceNode> _nodes;
    private readonly Dictionary<(int X, int Y, int Z), (int, int, int)> _nodeOf = new();
    /// <summary>Harvested cells and when each regrows (long.MaxValue: never).</summary>
    private readonly Dictionary<(int X, int Y, int Z), long> _harvested = new();
    private readonly Dictionary<(int, int, int), int> _harvestedCellsOfNode = new();

    private readonly Dictionary<string, bool> _weather = new() { ["forest"] = false, ["mountain"] = false, ["desert"] = false };
    private readonly Dictionary<string, long> _weatherChangeAt = new();
    private bool _night, _bloodMoon;

    public World(double daySeconds, double weatherSeconds)
    {
        (_daySeconds, _weatherSeconds) = (daySeconds, weatherSeconds);
        _nodes = ResourceNodes.ComputeResourceNodes(_height, WorldConfig.WorldSize, WorldConfig.WorldSeed);
        // Trees are walked in the kernel's order, so a shared canopy cell stays with the first tree.
        foreach (var tree in ResourceNodes.TreeBases(_height, WorldConfig.WorldSize, WorldConfig.WorldSeed))
            foreach (var cell in ResourceNodes.TreeFootprint(tree, _height))
            {
                var key = ((int)cell.X, (int)cell.Y, (int)cell.Z);
                if (_nodes.TryGetValue(key, out var n) && n.OriginalType is Block.Wood or Block.Leaves)
                    _nodeOf.TryAdd(key, ((int)tree.X, (int)tree.BaseY, (int)tree.Z));
            }
        foreach (var key in _nodes.Keys) _nodeOf.TryAdd(key, key);
        foreach (var biome in _weather.Keys) _weatherChangeAt[biome] = _start + WeatherSpell();
        SpawnQuestMobs();
    }

    private static long Now => Environment.TickCount64;

    /// <summary>Time of day in [0,1): starts in the morning and runs one day per day-seconds.</summary>
    private double Days => 0.3 + (Now - _start) / 1000.0 / _daySeconds;
    private double WorldTime => Days % 1.0;

    public async Task RunClockAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMs));
        try
        {
            while (await timer.WaitForNextTickAsync(stop))
                lock (Gate) Tick();
        }
        catch (OperationCanceledException) { }
    }

    private void Tick()
    {
        var now = Now;
        foreach (var cell in _harvested.Where(h => h.Value <= now).Select(h => h.Key).ToList()) Regrow(cell);
        UpdateMobs(now);
        foreach (var p in _players.Values.Where(p => p.GuardShown && now >= p.GuardUntil))
        {
            p.GuardShown = false;
            Send(p, "guardState", new GuardStateMessage { Active = false, RetryInMs = (int)Math.Max(0, p.GuardReadyAt - now) });
        }
        UpdateWeather(now);
        UpdateNight();
        Broadcast("tick", new TickMessage { Roster = Roster(), Mobs = MobSnapshots(), WorldTime = WorldTime });
    }

    public void Join(Player p)
    {
        p.Y = _height.GetSurfaceHeight(p.X, p.Z);
        p.Health = p.C.MaxHealth;
        p.JoinedAt = Now;
        _players[p.Id] = p;
        Send(p, "welcome", new WelcomeMessage
        {
            Id = p.Id,
            Roster = Roster(),
            Mobs = MobSnapshots(),
            BlockDeltas = _harvested.Keys.Select(c => Row(c, Block.Air)).ToList(),
            WorldTime = WorldTime,
            Gear = p.Hero.Gear.Select(g => g.Item).ToList(),
            Equipped = p.Hero.Equipped,
            GearBonuses = Bonuses(p.Hero),
            Talents = p.Hero.Talents,
            SkillPoints = SkillPoints(p.Hero),
            Weather = new Dictionary<string, bool>(_weather),
        });
        Broadcast("playerJoin", new PlayerJoinMessage { Id = p.Id, Name = p.C.Name });
        if (_bloodMoon) Send(p, "worldEvent", BloodMoonRises);
        JoinSocial(p);
    }

    public void Leave(Player p)
    {
        if (!_players.Remove(p.Id)) return;
        p.C.PlaytimeSeconds += (Now - p.JoinedAt) / 1000.0;
        p.C.LastPlayedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var mob in _mobs) mob.Aggro.Remove(p.Id);
        LeaveSocial(p);
        Broadcast("playerLeave", new PlayerLeaveMessage { Id = p.Id });
    }

    /// <summary>Dispatches one client message by its "type" to the record the game sends.</summary>
    public void Handle(Player p, string text)
    {
        try
        {
            var msg = JsonDocument.Parse(text).RootElement;
            switch (msg.GetProperty("type").GetString())
            {
                case "move": Move(p, Read<MoveMsg>(msg)); break;
                case "blockChange": BlockChange(p, Read<BlockChangeMsg>(msg)); break;
                case "attack": Attack(p, Read<AttackMsg>(msg)); break;
                case "ability": Ability(p, Read<AbilityMsg>(msg)); break;
                case "guard": Guard(p); break;
                case "death": Death(p); break;
                case "adminSpawn": AdminSpawn(p, Read<AdminSpawnMsg>(msg)); break;
                case "equipGear": Equip(p, Read<EquipGearMsg>(msg)); break;
                case "shopBuy": ShopBuy(p, Read<ShopBuyMsg>(msg)); break;
                case "shopSell": ShopSell(p, Read<ShopSellMsg>(msg)); break;
                case "craft": Craft(p, Read<CraftMsg>(msg)); break;
                case "spendTalent": SpendTalent(p, Read<SpendTalentMsg>(msg)); break;
                case var type when type != null && HandleSocial(p, type, msg): break;
                case var type: Error(p, "error", $"Unknown message type '{type}'."); break;
            }
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Error(p, "error", "Malformed message.");
        }
    }

    private static T Read<T>(JsonElement msg) => msg.Deserialize<T>(GameServerApp.Json)!;

    private static void Move(Player p, MoveMsg m) => (p.X, p.Y, p.Z, p.Yaw) = (m.X, m.Y, m.Z, m.Yaw);

    /// <summary>Harvest: only setting a resource node cell to air is allowed. The first harvested cell
    /// of a node counts one of its resource; each cell regrows after the node's RegrowMs.</summary>
    private void BlockChange(Player p, BlockChangeMsg m)
    {
        var cell = ((int)Math.Floor(m.X), (int)Math.Floor(m.Y), (int)Math.Floor(m.Z));
        if (m.BlockType != Block.Air || !_nodes.TryGetValue(cell, out var node) || _harvested.ContainsKey(cell))
        {
            Send(p, "blockChangeRejected", new BlockChangeRejectedMessage());
            return;
        }
        _harvested[cell] = node.RegrowMs is int ms ? Now + ms : long.MaxValue;
        var owner = _nodeOf[cell];
        _harvestedCellsOfNode[owner] = _harvestedCellsOfNode.GetValueOrDefault(owner) + 1;
        if (_harvestedCellsOfNode[owner] == 1)
        {
            var resource = node.OriginalType switch
            {
                Block.Wood or Block.Leaves => "wood",
                Block.Crystal => "crystal",
                Block.Wheat => "wheat",
                Block.BerryBush => "berry",
                _ => "stone",
            };
            p.C.Inventory[resource] = p.C.Inventory.GetValueOrDefault(resource) + 1;
            p.C.Stats.BlocksMined++;
        }
        Broadcast("blockChange", new BlockChangeMessage { X = cell.Item1, Y = cell.Item2, Z = cell.Item3, BlockType = Block.Air });
    }

    private void Regrow((int X, int Y, int Z) cell)
    {
        _harvested.Remove(cell);
        _harvestedCellsOfNode[_nodeOf[cell]]--;
        Broadcast("blockChange", new BlockChangeMessage { X = cell.X, Y = cell.Y, Z = cell.Z, BlockType = _nodes[cell].OriginalType });
    }

    private static List<JsonElement> Row((int X, int Y, int Z) cell, int blockType) =>
        [JsonSerializer.SerializeToElement($"{cell.X},{cell.Y},{cell.Z}"), JsonSerializer.SerializeToElement(blockType)];

    /// <summary>Each biome's weather turns on and off at random spells around the weather period.</summary>
    private void UpdateWeather(long now)
    {
        foreach (var biome in _weather.Keys.Where(b => now >= _weatherChangeAt[b]).ToList())
        {
            _weather[biome] = !_weather[biome];
            _weatherChangeAt[biome] = now + WeatherSpell();
            Broadcast("weather", new WeatherMessage { Biome = biome, Active = _weather[biome] });
        }
    }

    private long WeatherSpell() => (long)(_weatherSeconds * 1000 * (0.5 + _rng.NextDouble()));

    /// <summary>Night is where the client's sky says so (sin(2πt) below -0.1). Every third night,
    /// starting with the first, is a blood moon (mobs hit harder); dawn ends it.</summary>
    private void UpdateNight()
    {
        var night = Math.Sin(WorldTime * Math.Tau) < -0.1;
        if (night == _night) return;
        _night = night;
        if (night && (long)Days % 3 == 0)
        {
            _bloodMoon = true;
            Broadcast("worldEvent", BloodMoonRises);
        }
        else if (!night && _bloodMoon)
        {
            _bloodMoon = false;
            Broadcast("worldEvent", new WorldEventMessage { Kind = "dawn", Message = "Dawn breaks and the blood moon fades." });
        }
    }

    private static readonly WorldEventMessage BloodMoonRises = new() { Kind = "bloodmoon", Message = "A blood moon rises - monsters hit harder tonight!" };

    private List<RosterEntry> Roster() => _players.Values.Select(p => new RosterEntry
    {
        Id = p.Id, Name = p.C.Name, Color = p.C.AvatarColor, X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw,
        GuildName = GuildOf(p.Hero)?.Name,
        WeaponRarity = GearById(p.Hero, p.Hero.Equipped.Weapon)?.Item.Rarity,
        ArmorRarity = GearById(p.Hero, p.Hero.Equipped.Armor)?.Item.Rarity,
    }).ToList();

    private Player? Online(string? id) => id != null && _players.TryGetValue(id, out var p) ? p : null;

    /// <summary>Another online player by character name (never the asker: two characters may share one).</summary>
    private Player? OnlineByName(Player asker, string? name) => _players.Values.FirstOrDefault(p =>
        p != asker && string.Equals(p.C.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static double Distance(double ax, double ay, double az, double bx, double by, double bz) =>
        Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by) + (az - bz) * (az - bz));

    private void Send(Player p, string type, object payload) => p.Outbox.Writer.TryWrite(Encode(type, payload));

    private void Error(Player p, string type, string message) => Send(p, type, new ErrorMessage { Message = message });

    private void Broadcast(string type, object payload) => SendAll(_players.Values, type, payload);

    private static void SendAll(IEnumerable<Player> players, string type, object payload)
    {
        var text = Encode(type, payload);
        foreach (var p in players) p.Outbox.Writer.TryWrite(text);
    }

    /// <summary>The payload's members beside its "type", as the wire puts them.</summary>
    private static string Encode(string type, object payload)
    {
        var json = JsonSerializer.SerializeToNode(payload, payload.GetType(), GameServerApp.Json)!.AsObject();
        json["type"] = type;
        return json.ToJsonString();
    }
}
