/*
 * Boss phase data; Phase defaults to empty, while DurationMs and Message stay null unless
 * assigned.
 */
namespace WorldOfDalnozoCraft.Net.Protocol;

public sealed class BossPhaseMessage
{
    public string Phase { get; set; } = "";
    public int? DurationMs { get; set; }
    public string? Message { get; set; }
}
