/*
 * Holds part of the Hud's per-instance state: lists of UI controls, a guild key, trade selection
 * data, the chat channel and label lists, each initialized when the Hud is constructed.
 */
using System.Collections.Generic;
using Godot;
using WorldOfDalnozoCraft.Net.Protocol;

namespace WorldOfDalnozoCraft.Ui;

public partial class Hud : CanvasLayer
{
	private readonly List<Button> _abilityButtons = new List<Button>();
	private readonly List<ColorRect> _abilityCooldownOverlays = new List<ColorRect>();

	private string _myGuildKey = "";

	/// <summary>
	/// Readonly, so selections are changed in place rather than by swapping the set; adding an id
	/// twice keeps one entry.
	/// </summary>
	private readonly HashSet<string> _tradeMySelectedItemIds = new HashSet<string>();
	/// <summary>
	/// Unlike the selection set, this cache and the equipped-id set can be reassigned wholesale.
	/// </summary>
	private List<GearItem> _tradeMyGearCache = new List<GearItem>();
	private HashSet<string> _tradeMyEquippedIds = new HashSet<string>();

	private string _chatChannel = "global";

	private List<Panel> _bigPanels = new List<Panel>();

	private readonly List<Label> _activeToasts = new List<Label>();
	private readonly List<Label> _chatLines = new List<Label>();
}
