/*
 * Handles the local player's interactions with the world, as part of the partial Main node. A
 * camera ray on primary click decides whether to harvest, talk, target or attack; targeting and
 * auto-attack share the current target id, the auto-attack flag and the 0.55 s attack cooldown.
 * Gathering, zone and dungeon entry and vendor visits report progress to the quest manager, whose
 * ready callback either turns daily quests in at once or refreshes NPC markers. Turning a quest in
 * grants items, a title and XP, then saves progress through the account client. Logout tears all
 * of this state down and puts a fresh auth screen in place.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WorldKernel;
using WorldOfDalnozoCraft.Entities;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Systems;
using WorldOfDalnozoCraft.Ui;
using WorldOfDalnozoCraft.World;

namespace WorldOfDalnozoCraft;

public partial class Main : Node3D
{
    /// <summary>
    /// The message reads Noclip back after setting it, so it reports the state the player actually
    /// ended up in.
    /// </summary>
    private string AdminToggleNoclip()
    {
        if (_player is null) return "No player.";
        _player.SetNoclip(!_player.Noclip);
        return $"Noclip {(_player.Noclip ? "enabled" : "disabled")}.";
    }

    /// <summary>
    /// The socket is closed and cleared before the awaited server logout, so every `_socket?.` call
    /// elsewhere does nothing from then on. A failed logout request is only logged, and the local
    /// teardown below runs regardless.
    /// </summary>
    private async void PerformLogout()
    {
        _hud.CloseDismissablePanels();
        _hud.Toast("Logging out...", 1.2);

        _socket?.Close();
        _socket = null;
        // A local copy keeps the client available for the awaited call after the field has been
        // cleared.
        var account = _account;
        _account = null!;
        if (account is not null)
        {
            try { await account.LogoutAsync(); }
            catch (Exception e) { GD.PrintErr($"logout request failed (logging out locally anyway): {e}"); }
        }

        // QueueFree only schedules removal, so the dictionaries are cleared right away to stop
        // later lookups by id from finding nodes that are about to disappear.
        foreach (var m in _mobs.Values) m.QueueFree();
        _mobs.Clear();
        foreach (var rp in _remotePlayers.Values) rp.QueueFree();
        _remotePlayers.Clear();
        _player?.QueueFree();
        _player = null;
        _camera = null;
        _character = null;
        _selfId = null;
        _currentTargetId = null;
        _autoAttackActive = false;
        _duelOpponentId = null;
        _duelOpponentName = null;
        _partyId = null;
        _inventory.Clear();
        _questManager.Reset();
        // The gear, equipment, bonus and talent collections are replaced with new empty instances
        // rather than cleared in place.
        _gearItems = new();
        _equipped = new();
        _bonuses = new();
        _talents = new();
        _skillPoints = 0;
        _gold = 0;

        _hud.Visible = false;
        _hud.SetAdminAvailable(false);

        // A new client and auth screen are created, and play resumes through OnCharacterChosen
        // once a character is picked.
        _account = new AccountClient(HttpBaseUrl);
        _authScreen = new AuthScreen(_account);
        _authScreen.CharacterChosen += OnCharacterChosen;
        AddChild(_authScreen);
    }

    // Captures the mouse only while actually playing — released whenever a modal
    // UI is open so it is usable, or in auto-test mode so an unattended run never
    // grabs the real cursor.
    private void SyncMouseCapture()
    {
        // Without a player, the mouse mode and movement lock are left as they are.
        if (AutoTest || _player is null) return;
        Input.MouseMode = _hud.AnyModalOpen ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
        // Movement is locked while chat or the admin field has focus, so typed keys don't also
        // move the character.
        _player.MovementLocked = _hud.ChatInputOpen || _hud.AdminInputFocused;
    }

    private void ToggleShopNearVendor()
    {
        // Pressing again while the shop is open closes it, so this acts as a toggle.
        if (_hud.ShopPanelVisible) { _hud.SetShopPanelVisible(false); return; }
        var vendor = FindNearbyVendor();
        if (vendor is null) { _hud.Toast("No vendor nearby", 1.2); return; }
        _currentVendorId = vendor.Id;
        _hud.UpdateShopPanel(_inventory);
        _hud.SetShopPanelVisible(true);
    }

    private Vendor? FindNearbyVendor()
    {
        if (_player is null) return null;
        var pos = _player.GlobalPosition;
        // Picks the nearest vendor within trade range on the X/Z plane; height is ignored.
        return Village.Vendors
            .Select(v => (v, d: Math.Sqrt(Math.Pow(v.X - pos.X, 2) + Math.Pow(v.Z - pos.Z, 2))))
            .Where(t => t.d <= Village.TradeRange)
            .OrderBy(t => t.d)
            .Select(t => t.v)
            .FirstOrDefault();
    }

    private void TickAbilityCooldowns(double delta)
    {
        // There is no work to do, and no HUD update, when no cooldowns have ever been recorded.
        if (_abilityCooldowns.Count == 0) return;
        // The loop goes over a copy of the keys so values can be written while iterating. Each
        // cooldown is clamped so it never drops below zero.
        foreach (var key in _abilityCooldowns.Keys.ToList())
            _abilityCooldowns[key] = Math.Max(0, _abilityCooldowns[key] - delta);
        for (var i = 0; i < _classData.Abilities.Length; i++)
        {
            var ability = _classData.Abilities[i];
            var remaining = _abilityCooldowns.GetValueOrDefault(ability.Id);
            // The HUD gets the fraction of the cooldown still remaining, for example 2 s left of
            // an 8 s cooldown gives 0.25. Abilities with no cooldown report 0, which avoids
            // dividing by zero.
            _hud.SetAbilityCooldown(i, ability.Cooldown > 0 ? (float)(remaining / ability.Cooldown) : 0);
        }
    }

    private void OnPrimaryClick()
    {
        if (_camera is null || _player is null) return;
        var spaceState = GetWorld3D().DirectSpaceState;
        // The eye point sits 1.2 units above the player's origin.
        var playerEye = _player.GlobalPosition + Vector3.Up * 1.2f;
        var cameraOrigin = _camera.GlobalPosition;
        var rayMax = Mathf.Max(HarvestRange, AttackRange);
        // The ray starts at the camera, so it must cover the camera-to-eye gap plus the longer
        // interaction range plus a 1.5 margin. For example, a 5-unit gap with ranges of 3 and 2.5
        // gives a length of 9.5.
        var rayLength = cameraOrigin.DistanceTo(playerEye) + rayMax + 1.5f;
        var rayTarget = cameraOrigin + -_camera.GlobalTransform.Basis.Z * rayLength;
        var query = PhysicsRayQueryParameters3D.Create(cameraOrigin, rayTarget);
        // The player's own body is excluded so the ray can't stop on it.
        query.Exclude = new Godot.Collections.Array<Rid> { _player.GetRid() };
        var result = spaceState.IntersectRay(query);
        if (result.Count == 0) return;

        var collider = result["collider"].As<Node>();
        // Reach is measured from the player to the hit point, not from the camera, so camera
        // distance doesn't change what is in range.
        var distance = _player.GlobalPosition.DistanceTo((Vector3)result["position"]);

        // A node that has already been harvested matches none of the later checks either, so
        // clicking it does nothing.
        if (collider is ResourceNodeInstance node && !node.Harvested && distance <= HarvestRange)
        {
            HarvestNode(node);
            return;
        }
        if (collider is NpcInstance npcNode)
        {
            if (distance <= InteractRange) InteractWithNpc(npcNode);
            else _hud.Toast("Move closer to talk", 1.0);
            return;
        }
        // Clicking a mob always retargets it and turns auto-attack on, even when out of range. The
        // immediate swing happens only when in range and off cooldown; otherwise AutoAttackTick
        // swings later.
        if (collider is MobInstance mob)
        {
            ClearTargetBar();
            _currentTargetId = mob.Id;
            _autoAttackActive = true;
            mob.RefreshHealthBar(targeted: true);
            _hud.UpdateTargetFrame(mob.MobType.Replace('_', ' '), mob.Health, mob.MaxHealth);
            if (distance <= AttackRange && _attackCooldown <= 0)
            {
                // This is the same 0.55 s cooldown used by auto-attack and duel hits, so the three
                // can't stack swings.
                _attackCooldown = 0.55;
                _socket?.SendAttack(mob.Id, "sword");
                _player?.PlayAttack();
                CombatEffects.SpawnHitSpark(_effectsRoot, mob.GlobalPosition + Vector3.Up * 0.8f, HitSparkColor);
                if (_player is not null)
                    CombatFeedback.OnPlayerHit(mob.GlobalPosition, 0, false);
                _audio?.Play("hit", 1.0f, 1.0f);
            }
        }
        else if (collider is RemotePlayerInstance otherPlayer)
        {
            OnClickRemotePlayer(otherPlayer, distance);
        }
    }

    private void ClearTargetBar()
    {
        // This removes the target highlight from the previous mob, if it still exists, before
        // another mob is marked.
        if (_currentTargetId is not null && _mobs.TryGetValue(_currentTargetId, out var prev))
            prev.RefreshHealthBar(targeted: false);
    }

    private void TargetNearestMob()
    {
        // Picks the best living mob within 28 units, preferring mobs ahead of the player.
        if (_player is null) return;
        var pos = _player.GlobalPosition;
        // The player's forward vector.
        var facing = -_player.GlobalTransform.Basis.Z;

        MobInstance? best = null;
        var bestScore = float.MaxValue;
        foreach (var mob in _mobs.Values)
        {
            if (mob.Health <= 0) continue;                   // skip dead
            var delta = mob.GlobalPosition - pos;
            var dist = delta.Length();
            if (dist > 28f) continue;                        // max targeting range
            // A mob almost on top of the player counts as straight ahead, which avoids dividing by
            // a near-zero distance.
            var dot = dist > 0.01f ? facing.Dot(delta / dist) : 1f;    // 1 = directly ahead
            // Mobs not ahead get up to a +35% distance penalty.
            var score = dist * (1.35f - 0.35f * Mathf.Clamp(dot, 0f, 1f));
            if (score < bestScore) { bestScore = score; best = mob; }
        }
        if (best is null) { _hud.Toast("No enemy nearby", 1.0); return; }
        ClearTargetBar();
        _currentTargetId = best.Id;
        _autoAttackActive = true;
        best.RefreshHealthBar(targeted: true);
        _hud.UpdateTargetFrame(best.MobType.Replace('_', ' '), best.Health, best.MaxHealth);
        _hud.Toast($"Target: {best.MobType.Replace('_', ' ')}", 1.0);
    }

    private void AutoAttackTick()
    {
        // Auto-attack needs a live target, a player and a connected socket. Any missing piece just
        // skips this tick.
        if (!_autoAttackActive || _currentTargetId is null || _player is null || _socket is null || !_socket.Connected)
            return;
        if (!_mobs.TryGetValue(_currentTargetId, out var mob) || mob.Health <= 0) return;
        if (_attackCooldown > 0) return;
        // The extra 0.6 of slack lets auto-attack keep swinging at a target that drifts slightly
        // past the click-attack range.
        if (_player.GlobalPosition.DistanceTo(mob.GlobalPosition) > AttackRange + 0.6f) return;
        _attackCooldown = 0.55;
        _socket.SendAttack(mob.Id, "sword");
        _player.PlayAttack();
        CombatEffects.SpawnHitSpark(_effectsRoot, mob.GlobalPosition + Vector3.Up * 0.8f, HitSparkColor);
        CombatFeedback.OnPlayerHit(mob.GlobalPosition, 0, false);
        _audio?.Play("hit", 1.0f, 1.0f);
    }

    /// <summary>
    /// Modifiers are checked in order: sprint, then Ctrl, then Alt. If several are held, the first
    /// match wins. A plain click falls through to the duel logic.
    /// </summary>
    private void OnClickRemotePlayer(RemotePlayerInstance rp, double distance)
    {
        // Casual social actions, simplified to a keybind-modifier click rather than a full player-action context menu.
        if (Input.IsActionPressed("sprint"))
        {
            _socket?.SendPartyInvite(rp.PlayerName);
            _hud.Toast($"Party invite sent to {rp.PlayerName}", 1.6);
        }
        else if (Input.IsKeyPressed(Key.Ctrl))
        {
            _socket?.SendTradeRequest(rp.PlayerName);
            _hud.Toast($"Trade request sent to {rp.PlayerName}", 1.6);
        }
        else if (Input.IsKeyPressed(Key.Alt))
        {
            _socket?.SendGuildInvite(rp.PlayerName);
            _hud.Toast($"Guild invite sent to {rp.PlayerName}", 1.6);
        }
        else if (_duelOpponentId == rp.Id)
        {
            if (distance <= AttackRange && _attackCooldown <= 0)
            {
                _attackCooldown = 0.55;
                _socket?.SendAttackPlayer(rp.Id, "sword");
                CombatEffects.SpawnHitSpark(_effectsRoot, rp.GlobalPosition + Vector3.Up * 0.9f, HitSparkColor);
                CombatFeedback.OnPlayerHit(rp.GlobalPosition, 0, false);
            }
        }
        else if (_duelOpponentId is null)
        {
            var targetName = rp.PlayerName;
            // The duel request is sent only after the player confirms the dialog.
            _hud.ShowDuelChallengeConfirm(targetName, () => _socket.SendDuelRequest(targetName));
        }
        else
        {
            _hud.Toast("You're already dueling someone else.", 1.4);
        }
    }

    private void HarvestNode(ResourceNodeInstance node)
    {
        // The node is marked harvested and hidden immediately, so a second click can't gather it
        // again. Its cells are queued for processing elsewhere.
        node.Harvested = true;
        if (node.Visual is not null) node.Visual.Visible = false;
        foreach (var cell in node.Cells) _pendingHarvestCells.Enqueue(cell);
        // Any node kind not listed here yields stone.
        var resource = node.NodeKind switch
        {
            "tree" => "wood",
            "wheat" => "wheat",
            "berry" => "berry",
            "crystal" => "crystal",
            _ => "stone",
        };
        _inventory[resource] = _inventory.GetValueOrDefault(resource) + 1;
        _hud.UpdateResourceBar(_inventory);
        // The first letter is capitalized, so "wood" shows as "+ Wood".
        _hud.Toast($"+ {char.ToUpper(resource[0])}{resource[1..]}", 1.2);
        CombatFeedback.OnResourceGathered(node.GlobalPosition, resource, 1);
        _audio?.Play("harvest", resource is "stone" or "crystal" ? 0.85f : 1.05f, 1.0f);
        // Gather progress goes to the quest manager, which calls OnQuestReady when a quest's
        // objectives are complete.
        _questManager.RecordGather(resource, 1, OnQuestReady);
        RefreshNpcMarkers();
    }

    private void SpawnNpcs()
    {
        // Quest givers and vendors are placed on the terrain surface and stored in one dictionary
        // keyed by id, so a repeated id would overwrite the earlier NPC.
        foreach (var g in Village.QuestGivers)
        {
            var npc = NpcInstance.Create(g.Id, g.Name, isVendor: false, new Color(0.45f, 0.38f, 0.6f), NpcRigs.LookFor(g.Id));
            var groundY = _heightField.GetSurfaceHeight(g.X, g.Z);
            npc.Position = new Vector3((float)g.X, groundY, (float)g.Z);
            _npcsRoot.AddChild(npc);
            _npcs[g.Id] = npc;
        }
        foreach (var v in Village.Vendors)
        {
            var npc = NpcInstance.Create(v.Id, v.Name, isVendor: true, new Color(0.25f, 0.35f, 0.55f), NpcRigs.LookFor(v.Id));
            var groundY = _heightField.GetSurfaceHeight(v.X, v.Z);
            npc.Position = new Vector3((float)v.X, groundY, (float)v.Z);
            _npcsRoot.AddChild(npc);
            _npcs[v.Id] = npc;
        }
    }

    private void CheckZoneEntry()
    {
        if (_player is null) return;
        var pos = _player.GlobalPosition;

        // Find the closest island to the player by X/Z distance; the nearest island wins.
        Island? closest = null;
        // Only the island with the nearest center is considered, and it counts only when the
        // player is within its radius. Leaving every island does not clear _currentZoneId, so
        // walking back onto the same island neither toasts nor records a visit again.
        var closestDist = double.PositiveInfinity;
        foreach (var island in Zones.Islands)
        {
            var dist = Math.Sqrt(Math.Pow(island.X - pos.X, 2) + Math.Pow(island.Z - pos.Z, 2));
            if (dist < closestDist) { closestDist = dist; closest = island; }
        }
        if (closest is null || closestDist > closest.Radius || closest.Id == _currentZoneId) return;
        _currentZoneId = closest.Id;
        // The island with id "joschiheim" is entered silently, but the visit is still recorded.
        if (closest.Id != "joschiheim") _hud.Toast($"Now entering {closest.Name}", 2.5);
        _questManager.RecordVisit(closest.Id, OnQuestReady);
        RefreshNpcMarkers();
    }

    /// <summary>Detects entering or leaving the dungeon: while inside, the day/night cycle is switched
    /// to underground and weather is suppressed; on exit both are restored.</summary>
    private void CheckDungeonEntry()
    {
        if (_player is null) return;
        var pos = _player.GlobalPosition;
        var insideDungeon = Dungeon.IsInsideDungeon(pos.X, pos.Y, pos.Z);
        // Work happens only on the frame the inside/outside state flips.
        if (insideDungeon == _wasInsideDungeon) return;  // no transition
        _wasInsideDungeon = insideDungeon;
        _insideDungeonNow = insideDungeon;
        _dayNight.SetUnderground(insideDungeon);
        _weatherFx.Suppressed = insideDungeon;
        // On exit, only day/night and weather are restored; there is no toast or quest visit.
        if (insideDungeon)
        {
            _hud.Toast($"You descend into {Dungeon.Info.Name}", 2.5);
            _questManager.RecordVisit("dungeon", OnQuestReady);
            RefreshNpcMarkers();
        }
    }

    /// <summary>Debug property: true while the player is inside the dungeon cavern.</summary>
    public bool DebugInsideDungeon => _wasInsideDungeon;

    /// <summary>Teleports the player to the dungeon entrance, just above its floor. Test helper.</summary>
    public bool TestTeleportToDungeon()
    {
        if (_player is null) return false;
        var info = Dungeon.Info;
        // The player is placed 10 units along X from the entrance and 1 unit above the dungeon
        // floor.
        _player.GlobalPosition = new Vector3((float)info.EntranceX + 10f, info.FloorY + 1f, (float)info.EntranceZ);
        return true;
    }

    public string? DebugCurrentZone => _currentZoneId;
    /// <summary>
    /// Each region's spawn check only tests that two specific NPC ids are registered.
    /// </summary>
    public bool DebugFrostholdNpcsSpawned => _npcs.ContainsKey("brother_ossian") && _npcs.ContainsKey("brynhild");
    public bool DebugEmberreachNpcsSpawned => _npcs.ContainsKey("warden_ignis") && _npcs.ContainsKey("kessa");
    public bool DebugSunmeadowNpcsSpawned => _npcs.ContainsKey("old_tomas") && _npcs.ContainsKey("petra");
    public bool DebugDuskmereNpcsSpawned => _npcs.ContainsKey("seer_yorath") && _npcs.ContainsKey("doran");

    public bool TestTeleportToZone(string zoneId)
    {
        if (_player is null) return false;
        var island = Zones.Islands.FirstOrDefault(i => i.Id == zoneId);
        if (island is null) return false;
        // Place the player at the island's center, just above the ground.
        var groundY = _heightField.GetSurfaceHeight(island.X, island.Z);
        // The player is placed 1.7 units above the surface at the island center.
        _player.GlobalPosition = new Vector3((float)island.X, groundY + 1.7f, (float)island.Z);
        return true;
    }

    private void RefreshNpcMarkers()
    {
        foreach (var (id, npc) in _npcs)
        {
            // Active quests are fetched but play no part in the marker.
            var (available, active, ready) = _questManager.QuestsFor(id);
            // An NPC with quests ready to turn in shows "?" even if it also has quests available.
            // Quests still in progress do not affect the marker.
            npc.SetMarker(ready.Count > 0 ? "?" : available.Count > 0 ? "!" : "");
        }
    }

    private void InteractWithNpc(NpcInstance npc)
    {
        // The NPC id is remembered so RefreshCurrentDialogue can rebuild this dialogue after a
        // turn-in.
        _currentDialogueNpcId = npc.Id;
        if (npc.IsVendor)
        {
            _currentVendorId = npc.Id;
            // Talking to any vendor counts as visiting the "vendor" quest location.
            _questManager.RecordVisit("vendor", OnQuestReady);
        }
        var (available, active, ready) = _questManager.QuestsFor(npc.Id);
        _hud.ShowDialogue(npc.DisplayName, npc.IsVendor, available, active, ready);
        RefreshNpcMarkers();
    }

    private void RefreshCurrentDialogue()
    {
        // The dialogue is rebuilt only if the panel is still open, so quest lists reflect changes
        // after a turn-in.
        if (_currentDialogueNpcId is null || !_hud.DialoguePanelVisible) return;
        if (_npcs.TryGetValue(_currentDialogueNpcId, out var npc))
            InteractWithNpc(npc);
    }

    /// <summary>Called when a quest's objectives are complete: daily quests are turned in at once,
    /// others announce that they are ready to turn in.</summary>
    private void OnQuestReady(QuestState q)
    {
        // Daily quests skip the NPC step: they are turned in here, and the daily tracker is
        // refreshed.
        if (q.Def.Giver == DailyQuests.GiverId)
        {
            TurnInQuest(q.Def.Id);
            if (_player is not null)
                CombatEffects.SpawnLevelUpBurst(_effectsRoot, _player.GlobalPosition, LevelUpColor);
            _hud.UpdateDailyTracker(_questManager.Dailies);
        }
        else
        {
            _hud.Toast($"Quest ready to turn in: {q.Def.Name}", 2.5);
            RefreshNpcMarkers();
        }
    }

    /// <summary>Sets the character's title from the story quests already turned in.</summary>
    private void DeriveTitleFromStory()
    {
        if (_character is null) return;
        // Veilwarden takes precedence over Peacebringer. If neither quest is turned in, the title
        // is left unchanged.
        if (IsQuestTurnedIn("vigil_long_vigil")) _character.Title = "Veilwarden";
        else if (IsQuestTurnedIn("story_peacebringer")) _character.Title = "Peacebringer";
    }

    /// <summary>
    /// A quest id that isn't known counts as not turned in.
    /// </summary>
    private bool IsQuestTurnedIn(string id) => _questManager.Quests.FirstOrDefault(q => q.Def.Id == id)?.TurnedIn == true;

    private void TurnInQuest(string id)
    {
        var def = _questManager.TurnIn(id);
        // When the quest manager returns no definition, nothing is granted and nothing is saved.
        if (def is null) return;
        if ((def.Reward?.Xp ?? 0) > 0) GainQuestXp(def.Reward!.Xp);
        if (def.Reward?.Items is not null)
        {
            foreach (var (item, amount) in def.Reward.Items)
                _inventory[item] = _inventory.GetValueOrDefault(item) + amount;
        }
        if (def.Reward?.Title is not null && _character is not null)
            _character.Title = def.Reward.Title;
        _hud.UpdateResourceBar(_inventory);
        // The quest's own completion text is preferred over the generic message.
        _hud.Toast(!string.IsNullOrEmpty(def.Done) ? def.Done! : $"Quest complete: {def.Name}", 3.5);
        _audio?.Play("quest");
        UpdateUnitFrameHealth();
        RefreshNpcMarkers();
        RefreshCurrentDialogue();
        // Progress is saved after every successful turn-in.
        SaveProgress();
    }

    /// <summary>Adds XP from quests and kills. Each level-up raises the XP needed by 25% and adds
    /// +12 HP, +6 mana, +2 attack and +1 defense; afterwards the player is healed to full and the
    /// unspent skill points are recomputed from the level and the talents already taken.</summary>
    private void GainQuestXp(int amount)
    {
        if (_character is null) return;
        _character.Xp += amount;
        var leveled = false;
        // The loop handles several level-ups from one grant. For example, with XP 0 and 100
        // needed, gaining 230 gives two levels: XP 130 needing 125, then XP 5 needing 156 (the
        // floor of 156.25).
        while (_character.Xp >= _character.XpToLevel)
        {
            _character.Xp -= _character.XpToLevel;
            _character.Level += 1;
            _character.XpToLevel = Math.Floor(_character.XpToLevel * 1.25);
            _character.MaxHealth += 12;
            _character.MaxMana += 6;
            _character.Attack += 2;
            _character.Defense += 1;
            leveled = true;
        }
        if (leveled)
        {
            // Health is restored to full only when at least one level was gained.
            _maxHealth = _character.MaxHealth;
            _currentHealth = _maxHealth;
            // One skill point is earned per level above 1, minus points already spent. For
            // example, level 5 with 3 talent points spent leaves 1.
            _skillPoints = Math.Max(0, _character.Level - 1 - _talents.Values.Sum());
            _hud.Toast($"Level up! You are now level {_character.Level}", 2.5);
            _hud.UpdateTalentPanel(Talents.For(_classData.Id), _talents, _skillPoints);
            if (_player is not null)
            {
                CombatEffects.SpawnLevelUpBurst(_effectsRoot, _player.GlobalPosition, LevelUpColor);
                CombatFeedback.OnLevelUp(_player.GlobalPosition, _character.Level);
            }
            _audio?.Play("levelup");
        }
        UpdateUnitFrameHealth();
    }

    /// <summary>Saves the current character's level/XP/combat stats, quest progress and inventory
    /// in one call; the snapshot is captured synchronously before the await.</summary>
    private async void SaveProgress()
    {
        // With no account or character there is nothing to save.
        if (_account is null || _character is null) return;
        try
        {
            // The anonymous object is serialized by the account client. A failure is only logged
            // by its message and is not retried.
            await _account.SaveAsync(new
            {
                _character.Level, _character.Xp, _character.XpToLevel,
                _character.MaxHealth, _character.MaxMana, _character.Attack, _character.Defense,
                _character.Title, Quests = _questManager.Snapshot(), Inventory = _inventory,
            });
        }
        catch (Exception e) { GD.PrintErr($"quest/progress save failed: {e.Message}"); }
    }
}
