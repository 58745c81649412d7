/*
 * Handles the local avatar, the server-driven mobs and remote players, and the frame loop for this
 * part of Main. Server messages (tick, mob update, mob death, loot award, shop and craft results)
 * update shared state: the mob and remote-player dictionaries, inventory, gold, gear and quest
 * progress. The HUD is refreshed afterwards. _PhysicsProcess polls the socket first, so those
 * handlers run before the local atmosphere, music, auto-attack and throttled move sends in the
 * same frame. Respawn, void catch and spawning all place the player 1.7 units above the terrain
 * height at the village spawn point.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using WorldKernel;
using WorldOfDalnozoCraft.Entities;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Ui;
using WorldOfDalnozoCraft.World;

namespace WorldOfDalnozoCraft
{
    public partial class Main : Node3D
    {
        /// <summary>Player died - respawn at Joschiheim.</summary>
        private void Respawn()
        {
            // Health is restored before anything else, so the unit-frame refresh at the end shows
            // full health.
            _currentHealth = _maxHealth;
            // Respawn near the village spawn point
            if (_player != null)
            {
                // The body origin goes 1.7 above the terrain surface, the same offset SpawnPlayer
                // uses.
                var gy = _heightField.GetSurfaceHeight(Village.SpawnX, Village.SpawnZ);
                _player.GlobalPosition = new Godot.Vector3((float)Village.SpawnX, gy + 1.7f, (float)Village.SpawnZ);
            }
            // Tell the server so it can broadcast
            _socket?.SendDeath("defeated");
            // The elapsed time is in seconds. For example, a tick of 65000 ms with the last boss
            // hit at 50000 ms gives 15.0.
            var defeatLine = WorldOfDalnozoCraft.Systems.BossText.DefeatExplanation(
                _lastBossLabel, _lastBossOutcome, (Time.GetTicksMsec() - _lastBossHitMs) / 1000.0);
            // The boss label is cleared after use, so a later death does not reuse it.
            _lastBossLabel = null;
            // A boss explanation stays up for 14 seconds because it is longer text. The plain
            // message uses 2.5 seconds.
            if (defeatLine != null)
                _hud.Toast(defeatLine + " You are back in Joschiheim.", 14.0);
            else
                _hud.Toast("You were defeated - respawned at Joschiheim.", 2.5);
            UpdateUnitFrameHealth();
        }

        private void CatchVoidFall()
        {
            // The check only fires once the avatar has dropped to or below VoidCatchY.
            if (_player == null || _player.GlobalPosition.Y > VoidCatchY)
                return;

            var spawnGy = _heightField.GetSurfaceHeight(Village.SpawnX, Village.SpawnZ);
            _player.GlobalPosition = new Vector3((float)Village.SpawnX, spawnGy + 1.7f, (float)Village.SpawnZ);
            // Zeroing velocity stops the fall speed built up in the void from carrying over after
            // the teleport.
            _player.Velocity = Vector3.Zero;
            _hud.Toast("You fell out of the world - returned to Joschiheim.", 3.0);
        }

        /// <summary>Refresh the player frame from local state.</summary>
        private void UpdateUnitFrameHealth()
        {
            // Name, level and XP come from _character, so nothing is drawn until the character has
            // loaded.
            if (_character == null) return;
            _hud.UpdateUnitFrame(_character.Name, _character.Level,
                _currentHealth, _maxHealth,
                _character.MaxMana, _character.MaxMana,   // mana is static
                _character.Xp, _character.XpToLevel,
                _gold, _character.Title);
        }

        // --------------------------- INPUT ACTIONS THAT NEED MAIN ---------------------------

        private void OnShopResult(ShopResultMessage msg)
        {
            // A failed trade leaves gold and inventory untouched.
            if (!msg.Ok) { _hud.Toast(msg.Message ?? "Trade failed", 1.8); return; }
            // Gold is replaced by the server's total when one is sent, not adjusted by a price.
            if (msg.Gold is int g) _gold = g;
            if (msg.Action == "buy" && msg.ItemId != null)
            {
                // The shop item id is mapped to an inventory key through ShopCatalog. Items
                // without an InvKey change no count, though gold was still updated above.
                var si = WorldOfDalnozoCraft.Systems.ShopCatalog.Items.FirstOrDefault(i => i.Id == msg.ItemId);
                if (si?.InvKey != null)
                    _inventory[si.InvKey] = _inventory.GetValueOrDefault(si.InvKey) + (msg.Qty ?? 1);
            }
            else if (msg.Action == "sell" && msg.ItemId != null)
            {
                var si = WorldOfDalnozoCraft.Systems.ShopCatalog.Items.FirstOrDefault(i => i.Id == msg.ItemId);
                if (si?.InvKey != null)
                    _inventory[si.InvKey] = Math.Max(0, _inventory.GetValueOrDefault(si.InvKey) - (msg.Qty ?? 1));
            }
            // Only purchases count toward quests. The NPC markers are refreshed because a quest
            // may have just become ready.
            if (msg.Action == "buy") { _questManager.RecordPurchase(OnQuestReady); RefreshNpcMarkers(); }
            _hud.Toast(msg.Action == "buy" ? "Purchased" : "Sold", 1.2);
            UpdateUnitFrameHealth();
            _hud.UpdateResourceBar(_inventory);
            _hud.UpdateShopPanel(_inventory);
        }

        private void OnCraftResult(CraftResultMessage msg)
        {
            // A failed craft changes nothing locally.
            if (!msg.Ok) { _hud.Toast(msg.Message ?? "Craft failed", 1.8); return; }
            // Server already deducted. Update local resources optimistically.
            var recipe = WorldOfDalnozoCraft.Systems.CraftingRecipes.All.FirstOrDefault(r => r.Id == msg.RecipeId);
            if (recipe != null)
            {
                // Each recipe cost is subtracted and clamped at zero. For example, 4 wood against
                // a cost of 5 leaves 0.
                foreach (var kv in recipe.Cost)
                {
                    var (itemId, qty) = kv;
                    _inventory[itemId] = Math.Max(0, _inventory.GetValueOrDefault(itemId) - qty);
                }
                if (recipe.Gives != null)
                {
                    // Keys not yet in the inventory start from 0 through GetValueOrDefault.
                    foreach (var kv in recipe.Gives)
                    {
                        var (itemId, qty) = kv;
                        _inventory[itemId] = _inventory.GetValueOrDefault(itemId) + qty;
                    }
                }
            }
            // Refresh gear state from response
            if (msg.Gear != null) _gearItems = msg.Gear;
            // Each gear collection is replaced wholesale, and only when the server sent it.
            if (msg.Equipped != null) _equipped = msg.Equipped;
            if (msg.Bonuses != null) _bonuses = msg.Bonuses;
            _hud.Toast(msg.Item != null ? $"Crafted {msg.Item.Icon} {msg.Item.Name}!" : "Crafted!", 1.8);
            _hud.UpdateGearPanel(_gearItems, _equipped, _bonuses);
            // This runs after _equipped is replaced, so the visual matches the new equipment.
            RefreshLocalGearVisual();
            _hud.UpdateResourceBar(_inventory);
            _hud.UpdateCraftPanel(_inventory);
            // One craft counts both as a craft and as a build of 1 for quests.
            _questManager.RecordCraft(OnQuestReady); _questManager.RecordBuild(1, OnQuestReady); RefreshNpcMarkers();
        }

        private void TryCastAbility(int index)
        {
            // An out-of-range slot is ignored silently. Casting also requires a connected socket.
            if (index < 0 || index >= _classData.Abilities.Length) return;
            if (_socket == null || !_socket.Connected) return;
            var ab = _classData.Abilities[index];
            // Any remaining cooldown above zero blocks the cast.
            if (_abilityCooldowns.GetValueOrDefault(ab.Id) > 0) { _hud.Toast(ab.Name + " not ready", 1.0); return; }

            // Both "target" and "aoe_target" send the current target. Only "target" refuses to
            // cast without one, so "aoe_target" may send null.
            string? targetId = (ab.Kind == "target" || ab.Kind == "aoe_target") ? _currentTargetId : null;
            if (ab.Kind == "target" && targetId == null) { _hud.Toast("No target", 1.0); return; }

            _socket.SendAbility(ab.Id, targetId);
            // The cooldown starts when the request is sent, not when the server confirms it.
            _abilityCooldowns[ab.Id] = ab.Cooldown;
            if (_player != null)
                CombatFeedback.OnAbilityCast(_player.GlobalPosition, ab.Name, _classData.Id);
            _audio?.Play("cast", 1.0f, 1.0f);
        }

        // --------------------------- AVATAR ---------------------------

        private void SpawnPlayer()
        {
            const double groundX = Village.SpawnX;
            const double groundZ = Village.SpawnZ;
            var groundY = _heightField.GetSurfaceHeight(groundX, groundZ);

            _player = new Player();

            // The camera sits 1.7 above the body origin and moves with it as a child.
            _camera = new Camera3D
            {
                Position = new Vector3(0, 1.7f, 0),
            };
            _player.AddChild(_camera);

            // Capsule collider for ground collision
            var col = new CollisionShape3D
            {
                Shape = new CapsuleShape3D { Radius = 0.35f, Height = 1.8f },
                Position = new Vector3(0, 0.9f, 0),
            };
            _player.AddChild(col);

            // The origin starts 1.7 above the terrain, so the capsule begins above ground.
            _player.Position = new Vector3((float)groundX, groundY + 1.7f, (float)groundZ);
            AddChild(_player);
            _player.BindCamera(_camera);
            // Without a loaded character, the fallback colour "#4287f5" is used for the model.
            _player.SetBodyModel(PlayerModel.Create(_classData.Id, _character?.AvatarColor ?? "#4287f5"));
            if (_touch is { } t) t.Player = _player;
            // CombatFeedback is initialised here because it needs the camera created above.
            CombatFeedback.Initialize(_camera, _effectsRoot, _audio);
            GD.Print($"player spawned at village ({groundX},{groundZ}) groundY={groundY}");
        }

        // --------------------------- MOBS ---------------------------

        private void UpsertMob(MobSnapshot snap)
        {
            // Unknown ids create a new instance at the snapshot position. Known ones only receive
            // a new TargetPosition.
            if (!_mobs.TryGetValue(snap.Id, out var inst))
            {
                inst = MobInstance.Create(snap.Id, snap.Type, snap.Elite);
                inst.Position = new Vector3((float)snap.X, (float)snap.Y, (float)snap.Z);
                _mobsRoot!.AddChild(inst);
                _mobs[snap.Id] = inst;
            }
            // Floating damage number from HP drop since last snapshot
            var hpDrop = inst.Health - snap.Health;
            // Heals give a negative drop and are skipped. So is an instance whose stored health is
            // not above zero.
            if (hpDrop >= 1 && inst.Health > 0)
            {
                // A drop of at least 16% of max health counts as a crit. For example, at max 200
                // the threshold is 32: a drop of 40 shows orange at size 64, and a drop of 20
                // shows yellow at size 44.
                bool crit = snap.MaxHealth > 0 && hpDrop >= snap.MaxHealth * 0.16;
                FloatingText.Spawn(
                    _effectsRoot,
                    inst.GlobalPosition + Vector3.Up * (1.6f + GD.Randf() * 0.4f),
                    crit ? $"-{hpDrop:F0}!" : $"-{hpDrop:F0}",
                    crit ? Color.Color8(255, 106, 26) : Color.Color8(255, 210, 80),
                    crit ? 64 : 44);
                inst.TriggerHit();
                if (_player != null)
                    CombatFeedback.OnEnemyHitLanded(hpDrop, snap.MaxHealth, inst.GlobalPosition.DistanceTo(_player.GlobalPosition));
            }
            inst.TargetPosition = new Vector3((float)snap.X, (float)snap.Y, (float)snap.Z);
            inst.Health = snap.Health;
            inst.MaxHealth = snap.MaxHealth;
            // The target frame is only updated for the mob currently targeted.
            bool isTarget = inst.Id == _currentTargetId;
            inst.RefreshHealthBar(isTarget);
            if (isTarget)
                _hud.UpdateTargetFrame(inst.MobType.Replace('_', ' '), inst.Health, inst.MaxHealth);
        }

        private void OnTick(TickMessage msg)
        {
            // Mobs are applied before the roster. The local entry in the roster only records the
            // server's view of our position.
            foreach (var snap in msg.Mobs) UpsertMob(snap);
            foreach (var entry in msg.Roster) UpsertRemotePlayer(entry);
            var selfEntry = msg.Roster.FirstOrDefault(r => r.Id == _selfId);
            if (selfEntry != null)
            {
                _serverSelfX = selfEntry.X;
                _serverSelfZ = selfEntry.Z;
            }
            // The day/night cycle is steered toward the server's world time.
            _dayNight.SyncTarget(msg.WorldTime);
        }

        // --------------------------- REMOTE PLAYERS ---------------------------

        private void UpsertRemotePlayer(RosterEntry entry)
        {
            // The local avatar is driven by input, not by the roster.
            if (entry.Id == _selfId) return; // skip ourselves

            if (!_remotePlayers.TryGetValue(entry.Id, out var inst))
            {
                inst = RemotePlayerInstance.Create(entry.Id, entry.Name, entry.Color);
                inst.Position = new Vector3((float)entry.X, (float)entry.Y, (float)entry.Z);
                inst.Rotation = new Vector3(0, (float)entry.Yaw, 0);
                _playersRoot!.AddChild(inst);
                _remotePlayers[entry.Id] = inst;
            }
            // Every tick resets the interpolation targets and reapplies the guild tag and gear
            // rarity.
            inst.TargetPosition = new Vector3((float)entry.X, (float)entry.Y, (float)entry.Z);
            inst.TargetYaw = (float)entry.Yaw;
            inst.SetGuildTag(entry.GuildName);
            inst.SetGearRarity(entry.WeaponRarity, entry.ArmorRarity);
        }

        private void OnMobUpdate(MobUpdateMessage msg)
        {
            UpsertMob(msg.Mob);
            // The label sits at 2.6, above the damage numbers at 1.6 to 2.0. It only appears if
            // the mob still exists after the upsert.
            if (msg.Weak == true && _mobs.TryGetValue(msg.Mob.Id, out var inst))
            {
                FloatingText.Spawn(_effectsRoot,
                    inst.GlobalPosition + Vector3.Up * 2.6f, "Dizzy! Bonus damage", Color.Color8(140, 240, 255), 40);
            }
        }

        /// <summary>Pitch for loot equip pop - higher = thrilling.</summary>
        private static float RarityPitch(string? rarity) => (rarity ?? "common").ToLowerInvariant() switch
        {
            "legendary" => 1.34f,
            "epic" => 1.24f,
            "rare" => 1.16f,
            "uncommon" => 1.08f,
            _ => 1.0f,
        };

        private void OnMobDeath(MobDeathMessage msg)
        {
            // Remove with out fetches and removes the mob in one step. Unknown ids skip the
            // effects but still clear the target below.
            if (_mobs.Remove(msg.Id, out var inst))
            {
                CombatEffects.SpawnDeathBurst(_effectsRoot!, inst.GlobalPosition);
                _audio?.Play("death", 1.0f, 0.85f);
                inst.Die();
            }
            // Auto-attack stops with the target, so the swings do not continue at nothing.
            if (_currentTargetId == msg.Id)
            {
                _currentTargetId = null;
                _autoAttackActive = false;
                _hud.UpdateTargetFrame(null, 0, 0);
            }
        }

        private void OnLootAward(LootAwardMessage msg)
        {
            // Update gold
            if (msg.Gold is int && msg.GoldTotal is int g) _gold = g;
            // The kill effects need all three coordinates.
            if (msg.X is double lx && msg.Y is double ly && msg.Z is double lz)
            {
                var deathPos = new Vector3((float)lx, (float)ly, (float)lz);
                // Xp is cast to int here and for the XP gain below, so any fractional part is
                // dropped; the toast shows the raw value.
                CombatFeedback.OnKill(deathPos, msg.MobType, msg.Boss, (int)msg.Xp, msg.Gold ?? 0, msg.Item?.Rarity);
                // `is > 0` is false for null, so absent gold shows no number.
                if (msg.Gold is > 0)
                    FloatingText.Spawn(_effectsRoot,
                        deathPos + Vector3.Up * 0.7f, $"+{msg.Gold} 🪙",
                        Color.Color8(255, 200, 48), 36);
            }
            _hud.Toast($"{msg.MobType.Replace('_', ' ')} defeated! +{msg.Xp} XP" +
                        (msg.Gold is > 0 ? $" · +{msg.Gold} 🪙" : ""), 2.2);
            // The same truncated XP also feeds quest XP before the frame refresh.
            GainQuestXp((int)msg.Xp);
            UpdateUnitFrameHealth();

            // Loot drop
            if (msg.Item != null)
            {
                // Loot is appended, so the gear panel lists it immediately.
                _gearItems.Add(msg.Item);
                _hud.UpdateGearPanel(_gearItems, _equipped, _bonuses);
                _hud.Toast($"Loot: {msg.Item.Icon} {msg.Item.Name} [{msg.Item.Rarity}]", 2.2);
                _audio?.Play("loot", RarityPitch(msg.Item.Rarity), 1.1f);
                // The beam needs the drop position, so it is skipped when the coordinates are
                // absent.
                if (msg.X is double lx2 && msg.Y is double ly2 && msg.Z is double lz2)
                    LootBeam.Spawn(_effectsRoot,
                        new Vector3((float)lx2, (float)ly2, (float)lz2), msg.Item.Rarity);
            }

            // Quest progress
            _questManager.RecordKill(msg.MobType, OnQuestReady);
            // Only a positive awarded amount advances gold quests.
            if (msg.Gold is int goldAwarded && goldAwarded > 0)
                _questManager.RecordGoldEarned(goldAwarded, OnQuestReady);
            RefreshNpcMarkers();
        }

        // --------------------------- PROCESS ---------------------------

        public override void _PhysicsProcess(double delta)
        {
            // Polling first lets incoming messages update state before this frame's local work.
            _socket?.Poll();
            DrainHarvestQueue();
            TickAbilityCooldowns(delta);
            SyncMouseCapture();

            if (_player != null)
            {
                // The void check runs whenever the avatar exists, even while disconnected.
                CatchVoidFall();

                // Local-only: zone atmosphere + day/night
                var (zoneTint, zoneFogAmount, zoneDensityAdd, zoneMist) =
                    WorldOfDalnozoCraft.World.ZoneAtmosphere.At(_player.Position.X, _player.Position.Z);
                _dayNight.SetZoneAtmosphere(zoneTint, zoneFogAmount, zoneDensityAdd);
                _weatherFx.SetMist(zoneMist);
                _dayNight.Update(delta, _player.Position);
                var column = _heightField.ColumnAt(_player.Position.X, _player.Position.Z);
                _weatherFx.SetNightAmbience(_dayNight.IsNight);
                _weatherFx.Update(_player.Position, column.Biome);
                if (_hud.MapPanelVisible)
                    _hud.UpdateMapPlayer(_player.Position, _player.Rotation.Y);
                _hud.UpdateMinimapPlayer(_player.Position, _player.Rotation.Y);

                _dailyTrackerRefresh += delta;
                // Checked once per second of accumulated time. The reset to 0 drops any overshoot.
                if (_dailyTrackerRefresh >= 1.0) { _dailyTrackerRefresh = 0; _hud.UpdateDailyTracker(_questManager.Dailies); }

                // Music - switch every second
                _musicPollTimer += delta;
                if (_musicPollTimer >= 1.0)
                {
                    _musicPollTimer = 0;
                    // Priority order is dungeon, then blood moon, then night, then day.
                    var musicKey = _insideDungeonNow ? "dungeon" : _bloodMoonActive ? "bloodmoon"
                              : _dayNight.IsNight ? "night" : "day";
                    _audio?.SetMusic(musicKey);
                }
            }

            // Everything below needs a connected session.
            if (_player == null || _socket == null || !_socket.Connected) return;

            // The cooldown is clamped at zero so it never goes negative.
            _attackCooldown = Math.Max(0, _attackCooldown - delta);
            AutoAttackTick();

            // Zone / dungeon entry checks
            CheckZoneEntry();
            CheckDungeonEntry();

            // Throttled move send to server
            _moveSendTimer -= delta;
            if (_moveSendTimer <= 0)
            {
                // Moves are sent at most every 0.1 seconds, about ten per second, rather than
                // every physics frame.
                _moveSendTimer = 0.1;
                var p = _player.Position;
                _socket.SendMove(p.X, p.Y, p.Z, _player.Rotation.Y, 100);
            }

            // The auto-test step runs only after the connection checks above pass.
            if (AutoTest && !_autoTestDone)
                RunAutoTestStep(delta);
        }

        /// <summary>One walk step toward the camp duel spot; true once arrived or after 40 steps.</summary>
        private bool DuelWalkoutStep()
        {
            if (_player == null) return true;

            // The first call snaps to the server's reported position, or to spawn if unknown, and
            // returns false. Walking starts on the next call.
            if (!_duelWalkoutSynced)
            {
                var sx = _serverSelfX ?? Village.SpawnX;
                var sz = _serverSelfZ ?? Village.SpawnZ;
                var snap = new Vector3((float)sx, _player.GlobalPosition.Y, (float)sz);
                snap.Y = _heightField.GetSurfaceHeight(snap.X, snap.Z) + 1.7f;
                _player.GlobalPosition = snap;
                _duelWalkoutSynced = true;
                return false;
            }

            // The camp spot is fixed and keeps the avatar's current height, so only horizontal
            // distance counts.
            var camp = new Vector3(41.5f, _player.GlobalPosition.Y, 21.5f);
            var me = _player.GlobalPosition;
            var toCamp = new Vector3(camp.X - me.X, 0, camp.Z - me.Z);
            // The walk finishes within 2 units of the camp or after 40 steps.
            if (toCamp.Length() < 2f || _duelWalkSteps >= 40)
                return true;

            // Each step is at most 5 units. For example, 12 units away moves 5, while 3 away moves
            // 3 and lands on the spot.
            var step = toCamp.Normalized() * Mathf.Min(5f, toCamp.Length());
            var next = me + step;
            // Height is recomputed from the terrain after each step so the avatar follows the
            // ground.
            next.Y = _heightField.GetSurfaceHeight(next.X, next.Z) + 1.7f;
            _player.GlobalPosition = next;
            _duelWalkSteps++;
            return false;
        }
    }
}
