/*
 * Builds the whole heads-up display in code when the node is ready, then acts as a passive view.
 * The game pushes state into it through the Update, Toast, AppendChat and ability methods, and the
 * HUD reports clicks and typed text back only by raising events, never by changing game state
 * itself. Most interface fields start as null! and are assigned in _Ready, so no update method may
 * be called before the node has entered the tree. The large panels are kept mutually exclusive
 * through ShowOnly, and the toast and chat lines are held in capped lists so old labels are freed.
 */
using System;
using System.Collections.Generic;
using Godot;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.Ui;

/// <summary>
/// Heads-up display: player/target frames, action bar, gear and shop panels,
/// toast log. Everything is built in code.
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Assigned in _Ready; until then these are null despite the non-nullable type.
    /// </summary>
    private ProgressBar _healthBar = null!, _manaBar = null!, _xpBar = null!;
    private Label _nameLevelLabel = null!, _goldLabel = null!;
    private VBoxContainer _targetFrame = null!;
    private Label _targetNameLabel = null!;
    private ProgressBar _targetHealthBar = null!;
    private VBoxContainer _toastLog = null!;
    private Label _hintLabel = null!;
    private Label _resourceLabel = null!;
    private HBoxContainer _abilityBar = null!;
    private Panel _gearPanel = null!;
    private VBoxContainer _gearList = null!;
    private Label _gearBonusLabel = null!;

    private Panel _shopPanel = null!;
    private VBoxContainer _shopList = null!;

    private Panel _craftPanel = null!;
    private VBoxContainer _craftList = null!;

    private Panel _talentPanel = null!;
    private VBoxContainer _talentList = null!;
    private Label _skillPointsLabel = null!;

    private Panel _dialoguePanel = null!;
    private Label _dialogueNameLabel = null!;
    private VBoxContainer _dialogueList = null!;
    private Button _dialogueShopButton = null!;

    private Panel _questLogPanel = null!;
    private VBoxContainer _questLogList = null!;

    private Panel _duelRequestPanel = null!;
    private Label _duelRequestLabel = null!;
    private Action? _duelRequestAccept;
    private Action? _duelRequestDecline;

    private Panel _duelChallengePanel = null!;
    private Label _duelChallengeLabel = null!;
    private Action? _duelChallengeConfirm;

    private Panel _settingsPanel = null!;

    /// <summary>
    /// Each of these events only reports a player choice; subscribers decide what to do with it,
    /// and nothing happens if no one subscribes.
    /// </summary>
    public event Action? PartyLeaveRequested;

    public event Action<string>? GuildCreateRequested;
    public event Action? GuildLeaveRequested, GuildDisbandRequested;
    public event Action<string>? GuildKickRequested, GuildPromoteRequested, GuildDemoteRequested;

    private Panel _tradePanel = null!;
    private Label _tradeTitleLabel = null!;
    private SpinBox _tradeMyGoldBox = null!;
    private VBoxContainer _tradeMyItemList = null!;
    private Label _tradeTheirOfferLabel = null!, _tradeStatusLabel = null!;
    private Button _tradeConfirmButton = null!;
    public event Action<int, List<string>>? TradeOfferChanged;
    public event Action? TradeConfirmRequested, TradeCancelRequested;

    private Panel _tradeInvitePanel = null!;
    private Label _tradeInviteLabel = null!;
    private Action? _tradeInviteAccept;
    private Action? _tradeInviteDecline;

    private VBoxContainer _chatLog = null!;
    private LineEdit _chatInput = null!;
    public event Action<string, string>? ChatSendRequested;

    /// <summary>
    /// Carries the zero-based slot index of the pressed ability button, which is also its index in
    /// the class's ability array.
    /// </summary>
    public event Action<int>? AbilityCastRequested;
    public event Action<string, string>? GearEquipRequested;
    public event Action<string>? ShopBuyRequested, ShopSellRequested, CraftRequested, TalentSpendRequested;
    public event Action<string>? QuestAcceptRequested, QuestTurnInRequested;
    public event Action? DialogueShopRequested;
    public event Action? SettingsChanged;

    public override void _Ready()
    {
        // Draws the HUD above canvas layers with lower numbers, including the default layer 1 that
        // the world view uses.
        Layer = 10;

        // Fills the screen but ignores the mouse, so clicks on empty HUD space still reach the 3D
        // world underneath.
        var root = new Control { AnchorRight = 1f, AnchorBottom = 1f, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        // Player unit frame (top-left).
        var box = new VBoxContainer { Position = new Vector2(16, 16), CustomMinimumSize = new Vector2(260, 0) };
        root.AddChild(box);
        _nameLevelLabel = new Label { Text = "Dalnozo  Lv 1" };
        box.AddChild(_nameLevelLabel);
        _healthBar = MakeBar(new Color(0.75f, 0.15f, 0.15f));
        box.AddChild(_healthBar);
        _manaBar = MakeBar(new Color(0.20f, 0.35f, 0.85f));
        box.AddChild(_manaBar);
        _xpBar = MakeBar(new Color(0.60f, 0.30f, 0.85f));
        // Overrides the 14-pixel height that MakeBar set, making the XP bar a thinner strip.
        _xpBar.CustomMinimumSize = new Vector2(0, 8);
        box.AddChild(_xpBar);
        _goldLabel = new Label { Text = "🪙 0" };
        box.AddChild(_goldLabel);

        // Target frame (top-center).
        _targetFrame = new VBoxContainer { Position = new Vector2(400, 16), CustomMinimumSize = new Vector2(220, 0), Visible = false };
        root.AddChild(_targetFrame);
        _targetNameLabel = new Label { Text = "" };
        _targetFrame.AddChild(_targetNameLabel);
        _targetHealthBar = MakeBar(new Color(0.80f, 0.70f, 0.10f));
        _targetFrame.AddChild(_targetHealthBar);

        // Starts hidden, so an empty party frame is never shown.
        _partyFrame = new VBoxContainer { Position = new Vector2(16, 120), CustomMinimumSize = new Vector2(220, 0), Visible = false };
        root.AddChild(_partyFrame);
        _partyTitleLabel = new Label { Text = "Party" };
        _partyFrame.AddChild(_partyTitleLabel);
        _partyMemberList = new VBoxContainer();
        _partyFrame.AddChild(_partyMemberList);
        var leavePartyButton = new Button { Text = "Leave Party" };
        leavePartyButton.Pressed += () => PartyLeaveRequested?.Invoke();
        _partyFrame.AddChild(leavePartyButton);

        // Resource bar and minimap (top-right), chat (left).
        _resourceLabel = new Label
        {
            Position = new Vector2(-260, 16), AnchorLeft = 1f, AnchorRight = 1f,
            HorizontalAlignment = HorizontalAlignment.Right,
            CustomMinimumSize = new Vector2(240, 0),
        };
        root.AddChild(_resourceLabel);
        // Anchored to the right edge, so the negative x offset puts the minimap 166 pixels left of
        // that edge whatever the window width.
        _minimapView = new WorldMapView
        {
            Compact = true,
            AnchorLeft = 1f,
            AnchorRight = 1f,
            Position = new Vector2(-166, 46),
            CustomMinimumSize = new Vector2(150, 150),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        root.AddChild(_minimapView);
        _dailyTracker = new VBoxContainer
        {
            AnchorLeft = 1f,
            AnchorRight = 1f,
            Position = new Vector2(-260, 208),
            CustomMinimumSize = new Vector2(240, 0),
        };
        root.AddChild(_dailyTracker);
        _chatLog = new VBoxContainer { Position = new Vector2(16, 330), CustomMinimumSize = new Vector2(420, 0) };
        root.AddChild(_chatLog);
        _chatInput = new LineEdit
        {
            Position = new Vector2(16, 452),
            CustomMinimumSize = new Vector2(420, 0),
            PlaceholderText = "Enter to chat, /g for guild chat, Esc to cancel",
            Visible = false,
        };
        // Typed text goes to the global channel unless it starts with "/g ". For example, "/g hi"
        // is sent to guild as "hi". A bare "/g" trims to "/g", has no trailing space, and is sent
        // to global as is. "/g    " also trims to "/g" and is sent to global. Nothing is sent if
        // the remaining text is empty.
        _chatInput.TextSubmitted += text =>
        {
            string trimmed = text.Trim();
            if (trimmed.Length > 0)
            {
                string channel = "global";
                if (trimmed.StartsWith("/g ", StringComparison.OrdinalIgnoreCase))
                {
                    channel = "guild";
                    // Drops the three characters of "/g " and trims again, so extra spaces after
                    // the prefix are not sent.
                    trimmed = trimmed[3..].Trim();
                }
                if (trimmed.Length > 0)
                    ChatSendRequested?.Invoke(trimmed, channel);
            }
            // Runs even when nothing was sent, so pressing Enter on an empty line also closes and
            // clears the input.
            CloseChatInput();
        };
        root.AddChild(_chatInput);

        // Toast log (left side, below chat).
        _toastLog = new VBoxContainer { Position = new Vector2(16, 460), CustomMinimumSize = new Vector2(420, 0) };
        root.AddChild(_toastLog);

        // Ability bar (bottom-center).
        _abilityBar = new HBoxContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f,
            Position = new Vector2(-90, 560),
        };
        root.AddChild(_abilityBar);

        _hintLabel = new Label
        {
            Text = "LMB: attack/harvest/talk · Shift+LMB player: party · Ctrl+LMB: trade · Alt+LMB: guild invite · Enter: chat · WASD move · Space jump · Shift sprint · 1-3 abilities · I gear · K craft · B shop · T talents · C character · G guild · L quests · M map · P settings · Esc: menu",
            AnchorLeft = 0, AnchorRight = 1,
            Position = new Vector2(0, 626),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        root.AddChild(_hintLabel);

        // Each Build call assigns its panel fields, so these calls must finish before the
        // _bigPanels list below captures those references.
        BuildGearPanel(root);
        BuildShopPanel(root);
        BuildCraftPanel(root);
        BuildTalentPanel(root);
        BuildDialoguePanel(root);
        BuildQuestLogPanel(root);
        BuildDuelPanels(root);
        BuildPartyInvitePanel(root);
        BuildGuildPanel(root);
        BuildGuildInvitePanel(root);
        BuildTradePanel(root);
        BuildTradeInvitePanel(root);
        BuildSettingsPanel(root);
        BuildPauseMenuPanel(root);
        BuildCharacterPanel(root);
        BuildMapPanel(root);
        BuildAdminPanel(root);
        // Only these panels take part in ShowOnly and the first loop of AnyModalOpen. The small
        // duel, party, guild and trade popups are handled separately.
        _bigPanels = new List<Panel> { _gearPanel, _shopPanel, _craftPanel, _talentPanel, _dialoguePanel, _questLogPanel, _settingsPanel, _characterPanel, _mapPanel, _pauseMenuPanel, _guildPanel, _adminPanel };
    }

    /// <summary>
    /// Hides every other big panel first, so opening one panel, such as the shop, closes any other,
    /// such as the gear panel.
    /// </summary>
    private void ShowOnly(Panel panel)
    {
        foreach (var p in _bigPanels)
            if (p != panel) p.Visible = false;
        panel.Visible = true;
    }

    /// <summary>True when any modal panel or the chat input is open.</summary>
    public bool AnyModalOpen
    {
        get
        {
            foreach (var p in _bigPanels)
                if (p.Visible) return true;
            return _duelRequestPanel.Visible || _duelChallengePanel.Visible || _partyInvitePanel.Visible || _guildInvitePanel.Visible || _tradePanel.Visible || _tradeInvitePanel.Visible || _chatInput.Visible;
        }
    }

    /// <summary>Closes the big panels, the duel challenge, an open trade and the chat input.</summary>
    public void CloseDismissablePanels()
    {
        foreach (var p in _bigPanels)
            p.Visible = false;
        _duelChallengePanel.Visible = false;
        if (_tradePanel.Visible)
        {
            _tradePanel.Visible = false;
            TradeCancelRequested?.Invoke();
        }
        if (_chatInput.Visible)
            CloseChatInput();
    }

    /// <summary>
    /// A new bar is full, 100 of 100, until the first update sets real limits. Overriding the
    /// "fill" stylebox colours only the filled part.
    /// </summary>
    private static ProgressBar MakeBar(Color color)
    {
        var bar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = 100, ShowPercentage = false };
        bar.CustomMinimumSize = new Vector2(0, 14);
        var style = new StyleBoxFlat { BgColor = color };
        bar.AddThemeStyleboxOverride("fill", style);
        return bar;
    }

    // ---------- Updates driven by the game ----------

    public void UpdateUnitFrame(string name, int level, double health, double maxHealth, double mana, double maxMana,
                                double xp, double xpToLevel, int gold, string? title)
    {
        // A title appears in guillemets, for example: Name «Hero»  Lv 5. When the title is null or
        // empty it is left out.
        _nameLevelLabel.Text = string.IsNullOrEmpty(title) ? $"{name}  Lv {level}" : $"{name} «{title}»  Lv {level}";
        // Keeps the maximum at 1 or more, so a zero maximum, such as a class with no mana, gives
        // an empty bar instead of a zero range.
        _healthBar.MaxValue = Math.Max(1, maxHealth);
        _healthBar.Value = health;
        _manaBar.MaxValue = Math.Max(1, maxMana);
        _manaBar.Value = mana;
        _xpBar.MaxValue = Math.Max(1, xpToLevel);
        _xpBar.Value = xp;
        _goldLabel.Text = $"🪙 {gold}";
    }

    public void UpdateTargetFrame(string? name, double health, double maxHealth)
    {
        // A null name means there is no target, so the frame is hidden and the health values are
        // ignored.
        if (name == null)
        {
            _targetFrame.Visible = false;
            return;
        }
        _targetFrame.Visible = true;
        _targetNameLabel.Text = name;
        _targetHealthBar.MaxValue = Math.Max(1, maxHealth);
        _targetHealthBar.Value = health;
    }

    /// <summary>
    /// Shows only the six tracked items, in this fixed order. Any other inventory keys are not
    /// displayed.
    /// </summary>
    public void UpdateResourceBar(Dictionary<string, int> inventory)
    {
        string[] keys = { "wood", "stone", "plank", "crystal", "health_potion", "mana_potion" };
        string[] icons = { "🪵", "🪨", "🟫", "💎", "🧪", "🔮" };
        var parts = new List<string>();
        for (int i = 0; i < keys.Length; i++)
        {
            int n = inventory.GetValueOrDefault(keys[i]);
            // Items with a zero count are left out, so an empty inventory gives an empty label.
            // For wood 3 and crystal 1 the text is "🪵3  💎1".
            if (n > 0) parts.Add($"{icons[i]}{n}");
        }
        _resourceLabel.Text = string.Join("  ", parts);
    }

    public void Toast(string text, double seconds = 2.5)
    {
        // Each toast is its own label, and each one expires on its own timer.
        var label = new Label { Text = text, Modulate = new Color(1, 1, 1, 1) };
        _toastLog.AddChild(label);
        _activeToasts.Add(label);
        // Cap both memory use and screen clutter.
        while (_activeToasts.Count > 6)
        {
            var oldest = _activeToasts[0];
            _activeToasts.RemoveAt(0);
            oldest.QueueFree();
        }
        // The cap may already have freed this label before its timer fires. The validity check
        // skips freeing it again, and Remove does nothing for a label that is no longer in the
        // list.
        GetTree().CreateTimer(seconds).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(label)) label.QueueFree();
            _activeToasts.Remove(label);
        };
    }

    public void AppendChat(string name, string text, string channel)
    {
        // Any channel other than "guild" or "system" is shown like global chat, with the pale
        // colour and no prefix.
        bool guild = channel == "guild";
        bool system = channel == "system";
        Color color = system ? new Color(1f, 0.75f, 0.30f) :
                      guild ? new Color(0.40f, 0.95f, 0.50f) : new Color(0.85f, 0.88f, 0.95f);
        string prefix = system ? "" : guild ? "[Guild] " : "";
        // System lines show the bare text with no sender name. Guild lines read "[Guild] name:
        // text".
        var label = new Label { Text = system ? text : prefix + name + ": " + text, Modulate = color, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _chatLog.AddChild(label);
        _chatLines.Add(label);
        // Keeps the last eight lines, freeing the oldest first.
        while (_chatLines.Count > 8)
        {
            var old = _chatLines[0];
            _chatLines.RemoveAt(0);
            old.QueueFree();
        }
    }

    public bool ChatInputOpen => _chatInput.Visible;

    public void OpenChatInput()
    {
        _chatInput.Visible = true;
        // Gives the field keyboard focus, so typed keys go to it and not to the game controls.
        _chatInput.GrabFocus();
    }

    public void CloseChatInput()
    {
        // Clears the text so the next time the input opens it starts empty, whether it was closed
        // by sending or by cancelling.
        _chatInput.Text = "";
        _chatInput.Visible = false;
        _chatInput.ReleaseFocus();
    }

    public void InitAbilityBar(ClassData cls)
    {
        // QueueFree deletes the old slots at the end of the frame. The lists are cleared right
        // away so that indexes refer only to the new slots.
        foreach (Node child in _abilityBar.GetChildren())
            child.QueueFree();
        _abilityButtons.Clear();
        _abilityCooldownOverlays.Clear();

        for (int i = 0; i < cls.Abilities.Length; i++)
        {
            var ability = cls.Abilities[i];
            // Copies the index because the for-loop variable is shared across iterations. A lambda
            // that captured i would see its final value for every button.
            int index = i;

            // The slot holds the button with the cooldown overlay drawn on top of it, both 56 by
            // 56 pixels.
            var slot = new Control { CustomMinimumSize = new Vector2(56, 56) };
            _abilityBar.AddChild(slot);

            var button = new Button
            {
                Text = $"{ability.Icon}\n[{i + 1}]",
                CustomMinimumSize = new Vector2(56, 56),
                TooltipText = $"{ability.Name} - {ability.ManaCost} mana, {ability.Cooldown}s CD\n{ability.Describe}",
            };
            button.Pressed += () => AbilityCastRequested?.Invoke(index);
            slot.AddChild(button);
            _abilityButtons.Add(button);

            // Cooldown sweep: a dark overlay anchored to the bottom whose height
            // shows how much of the cooldown remains, so the player sees when it is ready.
            var overlay = new ColorRect
            {
                Color = new Color(0, 0, 0, 0.65f),
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Visible = false,
                Size = new Vector2(56, 56),
            };
            slot.AddChild(overlay);
            _abilityCooldownOverlays.Add(overlay);
        }
    }

    /// <summary>Cooldown remaining as a 0..1 fraction for an ability button.</summary>
    public void SetAbilityCooldown(int index, float fraction)
    {
        // Indexes out of range are ignored, for example before InitAbilityBar has run or for an
        // ability the class does not have.
        if (index < 0 || index >= _abilityCooldownOverlays.Count) return;
        var overlay = _abilityCooldownOverlays[index];
        fraction = Mathf.Clamp(fraction, 0f, 1f);
        overlay.Visible = fraction > 0f;
        // At fraction 0.25 the overlay is 14 pixels high at y 42, so the bottom quarter is dark.
        // It shrinks toward the bottom as the cooldown runs out and hides at 0.
        overlay.Size = new Vector2(56, 56 * fraction);
        overlay.Position = new Vector2(0, 56 * (1f - fraction));
    }

    // ---------- Gear ----------

    private void BuildGearPanel(Control root)
    {
        // The gear panel, like the other big panels, is built hidden and shown only through its
        // toggle or ShowOnly.
        _gearPanel = new Panel { Position = new Vector2(20, 140), CustomMinimumSize = new Vector2(340, 300), Visible = false };
        root.AddChild(_gearPanel);
        var box = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(316, 276) };
        _gearPanel.AddChild(box);
        box.AddChild(new Label { Text = "Gear (I to close)" });
        _gearBonusLabel = new Label { Text = "", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        box.AddChild(_gearBonusLabel);
        box.AddChild(new HSeparator());
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(316, 200) };
        box.AddChild(scroll);
        _gearList = new VBoxContainer();
        scroll.AddChild(_gearList);
    }

    public bool GearPanelVisible => _gearPanel.Visible;

    /// <summary>
    /// Opening goes through ShowOnly, so it closes any other big panel. Closing hides only this
    /// one.
    /// </summary>
    public void ToggleGearPanel()
    {
        if (_gearPanel.Visible)
            _gearPanel.Visible = false;
        else
            ShowOnly(_gearPanel);
    }

    public void UpdateGearPanel(List<GearItem> gear, EquippedSlots equipped, GearBonuses bonuses)
    {
        // Missing bonus values show as 0 and empty slots show as "-".
        _gearBonusLabel.Text =
            $"Bonuses: +{bonuses.Attack ?? 0} Atk · +{bonuses.Defense ?? 0} Def · +{bonuses.Crit ?? 0}% Crit\n" +
            $"Equipped: {equipped.Weapon ?? "-"} / {equipped.Armor ?? "-"} / {equipped.Trinket ?? "-"}";

        // Rebuilds the list from scratch on every call. Old rows are freed at the end of the
        // frame.
        foreach (Node child in _gearList.GetChildren())
            child.QueueFree();
        foreach (var g in gear)
        {
            var row = new HBoxContainer();
            // An item counts as equipped if its id matches any of the three slots, and its button
            // is then disabled.
            bool isEquipped = g.Id == equipped.Weapon || g.Id == equipped.Armor || g.Id == equipped.Trinket;
            row.AddChild(new Label
            {
                Text = $"{g.Icon} {g.Name} [{g.Rarity}] ({g.Slot})",
                CustomMinimumSize = new Vector2(240, 0),
            });
            var button = new Button { Text = isEquipped ? "Equipped" : "Equip" };
            button.Disabled = isEquipped;
            string itemId = g.Id;
            string slot = g.Slot;
            // Sends the item's id and its own slot name, so the receiver knows which slot to fill.
            button.Pressed += () => GearEquipRequested?.Invoke(itemId, slot);
            row.AddChild(button);
            _gearList.AddChild(row);
        }
    }

    // ---------- Shop ----------

    private void BuildShopPanel(Control root)
    {
        // Placed to the right of the gear panel, but the two are still never shown together
        // because ShowOnly applies to both.
        _shopPanel = new Panel { Position = new Vector2(380, 140), CustomMinimumSize = new Vector2(380, 300), Visible = false };
        root.AddChild(_shopPanel);
        var box = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(356, 276) };
        _shopPanel.AddChild(box);
        box.AddChild(new Label { Text = "Vendor (B to close)" });
        box.AddChild(new HSeparator());
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(356, 240) };
        box.AddChild(scroll);
        _shopList = new VBoxContainer();
        scroll.AddChild(_shopList);
    }

    public bool ShopPanelVisible => _shopPanel.Visible;

    /// <summary>
    /// Showing goes through ShowOnly, so the vendor panel replaces any other open big panel.
    /// </summary>
    public void SetShopPanelVisible(bool visible)
    {
        if (visible)
            ShowOnly(_shopPanel);
        else
            _shopPanel.Visible = false;
    }

    public void ToggleShopPanel() => SetShopPanelVisible(!_shopPanel.Visible);

    public void UpdateShopPanel(Dictionary<string, int> inventory)
    {
        foreach (Node child in _shopList.GetChildren())
            child.QueueFree();
        foreach (var item in ShopCatalog.Items)
        {
            var row = new HBoxContainer();
            // Catalog entries with no inventory key count as owned 0. Their Sell button, if they
            // have one, is then always disabled.
            int owned = item.InvKey == null ? 0 : inventory.GetValueOrDefault(item.InvKey);
            row.AddChild(new Label { Text = $"{item.Icon} {item.Name} (own {owned})", CustomMinimumSize = new Vector2(200, 0) });
            var buy = new Button { Text = $"Buy {item.Buy}🪙" };
            // Captures the foreach variable, which is a new variable on each iteration, so each
            // button keeps its own item.
            buy.Pressed += () => ShopBuyRequested?.Invoke(item.Id);
            row.AddChild(buy);
            // Only items with a positive sell price get a Sell button, and it is disabled while
            // the player owns none.
            if (item.Sell > 0)
            {
                var sell = new Button { Text = $"Sell {item.Sell}🪙", Disabled = owned <= 0 };
                sell.Pressed += () => ShopSellRequested?.Invoke(item.Id);
                row.AddChild(sell);
            }
            _shopList.AddChild(row);
        }
    }

    // ---------- Craft ----------

    private void BuildCraftPanel(Control root)
    {
        // Placed to the right of the shop panel and built hidden, with an empty scrolling list.
        _craftPanel = new Panel { Position = new Vector2(780, 140), CustomMinimumSize = new Vector2(360, 300), Visible = false };
        root.AddChild(_craftPanel);
        var box = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(336, 276) };
        _craftPanel.AddChild(box);
        box.AddChild(new Label { Text = "Crafting (K to close)" });
        box.AddChild(new HSeparator());
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(336, 240) };
        box.AddChild(scroll);
        _craftList = new VBoxContainer();
        scroll.AddChild(_craftList);
    }
}
