using Godot;
using WorldOfDalnozoCraft.World;

namespace WorldOfDalnozoCraft.Tests;

/// <summary>Drift of the shown time toward the server's and the night test.</summary>
public class DayNightCycleTests
{
    private const double Frame = 1.0 / 60.0;
    private readonly DayNightCycle _cycle = DayNightCycle.Create(new Node3D());

    private void Run(int frames)
    {
        for (int i = 0; i < frames; i++) _cycle.Update(Frame, Vector3.Zero);
    }

    [Fact]
    public void SmallGapDriftsIntoTheNightInsteadOfJumping()
    {
        _cycle.SetLocalTimePreview(0.50);   // dusk, still counted as day
        _cycle.SyncTarget(0.54);            // night, within the 0.05 snap limit
        Run(1);
        Assert.False(_cycle.IsNight);
        Run(60);
        Assert.True(_cycle.IsNight);
    }

    [Fact]
    public void DriftTakesTheShortWayAcrossMidnight()
    {
        _cycle.SetLocalTimePreview(0.98);   // night
        _cycle.SyncTarget(0.02);            // 0.04 ahead across midnight: morning
        Assert.True(_cycle.IsNight);
        Run(10);
        Assert.False(_cycle.IsNight);
    }

    [Fact]
    public void BigJumpSnapsToNightAndStays()
    {
        _cycle.SetLocalTimePreview(0.3);
        _cycle.SyncTarget(0.8);
        Assert.True(_cycle.IsNight);
        Run(120);
        Assert.True(_cycle.IsNight);
    }
}
