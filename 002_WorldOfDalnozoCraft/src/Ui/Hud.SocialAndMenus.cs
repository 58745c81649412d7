/*
 * Builds and refreshes the social and menu parts of the HUD: the daily-task tracker, the party
 * frame and party invite prompt, the guild panel and guild invite prompt, the pause menu, the
 * admin console, the character sheet and the world map. Each Build method creates its panel hidden
 * under the given root and stores its controls in fields declared with null!, so the Build methods
 * must run before any Toggle, Update or Show method touches those fields. Toggles hide an open
 * panel directly, but open a closed one through ShowOnly. Update methods throw away a container's
 * children and rebuild them from the data passed in. Buttons hold no game logic; they only raise
 * events or stored callbacks.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.Ui;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Reads _mapPanel directly, so calling this before BuildMapPanel has run would dereference the
    /// null! placeholder.
    /// </summary>
    public bool MapPanelVisible => _mapPanel.Visible;

    /// <summary>
    /// Closing only clears Visible, while opening goes through ShowOnly, so every panel in this
    /// file opens by the same path.
    /// </summary>
    public void ToggleMapPanel()
    {
        if (_mapPanel.Visible) _mapPanel.Visible = false;
        else ShowOnly(_mapPanel);
    }

    /// <summary>
    /// Forwards the position even while the map is hidden, so the view already shows the current
    /// location when the panel opens.
    /// </summary>
    public void UpdateMapPlayer(Vector3 position, float yaw) => _mapView.SetPlayer(position, yaw);
    public void UpdateMinimapPlayer(Vector3 position, float yaw) => _minimapView.SetPlayer(position, yaw);

    private WorldMapView _minimapView = null!;

    // Daily quests and the login streak
    private VBoxContainer _dailyTracker = null!;
    /// <summary>
    /// SetStreak only caches these values and redraws nothing; they appear on the next
    /// UpdateDailyTracker call and gate the streak line there.
    /// </summary>
    private int _streak, _bestStreak;
    public void SetStreak(int streak, int best) { _streak = streak; _bestStreak = best; }

    public void UpdateDailyTracker(List<QuestState> dailies)
    {
        // QueueFree deletes at the end of the frame, so the old labels stay until then while the
        // new ones are appended after them. Clearing happens before the empty check, so an empty
        // list leaves the tracker blank.
        foreach (var c in _dailyTracker.GetChildren(false)) c.QueueFree();
        if (dailies.Count == 0) return;
        // The streak line needs at least two days; a streak of 0 or 1 adds no line at all.
        if (_streak >= 2)
        {
            var sl = new Label { Text = $"🔥 {_streak}-day streak", HorizontalAlignment = HorizontalAlignment.Right };
            sl.Modulate = new Color(1.0f, 0.6f, 0.25f, 1f);
            _dailyTracker.AddChild(sl);
        }
        var header = new Label { Text = "⭐ Today's Tasks", HorizontalAlignment = HorizontalAlignment.Right };
        header.Modulate = new Color(1.0f, 0.85f, 0.3f, 1f);
        _dailyTracker.AddChild(header);
        foreach (var q in dailies)
        {
            // Completion means turned in, not progress reaching the target, so a quest at 5/5 that
            // is not yet turned in still shows "· name  5/5".
            bool done = q.TurnedIn;
            // Removes the prefix for display, e.g. "Daily: Slay Wolves" becomes "Slay Wolves";
            // Replace drops every occurrence of the text, not only a leading one.
            string name = q.Def.Name.Replace("Daily: ", "");
            var lbl = new Label
            {
                Text = done ? $"✅ {name}" : $"· {name}  {q.Progress}/{q.Def.Target}",
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            lbl.Modulate = done ? new Color(0.6f, 0.9f, 0.6f, 0.8f) : new Color(1, 1, 1, 0.9f);
            _dailyTracker.AddChild(lbl);
        }
        // The list is known to be non-empty here because of the earlier return, so All cannot be
        // true on an empty list.
        if (dailies.All(q => q.TurnedIn))
        {
            var all = new Label { Text = "All done - see you tomorrow! 🌙", HorizontalAlignment = HorizontalAlignment.Right };
            all.Modulate = new Color(0.7f, 0.85f, 1f, 0.85f);
            _dailyTracker.AddChild(all);
        }
    }
    private VBoxContainer _partyFrame = null!;
    private Label _partyTitleLabel = null!;
    private VBoxContainer _partyMemberList = null!;
    private Panel _partyInvitePanel = null!;
    private Label _partyInviteLabel = null!;
    /// <summary>
    /// One pair of callbacks per prompt type; a new prompt overwrites the pair left by the previous
    /// one.
    /// </summary>
    private Action? _partyInviteAccept;
    private Action? _partyInviteDecline;

    private void BuildPartyInvitePanel(Control root)
    {
        // Each button hides the popup before calling the stored callback. The lambdas read
        // _partyInvitePanel when pressed, so they see the panel that BuildPromptPopup returns.
        _partyInvitePanel = BuildPromptPopup(
            root,
            y: 300f,
            out _partyInviteLabel,
            ("Accept", () => { _partyInvitePanel.Visible = false; _partyInviteAccept?.Invoke(); }),
            ("Decline", () => { _partyInvitePanel.Visible = false; _partyInviteDecline?.Invoke(); }));
    }

    /// <summary>
    /// If a second invite arrives before the first is answered, its callbacks replace the first
    /// ones, and the first invite's handlers never run.
    /// </summary>
    public void ShowPartyInvitePrompt(string fromName, Action onAccept, Action onDecline)
    {
        _partyInviteLabel.Text = $"🤝 {fromName} invites you to their party!";
        _partyInviteAccept = onAccept;
        _partyInviteDecline = onDecline;
        _partyInvitePanel.Visible = true;
    }

    public void UpdatePartyFrame(string? partyId, IReadOnlyList<(string Name, int Level)> members)
    {
        // The frame is shown only with a party id and at least one member. In the other case the
        // old rows are not cleared, only hidden, and they are rebuilt the next time the player is
        // in a party.
        var inParty = partyId != null && members.Count > 0;
        _partyFrame.Visible = inParty;
        if (!inParty) return;
        _partyTitleLabel.Text = $"Party ({members.Count})";
        foreach (var c in _partyMemberList.GetChildren(false)) c.QueueFree();
        // One plain label per member, e.g. ("Ana", 12) shows as "Ana  Lv 12".
        foreach (var (name, level) in members)
            _partyMemberList.AddChild(new Label { Text = $"{name}  Lv {level}" });
    }

    private Panel _guildPanel = null!;
    private Label _guildNameLabel = null!;
    private HBoxContainer _guildCreateRow = null!;
    private LineEdit _guildCreateInput = null!;
    private VBoxContainer _guildMemberList = null!;
    private Button _guildLeaveButton = null!;
    private Button _guildDisbandButton = null!;
    private Panel _guildInvitePanel = null!;
    private Label _guildInviteLabel = null!;
    private Action? _guildInviteAccept;
    private Action? _guildInviteDecline;

    private void BuildGuildPanel(Control root)
    {
        // Only the fixed layout is built here; the name text, button visibility and member rows
        // are set later by UpdateGuildPanel.
        _guildPanel = new Panel { Position = new Vector2(20, 140), CustomMinimumSize = new Vector2(460, 340) };
        _guildPanel.Visible = false;
        // The panel starts hidden and is only opened through ToggleGuildPanel.
        root.AddChild(_guildPanel);
        var box = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(436, 316) };
        _guildPanel.AddChild(box);
        box.AddChild(new Label { Text = "Guild (G to close)" });
        _guildNameLabel = new Label { Text = "You are not in a guild.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        box.AddChild(_guildNameLabel);
        box.AddChild(new HSeparator());
        _guildCreateRow = new HBoxContainer();
        box.AddChild(_guildCreateRow);
        _guildCreateInput = new LineEdit { PlaceholderText = "Guild name", CustomMinimumSize = new Vector2(200, 0) };
        _guildCreateRow.AddChild(_guildCreateInput);
        var foundButton = new Button { Text = "Found" };
        foundButton.Pressed += () =>
        {
            // Surrounding whitespace is trimmed, and a blank name raises nothing. The field is
            // cleared only after a request is raised, so a blank entry keeps its text.
            var text = _guildCreateInput.Text.Trim();
            if (text.Length > 0) { GuildCreateRequested?.Invoke(text); _guildCreateInput.Text = ""; }
        };
        _guildCreateRow.AddChild(foundButton);
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(436, 200) };
        box.AddChild(scroll);
        _guildMemberList = new VBoxContainer();
        scroll.AddChild(_guildMemberList);
        var bottomRow = new HBoxContainer();
        box.AddChild(bottomRow);
        _guildLeaveButton = new Button { Text = "Leave Guild", Visible = false };
        _guildLeaveButton.Pressed += () => GuildLeaveRequested?.Invoke();
        bottomRow.AddChild(_guildLeaveButton);
        _guildDisbandButton = new Button { Text = "Disband", Visible = false };
        _guildDisbandButton.Pressed += () => GuildDisbandRequested?.Invoke();
        bottomRow.AddChild(_guildDisbandButton);
    }

    public bool GuildPanelVisible => _guildPanel.Visible;
    public void ToggleGuildPanel()
    {
        if (_guildPanel.Visible) _guildPanel.Visible = false;
        else ShowOnly(_guildPanel);
    }

    /// <summary>
    /// Rebuilds the whole guild view from the snapshot passed in. The name line pluralises the
    /// count, so one member shows "(1 member)" and three show "(3 members)".
    /// </summary>
    public void UpdateGuildPanel(string? guildId, string name, IReadOnlyList<(string Key, string Name, int Level, string Class, bool Online, string Rank)> members, bool isFounder, bool isOfficer, string myKey)
    {
        _myGuildKey = myKey;
        var inGuild = guildId != null;
        _guildNameLabel.Text = inGuild ? $"<{name}>  ({members.Count} member{(members.Count == 1 ? "" : "s")})" : "You are not in a guild. Found one below, or wait for an invite.";
        _guildCreateRow.Visible = !inGuild;
        _guildLeaveButton.Visible = inGuild;
        // Leave is offered to every member, but Disband only to the founder.
        _guildDisbandButton.Visible = inGuild && isFounder;
        bool canManage = isFounder || isOfficer;
        foreach (var c in _guildMemberList.GetChildren(false)) c.QueueFree();
        foreach (var m in members)
        {
            var row = new HBoxContainer();
            var statusDot = m.Online ? "🟢" : "⚪";
            var classLabel = string.IsNullOrEmpty(m.Class) ? "" : " (" + m.Class + ")";
            // Only the exact rank strings "founder" and "officer" get a badge; any other value
            // shows none.
            var rankBadge = m.Rank == "founder" ? " 👑" : (m.Rank == "officer" ? " ⭐" : "");
            row.AddChild(new Label { Text = $"{statusDot} {m.Name}  Lv {m.Level}{classLabel}{rankBadge}", CustomMinimumSize = new Vector2(200, 0) });
            // Officers can kick regular members (not the founder or other officers); the founder can
            // additionally promote/demote
            if (m.Key != _myGuildKey && m.Rank != "founder")
            {
                // Traced per viewer: a founder gets Kick on officers and members, an officer gets
                // Kick only on members, and anyone else gets no Kick. The viewer's own row and the
                // founder's row never get buttons.
                if (canManage && (isFounder || m.Rank != "officer"))
                {
                    var kickButton = new Button { Text = "Kick" };
                    // Copying the key into a local inside the loop gives each button's lambda the
                    // key of its own row.
                    var targetKey = m.Key;
                    kickButton.Pressed += () => GuildKickRequested?.Invoke(targetKey);
                    row.AddChild(kickButton);
                }
                if (isFounder)
                {
                    var targetKey = m.Key;
                    // Only the founder reaches this point. It shows Demote on officers and Promote
                    // on any other non-founder rank.
                    if (m.Rank == "officer")
                    {
                        var demoteButton = new Button { Text = "Demote" };
                        demoteButton.Pressed += () => GuildDemoteRequested?.Invoke(targetKey);
                        row.AddChild(demoteButton);
                    }
                    else
                    {
                        var promoteButton = new Button { Text = "Promote" };
                        promoteButton.Pressed += () => GuildPromoteRequested?.Invoke(targetKey);
                        row.AddChild(promoteButton);
                    }
                }
            }
            _guildMemberList.AddChild(row);
        }
    }

    private void BuildGuildInvitePanel(Control root)
    {
        // Built the same way as the party prompt, but placed at y 400 instead of 300, with its own
        // label and its own callback pair.
        _guildInvitePanel = BuildPromptPopup(
            root,
            y: 400f,
            out _guildInviteLabel,
            ("Accept", () => { _guildInvitePanel.Visible = false; _guildInviteAccept?.Invoke(); }),
            ("Decline", () => { _guildInvitePanel.Visible = false; _guildInviteDecline?.Invoke(); }));
    }

    public void ShowGuildInvitePrompt(string fromName, string guildName, Action onAccept, Action onDecline)
    {
        _guildInviteLabel.Text = $"🛡️ {fromName} invites you to join <{guildName}>!";
        _guildInviteAccept = onAccept;
        _guildInviteDecline = onDecline;
        _guildInvitePanel.Visible = true;
    }

    private Panel _pauseMenuPanel = null!;

    /// <summary>
    /// The panel starts hidden. The entries do not open other panels themselves; each one sends an
    /// action key to whoever handles PauseMenuAction.
    /// </summary>
    private void BuildPauseMenuPanel(Control root)
    {
        _pauseMenuPanel = new Panel { Position = new Vector2(380, 90), CustomMinimumSize = new Vector2(340, 460) };
        _pauseMenuPanel.Visible = false;
        root.AddChild(_pauseMenuPanel);
        var box = new VBoxContainer { Position = new Vector2(14, 14), CustomMinimumSize = new Vector2(312, 432) };
        _pauseMenuPanel.AddChild(box);
        box.AddChild(new Label { Text = "Menu", HorizontalAlignment = HorizontalAlignment.Center, CustomMinimumSize = new Vector2(312, 0) });
        box.AddChild(new HSeparator());
        var resumeButton = new Button { Text = "▶ Resume" };
        // Resume only hides the menu and raises no PauseMenuAction.
        resumeButton.Pressed += () => _pauseMenuPanel.Visible = false;
        box.AddChild(resumeButton);
        box.AddChild(new HSeparator());
        AddPauseMenuButton(box, "👤 Character (C)", "character");
        AddPauseMenuButton(box, "🎒 Gear (I)", "gear");
        AddPauseMenuButton(box, "🔨 Craft (K)", "craft");
        AddPauseMenuButton(box, "⭐ Talents (T)", "talents");
        AddPauseMenuButton(box, "📖 Quest Log (L)", "quest_log");
        AddPauseMenuButton(box, "🗺️ Map (M)", "map");
        AddPauseMenuButton(box, "⚙️ Settings (P)", "settings");
        box.AddChild(new HSeparator());
        // Created hidden; only SetAdminAvailable makes it visible.
        _adminMenuButton = AddPauseMenuButton(box, "🛡️ Admin", "admin");
        _adminMenuButton.Visible = false;
        AddPauseMenuButton(box, "🚪 Logout", "logout");
        box.AddChild(new HSeparator());
        // Controls hint inside the menu itself
        var hint = new Label { Text = "Move: WASD · Jump: Space · Sprint: Shift\nAttack / Harvest / Talk: Left Click\nAbilities: 1  2  3\nShop: B (near a vendor) · Party invite: Shift+Click a player", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        hint.Modulate = new Color(1, 1, 1, 0.8f);
        box.AddChild(hint);
    }

    /// <summary>
    /// The action string is captured per button, so pressing "🗺️ Map (M)" raises PauseMenuAction
    /// with "map". The button is returned so callers can keep a reference, as done for the admin
    /// entry.
    /// </summary>
    private Button AddPauseMenuButton(VBoxContainer box, string label, string action)
    {
        var button = new Button { Text = label };
        button.Pressed += () => PauseMenuAction?.Invoke(action);
        box.AddChild(button);
        return button;
    }

    private Button _adminMenuButton = null!;
    public void SetAdminAvailable(bool available) => _adminMenuButton.Visible = available;
    /// <summary>
    /// Button visibility is the only place where admin availability is stored, so this reads it
    /// back from there.
    /// </summary>
    public bool AdminAvailable => _adminMenuButton.Visible;

    private Panel _adminPanel = null!;
    private VBoxContainer _adminLog = null!;
    private LineEdit _adminInput = null!;
    public event Action<string>? AdminCommandSubmitted;

    private void BuildAdminPanel(Control root)
    {
        _adminPanel = new Panel { Position = new Vector2(380, 90), CustomMinimumSize = new Vector2(400, 380) };
        _adminPanel.Visible = false;
        root.AddChild(_adminPanel);
        var box = new VBoxContainer { Position = new Vector2(14, 14), CustomMinimumSize = new Vector2(372, 352) };
        _adminPanel.AddChild(box);
        box.AddChild(new Label { Text = "🛡️ Admin Console", HorizontalAlignment = HorizontalAlignment.Center, CustomMinimumSize = new Vector2(372, 0) });
        box.AddChild(new HSeparator());
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(372, 280), VerticalScrollMode = ScrollContainer.ScrollMode.Auto };
        box.AddChild(scroll);
        _adminLog = new VBoxContainer { CustomMinimumSize = new Vector2(360, 0) };
        scroll.AddChild(_adminLog);
        _adminLog.AddChild(new Label { Text = "Type /help for commands.", Modulate = new Color(1, 1, 1, 0.7f) });
        _adminInput = new LineEdit { PlaceholderText = "/help", CustomMinimumSize = new Vector2(372, 0) };
        // Fires when Enter is pressed in the field. Blank input is not sent, but the field is
        // cleared and focus is taken back in both cases, so the next command can be typed right
        // away.
        _adminInput.TextSubmitted += (text) =>
        {
            var trimmed = text.Trim();
            if (trimmed.Length > 0) AdminCommandSubmitted?.Invoke(trimmed);
            _adminInput.Text = "";
            _adminInput.GrabFocus();
        };
        box.AddChild(_adminInput);
        var closeButton = new Button { Text = "Close" };
        closeButton.Pressed += () => _adminPanel.Visible = false;
        box.AddChild(closeButton);
    }

    /// <summary>
    /// Reports whether the console field has keyboard focus, so callers can tell when keys are
    /// being typed into it.
    /// </summary>
    public bool AdminInputFocused => _adminInput.HasFocus();

    /// <summary>
    /// Lines are only appended; nothing shown here removes entries from the log.
    /// </summary>
    public void AppendAdminLog(string text)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _adminLog.AddChild(label);
    }

    public void ToggleAdminPanel()
    {
        if (_adminPanel.Visible) _adminPanel.Visible = false;
        else { ShowOnly(_adminPanel); _adminInput.GrabFocus(); }
    }

    public bool PauseMenuVisible => _pauseMenuPanel.Visible;
    public void TogglePauseMenu()
    {
        if (_pauseMenuPanel.Visible) _pauseMenuPanel.Visible = false;
        else ShowOnly(_pauseMenuPanel);
    }

    private Panel _characterPanel = null!;
    private Label _characterLabel = null!;

    private void BuildCharacterPanel(Control root)
    {
        _characterPanel = new Panel { Position = new Vector2(20, 140), CustomMinimumSize = new Vector2(360, 320) };
        _characterPanel.Visible = false;
        root.AddChild(_characterPanel);
        var box = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(336, 296) };
        _characterPanel.AddChild(box);
        box.AddChild(new Label { Text = "Character (C to close)" });
        box.AddChild(new HSeparator());
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(336, 260) };
        box.AddChild(scroll);
        _characterLabel = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(320, 0) };
        scroll.AddChild(_characterLabel);
    }

    public bool CharacterPanelVisible => _characterPanel.Visible;
    public void ToggleCharacterPanel()
    {
        if (_characterPanel.Visible) _characterPanel.Visible = false;
        else ShowOnly(_characterPanel);
    }

    /// <summary>
    /// Fills one text label from the stats passed in. The totals add the base stat, truncated to an
    /// int, to the gear bonus, with a missing bonus counted as 0. For example, Attack 12.7 with
    /// gear 5 shows "Attack: 17 (12 base + 5 gear)".
    /// </summary>
    public void UpdateCharacterPanel(Character c, ClassData classData, GearBonuses bonuses, Dictionary<string, int> talents, int skillPoints, int streak = 0, int bestStreak = 0)
    {
        var totalAttack = (int)c.Attack + (bonuses.Attack ?? 0);
        var totalDefense = (int)c.Defense + (bonuses.Defense ?? 0);
        var critBonus = bonuses.Crit ?? 0;
        var talentData = Talents.For(c.ClassId);
        // Spent points add up every value in the dictionary, including ids not in this class's
        // talent list.
        var spent = talents.Values.Sum();
        // A class with no talents shows the "(none for this class)" line. A talent missing from
        // the dictionary shows rank 0, e.g. "0/3".
        var talentLines = talentData.Length == 0
            ? "  (none for this class)"
            : string.Join("\n", talentData.Select(t => $"  {t.Icon} {t.Name}: {talents.GetValueOrDefault(t.Id, 0)}/{t.MaxRanks}"));
        _characterLabel.Text =
            $"{classData.Icon} {c.Name}{(c.Title != null ? "  «" + c.Title + "»" : "")}\n{classData.Name} · Level {c.Level}\n\n"
            + $"XP: {c.Xp:F0} / {c.XpToLevel:F0}\n"
            + $"Health: {c.MaxHealth:F0}   Mana: {c.MaxMana:F0}\n"
            + $"Attack: {totalAttack} ({(int)c.Attack} base + {bonuses.Attack ?? 0} gear)\n"
            + $"Defense: {totalDefense} ({(int)c.Defense} base + {bonuses.Defense ?? 0} gear)\n"
            + $"Crit: {critBonus}%\n"
            + $"Gold: {c.Gold} 🪙\n"
            + $"🔥 Login streak: {streak} day{(streak == 1 ? "" : "s")} (best {bestStreak})\n\n"
            + $"Talents ({spent} spent, {skillPoints} available):\n{talentLines}\n\n"
            + $"Stats:\n"
            + $"  ⛏️ Mined {c.Stats.BlocksMined} · 🧱 Placed {c.Stats.BlocksPlaced}\n"
            + $"  💀 Deaths: {c.Stats.Deaths}\n"
            + $"  ⏱️ Playtime: {FormatPlaytime(c.PlaytimeSeconds)}";
    }

    /// <summary>
    /// Truncates to whole minutes before splitting them. For example, 3725 s gives 62 minutes,
    /// shown as "1h 2m", and 59 s gives "0m"; under an hour the hours part is left out.
    /// </summary>
    private static string FormatPlaytime(double seconds)
    {
        var minutes = (int)(seconds / 60);
        var hours = minutes / 60;
        var mins = minutes % 60;
        if (hours <= 0) return $"{mins}m";
        return $"{hours}h {mins}m";
    }

    private Panel _mapPanel = null!;
    private WorldMapView _mapView = null!;

    private void BuildMapPanel(Control root)
    {
        _mapPanel = new Panel { Position = new Vector2(260, 60), CustomMinimumSize = new Vector2(500, 520) };
        _mapPanel.Visible = false;
        root.AddChild(_mapPanel);
        var box = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(476, 496) };
        _mapPanel.AddChild(box);
        box.AddChild(new Label { Text = "World Map (M to close)" });
        box.AddChild(new HSeparator());
        // The view takes most of the panel's height. The legend below it is plain text and is not
        // tied to what the view draws.
        _mapView = new WorldMapView
        {
            CustomMinimumSize = new Vector2(476, 440),
        };
        box.AddChild(_mapView);
        var legend = new Label { Text = "🟡 Vendor    🔶 Quest Giver    ⚪ You" };
        legend.Modulate = new Color(1, 1, 1, 0.75f);
        box.AddChild(legend);
    }
}
