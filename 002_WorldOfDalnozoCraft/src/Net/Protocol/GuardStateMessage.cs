/*
 * Guard state data; Active starts false, and both timing values stay null unless assigned.
 */
namespace WorldOfDalnozoCraft.Net.Protocol;

public sealed class GuardStateMessage
{
    public bool Active { get; set; }
    public int? DurationMs { get; set; }
    public int? RetryInMs { get; set; }
}
