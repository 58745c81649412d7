/*
 * Sets up the player's session in the world and reacts to the game server's messages. JoinWorld
 * copies the stored character's gold, health and inventory into local fields, restores quest
 * progress and grants any login-streak reward. It then creates a GameSocket, attaches a handler to
 * each event it uses and connects with the account token. The server's welcome reply spawns the
 * local player, mobs and other players and syncs gear, talents, harvested nodes, world time and
 * weather. Later messages update health, gear, trades, duels, party, guild and HUD panels through
 * shared fields such as _selfId, _gearItems, _equipped and _duelOpponentId.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// All of JoinWorld runs inside one try block, so any exception during setup or connect is
    /// logged and not rethrown. Every socket handler is attached before Connect is called.
    /// </summary>
    private void JoinWorld()
    {
        try
        {
            // Without both an account and a character, nothing is set up: no socket is created and
            // the HUD is left untouched.
            if (_account == null || _character == null) return;
            GD.Print($"character ready: {_character.Name} (lvl {_character.Level})");

            _gold = _character.Gold;
            _maxHealth = _character.MaxHealth;
            // Current health always starts at maximum on join; only MaxHealth is read from the
            // stored character.
            _currentHealth = _maxHealth;
            // Stored counts overwrite matching keys in _inventory. Keys absent from the
            // character's inventory keep whatever _inventory already held.
            foreach (var (itemId, count) in _character.Inventory)
            {
                _inventory[itemId] = count;
            }
            // Order matters here: today's daily quests are installed first, and the saved progress
            // is restored on top of them.
            _questManager.InstallDailies(DailyQuests.ForToday());
            _questManager.RestoreProgress(_character.QuestProgress);
            DeriveTitleFromStory();
            RefreshNpcMarkers();
            UpdateUnitFrameHealth();

            // Daily login streak.
            var loginResult = StreakTracker.RecordLogin(_character.Name);
            // Both streak values come from the tracker's record for this character name and are
            // shown on the HUD before any reward is given.
            _currentStreak = loginResult.Streak;
            _bestStreak = loginResult.Best;
            _hud.SetStreak(_currentStreak, _bestStreak);
            _hud.UpdateDailyTracker(_questManager.Dailies);
            if (loginResult.IsNewDay)
            {
                // The bonus is 15 XP per streak day, capped at 7 days. For example, a 3-day streak
                // gives 45 XP, and a 10-day streak gives min(10,7)*15 = 105.
                var bonusXp = Math.Min(loginResult.Streak, 7) * 15; // capped at +105/day
                var extra = "";
                if (loginResult.Milestone)
                {
                    // GetValueOrDefault returns 0 for a missing key, so a character with no
                    // potions ends up with exactly 1.
                    _inventory["health_potion"] = _inventory.GetValueOrDefault("health_potion") + 1;
                    extra = "  +1 Health Potion";
                    _hud.UpdateResourceBar(_inventory);
                }
                GainQuestXp(bonusXp);
                _hud.Toast($"🔥 {loginResult.Streak}-day login streak! +{bonusXp} XP{extra}", 5.0);
                _audio?.Play(loginResult.Milestone ? "levelup" : "quest");
                // Saving happens only on a new login day, so the streak XP and potion are
                // persisted right away.
                SaveProgress();
            }
            if (_character.LastPlayedAt is long lastMs)
            {
                // The millisecond gap divided by 3,600,000 gives hours. For example, a gap of
                // 108,000,000 ms is 30 hours, which passes the 20-hour check. This toast is
                // independent of the streak toast, so both can appear.
                var awayHours = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastMs) / 3600000.0;
                if (awayHours >= 20)
                {
                    _hud.Toast($"Welcome back, {_character.Name}! ⭐ Fresh daily tasks are waiting (L)", 5.0);
                }
            }

            // Class-appropriate ability bar.
            _classData = Classes.ByCharacterClass(_character.ClassId) ?? Classes.All["warrior"];
            _hud.InitAbilityBar(_classData);

            // A new socket is created on every join, and the handlers below are attached to that
            // instance.
            _socket = new GameSocket();
            _socket.OnWelcome += OnWelcome;
            _socket.OnTick += OnTick;
            _socket.OnMobUpdate += OnMobUpdate;
            _socket.OnMobDeath += OnMobDeath;
            _socket.OnLootAward += OnLootAward;
            _socket.OnBlockChangeRejected += (msg) =>
            {
                _hud.Toast("That can't be harvested", 1.5);
            };
            _socket.OnBlockChange += (msg) =>
            {
                // The server's coordinates are cast to int and then take the same path as block
                // changes from the welcome message.
                ApplyNodeBlockChange((int)msg.X, (int)msg.Y, (int)msg.Z, msg.BlockType);
            };
            _socket.OnGearUpdate += OnGearUpdate;
            _socket.OnShopResult += OnShopResult;
            _socket.OnCraftResult += OnCraftResult;
            _socket.OnAbilityError += (err) => _hud.Toast(err.Message, 1.8);
            _socket.OnHeal += (heal) =>
            {
                _hud.Toast($"+{heal.Amount:F0} healed", 1.5);
                // A heal never raises health above _maxHealth.
                _currentHealth = Math.Min(_maxHealth, _currentHealth + heal.Amount);
                UpdateUnitFrameHealth();
                if (_player != null) CombatFeedback.OnHeal(_player.GlobalPosition, heal.Amount);
            };
            _socket.OnMobAttack += OnMobAttack;
            _socket.OnMobTelegraph += OnMobTelegraph;
            _socket.OnBossHit += OnBossHit;
            _socket.OnBossPhase += OnBossPhase;
            _socket.OnBossDefeated += OnBossDefeated;
            _socket.OnGuardState += OnGuardState;
            _socket.OnPlayerDamage += OnPlayerDamage;
            _socket.OnPlayerJoin += (msg) =>
            {
                // The server announces our own join too; comparing against _selfId suppresses the
                // toast for it.
                if (msg.Id != _selfId) _hud.Toast($"{msg.Name} entered Joschiheim", 2.0);
            };
            _socket.OnPlayerLeave += (msg) =>
            {
                // Remove with out frees the node only if that player had one; leave messages for
                // unknown ids do nothing.
                if (_remotePlayers.Remove(msg.Id, out var node))
                {
                    node.QueueFree();
                }
            };
            _socket.OnTalentUpdate += OnTalentUpdate;
            _socket.OnTalentError += (err) => _hud.Toast(err.Message, 1.8);
            _socket.OnWeather += (msg) => _weatherFx.SetActive(msg.Biome, msg.Active);
            _socket.OnWorldEvent += OnWorldEvent;
            _socket.OnError += (err) => GD.PrintErr($"server error: {err.Message}");
            _socket.OnDuelRequest += (msg) =>
            {
                GD.Print($"duel request from {msg.FromName}");
                // In AutoTest mode the request is accepted at once with no prompt. Party, guild
                // and trade requests follow the same pattern.
                if (AutoTest)
                {
                    _socket.SendDuelRespond(msg.FromId, true);
                    return;
                }
                _hud.ShowDuelRequestPrompt(
                    msg.FromName,
                    onAccept: () => _socket.SendDuelRespond(msg.FromId, true),
                    onDecline: () => _socket.SendDuelRespond(msg.FromId, false));
            };
            _socket.OnDuelStart += OnDuelStart;
            _socket.OnDuelHit += OnDuelHit;
            _socket.OnDuelEnd += OnDuelEnd;
            _socket.OnDuelError += (err) =>
            {
                GD.Print($"duel error: {err.Message}");
                _hud.Toast(err.Message, 1.8);
            };
            _socket.OnPartyInvite += (msg) =>
            {
                GD.Print($"party invite from {msg.FromName}");
                if (AutoTest)
                {
                    _socket.SendPartyRespond(msg.FromId, true);
                    return;
                }
                _hud.ShowPartyInvitePrompt(
                    msg.FromName,
                    onAccept: () => _socket.SendPartyRespond(msg.FromId, true),
                    onDecline: () => _socket.SendPartyRespond(msg.FromId, false));
            };
            _socket.OnPartyUpdate += (msg) =>
            {
                // _partyId is replaced on every update, and the party frame is rebuilt from the
                // member list.
                _partyId = msg.PartyId;
                _hud.UpdatePartyFrame(msg.PartyId, msg.Members.Select(m => (m.Name, m.Level)).ToList());
            };
            _socket.OnPartyXp += (msg) =>
            {
                // Underscores in the mob type become spaces, so a type written like cave_bat reads
                // cave bat. The boss suffix is added only when Boss is true.
                _hud.Toast($"+{msg.Xp:F0} party XP ({msg.MobType.Replace('_', ' ')}{(msg.Boss ? " - boss!" : "")})", 2.0);
                // The cast to int drops any fractional part of the party XP before it counts
                // toward quests.
                GainQuestXp((int)msg.Xp);
            };
            _socket.OnPartyError += (err) =>
            {
                GD.Print($"party error: {err.Message}");
                _hud.Toast(err.Message, 1.8);
            };
            _socket.OnGuildInvite += (msg) =>
            {
                GD.Print($"guild invite from {msg.FromName} to <{msg.GuildName}>");
                if (AutoTest)
                {
                    _socket.SendGuildRespond(msg.FromId, true);
                    return;
                }
                _hud.ShowGuildInvitePrompt(
                    msg.FromName, msg.GuildName,
                    onAccept: () => _socket.SendGuildRespond(msg.FromId, true),
                    onDecline: () => _socket.SendGuildRespond(msg.FromId, false));
            };
            _socket.OnGuildUpdate += OnGuildUpdate;
            _socket.OnGuildError += (err) =>
            {
                GD.Print($"guild error: {err.Message}");
                _hud.Toast(err.Message, 1.8);
            };
            _socket.OnTradeRequest += (msg) =>
            {
                GD.Print($"trade request from {msg.FromName}");
                if (AutoTest)
                {
                    _socket.SendTradeRespond(msg.FromId, true);
                    return;
                }
                _hud.ShowTradeInvitePrompt(
                    msg.FromName,
                    onAccept: () => _socket.SendTradeRespond(msg.FromId, true),
                    onDecline: () => _socket.SendTradeRespond(msg.FromId, false));
            };
            _socket.OnTradeStart += OnTradeStart;
            _socket.OnTradeUpdate += OnTradeUpdate;
            _socket.OnTradeEnd += OnTradeEnd;
            _socket.OnTradeError += (err) =>
            {
                GD.Print($"trade error: {err.Message}");
                _hud.Toast(err.Message, 1.8);
            };
            _socket.OnChat += (msg) => _hud.AppendChat(msg.Name, msg.Text, msg.Channel);

            // A failed connect is only logged. There is no retry, and the handlers stay attached
            // to the unconnected socket.
            var result = _socket.Connect(WsBaseUrl, _account.Token);
            if (result != Error.Ok)
            {
                GD.PrintErr($"WS connect failed: {result}");
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"join failed: {ex}");
        }
    }

    /// <summary>
    /// _selfId is set first because later handlers compare message ids against it. SpawnPlayer runs
    /// before the gear visual refresh, so _player exists when RefreshLocalGearVisual needs it.
    /// </summary>
    private void OnWelcome(WelcomeMessage msg)
    {
        GD.Print($"WELCOME: roster={msg.Roster.Count} mobs={msg.Mobs.Count} worldTime={msg.WorldTime:F3}");
        _selfId = msg.Id;
        _hud.Visible = true;
        _hud.SetAdminAvailable(_account?.IsAdmin ?? false);
        SpawnPlayer();
        foreach (var mob in msg.Mobs)
        {
            UpsertMob(mob);
        }
        foreach (var p in msg.Roster)
        {
            UpsertRemotePlayer(p);
        }
        // The null-forgiving operator relies on JoinWorld having returned early when _character
        // was null.
        _hud.Toast($"Welcome to Joschiheim, {_character!.Name}!", 3.0);
        _gearItems = msg.Gear;
        _equipped = msg.Equipped;
        _bonuses = msg.GearBonuses;
        _hud.UpdateGearPanel(_gearItems, _equipped, _bonuses);
        RefreshLocalGearVisual();
        _hud.UpdateResourceBar(_inventory);
        _talents = msg.Talents;
        _skillPoints = msg.SkillPoints;
        // This reads _classData, which JoinWorld set before connecting.
        _hud.UpdateTalentPanel(Talents.For(_classData.Id), _talents, _skillPoints);
        // Harvested resource nodes from the server's saved deltas are hidden before the player
        // sees the world.
        ApplyBlockDeltas(msg.BlockDeltas);
        _dayNight.SyncTarget(msg.WorldTime);
        _weatherFx.SyncAll(msg.Weather);
    }

    private void OnWorldEvent(WorldEventMessage msg)
    {
        // Every world event shows its message. Only the bloodmoon and dawn kinds also change the
        // sky and the _bloodMoonActive flag.
        _hud.Toast(msg.Message, 3.5);
        if (msg.Kind == "bloodmoon")
        {
            _dayNight.SetBloodMoon(true);
            _bloodMoonActive = true;
        }
        else if (msg.Kind == "dawn")
        {
            _dayNight.SetBloodMoon(false);
            _bloodMoonActive = false;
        }
    }

    // blockDeltas: List<[ "x,y,z", blockType ]>; harvested cells hide their node.
    private void ApplyBlockDeltas(List<List<System.Text.Json.JsonElement>> deltas)
    {
        // Malformed rows are skipped one by one rather than stopping the loop.
        foreach (var row in deltas)
        {
            if (row.Count < 2) continue;
            // A null key string makes parts null, and parts?.Length is then null, which fails the
            // check below.
            var parts = row[0].GetString()?.Split(',');
            if (parts?.Length != 3) continue;
            // For example, the key "4,12,-7" parses to cell (4, 12, -7). Any part that is not an
            // integer skips the row.
            if (int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y) && int.TryParse(parts[2], out var z))
            {
                ApplyNodeBlockChange(x, y, z, row[1].GetInt32());
            }
        }
    }

    private void ApplyNodeBlockChange(int x, int y, int z, int blockType)
    {
        // Cells that have no registered resource node are ignored. The change still applies to the
        // voxel data elsewhere, but here it only matters for nodes.
        if (!_nodesByCell.TryGetValue((x, y, z), out var node))
        {
            return;
        }
        // blockType 0 = harvested (now air); anything set (reseed) brings it back.
        var harvested = blockType == Block.Air;
        // The Harvested flag and the visual's visibility are always set together, so the node's
        // state and its appearance stay in step.
        node.Harvested = harvested;
        if (node.Visual != null) node.Visual.Visible = !harvested;
    }

    private void OnGearUpdate(GearUpdateMessage msg)
    {
        _gearItems = msg.Gear;
        _equipped = msg.Equipped;
        _bonuses = msg.Bonuses;
        _hud.UpdateGearPanel(_gearItems, _equipped, _bonuses);
        RefreshLocalGearVisual();
    }

    private void RefreshLocalGearVisual()
    {
        // If nothing is equipped in a slot, or the equipped id is not in _gearItems, the rarity
        // passed for that slot is null.
        var weaponRarity = _gearItems.FirstOrDefault(g => g.Id == _equipped.Weapon)?.Rarity;
        var armorRarity = _gearItems.FirstOrDefault(g => g.Id == _equipped.Armor)?.Rarity;
        _player?.SetGearVisual(weaponRarity, armorRarity);
    }

    private void OnGuildUpdate(GuildUpdateMessage msg)
    {
        var rows = msg.Members
            .Select(m => (m.Key, m.Name, m.Level, m.ClassId, m.Online, m.Rank))
            .ToList();
        // The self key joins the account email and the character id with "::". It is an empty
        // string when either one is missing.
        var selfKey = _account != null && _character != null ? $"{_account.Email}::{_character.Id}" : "";
        _hud.UpdateGuildPanel(msg.GuildId, msg.Name, rows, msg.IsFounder, msg.IsOfficer, selfKey);
    }

    private void OnTradeStart(TradeStartMessage msg)
    {
        // The A/B role is fixed once here. OnTradeUpdate reuses _amTradeA to decide which side's
        // offer and confirm flag belong to the other player.
        _amTradeA = msg.AId == _selfId;
        var other = _amTradeA ? msg.BName : msg.AName;
        _hud.OpenTradePanel(other, _gearItems, _equipped);
    }

    private void OnTradeUpdate(TradeUpdateMessage msg)
    {
        var theirOffer = _amTradeA ? msg.BOffer : msg.AOffer;
        var myConfirmed = _amTradeA ? msg.AConfirmed : msg.BConfirmed;
        var theirConfirmed = _amTradeA ? msg.BConfirmed : msg.AConfirmed;
        // Each offered item is shown as icon, name and rarity in brackets, with "(equipped)"
        // appended when the item is worn.
        var itemNames = theirOffer.Items.Select(i => $"{i.Icon} {i.Name} [{i.Rarity}]{(i.Equipped ? " (equipped)" : "")}").ToList();
        _hud.UpdateTradeOffers(theirOffer.Gold, itemNames, myConfirmed, theirConfirmed);
    }

    private void OnTradeEnd(TradeEndMessage msg)
    {
        // The panel closes on both success and failure.
        _hud.CloseTradePanel();
        if (msg.Ok)
        {
            // Only the fields the server sent are applied; absent values keep the local state.
            if (msg.Gold.HasValue) _gold = msg.Gold.Value;
            if (msg.Gear != null) _gearItems = msg.Gear;
            if (msg.Equipped != null) _equipped = msg.Equipped;
            if (msg.Bonuses != null) _bonuses = msg.Bonuses;
            _hud.UpdateGearPanel(_gearItems, _equipped, _bonuses);
            RefreshLocalGearVisual();
            UpdateUnitFrameHealth();
            _hud.Toast("Trade complete!", 2.0);
        }
        else
        {
            if (!string.IsNullOrEmpty(msg.Message)) _hud.Toast(msg.Message, 2.2);
        }
    }

    private void OnTalentUpdate(TalentUpdateMessage msg)
    {
        _talents = msg.Talents;
        _skillPoints = msg.SkillPoints;
        // The panel is rebuilt from the class's talent tree together with the server's learned
        // talents and remaining points.
        _hud.UpdateTalentPanel(Talents.For(_classData.Id), _talents, _skillPoints);
        _hud.Toast("Talent learned", 1.2);
    }

    private void OnMobAttack(MobAttackMessage msg)
    {
        // Mob damage floors health at 0. For example, 20 health minus a 35 hit gives 0, which
        // triggers Respawn below.
        _currentHealth = Math.Max(0, _currentHealth - msg.Damage);
        UpdateUnitFrameHealth();
        _hud.Toast($"{msg.MobType.Replace('_', ' ')} hits you for {msg.Damage:F0}", 1.4);
        if (_player != null)
        {
            CombatEffects.SpawnHitSpark(_effectsRoot, _player.GlobalPosition + Vector3.Up * 1.3f, DamageTakenColor);
            CombatFeedback.OnPlayerDamaged(msg.Damage, false, "physical");
            // This also turns the attacking mob toward the player, but only if a living mob of
            // that type is close by.
            PlayNearestMobAttack(msg.MobType);
        }
        if (_currentHealth <= 0)
        {
            Respawn();
        }
    }

    private void OnMobTelegraph(MobTelegraphMessage msg)
    {
        if (!_mobs.TryGetValue(msg.MobId, out var mob)) return;
        // DurationMs is converted to seconds. The telegraph is drawn emphasized when the mob is
        // elite or the attack is flagged big.
        mob.BeginAttackTelegraph(msg.DurationMs / 1000f, (float)msg.Radius, msg.Elite != null || msg.Big == true);
        _audio?.Play("hit_heavy", 0.72f, 0.32f);
        if (!string.IsNullOrEmpty(msg.Label))
        {
            // The toast lasts as long as the telegraph, but never less than one second. For
            // example, 2500 ms shows for 2.5 s and 400 ms shows for 1.0 s.
            _hud.Toast(BossText.Telegraph(msg.Label!, msg.Big == true), Math.Max(1.0, msg.DurationMs / 1000.0));
        }
        else
        {
            _hud.Toast($"{msg.MobType.Replace('_', ' ')} is attacking — move!", 0.8);
        }
    }

    private void OnBossHit(BossHitMessage msg)
    {
        _lastBossLabel = msg.Label;
        _lastBossOutcome = msg.Outcome;
        // The label, outcome and tick time of the last boss hit are kept in shared fields for use
        // outside this handler.
        _lastBossHitMs = Time.GetTicksMsec();
        var (text, positive) = BossText.Hit(msg.Outcome, msg.Label, msg.Damage);
        _hud.Toast(text, 2.0);
        if (positive && _player != null)
        {
            // Floating text appears only for outcomes that BossText marks as positive. It reads
            // "Dodged!" for a dodge and "Guarded!" for any other positive outcome.
            FloatingText.Spawn(_effectsRoot, _player.GlobalPosition + Vector3.Up * 1.6f,
                msg.Outcome == "dodged" ? "Dodged!" : "Guarded!",
                Color.Color8(140, 240, 255, 255), 52);
        }
    }

    private void OnBossPhase(BossPhaseMessage msg)
    {
        if (!string.IsNullOrEmpty(msg.Message))
        {
            // A missing duration counts as 3000 ms, and the toast always lasts at least 2 s. For
            // example, 1500 ms still shows for 2.0 s.
            _hud.Toast(msg.Message, Math.Max(2.0, (msg.DurationMs ?? 3000) / 1000.0));
        }
    }

    private void OnBossDefeated(BossDefeatedMessage msg)
    {
        // Gold is replaced only when the server sends a new total.
        if (msg.GoldTotal.HasValue) _gold = msg.GoldTotal.Value;
        UpdateUnitFrameHealth();
        _hud.Toast(BossText.Defeated(msg.BonusGold), 6.0);
    }

    private void OnGuardState(GuardStateMessage msg)
    {
        _hud.Toast(msg.Active ? "Guard up!" : "Guard needs a moment to rest.", 0.9);
    }

    private void PlayNearestMobAttack(string mobType)
    {
        if (_player == null) return;
        var myPos = _player.GlobalPosition;
        MobInstance? nearest = null;
        // Only mobs closer than 4 units qualify; starting best at 4 sets that radius. Dead mobs
        // and mobs of other types are skipped.
        var best = 4f;
        foreach (var m in _mobs.Values)
        {
            if (m.MobType != mobType || m.Health <= 0) continue;
            var d = m.GlobalPosition.DistanceTo(myPos);
            if (d < best) { best = d; nearest = m; }
        }
        if (nearest?.Anim == null) return;
        var dir = myPos - nearest.GlobalPosition;
        // Atan2(x, z) turns the offset toward the player into a yaw angle. For example, a player
        // directly along +X from the mob gives atan2(1, 0) = 90°.
        nearest.Anim.FacingYawDeg = Mathf.RadToDeg(Mathf.Atan2(dir.X, dir.Z));
        nearest.TriggerAttack();
    }

    private void OnPlayerDamage(PlayerDamageMessage msg)
    {
        // Damage from other players floors at 1 rather than 0, so it can never bring health to
        // zero or trigger Respawn. Mob attacks (OnMobAttack) floor at 0 and do respawn.
        _currentHealth = Math.Max(1, _currentHealth - msg.Damage);
        UpdateUnitFrameHealth();
        // When the attacker's name is missing, the toast says "Someone".
        _hud.Toast($"{msg.FromName ?? "Someone"} hits you for {msg.Damage:F0}", 1.4);
        if (_player != null)
        {
            CombatEffects.SpawnHitSpark(_effectsRoot, _player.GlobalPosition + Vector3.Up * 1.3f, DamageTakenColor);
            CombatFeedback.OnPlayerDamaged(msg.Damage, msg.Crit == true, "physical");
        }
    }

    private void OnDuelStart(DuelStartMessage msg)
    {
        GD.Print($"duel start: {msg.AName} vs {msg.BName}");
        _hud.Toast($"⚔\uFE0F Duel: {msg.AName} vs {msg.BName}!", 4.0);
        // Our opponent is whichever side is not us. Duels that involve neither id leave our duel
        // state unchanged.
        if (msg.AId == _selfId)
        {
            _duelOpponentId = msg.BId;
            _duelOpponentName = msg.BName;
        }
        else if (msg.BId == _selfId)
        {
            _duelOpponentId = msg.AId;
            _duelOpponentName = msg.AName;
        }
        else
        {
            // Not our duel.
            return;
        }
        // The opponent's real health is not sent, so the target frame shows an estimate that
        // starts at 100 of 100.
        _duelOpponentHealthApprox = 100; // treat as full HP out of 100
        _hud.UpdateTargetFrame(_duelOpponentName, _duelOpponentHealthApprox, 100);
        _hud.Toast("Duel started! Hit your opponent - first to yield wins. Nobody dies.", 3.0);
    }

    private void OnDuelHit(DuelHitMessage msg)
    {
        // Hits on anyone other than the current duel opponent are ignored here.
        if (msg.TargetId != _duelOpponentId) return;
        // Each hit subtracts its damage from the estimate, floored at 0. For example, a 35-damage
        // hit takes 100 down to 65.
        _duelOpponentHealthApprox = Math.Max(0, _duelOpponentHealthApprox - msg.Damage);
        _hud.UpdateTargetFrame(_duelOpponentName, _duelOpponentHealthApprox, 100);
        if (msg.TargetId != _selfId && _remotePlayers.TryGetValue(msg.TargetId, out var opponentNode))
        {
            // I hit them: spark on my opponent + hit tick.
            CombatEffects.SpawnHitSpark(_effectsRoot, opponentNode.GlobalPosition + Vector3.Up * 0.9f, HitSparkColor);
            _audio?.Play("hit");
        }
    }

    private void OnDuelEnd(DuelEndMessage msg)
    {
        GD.Print($"duel end: winner={msg.WinnerName ?? "(draw)"}");
        // A duel end for someone else's duel (its winner is neither of us) must leave our duel,
        // the target frame and toasts alone. A draw names no winner and is taken as ours.
        var isOurDuel = _duelOpponentId != null
            && (msg.WinnerId == null || msg.WinnerId == _selfId || msg.WinnerId == _duelOpponentId);
        if (!isOurDuel) return; // not my duel
        // Clearing the opponent id means later duel hits fail the opponent check in OnDuelHit, and
        // a repeated end message fails isOurDuel.
        _duelOpponentId = null;
        _duelOpponentName = null;
        _hud.UpdateTargetFrame(null, 0, 0);
        if (msg.WinnerName == null)
        {
            _hud.Toast("The duel ended in a draw.", 3.0);
        }
        else if (msg.WinnerId == _selfId)
        {
            _hud.Toast("🏆 Victory! You won the duel.", 3.5);
            // A duel win counts toward quests and is saved at once. Draws and losses record
            // nothing.
            _questManager.RecordDuelWin(OnQuestReady);
            SaveProgress();
        }
        else
        {
            _hud.Toast($"{msg.WinnerName} wins the duel!", 3.5);
        }
    }
}
