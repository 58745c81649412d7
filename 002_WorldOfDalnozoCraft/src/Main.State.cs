using System.Collections.Generic;
using Godot;
using GColor = Godot.Color;
using WorldOfDalnozoCraft.Entities;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Systems;
using WorldOfDalnozoCraft.Ui;
using WorldOfDalnozoCraft.World;

namespace WorldOfDalnozoCraft;

/// <summary>
/// Main 3D scene: resource nodes, harvest, inventory, crafting.
/// </summary>
public partial class Main : Node3D
{
    // Replace with the Mi11's LAN / Tailscale IP so a phone on the same Wi-Fi
    // can reach the server too. For local PC-only
    // testing "127.0.0.1" works just as well.
    [Export] public string HttpBaseUrl = "http://10.7.13.81:8420";
    /// <summary>
    /// Points at the same host and port as HttpBaseUrl, using the WebSocket scheme, so the two
    /// addresses have to be changed together.
    /// </summary>
    [Export] public string WsBaseUrl = "ws://10.7.13.81:8420";
    [Export] public float HarvestRange = 6.0f;
    [Export] public float AttackRange = 3.2f;

    [Export] public string AutoTestScreenshotPath = "user://phase2_main.png";

    [Export] public float InteractRange = 4.5f;

    private readonly Dictionary<string, MobInstance> _mobs = new();
    private readonly Dictionary<string, RemotePlayerInstance> _remotePlayers = new();
    private readonly Dictionary<string, NpcInstance> _npcs = new();

    /// <summary>Client's quest manager.</summary>
    private readonly QuestManager _questManager = new();

    /// <summary>
    /// Keyed by integer voxel cell coordinates, so each cell holds at most one resource node.
    /// </summary>
    private readonly Dictionary<(int, int, int), ResourceNodeInstance> _nodesByCell = new();
    /// <summary>
    /// Harvested cells wait here until DrainHarvestQueue sends them, first in, first out.
    /// </summary>
    private readonly Queue<(int, int, int)> _pendingHarvestCells = new();
    /// <summary>
    /// An estimate that starts at the same 100 as a fresh local health pool.
    /// </summary>
    private double _duelOpponentHealthApprox = 100.0;

    private double _currentHealth = 100.0;
    private double _maxHealth = 100.0;

    /// <summary>Count per item id.</summary>
    private readonly Dictionary<string, int> _inventory = new();
    /// <summary>
    /// Reassigned as a whole rather than edited in place, which is why it is not readonly.
    /// </summary>
    private List<GearItem> _gearItems = new();
    private EquippedSlots _equipped = new();
    private GearBonuses _bonuses = new();

    /// <summary>Class (warrior/mage/...) — drives the action-bar contents.</summary>
    private ClassData _classData = Classes.All["warrior"];

    /// <summary>Per-ability cooldown timer (key -> seconds remaining).</summary>
    private readonly Dictionary<string, double> _abilityCooldowns = new();

    /// <summary>Talent ranks spent per talent id.</summary>
    private Dictionary<string, int> _talents = new();

    private static readonly GColor HitSparkColor = GColor.Color8(255, 230, 168);
    private static readonly GColor DamageTakenColor = GColor.Color8(224, 58, 58);
    private static readonly GColor HealColor = GColor.Color8(90, 214, 122);
    private static readonly GColor LevelUpColor = GColor.Color8(255, 216, 74);

    /// <summary>
    /// Admin give and spawn commands choose only from these fixed lists.
    /// </summary>
    private static readonly string[] AdminGiveableItems = new string[] { "wood", "stone", "dirt", "sand", "leaves", "plank", "torch" };
    private static readonly string[] AdminSpawnableMobs = new string[] { "goblin", "skeleton", "wolf", "spider", "orc_brute", "dark_knight", "troll_boss" };
}
