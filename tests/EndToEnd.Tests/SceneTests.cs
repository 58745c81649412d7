namespace EndToEnd.Tests;

/// <summary>Every scene starts through the host as the README says and reaches its own end.</summary>
public class SceneTests
{
    /// <summary>
    /// Allowance for each scene's Exit and WaitFor; the two AutoTest runs use eight minutes
    /// instead.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The saved text is matched as a substring, so the scenes that save several shots give only
    /// the file-name prefix.
    /// </summary>
    [Theory]
    [InlineData("HeroPreview", "screenshot saved: user://hero_preview.png", "=== HERO_PREVIEW DONE ===")]
    [InlineData("MobPreview", "saved user://mob_preview_", "=== MOB_PREVIEW DONE ===")]
    [InlineData("WorldPreview", "saved user://world_preview_", "=== MOB_PREVIEW DONE ===")]
    [InlineData("VillagePreview", "saved user://village_preview_", "=== MOB_PREVIEW DONE ===")]
    [InlineData("VfxVerify", "screenshot saved: user://vfx_verify.png", "=== VFX_VERIFY DONE ===")]
    [InlineData("TouchVerify", "screenshot saved: user://touch_verify.png", "=== TOUCH_VERIFY DONE ===")]
    [InlineData("Phase1TerrainTest", "screenshot saved: user://phase1_terrain.png", "=== Phase 1 terrain PHYSICS check PASSED ===")]
    [InlineData("Phase2WorldTest", "screenshot saved: user://phase2_world.png", "=== Phase 2 world PHYSICS check PASSED ===")]
    public void VerificationAndTestScenesSaveTheirShotAndFinish(string scene, string saved, string done)
    {
        using var run = ProgramRun.Scene(scene);
        Assert.Equal(0, run.Exit(Limit));
        Assert.Contains(saved, run.Output);
        Assert.Contains(done, run.Output);
    }

    [Fact]
    public void SmokeTestLogsInJoinsAndPasses()
    {
        using var server = ProgramRun.Server(out var url);
        using var run = ProgramRun.Scene("Phase1SmokeTest", null, $"HttpBaseUrl={url}", $"WsBaseUrl={url.Replace("http", "ws")}");
        Assert.Equal(0, run.Exit(Limit));
        Assert.Contains("=== Phase 1 smoke test PASSED ===", run.Output);
    }

    [Fact]
    public void MainBuildsTheWorldAndWaitsAtTheLoginScreen()
    {
        using var server = ProgramRun.Server(out var url);
        using var run = ProgramRun.Scene("Main", url);
        run.WaitFor($"server: {url} / {url.Replace("http", "ws")}", Limit);
        // Main has no end of its own: two seconds after printing its server line it must still be
        // running.
        Thread.Sleep(2000);
        Assert.True(run.Running, run.Output);
        Assert.Contains("=== Main scene starting ===", run.Output);
    }

    [Fact]
    public void TwoAutoTestsPassAndFindEachOtherForDuelAndParty()
    {
        using var server = ProgramRun.Server(out var url);
        using var first = ProgramRun.Scene("Main", url, "AutoTest=true");
        using var second = ProgramRun.Scene("Main", url, "AutoTest=true");
        foreach (var run in new[] { first, second })
        {
            // The runs are awaited one after another, so the second run's eight minutes start only
            // once the first has exited.
            Assert.Equal(0, run.Exit(TimeSpan.FromMinutes(8)));
            Assert.Contains("=== AUTOTEST PASSED ===", run.Output);
        }
        // The two run on their own timers: between them they fight one duel to its end and form one party.
        var both = first.Output + "\n" + second.Output;
        // Either run may have printed each result, hence the joined output. Rounds must be a
        // positive number with no leading zero, and the lookahead on the next line refuses the
        // party id "(none)".
        Assert.Matches(@"duel test done -> rounds=[1-9]\d* stillDueling=False", both);
        Assert.Matches(@"party test done -> partyId=(?!\(none\))\S+", both);
    }
}
