/*
 * Drives the running main scene through the shared MainFixture: tests press keys, click HUD
 * buttons found by their text, run frames and then read labels, progress bars and node positions
 * back from the HUD and the player. All tests share one scene through the "main scene" collection,
 * so most of them start by closing dismissable panels and so work from a known HUD state. The
 * private helpers at the end open the character sheet or quest log and return their text, walk the
 * player with W and jumps, and read private fields of Main by reflection.
 */
using System.Reflection;
using Godot;
using WorldKernel;
using WorldOfDalnozoCraft.Net;
using WorldOfDalnozoCraft.Systems;
using WorldOfDalnozoCraft.Ui;
using static WorldOfDalnozoCraft.Tests.MainFixture;

namespace WorldOfDalnozoCraft.Tests;

/// <summary>
/// Issues 9, 12, 13, 14, 19 and 26's jobs in the running main scene, logged in as an admin through the login
/// screen against the server stand-in, and seen where the player sees them: the HUD's panels.
/// </summary>
[Collection("main scene")]
public class MainTests(MainFixture game)
{
    [Fact]
    public void CraftKeyReachesMainAndOpensTheCraftPanel()
    {
        // The craft panel's title says K also closes it, so panels are closed first; otherwise an
        // already open craft panel would be toggled shut by the press.
        game.Hud.CloseDismissablePanels();

        game.PressKey(Key.K);

        Assert.True(game.Hud.CraftPanelVisible);
    }

    [Fact]
    public void CraftMenuActionOpensThePanelWithEveryRecipe()
    {
        var hud = game.Hud;
        hud.CloseDismissablePanels();

        game.Click(ButtonNamed(hud, "🔨 Craft (K)"));
        // One frame lets the panel build its rows before they are read.
        game.RunFrames(1);

        Assert.True(hud.CraftPanelVisible);
        // The panel is the parent of its title label, and each recipe row is an HBoxContainer
        // holding exactly one label and one button.
        var panel = Descendants(hud).OfType<Label>().Single(l => l.Text == "Crafting (K to close)").GetParent();
        var rows = Descendants(panel).OfType<HBoxContainer>()
            .Select(r => (Descendants(r).OfType<Label>().Single().Text, Descendants(r).OfType<Button>().Single().Disabled));
        // Each expected row is icon, name and cost label, with the button disabled exactly when
        // the debug inventory can't pay for the recipe; Assert.Equal compares in order, so rows
        // must follow CraftingRecipes.All.
        var recipes = CraftingRecipes.All
            .Select(r => ($"{r.Icon} {r.Name} ({CraftingRecipes.CostLabel(r)})", !CraftingRecipes.CanCraft(r, game.Main.DebugInventory)));
        Assert.Equal(recipes, rows);
    }

    [Fact]
    public void NextLoginAfterLogoutStartsWithoutTheLastCharactersQuests()
    {
        var hud = game.Hud;
        var quest = QuestData.All.Single(q => q.Id == "story_restless_heart");
        // A just-accepted quest shows zero progress, e.g. a target of 3 gives the name followed by
        // two spaces and "(0/3)".
        var activeLine = $"• {quest.Name}  (0/{quest.Target})";
        // Talking to the giver opens an offer whose title label is the story tag and quest name,
        // found next by exact text.
        Assert.True(game.Main.TestTalkToNpc(quest.Giver));
        var offer = Descendants(hud).OfType<Label>().Single(l => l.Text == $"{QuestData.StoryTag(quest)}: {quest.Name}").GetParent();
        game.Click(ButtonNamed(offer, "Accept"));
        Assert.Contains(activeLine, QuestLogLines());

        game.Click(ButtonNamed(hud, "🚪 Logout"));
        game.LogIn("Bea");

        // Only the line's start is checked, so the quest showing up with any progress count would
        // still fail.
        Assert.DoesNotContain(QuestLogLines(), line => line.StartsWith($"• {quest.Name}"));
    }

    [Fact]
    public void CharacterSheetShowsTheGoldAfterAPurchase()
    {
        var hud = game.Hud;
        var wood = ShopCatalog.Items.Single(i => i.Id == "wood");
        var goldBefore = game.Main.Gold;
        Assert.True(game.Main.TestTalkToNpc(Village.Vendors[0].Id));
        game.Click(ButtonNamed(hud, "🛒 Open Shop"));
        // The move next to the vendor goes out before the purchase.
        game.RunFrames(10);
        // The row label is matched by prefix because the owned count follows "(own".
        var row = Descendants(hud).OfType<Label>().Single(l => l.Text.StartsWith($"{wood.Icon} {wood.Name} (own")).GetParent();
        game.Click(ButtonNamed(row, $"Buy {wood.Buy}🪙"));
        // The gold only changes once the purchase result comes in, so frames run until Gold
        // differs from the value before.
        game.RunUntil(() => game.Main.Gold != goldBefore, "shopResult");

        hud.CloseDismissablePanels();
        game.Click(ButtonNamed(hud, "👤 Character (C)"));

        Assert.True(hud.CharacterPanelVisible);
        var sheet = Descendants(hud).OfType<Label>().Single(l => l.Text.Contains("\nGold: ")).Text;
        // With 100 gold before and a wood price of 5, the sheet must contain the line "Gold: 95
        // 🪙".
        Assert.Contains($"\nGold: {goldBefore - wood.Buy} 🪙\n", sheet);
    }

    [Fact]
    public void KillRaisesTheXpOnTheCharacterSheet()
    {
        // The XP line is kept as text and compared as text after the kill.
        var xp = CharacterSheet().Split('\n').Single(l => l.StartsWith("XP: "));
        var gold = game.Main.Gold;

        // Every kill's loot award brings gold; no daily quest is done by one kill.
        game.RunUntil(() => game.Main.TestAttackNearestMob() && game.Main.Gold != gold, "a kill's loot award");

        Assert.NotEqual(xp, CharacterSheet().Split('\n').Single(l => l.StartsWith("XP: ")));
    }

    [Fact]
    public void HealRaisesTheUnitFramesHealthAfterDamage()
    {
        // The first ProgressBar under the HUD is taken as the unit frame's health bar.
        var healthBar = Descendants(game.Hud).OfType<ProgressBar>().First();
        game.Hud.CloseDismissablePanels();
        game.Main.TestTakeDamage(40);
        var hurt = healthBar.Value;
        // The damage must leave the bar below its maximum, or a later rise couldn't be seen.
        Assert.True(hurt < healthBar.MaxValue);

        game.PressKey(Key.Key3);

        game.RunUntil(() => healthBar.Value > hurt, "the heal on the unit frame");
    }

    [Fact]
    public void VisitQuestAcceptedInsideItsZoneIsReadyAtOnce()
    {
        var hud = game.Hud;
        var quest = QuestData.All.Single(q => q.Id == "reach_emberreach");
        // A visit quest has a Place, hence the null-forgiving operator; the teleport must be
        // accepted.
        Assert.True(game.Main.TestTeleportToZone(quest.Place!));
        // Frames run until the zone is current and its NPCs exist, since the giver can't be talked
        // to before it is spawned.
        game.RunUntil(() => game.Main.DebugCurrentZone == quest.Place && game.Main.DebugEmberreachNpcsSpawned, "Emberreach");
        Assert.True(game.Main.TestTalkToNpc(quest.Giver));

        // This offer's title is the bare quest name, unlike the story quest's tagged title.
        var offer = Descendants(hud).OfType<Label>().Single(l => l.Text == quest.Name).GetParent();
        game.Click(ButtonNamed(offer, "Accept"));

        Assert.Contains(Descendants(hud).OfType<Label>(), l => l.Text == $"✅ {quest.Name} - ready to turn in!");
    }

    [Fact]
    public void PlayerMovesAfterTheAdminConsoleIsClosed()
    {
        game.Hud.CloseDismissablePanels();
        // The backquote key opens the admin console, whose input must take focus.
        game.PressKey(Key.Quoteleft);
        var input = Descendants(game.Hud).OfType<LineEdit>().Single(f => f.PlaceholderText == "/help");
        Assert.True(input.HasFocus());
        // Emitting TextSubmitted on the tree thread acts as entering "/heal" in the field.
        game.OnTreeThread(() => input.EmitSignal(LineEdit.SignalName.TextSubmitted, "/heal"));
        game.PressKey(Key.Quoteleft);
        var start = game.Main.DebugPlayer!.GlobalPosition;

        game.PressKey(Key.W, frames: 30);

        var moved = game.Main.DebugPlayer.GlobalPosition - start;
        // Only horizontal distance counts, so a change in height alone can't pass the test.
        Assert.True(new Vector2(moved.X, moved.Z).Length() > 1, $"moved {moved}");
    }

    [Fact]
    public void PlayerWalksDownTheStairIntoTheDeepMineAndBackUp()
    {
        var player = game.Main.DebugPlayer!;
        game.Hud.CloseDismissablePanels();
        // At the cave mouth, between the entrance torches (x 57, z 22 and 26), facing east.
        player.GlobalPosition = new Vector3(57f, 13.5f, 24f);
        // A yaw of minus a half pi faces east, into the cave.
        player.SetLook(-Mathf.Pi / 2, 0);

        // With a done check that is always false, Walk runs the full 240 frames.
        Walk(() => false, frames: 240);
        // Past the stair's foot (x 66), on the hall's floor.
        Assert.True(game.Main.DebugInsideDungeon && player.GlobalPosition.X > 70, $"at {player.GlobalPosition}");

        // A yaw of a half pi turns the player back west toward the mouth.
        player.SetLook(Mathf.Pi / 2, 0);
        // Walking stops once the player is west of the mouth again and above 12.9, near the 13.5
        // height the walk started from.
        Walk(() => player.GlobalPosition.X < 57 && player.GlobalPosition.Y > 12.9f, frames: 600);
        Assert.True(player.GlobalPosition.X < 57 && player.GlobalPosition.Y > 12.9f, $"at {player.GlobalPosition}");
        Assert.False(game.Main.DebugInsideDungeon);
    }

    [Fact]
    public void PlayerBacksAwayFromAWallAfterTheViewTurnsBesideIt()
    {
        var player = game.Main.DebugPlayer!;
        game.Hud.CloseDismissablePanels();
        // West from the spawn into the timber homestead's east wall (x 15).
        var ground = new HeightField(WorldConfig.WorldSize, WorldConfig.WorldHeight, WorldConfig.WorldSeed).GetSurfaceHeight(Village.SpawnX, Village.SpawnZ);
        player.GlobalPosition = new Vector3((float)Village.SpawnX, ground + 1.7f, (float)Village.SpawnZ);
        player.SetLook(Mathf.Pi / 2, 0);
        game.PressKey(Key.W, frames: 100);
        var atWall = player.GlobalPosition;
        // The wall is at x 15, so a player stopped against it stays below 16.5.
        Assert.True(atWall.X < 16.5f, $"at {atWall}");

        // The motion is sized so that, scaled by MouseSensitivity, the view turns by a quarter pi
        // while the player is beside the wall.
        Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(Mathf.Pi / 4 / GameSettings.MouseSensitivity, 0) });
        game.RunFrames(1);
        game.PressKey(Key.S, frames: 30);

        // Backing away with S must gain more than half a unit in X, away from the wall.
        Assert.True(player.GlobalPosition.X - atWall.X > 0.5f, $"from {atWall} to {player.GlobalPosition}");
    }

    [Fact]
    public void AnotherPairsDuelEndLeavesOurDuelGoing()
    {
        // The socket and own player id are private fields of Main, read by reflection.
        var socket = MainField<GameSocket>("_socket");
        var self = MainField<string>("_selfId");
        game.OnTreeThread(() =>
        {
            // A duel starts between our player and another; the following duelEnd names a winner
            // that is neither side, and the hit targets our opponent.
            socket.Dispatch($$"""{"type":"duelStart","aId":"{{self}}","aName":"Ada","bId":"p-zed","bName":"Zed"}""");
            socket.Dispatch("""{"type":"duelEnd","winnerId":"p-yan","winnerName":"Yan"}""");
            socket.Dispatch("""{"type":"duelHit","targetId":"p-zed","damage":30}""");
        });

        var frame = (Control)Descendants(game.Hud).OfType<Label>().Single(l => l.Text == "Zed").GetParent();
        Assert.True(frame.Visible);
        // 70 shows the 30 damage hit reached the opponent's frame after the other duel's end.
        Assert.Equal(70.0, Descendants(frame).OfType<ProgressBar>().Single().Value);
        // Our own duel ends in a draw.
        game.OnTreeThread(() => socket.Dispatch("""{"type":"duelEnd"}"""));
        // The winnerless duelEnd is our own duel's end, so the frame hides.
        Assert.False(frame.Visible);
    }

    [Fact]
    public void CharacterPreviewPickedBeforeItEntersTheTreeBuildsItsModelThere()
    {
        // Class and colour are set while the preview is outside the tree.
        var preview = new CharacterPreview();
        preview.SetClass("mage");
        preview.SetAvatarColor("#c03030");

        // Adding it under the root on the tree thread must build a mesh in it.
        game.OnTreeThread(() => game.Tree.Root.AddChild(preview));

        Assert.Contains(Descendants(preview), n => n is MeshInstance3D);
        preview.QueueFree();
    }

    [Fact]
    public void DamageFlashCoversTheCamerasView()
    {
        game.Hud.CloseDismissablePanels();
        game.Main.TestTakeDamage(5);
        game.RunFrames(1);

        var player = game.Main.DebugPlayer!;
        var camera = Descendants(player).OfType<Camera3D>().Single();
        // The flash is the player's mesh using a 100-wide QuadMesh.
        var flash = Descendants(player).OfType<MeshInstance3D>().Single(m => m.Mesh is QuadMesh { Size.X: 100f });
        Assert.True(flash.Visible);
        // Godot cameras look along their minus Z, so this is the point half a unit ahead of the
        // view.
        var ahead = camera.GlobalTransform * new Vector3(0f, 0f, -0.5f);
        Assert.True(flash.GlobalPosition.DistanceTo(ahead) < 0.01f, $"flash at {flash.GlobalPosition}, view at {ahead}");
    }

    private T MainField<T>(string name) =>
        (T)typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(game.Main)!;

    /// <summary>Holds W until <paramref name="done"/> or for <paramref name="frames"/> frames,
    /// tapping Space where the player stands still, as at a step.</summary>
    private void Walk(Func<bool> done, int frames)
    {
        var player = game.Main.DebugPlayer!;
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.W, Pressed = true });
        for (var i = 0; i < frames && !done(); i++)
        {
            var before = player.GlobalPosition;
            game.RunFrames(1);
            // Moving more than 0.01 in the frame means the player isn't blocked, so no jump is
            // needed.
            if (player.GlobalPosition.DistanceTo(before) > 0.01f) continue;
            // Space is held for one frame and then released, a single jump onto the step.
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Space, Pressed = true });
            game.RunFrames(1);
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Space, Pressed = false });
        }
        // W is released and one frame run so no key stays held for later tests.
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.W, Pressed = false });
        game.RunFrames(1);
    }

    /// <summary>The character sheet's text, opened from the pause menu.</summary>
    private string CharacterSheet()
    {
        game.Hud.CloseDismissablePanels();
        game.Click(ButtonNamed(game.Hud, "👤 Character (C)"));
        // The sheet is the label containing a "Gold:" line.
        return Descendants(game.Hud).OfType<Label>().Single(l => l.Text.Contains("\nGold: ")).Text;
    }

    /// <summary>The quest log's lines, opened from the pause menu.</summary>
    private List<string> QuestLogLines()
    {
        game.Hud.CloseDismissablePanels();
        game.Click(ButtonNamed(game.Hud, "📖 Quest Log (L)"));
        // One frame lets the log panel build before its labels are read.
        game.RunFrames(1);
        var panel = Descendants(game.Hud).OfType<Label>().Single(l => l.Text == "Quest Log & Journal (L to close)").GetParent();
        // Every label under the panel is returned, the title included.
        return Descendants(panel).OfType<Label>().Select(l => l.Text).ToList();
    }
}
