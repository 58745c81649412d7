/*
 * Runs a scripted, timer-paced self-test of the game and routes player input to gameplay, menus,
 * chat and admin commands. RunAutoTestStep takes the frame delta and counts down _autoTestTimer.
 * When the timer expires it runs one numbered step, which exercises a feature, logs the outcome
 * and sets the next step and its delay; a few steps repeat themselves instead of advancing. The
 * last step defers FinishAutoTest, which saves a screenshot, checks flags gathered along the way
 * and quits with exit code 0 or 1. Menu input goes through HandleMenuAction so panels are
 * refreshed before they are toggled, and admin text commands are split into a verb and arguments
 * and sent to helpers that each return a log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WorldKernel;
using WorldOfDalnozoCraft.Systems;

namespace WorldOfDalnozoCraft;

public partial class Main
{
    private void RunAutoTestStep(double delta)
    {
        // The timer counts down by the real frame delta, so each step's delay is in seconds. For
        // example, a 0.3 s delay at 60 fps elapses after about 18 frames.
        _autoTestTimer -= delta;
        // Nothing runs until the delay set by the previous step has elapsed, so at most one step
        // executes per expiry.
        if (_autoTestTimer > 0) return;

        // The steps form a linear state machine keyed by _autoTestStep. Step 40 has no case, so
        // after the summary step every later call falls through the switch and does nothing.
        switch (_autoTestStep)
        {
            // Step 0 only inserts an initial 1.5 s wait before the first real interaction.
            case 0:
                _autoTestTimer = 1.5;
                _autoTestStep = 1;
                break;
            case 1:
            {
                var talkedToMiriam = TestTalkToNpc("elder_miriam");
                // The quest is accepted only if the dialogue opened, because && short-circuits; a
                // missing NPC logs FAILED for both parts.
                var acceptedMiriamQuest = talkedToMiriam && TestAcceptQuest("story_restless_heart");
                GD.Print($"AUTOTEST: talk to Elder Miriam -> {(talkedToMiriam ? "dialogue opened" : "NPC NOT FOUND")}, accept Ch.1 -> {(acceptedMiriamQuest ? "accepted" : "FAILED")}");
                _autoTestTimer = 0.5;
                _autoTestStep = 2;
                break;
            }
            case 2:
            {
                var talkedToGrimbold = TestTalkToNpc("grimbold");
                var acceptedFirstCraft = talkedToGrimbold && TestAcceptQuest("first_craft");
                GD.Print($"AUTOTEST: talk to Grimbold -> {(talkedToGrimbold ? "dialogue opened" : "NPC NOT FOUND")}, accept 'first craft' -> {(acceptedFirstCraft ? "accepted" : "FAILED")}");
                _autoTestTimer = 0.5;
                _autoTestStep = 3;
                break;
            }
            case 3:
            {
                // Harvesting here also feeds the gather objective of the quest accepted in step 1,
                // so this step must stay after that acceptance.
                var harvested = TestHarvestNearestNode();
                GD.Print($"AUTOTEST: harvest attempt -> {(harvested ? "found and harvested a node" : "NO NODE FOUND")} (also progresses Ch.1's gather-5-wood objective)");
                _autoTestTimer = 1.0;
                _autoTestStep = 4;
                break;
            }
            case 4:
            {
                var attacked = TestAttackNearestMob();
                GD.Print($"AUTOTEST: attack attempt -> {(attacked ? "found and attacked a mob" : "NO MOB FOUND")}");
                _autoTestTimer = 1.5;
                _autoTestStep = 5;
                break;
            }
            case 5:
            {
                var cast = TestCastAbility();
                GD.Print($"AUTOTEST: ability cast attempt -> {(cast ? "cooldown started" : "FAILED TO CAST")}");
                _autoTestTimer = 1.0;
                _autoTestStep = 6;
                break;
            }
            case 6:
            {
                var bought = TestBuyFromVendor();
                GD.Print($"AUTOTEST: vendor buy attempt -> {(bought ? "sent shopBuy" : "NO VENDOR FOUND")}");
                _autoTestTimer = 1.0;
                _autoTestStep = 7;
                break;
            }
            case 7:
            {
                // This craft is meant to complete the "first craft" quest accepted in step 2, and
                // step 8 relies on that to turn it in.
                var crafted = TestCraft("cut_planks");
                GD.Print($"AUTOTEST: craft attempt -> {(crafted ? "sent craft (should complete 'first craft' quest)" : "insufficient resources or unknown recipe")}");
                _autoTestTimer = 1.0;
                _autoTestStep = 8;
                break;
            }
            case 8:
            {
                // The turn-in needs the earlier craft to have marked the quest ready. The counts
                // printed here feed the pass check, which needs at least one active and one
                // completed quest.
                var turnedIn = TestTurnInReadyQuest("grimbold");
                GD.Print($"AUTOTEST: turn-in 'first craft' -> {(turnedIn ? "turned in, XP granted" : "NOT READY (unexpected)")}. active={DebugActiveQuestCount} completed={DebugCompletedQuestCount}");
                _autoTestTimer = 0.5;
                _autoTestStep = 9;
                break;
            }
            case 9:
            {
                var healthBefore = _currentHealth;
                // The health drop is measured around the simulated hit, so the pass flag is set
                // only if health actually fell. If health was already at a floor, the flag stays
                // false.
                TestTakeDamage(9);
                _tookDamageDuringTest = _currentHealth < healthBefore;
                GD.Print($"AUTOTEST: simulated mob attack -> health {healthBefore:F0} -> {_currentHealth:F0}");
                _autoTestTimer = 0.5;
                _autoTestStep = 10;
                break;
            }
            case 10:
            {
                // Each teleport is followed by a separate logging step after 0.3 s, so the zone
                // and height readout reflects the state a few frames after arrival rather than in
                // the same call.
                var reachedFrosthold = TestTeleportToZone("frosthold");
                _autoTestTimer = 0.3;
                _autoTestStep = 11;
                GD.Print($"AUTOTEST: teleport to Frosthold -> {(reachedFrosthold ? "ok" : "FAILED")}, NPCs spawned={DebugFrostholdNpcsSpawned}");
                break;
            }
            case 11:
                // _player may be null; the null-conditional then formats an empty value instead of
                // throwing.
                GD.Print($"AUTOTEST: zone-entry check -> currentZone={DebugCurrentZone ?? "(none)"} playerY={_player?.GlobalPosition.Y:F1}");
                _autoTestTimer = 0.3;
                _autoTestStep = 12;
                break;
            case 12:
            {
                var reachedEmberreach = TestTeleportToZone("emberreach");
                _autoTestTimer = 0.3;
                _autoTestStep = 13;
                GD.Print($"AUTOTEST: teleport to Emberreach -> {(reachedEmberreach ? "ok" : "FAILED")}, NPCs spawned={DebugEmberreachNpcsSpawned}");
                break;
            }
            case 13:
                GD.Print($"AUTOTEST: zone-entry check -> currentZone={DebugCurrentZone ?? "(none)"} playerY={_player?.GlobalPosition.Y:F1}");
                _autoTestTimer = 0.3;
                _autoTestStep = 14;
                break;
            case 14:
            {
                var reachedSunmeadow = TestTeleportToZone("sunmeadow");
                _autoTestTimer = 0.3;
                _autoTestStep = 15;
                GD.Print($"AUTOTEST: teleport to Sunmeadow -> {(reachedSunmeadow ? "ok" : "FAILED")}, NPCs spawned={DebugSunmeadowNpcsSpawned}");
                break;
            }
            case 15:
            {
                GD.Print($"AUTOTEST: zone-entry check -> currentZone={DebugCurrentZone ?? "(none)"} playerY={_player?.GlobalPosition.Y:F1}");
                var sunmeadowHarvested = TestHarvestNearestNode();
                GD.Print($"AUTOTEST: Sunmeadow harvest attempt -> {(sunmeadowHarvested ? "found and harvested a node (also progresses Ch.8's gather-wheat objective if it was wheat)" : "NO NODE FOUND")}");
                _autoTestTimer = 1.0;
                _autoTestStep = 16;
                break;
            }
            case 16:
                // Steps 16 to 21 open the panels one after another. Each following step logs
                // whether the new panel is visible and whether the previously opened one closed,
                // checking that only one panel stays open at a time.
                _hud.ToggleGearPanel();
                _autoTestTimer = 0.3;
                _autoTestStep = 17;
                break;
            case 17:
            {
                GD.Print($"AUTOTEST: gear panel open -> {_hud.GearPanelVisible}");
                // The shop panel is filled from the current inventory before it is made visible,
                // so it does not show stale contents.
                _hud.UpdateShopPanel(_inventory);
                _hud.SetShopPanelVisible(visible: true);
                _autoTestTimer = 0.3;
                _autoTestStep = 18;
                break;
            }
            case 18:
                GD.Print($"AUTOTEST: shop panel open -> {_hud.ShopPanelVisible}, gear auto-closed -> {!_hud.GearPanelVisible}");
                _hud.UpdateCraftPanel(_inventory);
                _hud.ToggleCraftPanel();
                _autoTestTimer = 0.3;
                _autoTestStep = 19;
                break;
            case 19:
                GD.Print($"AUTOTEST: craft panel open -> {_hud.CraftPanelVisible}, shop auto-closed -> {!_hud.ShopPanelVisible}");
                _hud.UpdateTalentPanel(Talents.For(_classData.Id), _talents, _skillPoints);
                _hud.ToggleTalentPanel();
                _autoTestTimer = 0.3;
                _autoTestStep = 20;
                break;
            case 20:
            {
                GD.Print($"AUTOTEST: talent panel open -> {_hud.TalentPanelVisible}, craft auto-closed -> {!_hud.CraftPanelVisible}");
                // Each story chapter is paired with its unlocked state, giving the quest log a
                // list of (quest, unlocked) tuples.
                var chapters = _questManager.StoryChapters.Select(q => (q, _questManager.IsUnlocked(q))).ToList();
                _hud.UpdateQuestLog(_questManager.Active, chapters);
                _hud.ToggleQuestLogPanel();
                _autoTestTimer = 0.5;
                _autoTestStep = 21;
                break;
            }
            case 21:
                GD.Print($"AUTOTEST: quest log panel open -> {_hud.QuestLogPanelVisible}, talent auto-closed -> {!_hud.TalentPanelVisible}");
                _autoTestTimer = 0.3;
                _autoTestStep = 22;
                break;
            case 22:
            {
                var talkedToOssian = TestTalkToNpc("brother_ossian");
                // The dungeon quest is accepted before the teleport in the next step.
                var acceptedDungeonQuest = talkedToOssian && TestAcceptQuest("enter_deep_mine");
                GD.Print($"AUTOTEST: talk to Brother Ossian -> {(talkedToOssian ? "dialogue opened" : "NPC NOT FOUND")}, accept 'enter the Deep Mine' -> {(acceptedDungeonQuest ? "accepted" : "FAILED")}");
                _autoTestTimer = 0.3;
                _autoTestStep = 23;
                break;
            }
            case 23:
            {
                var reachedDungeon = TestTeleportToDungeon();
                _autoTestTimer = 0.3;
                _autoTestStep = 24;
                GD.Print($"AUTOTEST: teleport to Deep Mine -> {(reachedDungeon ? "ok" : "FAILED")}");
                break;
            }
            case 24:
            {
                var harvestedInDungeon = TestHarvestNearestNode();
                // The inside-dungeon state is sampled here, while the player is still in the mine,
                // because later teleports change it. This captured value is what the final pass
                // check uses.
                _wasInsideDungeonDuringTest = DebugInsideDungeon;
                GD.Print($"AUTOTEST: Deep Mine -> insideDungeon={DebugInsideDungeon} harvest attempt -> {(harvestedInDungeon ? "found and harvested a node (should be crystal)" : "NO NODE FOUND")}");
                _autoTestTimer = 1.0;
                _autoTestStep = 25;
                break;
            }
            case 25:
            {
                // While the walkout is unfinished, this step re-arms a 0.15 s timer without
                // advancing _autoTestStep, so DuelWalkoutStep runs repeatedly until it returns
                // true.
                if (!_duelWalkoutDone)
                {
                    _duelWalkoutDone = DuelWalkoutStep();
                    _autoTestTimer = 0.15;
                }
                else
                {
                    var clientPos = _player?.GlobalPosition;
                    // When no server position is known, the ?? -1 fallback prints -1 for that
                    // axis.
                    GD.Print($"AUTOTEST: duel walkout done -> client={clientPos} server=({Math.Round(_serverSelfX ?? -1, 1)}|{Math.Round(_serverSelfZ ?? -1, 1)}) in {_duelWalkSteps} hops (server pos should read outside every safe zone)");
                    // The duel challenge needs another connected client; with none, the step only
                    // logs a skip and still advances.
                    if (RemotePlayerCount > 0)
                    {
                        var sent = TestChallengeNearestPlayerToDuel();
                        GD.Print($"AUTOTEST: duel challenge attempt -> {(sent ? "sent duelRequest" : "FAILED")} (remotePlayers={RemotePlayerCount})");
                    }
                    else
                    {
                        GD.Print($"AUTOTEST: no remote player connected - skipping duel test (run a second AutoTest instance to exercise it)");
                    }
                    // The 2.5 s wait gives the challenged player time to respond before step 26
                    // starts attacking.
                    _autoTestTimer = 2.5;
                    _autoTestStep = 26;
                }
                break;
            }
            case 26:
                // Step 26 repeats every 0.6 s while a duel opponent is set, attacking once per
                // pass, with a cap of 40 rounds. If no duel started, _duelOpponentId is null and
                // the step goes straight to its summary.
                if (_duelOpponentId != null && _duelTestRounds < 40)
                {
                    TestAttackDuelOpponent();
                    _duelTestRounds++;
                    _autoTestTimer = 0.6;
                    break;
                }
                // Hitting the cap only logs an abort message; the test still moves on to the party
                // step.
                if (_duelTestRounds >= 40)
                {
                    GD.Print($"AUTOTEST: duel did not resolve within 40 rounds - aborting");
                }
                GD.Print($"AUTOTEST: duel test done -> rounds={_duelTestRounds} stillDueling={_duelOpponentId != null}");
                _autoTestTimer = 0.3;
                _autoTestStep = 27;
                break;
            case 27:
                if (RemotePlayerCount > 0)
                {
                    var inviteSent = TestInviteNearestPlayerToParty();
                    GD.Print($"AUTOTEST: party invite attempt -> {(inviteSent ? "sent partyInvite" : "FAILED")} (remotePlayers={RemotePlayerCount})");
                }
                else
                {
                    GD.Print($"AUTOTEST: no remote player connected - skipping party test (run a second AutoTest instance to exercise it)");
                }
                // The 1.5 s wait lets a party reply arrive before step 28 logs the party id.
                _autoTestTimer = 1.5;
                _autoTestStep = 28;
                break;
            case 28:
                GD.Print($"AUTOTEST: party test done -> partyId={DebugPartyId ?? "(none)"}");
                _autoTestTimer = 0.3;
                _autoTestStep = 29;
                break;
            case 29:
            {
                var reachedDuskmere = TestTeleportToZone("duskmere");
                _autoTestTimer = 0.3;
                _autoTestStep = 30;
                GD.Print($"AUTOTEST: teleport to Duskmere -> {(reachedDuskmere ? "ok" : "FAILED")}, NPCs spawned={DebugDuskmereNpcsSpawned}");
                break;
            }
            case 30:
                GD.Print($"AUTOTEST: zone-entry check -> currentZone={DebugCurrentZone ?? "(none)"} playerY={_player?.GlobalPosition.Y:F1}");
                _autoTestTimer = 0.3;
                _autoTestStep = 31;
                break;
            case 31:
                if (_character != null)
                {
                    // The character panel is filled with both streak values passed as 0 here,
                    // unlike the menu path, which passes the real streaks.
                    _hud.UpdateCharacterPanel(_character, _classData, _bonuses, _talents, _skillPoints, 0, 0);
                }
                _hud.ToggleCharacterPanel();
                _autoTestTimer = 0.3;
                _autoTestStep = 32;
                break;
            case 32:
                GD.Print($"AUTOTEST: character panel open -> {_hud.CharacterPanelVisible}");
                _hud.ToggleMapPanel();
                _autoTestTimer = 0.3;
                _autoTestStep = 33;
                break;
            case 33:
                GD.Print($"AUTOTEST: map panel open -> {_hud.MapPanelVisible}, character auto-closed -> {!_hud.CharacterPanelVisible}");
                _autoTestTimer = 0.3;
                _autoTestStep = 34;
                break;
            case 34:
            {
                var dailies = _questManager.Dailies;
                // The dailies count as installed only if exactly three exist and every one is
                // accepted.
                var installed = dailies.Count == 3 && dailies.All(d => d.Accepted);
                // Every daily is stamped with today's date key.
                var stamped = dailies.All(d => d.Def.Id.Contains(DailyQuests.TodayKey()));
                GD.Print($"AUTOTEST: dailies installed -> count={dailies.Count} allAccepted={installed} dateStamped={stamped}");
                // Drive the first open daily to completion and turn it in
                // through the real pipeline - proves daily quests work
                // end to end, not just that they are listed.
                var daily = dailies.FirstOrDefault(d => !d.TurnedIn);
                if (daily != null)
                {
                    var xpBefore = _character?.Xp ?? 0.0;
                    // The loop records at most Target progress events and stops early once the
                    // quest reports itself turned in. For a gather daily with Target 5,
                    // RecordGather is called up to five times with an amount of 1. A type not
                    // listed below records nothing, so TurnedIn stays false.
                    for (var i = 0; i < daily.Def.Target && !daily.TurnedIn; i++)
                    {
                        switch (daily.Def.Type)
                        {
                            case "kill":
                                // The ! operators assert that a kill daily has a mob and a gather
                                // daily has a resource. OnQuestReady is passed as the callback for
                                // when the objective completes.
                                _questManager.RecordKill(daily.Def.Mob!, OnQuestReady);
                                break;
                            case "gather":
                                _questManager.RecordGather(daily.Def.Resource!, 1, OnQuestReady);
                                break;
                            case "craft":
                                _questManager.RecordCraft(OnQuestReady);
                                break;
                            case "buy":
                                _questManager.RecordPurchase(OnQuestReady);
                                break;
                        }
                    }
                    var xpAfter = _character?.Xp ?? 0.0;
                    // This flag is part of the pass check, so a daily that is listed but never
                    // auto-turned-in fails the run.
                    _dailyAutoCompleted = daily.TurnedIn;
                    GD.Print($"AUTOTEST: daily '{daily.Def.Name}' driven to target -> autoTurnedIn={daily.TurnedIn} xp {xpBefore:F0}->{xpAfter:F0}");
                }
                // The daily tracker is refreshed even when every daily was already turned in, so
                // the HUD matches the quest manager.
                _hud.UpdateDailyTracker(_questManager.Dailies);
                _autoTestTimer = 0.5;
                _autoTestStep = 35;
                break;
            }
            case 35:
                // Frame the Duskmere Vigil for a screenshot. The teleport is
                // purely visual; this autotest never interacts with anything
                // afterwards.
                if (_player != null)
                {
                    var camX = 214f;
                    var camZ = 23f;
                    // The camera stands at a fixed spot and aims at a point 5 units toward -Z from
                    // the island's centre.
                    var lookX = (float)Zones.IslandE.X;
                    var lookZ = (float)(Zones.IslandE.Z - 5);
                    var camGroundY = _heightField.GetSurfaceHeight(camX, camZ);
                    _player.GlobalPosition = new Vector3(camX, camGroundY + 1.7f, camZ);
                    // The yaw is Atan2 of the negated offsets from camera to target, so a target
                    // straight toward -Z gives a yaw of 0. The second argument is a small fixed
                    // pitch.
                    _player.SetLook(Mathf.Atan2(-(lookX - camX), -(lookZ - camZ)), -0.12f);
                }
                // Panels are closed so the screenshot in the next step shows only the scene, and
                // the 0.6 s wait lets the new view render first.
                _hud.CloseDismissablePanels();
                _autoTestTimer = 0.6;
                _autoTestStep = 36;
                break;
            case 36:
                try
                {
                    var vigilShotError = GetViewport().GetTexture().GetImage().SavePng("user://duskmere_vigil.png");
                    GD.Print(vigilShotError == Error.Ok ? "AUTOTEST: Duskmere Vigil screenshot saved: user://duskmere_vigil.png" : $"AUTOTEST: Duskmere Vigil screenshot FAILED: {vigilShotError}");
                }
                catch (Exception ex)
                {
                    GD.Print($"AUTOTEST: Duskmere Vigil screenshot skipped (no rendering server - true --headless run): {ex.GetType().Name}");
                }
                _autoTestTimer = 0.3;
                _autoTestStep = 37;
                break;
            case 37:
                // Frame the windmill for a screenshot. The teleport is purely
                // visual; this autotest never interacts with anything
                // afterwards.
                if (_player != null)
                {
                    var camX = (float)Zones.IslandD.X;
                    // The camera and target share the island's X, with the camera at Z-1 and the
                    // target at Z-10. The offset is (0, -9), so Atan2(-0, 9) gives a yaw of 0,
                    // facing straight along -Z.
                    var camZ = (float)(Zones.IslandD.Z - 1);
                    var lookX = (float)Zones.IslandD.X;
                    var lookZ = (float)(Zones.IslandD.Z - 10);
                    var camGroundY = _heightField.GetSurfaceHeight(camX, camZ);
                    _player.GlobalPosition = new Vector3(camX, camGroundY + 1.7f, camZ);
                    _player.SetLook(Mathf.Atan2(-(lookX - camX), -(lookZ - camZ)), -0.05f);
                }
                _hud.CloseDismissablePanels();
                _autoTestTimer = 0.6;
                _autoTestStep = 38;
                break;
            case 38:
                try
                {
                    var sunmeadowShotError = GetViewport().GetTexture().GetImage().SavePng("user://sunmeadow_windmill.png");
                    GD.Print(sunmeadowShotError == Error.Ok ? "AUTOTEST: Sunmeadow windmill screenshot saved: user://sunmeadow_windmill.png" : $"AUTOTEST: Sunmeadow windmill screenshot FAILED: {sunmeadowShotError}");
                }
                catch (Exception ex)
                {
                    GD.Print($"AUTOTEST: Sunmeadow windmill screenshot skipped (no rendering server - true --headless run): {ex.GetType().Name}");
                }
                _autoTestTimer = 0.3;
                _autoTestStep = 39;
                break;
            case 39:
                // The summary prints every counter the pass check uses plus extra diagnostics such
                // as duel rounds, party id and inventory contents.
                GD.Print(
                    $"AUTOTEST SUMMARY: mobs={MobCount} resourceNodes={ResourceNodeCount} " +
                    $"harvested={HarvestedNodeCount} gold={Gold} gear={GearCount} health={DebugHealth:F0} " +
                    $"skillPoints={DebugSkillPoints} remotePlayers={RemotePlayerCount} " +
                    $"activeQuests={DebugActiveQuestCount} completedQuests={DebugCompletedQuestCount} " +
                    $"currentZone={DebugCurrentZone} frostholdNpcs={DebugFrostholdNpcsSpawned} " +
                    $"emberreachNpcs={DebugEmberreachNpcsSpawned} sunmeadowNpcs={DebugSunmeadowNpcsSpawned} " +
                    $"duskmereNpcs={DebugDuskmereNpcsSpawned} insideDungeonAtTest={_wasInsideDungeonDuringTest} " +
                    $"duelRounds={_duelTestRounds} partyId={DebugPartyId ?? "(none)"} " +
                    $"dailies={_questManager.Dailies.Count} dailyAutoCompleted={_dailyAutoCompleted} " +
                    $"loginStreak={_currentStreak} audioReady={_audio != null} " +
                    $"inventory=[{string.Join(", ", DebugInventory.Select(kv => $"{kv.Key}={kv.Value}"))}] " +
                    $"joined={IsJoinedToServer}"
                );
                // FinishAutoTest is deferred until idle time, so the quit happens outside this
                // frame's processing. Setting the step to 40 stops the state machine from running
                // again.
                CallDeferred(nameof(FinishAutoTest));
                _autoTestStep = 40;
                break;
        }
    }

    private void FinishAutoTest()
    {
        // The done flag is set before the screenshot and pass check, so it is already true even if
        // the screenshot fails.
        _autoTestDone = true;
        // A true --headless run has no real rendering server, so the
        // screenshot export can throw; guard it so the run still quits.
        try
        {
            var shotError = GetViewport().GetTexture().GetImage().SavePng(AutoTestScreenshotPath);
            GD.Print(shotError == Error.Ok ? $"screenshot saved: {AutoTestScreenshotPath}" : $"screenshot save FAILED: {shotError}");
        }
        catch (Exception ex)
        {
            GD.Print($"screenshot skipped (no rendering server - true --headless run): {ex.GetType().Name}");
        }

        // The run passes only if every listed condition holds. Duel rounds, party id and the
        // individual step results are only logged, so a single instance with no remote player can
        // still pass.
        var pass = ResourceNodeCount > 0 && HarvestedNodeCount > 0 && MobCount > 0 && _tookDamageDuringTest &&
                   DebugCompletedQuestCount > 0 && DebugActiveQuestCount > 0 && DebugFrostholdNpcsSpawned &&
                   DebugEmberreachNpcsSpawned && DebugSunmeadowNpcsSpawned && DebugDuskmereNpcsSpawned &&
                   _wasInsideDungeonDuringTest && _dailyAutoCompleted && _currentStreak >= 1 &&
                   _audio != null;
        GD.Print(pass ? "=== AUTOTEST PASSED ===" : "=== AUTOTEST FAILED ===");
        // The exit code is 0 on pass and 1 on failure, so an external runner can read the outcome
        // from the process status.
        GetTree().Quit(pass ? 0 : 1);
    }

    // ---- Harvest send queue ------------------------------------
    // Throttled to a few `blockChange`s per frame.
    private void DrainHarvestQueue()
    {
        // Not connected - keep the harvested cells queued; they are
        // drained once a connection opens.
        if (
            _socket == null || !_socket.Connected
        )
        {
            return;
        }

        // Up to HarvestSendsPerTick cells are sent per call, and the rest stay queued in FIFO
        // order. For example, with a limit of 4 and 10 cells queued, successive calls send 4, 4
        // and then 2.
        for (var i = 0; i < HarvestSendsPerTick && _pendingHarvestCells.Count > 0; i++)
        {
            var (wx, wy, wz) = _pendingHarvestCells.Dequeue();
            // Each harvested cell is sent as a blockChange to air.
            _socket.SendBlockChange(wx, wy, wz, Block.Air);
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Actions are tested in a fixed order and each match returns, so one event triggers at
        // most one handler. Gameplay actions take precedence over menu toggles.
        if (@event.IsActionPressed("attack_or_interact"))
        {
            OnPrimaryClick();
            return;
        }
        if (@event.IsActionPressed("target_nearest"))
        {
            TargetNearestMob();
            return;
        }
        // The three ability actions map to slot indices 0 to 2.
        if (@event.IsActionPressed("ability_1")) { TryCastAbility(0); return; }
        if (@event.IsActionPressed("ability_2")) { TryCastAbility(1); return; }
        if (@event.IsActionPressed("ability_3")) { TryCastAbility(2); return; }
        if (@event.IsActionPressed("guard"))
        {
            // Guard is sent only when a socket exists; offline, the press does nothing.
            _socket?.SendGuard();
            return;
        }

        if (@event.IsActionPressed("toggle_gear"))
        {
            HandleMenuAction("gear");
            return;
        }
        if (@event.IsActionPressed("toggle_craft"))
        {
            HandleMenuAction("craft");
            return;
        }
        if (@event.IsActionPressed("toggle_shop"))
        {
            // The shop key does not go through HandleMenuAction, so it gets no UI sound from there
            // and uses its own vendor-proximity handling.
            ToggleShopNearVendor();
            return;
        }
        if (@event.IsActionPressed("toggle_talents"))
        {
            HandleMenuAction("talents");
            return;
        }
        if (@event.IsActionPressed("toggle_settings"))
        {
            HandleMenuAction("settings");
            return;
        }
        if (@event.IsActionPressed("toggle_quest_log"))
        {
            HandleMenuAction("quest_log");
            return;
        }
        if (@event.IsActionPressed("toggle_character"))
        {
            HandleMenuAction("character");
            return;
        }
        if (@event.IsActionPressed("toggle_map"))
        {
            HandleMenuAction("map");
            return;
        }
        if (@event.IsActionPressed("toggle_guild"))
        {
            HandleMenuAction("guild");
            return;
        }

        // The backquote key opens the admin panel only on a fresh press, with key-repeat echoes
        // ignored, and only when the HUD reports admin access.
        if (
            @event is InputEventKey debugKey && debugKey.Pressed && !debugKey.Echo && debugKey.Keycode == Key.Quoteleft
            && _hud.AdminAvailable
        )
        {
            _hud.ToggleAdminPanel();
            return;
        }

        // Enter opens the chat input; Escape closes it.
        if (
            @event is InputEventKey chatKey && chatKey.Pressed && !chatKey.Echo
            && chatKey.Keycode == Key.Enter && !_hud.ChatInputOpen && !_hud.AnyModalOpen
        )
        {
            _hud.OpenChatInput();
            return;
        }
        // Escape-style handling peels off one layer per press: first the chat input, then the
        // current target and auto-attack, then open panels, and only after that the pause menu.
        if (@event.IsActionPressed("pause_menu"))
        {
            if (_hud.ChatInputOpen)
            {
                _hud.CloseChatInput();
                return;
            }
            if (_autoAttackActive || _currentTargetId != null)
            {
                // Both the target bar and the HUD target frame are cleared, and auto-attack is
                // turned off along with the target id, so no stale target remains.
                ClearTargetBar();
                _autoAttackActive = false;
                _currentTargetId = null;
                _hud.UpdateTargetFrame(null, 0, 0);
                return;
            }
            if (_hud.AnyModalOpen)
            {
                _hud.CloseDismissablePanels();
                return;
            }

            _hud.TogglePauseMenu();
        }
    }

    private void HandleMenuAction(string action)
    {
        // The UI sound plays for every action string, including ones that match no case below.
        _audio?.Play("ui", 1f, 0.6f);
        switch (action)
        {
            case "gear":
                _hud.ToggleGearPanel();
                break;
            case "craft":
                // Each data-driven panel is refreshed from current state before it is toggled, so
                // opening it shows up-to-date contents.
                _hud.UpdateCraftPanel(_inventory);
                _hud.ToggleCraftPanel();
                break;
            case "talents":
                _hud.UpdateTalentPanel(Talents.For(_classData.Id), _talents, _skillPoints);
                _hud.ToggleTalentPanel();
                break;
            case "settings":
                _hud.ToggleSettingsPanel();
                break;
            case "quest_log":
            {
                var chapters = _questManager.StoryChapters.Select(q => (q, _questManager.IsUnlocked(q))).ToList();
                _hud.UpdateQuestLog(_questManager.Active, chapters);
                _hud.ToggleQuestLogPanel();
                break;
            }
            case "character":
                if (_character != null)
                {
                    // The character record's gold is synced from _gold before the panel reads it,
                    // so the panel shows the current amount.
                    _character.Gold = _gold;
                    _hud.UpdateCharacterPanel(_character, _classData, _bonuses, _talents, _skillPoints, _currentStreak, _bestStreak);
                }
                _hud.ToggleCharacterPanel();
                break;
            case "map":
                _hud.ToggleMapPanel();
                break;
            case "guild":
                _hud.ToggleGuildPanel();
                break;
            case "admin":
                _hud.ToggleAdminPanel();
                break;
            case "logout":
                PerformLogout();
                break;
        }
    }

    private void ExecuteAdminCommand(string raw)
    {
        // All leading slashes are trimmed and the text is split on spaces with empty entries
        // dropped, so repeated spaces do not create blank arguments. For example, "/give Wood  5"
        // becomes ["give", "Wood", "5"].
        var tokens = raw.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Input that is blank or only slashes yields no tokens and is ignored without logging.
        if (tokens.Length == 0)
        {
            return;
        }

        // The verb is matched case-insensitively. Arguments keep their original case, and each
        // helper lowercases them itself where needed.
        var command = tokens[0].ToLowerInvariant();
        var args = tokens.Skip(1).ToArray();
        // The raw command is echoed to the admin log before its result, so the log reads as
        // command followed by response.
        _hud.AppendAdminLog($"> {raw}");

        var result = command switch
        {
            "help" => "Commands: /heal /give <item> <n> /tp <x> <z> /spawn <goblin|skeleton|wolf|spider|orc_brute|dark_knight|troll_boss> /time <day|night> /noclip",
            "heal" => AdminHeal(),
            "give" => AdminGive(args),
            "tp" => AdminTeleport(args),
            "spawn" => AdminSpawn(args),
            "time" => AdminSetTime(args),
            "noclip" => AdminToggleNoclip(),
            _ => $"Unknown command: {command}. Try /help.",
        };
        _hud.AppendAdminLog(result);
    }

    private string AdminHeal()
    {
        // Health is set straight to the maximum, and the unit frame is refreshed so the HUD
        // matches.
        _currentHealth = _maxHealth;
        UpdateUnitFrameHealth();
        return "Healed to full health.";
    }

    private string AdminGive(string[] args)
    {
        var item = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // The count defaults to 1 when it is missing or not an integer. For example, "/give wood"
        // and "/give wood x" both give 1.
        var count = args.Length > 1 && int.TryParse(args[1], out var parsed) ? parsed : 1;
        // The item is lowercased before the lookup, but the error message echoes the argument as
        // typed.
        if (!AdminGiveableItems.Contains(item))
        {
            return $"Unknown item \"{(args.Length > 0 ? args[0] : "")}\". Try wood/stone/dirt/sand/leaves/plank/torch.";
        }

        // A missing key counts as 0, so giving 3 plank with none held stores 3, and with 2 held
        // stores 5. The resource bar is refreshed afterwards.
        _inventory[item] = _inventory.GetValueOrDefault(item) + count;
        _hud.UpdateResourceBar(_inventory);
        return $"Gave {count} {item}.";
    }

    private string AdminTeleport(string[] args)
    {
        // Both coordinates must parse as numbers, or only the usage text is returned and the
        // player does not move.
        if (args.Length < 2 || !double.TryParse(args[0], out var x) || !double.TryParse(args[1], out var z))
        {
            return "Usage: /tp <x> <z>";
        }

        if (_player == null)
        {
            return "No player.";
        }

        // Coordinates are clamped to the range 1 to 279. For example, "/tp 300 -5" lands at 279,
        // 1.
        x = Math.Max(1, Math.Min(279, x));
        z = Math.Max(1, Math.Min(279, z));
        var groundY = _heightField.GetSurfaceHeight(x, z);
        // The player is placed 1.7 units above the terrain surface at the clamped spot, the same
        // offset the autotest camera uses.
        _player.GlobalPosition = new Vector3((float)x, groundY + 1.7f, (float)z);
        return $"Teleported to {x:F0}, {z:F0}.";
    }

    private string AdminSpawn(string[] args)
    {
        // With no argument the mob type defaults to goblin. The name is checked against the
        // allowed set before the connection check, so an unknown name is reported even when
        // offline.
        var type = args.Length > 0 ? args[0].ToLowerInvariant() : "goblin";
        if (!AdminSpawnableMobs.Contains(type))
        {
            return $"Unknown mob type.";
        }

        if (_socket == null || !_socket.Connected)
        {
            return "Not connected to the shared world.";
        }

        // Only a spawn request is sent; whether and where the mob appears is decided by the
        // server.
        _socket.SendAdminSpawn(type);
        return $"Requested spawn: {type}.";
    }

    private string AdminSetTime(string[] args)
    {
        // Only "day" and "night", in any letter case, are accepted; anything else returns the
        // usage text and leaves the preview unchanged.
        var mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // This only changes the local sun render; the server owns the
        // world clock.
        if (mode == "day")
        {
            _dayNight.SetLocalTimePreview(0.3);
        }
        else if (mode == "night")
        {
            _dayNight.SetLocalTimePreview(0.85);
        }
        else
        {
            return "Usage: /time <day|night>";
        }

        return $"Time set to {mode} (local preview - the server owns the world clock).";
    }
}
