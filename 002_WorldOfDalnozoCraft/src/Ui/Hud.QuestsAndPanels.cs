/*
 * Builds and refreshes the crafting, talent, NPC dialogue, quest log, duel prompt and settings
 * panels of the HUD. Each Build method creates its panel once, hidden, and keeps the list
 * container or labels in fields. The Update and Show methods later clear that container and
 * rebuild rows from the data passed in. Buttons do not change game state themselves: they raise
 * events such as CraftRequested, TalentSpendRequested or QuestAcceptRequested with the captured
 * id, or run callbacks stored by the duel prompts. Settings controls write straight into
 * GameSettings and then raise SettingsChanged.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft.Ui
{
    public partial class Hud : CanvasLayer
    {
        public bool CraftPanelVisible => _craftPanel.Visible;

        /// <summary>
        /// Pressing the toggle key while the panel is open only hides it. Otherwise opening goes
        /// through ShowOnly, the same path as the other toggled panels.
        /// </summary>
        public void ToggleCraftPanel()
        {
            if (_craftPanel.Visible) { _craftPanel.Visible = false; return; }
            ShowOnly(_craftPanel);
        }

        public void UpdateCraftPanel(Dictionary<string, int> inventory)
        {
            // Rows are rebuilt from scratch on every call. QueueFree deletes the old rows at the
            // end of the frame, not at once, so they stay in the tree until then.
            foreach (var child in _craftList.GetChildren(false)) child.QueueFree();
            foreach (var recipe in CraftingRecipes.All)
            {
                // Recipes that cannot be afforded are still listed. canCraft only disables their
                // button.
                bool canCraft = CraftingRecipes.CanCraft(recipe, inventory);
                var row = new HBoxContainer();

                var costLabel = new Label { Text = $"{recipe.Icon} {recipe.Name} ({CraftingRecipes.CostLabel(recipe)})", CustomMinimumSize = new Vector2(250, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart };
                row.AddChild(costLabel);

                var button = new Button { Text = "Craft", Disabled = !canCraft };
                // The handler captures only the id string, so a press raises CraftRequested with
                // this row's recipe id and never a live reference to the recipe.
                string recipeId = recipe.Id;
                button.Pressed += () => CraftRequested?.Invoke(recipeId);
                row.AddChild(button);

                _craftList.AddChild(row);
            }
        }

        // --- Talents ---

        public bool TalentPanelVisible => _talentPanel.Visible;

        public void ToggleTalentPanel()
        {
            if (_talentPanel.Visible) { _talentPanel.Visible = false; return; }
            ShowOnly(_talentPanel);
        }

        /// <summary>
        /// Sets _talentPanel, _skillPointsLabel and _talentList. It has to run before
        /// UpdateTalentPanel or ToggleTalentPanel touch those fields.
        /// </summary>
        private void BuildTalentPanel(Control root)
        {
            _talentPanel = new Panel { Position = new Vector2(20, 140), CustomMinimumSize = new Vector2(360, 260) };
            _talentPanel.Visible = false;
            root.AddChild(_talentPanel);
            var body = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(336, 236) };
            _talentPanel.AddChild(body);
            body.AddChild(new Label { Text = "Talents (T to close)" });
            _skillPointsLabel = new Label { Text = "0 points available" };
            body.AddChild(_skillPointsLabel);
            body.AddChild(new HSeparator());
            var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(336, 190) };
            body.AddChild(scroll);
            _talentList = new VBoxContainer();
            scroll.AddChild(_talentList);
        }

        public void UpdateTalentPanel(TalentData[] talents, Dictionary<string, int> spent, int skillPoints)
        {
            // Picks singular or plural: 1 gives "1 point available", while 0 or 2 give "0 points
            // available" and "2 points available".
            _skillPointsLabel.Text = $"{skillPoints} point{(skillPoints == 1 ? "" : "s")} available";
            foreach (var child in _talentList.GetChildren(false)) child.QueueFree();
            foreach (var talent in talents)
            {
                // A talent with no entry in spent counts as rank 0, so fresh talents show
                // (0/MaxRanks).
                int rank = spent.GetValueOrDefault(talent.Id);
                var row = new VBoxContainer();

                var header = new Label { Text = $"{talent.Icon} {talent.Name}  ({rank}/{talent.MaxRanks})", CustomMinimumSize = new Vector2(320, 0) };
                row.AddChild(header);

                var detailRow = new HBoxContainer();
                var desc = new Label { Text = talent.Describe, CustomMinimumSize = new Vector2(240, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart };
                detailRow.AddChild(desc);

                // Spend is disabled once the talent is maxed or no points remain. For example,
                // rank 3 with MaxRanks 3 is disabled even with points left, and rank 0 with 0
                // points is disabled too.
                var button = new Button { Text = "Spend", Disabled = rank >= talent.MaxRanks || skillPoints <= 0 };
                string talentId = talent.Id;
                button.Pressed += () => TalentSpendRequested?.Invoke(talentId);
                detailRow.AddChild(button);

                row.AddChild(detailRow);
                row.AddChild(new HSeparator());
                _talentList.AddChild(row);
            }
        }

        // --- NPC dialogue & quests ---

        public bool DialoguePanelVisible => _dialoguePanel.Visible;

        public void HideDialogue() => _dialoguePanel.Visible = false;

        private void BuildDialoguePanel(Control root)
        {
            // Both horizontal anchors sit at the parent's midpoint. The -220 x offset is half the
            // 440 minimum width, which centres the panel about that anchor.
            _dialoguePanel = new Panel { AnchorLeft = 0.5f, AnchorRight = 0.5f, Position = new Vector2(-220, 100), CustomMinimumSize = new Vector2(440, 420) };
            _dialoguePanel.Visible = false;
            root.AddChild(_dialoguePanel);
            var body = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(416, 396) };
            _dialoguePanel.AddChild(body);
            _dialogueNameLabel = new Label { Text = "" };
            body.AddChild(_dialogueNameLabel);
            body.AddChild(new HSeparator());
            // Hidden by default. ShowDialogue shows it only for vendors, and a press raises
            // DialogueShopRequested with no arguments.
            _dialogueShopButton = new Button { Text = "🛒 Open Shop", Visible = false };
            _dialogueShopButton.Pressed += () => DialogueShopRequested?.Invoke();
            body.AddChild(_dialogueShopButton);
            var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(416, 300) };
            body.AddChild(scroll);
            _dialogueList = new VBoxContainer();
            scroll.AddChild(_dialogueList);
            var closeButton = new Button { Text = "Close (click again to interact)" };
            // Close only hides the panel. Nothing is raised, so the caller is not told the
            // dialogue ended.
            closeButton.Pressed += () => _dialoguePanel.Visible = false;
            body.AddChild(closeButton);
        }

        /// <summary>
        /// Opens through ShowOnly before filling the list. Rows appear in a fixed order: quests
        /// ready to turn in first, then active quests with progress, then offerable quests. All
        /// three lists must be non-null, because their Count is read at the end.
        /// </summary>
        public void ShowDialogue(string npcName, bool isVendor, List<QuestState> offerable, List<QuestState> active, List<QuestState> readyToTurnIn)
        {
            ShowOnly(_dialoguePanel);
            _dialogueNameLabel.Text = npcName;
            _dialogueShopButton.Visible = isVendor;

            foreach (var child in _dialogueList.GetChildren(false)) child.QueueFree();

            foreach (var qs in readyToTurnIn)
            {
                var row = new VBoxContainer();
                row.AddChild(new Label { Text = $"✅ {qs.Def.Name} - ready to turn in!", CustomMinimumSize = new Vector2(390, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart });
                // The NPC's completion line is added only when the quest defines one. Otherwise
                // the row is just the title and the Turn In button.
                if (!string.IsNullOrEmpty(qs.Def.Done))
                    row.AddChild(new Label { Text = $"\"{qs.Def.Done}\"", CustomMinimumSize = new Vector2(390, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = new Color(0.75f, 0.75f, 0.75f) });
                var button = new Button { Text = "Turn In" };
                string id = qs.Def.Id;
                button.Pressed += () => QuestTurnInRequested?.Invoke(id);
                row.AddChild(button);
                row.AddChild(new HSeparator());
                _dialogueList.AddChild(row);
            }

            foreach (var qs in active)
            {
                var row = new VBoxContainer();
                // Active quests get no button. They only show progress, for example "(2/5)" with
                // Progress 2 and Target 5.
                row.AddChild(new Label { Text = $"📜 {qs.Def.Name}  ({qs.Progress}/{qs.Def.Target})", CustomMinimumSize = new Vector2(390, 0) });
                row.AddChild(new HSeparator());
                _dialogueList.AddChild(row);
            }

            foreach (var qs in offerable)
            {
                var row = new VBoxContainer();
                // A Story value above zero marks a story quest, whose title gets the StoryTag
                // prefix. Ordinary quests show the bare name.
                string title = qs.Def.Story > 0 ? $"{QuestData.StoryTag(qs.Def)}: {qs.Def.Name}" : qs.Def.Name;
                row.AddChild(new Label { Text = title, CustomMinimumSize = new Vector2(390, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart });
                if (!string.IsNullOrEmpty(qs.Def.Text))
                    row.AddChild(new Label { Text = $"\"{qs.Def.Text}\"", CustomMinimumSize = new Vector2(390, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = new Color(0.75f, 0.75f, 0.75f) });
                var button = new Button { Text = "Accept" };
                string id = qs.Def.Id;
                button.Pressed += () => QuestAcceptRequested?.Invoke(id);
                row.AddChild(button);
                row.AddChild(new HSeparator());
                _dialogueList.AddChild(row);
            }

            // The farewell line appears only when there is nothing to turn in, track or accept.
            if (offerable.Count == 0 && active.Count == 0 && readyToTurnIn.Count == 0)
                _dialogueList.AddChild(new Label { Text = "\"Safe travels, friend.\"", Modulate = new Color(0.75f, 0.75f, 0.75f) });
        }

        // --- Quest log / journal ---

        public bool QuestLogPanelVisible => _questLogPanel.Visible;

        public void ToggleQuestLogPanel()
        {
            if (_questLogPanel.Visible) { _questLogPanel.Visible = false; return; }
            ShowOnly(_questLogPanel);
        }

        private void BuildQuestLogPanel(Control root)
        {
            _questLogPanel = new Panel { Position = new Vector2(20, 140), CustomMinimumSize = new Vector2(380, 420) };
            _questLogPanel.Visible = false;
            root.AddChild(_questLogPanel);
            var body = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(356, 396) };
            _questLogPanel.AddChild(body);
            body.AddChild(new Label { Text = "Quest Log & Journal (L to close)" });
            body.AddChild(new HSeparator());
            var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(356, 360) };
            body.AddChild(scroll);
            _questLogList = new VBoxContainer();
            scroll.AddChild(_questLogList);
        }

        /// <summary>
        /// Lists active quests first, then story chapters grouped under book headers. A header is
        /// written whenever the book differs from the previous chapter's book. storyChapters should
        /// therefore arrive ordered by book; otherwise a book that appears in two separate runs
        /// gets two headers.
        /// </summary>
        public void UpdateQuestLog(List<QuestState> active, List<(QuestState qs, bool unlocked)> storyChapters)
        {
            foreach (var child in _questLogList.GetChildren(false)) child.QueueFree();

            var activeHeader = new Label { Text = "— Active Quests —", Modulate = new Color(1f, 0.85f, 0.3f) };
            _questLogList.AddChild(activeHeader);
            // An empty active list gets a hint line instead of leaving the section blank.
            if (active.Count == 0)
                _questLogList.AddChild(new Label { Text = "(none - talk to an NPC in the village)" });
            else
                foreach (var qs in active)
                    _questLogList.AddChild(new Label { Text = $"• {qs.Def.Name}  ({qs.Progress}/{qs.Def.Target})", CustomMinimumSize = new Vector2(340, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart });

            // Starts as null so the first chapter always produces a header, unless BookOf returns
            // null itself.
            string currentBook = null;
            foreach (var (qs, unlocked) in storyChapters)
            {
                string book = QuestData.BookOf(qs.Def);
                if (book != currentBook)
                {
                    currentBook = book;
                    _questLogList.AddChild(new HSeparator());
                    var bookHeader = new Label { Text = $"— {book} —", Modulate = new Color(1f, 0.85f, 0.3f) };
                    _questLogList.AddChild(bookHeader);
                }
                string status = qs.TurnedIn ? "✅" : qs.Accepted ? "▶\uFE0F" : unlocked ? "🔓" : "🔒";
                _questLogList.AddChild(new Label { Text = $"{status} {QuestData.StoryTag(qs.Def)}: {qs.Def.Name}", CustomMinimumSize = new Vector2(340, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart });
                // The completion text is shown only for chapters already turned in, so the log
                // never reveals it early.
                if (qs.TurnedIn && !string.IsNullOrEmpty(qs.Def.Done))
                    _questLogList.AddChild(new Label { Text = qs.Def.Done, CustomMinimumSize = new Vector2(340, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = new Color(0.7f, 0.7f, 0.7f) });
            }
        }

        // --- Duel prompts ---

        private void BuildDuelPanels(Control root)
        {
            // Each button hides its popup before invoking the callback that ShowDuelRequestPrompt
            // or ShowDuelChallengeConfirm stored. The lambdas read the panel field when pressed,
            // by which time the assignment here has completed. A press before any Show call just
            // hides the panel, since the callback is null. Cancel only hides.
            _duelRequestPanel = BuildPromptPopup(root, 90f, out _duelRequestLabel,
                ("Accept", () => { _duelRequestPanel.Visible = false; _duelRequestAccept?.Invoke(); }),
                ("Decline", () => { _duelRequestPanel.Visible = false; _duelRequestDecline?.Invoke(); }));

            _duelChallengePanel = BuildPromptPopup(root, 200f, out _duelChallengeLabel,
                ("Challenge", () => { _duelChallengePanel.Visible = false; _duelChallengeConfirm?.Invoke(); }),
                ("Cancel", () => { _duelChallengePanel.Visible = false; }));
        }

        /// <summary>
        /// Creates a hidden 320 by 90 popup centred on the parent's horizontal midpoint at height
        /// y, with one button per tuple in the order given. The y values 90 and 200 keep the two
        /// popups apart: the request popup spans 90 to 180 and the challenge popup spans 200 to
        /// 290.
        /// </summary>
        private static Panel BuildPromptPopup(Control root, float y, out Label label, params (string text, Action onPressed)[] buttons)
        {
            var panel = new Panel { AnchorLeft = 0.5f, AnchorRight = 0.5f, Position = new Vector2(-160, y), CustomMinimumSize = new Vector2(320, 90) };
            panel.Visible = false;
            root.AddChild(panel);
            var body = new VBoxContainer { Position = new Vector2(12, 10), CustomMinimumSize = new Vector2(296, 70) };
            panel.AddChild(body);
            label = new Label { Text = "", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            body.AddChild(label);
            var row = new HBoxContainer();
            body.AddChild(row);
            foreach (var (text, onPressed) in buttons)
            {
                var button = new Button { Text = text };
                button.Pressed += onPressed;
                row.AddChild(button);
            }
            return panel;
        }

        /// <summary>
        /// The dialogue panel is hidden first, but other panels are left as they are, since this
        /// does not use ShowOnly. A new request replaces the stored accept and decline callbacks,
        /// so only the latest request is answered.
        /// </summary>
        public void ShowDuelRequestPrompt(string fromName, Action onAccept, Action onDecline)
        {
            HideDialogue();
            _duelRequestLabel.Text = $"⚔\uFE0F {fromName} challenges you to a duel!";
            _duelRequestAccept = onAccept;
            _duelRequestDecline = onDecline;
            _duelRequestPanel.Visible = true;
        }

        /// <summary>
        /// Like the request prompt, the stored confirm callback is overwritten each time. Only the
        /// most recent target is challenged.
        /// </summary>
        public void ShowDuelChallengeConfirm(string targetName, Action onConfirm)
        {
            HideDialogue();
            _duelChallengeLabel.Text = $"Challenge {targetName} to a duel?";
            _duelChallengeConfirm = onConfirm;
            _duelChallengePanel.Visible = true;
        }

        // --- Settings panel ---

        public bool SettingsPanelVisible => _settingsPanel.Visible;

        public void ToggleSettingsPanel()
        {
            if (_settingsPanel.Visible) { _settingsPanel.Visible = false; return; }
            ShowOnly(_settingsPanel);
        }

        private void BuildSettingsPanel(Control root)
        {
            _settingsPanel = new Panel { Position = new Vector2(20, 120), CustomMinimumSize = new Vector2(360, 400) };
            _settingsPanel.Visible = false;
            root.AddChild(_settingsPanel);
            var body = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(336, 376) };
            _settingsPanel.AddChild(body);

            body.AddChild(new Label { Text = "Settings (P to close)" });
            body.AddChild(new HSeparator());

            body.AddChild(new Label { Text = "Mouse Sensitivity" });
            // Each slider starts at the current GameSettings value and writes back on every
            // change. The double from ValueChanged is narrowed to float first. The range is 0.0005
            // to 0.006 in steps of 0.0001.
            var mouseSlider = MakeSettingsSlider(0.0005f, 0.006f, GameSettings.MouseSensitivity, 0.0001f, v => { GameSettings.MouseSensitivity = (float)v; SettingsChanged?.Invoke(); });
            body.AddChild(mouseSlider);

            body.AddChild(new Label { Text = "Gamepad Look Speed" });
            var lookSlider = MakeSettingsSlider(0.5f, 6f, GameSettings.GamepadLookSpeed, 0.1f, v => { GameSettings.GamepadLookSpeed = (float)v; SettingsChanged?.Invoke(); });
            body.AddChild(lookSlider);

            body.AddChild(new Label { Text = "Field of View" });
            var fovSlider = MakeSettingsSlider(60f, 100f, GameSettings.Fov, 1f, v => { GameSettings.Fov = (float)v; SettingsChanged?.Invoke(); });
            body.AddChild(fovSlider);

            // The checkbox state is read from GameSettings only when the panel is built. A change
            // made to GameSettings elsewhere is not reflected here.
            var invertY = new CheckBox { Text = "Invert Look Y-Axis", ButtonPressed = GameSettings.InvertY };
            invertY.Toggled += pressed => { GameSettings.InvertY = pressed; SettingsChanged?.Invoke(); };
            body.AddChild(invertY);

            body.AddChild(new HSeparator());
            body.AddChild(new Label { Text = "Master Volume" });
            // Both volume sliders range from 0 to 1 in 0.05 steps, so each drag lands on one of 21
            // positions.
            body.AddChild(MakeSettingsSlider(0f, 1f, GameSettings.MasterVolume, 0.05f, v => { GameSettings.MasterVolume = (float)v; SettingsChanged?.Invoke(); }));

            body.AddChild(new Label { Text = "Music Volume" });
            body.AddChild(MakeSettingsSlider(0f, 1f, GameSettings.MusicVolume, 0.05f, v => { GameSettings.MusicVolume = (float)v; SettingsChanged?.Invoke(); }));

            var mute = new CheckBox { Text = "Mute All Audio", ButtonPressed = GameSettings.Muted };
            mute.Toggled += pressed => { GameSettings.Muted = pressed; SettingsChanged?.Invoke(); };
            body.AddChild(mute);
        }

        private static HSlider MakeSettingsSlider(float min, float max, float value, float step, Action<double> onChanged)
        {
            // The initializer sets MinValue, MaxValue and Step before Value, so the starting value
            // is clamped and snapped to this slider's range rather than to the default range. The
            // handler is connected only afterwards, so building the slider does not call
            // onChanged.
            var slider = new HSlider { MinValue = min, MaxValue = max, Step = step, Value = value, CustomMinimumSize = new Vector2(320, 0) };
            slider.ValueChanged += v => onChanged(v);
            return slider;
        }

        // --- Pause menu ---

        public event Action<string> PauseMenuAction;
    }
}
