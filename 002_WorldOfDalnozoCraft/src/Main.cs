/*
 * Builds the playable world once at startup, routes HUD requests to the game socket, and joins the
 * server either through the auth screen or, when AutoTest is set, with a generated test account.
 * _Ready resolves the server URLs, creates the HUD, and subscribes its request events to socket
 * sends. It then generates terrain from one height field, spawns resource nodes into a cell
 * lookup, builds the settlements and decorations, and creates the root nodes that other code
 * fills. The public Test* members form a harness: each checks its preconditions, usually moves the
 * local player beside a target, and then goes through the same send or handler path as normal
 * play. They return false when nothing was attempted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Entities;
using WorldOfDalnozoCraft.Systems;
using WorldOfDalnozoCraft.World;
using WorldOfDalnozoCraft.Ui;
using WorldKernel;
using System.Threading.Tasks;

namespace WorldOfDalnozoCraft;

public partial class Main : Node3D
{
    /// <summary>
    /// When true, _Ready shows the HUD at once, skips the auth screen and logs in with a throwaway
    /// account instead.
    /// </summary>
    [Export]
    public bool AutoTest;

    private double _autoTestTimer;
    private int _autoTestStep;
    private bool _autoTestDone;

    /// <summary>
    /// Assigned in _Ready before any world building reads it; the null! initialiser only silences
    /// nullable warnings, so it must not be used before _Ready runs.
    /// </summary>
    private HeightField _heightField = null!;
    private AccountClient? _account;
    private GameSocket? _socket;
    private AuthScreen? _authScreen;
    private Entities.Player? _player;
    private Camera3D? _camera;
    private Hud _hud = null!;
    private TouchControls? _touch;
    private Node3D _world = null!;
    private DayNightCycle? _dayNight;
    private WeatherEffects? _weatherFx;
    /// <summary>
    /// These roots are created and attached in _Ready; like the other null! fields they are invalid
    /// until then.
    /// </summary>
    private Node3D _mobsRoot = null!;
    private Node3D _playersRoot = null!;
    private Node3D _npcsRoot = null!;
    private Node3D _effectsRoot = null!;
    private AudioManager? _audio;
    private bool _bloodMoonActive;
    private bool _insideDungeonNow;
    private double _musicPollTimer;
    private int _currentStreak;
    private int _bestStreak;
    private string? _currentDialogueNpcId;
    private string? _selfId;
    private const int HarvestSendsPerTick = 6;
    private string? _currentTargetId;
    private bool _autoAttackActive;
    private string? _duelOpponentId;
    private string? _duelOpponentName;
    private string? _partyId;
    private int _duelTestRounds;
    private bool _duelWalkoutDone;
    private bool _duelWalkoutSynced;
    private int _duelWalkSteps;
    private bool _wasInsideDungeonDuringTest;
    private bool _dailyAutoCompleted;
    private bool _tookDamageDuringTest;
    private double _attackCooldown;
    private double _dailyTrackerRefresh;
    private double _moveSendTimer;
    private string? _currentZoneId;
    private bool _wasInsideDungeon;
    private Character? _character;
    private int _gold;
    private string? _currentVendorId;
    private int _skillPoints;
    private bool _amTradeA;
    private string? _lastBossLabel;
    private string? _lastBossOutcome;
    private ulong _lastBossHitMs;
    private const float VoidCatchY = -25f;
    private double? _serverSelfX;
    private double? _serverSelfZ;

    /// <summary>True while the game socket is connected.</summary>
    public bool IsJoinedToServer => _socket?.Connected ?? false;

    public int MobCount => _mobs.Count;
    public int RemotePlayerCount => _remotePlayers.Count;
    /// <summary>
    /// Distinct is needed because RegisterNode stores a node under every cell it occupies, so a
    /// node covering four cells appears four times in Values but counts once.
    /// </summary>
    public int ResourceNodeCount => _nodesByCell.Values.Distinct().Count();
    public int HarvestedNodeCount => _nodesByCell.Values.Distinct().Count(n => n.Harvested);
    public int Gold => _gold;
    public Entities.Player? DebugPlayer => _player;
    public int GearCount => _gearItems.Count;
    public Dictionary<string, int> DebugInventory => _inventory;
    public double DebugHealth => _currentHealth;
    public int DebugSkillPoints => _skillPoints;

    /// <summary>
    /// Uses ability slot 0 when a target is selected, otherwise slot 2. It reports success only if
    /// that ability's cooldown grew after the cast attempt; a cooldown with no entry reads as 0, so
    /// any first cast that sets one counts.
    /// </summary>
    public bool TestCastAbility()
    {
        if (_socket == null || !_socket.Connected) return false;
        int index = _currentTargetId != null ? 0 : 2;
        double before = _abilityCooldowns.GetValueOrDefault(_classData.Abilities[index].Id);
        TryCastAbility(index);
        return _abilityCooldowns.GetValueOrDefault(_classData.Abilities[index].Id) > before;
    }

    public bool TestBuyFromVendor()
    {
        if (_player == null || _socket == null || !_socket.Connected) return false;
        // Pick the nearest vendor, then teleport next to it so the purchase is in range.
        var nearest = WorldKernel.Village.Vendors.OrderBy(v => System.Math.Sqrt(
            System.Math.Pow(v.X - _player.GlobalPosition.X, 2)
            + System.Math.Pow(v.Z - _player.GlobalPosition.Z, 2))).FirstOrDefault();
        if (nearest == null) return false;
        // Places the player one unit along +X from the vendor at the current height, and records
        // the vendor so the HUD shop handlers send to it.
        _player.GlobalPosition = new Vector3((float)nearest.X + 1f, _player.GlobalPosition.Y, (float)nearest.Z);
        _currentVendorId = nearest.Id;
        // The server checks the range from the last move it got, so the new position goes first.
        _socket.SendMove(_player.Position.X, _player.Position.Y, _player.Position.Z, _player.Rotation.Y, 100);
        // Buys a single wood item; the server decides whether the purchase succeeds, so true only
        // means the request went out.
        _socket.SendShopBuy(nearest.Id, "wood", 1);
        return true;
    }

    /// <summary>
    /// The recipe and the local inventory are checked before sending, so a false return means no
    /// craft request was sent.
    /// </summary>
    public bool TestCraft(string recipeId)
    {
        if (_socket == null || !_socket.Connected) return false;
        var recipe = CraftingRecipes.All.FirstOrDefault(r => r.Id == recipeId);
        if (recipe == null || !CraftingRecipes.CanCraft(recipe, _inventory)) return false;
        _socket.SendCraft(recipeId);
        return true;
    }

    public bool TestHarvestNearestNode()
    {
        if (_player == null) return false;
        // Picks the closest node that is not yet harvested; Distinct collapses the per-cell
        // duplicates before sorting.
        var node = _nodesByCell.Values.Distinct()
            .Where(n => !n.Harvested)
            .OrderBy(n => n.GlobalPosition.DistanceTo(_player.GlobalPosition))
            .FirstOrDefault();
        if (node == null) return false;
        // Offsets 1.5 units on +X so the player stands beside the node rather than inside it when
        // harvesting through the normal path.
        _player.GlobalPosition = node.GlobalPosition + new Vector3(1.5f, 0, 0);
        HarvestNode(node);
        return true;
    }

    public bool TestAttackNearestMob()
    {
        if (_player == null || _socket == null || !_socket.Connected) return false;
        // Dead mobs (Health 0 or below) are skipped, so false also covers the case where every
        // known mob is dead.
        var mob = _mobs.Values.Where(m => m.Health > 0)
            .OrderBy(m => m.GlobalPosition.DistanceTo(_player.GlobalPosition))
            .FirstOrDefault();
        if (mob == null) return false;
        _player.GlobalPosition = mob.GlobalPosition + new Vector3(1.5f, 0, 0);
        _currentTargetId = mob.Id;
        // Zeroes the local attack cooldown so this forced attack does not leave a pending delay on
        // the player's own attacks.
        _attackCooldown = 0;

        _socket.SendAttack(mob.Id, "sword");
        // Plays local hit feedback with zero damage right away; it does not wait for any server
        // result.
        CombatFeedback.OnPlayerHit(mob.GlobalPosition, 0, false, "physical");
        return true;
    }

    public bool TestChallengeNearestPlayerToDuel()
    {
        if (_player == null || _socket == null || !_socket.Connected) return false;
        // The nearest remote player is chosen with no range limit or teleport, and the request is
        // addressed by player name rather than id.
        var player = _remotePlayers.Values
            .OrderBy(p => p.GlobalPosition.DistanceTo(_player.GlobalPosition))
            .FirstOrDefault();
        if (player == null) return false;
        _socket.SendDuelRequest(player.PlayerName);
        return true;
    }

    public bool TestInviteNearestPlayerToParty()
    {
        if (_player == null || _socket == null || !_socket.Connected) return false;
        var player = _remotePlayers.Values
            .OrderBy(p => p.GlobalPosition.DistanceTo(_player.GlobalPosition))
            .FirstOrDefault();
        if (player == null) return false;
        _socket.SendPartyInvite(player.PlayerName);
        return true;
    }

    public string? DebugPartyId => _partyId;

    public bool TestAttackDuelOpponent()
    {
        // Needs a known duel opponent id, and that opponent must also be present among the remote
        // players.
        if (_player == null || _socket == null || !_socket.Connected || _duelOpponentId == null) return false;
        if (!_remotePlayers.TryGetValue(_duelOpponentId, out var opponent)) return false;
        _player.GlobalPosition = opponent.GlobalPosition + new Vector3(1.5f, 0, 0);
        _socket.SendAttackPlayer(_duelOpponentId, "sword");
        CombatFeedback.OnPlayerHit(opponent.GlobalPosition, 0, false, "physical");
        return true;
    }

    public void TestTakeDamage(double amount)
    {
        // Feeds a synthetic attack message through the same handler the server messages use, so
        // health, feedback and related state change exactly as in a real hit.
        OnMobAttack(new MobAttackMessage { MobType = "test_dummy", Damage = amount });
    }

    public bool TestTalkToNpc(string npcId)
    {
        // Fails for an unknown NPC id; otherwise the player is moved beside the NPC so the
        // interaction starts as if walked up to.
        if (_player == null || !_npcs.TryGetValue(npcId, out var npc)) return false;
        _player.GlobalPosition = npc.GlobalPosition + new Vector3(1.5f, 0, 0);
        InteractWithNpc(npc);
        return true;
    }

    public bool TestAcceptQuest(string questId)
    {
        var quest = _questManager.Quests.FirstOrDefault(q => q.Def.Id == questId);
        // Unknown or already accepted quests return false; markers refresh because accepting can
        // change what an NPC offers.
        if (quest == null || quest.Accepted) return false;
        _questManager.AcceptQuest(questId);
        RefreshNpcMarkers();
        return true;
    }

    public bool TestTurnInReadyQuest(string npcId)
    {
        var (available, accepted, ready) = _questManager.QuestsFor(npcId);
        // Only the first ready quest for that NPC is turned in, even when several are ready.
        var quest = ready.FirstOrDefault();
        if (quest == null) return false;
        TurnInQuest(quest.Def.Id);
        return true;
    }

    public int DebugActiveQuestCount => _questManager.Active.Count;
    public int DebugCompletedQuestCount => _questManager.Completed.Count;

    public override void _Ready()
    {
        GD.Print("=== Main scene starting ===");
        InputActions.EnsureRegistered();
        GameSettings.Load();
        // The resolved pair overwrites both base URLs before the AccountClient or any socket code
        // reads them.
        var resolved = ServerConfig.Resolve(HttpBaseUrl, WsBaseUrl);
        HttpBaseUrl = resolved.Item1;
        WsBaseUrl = resolved.Item2;
        GD.Print($"server: {HttpBaseUrl} / {WsBaseUrl}");

        _hud = new Hud();
        AddChild(_hud);
        // In normal play the HUD starts hidden, so only the auto-test run shows it from the first
        // frame.
        _hud.Visible = AutoTest;
        _touch = new TouchControls { Hud = _hud };
        _hud.AddChild(_touch);
        _hud.AbilityCastRequested += TryCastAbility;
        _hud.GearEquipRequested += (itemId, slot) =>
        {
            _socket?.SendEquip(itemId, slot);
            // Equipping is sent to the server and also counted toward quests locally; markers
            // refresh because the equip may make a quest ready.
            _questManager.RecordEquip(OnQuestReady);
            RefreshNpcMarkers();
        };
        // Buy and sell are ignored while no vendor is selected, and each click moves exactly one
        // item.
        _hud.ShopBuyRequested += (itemId) => { if (_currentVendorId != null) _socket?.SendShopBuy(_currentVendorId, itemId, 1); };
        _hud.ShopSellRequested += (itemId) => { if (_currentVendorId != null) _socket?.SendShopSell(_currentVendorId, itemId, 1); };
        // The null-conditional sends do nothing until a socket exists, so HUD actions before
        // joining are simply dropped.
        _hud.CraftRequested += (recipeId) => { _socket?.SendCraft(recipeId); };
        _hud.TalentSpendRequested += (talentId) => { _socket?.SendSpendTalent(talentId); };
        _hud.PartyLeaveRequested += () => { _socket?.SendPartyLeave(); };
        _hud.GuildCreateRequested += (name) => { _socket?.SendGuildCreate(name); };
        _hud.GuildLeaveRequested += () => { _socket?.SendGuildLeave(); };
        _hud.GuildDisbandRequested += () => { _socket?.SendGuildDisband(); };
        _hud.GuildKickRequested += (targetKey) => { _socket?.SendGuildKick(targetKey); };
        _hud.GuildPromoteRequested += (targetKey) => { _socket?.SendGuildPromote(targetKey); };
        _hud.GuildDemoteRequested += (targetKey) => { _socket?.SendGuildDemote(targetKey); };
        _hud.TradeOfferChanged += (gold, itemIds) => { _socket?.SendTradeOffer(gold, itemIds); };
        _hud.TradeConfirmRequested += () => { _socket?.SendTradeConfirm(); };
        _hud.TradeCancelRequested += () => { _socket?.SendTradeCancel(); };
        _hud.ChatSendRequested += (text, channel) => { _socket?.SendChat(text, channel); };
        _hud.SettingsChanged += () => {
            _player?.ApplyFov();
            _audio?.RefreshVolumes();
            GameSettings.Save();
        };
        _hud.PauseMenuAction += HandleMenuAction;
        _hud.AdminCommandSubmitted += ExecuteAdminCommand;
        // After accepting, the current zone is recorded again so a visit objective for the zone
        // the player already stands in can complete without leaving and returning; progress is
        // saved straight away.
        _hud.QuestAcceptRequested += (id) => { _questManager.AcceptQuest(id); if (_currentZoneId != null) _questManager.RecordVisit(_currentZoneId, OnQuestReady); RefreshNpcMarkers(); RefreshCurrentDialogue(); SaveProgress(); };
        _hud.QuestTurnInRequested += TurnInQuest;
        _hud.DialogueShopRequested += () =>
        {
            // The shop panel opens only when a vendor was set, and it is filled with the current
            // inventory before it is shown.
            if (_currentVendorId == null) return;
            _hud.HideDialogue();
            _hud.UpdateShopPanel(_inventory);
            _hud.SetShopPanelVisible(true);
        };

        _heightField = new HeightField(WorldConfig.WorldSize, WorldConfig.WorldHeight, WorldConfig.WorldSeed);
        // Day/night and weather are created here so they are visible from the moment the menu shows.
        _dayNight = DayNightCycle.Create(this);
        _weatherFx = WeatherEffects.Create(this);
        _world = new Node3D { Name = "World" };
        AddChild(_world);
        // Every region call below uses the same rectangle, from (-10, -36) to (regionMaxX, 76), so
        // terrain, walls, resources and decorations stay aligned; changing one bound means
        // changing all of them.
        const int regionMaxX = 280;
        WorldBuilder.BuildRegion(_world, _heightField, -10, -36, regionMaxX, 76, 30);
        WorldBuilder.BuildBoundaryWalls(_world, -10, -36, regionMaxX, 76);
        // Collects the XZ positions of trees, ore and crops for SettlementBuilder. Crystals are
        // spawned later and are not included.
        var resourcePositions = new List<Vector2>();
        var resourceNodes = ResourceNodeSpawner.SpawnTreesAndOre(_world, _heightField, WorldConfig.WorldSize, WorldConfig.WorldSeed, -10, -36, regionMaxX, 76);
        resourceNodes.ForEach(RegisterNode);
        var cropNodes = ResourceNodeSpawner.SpawnCrops(_world, _heightField, -10, -36, regionMaxX, 76);
        cropNodes.ForEach(RegisterNode);
        // Reads each node's local Position, not its global one, taking X and Z as the ground-plane
        // coordinates.
        foreach (var node in resourceNodes.Concat(cropNodes))
            resourcePositions.Add(new Vector2(node.Position.X, node.Position.Z));
        DungeonBuilder.Build(_world, _heightField);
        VillageBuilder.Build(_world, _heightField);
        SettlementBuilder.Build(_world, _heightField, resourcePositions);
        DuskmereBuilder.Build(_world, _heightField);
        LandmarkBuilder.Build(_world, _heightField);
        ResourceNodeSpawner.SpawnCrystals(_world, _heightField).ForEach(RegisterNode);
        // Cosmetic set dressing only.
        DecorationSpawner.SpawnGrassClutter(_world, _heightField, -10, -36, regionMaxX, 76);
        DecorationSpawner.SpawnBoulders(_world, _heightField, -10, -36, regionMaxX, 76);
        DecorationSpawner.SpawnWildflowers(_world, _heightField, -10, -36, regionMaxX, 76);
        DecorationSpawner.SpawnDuskmereFlora(_world, _heightField);

        _mobsRoot = new Node3D { Name = "Mobs" };
        AddChild(_mobsRoot);

        _playersRoot = new Node3D { Name = "Players" };
        AddChild(_playersRoot);

        _effectsRoot = new Node3D { Name = "Effects" };
        AddChild(_effectsRoot);

        _audio = new AudioManager { Name = "Audio" };
        AddChild(_audio);

        _npcsRoot = new Node3D { Name = "Npcs" };
        AddChild(_npcsRoot);
        // NPCs are spawned only after their root exists; the root must be attached before this
        // call.
        SpawnNpcs();

        if (AutoTest)
        {
            // The connect task is discarded with _ because it catches and logs its own exceptions;
            // the return skips creating the auth screen.
            _ = ConnectThrowawayAndJoinAsync();
            return;
        }

        _account = new AccountClient(HttpBaseUrl);
        _authScreen = new AuthScreen(_account);
        _authScreen.CharacterChosen += OnCharacterChosen;
        AddChild(_authScreen);
    }

    private void RegisterNode(ResourceNodeInstance node)
    {
        foreach (var cell in node.Cells)
            _nodesByCell[cell] = node;
    }

    private void OnCharacterChosen(AccountClient account, Character character)
    {
        _account = account;
        _character = character;
        if (_authScreen != null)
        {
            // QueueFree defers the removal to the end of the frame, and the field is cleared first
            // so nothing keeps using the screen before JoinWorld.
            _authScreen.QueueFree();
            _authScreen = null;
        }
        JoinWorld();
    }

    private async Task ConnectThrowawayAndJoinAsync()
    {
        try
        {
            // The millisecond timestamp makes each run's email unique, so every auto-test run
            // creates a fresh account.
            var email = $"godot-phase2-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}@example.com";
            _account = new AccountClient(HttpBaseUrl);
            var account = await _account.LoginForTestAsync(email);
            GD.Print($"login OK: {account.Email}");
            _character = await _account.CreateCharacterAsync("Phase2Bot", "warrior", "#4287f5", null);
            // The character returned by selection replaces the one from creation, so JoinWorld
            // uses the server's selected record.
            _character = await _account.SelectCharacterAsync(_character.Id);
            JoinWorld();
        }
        catch (Exception ex)
        {
            // Any failure in login, creation, selection or joining ends the attempt with a log
            // line; there is no retry.
            GD.PrintErr($"connect failed: {ex}");
        }
    }
}
